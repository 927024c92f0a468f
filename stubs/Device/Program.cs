// Stand-in for the wiring-check instrument itself: it is not the instrument, it only answers the
// program's requests on one serial port (115200 baud) with frames laid out as the program decodes
// them. It simulates a balanced three-phase load (230 V, 5 A, 50 Hz, each current lagging its
// voltage by 30°) and keeps the configuration and serial number it is sent.
// Start: dotnet run --project stubs/Device -- COM6   (or -- /dev/pts/N)
using System;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Threading;
using FenroTec.common;

namespace Device
{
    internal static class Program
    {
        const double Volts = 230.0;
        const double Amps = 5.0;
        const double Hertz = 50.0;
        const double PhiDeg = 30.0;

        /// <summary>
        /// Phase of V1, V2, V3 in degrees, direct sequence.
        /// </summary>
        static readonly double[] PhaseDeg = { 0.0, -120.0, -240.0 };

        /// <summary>
        /// Waveform counts per volt and per ampere (peak 16263 for 230 V, 14142 for 5 A).
        /// </summary>
        const double CountsPerVolt = 50.0;
        const double CountsPerAmp = 2000.0;

        static readonly Encoding Latin1 = Encoding.Latin1;

        /// <summary>
        /// 22 columns, as the CFG frame carries it.
        /// </summary>
        static string Serie = "SIMU-0001".PadRight(22);

        const string Version = "1.00";

        /// <summary>
        /// The 81 columns from Site onward, laid out as ConfigDoc.SaveToPRG writes them: no voltage
        /// transformer (100/100), current transformers 5/5 A on I1..I3 and on I4.
        /// </summary>
        static string Config = "Site de test".PadRight(30) + " " + "Operateur".PadRight(20) + " 1 1 000100 100 5    1 5    1 ";

        static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage : Device <port>   (ex. COM6 ou /dev/pts/3)");
                Environment.Exit(2);
            }
            using var port = new SerialPort(args[0], 115200);
            port.Open();
            Console.WriteLine("Appareil simulé à l'écoute sur {0} (115200 bauds).", args[0]);

