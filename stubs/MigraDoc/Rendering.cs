// Stand-in for the MigraDoc package (namespace MigraDoc.Rendering), written for this project: it
// draws a stand-in MigraDoc document with PDFsharp, one A4 page per section. Content that does not
// fit on its section's page is left out. Every page uses the margins, header and footer of the first
// section.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Shapes;
using MigraDoc.DocumentObjectModel.Shapes.Charts;
using MigraDoc.DocumentObjectModel.Tables;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using Charting = PdfSharp.Charting;

namespace MigraDoc.Rendering
{
    /// <summary>
    /// Lays out each section of a document and draws it onto its own PDF page with PDFsharp.
    /// RenderDocument first draws the header. It then measures the footer without drawing it, so
    /// the footer can be drawn upward from the footer distance. Last, it clips to the margins and
    /// draws the section's paragraphs, tables and charts top to bottom, each one giving the y for
    /// the next. The limit field is the lowest y a paragraph line or table row may reach. Lines and
    /// rows past it are dropped rather than moved to a new page as MigraDoc does.
    /// </summary>
    public class PdfDocumentRenderer
    {
        private const string FontName = "Arial";
        private const double DefaultTabStop = 72 / 2.54 * 1.25;
        private const double CellPadding = 72 / 2.54 * 0.12;

        private static bool fontsSet;

        private readonly Dictionary<string, XImage> images = new Dictionary<string, XImage>();
        private int pageNumber;
        private int pageCount;
        private double limit;

        /// <summary>
        /// PDFsharp always writes Unicode text, so the flag is not used.
        /// </summary>
        public PdfDocumentRenderer(bool unicode)
        {
        }

        public Document Document { get; set; }

        /// <summary>
        /// The rendered PDF, available after RenderDocument.
        /// </summary>
        public PdfDocument PdfDocument { get; private set; }

        public void PrepareRenderPages()
        {
            if (!fontsSet)
            {
                // Arial and Times New Roman then come from the Windows font folder.
                GlobalFontSettings.UseWindowsFontsUnderWindows = true;
                fontsSet = true;
            }
            // Unlike MigraDoc, whose PrepareRenderPages formats the document into pages, this only
            // creates the empty PdfDocument. All layout and drawing happen in RenderDocument,
            // which calls this itself if it was not called first.
            PdfDocument = new PdfDocument();
        }

        public void RenderDocument()
        {
            if (PdfDocument == null)
            {
                PrepareRenderPages();
            }

            Section first = Document.Sections[0];
            PageSetup setup = first.PageSetup;
            pageCount = Document.Sections.Count;

            for (int i = 0; i < pageCount; i++)
            {
                pageNumber = i + 1;
                PdfPage page = PdfDocument.AddPage();
                page.Size = PageSize.A4;
                double pageWidth = page.Width.Point;
                double pageHeight = page.Height.Point;
                double left = setup.LeftMargin.Point;
                double width = pageWidth - left - setup.RightMargin.Point;

                using (XGraphics gfx = XGraphics.FromPdfPage(page))
                {
                    limit = pageHeight;
                    double y = setup.HeaderDistance.Point;
                    foreach (Paragraph paragraph in first.Headers.Primary.Paragraphs)
                    {
                        y = DrawParagraph(gfx, paragraph, left, y, width, true);
                    }

                    List<Paragraph> footer = first.Footers.Primary.Paragraphs;
                    y = pageHeight - setup.FooterDistance.Point;
                    foreach (Paragraph paragraph in footer)
                    {
                        y -= DrawParagraph(gfx, paragraph, left, 0, width, false);
                    }
                    foreach (Paragraph paragraph in footer)
                    {
                        y = DrawParagraph(gfx, paragraph, left, y, width, true);
                    }

                    double top = setup.TopMargin.Point;
                    double bottom = pageHeight - setup.BottomMargin.Point;
                    XGraphicsState state = gfx.Save();
                    gfx.IntersectClip(new XRect(0, top, pageWidth, bottom - top));
                    y = top;
                    limit = bottom;
                    foreach (object element in Document.Sections[i].Elements)
                    {
                        if (y >= bottom)
                        {
                            break;
                        }
                        if (element is Paragraph paragraph)
                        {
                            y = DrawParagraph(gfx, paragraph, left, y, width, true);
                        }
                        else if (element is Table table)
                        {
                            y = DrawTable(gfx, table, left, y);
                        }
                        else if (element is Chart chart)
                        {
                            DrawChart(gfx, chart, left, y);
                            y += chart.Height.Point;
                        }
                    }
                    gfx.Restore(state);
                }
            }
        }

