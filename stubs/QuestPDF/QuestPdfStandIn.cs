// STAND-IN, NOT QUESTPDF: the QuestPDF package is not served here, so this holds only the types and
// members that TallyInsightPro's QuestPdfEngine calls, written from those calls. It lays out one page
// design (size, margin, header, a table whose rows run onto as many pages as they need, a footer with
// page numbers), wrapping each text to its box, and draws it with PDFsharp, using fonts found on this
// machine.
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community, Professional, Enterprise }

    public interface IContainer { }

    public interface IDocumentContainer
    {
        void Page(Action<Fluent.PageDescriptor> handler);
    }

    public sealed class TextStyle
    {
        internal float Size { get; private init; } = 12;
        public static TextStyle Default { get; } = new();
        public TextStyle FontSize(float value) => new() { Size = value };
    }
}

namespace QuestPDF
{
    public static class Settings
    {
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Helpers
{
    /// <summary>A page size in points.</summary>
    public sealed record PageSize(float Width, float Height);

    public static class PageSizes
    {
        public static PageSize A4 { get; } = new(595.4f, 842f);
        public static PageSize Landscape(this PageSize size) => new(Math.Max(size.Width, size.Height), Math.Min(size.Width, size.Height));
    }

    public static class Colors
    {
        public static class Grey
        {
            public const string Lighten3 = "#EEEEEE";
            public const string Lighten2 = "#E0E0E0";
        }
    }
}

namespace QuestPDF.Fluent
{
    /// <summary>One piece of a layout: decorations set by the fluent calls, then text or a table.</summary>
    internal sealed class Container : IContainer
    {
        public float PaddingTop, PaddingAll, BorderBottom;
        public string? Background, BorderColor;
        public bool Centered;
        public TextDescriptor? Text;
        public TableDescriptor? Table;
    }

    public sealed class TextSpanDescriptor
    {
        internal string Value = string.Empty;
        internal Func<int, int, string>? PageText;
        internal float? Size;
        internal bool IsBold;
        public TextSpanDescriptor FontSize(float value) { Size = value; return this; }
        public TextSpanDescriptor Bold() { IsBold = true; return this; }
    }

    public sealed class TextDescriptor
    {
        internal List<TextSpanDescriptor> Spans { get; } = [];
        public TextSpanDescriptor Span(string text) => Add(new TextSpanDescriptor { Value = text });
        public TextSpanDescriptor CurrentPageNumber() => Add(new TextSpanDescriptor { PageText = (page, _) => page.ToString() });
        public TextSpanDescriptor TotalPages() => Add(new TextSpanDescriptor { PageText = (_, total) => total.ToString() });
        private TextSpanDescriptor Add(TextSpanDescriptor span) { Spans.Add(span); return span; }
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        internal List<float> Weights { get; } = [];
        public void RelativeColumn(float weight = 1) => Weights.Add(weight);
    }

    public sealed class TableCellDescriptor
    {
        internal List<Container> Cells { get; } = [];
        public IContainer Cell() { var cell = new Container(); Cells.Add(cell); return cell; }
    }

    public sealed class TableDescriptor
    {
        internal TableColumnsDefinitionDescriptor Columns { get; } = new();
        internal TableCellDescriptor HeaderCells { get; } = new();
        internal TableCellDescriptor BodyCells { get; } = new();
        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(Columns);
        public void Header(Action<TableCellDescriptor> handler) => handler(HeaderCells);
        public IContainer Cell() => BodyCells.Cell();
    }

    public sealed class PageDescriptor
    {
        internal PageSize PageSize = PageSizes.A4;
        internal float MarginPoints;
        internal TextStyle Style = TextStyle.Default;
        internal Container HeaderContainer { get; } = new();
        internal Container ContentContainer { get; } = new();
        internal Container FooterContainer { get; } = new();

        public void Size(PageSize size) => PageSize = size;
        public void Margin(float value) => MarginPoints = value;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(Style);
        public IContainer Header() => HeaderContainer;
        public IContainer Content() => ContentContainer;
        public IContainer Footer() => FooterContainer;
    }

    public static class ContainerExtensions
    {
        private static Container With(IContainer container, Action<Container> change) { var c = (Container)container; change(c); return c; }
        public static IContainer PaddingTop(this IContainer container, float value) => With(container, c => c.PaddingTop += value);
        public static IContainer Padding(this IContainer container, float value) => With(container, c => c.PaddingAll += value);
        public static IContainer Background(this IContainer container, string color) => With(container, c => c.Background = color);
        public static IContainer BorderBottom(this IContainer container, float value) => With(container, c => c.BorderBottom = value);
        public static IContainer BorderColor(this IContainer container, string color) => With(container, c => c.BorderColor = color);
        public static IContainer AlignCenter(this IContainer container) => With(container, c => c.Centered = true);

        public static TextSpanDescriptor Text(this IContainer container, string text)
        {
            var descriptor = new TextDescriptor();
            ((Container)container).Text = descriptor;
            return descriptor.Span(text);
        }

