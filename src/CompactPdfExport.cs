/*
 * Exports a prepared FastReport report to PDF, trying a vector route first. In that route each
 * page is rendered to an EMF, the pages are printed through the "Microsoft Print to PDF" printer
 * into the target file, and the file is polled until the spooler finishes writing it. If the
 * printer is missing or invalid, no pages render, the file never settles, or the route throws, the
 * report is exported again through PdfSimple as a raster at reduced DPI and JPEG quality. Every
 * failed vector attempt leaves its cause in the static LastFallbackReason.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;

namespace JournalWork
{
    public static class CompactPdfExport
    {
        /// <summary>
        /// Printer lookup compares this name to the installed printer names case-insensitively.
        /// </summary>
        public const string PdfPrinterName = "Microsoft Print to PDF";

        // Запасной путь — PdfSimple с понижением качества.
        internal const int FallbackDpi = 150;
        internal const int FallbackJpegQuality = 75;

        /// <summary>Почему векторный путь не дал PDF (для лога). Пустой — векторный путь прошёл.</summary>
        public static string LastFallbackReason { get; private set; }

        /// <summary>
        /// Сохраняет подготовленный отчёт в pdfPath компактно.
        /// true — лежит векторный PDF, напечатанный через системный PDF-принтер.
        /// false — векторный путь недоступен; лежит растровый PDF с пониженным качеством
        /// (причина — в LastFallbackReason).
        /// </summary>
        public static bool Export(FastReport.Report report, string pdfPath)
        {
            if (report == null) throw new ArgumentNullException(nameof(report));
            // Both the vector and raster routes write to this one absolute path.
            pdfPath = Path.GetFullPath(pdfPath);
            // Reset on each call so a reason from an earlier export is not reported for this one.
            // It stays null when the vector route succeeds.
            LastFallbackReason = null;

            try
            {
                if (TryExportVector(report, pdfPath))
                    return true;
            }
            catch (Exception ex)
            {
                // A thrown exception overwrites any reason TryExportVector had already set.
                LastFallbackReason = ex.GetType().Name + ": " + ex.Message;
                Trace.WriteLine("CompactPdfExport: векторный путь не удался: " + ex.Message);
            }

            // Reached on both a false return and an exception; failures of the raster export
            // itself propagate to the caller.
            ExportRaster(report, pdfPath);
            return false;
        }

        /// <summary>Растровый экспорт страницами с пониженным качеством (PdfSimple).</summary>
        public static void ExportRaster(FastReport.Report report, string pdfPath)
        {
            using (var export = new FastReport.Export.PdfSimple.PDFSimpleExport
            {
                ImageDpi = FallbackDpi,
                JpegQuality = FallbackJpegQuality
            })
            {
                report.Export(export, pdfPath);
            }
        }

        public static bool PdfPrinterAvailable()
        {
            try
            {
                // Any exception while enumerating printers is treated as no PDF printer.
                return PrinterSettings.InstalledPrinters.Cast<string>()
                    .Any(p => string.Equals(p, PdfPrinterName, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return false;
            }
        }

        // --- векторный путь: EMF-страницы FastReport → системный драйвер печати ------------

        private static bool TryExportVector(FastReport.Report report, string pdfPath)
        {
            if (!PdfPrinterAvailable())
            {
                LastFallbackReason = "нет принтера " + PdfPrinterName;
                return false;
            }

            // RenderMetafiles can throw on a page-count mismatch; Export catches it and falls
            // back.
            var pages = RenderMetafiles(report);
            if (pages.Count == 0)
            {
                LastFallbackReason = "EMF-страницы не получены";
                return false;
            }

            try
            {
                // The old file is deleted so WaitForFile cannot mistake a previous finished PDF
                // for the new one.
                if (File.Exists(pdfPath))
                    File.Delete(pdfPath);

                using (var doc = new PrintDocument())
                {
                    doc.DocumentName = Path.GetFileNameWithoutExtension(pdfPath);
                    doc.PrintController = new StandardPrintController();  // без диалога
                    doc.PrinterSettings.PrinterName = PdfPrinterName;
                    // IsValid is false when the assigned printer name does not resolve to a usable
                    // printer.
                    if (!doc.PrinterSettings.IsValid)
                    {
                        LastFallbackReason = "принтер недоступен";
                        return false;
                    }
                    // The job is directed into pdfPath rather than left to the driver's own choice
                    // of output.
                    doc.PrinterSettings.PrintToFile = true;
                    doc.PrinterSettings.PrintFileName = pdfPath;
                    // страница = физическая бумага, чтобы метафайл лёг на неё целиком
                    doc.OriginAtMargins = false;

                    // The driver's paper list is read once and reused for every page.
                    var papers = doc.PrinterSettings.PaperSizes.Cast<PaperSize>().ToList();
                    // QueryPageSettings fires before each PrintPage, so both handlers read the
                    // same pageIndex, which PrintPage advances only after drawing. The handlers
                    // depend on that order.
                    int pageIndex = 0;

                    doc.QueryPageSettings += (s, e) =>
                    {
                        var p = pages[pageIndex];
                        e.PageSettings.Landscape = p.Landscape;
                        // PickPaper returns null only for an empty paper list, and then the
                        // driver's default paper stays.
                        var paper = PickPaper(papers, p.WidthHundredthsInch, p.HeightHundredthsInch);
                        if (paper != null)
                            e.PageSettings.PaperSize = paper;
                        e.PageSettings.Margins = new Margins(0, 0, 0, 0);
                    };
                    doc.PrintPage += (s, e) =>
                    {
                        var p = pages[pageIndex];
                        var g = e.Graphics;
                        // On a printer, Display units are hundredths of an inch, matching the
                        // sizes in PageEmf.
                        g.PageUnit = GraphicsUnit.Display;
                        // HardMargin — смещение видимой области принтера от края бумаги; сдвиг на
                        // него, чтобы метафайл лёг от края бумаги.
                        g.TranslateTransform(-e.PageSettings.HardMarginX,
                                             -e.PageSettings.HardMarginY);
                        g.DrawImage(p.Metafile, new RectangleF(0, 0,
                            p.WidthHundredthsInch, p.HeightHundredthsInch));
                        pageIndex++;
                        // Printing continues until every rendered page has been drawn.
                        e.HasMorePages = pageIndex < pages.Count;
                    };
                    doc.Print();
                }

                // Спулер Windows печатает асинхронно: Print() возвращает управление, когда
                // задание принято, а не когда файл записан. Ждём, пока размер стабилизируется
                // и в конце стоит %%EOF.
                if (WaitForFile(pdfPath, TimeSpan.FromSeconds(120 + pages.Count)))
                    return true;

                LastFallbackReason = "PDF от принтера не дождались";
                return false;
            }
            finally
            {
                // Pages are disposed only here, after Print has finished or failed, because the
                // handlers draw from them during printing.
                foreach (var p in pages)
                    p.Dispose();
            }
        }

        /// <summary>
        /// Рендерит каждую страницу отчёта в один EMF и вычисляет ширину/высоту в сотых дюйма
        /// (единица GDI+ для PrintPage).
        /// </summary>
        private static List<PageEmf> RenderMetafiles(FastReport.Report report)
        {
            var pages = new List<PageEmf>();

            // размеры страниц берём до экспорта
            var sizes = new List<SizeF>();
            // Paper sizes in millimetres are read from the prepared pages and later paired with
            // the EMF files by index.
            for (int i = 0; i < report.PreparedPages.Count; i++)
            {
                using (var page = report.PreparedPages.GetPage(i))
                    sizes.Add(new SizeF(page.PaperWidth, page.PaperHeight));   // мм
            }

            var export = new FastReport.Export.Image.ImageExport();
            export.ImageFormat = FastReport.Export.Image.ImageExportFormat.Metafile;
            export.SeparateFiles = true;
            // Each call uses a fresh, uniquely named temp folder, so concurrent exports do not
            // share files.
            export.Resolution = 96;
            using (export)
            {
                var dir = Path.Combine(Path.GetTempPath(), "jw_emf_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                try
                {
                    // SeparateFiles добавляет к имени порядковый номер страницы.
                    report.Export(export, Path.Combine(dir, "page.emf"));
                    var files = (export.GeneratedFiles ?? new List<string>()).ToList();
                    // Pairing with sizes is by position, so a different count would misalign
                    // pages; the mismatch throws instead.
                    if (files.Count != sizes.Count)
                        throw new InvalidOperationException(string.Format(
                            "EMF-страниц {0}, а страниц отчёта {1}", files.Count, sizes.Count));
                    // файлы читаем с диска сразу, потом каталог удаляется
                    foreach (var f in files)
                        pages.Add(new PageEmf { Stream = new MemoryStream(File.ReadAllBytes(f)) });
                }
                finally
                {
                    // Cleanup errors are swallowed because the bytes are already in memory.
                    try { Directory.Delete(dir, true); } catch { /* уборка без последствий */ }
                }

                for (int i = 0; i < pages.Count; i++)
                {
                    var ms = pages[i].Stream;
                    // A4 210 × 297 mm gives about 826.8 × 1169.3 hundredths, so Landscape is
                    // false. A square page also counts as portrait.
                    float w = sizes[i].Width / 25.4f * 100f;   // мм → сотые дюйма
                    float h = sizes[i].Height / 25.4f * 100f;
                    pages[i].Metafile = new Metafile(ms);       // поток жив до Dispose страницы
                    pages[i].WidthHundredthsInch = w;
                    pages[i].HeightHundredthsInch = h;
                    pages[i].Landscape = w > h;
                }
            }
            return pages;
        }

        /// <summary>
        /// Бумага драйвера, ближайшая по размеру к странице метафайла. Размеры сравниваем без
        /// учёта ориентации: от неё зависит Landscape, выставленный рядом.
        /// </summary>
        private static PaperSize PickPaper(List<PaperSize> sizes, float w, float h)
        {
            // Both sides are sorted into short and long before comparing, so orientation does not
            // affect the match.
            float lw = Math.Min(w, h), lh = Math.Max(w, h);
            PaperSize best = null;
            float bestScore = float.MaxValue;
            foreach (var ps in sizes)
            {
                float pw = Math.Min(ps.Width, ps.Height), ph = Math.Max(ps.Width, ps.Height);
                // The score is the sum of side differences in hundredths of an inch. An A4 page
                // against A4 paper (827 × 1169) scores about 0.5, against Letter (850 × 1100)
                // about 92.5. On a tie the earlier paper is kept.
                float score = Math.Abs(pw - lw) + Math.Abs(ph - lh);
                if (score < bestScore) { bestScore = score; best = ps; }
            }
            return best;
        }

        /// <summary>Ждёт, пока спулер закончит запись PDF: размер выдержан и в конце файла стоит %%EOF.</summary>
        private static bool WaitForFile(string path, TimeSpan timeout)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            long lastSize = -1;
            int stableTicks = 0;
            // The file is polled every 250 ms.
            while (sw.Elapsed < timeout)
            {
                try
                {
                    if (File.Exists(path))
                    {
                        // FileShare.None makes the open fail with IOException while another handle
                        // still has the file open.
                        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                        {
                            long len = fs.Length;
                            // Success needs the same non-zero length and a trailing %%EOF on
                            // consecutive polls. The first poll only records the length, the
                            // second makes stableTicks 1, and the third returns true, so it takes
                            // at least three readings.
                            if (len > 0 && len == lastSize && EndsWithEof(fs))
                            {
                                if (++stableTicks >= 2)
                                    return true;
                            }
                            else
                            {
                                stableTicks = 0;
                            }
                            lastSize = len;
                        }
                    }
                }
                catch (IOException)
                {
                    // lastSize is kept, so after a locked poll the length can still count as
                    // unchanged.
                    stableTicks = 0;   // спулер ещё не отпустил файл
                }
                System.Threading.Thread.Sleep(250);
            }
            return false;
        }

        private static bool EndsWithEof(FileStream fs)
        {
            // Only the last 64 bytes (or fewer for a short file) are scanned. The caller checks
            // for a non-zero length first.
            int tail = (int)Math.Min(64L, fs.Length);
            var buf = new byte[tail];
            fs.Seek(-tail, SeekOrigin.End);
            fs.Read(buf, 0, tail);
            return System.Text.Encoding.ASCII.GetString(buf).Contains("%%EOF");
        }

        /// <summary>
        /// Holds a page's metafile together with the memory stream it reads from, plus its size in
        /// hundredths of an inch. Dispose releases the metafile before its stream.
        /// </summary>
        private sealed class PageEmf : IDisposable
        {
            public Metafile Metafile;
            public MemoryStream Stream;
            public float WidthHundredthsInch, HeightHundredthsInch;
            public bool Landscape;
            public void Dispose()
            {
                Metafile?.Dispose();
                Stream?.Dispose();
            }
        }
    }
}
