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
using FenroTec.Documents;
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
            var msg = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss,ffffff ")+ message;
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
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            return assembly.GetManifestResourceStream(path);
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

    /// <summary>
    /// Logique d'interaction pour MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private ViewModels.MainViewModel ViewModel;

        public MainWindow(string baseFolder)
        {
            InitializeComponent();
            ViewModel = new ViewModels.MainViewModel(Dispatcher, baseFolder);
            ViewModel.MainWindow = this;
            ViewModel.Tabs = Tabs;
            ViewModel.ChartGraph = ChartGraph;
            DataContext = ViewModel;
        }

        /// <summary>
        /// Opens a saved session file, as the load button does after its file dialog.
        /// </summary>
        public async void LoadCampaign(string fileName)
        {
            await ViewModel.LoadContext(fileName);
        }

        /// <summary>
        /// The ports are listed again each time the list opens, keeping the selected one.
        /// </summary>
        private void Ports_DropDownOpened(object sender, EventArgs e)
        {
            ViewModel.RefreshCOMSerial(false);
        }

        /// <summary>
        /// The dialogs kept by the model are only hidden, so they would keep the program alive
        /// after the main window closes; the program is ended here.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            Application.Current.Shutdown();
        }
    }
}
