using System.ComponentModel;
using System.Windows;

namespace FenroTec
{
    /// <summary>
    /// Logique d'interaction pour HelpWindow.xaml
    /// </summary>
    public partial class HelpWindow : Window
    {
        public HelpWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The model keeps a single instance and calls ShowDialog on it each time, so closing only
        /// hides it; hiding also ends ShowDialog.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Hide();
        }
    }
}
