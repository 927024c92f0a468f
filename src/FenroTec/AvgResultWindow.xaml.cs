/*
 * Shows one set of measurements as labelled text. SetValues writes three voltages, four currents
 * and four powers into their labels, each formatted with its unit by the document's
 * FormatHighValue. The window can be dragged while the left button is held. Its button only hides
 * it, so the same instance can be shown again.
 */
using FenroTec.Documents;
using System.Windows;

namespace FenroTec
{
    /// <summary>
    /// Logique d'interaction pour AvgResultWindow.xaml
    /// </summary>
    public partial class AvgResultWindow : Window
    {
        public AvgResultWindow()
        {
            InitializeComponent();
        }

        public void SetValues(MesuresDoc values)
        {
            // A null document leaves every label showing its previous text.
            if (values != null)
            {
                V1.Content = $"V1 = {values.FormatHighValue(values.V1,"V")}";
                V2.Content = $"V2 = {values.FormatHighValue(values.V2, "V")}";
                V3.Content = $"V3 = {values.FormatHighValue(values.V3, "V")}";
                I1.Content = $"I1 = {values.FormatHighValue(values.I1, "A")}";
                I2.Content = $"I2 = {values.FormatHighValue(values.I2, "A")}";
                I3.Content = $"I3 = {values.FormatHighValue(values.I3, "A")}";
                I4.Content = $"I4 = {values.FormatHighValue(values.I4, "A")}";
                P1.Content = $"P1 = {values.FormatHighValue(values.P1, "W")}";
                P2.Content = $"P2 = {values.FormatHighValue(values.P2, "W")}";
                P3.Content = $"P3 = {values.FormatHighValue(values.P3, "W")}";
                PT.Content = $"PT = {values.FormatHighValue(values.PT, "W")}";
            }
        }

        private void Window_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Hide();
        }
  
    }
}