        private class Piece
        {
            internal double X;
            internal double Width;
            internal string Text;
            internal XFont Font;
            internal XImage Image;
        }

        private class Line
        {
            internal readonly List<Piece> Pieces = new List<Piece>();
            internal double Height;
            internal double Width;
        }

        /// <summary>
        /// Lays out a paragraph at (x, y) in the given width and draws it when draw is set.
        /// Returns the y below the paragraph (when not drawing, y = 0 gives its height).
        /// </summary>
        private double DrawParagraph(XGraphics gfx, Paragraph paragraph, double x, double y, double width, bool draw)
        {
            // Font size, alignment, borders, shading and spacing are read only from the
            // paragraph's own format. Its style supplies the tab stops and nothing else, whereas
            // MigraDoc takes every setting the paragraph leaves unset from its style.
            ParagraphFormat format = paragraph.Format;
            Borders borders = format.Borders;
            bool hasBorder = borders.Top != null || borders.Bottom != null || borders.Left != null || borders.Right != null;
            double pad = hasBorder ? borders.Distance.Point : 0;

            List<Line> lines = LayoutLines(gfx, paragraph, width - 2 * pad);
            double boxTop = y + format.SpaceBefore.Point;
            double boxBottom = boxTop + 2 * pad + lines.Sum(l => l.Height);
            if (!draw)
            {
                return boxBottom + format.SpaceAfter.Point;
            }

            if (format.Shading.Color.IsSet)
            {
                gfx.DrawRectangle(new XSolidBrush(ToXColor(format.Shading.Color)), x, boxTop, width, boxBottom - boxTop);
            }
            DrawBorder(gfx, borders.Top, x, boxTop, x + width, boxTop);
            DrawBorder(gfx, borders.Bottom, x, boxBottom, x + width, boxBottom);
            DrawBorder(gfx, borders.Left, x, boxTop, x, boxBottom);
            DrawBorder(gfx, borders.Right, x + width, boxTop, x + width, boxBottom);

            double lineTop = boxTop + pad;
            foreach (Line line in lines)
            {
                if (lineTop + line.Height > limit)
                {
                    break;
                }
                double offset = x + pad;
                if (format.Alignment == ParagraphAlignment.Center)
                {
                    offset += (width - 2 * pad - line.Width) / 2;
                }
                else if (format.Alignment == ParagraphAlignment.Right)
                {
                    offset += width - 2 * pad - line.Width;
                }
                foreach (Piece piece in line.Pieces)
                {
                    if (piece.Image != null)
                    {
                        double h = piece.Image.PointHeight;
                        gfx.DrawImage(piece.Image, offset + piece.X, lineTop + line.Height - h, piece.Width, h);
                    }
                    else
                    {
                        double h = piece.Font.GetHeight();
                        gfx.DrawString(piece.Text, piece.Font, XBrushes.Black, offset + piece.X, lineTop + line.Height - h, XStringFormats.TopLeft);
                    }
                }
                lineTop += line.Height;
            }
            return boxBottom + format.SpaceAfter.Point;
        }

