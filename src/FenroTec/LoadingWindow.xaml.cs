using System.Windows;

namespace FenroTec
{
    /// <summary>
    /// Logique d'interaction pour LoadingWindow.xaml
    /// </summary>
    public partial class LoadingWindow : Window
    {
        /// <summary>
        /// The window has no title bar: the model closes it when the operation ends.
        /// </summary>
        public LoadingWindow(string message)
        {
            InitializeComponent();
            Message.Text = message;
            Title = message;
        }
    }
}
