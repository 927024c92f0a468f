using System.Text;

namespace FenroTec.common
{
    /// <summary>
    /// CRC-16/MODBUS (reflected polynomial 0xA001, initial value 0xFFFF, no final XOR) over the
    /// first length characters, each taken as its ASCII byte as the frame is sent, returned with
    /// its two bytes swapped, so that its four hex digits read low byte first, as frames carry it.
    /// </summary>
    public static class CRC
    {
        public static ushort Calcul(string data, int length)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in Encoding.ASCII.GetBytes(data.Substring(0, length)))
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return (ushort)((crc << 8) | (crc >> 8));
        }

        public static ushort Calcul(StringBuilder data, int length)
        {
            return Calcul(data.ToString(), length);
        }
    }
}
