using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using Combo = MultiSelectComboBox.MultiSelectComboBox;

namespace MultiSelectComboBoxExample
{
    /// <summary>
    /// One MultiSelectComboBox over a few items; the TextBlock lists the keys of SelectedItems.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            Fruits.ItemsSource = new Dictionary<string, object>
            {
                { "Pomme", 1 },
                { "Poire", 2 },
                { "Cerise", 3 },
                { "Abricot", 4 }
            };
            DependencyPropertyDescriptor.FromProperty(Combo.SelectedItemsProperty, typeof(Combo))
                .AddValueChanged(Fruits, (s, e) => Choice.Text = "Sélection : "
                    + (Fruits.SelectedItems.Count > 0 ? string.Join(", ", Fruits.SelectedItems.Keys) : "aucune"));
            // An empty selection makes the control show its DefaultText.
            Fruits.SelectedItems = new Dictionary<string, object>();
        }
    }
}
