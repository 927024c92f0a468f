// Stand-in for the MigraDoc package (namespace MigraDoc.DocumentObjectModel), written for this
// project: only the document-model types and members the report code calls. It is drawn by the
// stand-in MigraDoc.Rendering.PdfDocumentRenderer over PDFsharp.
using System;
using System.Collections.Generic;
using System.Globalization;
using MigraDoc.DocumentObjectModel.Shapes.Charts;
using MigraDoc.DocumentObjectModel.Tables;

namespace MigraDoc.DocumentObjectModel
{
    /// <summary>
    /// A length, kept in points (1/72 inch).
    /// </summary>
    public struct Unit
    {
        private const double PointsPerCentimeter = 72 / 2.54;

        public Unit(double point)
        {
            Point = point;
        }

        public double Point { get; }

        public static Unit FromPoint(double point)
        {
            return new Unit(point);
        }

        public static Unit FromCentimeter(double centimeter)
        {
            return new Unit(centimeter * PointsPerCentimeter);
        }

        public static implicit operator Unit(double point)
        {
            return new Unit(point);
        }

        /// <summary>
        /// Reads a number with an optional unit: "18.5cm", "5mm", "1in", "12pt" (points if none).
        /// </summary>
        public static implicit operator Unit(string text)
        {
            string s = text.Trim().ToLowerInvariant();
            int i = s.Length;
            while (i > 0 && char.IsLetter(s[i - 1]))
            {
                i--;
            }
            double value = double.Parse(s.Substring(0, i).Replace(',', '.'), CultureInfo.InvariantCulture);
            switch (s.Substring(i))
            {
                case "cm": return FromCentimeter(value);
                case "mm": return FromCentimeter(value / 10);
                case "in": return new Unit(value * 72);
                case "pc": return new Unit(value * 12);
                case "pt":
                case "": return new Unit(value);
                default: throw new FormatException("Unité inconnue : " + text);
            }
        }

        public override string ToString()
        {
            return Point.ToString(CultureInfo.InvariantCulture) + "pt";
        }
    }

    /// <summary>
    /// An RGB colour. The default value means "no colour set".
    /// </summary>
    public struct Color
    {
        public Color(byte r, byte g, byte b)
        {
            R = r;
            G = g;
            B = b;
            IsSet = true;
        }

        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        internal bool IsSet { get; }
    }

    public static class Colors
    {
        public static readonly Color DarkGray = new Color(169, 169, 169);
        public static readonly Color Gray = new Color(128, 128, 128);
        public static readonly Color SlateGray = new Color(112, 128, 144);
    }

    public class Border
    {
        public Unit Width { get; set; } = 0.5;
        public Color Color { get; set; } = new Color(0, 0, 0);

        public Border Clone()
        {
            return (Border)MemberwiseClone();
        }
    }

    /// <summary>
    /// The four borders of a paragraph, or the grid width of a table.
    /// </summary>
    public class Borders
    {
        public Border Top { get; set; }
        public Border Bottom { get; set; }
        public Border Left { get; set; }
        public Border Right { get; set; }

        /// <summary>
        /// Space between the borders and the text.
        /// </summary>
        public Unit Distance { get; set; }

        /// <summary>
        /// Line width of every border (for a table: of its grid).
        /// </summary>
        public Unit Width { get; set; }
    }

    public class Shading
    {
        public Color Color { get; set; }
    }

    public class Font
    {
        public Unit Size { get; set; } = 10;
    }

    public enum ParagraphAlignment
    {
        Left,
        Center,
        Right
    }

    public enum TabAlignment
    {
        Left
    }

    public enum TextFormat
    {
        Bold
    }

    public class TabStops
    {
        internal readonly List<double> Positions = new List<double>();

        public void AddTabStop(Unit position, TabAlignment alignment)
        {
            Positions.Add(position.Point);
            Positions.Sort();
        }
    }

    public class ParagraphFormat
    {
        public Font Font { get; private set; } = new Font();
        public ParagraphAlignment Alignment { get; set; }
        public Shading Shading { get; private set; } = new Shading();
        public Borders Borders { get; private set; } = new Borders();
        public Unit SpaceBefore { get; set; }
        public Unit SpaceAfter { get; set; }
        public TabStops TabStops { get; private set; } = new TabStops();

        /// <summary>
        /// Resets every setting, tab stops included.
        /// </summary>
        public void ClearAll()
        {
            Font = new Font();
            Alignment = ParagraphAlignment.Left;
            Shading = new Shading();
            Borders = new Borders();
            SpaceBefore = 0;
            SpaceAfter = 0;
            TabStops = new TabStops();
        }
    }

