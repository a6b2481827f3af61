// STAND-IN, NOT QUESTPDF: the QuestPDF package is not served here, so this holds only the types and
// members that TallyInsightPro's QuestPdfEngine calls, written from those calls. It lays out one page
// design (size, margin, header, a table whose rows run onto as many pages as they need, a footer with
// page numbers) and draws it with PDFsharp, using fonts found on this machine.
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

            var laidOut = _pages.SelectMany(page => Paginate(page).Select(rows => (page, rows))).ToList();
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

        private static XFont Font(PageDescriptor page, TextSpanDescriptor span) =>
            new("Sans", span.Size ?? page.Style.Size, span.IsBold ? XFontStyleEx.Bold : XFontStyleEx.Regular);

        private static double TextHeight(PageDescriptor page, TextDescriptor? text) =>
            text is null || text.Spans.Count == 0 ? 0 : text.Spans.Max(s => Font(page, s).GetHeight());

        private static double Height(PageDescriptor page, Container c) => c.PaddingTop + 2 * c.PaddingAll + TextHeight(page, c.Text) + c.BorderBottom;

        private static List<List<Container>> Rows(TableDescriptor table, TableCellDescriptor cells) =>
            cells.Cells.Chunk(Math.Max(1, table.Columns.Weights.Count)).Select(r => r.ToList()).ToList();

        private static double RowHeight(PageDescriptor page, List<Container> row) => row.Count == 0 ? 0 : row.Max(c => Height(page, c));

        private static (double Top, double Bottom) ContentArea(PageDescriptor page) =>
            (page.MarginPoints + Height(page, page.HeaderContainer),
             page.PageSize.Height - page.MarginPoints - Height(page, page.FooterContainer));

        /// <summary>The body rows each page of this design holds; a design without a table is one page.</summary>
        private static List<List<List<Container>>> Paginate(PageDescriptor page)
        {
            var table = page.ContentContainer.Table;
            if (table is null) return [[]];
            var (top, bottom) = ContentArea(page);
            var available = bottom - top - page.ContentContainer.PaddingTop - RowHeight(page, Rows(table, table.HeaderCells).FirstOrDefault() ?? []);
            var pages = new List<List<List<Container>>> { new() };
            double used = 0;
            foreach (var row in Rows(table, table.BodyCells))
            {
                var height = RowHeight(page, row);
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
            var width = page.PageSize.Width - 2 * page.MarginPoints;
            var (top, bottom) = ContentArea(page);
            DrawBox(gfx, page, page.HeaderContainer, page.MarginPoints, page.MarginPoints, width, pageNumber, totalPages);
            DrawBox(gfx, page, page.FooterContainer, page.MarginPoints, bottom, width, pageNumber, totalPages);

            var content = page.ContentContainer;
            var y = top + content.PaddingTop;
            if (content.Table is not { } table)
            {
                DrawBox(gfx, page, content, page.MarginPoints, top, width, pageNumber, totalPages);
                return;
            }
            var weights = table.Columns.Weights;
            foreach (var row in Rows(table, table.HeaderCells).Take(1).Concat(rows))
            {
                var height = RowHeight(page, row);
                var x = (double)page.MarginPoints;
                for (var i = 0; i < row.Count; i++)
                {
                    var cellWidth = width * (i < weights.Count ? weights[i] / weights.Sum() : 0);
                    DrawBox(gfx, page, row[i], x, y, cellWidth, pageNumber, totalPages, height);
                    x += cellWidth;
                }
                y += height;
            }
        }

        private static void DrawBox(XGraphics gfx, PageDescriptor page, Container c, double x, double y, double width,
            int pageNumber, int totalPages, double? height = null)
        {
            var boxHeight = height ?? Height(page, c);
            var top = y + c.PaddingTop;
            if (c.Background is { } background)
                gfx.DrawRectangle(new XSolidBrush(XColor.FromArgb(Convert.ToInt32(background.TrimStart('#'), 16) | unchecked((int)0xFF000000))), x, top, width, boxHeight - c.PaddingTop);
            if (c.BorderBottom > 0)
            {
                var color = c.BorderColor is { } b ? XColor.FromArgb(Convert.ToInt32(b.TrimStart('#'), 16) | unchecked((int)0xFF000000)) : XColors.Black;
                gfx.DrawLine(new XPen(color, c.BorderBottom), x, y + boxHeight, x + width, y + boxHeight);
            }
            if (c.Text is not { } text) return;

            // Adjacent spans in one font are drawn as one run, so "3 / 12" keeps its spacing.
            var spans = new List<(string Text, XFont Font)>();
            foreach (var span in text.Spans)
            {
                var (value, font) = (span.PageText?.Invoke(pageNumber, totalPages) ?? span.Value, Font(page, span));
                if (spans.Count > 0 && spans[^1].Font.Size == font.Size && spans[^1].Font.Bold == font.Bold)
                    spans[^1] = (spans[^1].Text + value, spans[^1].Font);
                else
                    spans.Add((value, font));
            }
            var textWidth = spans.Sum(s => gfx.MeasureString(s.Text, s.Font).Width);
            var left = c.Centered ? x + (width - textWidth) / 2 : x + c.PaddingAll;
            var state = gfx.Save();
            gfx.IntersectClip(new XRect(x + c.PaddingAll, top, Math.Max(0, width - 2 * c.PaddingAll), boxHeight));
            foreach (var (value, font) in spans)
            {
                gfx.DrawString(value, font, XBrushes.Black, new XPoint(left, top + c.PaddingAll + font.GetHeight() * 0.8));
                left += gfx.MeasureString(value, font).Width;
            }
            gfx.Restore(state);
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

        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) => new(bold ? "bold" : "regular");

        public byte[] GetFont(string faceName)
        {
            var pair = Candidates.FirstOrDefault(p => File.Exists(p[0]))
                ?? throw new FileNotFoundException("No sans-serif font found (install Debian's fonts-dejavu-core).");
            return File.ReadAllBytes(faceName == "bold" && File.Exists(pair[1]) ? pair[1] : pair[0]);
        }
    }
}