            var request = new StringBuilder();
            var buffer = new byte[256];
            while (true)
            {
                int n = port.Read(buffer, 0, buffer.Length);
                for (int i = 0; i < n; i++)
                {
                    if (buffer[i] == '\r')
                    {
                        Answer(port, request.ToString());
                        request.Clear();
                    }
                    else
                    {
                        request.Append((char)buffer[i]);
                    }
                }
            }
        }

        /// <summary>
        /// The first three characters name the command; the payload lies between the space at
        /// index 3 and the four CRC digits, which are not checked.
        /// </summary>
        static void Answer(SerialPort port, string request)
        {
            if (request.Length < 3)
            {
                return;
            }
            string command = request.Substring(0, 3);
            string payload = request.Length > 8 ? request.Substring(4, request.Length - 8) : string.Empty;
            switch (command)
            {
                case "CFG":
                    Send(port, Latin1.GetBytes("CFG " + Serie + " " + Version + " " + Config + " "));
                    break;
                case "A01":
                    Send(port, Latin1.GetBytes(Measures()));
                    break;
                case "F01": case "F02": case "F03": case "F04": case "F05": case "F06":
                    Send(port, Waveform(command));
                    break;
                case "PRG":
                    Config = payload.PadRight(81).Substring(0, 81);
                    Console.WriteLine("Configuration programmée : {0}", Config.TrimEnd());
                    break;
                case "NSE":
                    Serie = payload.PadRight(22).Substring(0, 22);
                    Console.WriteLine("Numéro de série : {0}", Serie.TrimEnd());
                    break;
                case "AJ1": case "AJ5":
                    Console.WriteLine("Ajustage {0} en cours...", command);
                    Thread.Sleep(3000);
                    // Flag bytes 4 to 6 all zero: no input in error.
                    Send(port, new byte[] { (byte)'A', (byte)'J', (byte)command[2], (byte)' ', 0, 0, 0, (byte)' ', (byte)' ' });
                    break;
            }
        }

        /// <summary>
        /// Appends the four lowercase hex digits of the CRC of everything before them, then CR.
        /// </summary>
        static void Send(SerialPort port, byte[] body)
        {
            ushort crc = CRC.Calcul(Latin1.GetString(body), body.Length);
            var frame = new byte[body.Length + 5];
            body.CopyTo(frame, 0);
            Latin1.GetBytes(crc.ToString("x4")).CopyTo(frame, body.Length);
            frame[^1] = (byte)'\r';
            port.Write(frame, 0, frame.Length);
        }

        /// <summary>
        /// The 233 characters of an A01 frame before its CRC: 5-column values and 7-column
        /// cosines and sines, each followed by a space. Each angle field XY gives the phase of X
        /// minus the phase of Y, so the program shows -120° for V1V2, V2V3 and V3V1 and -30° for
        /// each Phi.
        /// </summary>
        static string Measures()
        {
            double phi = Rad(PhiDeg);
            double s = Volts * Amps;
            var sb = new StringBuilder("A01 ");
            foreach (double v in new[] { Volts, Volts, Volts, 0.0, Hertz, Amps, Amps, Amps, 0.0, 0.0 })
            {
                Field(sb, v, 5);
            }
            for (int k = 0; k < 3; k++)
            {
                Field(sb, Volts * Math.Sqrt(3), 5);
            }
            double[] between = { Rad(PhaseDeg[0] - PhaseDeg[1]), Rad(PhaseDeg[1] - PhaseDeg[2]), Rad(PhaseDeg[2] - PhaseDeg[0]) };
            for (int k = 0; k < 3; k++)
            {
                Field(sb, Math.Cos(phi), 7);
            }
            for (int k = 0; k < 3; k++)
            {
                Field(sb, Math.Sin(phi), 7);
            }
            foreach (double a in between)
            {
                Field(sb, Math.Cos(a), 7);
            }
            foreach (double a in between)
            {
                Field(sb, Math.Sin(a), 7);
            }
            foreach (double v in new[] { s * Math.Cos(phi), s * Math.Sin(phi), s })
            {
                for (int k = 0; k < 3; k++)
                {
                    Field(sb, v, 5);
                }
            }
            sb.Append(' ');
            return sb.ToString();
        }

        /// <summary>
        /// Writes the value with as many decimals as fit the width (4 at most), right-aligned,
        /// then a space.
        /// </summary>
        static void Field(StringBuilder sb, double value, int width)
        {
            string text = value.ToString("F0", CultureInfo.InvariantCulture);
            for (int decimals = 4; decimals > 0; decimals--)
            {
                string candidate = value.ToString("F" + decimals, CultureInfo.InvariantCulture);
                if (candidate.Length <= width)
                {
                    text = candidate;
                    break;
                }
            }
            sb.Append(text.PadLeft(width).Substring(0, width)).Append(' ');
        }

        /// <summary>
        /// A 413-byte F0n frame body: the header, 200 signed 16-bit little-endian samples 0.5 ms
        /// apart from byte 4, then offset, max (the peak count), min and saturation, and a space.
        /// </summary>
        static byte[] Waveform(string command)
        {
            int channel = command[2] - '1';
            bool current = channel >= 3;
            double peak = (current ? Amps * CountsPerAmp : Volts * CountsPerVolt) * Math.Sqrt(2);
            double phase = Rad(PhaseDeg[channel % 3] - (current ? PhiDeg : 0.0));
            var body = new byte[413];
            Latin1.GetBytes(command + " ").CopyTo(body, 0);
            for (int j = 0; j < 200; j++)
            {
                double t = j * 0.0005;
                Put16(body, 4 + 2 * j, Math.Round(peak * Math.Sin(2 * Math.PI * Hertz * t + phase)));
            }
            Put16(body, 404, 0);
            Put16(body, 406, Math.Round(peak));
            Put16(body, 408, -Math.Round(peak));
            Put16(body, 410, 0);
            body[412] = (byte)' ';
            return body;
        }

        static void Put16(byte[] frame, int offset, double value)
        {
            short v = (short)value;
            frame[offset] = (byte)v;
            frame[offset + 1] = (byte)(v >> 8);
        }

        static double Rad(double degrees)
        {
            return degrees * Math.PI / 180.0;
        }
    }
}