        /// <summary>
        /// Splits a paragraph into lines: words wrap at the width, tabs move to the next tab stop,
        /// line breaks (and '\n') end a line.
        /// </summary>
        private List<Line> LayoutLines(XGraphics gfx, Paragraph paragraph, double width)
        {
            double size = paragraph.Format.Font.Size.Point;
            // Every run is set in Arial, regular or bold, at the paragraph's size. The stub's Font
            // has only a size, while MigraDoc's Font also carries a name, a colour and an italic
            // flag.
            var regular = new XFont(FontName, size, XFontStyleEx.Regular);
            var bold = new XFont(FontName, size, XFontStyleEx.Bold);
            double textHeight = regular.GetHeight();
            List<double> tabs = paragraph.Format.TabStops.Positions;
            if (tabs.Count == 0 && Document.Styles.TryGetValue(paragraph.StyleName, out Style style))
            {
                tabs = style.ParagraphFormat.TabStops.Positions;
            }

            var lines = new List<Line> { new Line { Height = textHeight } };
            double x = 0;

            void NewLine()
            {
                lines.Add(new Line { Height = textHeight });
                x = 0;
            }

            void Place(Piece piece, double trimmedWidth)
            {
                Line line = lines[lines.Count - 1];
                if (x + trimmedWidth > width && line.Pieces.Count > 0)
                {
                    NewLine();
                    line = lines[lines.Count - 1];
                }
                piece.X = x;
                line.Pieces.Add(piece);
                line.Width = Math.Max(line.Width, x + trimmedWidth);
                if (piece.Image != null)
                {
                    line.Height = Math.Max(line.Height, piece.Image.PointHeight);
                }
                x += piece.Width;
            }

            foreach (Run run in paragraph.Runs)
            {
                string text = run.Text ?? "";
                switch (run.Kind)
                {
                    case RunKind.LineBreak:
                        NewLine();
                        continue;
                    case RunKind.Image:
                        XImage image = GetImage(text);
                        Place(new Piece { Image = image, Width = image.PointWidth }, image.PointWidth);
                        continue;
                    case RunKind.PageField:
                        text = pageNumber.ToString();
                        break;
                    case RunKind.NumPagesField:
                        text = pageCount.ToString();
                        break;
                }

                XFont font = run.Bold ? bold : regular;
                int start = 0;
                for (int i = 0; i <= text.Length; i++)
                {
                    bool end = i == text.Length;
                    char c = end ? '\0' : text[i];
                    bool wordEnd = !end && c == ' ' && (i + 1 == text.Length || text[i + 1] != ' ');
                    if (end || c == '\t' || c == '\n' || c == '\r' || wordEnd)
                    {
                        int stop = wordEnd ? i + 1 : i;
                        if (stop > start)
                        {
                            string word = text.Substring(start, stop - start);
                            Place(new Piece { Text = word, Font = font, Width = gfx.MeasureString(word, font).Width },
                                gfx.MeasureString(word.TrimEnd(' '), font).Width);
                        }
                        start = stop + (wordEnd ? 0 : 1);
                        if (c == '\t')
                        {
                            double next = tabs.FirstOrDefault(t => t > x + 0.01);
                            x = next > 0 ? next : (Math.Floor(x / DefaultTabStop + 0.01) + 1) * DefaultTabStop;
                        }
                        else if (c == '\n')
                        {
                            NewLine();
                        }
                    }
                }
            }
            return lines;
        }

        private XImage GetImage(string name)
        {
            if (!images.TryGetValue(name, out XImage image))
            {
                const string prefix = "base64:";
                image = name.StartsWith(prefix)
                    ? XImage.FromStream(new MemoryStream(Convert.FromBase64String(name.Substring(prefix.Length))))
                    : XImage.FromFile(name);
                images[name] = image;
            }
            return image;
        }

