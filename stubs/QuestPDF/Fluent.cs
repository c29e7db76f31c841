// Stand-in for QuestPDF (not served here): the fluent document, page, column, row, table, text and
// image API that Pribeno's PDF exports call. Elements are measured and drawn with PdfSharpCore;
// columns and tables break across pages between their items and rows.
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using PdfSharpCore.Utils;
using QuestPDF.Drawing;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SixLabors.ImageSharp.PixelFormats;

namespace QuestPDF.Fluent
{
    internal sealed class Ctx
    {
        public XGraphics Gfx = null!;
        public int Page;
        public int TotalPages;

        public static XFont Font(TextStyle s) => new(s.Family ?? DefaultFamily, s.Size ?? 12,
            s.IsBold == true ? XFontStyle.Bold : XFontStyle.Regular, new XPdfFontOptions(PdfFontEncoding.Unicode));

        private static string DefaultFamily => PdfSharpCore.Fonts.GlobalFontSettings.FontResolver.DefaultFontName;

        public static XColor Color(string? hex)
        {
            if (string.IsNullOrEmpty(hex)) return XColors.Black;
            // A colour is read as one hexadecimal number of which only the low 24 bits are used.
            // An eight-digit #AARRGGBB value therefore loses its alpha, and a short form such as
            // #FFF comes out as red 0, green 15, blue 255. QuestPDF accepts both the short and the
            // alpha forms.
            var v = Convert.ToUInt32(hex.TrimStart('#'), 16);
            return XColor.FromArgb((int)((v >> 16) & 0xFF), (int)((v >> 8) & 0xFF), (int)(v & 0xFF));
        }
    }

    /// <summary>A box that is measured for a width and drawn into a rectangle.</summary>
    public abstract class Element
    {
        internal abstract float Measure(Ctx c, float width, TextStyle style);
        internal virtual float NaturalWidth(Ctx c, float width, TextStyle style) => width;
        internal virtual float FixedWidth => 0;
        internal abstract void Draw(Ctx c, float x, float y, float width, float height, TextStyle style);
    }

    /// <summary>An element with one child slot; the plain slot adds nothing to its child.</summary>
    internal class Wrapper : Element, IContainer
    {
        public Element? Child;
        internal override float Measure(Ctx c, float width, TextStyle style) => Child?.Measure(c, width, style) ?? 0;
        internal override float NaturalWidth(Ctx c, float width, TextStyle style) => Child?.NaturalWidth(c, width, style) ?? 0;
        internal override float FixedWidth => Child?.FixedWidth ?? 0;
        internal override void Draw(Ctx c, float x, float y, float width, float height, TextStyle style) =>
            Child?.Draw(c, x, y, width, height, style);
    }

    /// <summary>Scales its child down when the child's constant widths need more than the given width.</summary>
    internal sealed class ScaleToFit : Wrapper
    {
        /// <summary>
        /// Only the constant widths of the content count here, such as a table's constant columns.
        /// Content made only of relative items or text is never shrunk, and height is never
        /// considered. QuestPDF's ScaleToFit shrinks its content until it fits both the available
        /// width and height.
        /// </summary>
        private float Scale(float width) => FixedWidth > width ? width / FixedWidth : 1;
        internal override float Measure(Ctx c, float width, TextStyle style) => base.Measure(c, width / Scale(width), style) * Scale(width);
        internal override void Draw(Ctx c, float x, float y, float width, float height, TextStyle style)
        {
            var scale = Scale(width);
            var state = c.Gfx.Save();
            c.Gfx.TranslateTransform(x, y);
            c.Gfx.ScaleTransform(scale);
            base.Draw(c, 0, 0, width / scale, height / scale, style);
            c.Gfx.Restore(state);
        }
    }

    internal sealed class Padding(float left, float top, float right, float bottom) : Wrapper
    {
        internal override float Measure(Ctx c, float width, TextStyle style) => top + bottom + base.Measure(c, width - left - right, style);
        internal override float NaturalWidth(Ctx c, float width, TextStyle style) => left + right + base.NaturalWidth(c, width - left - right, style);
        internal override void Draw(Ctx c, float x, float y, float width, float height, TextStyle style) =>
            base.Draw(c, x + left, y + top, width - left - right, height - top - bottom, style);
    }

