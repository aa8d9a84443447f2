/*
 * Draws a configuration report into a PDF. Each AddTable call writes a bold title, then one row
 * per parameter, with the wrapped description on the left and the value at a fixed x position,
 * then a blank row. A running y position tracks the next row on the current page, and a row that
 * would cross the bottom margin goes to a new page. Fonts are Arial on Windows and DejaVu Sans
 * elsewhere, with Unicode encoding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eco.Models.Parameters;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace Eco.Models
{
    // Отчет о конфигурации в PDF: таблицы параметров и юстировочных параметров (описание, значение)
    public class PdfCreator
    {
        private const double Margin = 40;
        private const double ValueColumn = 400;
        private readonly PdfDocument document = new PdfDocument();
        private readonly XFont font;
        private readonly XFont boldFont;
        private XGraphics gfx;
        /// <summary>
        /// Top of the next row on the current page, reset to Margin whenever a page is added.
        /// </summary>
        private double y;

        public PdfCreator()
        {
            string family = OperatingSystem.IsWindows() ? "Arial" : "DejaVu Sans";
            var unicode = new XPdfFontOptions(PdfFontEncoding.Unicode);
            font = new XFont(family, 9, XFontStyle.Regular, unicode);
            boldFont = new XFont(family, 11, XFontStyle.Bold, unicode);
            NewPage();
        }

        public void AddTable(string title, IEnumerable<Parameter> parameters)
        {
            Line(title, null, boldFont);
            foreach (var p in parameters)
                Line(p.Descr, p.Value?.GetString(), font);
            y += font.Height;
        }

        public void Save(string path) => document.Save(path);

        private void NewPage()
        {
            // The previous page's graphics object is disposed before the next page gets its own.
            gfx?.Dispose();
            gfx = XGraphics.FromPdfPage(document.AddPage());
            y = Margin;
        }

        private void Line(string descr, string value, XFont f)
        {
            // A title (value null) wraps across the page between both margins, while a description
            // wraps in the left column, ending 10 before ValueColumn. For a page 595 wide that is
            // 515 for a title and 350 for a description.
            var lines = Wrap(descr ?? "", f, (value == null ? gfx.PageSize.Width - Margin : ValueColumn - 10) - Margin);
            // The whole wrapped block is moved to a new page together, so a description is never
            // split across pages.
            if (y + lines.Count * f.Height > gfx.PageSize.Height - Margin)
                NewPage();
            // The value is drawn once, level with the first line of its description.
            if (value != null)
                gfx.DrawString(value, f, XBrushes.Black, ValueColumn, y, XStringFormats.TopLeft);
            foreach (var l in lines)
            {
                gfx.DrawString(l, f, XBrushes.Black, Margin, y, XStringFormats.TopLeft);
                y += f.Height;
            }
        }

        private List<string> Wrap(string text, XFont f, double width)
        {
            var lines = new List<string>();
            string line = "";
            // Empty pieces from repeated spaces are skipped, and a single word wider than the
            // column stays whole on its own line.
            foreach (var word in text.Split(' ').Where(w => w.Length > 0))
            {
                string next = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && gfx.MeasureString(next, f).Width > width)
                {
                    lines.Add(line);
                    line = word;
                }
                else
                    line = next;
            }
            // The last line is always added, so empty text still takes one row.
            lines.Add(line);
            return lines;
        }
    }
}
