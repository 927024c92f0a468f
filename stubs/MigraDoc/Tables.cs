// Stand-in for the MigraDoc package (namespace MigraDoc.DocumentObjectModel.Tables), written for
// this project: a table is a ruled grid of fixed-width columns whose cells hold paragraphs.
using System.Collections.Generic;

namespace MigraDoc.DocumentObjectModel.Tables
{
    public enum VerticalAlignment
    {
        Top,
        Center,
        Bottom
    }

    public class Cell
    {
        internal readonly List<Paragraph> Paragraphs = new List<Paragraph>();

        public Paragraph AddParagraph(string text)
        {
            var paragraph = new Paragraph("Normal");
            paragraph.AddText(text);
            Paragraphs.Add(paragraph);
            return paragraph;
        }
    }

    public class Row
    {
        internal Row(int columnCount)
        {
            var cells = new Cell[columnCount];
            for (int i = 0; i < columnCount; i++)
            {
                cells[i] = new Cell();
            }
            Cells = cells;
        }

        /// <summary>
        /// Minimum height; a row grows to fit its text.
        /// </summary>
        public Unit Height { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public Shading Shading { get; } = new Shading();

        /// <summary>
        /// One cell per column that existed when the row was added.
        /// </summary>
        public IReadOnlyList<Cell> Cells { get; }
    }

    public class Table
    {
        internal readonly List<double> ColumnWidths = new List<double>();
        internal readonly List<Row> Rows = new List<Row>();

        public Borders Borders { get; } = new Borders();

        public void AddColumn(Unit width)
        {
            ColumnWidths.Add(width.Point);
        }

        public Row AddRow()
        {
            var row = new Row(ColumnWidths.Count);
            Rows.Add(row);
            return row;
        }
    }
}