    internal sealed class StyleScope(Func<TextStyle, TextStyle> change) : Wrapper
    {
        public TextStyle Apply(TextStyle style) => change(TextStyle.Default).Over(style);
        internal override float Measure(Ctx c, float width, TextStyle style) => base.Measure(c, width, Apply(style));
        internal override float NaturalWidth(Ctx c, float width, TextStyle style) => base.NaturalWidth(c, width, Apply(style));
        internal override void Draw(Ctx c, float x, float y, float width, float height, TextStyle style) =>
            base.Draw(c, x, y, width, height, Apply(style));
    }

    internal sealed class Align(float horizontal, bool top) : Wrapper
    {
        internal override void Draw(Ctx c, float x, float y, float width, float height, TextStyle style)
        {
            var w = Math.Min(width, base.NaturalWidth(c, width, style));
            var h = top ? base.Measure(c, w, style) : height;
            base.Draw(c, x + (width - w) * horizontal, y, w, h, style);
        }
    }

    internal sealed class FixedHeight(float height) : Wrapper
    {
        internal override float Measure(Ctx c, float width, TextStyle style) => height;
        internal override void Draw(Ctx c, float x, float y, float width, float h, TextStyle style) => base.Draw(c, x, y, width, height, style);
    }

    internal sealed class Border(float bottom) : Wrapper
    {
        public string? Color;
        internal override float Measure(Ctx c, float width, TextStyle style) => base.Measure(c, width, style) + bottom;
        internal override void Draw(Ctx c, float x, float y, float width, float height, TextStyle style)
        {
            base.Draw(c, x, y, width, height - bottom, style);
            var ly = y + height - bottom / 2;
            c.Gfx.DrawLine(new XPen(Ctx.Color(Color), bottom), x, ly, x + width, ly);
        }
    }

    public sealed class LineDescriptor : Element
    {
        internal float Thickness;
        internal string? Color;
        public LineDescriptor LineColor(string color) { Color = color; return this; }
        internal override float Measure(Ctx c, float width, TextStyle style) => Thickness;
        internal override void Draw(Ctx c, float x, float y, float width, float height, TextStyle style) =>
            c.Gfx.DrawLine(new XPen(Ctx.Color(Color), Thickness), x, y + Thickness / 2, x + width, y + Thickness / 2);
    }

    public sealed class ImageDescriptor : Element
    {
        internal byte[] Bytes = [];
        /// <summary>The image is scaled to fit the area it is given, keeping its proportions.</summary>
        public ImageDescriptor FitArea() => this;

        private XImage Load()
        {
            ImageSource.ImageSourceImpl ??= new ImageSharpImageSource<Rgba32>();
            return XImage.FromStream(() => new MemoryStream(Bytes));
        }

        internal override float Measure(Ctx c, float width, TextStyle style)
        {
            using var img = Load();
            return (float)(width * img.PixelHeight / img.PixelWidth);
        }

        internal override void Draw(Ctx c, float x, float y, float width, float height, TextStyle style)
        {
            using var img = Load();
            var scale = Math.Min(width / img.PixelWidth, height / img.PixelHeight);
            double w = img.PixelWidth * scale, h = img.PixelHeight * scale;
            c.Gfx.DrawImage(img, x + (width - w), y, w, h);
        }
    }

    public sealed class TextDescriptor : Element
    {
        private readonly List<Func<Ctx, string>> _spans = [];
        public void Span(string text) => _spans.Add(_ => text);
        public void CurrentPageNumber() => _spans.Add(c => c.Page.ToString());
        public void TotalPages() => _spans.Add(c => c.TotalPages.ToString());

        private List<string> Lines(Ctx c, float width, TextStyle style)
        {
            var font = Ctx.Font(style);
            var lines = new List<string>();
            foreach (var paragraph in string.Concat(_spans.Select(s => s(c))).Split('\n'))
            {
                var line = "";
                foreach (var word in paragraph.Split(' '))
                {
                    var next = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && c.Gfx.MeasureString(next, font).Width > width) { lines.Add(line); line = word; }
                    else line = next;
                }
                lines.Add(line);
            }
            return lines;
        }

        private static float LineHeight(TextStyle style) => (style.Size ?? 12) * 1.2f;

        internal override float Measure(Ctx c, float width, TextStyle style) => Lines(c, width, style).Count * LineHeight(style);

        internal override float NaturalWidth(Ctx c, float width, TextStyle style)
        {
            var font = Ctx.Font(style);
            return (float)Lines(c, width, style).Max(l => c.Gfx.MeasureString(l, font).Width);
        }