        private double DrawTable(XGraphics gfx, Table table, double x, double y)
        {
            double gridWidth = table.Borders.Width.Point;
            var pen = gridWidth > 0 ? new XPen(XColors.Black, gridWidth) : null;
            foreach (Row row in table.Rows)
            {
                var heights = new double[row.Cells.Count];
                double rowHeight = row.Height.Point;
                for (int c = 0; c < row.Cells.Count; c++)
                {
                    double inner = table.ColumnWidths[c] - 2 * CellPadding;
                    foreach (Paragraph paragraph in row.Cells[c].Paragraphs)
                    {
                        heights[c] += DrawParagraph(gfx, paragraph, 0, 0, inner, false);
                    }
                    rowHeight = Math.Max(rowHeight, heights[c]);
                }

                // A row that would cross the limit ends the table, and no later row is drawn.
                // MigraDoc instead carries the remaining rows over to the next page.
                if (y + rowHeight > limit)
                {
                    break;
                }
                double cellX = x;
                for (int c = 0; c < row.Cells.Count; c++)
                {
                    double cellWidth = table.ColumnWidths[c];
                    if (row.Shading.Color.IsSet)
                    {
                        gfx.DrawRectangle(new XSolidBrush(ToXColor(row.Shading.Color)), cellX, y, cellWidth, rowHeight);
                    }
                    double textY = y;
                    if (row.VerticalAlignment == VerticalAlignment.Center)
                    {
                        textY += (rowHeight - heights[c]) / 2;
                    }
                    else if (row.VerticalAlignment == VerticalAlignment.Bottom)
                    {
                        textY += rowHeight - heights[c];
                    }
                    foreach (Paragraph paragraph in row.Cells[c].Paragraphs)
                    {
                        textY = DrawParagraph(gfx, paragraph, cellX + CellPadding, textY, cellWidth - 2 * CellPadding, true);
                    }
                    if (pen != null)
                    {
                        gfx.DrawRectangle(pen, cellX, y, cellWidth, rowHeight);
                    }
                    cellX += cellWidth;
                }
                y += rowHeight;
            }
            return y;
        }

        /// <summary>
        /// Draws a line chart with PdfSharp.Charting in the chart's box at (x, y).
        /// </summary>
        private static void DrawChart(XGraphics gfx, Chart chart, double x, double y)
        {
            var target = new Charting.Chart(Charting.ChartType.Line);
            target.Font.Name = FontName;
            target.Font.Size = XUnit.FromPoint(9);
            CopyAxis(chart.XAxis, target.XAxis);
            CopyAxis(chart.YAxis, target.YAxis);

            foreach (XSeries xSeries in chart.XValues.Items)
            {
                Charting.XSeries targetX = target.XValues.AddXSeries();
                foreach (string label in xSeries.Labels)
                {
                    if (label == null)
                    {
                        targetX.AddBlank();
                    }
                    else
                    {
                        targetX.Add(label);
                    }
                }
            }

            foreach (Series series in chart.SeriesCollection.Items)
            {
                Charting.Series targetSeries = target.SeriesCollection.AddSeries();
                targetSeries.Name = series.Name ?? "";
                targetSeries.Add(series.Values.ToArray());
                targetSeries.MarkerStyle = Charting.MarkerStyle.None;
                CopyLine(series.LineFormat, targetSeries.LineFormat);
            }

            if (chart.FooterArea.HasLegend)
            {
                target.Legend.Docking = Charting.DockingType.Bottom;
            }

            var frame = new Charting.ChartFrame(new XRect(x, y, chart.Width.Point, chart.Height.Point));
            frame.Add(target);
            frame.DrawChart(gfx);
        }

        private static void CopyAxis(Axis axis, Charting.Axis target)
        {
            target.Title.Caption = axis.Title.Caption ?? "";
            target.MajorTickMark = (Charting.TickMarkType)Enum.Parse(typeof(Charting.TickMarkType), axis.MajorTickMark.ToString());
            target.TickLabels.Format = axis.TickLabels.Format;
            CopyLine(axis.LineFormat, target.LineFormat);
            if (!double.IsNaN(axis.MinimumScale))
            {
                target.MinimumScale = axis.MinimumScale;
            }
            if (!double.IsNaN(axis.MaximumScale))
            {
                target.MaximumScale = axis.MaximumScale;
            }
            if (!double.IsNaN(axis.MajorTick))
            {
                target.MajorTick = axis.MajorTick;
            }
        }

        private static void CopyLine(LineFormat line, Charting.LineFormat target)
        {
            target.Visible = true;
            target.Width = XUnit.FromPoint(line.Width.Point);
            if (line.Color.IsSet)
            {
                target.Color = ToXColor(line.Color);
            }
        }

        private static void DrawBorder(XGraphics gfx, Border border, double x1, double y1, double x2, double y2)
        {
            if (border != null && border.Width.Point > 0)
            {
                gfx.DrawLine(new XPen(ToXColor(border.Color), border.Width.Point), x1, y1, x2, y2);
            }
        }

        private static XColor ToXColor(DocumentObjectModel.Color color)
        {
            return XColor.FromArgb(color.R, color.G, color.B);
        }
    }
}
