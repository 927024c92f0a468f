// Stand-in for the MigraDoc package (namespace MigraDoc.DocumentObjectModel.Shapes), written for
// this project: the line format of chart axes and series.
namespace MigraDoc.DocumentObjectModel.Shapes
{
    public enum DashStyle
    {
        Solid
    }

    public class LineFormat
    {
        /// <summary>
        /// Line width; 0 draws the thinnest line the output device can show.
        /// </summary>
        public Unit Width { get; set; } = 1;
        public Color Color { get; set; }
        public DashStyle DashStyle { get; set; }
    }
}
