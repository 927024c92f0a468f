using System.Windows;

namespace MultiSelectComboBoxExample
{
    public partial class App : Application
    {
    }
}
