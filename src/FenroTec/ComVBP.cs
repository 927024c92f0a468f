/*
 * Frames serial commands as ASCII text ending in four hex CRC digits and a carriage return, writes
 * them to the port's stream, and checks received frames against the same layout. SendCommandAsync
 * builds a frame from a command and payload, SendSimpleCommandAsync writes a prebuilt row, and
 * WaitForResponse polls until enough bytes have arrived. Sending and checking both use CRC.Calcul,
 * so they must agree on which characters it covers.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Windows.Threading;
using FenroTec.common;
using System.Windows;
using System.Threading.Tasks;
using System.Text;
using System.Globalization;
using FenroTec.Documents;

namespace FenroTec
{
    public class ComVBP
    {
        readonly static string[] SimpleFrames = { "CFG c65d\r", "A01 005f\r", "F01 012b\r", "F02 01DB\r", "F03 004B\r", "F04 027B\r", "F05 03EB\r", "F06 031B\r", "AJ5 2346\r", "AJ1 2186\r"};

        private readonly static int SimpleFramesLength = 9;

        private readonly static byte[][] SimpleFramesByte  = {
            new byte[] { 0x43, 0x46, 0x47, 0x20, 0x63, 0x36, 0x35, 0x64, 0x0D },
            new byte[] { 0x41, 0x30  ,0x31  , 0x20  , 0x30, 0x30, 0x35, 0x66, 0x0D },
            new byte[] { 0x46, 0x30, 0x31, 0x20, 0x30, 0x31, 0x32, 0x62, 0x0D },
            new byte[] { 0x46, 0x30, 0x32, 0x20, 0x30, 0x31, 0x44, 0x42, 0x0D },
            new byte[] { 0x46, 0x30, 0x33, 0x20, 0x30, 0x30, 0x34, 0x42, 0x0D },
            new byte[] { 0x46, 0x30, 0x34, 0x20, 0x30, 0x32, 0x37, 0x42, 0x0D },
            new byte[] { 0x46, 0x30, 0x35, 0x20, 0x30, 0x33, 0x45, 0x42, 0x0D },
            new byte[] { 0x46, 0x30, 0x36, 0x20, 0x30, 0x33, 0x31, 0x42, 0x0D },
            new byte[] { 0x41, 0x4A,  0x35 , 0x20 , 0x32, 0x33, 0x34, 0x36, 0x0D },
            new byte[] { 0x41, 0x4A, 0x31, 0x20, 0x32, 0x31, 0x38, 0x36, 0x0D },
        };

        public static async Task SendCommandAsync(SerialPort port, string command, string payload = "")
        {
            var text = new StringBuilder();
            text.Append(command);
            text.Append(" ");
            text.Append(payload);
            // The CRC covers the command, the space and the payload, but not its own digits or the
            // carriage return; an empty payload still leaves the trailing space.
            var crc = CRC.Calcul(text, text.Length);
            text.AppendFormat("{0:x4}", crc);
            text.Append('\r');
            var bytes = Encoding.ASCII.GetBytes(text.ToString());
            await port.BaseStream.WriteAsync(bytes, 0, bytes.Length);
        }

        public static async Task SendSimpleCommandAsync(SerialPort port, SimpleFrameType type)
        {
            await port.BaseStream.WriteAsync(SimpleFramesByte[(int)type], 0, SimpleFramesLength);
        }

        /// <summary>
        /// Polls 50 times at timeoutMs/50 intervals and stops early once byteToWait bytes are
        /// waiting; 500 ms gives 10 ms steps. It returns silently on timeout, so callers must check
        /// BytesToRead themselves.
        /// </summary>
        public static async Task WaitForResponse(SerialPort port, int byteToWait, int timeoutMs)
        {
            for (var n = 0; n < 50; n++)
            {
                await Task.Delay(timeoutMs / 50);
                if (port.BytesToRead >= byteToWait)
                {
                    break;
                }
            }
        }

        public static bool IsFrameValid(string data)
        {
            var isvalid = false;
            // Expects a body, four hex digits and one terminator. For "A01 005f\r" the CRC covers
            // the first 4 characters and is compared with the parsed 005f; hex parsing accepts
            // either letter case.
            if (data.Length >= 9)
            {
                var crc = CRC.Calcul(data, data.Length - 5);
                var framecrc = ushort.TryParse(data.Substring(data.Length - 5, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var ucrc);
                if (framecrc)
                {
                    isvalid = (crc == ucrc);
                }
            }
            return isvalid;
        }
    }

}
