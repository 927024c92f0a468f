using System.Windows;

namespace FenroTec
{
    /// <summary>
    /// Logique d'interaction pour CommentWindow.xaml
    /// </summary>
    public partial class CommentWindow : Window
    {
        public CommentWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Setting DialogResult closes the window and makes ShowDialog return true.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
