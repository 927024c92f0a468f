using FenroTec.ViewModels;
using System.ComponentModel;
using System.Windows;

namespace FenroTec
{
    /// <summary>
    /// Logique d'interaction pour GraphParamWindow.xaml
    /// </summary>
    public partial class GraphParamWindow : Window
    {
        public GraphParamWindow()
        {
            InitializeComponent();
        }

        public void InitWithContext(MainViewModel model)
        {
            DataContext = model;
        }

        /// <summary>
        /// The model keeps a single instance and shows it again, so closing only hides it.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }
    }
}