        public static void Text(this IContainer container, Action<TextDescriptor> handler)
        {
            var descriptor = new TextDescriptor();
            handler(descriptor);
            ((Container)container).Text = descriptor;
        }

        public static void Table(this IContainer container, Action<TableDescriptor> handler)
        {
            var table = new TableDescriptor();
            handler(table);
            ((Container)container).Table = table;
        }
    }

    public sealed class Document : IDocumentContainer
    {
        private readonly List<PageDescriptor> _pages = [];

        public static Document Create(Action<IDocumentContainer> handler)
        {
            var document = new Document();
            handler(document);
            return document;
        }

        public void Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            _pages.Add(page);
        }

        public byte[] GeneratePdf()
        {
            if (Settings.License is null)
                throw new InvalidOperationException("Set QuestPDF.Settings.License before generating a document.");
            GlobalFontSettings.FontResolver ??= new MachineFontResolver();

            // Text is measured while rows are laid out, before any page is drawn.
            using var measure = XGraphics.CreateMeasureContext(new XSize(1, 1), XGraphicsUnit.Point, XPageDirection.Downwards);
            var laidOut = _pages.SelectMany(page => Paginate(measure, page).Select(rows => (page, rows))).ToList();
            using var pdf = new PdfDocument();
            for (var i = 0; i < laidOut.Count; i++)
            {
                var (page, rows) = laidOut[i];
                var pdfPage = pdf.AddPage();
                pdfPage.Width = XUnit.FromPoint(page.PageSize.Width);
                pdfPage.Height = XUnit.FromPoint(page.PageSize.Height);
                using var gfx = XGraphics.FromPdfPage(pdfPage);
                DrawPage(gfx, page, rows, i + 1, laidOut.Count);
            }
            using var stream = new MemoryStream();
            pdf.Save(stream, false);
            return stream.ToArray();
        }

        // ---- layout -------------------------------------------------------------------------

        /// <summary>A text is set in its first span's font: each text QuestPdfEngine writes has one font.</summary>
        private static XFont Font(PageDescriptor page, TextDescriptor text) =>
            new("Sans", text.Spans[0].Size ?? page.Style.Size, text.Spans[0].IsBold ? XFontStyleEx.Bold : XFontStyleEx.Regular);

        /// <summary>
        /// A box's text in lines that fit its width: broken at the line breaks in the value, then
        /// between words, and inside a word wider than the box.
        /// </summary>
        private static List<string> Lines(XGraphics gfx, PageDescriptor page, Container c, double width, int pageNumber, int totalPages)
        {
            if (c.Text is not { Spans.Count: > 0 } text) return [];
            var font = Font(page, text);
            var room = width - 2 * c.PaddingAll;
            bool Fits(string value) => gfx.MeasureString(value, font).Width <= room;
            var lines = new List<string>();
            var value = string.Concat(text.Spans.Select(s => s.PageText?.Invoke(pageNumber, totalPages) ?? s.Value));
            foreach (var paragraph in value.ReplaceLineEndings("\n").Split('\n'))
            {
                var line = string.Empty;
                foreach (var word in paragraph.Split(' '))
                {
                    var next = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && !Fits(next))
                    {
                        lines.Add(line);
                        next = word;
                    }
                    while (next.Length > 1 && !Fits(next))
                    {
                        var cut = Math.Max(1, Enumerable.Range(1, next.Length - 1).LastOrDefault(n => Fits(next[..n])));
                        lines.Add(next[..cut]);
                        next = next[cut..];
                    }
                    line = next;
                }
                lines.Add(line);
            }
            return lines;
        }

        private static double Height(XGraphics gfx, PageDescriptor page, Container c, double width) =>
            c.PaddingTop + 2 * c.PaddingAll + c.BorderBottom
            + (c.Text is { Spans.Count: > 0 } text ? Lines(gfx, page, c, width, 0, 0).Count * Font(page, text).GetHeight() : 0);

        private static double PageWidth(PageDescriptor page) => page.PageSize.Width - 2 * page.MarginPoints;

        private static List<List<Container>> Rows(TableDescriptor table, TableCellDescriptor cells) =>
            cells.Cells.Chunk(Math.Max(1, table.Columns.Weights.Count)).Select(r => r.ToList()).ToList();

        private static double ColumnWidth(PageDescriptor page, TableDescriptor table, int column) =>
            column < table.Columns.Weights.Count ? PageWidth(page) * table.Columns.Weights[column] / table.Columns.Weights.Sum() : 0;

        /// <summary>A row is as tall as its tallest cell.</summary>
        private static double RowHeight(XGraphics gfx, PageDescriptor page, TableDescriptor table, List<Container> row) =>
            row.Count == 0 ? 0 : row.Select((c, i) => Height(gfx, page, c, ColumnWidth(page, table, i))).Max();

        private static (double Top, double Bottom) ContentArea(XGraphics gfx, PageDescriptor page) =>
            (page.MarginPoints + Height(gfx, page, page.HeaderContainer, PageWidth(page)),
             page.PageSize.Height - page.MarginPoints - Height(gfx, page, page.FooterContainer, PageWidth(page)));