        internal override void Draw(Ctx c, float x, float y, float width, float height, TextStyle style)
        {
            var font = Ctx.Font(style);
            var brush = new XSolidBrush(Ctx.Color(style.Color));
            foreach (var line in Lines(c, width, style))
            {
                c.Gfx.DrawString(line, font, brush, new XPoint(x, y), XStringFormats.TopLeft);
                y += LineHeight(style);
            }
        }
    }

    public sealed class ColumnDescriptor : Element
    {
        internal readonly List<Wrapper> Items = [];
        internal float Gap;
        public void Spacing(float value) => Gap = value;
        public IContainer Item() { var w = new Wrapper(); Items.Add(w); return w; }

        internal override float Measure(Ctx c, float width, TextStyle style) =>
            Items.Sum(i => i.Measure(c, width, style)) + Gap * Math.Max(0, Items.Count - 1);

        internal override void Draw(Ctx c, float x, float y, float width, float height, TextStyle style)
        {
            foreach (var item in Items)
            {
                var h = item.Measure(c, width, style);
                item.Draw(c, x, y, width, h, style);
                y += h + Gap;
            }
        }
    }

    /// <summary>One line of items laid out like a table row: constant widths first, the rest shared by relative size.</summary>
    public sealed class RowDescriptor : Element
    {
        private readonly List<(float Constant, float Relative)> _widths = [];
        private readonly List<Wrapper> _items = [];
        public IContainer RelativeItem(float size = 1) => Add(0, size);
        public IContainer ConstantItem(float size) => Add(size, 0);

        private Wrapper Add(float constant, float relative)
        {
            var w = new Wrapper();
            _widths.Add((constant, relative));
            _items.Add(w);
            return w;
        }

        private RowElement AsRow() => new(_widths, _items.ToArray());

        internal override float Measure(Ctx c, float width, TextStyle style) => AsRow().Measure(c, width, style);

        internal override void Draw(Ctx c, float x, float y, float width, float height, TextStyle style) =>
            AsRow().Draw(c, x, y, width, height, style);
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        internal readonly List<(float Constant, float Relative)> Columns = [];
        public void ConstantColumn(float width) => Columns.Add((width, 0));
        public void RelativeColumn(float size = 1) => Columns.Add((0, size));
    }

    public sealed class TableCellDescriptor
    {
        internal readonly List<Wrapper> Cells = [];
        public IContainer Cell() { var w = new Wrapper(); Cells.Add(w); return w; }
    }

    public sealed class TableDescriptor : Element
    {
        private readonly TableColumnsDefinitionDescriptor _columns = new();
        private readonly TableCellDescriptor _header = new();
        private readonly TableCellDescriptor _body = new();
        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> define) => define(_columns);
        /// <summary>
        /// The header cells become the table's first rows and are laid out only once. When the
        /// table runs onto a further page, its header is not shown again there, unlike QuestPDF,
        /// which repeats a table header on every page the table covers.
        /// </summary>
        public void Header(Action<TableCellDescriptor> header) => header(_header);
        public IContainer Cell() => _body.Cell();
        internal override float FixedWidth => _columns.Columns.Sum(col => col.Constant);

        /// <summary>The header row first, then the body cells filled left to right.</summary>
        internal IEnumerable<RowElement> Rows()
        {
            var n = Math.Max(1, _columns.Columns.Count);
            foreach (var cells in _header.Cells.Chunk(n).Concat(_body.Cells.Chunk(n)))
                yield return new RowElement(_columns.Columns, cells);
        }

        internal override float Measure(Ctx c, float width, TextStyle style) => Rows().Sum(r => r.Measure(c, width, style));

        internal override void Draw(Ctx c, float x, float y, float width, float height, TextStyle style)
        {
            foreach (var row in Rows())
            {
                var h = row.Measure(c, width, style);
                row.Draw(c, x, y, width, h, style);
                y += h;
            }
        }
    }

    internal sealed class RowElement(List<(float Constant, float Relative)> columns, Wrapper[] cells) : Element
    {
        private IEnumerable<(Wrapper Cell, float X, float Width)> Layout(float width)
        {
            var free = Math.Max(0, width - columns.Sum(col => col.Constant));
            var relative = columns.Sum(col => col.Relative);
            float x = 0;
            for (int i = 0; i < cells.Length; i++)
            {
                var w = columns[i].Constant + (relative > 0 ? free * columns[i].Relative / relative : 0);
                yield return (cells[i], x, w);
                x += w;
            }
        }

        internal override float Measure(Ctx c, float width, TextStyle style) =>
            Layout(width).Select(l => l.Cell.Measure(c, l.Width, style)).DefaultIfEmpty(0).Max();

        internal override void Draw(Ctx c, float x, float y, float width, float height, TextStyle style)
        {
            foreach (var (cell, cx, w) in Layout(width)) cell.Draw(c, x + cx, y, w, height, style);
        }
    }

    public static class ContainerExtensions
    {
        private static IContainer Add(IContainer container, Element element)
        {
            ((Wrapper)container).Child = element;
            return element as IContainer ?? container;
        }

        public static IContainer Element(this IContainer container, Action<IContainer> compose)
        {
            var slot = (IContainer)Add(container, new Wrapper());
            compose(slot);
            return slot;
        }

        public static void Column(this IContainer container, Action<ColumnDescriptor> compose)
        { var col = new ColumnDescriptor(); Add(container, col); compose(col); }

        public static void Row(this IContainer container, Action<RowDescriptor> compose)
        { var row = new RowDescriptor(); Add(container, row); compose(row); }

        public static void Table(this IContainer container, Action<TableDescriptor> compose)
        { var table = new TableDescriptor(); Add(container, table); compose(table); }

        public static void Text(this IContainer container, string? text)
        { var t = new TextDescriptor(); t.Span(text ?? ""); Add(container, t); }

        public static void Text(this IContainer container, Action<TextDescriptor> compose)
        { var t = new TextDescriptor(); Add(container, t); compose(t); }

        public static ImageDescriptor Image(this IContainer container, byte[] bytes)
        { var image = new ImageDescriptor { Bytes = bytes }; Add(container, image); return image; }

        public static LineDescriptor LineHorizontal(this IContainer container, float thickness)
        { var line = new LineDescriptor { Thickness = thickness }; Add(container, line); return line; }

        public static IContainer DefaultTextStyle(this IContainer container, Func<TextStyle, TextStyle> style) => Add(container, new StyleScope(style));
        public static IContainer PaddingTop(this IContainer container, float value) => Add(container, new Padding(0, value, 0, 0));
        public static IContainer PaddingBottom(this IContainer container, float value) => Add(container, new Padding(0, 0, 0, value));
        public static IContainer PaddingHorizontal(this IContainer container, float value) => Add(container, new Padding(value, 0, value, 0));
        public static IContainer PaddingVertical(this IContainer container, float value) => Add(container, new Padding(0, value, 0, value));
        public static IContainer AlignCenter(this IContainer container) => Add(container, new Align(0.5f, false));
        public static IContainer AlignRight(this IContainer container) => Add(container, new Align(1f, false));
        public static IContainer AlignTop(this IContainer container) => Add(container, new Align(0f, true));
        public static IContainer ScaleToFit(this IContainer container) => Add(container, new ScaleToFit());
        public static IContainer Height(this IContainer container, float value) => Add(container, new FixedHeight(value));
        public static IContainer BorderBottom(this IContainer container, float value) => Add(container, new Border(value));

        public static IContainer BorderColor(this IContainer container, string color)
        {
            if (container is Border border) { border.Color = color; return border; }
            return Add(container, new Border(0) { Color = color });
        }
    }

    public static class TextStyleExtensions
    {
        public static TextStyle FontSize(this TextStyle style, float size) => style with { Size = size };
        public static TextStyle Bold(this TextStyle style) => style with { IsBold = true };
        /// <summary>
        /// SemiBold sets the same bold flag as Bold, so both print in the bold face; QuestPDF gives
        /// SemiBold its own weight of 600.
        /// </summary>
        public static TextStyle SemiBold(this TextStyle style) => style with { IsBold = true };
        public static TextStyle FontColor(this TextStyle style, string color) => style with { Color = color };
        public static TextStyle FontFamily(this TextStyle style, string family) => style with { Family = family };
    }

    public sealed class PageDescriptor
    {
        internal PageSize PageSize = PageSizes.A4;
        internal float MarginPoints;
        internal Func<TextStyle, TextStyle> Style = s => s;
        internal readonly Wrapper HeaderSlot = new(), ContentSlot = new(), FooterSlot = new();
        public void Size(PageSize size) => PageSize = size;
        public void Margin(float value, Unit unit = Unit.Point) => MarginPoints = Units.ToPoints(value, unit);
        public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Style = style;
        public IContainer Header() => HeaderSlot;
        public IContainer Content() => ContentSlot;
        public IContainer Footer() => FooterSlot;
    }

    public sealed class Document : IDocumentContainer
    {
        internal readonly List<PageDescriptor> Pages = [];

        public static Document Create(Action<IDocumentContainer> compose)
        {
            var document = new Document();
            compose(document);
            return document;
        }

        public void GeneratePdf(string filePath) => File.WriteAllBytes(filePath, GeneratePdf());

        public byte[] GeneratePdf()
        {
            RegisteredFontResolver.Install();
            var pdf = new PdfDocument();
            var c = new Ctx();
            var sheets = new List<(PageDescriptor Page, TextStyle Style, List<(Element Block, float Y, float Height, TextStyle Style)> Blocks)>();
            foreach (var page in Pages)
            {
                var style = page.Style(TextStyle.Default).Over(new TextStyle { Size = 12 });
                float m = page.MarginPoints, width = page.PageSize.Width - 2 * m;
                c.Gfx = XGraphics.CreateMeasureContext(new XSize(page.PageSize.Width, page.PageSize.Height), XGraphicsUnit.Point, XPageDirection.Downwards);
                float top = m + page.HeaderSlot.Measure(c, width, style);
                float bottom = page.PageSize.Height - m - page.FooterSlot.Measure(c, width, style);
                var blocks = new List<(Element, float, TextStyle)>();
                Flatten(page.ContentSlot, style, 0, blocks);
                var current = new List<(Element, float, float, TextStyle)>();
                float y = top;
                foreach (var (block, gap, blockStyle) in blocks)
                {
                    var h = block.Measure(c, width, blockStyle);
                    // A block is never split: text or a table row that does not fit moves whole to
                    // the next sheet. A block taller than the space between header and footer gets
                    // a sheet of its own and runs on past the footer. QuestPDF breaks text over
                    // pages and raises a layout exception for content that can never fit.
                    if (current.Count > 0 && y + gap + h > bottom)
                    {
                        sheets.Add((page, style, current));
                        current = [];
                        y = top;
                    }
                    else if (current.Count > 0) y += gap;
                    current.Add((block, y, h, blockStyle));
                    y += h;
                }
                sheets.Add((page, style, current));
            }

            c.TotalPages = sheets.Count;
            foreach (var (page, style, blocks) in sheets)
            {
                c.Page++;
                var pdfPage = pdf.AddPage();
                pdfPage.Width = page.PageSize.Width;
                pdfPage.Height = page.PageSize.Height;
                using var gfx = XGraphics.FromPdfPage(pdfPage);
                c.Gfx = gfx;
                float m = page.MarginPoints, width = page.PageSize.Width - 2 * m;
                page.HeaderSlot.Draw(c, m, m, width, page.HeaderSlot.Measure(c, width, style), style);
                var footerHeight = page.FooterSlot.Measure(c, width, style);
                page.FooterSlot.Draw(c, m, page.PageSize.Height - m - footerHeight, width, footerHeight, style);
                foreach (var (block, y, h, blockStyle) in blocks)
                    block.Draw(c, m, y, width, h, blockStyle);
            }

            using var ms = new MemoryStream();
            pdf.Save(ms);
            return ms.ToArray();
        }

        /// <summary>
        /// Splits the content into blocks that may start a new page: the items of columns and the
        /// rows of tables, reached through plain slots and style scopes.
        /// </summary>
        private static void Flatten(Element element, TextStyle style, float gap, List<(Element, float, TextStyle)> blocks)
        {
            switch (element)
            {
                case StyleScope scope when scope.Child is not null:
                    Flatten(scope.Child, scope.Apply(style), gap, blocks); break;
                // Only plain slots, style scopes, columns and tables are opened up into blocks. A
                // column placed under padding, alignment, a border or inside a row stays one block
                // and cannot break across pages, whereas QuestPDF paginates through such wrappers.
                case Wrapper w when w.GetType() == typeof(Wrapper):
                    if (w.Child is not null) Flatten(w.Child, style, gap, blocks);
                    break;
                case ColumnDescriptor col:
                    for (int i = 0; i < col.Items.Count; i++) Flatten(col.Items[i], style, i == 0 ? gap : col.Gap, blocks);
                    break;
                case TableDescriptor table:
                    var first = true;
                    foreach (var row in table.Rows()) { blocks.Add((row, first ? gap : 0, style)); first = false; }
                    break;
                default:
                    blocks.Add((element, gap, style)); break;
            }
        }
    }

    public static class DocumentContainerExtensions
    {
        public static void Page(this IDocumentContainer container, Action<PageDescriptor> compose)
        {
            var page = new PageDescriptor();
            compose(page);
            ((Document)container).Pages.Add(page);
        }
    }
}
