/*
 * Starts the program by hooking a handler for unhandled dispatcher exceptions and opening the main
 * window on the executable's folder. When there is exactly one command-line argument, it is loaded
 * as a campaign file. Each such exception is marked handled, shown in a Yes/No box and appended to
 * error.log, and the program ends only when the user answers No.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;

namespace FenroTec
{
    /// <summary>
    /// Logique d'interaction pour App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            this.DispatcherUnhandledException += AppDispatcherUnhandledException;
            MainWindow mw = new MainWindow(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            mw.Show();
            if(e.Args.Length==1)
            mw.LoadCampaign(e.Args[0]);
        }


        private void AppDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Marking the exception handled keeps WPF from ending the process, so the user's
            // answer decides.
            e.Handled = true;
            var caption = "Erreur logicielle non gérée";
            var result = MessageBox.Show(
                "Une erreur inattendue est survenue :\n"+e.Exception.Message+"\nVoulez vous garder l'application ouverte ?",
                caption, 
                MessageBoxButton.YesNo, 
                MessageBoxImage.Hand);
            // The log path is relative to the current directory, not the executable folder passed
            // to the main window.
            File.AppendAllText("./error.log", DateTime.Now.ToString() + Environment.NewLine);
            File.AppendAllText("./error.log", e.Exception.Message + Environment.NewLine);
            if (result == MessageBoxResult.No)
            {
                this.Shutdown();
            }
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
        }
    }
}
