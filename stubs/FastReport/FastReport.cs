// Stand-in for FastReport (a report renderer, not served by NuGet): only what CompactPdfExport
// calls. A report is a list of prepared pages with their paper size in millimetres; nothing is
// drawn on them. PDFSimpleExport writes a real PDF with one blank page per prepared page at that
// page's size; ImageExport renders nothing and lists no files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using FastReport.Export;

namespace FastReport
{
    public class ReportPage : IDisposable
    {
        public float PaperWidth { get; set; } = 210;
        public float PaperHeight { get; set; } = 297;
        public void Dispose() { }
    }

    public class PreparedPages
    {
        private readonly List<ReportPage> _pages = new List<ReportPage>();
        public int Count => _pages.Count;
        public void AddPage(ReportPage page) => _pages.Add(page);
        public ReportPage GetPage(int index) => _pages[index];
    }

    public class Report
    {
        public PreparedPages PreparedPages { get; } = new PreparedPages();

        public void Export(ExportBase export, string fileName) => export.Export(this, fileName);
    }
}

namespace FastReport.Export
{
    public abstract class ExportBase : IDisposable
    {
        public abstract void Export(Report report, string fileName);
        public void Dispose() { }
    }
}

namespace FastReport.Export.Image
{
    public enum ImageExportFormat { Bmp, Png, Jpeg, Gif, Tiff, Metafile }

    public class ImageExport : ExportBase
    {
        public ImageExportFormat ImageFormat { get; set; }
        public bool SeparateFiles { get; set; }
        public int Resolution { get; set; }
        public List<string> GeneratedFiles { get; } = new List<string>();

        public override void Export(Report report, string fileName) { }
    }
}

namespace FastReport.Export.PdfSimple
{
    public class PDFSimpleExport : ExportBase
    {
        /// <summary>
        /// ImageDpi and JpegQuality are kept but never read in this stub, which draws nothing; in
        /// FastReport's PDFSimple export they set the resolution and JPEG quality of the page
        /// images it embeds.
        /// </summary>
        public int ImageDpi { get; set; }
        public int JpegQuality { get; set; }

        public override void Export(Report report, string fileName)
        {
            int n = report.PreparedPages.Count;
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                null // the page tree, once the kids are known
            };
            var kids = new StringBuilder();
            for (int i = 0; i < n; i++)
            {
                ReportPage page = report.PreparedPages.GetPage(i);
                kids.Append(objects.Count + 1).Append(" 0 R ");
                objects.Add(string.Format(CultureInfo.InvariantCulture,
                    "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0:0.##} {1:0.##}] >>",
                    page.PaperWidth / 25.4 * 72, page.PaperHeight / 25.4 * 72));
            }
            objects[1] = "<< /Type /Pages /Kids [" + kids + "] /Count " + n + " /Resources << >> >>";

            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int o in offsets)
                pdf.Append(o.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n")
               .Append(xref).Append("\n%%EOF\n");
            File.WriteAllBytes(fileName, Encoding.ASCII.GetBytes(pdf.ToString()));
        }
    }
}
