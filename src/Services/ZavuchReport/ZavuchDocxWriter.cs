/*
 * Builds a Word document reporting the results of a journal check from a ZavuchReport and writes
 * it to a file path. Save creates the package and calls the section builders in a fixed order, so
 * their call order is the order of the sections in the document. Each builder appends paragraphs
 * and tables straight to the shared Body. The per-class tables and the signature list both come
 * from the report's Rows and NdoRows, and they share the same cell helpers.
 */
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace JournalWork.Services.ZavuchReport
{
    public static partial class ZavuchDocxWriter
    {
        /// <summary>
        /// The report sections are written in the order of the calls below. The home-education
        /// section is skipped when NdoRows is empty, and the signature table is built from both row
        /// lists. The package is only flushed and closed when the using block ends.
        /// </summary>
        public static void Save(ZavuchReport rpt, string filePath)
        {
            using (WordprocessingDocument doc = WordprocessingDocument.Create(filePath, WordprocessingDocumentType.Document))
            {
                MainDocumentPart mainPart = doc.AddMainDocumentPart();
                // The Body has to exist before any builder runs, because every later step appends
                // to mainPart.Document.Body.
                mainPart.Document = new Document(new Body());
                // Adds a style definitions part holding an empty Styles element, so the package
                // has a styles part even though no named styles are defined here.
                AddStyles(mainPart);
                Body body = mainPart.Document.Body;

                AddHeader(body, rpt);
                AddProgram(body);
                AddMainTable(body, rpt);
                if (rpt.NdoRows.Count > 0)
                    AddNdoSection(body, rpt);
                AddConclusions(body, rpt);
                AddRecommendations(body);
                AddManagerialDecision(body);
                AddSignatures(body, rpt);

                mainPart.Document.Save();
            }
        }

        private static void AddStyles(MainDocumentPart mainPart)
        {
            StyleDefinitionsPart stylePart = mainPart.AddNewPart<StyleDefinitionsPart>();
            stylePart.Styles = new Styles();
            stylePart.Styles.Save();
        }

        /// <summary>
        /// A blank paragraph, used as vertical spacing between blocks.
        /// </summary>
        private static Paragraph Empty() => new Paragraph();

        private static void AddHeader(Body body, ZavuchReport rpt)
        {
            // The class units are joined with ", " and reused in the title and in several header
            // lines. For example, units "5-А" and "5-Б" become "5-А, 5-Б".
            string cls = string.Join(", ", rpt.ClassUnits);
            // The building name is wrapped in parentheses only when it is present, so an empty or
            // null Building leaves no stray " ()" in the title.
            string building = string.IsNullOrEmpty(rpt.Building)
                ? "" : " (" + rpt.Building + ")";

            body.AppendChild(P("Справка", bold: true, center: true, sz: 28));
            body.AppendChild(P(
                "по проверке журналов " + cls + " класса" + building,
                bold: true, center: true, sz: 28));
            body.AppendChild(P(rpt.SchoolName, bold: true, center: true, sz: 28));
            body.AppendChild(Empty());

            body.AppendChild(PMixed(("Цель контроля: ",  true), ("проверка правильности ведения журналов", false)));
            body.AppendChild(PMixed(("Основание проведения проверки: ", true), ("план ВСОКО.", false)));
            body.AppendChild(PMixed(("Проверяющий: ",     true), ("зам. директора по УВР " + rpt.ReviewerName, false)));
            // The custom format "dd.MM.yyyy" prints the day and month with two digits, and the
            // dots are literal separators.
            body.AppendChild(PMixed(("Дата проверки: ",   true), (rpt.ReportDate.ToString("dd.MM.yyyy") + " г.", false)));
            body.AppendChild(PMixed(("Объект контроля: ", true), ("журналы " + cls + " классов по предметам.", false)));
            body.AppendChild(PMixed(("Методы контроля: ", true), ("просмотр журналов " + cls + " классов.", false)));
            body.AppendChild(Empty());

            body.AppendChild(P(
                "В соответствии с годовым планом ВСОКО за ведением документации учителями-предметниками " +
                rpt.SchoolName + " на 2025-2026 учебный год осуществлялась проверка журналов по предметам учебного плана " +
                cls + " классов.",
                false, false, 24));
            body.AppendChild(Empty());
        }

        private static void AddProgram(Body body)
        {
            body.AppendChild(PMixed(("Программа проверки", true), (":", false)));
            // The fixed checklist items are each written as a bulleted paragraph, with the bullet
            // typed as text.
            foreach (string item in new[]
            {
                "выполнение практической части (выставление отметок всем обучающимся за практические работы);",
                "выставление отметок всем обучающимся за контрольные/практические работы;",
                "наличие домашнего задания к каждому уроку;",
                "наличие отметок за каждый урок;",
                "наличие достаточного количества отметок для аттестации обучающегося;",
                "наличие тематического планирования.",
            })
                body.AppendChild(P("•  " + item, false, false, 24));
            body.AppendChild(Empty());
        }

        private static void AddMainTable(Body body, ZavuchReport rpt)
        {
            body.AppendChild(P("Результаты проверки журналов " +
                string.Join(", ", rpt.ClassUnits) +
                " классов представлены в таблице:", false, false, 24));

            // One table is built per entry of ClassUnits, in that order, and a unit with no
            // matching rows still gets a table with only its header. Rows whose ClassUnitName is
            // not in ClassUnits do not appear in this section.
            foreach (string cu in rpt.ClassUnits)
            {
                body.AppendChild(Empty());
                var rows = rpt.Rows
                    .Where(r => r.ClassUnitName == cu)
                    .OrderBy(r => r.SubjectName)
                    .ToList();
                body.AppendChild(BuildTable(rpt.Parallel, cu, rows));
            }
        }

        private static void AddNdoSection(Body body, ZavuchReport rpt)
        {
            body.AppendChild(Empty());
            body.AppendChild(P(
                "Результаты проверки журналов обучающихся на дому представлены в таблице:",
                false, false, 24));

            // GroupBy keeps the order in which each class unit first appears in NdoRows, so the
            // home-education tables follow that order rather than ClassUnits.
            var groups = rpt.NdoRows.GroupBy(r => r.ClassUnitName);
            foreach (var g in groups)
            {
                body.AppendChild(Empty());
                var rows = g.OrderBy(r => r.SubjectName).ToList();
                body.AppendChild(BuildTable(rpt.Parallel, g.Key, rows, isNdo: true));
            }
        }

        /// <summary>
        /// Produces a bordered, fixed-layout table with three columns (subject, teacher, remarks),
        /// a header row, and one row per ZavuchRow. The caller decides which rows go in and in what
        /// order.
        /// </summary>
        private static Table BuildTable(int parallel, string classUnit,
                                         List<ZavuchRow> rows, bool isNdo = false)
        {
            Table t = new Table();
            t.AppendChild(new TableProperties(
                new TableBorders(
                    new TopBorder { Val = BorderValues.Single, Size = 4 },
                    new BottomBorder { Val = BorderValues.Single, Size = 4 },
                    new LeftBorder { Val = BorderValues.Single, Size = 4 },
                    new RightBorder { Val = BorderValues.Single, Size = 4 },
                    new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4 },
                    new InsideVerticalBorder { Val = BorderValues.Single, Size = 4 }
                ),
                new TableWidth { Width = "5000", Type = TableWidthUnitValues.Pct },
                new TableLayout { Type = TableLayoutValues.Fixed }
            ));

            TableGrid tg = new TableGrid();
            // With fixed layout these twip widths set the proportions of the columns. The remarks
            // column gets the largest share.
            tg.Append(new GridColumn { Width = "3000" });
            tg.Append(new GridColumn { Width = "2500" });
            tg.Append(new GridColumn { Width = "5000" });
            t.Append(tg);

            // The TableHeader flag makes Word repeat this row on every page the table spans. The
            // first header cell combines the parallel number with the letter taken from the unit
            // name, and adds " (НДО)" for home-education tables.
            t.Append(new TableRow(
                new TableRowProperties(new TableHeader()),
                CellHeader($"Предмет {parallel} класс «{ClassLetter(classUnit)}»{(isNdo ? " (НДО)" : "")}"),
                CellHeader("Учитель"),
                CellHeader("Замечания")
            ));

            foreach (ZavuchRow r in rows)
            {
                t.Append(new TableRow(
                    Cell(r.SubjectName, bold: true),
                    Cell(r.TeacherName),
                    Cell(string.Join("\n", r.Remarks))
                ));
            }
            return t;
        }

        /// <summary>
        /// Returns the trimmed text after the first dash, or the whole name when there is no usable
        /// dash. For example, "5-А" gives "А", "5А" stays "5А", "5-" stays "5-" because nothing
        /// follows the dash, and null or empty gives "".
        /// </summary>
        private static string ClassLetter(string classUnit)
        {
            if (string.IsNullOrEmpty(classUnit)) return "";
            int dash = classUnit.IndexOf('-');
            return dash >= 0 && dash + 1 < classUnit.Length
                ? classUnit.Substring(dash + 1).Trim() : classUnit;
        }

        private static TableCell CellHeader(string text)
        {
            // Header cells get a grey clear-pattern shading and centred bold text. A width of Auto
            // with value 0 leaves the sizing to the grid columns.
            TableCell tc = new TableCell(
                new TableCellProperties(
                    new TableCellWidth { Type = TableWidthUnitValues.Auto, Width = "0" },
                    new Shading { Val = ShadingPatternValues.Clear, Fill = "E7E6E6", Color = "auto" }
                ),
                P(text, bold: true, center: true, sz: 24)
            );
            return tc;
        }

        private static TableCell Cell(string text, bool bold = false)
        {
            // A null text is treated as empty. "".Split('\n') yields one empty string, so the cell
            // still receives one paragraph, which a Word table cell needs in order to be valid.
            string[] lines = (text ?? "").Split('\n');
            TableCell tc = new TableCell(
                new TableCellProperties(new TableCellWidth { Type = TableWidthUnitValues.Auto, Width = "0" })
            );
            // Each line becomes a separate paragraph in the same cell, all using the same bold
            // flag and size.
            foreach (string line in lines)
                tc.Append(P(line, bold, sz: 24));
            return tc;
        }

        private static void AddConclusions(Body body, ZavuchReport rpt)
        {
            body.AppendChild(Empty());
            body.AppendChild(PMixed(("Выводы:", true)));
            body.AppendChild(P("В ходе проверки журналов выявлены следующие нарушения требований к ведению журналов:",
                false, false, 24));

            // idx counts only the categories that are printed, so the numbering has no gaps. For
            // example, with categories A (2 teachers), B (none) and C (1 teacher), the output is
            // "1. A (...)" then "2. C (...)".
            int idx = 1;
            foreach (var kv in rpt.ConclusionsByCategory)
            {
                if (kv.Value.Count == 0) continue;
                // Teacher names are sorted and listed inside the parentheses after the category
                // text.
                string teachersList = string.Join(", ", kv.Value.OrderBy(t => t));
                body.AppendChild(P($"{idx}. {kv.Key} ({teachersList});", false, false, 24));
                idx++;
            }
            // If idx is still 1, no category had any teachers, so a single "no violations" line
            // replaces the list.
            if (idx == 1)
                body.AppendChild(P("Нарушений не выявлено.", false, false, 24));

            body.AppendChild(Empty());
        }

        private static void AddRecommendations(Body body)
        {
            body.AppendChild(PMixed(
                ("Рекомендации", true),
                (" учителям — предметникам:", false)));
            var recs = new[]
            {
                "Своевременно выставлять отметки ВСЕМ обучающимся за важные работы " +
                "(контрольные, сочинения, практические, лабораторные работы);",
                "Выдавать домашние задания после каждого урока;",
                "Не писать «повторить» в качестве домашнего задания, а чётко указывать номер параграфа, тему при повторении.",
                "Не допускать выставление отметок за контрольные работы на другие дни.",
                "Соблюдать планирование в соответствии с рабочими программами.",
            };
            // A manual counter prefixes each recommendation with its 1-based number.
            int idx = 1;
            foreach (string r in recs)
            {
                body.AppendChild(P($"{idx}. {r}", false, false, 24));
                idx++;
            }
            body.AppendChild(Empty());
        }

        private static void AddManagerialDecision(Body body)
        {
            body.AppendChild(PMixed(("Управленческое решение:", true)));
            body.AppendChild(P("1. Провести индивидуальные беседы с учителями, допустившими нарушения в оформлении журналов.",
                false, false, 24));
            body.AppendChild(P("2. Ознакомить повторно учителей-предметников с правилами по ведению журналов.",
                false, false, 24));
            body.AppendChild(Empty());
        }

        private static void AddSignatures(Body body, ZavuchReport rpt)
        {
            body.AppendChild(P("Заместитель директора по УВР " + rpt.ReviewerName, false, false, 24));
            body.AppendChild(Empty());
            body.AppendChild(P("С замечаниями ознакомлены:", false, false, 24));

            // Collects every teacher from both the main rows and the home-education rows. Empty
            // names and the "—" placeholder are dropped, and the names are de-duplicated and
            // sorted, so each teacher gets exactly one signature line.
            var teachers = rpt.Rows.Concat(rpt.NdoRows)
                .Select(r => r.TeacherName)
                .Where(t => !string.IsNullOrEmpty(t) && t != "—")
                .Distinct()
                .OrderBy(t => t)
                .ToList();

            // This table has the same borders and full width as BuildTable, but it sets no fixed
            // layout, so Word may resize its columns to fit the content.
            Table st = new Table();
            st.AppendChild(new TableProperties(
                new TableBorders(
                    new TopBorder { Val = BorderValues.Single, Size = 4 },
                    new BottomBorder { Val = BorderValues.Single, Size = 4 },
                    new LeftBorder { Val = BorderValues.Single, Size = 4 },
                    new RightBorder { Val = BorderValues.Single, Size = 4 },
                    new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4 },
                    new InsideVerticalBorder { Val = BorderValues.Single, Size = 4 }
                ),
                new TableWidth { Width = "5000", Type = TableWidthUnitValues.Pct }
            ));
            st.AppendChild(new TableGrid(
                new GridColumn { Width = "4000" },
                new GridColumn { Width = "3000" },
                new GridColumn { Width = "3000" }
            ));
            st.Append(new TableRow(
                CellHeader("ФИО"),
                CellHeader("дата"),
                CellHeader("подпись")
            ));
            // The date and signature cells are left blank to be filled in by hand. Cell("") still
            // puts an empty paragraph in each of them.
            foreach (string t in teachers)
                st.Append(new TableRow(
                    Cell(t), Cell(""), Cell("")
                ));

            body.AppendChild(st);
        }
    }
}
