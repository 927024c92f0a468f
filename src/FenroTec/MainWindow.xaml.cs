using System;
using System.IO;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using Xceed.Wpf.Toolkit;
using System.Windows.Interop;
using FenroTec.common;
using FenroTec.Config;
using FenroTec.Documents;
using FenroTec.ExportTools;
using Color = System.Windows.Media.Color;


namespace FenroTec
{
    /// <summary>
    /// The log file is opened once, lazily, and overwritten on each run; if it cannot be created,
    /// messages go only to the console.
    /// </summary>
    public class Utils
    {
        static StreamWriter sw;
        private static void EnsureLogFile()
        {
            if (sw == null)
            {
                try
                {
                    sw = new StreamWriter(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "/log.txt", false);
                }
                catch (Exception e)
                {
                }
            }
        }

        public static void Log(string message)
        {
            EnsureLogFile();
            // "hh" is the 12-hour clock with no AM/PM marker, so morning and afternoon entries
            // print the same hour.
            var msg = DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss,ffffff ")+ message;
            Console.WriteLine(msg);
            if (sw != null)
            {
                sw.WriteLine(msg);
                // The writer is flushed after every line so the log survives a crash, since it is
                // never closed.
                sw.Flush();
            }
        }

        public static Stream GetStreamFromResource(string path)
        {
            var _assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var resources = _assembly.GetManifestResourceNames();
            return _assembly.GetManifestResourceStream(path);
        }
    }

    /// <summary>
    /// Min and Max return b when both dates are equal.
    /// </summary>
    public static class Extensions
    {
        public static DateTime Max(DateTime a, DateTime b)
        {
            return a.CompareTo(b) > 0 ? a : b;
        }
        public static DateTime Min(DateTime a, DateTime b)
        {
            return a.CompareTo(b) < 0 ? a : b;
        }
    }

    public class Conform
    {
    }
}