    public class Style
    {
        public ParagraphFormat ParagraphFormat { get; } = new ParagraphFormat();
    }

    internal enum RunKind
    {
        Text,
        LineBreak,
        Image,
        PageField,
        NumPagesField
    }

    /// <summary>
    /// One piece of a paragraph: text (bold or not), a line break, an image ("base64:" data) or a
    /// page-number field.
    /// </summary>
    internal class Run
    {
        internal RunKind Kind;
        internal string Text;
        internal bool Bold;
    }

    /// <summary>
    /// Text added with its own format.
    /// </summary>
    public class FormattedText
    {
        internal FormattedText(Run run)
        {
            Run = run;
        }

        internal Run Run { get; }
    }

    public class Paragraph
    {
        internal readonly List<Run> Runs = new List<Run>();

        internal Paragraph(string styleName)
        {
            StyleName = styleName;
        }

        /// <summary>
        /// The style whose tab stops apply when the paragraph has none of its own.
        /// </summary>
        internal string StyleName { get; }

        public ParagraphFormat Format { get; } = new ParagraphFormat();

        private Run Add(RunKind kind, string text = null, bool bold = false)
        {
            var run = new Run { Kind = kind, Text = text, Bold = bold };
            Runs.Add(run);
            return run;
        }

        public void AddText(string text)
        {
            Add(RunKind.Text, text);
        }

        public void AddLineBreak()
        {
            Add(RunKind.LineBreak);
        }

        public FormattedText AddFormattedText(string text)
        {
            return new FormattedText(Add(RunKind.Text, text));
        }

        public FormattedText AddFormattedText(string text, TextFormat format)
        {
            return new FormattedText(Add(RunKind.Text, text, format == TextFormat.Bold));
        }

        /// <summary>
        /// Adds an inline image given as "base64:" followed by the encoded file bytes.
        /// </summary>
        public void AddImage(string name)
        {
            Add(RunKind.Image, name);
        }

        public void AddPageField()
        {
            Add(RunKind.PageField);
        }

        public void AddNumPagesField()
        {
            Add(RunKind.NumPagesField);
        }
    }

    public class PageSetup
    {
        public Unit LeftMargin { get; set; } = Unit.FromCentimeter(2.5);
        public Unit RightMargin { get; set; } = Unit.FromCentimeter(2.5);
        public Unit TopMargin { get; set; } = Unit.FromCentimeter(2.5);
        public Unit BottomMargin { get; set; } = Unit.FromCentimeter(2.5);
        public Unit HeaderDistance { get; set; } = Unit.FromCentimeter(1.25);
        public Unit FooterDistance { get; set; } = Unit.FromCentimeter(1.25);
    }

    public class HeaderFooter
    {
        private readonly string styleName;
        internal readonly List<Paragraph> Paragraphs = new List<Paragraph>();

        internal HeaderFooter(string styleName)
        {
            this.styleName = styleName;
        }

        public Paragraph AddParagraph()
        {
            var paragraph = new Paragraph(styleName);
            Paragraphs.Add(paragraph);
            return paragraph;
        }
    }

    public class HeadersFooters
    {
        internal HeadersFooters(string styleName)
        {
            Primary = new HeaderFooter(styleName);
        }

        public HeaderFooter Primary { get; }
    }

    /// <summary>
    /// One page of the document: paragraphs, tables and charts, top to bottom.
    /// </summary>
    public class Section
    {
        internal readonly List<object> Elements = new List<object>();

        public PageSetup PageSetup { get; } = new PageSetup();
        public HeadersFooters Headers { get; } = new HeadersFooters("Header");
        public HeadersFooters Footers { get; } = new HeadersFooters("Footer");

        public Paragraph AddParagraph()
        {
            var paragraph = new Paragraph("Normal");
            Elements.Add(paragraph);
            return paragraph;
        }

        public Table AddTable()
        {
            var table = new Table();
            Elements.Add(table);
            return table;
        }

        public Chart AddChart(ChartType type)
        {
            var chart = new Chart(type);
            Elements.Add(chart);
            return chart;
        }
    }

    public class Document
    {
        internal readonly List<Section> Sections = new List<Section>();

        /// <summary>
        /// Paragraph styles by name: "Normal", "Header" and "Footer".
        /// </summary>
        public Dictionary<string, Style> Styles { get; } = new Dictionary<string, Style>
        {
            { "Normal", new Style() },
            { "Header", new Style() },
            { "Footer", new Style() }
        };

        public Section LastSection
        {
            get { return Sections.Count == 0 ? null : Sections[Sections.Count - 1]; }
        }

        public Section AddSection()
        {
            var section = new Section();
            Sections.Add(section);
            return section;
        }
    }
}
