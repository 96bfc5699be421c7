/*
 * Small builders for the Zavuch report: paragraphs made of one or more text runs, each with
 * optional bold and a font size.
 */
using DocumentFormat.OpenXml.Wordprocessing;

namespace JournalWork.Services.ZavuchReport
{
    public static partial class ZavuchDocxWriter
    {
        /// <summary>Абзац из одного фрагмента; sz — размер шрифта в полупунктах.</summary>
        private static Paragraph P(string text, bool bold = false, bool center = false, int sz = 24)
        {
            var p = new Paragraph();
            // ParagraphProperties is appended before any run, because Word expects paragraph
            // properties to come first in the paragraph.
            if (center)
                p.AppendChild(new ParagraphProperties(new Justification { Val = JustificationValues.Center }));
            p.AppendChild(TextRun(text, bold, sz));
            return p;
        }

        /// <summary>Абзац из нескольких фрагментов (текст, жирный).</summary>
        private static Paragraph PMixed(params (string text, bool bold)[] parts)
        {
            var p = new Paragraph();
            foreach (var (text, bold) in parts)
                p.AppendChild(TextRun(text, bold, 24));
            return p;
        }

        private static Run TextRun(string text, bool bold, int sz)
        {
            var props = new RunProperties();
            if (bold)
                props.AppendChild(new Bold());
            props.AppendChild(new FontSize { Val = sz.ToString() });
            // Null text becomes an empty run. Preserve keeps leading and trailing spaces, so a run
            // like "Класс: " followed by a bold run still shows its gap.
            return new Run(props, new Text(text ?? "") { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve });
        }
    }
}
