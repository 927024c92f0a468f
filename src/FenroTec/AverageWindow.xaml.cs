using FenroTec.ViewModels;
using System.Windows;

namespace FenroTec
{
    /// <summary>
    /// Logique d'interaction pour AverageWindow.xaml
    /// </summary>
    public partial class AverageWindow : Window
    {
        public AverageWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The window has no title bar: it is closed by the model, when the average is done or
        /// cancelled.
        /// </summary>
        public void InitWithContext(string title, string progress, MainViewModel model)
        {
            Message.Content = title;
            Progress.Content = progress;
            DataContext = model;
        }
    }
}