        /// <summary>The body rows each page of this design holds; a design without a table is one page.</summary>
        private static List<List<List<Container>>> Paginate(XGraphics gfx, PageDescriptor page)
        {
            var table = page.ContentContainer.Table;
            // A page without a table always yields one page in this stub, so content text longer
            // than the page runs past its bottom edge, unlike QuestPDF, which carries such text
            // onto further pages.
            if (table is null) return [[]];
            var (top, bottom) = ContentArea(gfx, page);
            var available = bottom - top - page.ContentContainer.PaddingTop - RowHeight(gfx, page, table, Rows(table, table.HeaderCells).FirstOrDefault() ?? []);
            var pages = new List<List<List<Container>>> { new() };
            double used = 0;
            foreach (var row in Rows(table, table.BodyCells))
            {
                var height = RowHeight(gfx, page, table, row);
                if (used + height > available && pages[^1].Count > 0)
                {
                    pages.Add([]);
                    used = 0;
                }
                pages[^1].Add(row);
                used += height;
            }
            return pages;
        }

        // ---- drawing ------------------------------------------------------------------------

        private static void DrawPage(XGraphics gfx, PageDescriptor page, List<List<Container>> rows, int pageNumber, int totalPages)
        {
            var width = PageWidth(page);
            var (top, bottom) = ContentArea(gfx, page);
            DrawBox(gfx, page, page.HeaderContainer, page.MarginPoints, page.MarginPoints, width, pageNumber, totalPages);
            DrawBox(gfx, page, page.FooterContainer, page.MarginPoints, bottom, width, pageNumber, totalPages);

            var content = page.ContentContainer;
            var y = top + content.PaddingTop;
            if (content.Table is not { } table)
            {
                DrawBox(gfx, page, content, page.MarginPoints, top, width, pageNumber, totalPages);
                return;
            }
            // Only the header's first row is drawn, on every page; QuestPDF repeats every header
            // row at the top of each page the table spans.
            foreach (var row in Rows(table, table.HeaderCells).Take(1).Concat(rows))
            {
                var height = RowHeight(gfx, page, table, row);
                var x = (double)page.MarginPoints;
                for (var i = 0; i < row.Count; i++)
                {
                    var cellWidth = ColumnWidth(page, table, i);
                    DrawBox(gfx, page, row[i], x, y, cellWidth, pageNumber, totalPages, height);
                    x += cellWidth;
                }
                y += height;
            }
        }

        private static void DrawBox(XGraphics gfx, PageDescriptor page, Container c, double x, double y, double width,
            int pageNumber, int totalPages, double? height = null)
        {
            var boxHeight = height ?? Height(gfx, page, c, width);
            var top = y + c.PaddingTop;
            if (c.Background is { } background)
                gfx.DrawRectangle(new XSolidBrush(XColor.FromArgb(Convert.ToInt32(background.TrimStart('#'), 16) | unchecked((int)0xFF000000))), x, top, width, boxHeight - c.PaddingTop);
            if (c.BorderBottom > 0)
            {
                var color = c.BorderColor is { } b ? XColor.FromArgb(Convert.ToInt32(b.TrimStart('#'), 16) | unchecked((int)0xFF000000)) : XColors.Black;
                gfx.DrawLine(new XPen(color, c.BorderBottom), x, y + boxHeight, x + width, y + boxHeight);
            }
            if (c.Text is not { Spans.Count: > 0 } text) return;

            var font = Font(page, text);
            var lineTop = top + c.PaddingAll;
            foreach (var line in Lines(gfx, page, c, width, pageNumber, totalPages))
            {
                var left = c.Centered ? x + (width - gfx.MeasureString(line, font).Width) / 2 : x + c.PaddingAll;
                gfx.DrawString(line, font, XBrushes.Black, new XPoint(left, lineTop + font.GetHeight() * 0.8));
                lineTop += font.GetHeight();
            }
        }
    }

    /// <summary>Regular and bold sans-serif faces from this machine's fonts (DejaVu here, Arial on Windows).</summary>
    internal sealed class MachineFontResolver : IFontResolver
    {
        private static readonly string[][] Candidates =
        [
            ["/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf"],
            [@"C:\Windows\Fonts\arial.ttf", @"C:\Windows\Fonts\arialbd.ttf"],
        ];

        /// <summary>
        /// The family name and the italic flag are ignored, so every text gets this machine's
        /// regular or bold sans face, unlike QuestPDF, which uses the font family the text style
        /// names and renders italics.
        /// </summary>
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) => new(bold ? "bold" : "regular");

        public byte[] GetFont(string faceName)
        {
            var pair = Candidates.FirstOrDefault(p => File.Exists(p[0]))
                ?? throw new FileNotFoundException("No sans-serif font found (install Debian's fonts-dejavu-core).");
            return File.ReadAllBytes(faceName == "bold" && File.Exists(pair[1]) ? pair[1] : pair[0]);
        }
    }
}
