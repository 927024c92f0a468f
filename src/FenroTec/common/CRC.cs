using System.Text;

namespace FenroTec.common
{
    /// <summary>
    /// CRC-16/CCITT-FALSE (polynomial 0x1021, initial value 0xFFFF, no reflection, no final XOR)
    /// over the first length characters, each taken as its ASCII byte as the frame is sent.
    /// </summary>
    public static class CRC
    {
        public static ushort Calcul(string data, int length)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in Encoding.ASCII.GetBytes(data.Substring(0, length)))
            {
                crc ^= (ushort)(b << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }
            return crc;
        }

        public static ushort Calcul(StringBuilder data, int length)
        {
            return Calcul(data.ToString(), length);
        }
    }
}
