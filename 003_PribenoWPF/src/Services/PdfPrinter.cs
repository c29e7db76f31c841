/*
 * Prints a PDF that the caller renders on demand: Print shows the printer dialog, calls the render
 * delegate with a landscape flag and loads the bytes through the Windows PDF API. Each page is
 * rasterized to PNG at the given dpi and drawn centered and scaled to fit. The first attempt goes
 * through a WPF DocumentPaginator; if that throws a printing, XPS or COM exception, the job is
 * printed again through System.Drawing on the same printer, calling the delegate a second time.
 * Other exception types propagate unchanged.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Pribeno.WPF.Services
{
    /// <summary>
    /// Drucken eines PDF-Exports. Die Seiten werden über den Windows-PDF-Renderer als Bilder
    /// ausgegeben; scheitert der WPF/XPS-Druckweg, wird über GDI gedruckt.</summary>
    public static class PdfPrinter
    {
        /// <summary>Fragt den Drucker ab, erzeugt das PDF passend zur Blattausrichtung und druckt es.</summary>
        public static void Print(Func<bool, byte[]> render, string jobDescription, int dpi = 300)
        {
            var pd = new PrintDialog();
            if (pd.ShowDialog() != true) return;
            try
            {
                double pw = pd.PrintableAreaWidth, ph = pd.PrintableAreaHeight;
                // The fallback applies when the driver reports no usable area; 793.7 by 1122.5
                // units at 96 per inch is 210 by 297 mm, an upright A4 sheet.
                if (double.IsNaN(pw) || pw < 200) pw = 793.7;
                if (double.IsNaN(ph) || ph < 200) ph = 1122.5;
                // The landscape flag comes from the shape of the area: an area wider than tall
                // asks the delegate for a landscape document.
                Windows.Data.Pdf.PdfDocument doc = LoadPdf(render(pw > ph));
                // An empty PDF prints nothing and shows no error.
                if (doc.PageCount == 0) return;
                pd.PrintDocument(new PdfPrintPaginator(doc, new Size(pw, ph), dpi), jobDescription);
            }
            catch (Exception ex) when (IsXpsInfrastructureError(ex))
            {
                // XPS-Weg gescheitert: Ausgabe über den klassischen GDI-Druck.
                try
                {
                    // Here the orientation comes from the print ticket instead of the area shape;
                    // any error while reading the ticket leaves portrait.
                    var landscape = false;
                    try { if (pd.PrintTicket?.PageOrientation is
                            System.Printing.PageOrientation.Landscape or System.Printing.PageOrientation.ReverseLandscape)
                            landscape = true; }
                    catch { }
                    Windows.Data.Pdf.PdfDocument graphic = LoadPdf(render(landscape));
                    if (graphic.PageCount == 0) return;
                    PrintViaGdi(graphic, pd, jobDescription, dpi);
                }
                catch (Exception graphicEx)
                {
                    // Reports both failures together, giving the XPS exception's message, type and
                    // HResult as eight hex digits, the printer name and the GDI message, and keeps
                    // the GDI exception as the inner exception.
                    throw new InvalidOperationException(
                        "XPS: " + ex.Message + " (" + ex.GetType().Name + ", 0x" + ex.HResult.ToString("X8") + ") | "
                        + "GDI-Fallback (" + PrinterName(pd) + "): " + graphicEx.Message, graphicEx);
                }
            }
        }
        private static Windows.Data.Pdf.PdfDocument LoadPdf(byte[] pdfBytes)
        {
            // Blocks on the asynchronous WinRT load so that callers stay synchronous.
            return Windows.Data.Pdf.PdfDocument.LoadFromStreamAsync(new MemoryStream(pdfBytes).AsRandomAccessStream())
                .AsTask().GetAwaiter().GetResult();
        }
        private static bool IsXpsInfrastructureError(Exception ex)
            => ex is System.Printing.PrintSystemException
               || ex is System.Windows.Xps.XpsException
               || ex is System.Runtime.InteropServices.COMException;
        private static string PrinterName(PrintDialog pd)
        {
            // Returns "?" when no queue is set or when reading it throws, and PrintViaGdi reads
            // "?" as keeping the default printer.
            try { return pd.PrintQueue?.FullName ?? "?"; } catch { return "?"; }
        }

        /// <summary>Druckt das Dokument über System.Drawing auf dem im Dialog gewählten Drucker,
        /// mit dessen Ausrichtung und Kopienzahl.</summary>
        private static void PrintViaGdi(Windows.Data.Pdf.PdfDocument doc, PrintDialog pd,
            string jobDescription, int dpi)
        {
            using var printDocument = new System.Drawing.Printing.PrintDocument();
            printDocument.DocumentName = jobDescription;
            printDocument.PrintController =
                new System.Drawing.Printing.StandardPrintController();   // kein Fortschrittsdialog
            var name = PrinterName(pd);
            // With "?" the System.Drawing default printer stays selected; an unknown name makes
            // IsValid false and aborts before anything is printed.
            if (name != "?") printDocument.PrinterSettings.PrinterName = name;
            if (!printDocument.PrinterSettings.IsValid)
                throw new InvalidOperationException("Drucker „" + name + "“ ist über GDI nicht ansprechbar.");
            // The ticket settings are optional: any error while reading them keeps portrait and a
            // single copy.
            try
            {
                if (pd.PrintTicket?.PageOrientation is
                    System.Printing.PageOrientation.Landscape or System.Printing.PageOrientation.ReverseLandscape)
                    printDocument.DefaultPageSettings.Landscape = true;
                if (pd.PrintTicket?.CopyCount is int copies and > 1)
                    printDocument.PrinterSettings.Copies = (short)copies;
            }
            catch { }
            // The counter lives outside the handler, which runs once per sheet, and advances until
            // it reaches the PDF page count.
            int page = 0;
            printDocument.PrintPage += (_, e) =>
            {
                var gfx = e.Graphics ?? throw new InvalidOperationException("GDI-Zeichenfläche fehlt.");
                using Windows.Data.Pdf.PdfPage p = doc.GetPage((uint)page);
                var area = e.PageSettings.PrintableArea;              // 1/100 Zoll
                float avW = e.PageSettings.Landscape ? area.Height : area.Width;
                float avH = e.PageSettings.Landscape ? area.Width : area.Height;
                // The PDF size is in 1/96 inch and is converted to hundredths of an inch to match
                // PrintableArea. For example, 793.7 by 1122.5 gives 826.8 by 1169.3; on an 800 by
                // 1100 area the scale is min(0.968, 0.941) = 0.941, so the image is 777.8 by 1100,
                // drawn 11.1 from the left and rendered 2333 px wide at 300 dpi.
                double ptW = p.Size.Width / 96d * 100, ptH = p.Size.Height / 96d * 100;
                double scale = Math.Min(avW / ptW, avH / ptH);
                float w = (float)(ptW * scale), h = (float)(ptH * scale);
                using var stream = RenderPagePng(p, (uint)Math.Round(w / 100d * dpi));
                using var bitmap = System.Drawing.Image.FromStream(stream);
                gfx.DrawImage(bitmap, (avW - w) / 2f, (avH - h) / 2f, w, h);
                e.HasMorePages = ++page < (int)doc.PageCount;
            };
            printDocument.Print();
        }

        /// <summary>Eine PDF-Seite als PNG in einem MemoryStream.</summary>
        private static MemoryStream RenderPagePng(Windows.Data.Pdf.PdfPage page, uint destinationWidth)
        {
            using var ras = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            page.RenderToStreamAsync(ras, new Windows.Data.Pdf.PdfPageRenderOptions
            {
                DestinationWidth = destinationWidth
            }).AsTask().GetAwaiter().GetResult();
            var ms = new MemoryStream();
            ras.GetInputStreamAt(0).AsStreamForRead().CopyTo(ms);
            ms.Position = 0;
            return ms;
        }

        private sealed class PdfPrintPaginator : DocumentPaginator
        {
            private readonly Windows.Data.Pdf.PdfDocument _doc;
            private readonly Size _page;
            private readonly int _dpi;
            public PdfPrintPaginator(Windows.Data.Pdf.PdfDocument doc, Size page, int dpi)
            { _doc = doc; _page = page; _dpi = dpi; }
            public override DocumentPage GetPage(int pageNumber)
            {
                using var p = _doc.GetPage((uint)pageNumber);
                // Page and sheet are both measured in 1/96 inch, so the scale fits the page inside
                // the sheet and keeps its aspect ratio; the pixel width is the scaled width in
                // inches times dpi.
                double scale = Math.Min(_page.Width / p.Size.Width, _page.Height / p.Size.Height);
                double w = p.Size.Width * scale, h = p.Size.Height * scale;
                using var stream = RenderPagePng(p, (uint)Math.Round(w / 96d * _dpi));
                // OnLoad decodes the whole image at once, which is required because the stream is
                // disposed when GetPage returns; freezing makes the bitmap read-only and usable
                // from other threads.
                var bmp = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                if (bmp.CanFreeze) bmp.Freeze();
                var visual = new System.Windows.Media.DrawingVisual();
                using (var dc = visual.RenderOpen())
                    dc.DrawImage(bmp, new Rect((_page.Width - w) / 2, (_page.Height - h) / 2, w, h));
                // The whole sheet serves as page, bleed and content box.
                return new DocumentPage(visual, _page, new Rect(_page), new Rect(_page));
            }
            public override bool IsPageCountValid => true;
            public override int PageCount => (int)_doc.PageCount;
            /// <summary>
            /// The setter ignores new sizes, so every page keeps the size chosen in Print.
            /// </summary>
            public override Size PageSize { get => _page; set { } }
            public override IDocumentPaginatorSource? Source => null;
        }
    }
}
