// Stand-in for the Extended WPF Toolkit package (Xceed.Wpf.Toolkit), written for this project.
// Only ColorItem is kept: the views list the colours in a plain ComboBox.
using System.Windows.Media;

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// A colour offered in a colour list, with an optional name.
    /// </summary>
    public class ColorItem
    {
        public ColorItem(Color? color, string name)
        {
            Color = color;
            Name = name;
        }

        public Color? Color { get; set; }

        public string Name { get; set; }
    }
}
