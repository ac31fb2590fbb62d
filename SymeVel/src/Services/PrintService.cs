/*
 * Prints a session without an external viewer. Print shows the WPF print dialog, writes the
 * session to PDF bytes, loads them with Pdfium and collects zero-based page indices from the
 * chosen range. PdfPaginator then renders each of those pages to a bitmap at print time, turning
 * it to match the paper's orientation and scaling it to fit. The Pdfium document is disposed only
 * after PrintDocument returns, because the paginator reads from it.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using SymeVel.Core.Model;
using SymeVel.Core.Pdfium;
using SymeVel.Core.Session;
using SymeVel.Core.Writing;

namespace SymeVel.Services;

/// <summary>
/// PDF-Druck ohne externen PDF-Viewer: die Seiten werden gerendert und als Paginator an den WPF-Druckdialog übergeben.
/// </summary>
public static class PrintService
{
    public static void Print(Window owner, PdfSession session, SaveOptions baseOptions, int currentPage)
    {
        System.Windows.Controls.PrintDialog dlg = new()
        {
            UserPageRangeEnabled = true,
            CurrentPageEnabled = true,
            MinPage = 1,
            MaxPage = (uint)session.Pages.Count,
            PageRange = new System.Windows.Controls.PageRange(1, session.Pages.Count),
        };
        if (dlg.ShowDialog() != true) return;

        var opts = new SaveOptions { EmbedObjects = true, Security = new SecurityOptions() };
        var doc = PdfiumDocument.Load(session.WriteToBytes(opts));
        try
        {
            List<int> pages = [];
            switch (dlg.PageRangeSelection)
            {
                case System.Windows.Controls.PageRangeSelection.UserPages:
                    // The dialog range is one-based. Pages outside the document are dropped, and
                    // the rest are stored zero-based.
                    for (int p = dlg.PageRange.PageFrom; p <= dlg.PageRange.PageTo; p++)
                        if (p >= 1 && p <= doc.PageCount) pages.Add(p - 1);
                    break;
                case System.Windows.Controls.PageRangeSelection.CurrentPage:
                    // currentPage is taken as a zero-based index and clamped into the document.
                    pages.Add(Math.Clamp(currentPage, 0, doc.PageCount - 1));
                    break;
                default:
                    pages.AddRange(Enumerable.Range(0, doc.PageCount));
                    break;
            }

            var size = new Size(dlg.PrintableAreaWidth, dlg.PrintableAreaHeight); // 1/96 Zoll
            var paginator = new PdfPaginator(doc, pages, size);
            dlg.PrintDocument(paginator, session.DisplayName);
        }
        finally { doc.Dispose(); }
    }

    private sealed class PdfPaginator(PdfiumDocument doc, List<int> pages, Size size) : DocumentPaginator
    {
        // Render-Auflösung für den Druck
        private const double Dpi = 220;

        /// <summary>
        /// The page list is fixed before printing starts, so the count is always final.
        /// </summary>
        public override bool IsPageCountValid => true;
        public override int PageCount => pages.Count;
        /// <summary>
        /// Setting PageSize changes the size that later GetPage calls fit and centre into.
        /// </summary>
        public override Size PageSize { get => size; set => size = value; }
        public override IDocumentPaginatorSource? Source => null;

        public override DocumentPage GetPage(int pageNumber)
        {
            int idx = pages[pageNumber];
            var g = doc.GetGeometry(idx);
            var (w, h) = g.DisplaySize(g.BaseRotation); // PDF-Punkte (1/72")
            // Seite drehen, wenn ihre Ausrichtung von der des Druckbereichs abweicht
            bool rotate = (w > h) != (size.Width > size.Height);
            double pw = rotate ? h : w, ph = rotate ? w : h;
            // Points become 1/96 inch through /72*96. For example, an A4 page of 595x842 pt is
            // 793.3x1122.7 units, and on a 768x1056 area the scale is min(0.968, 0.941) = 0.941.
            double scale = Math.Min(size.Width / (pw / 72 * 96), size.Height / (ph / 72 * 96));

            // The bitmap is rendered unrotated at 220 dpi, so A4 gives 1818x2572 pixels. Rotation
            // is applied only when drawing.
            int rw = (int)(w * Dpi / 72), rh = (int)(h * Dpi / 72);
            var img = doc.Render(idx, rw, rh);
            var bmp = System.Windows.Media.Imaging.BitmapSource.Create(img.Width, img.Height, Dpi, Dpi,
                PixelFormats.Bgra32, null, img.Pixels, img.Stride);
            bmp.Freeze();

            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                // The unrotated page width and height on paper.
                double drawnWidth = w / 72 * 96 * scale, drawnHeight = h / 72 * 96 * scale;
                // The drawn page is centred. Width and height are swapped for a rotated page.
                double left = (size.Width - (rotate ? drawnHeight : drawnWidth)) / 2, top = (size.Height - (rotate ? drawnWidth : drawnHeight)) / 2;
                dc.PushTransform(new TranslateTransform(left, top));
                // Rotation is 90° about the origin after shifting right by drawnHeight, so the image covers
                // x 0..drawnHeight and y 0..drawnWidth.
                if (rotate) { dc.PushTransform(new TranslateTransform(drawnHeight, 0)); dc.PushTransform(new RotateTransform(90)); }
                dc.DrawImage(bmp, new Rect(0, 0, drawnWidth, drawnHeight));
            }
            // The full printable area is both bleed box and content box.
            return new DocumentPage(dv, size, new Rect(size), new Rect(size));
        }
    }
}
