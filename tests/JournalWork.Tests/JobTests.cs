/*
 * Runs the program end to end through TestArchive.RunProgram with command-line switches, most
 * pointing at a zip of the sample school written by TestArchive.Write. Each test checks the exit
 * code and the log beside the output. It also reads back the written workbooks with ClosedXML, or
 * the Word files with the Open XML SDK. Runs exit 0 on success and 1 on failure, and a failing run
 * leaves a log naming the problem.
 */
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Xunit;

namespace JournalWork.Tests
{
    /// <summary>The headless exports, run as the program runs them from the command line.</summary>
    public class JobTests
    {
        [Fact]
        public void PivotExport_WritesStatementAndAveragesForTheChosenClasses()
        {
            string zip = TestArchive.Write(TestArchive.School());
            // Pivot export takes a folder, and the files it writes carry the class in their names.
            string outDir = Path.Combine(TestArchive.NewDir(), "out");

            int code = TestArchive.RunProgram("--pivot-export", outDir, "--journal-file", zip, "--pivot-classes", "5-А");

            Assert.Equal(0, code);
            string[] log = File.ReadAllLines(Path.Combine(outDir, "pivot-export.log"));
            Assert.Contains("PIVOT_EXPORT_OK", log);
            string ved = Directory.GetFiles(outDir, "Ведомость_5-А_*.xlsx").Single();
            using (var wb = new XLWorkbook(ved))
            {
                var ws = wb.Worksheet("Ведомость");
                Assert.Equal("Математика", ws.Cell(1, 3).GetString());
                Assert.Equal("Иванов Иван", ws.Cell(2, 1).GetString());
                // Pupils run down from row 2 and subjects across from column 3, and each statement
                // cell is a single text.
                Assert.Equal("5/-/4 | 5", ws.Cell(2, 3).GetString());
                // The second pupil's cell begins with б/о.
                Assert.Equal("б/о/-/-", ws.Cell(3, 3).GetString());
            }
            string avg = Directory.GetFiles(outDir, "Средний_балл_5-А_*.xlsx").Single();
            using (var wb = new XLWorkbook(avg))
            {
                // (5·2 + 4·1) / 3: the mark's own weight, then the control form's.
                Assert.Equal(4.67, wb.Worksheet("Средний за год").Cell(2, 3).GetDouble());
                // The per-period sheet holds the same 4.67 as text, with a dash for each period
                // without a value.
                Assert.Equal("4.67/-/-", wb.Worksheet("По периодам").Cell(2, 3).GetString());
            }
        }

        [Fact]
        public void PivotExport_BrokenArchive_ExitsOneAndLogsTheError()
        {
            string dir = TestArchive.NewDir();
            // A file with the expected archive name but no zip content.
            string zip = Path.Combine(dir, TestArchive.ZipName);
            File.WriteAllText(zip, "not a zip");
            string outDir = Path.Combine(dir, "out");

            int code = TestArchive.RunProgram("--pivot-export", outDir, "--journal-file", zip);

            Assert.Equal(1, code);
            // The error is the log's second line.
            Assert.StartsWith("PIVOT_EXPORT_ERROR", File.ReadAllLines(Path.Combine(outDir, "pivot-export.log"))[1]);
        }

        [Fact]
        public void OvzExport_ListsHomeTaughtAndSpecialGroupPupils()
        {
            string zip = TestArchive.Write(TestArchive.School());
            string output = Path.Combine(TestArchive.NewDir(), "ovz.xlsx");

            int code = TestArchive.RunProgram("--ovz-export", output, "--journal-file", zip);

            Assert.Equal(0, code);
            // The job logs its row count to the output name plus .log.
            Assert.Contains("OVZ_EXPORT_OK rows=2", File.ReadAllLines(output + ".log"));
            using (var wb = new XLWorkbook(output))
            {
                var ws = wb.Worksheet("ОВЗ_надомники");
                Assert.Equal("Иванов Иван", ws.Cell(2, 1).GetString());
                Assert.Equal("Надомник (ИОТ)", ws.Cell(2, 5).GetString());
                Assert.Equal("Спецгруппа физкультуры", ws.Cell(3, 5).GetString());
                // Row 4 is empty, so these two pupils are all.
                Assert.True(ws.Cell(4, 1).IsEmpty());
            }
        }

        [Fact]
        public void ExportErrors_WritesTheFaultsOfTheCurrentPeriod()
        {
            string zip = TestArchive.Write(TestArchive.School());
            string output = Path.Combine(TestArchive.NewDir(), "faults.xlsx");

            int code = TestArchive.RunProgram("--export-errors", output, "--journal-file", zip, "--skip-auth");

            Assert.Equal(0, code);
            using (var wb = new XLWorkbook(output))
            {
                var ws = wb.Worksheet(FormSkin.FaultsSheet);
                // The tenth column holds the remediation hint.
                Assert.Equal("Как исправить", ws.Cell(1, 10).GetString());
                // 03.09 no homework; 04.09 marked «Без ДЗ» but empty; 05–06.09 empty and no homework.
                Assert.Equal(new[] { 85, 3, 3, 85, 3, 85 }, Enumerable.Range(2, 6).Select(r => (int)ws.Cell(r, 1).GetDouble()));
                Assert.Equal("Сидорова М. И.", ws.Cell(2, 3).GetString());
                // Dates are written as dd.MM.yyyy text.
                Assert.Equal("03.09.2024", ws.Cell(2, 8).GetString());
                // Row 8 is empty, so the six faults are the whole list.
                Assert.True(ws.Cell(8, 1).IsEmpty());
            }
        }

        [Fact]
        public void YearIssues_KeepsOnlyTheChosenParallel()
        {
            string zip = TestArchive.Write(TestArchive.School());
            string dir = TestArchive.NewDir();

            // Both runs read the same archive; only --year-parallel differs.
            Assert.Equal(0, TestArchive.RunProgram("--year-issues", Path.Combine(dir, "5.xlsx"), "--year-parallel", "5", "--journal-file", zip));
            Assert.Equal(0, TestArchive.RunProgram("--year-issues", Path.Combine(dir, "6.xlsx"), "--year-parallel", "6", "--journal-file", zip));

            using (var wb = new XLWorkbook(Path.Combine(dir, "5.xlsx")))
                Assert.Equal(7, wb.Worksheet(FormSkin.FaultsSheet).LastRowUsed().RowNumber());
            using (var wb = new XLWorkbook(Path.Combine(dir, "6.xlsx")))
                Assert.Equal(1, wb.Worksheet(FormSkin.FaultsSheet).LastRowUsed().RowNumber());
        }

        [Fact]
        public void ExportErrors_MissingArchive_ExitsOneAndLogsBesideTheOutput()
        {
            string output = Path.Combine(TestArchive.NewDir(), "faults.xlsx");

            int code = TestArchive.RunProgram("--export-errors", output, "--journal-file", output + ".zip", "--skip-auth");

            Assert.Equal(1, code);
            // A failed run writes no output file, only the log beside it.
            Assert.False(File.Exists(output));
            Assert.StartsWith("ERROR", File.ReadAllText(output + ".log"));
        }

        private static string DocxText(string path)
        {
            // Opened read-only; the paragraphs' plain text is joined with newlines so the asserts
            // can search it.
            using (var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(path, false))
                return string.Join("\n", doc.MainDocumentPart.Document.Body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().Select(p => p.InnerText));
        }

        [Fact]
        public void ZavuchReport_WritesTheRemarksOfTheLowestParallel()
        {
            string zip = TestArchive.Write(TestArchive.School());
            string output = Path.Combine(TestArchive.NewDir(), "r.docx");

            // Without --zavuch-parallel the report takes the lowest parallel, here 5.
            Assert.Equal(0, TestArchive.RunProgram("--zavuch-report", output, "--journal-file", zip, "--zavuch-period", "АП1"));

            string text = DocxText(output);
            Assert.Contains("по проверке журналов 5-А класса", text);
            // The control work of 2 September has a mark for one of its two pupils.
            Assert.Contains("Не выставлены отметки в полном объёме за работу «Контрольная работа» 02.09.2024 (нет у 1 из 2)", text);
            Assert.Contains("Не выдано дом.задание 03.09.2024, 05.09.2024, 06.09.2024", text);
            // Remarks are numbered, and this one names the teacher in brackets.
            Assert.Contains("2. Не всегда выдаются домашние задания после проведённых уроков (Сидорова М. И.);", text);
        }

        [Fact]
        public void ZavuchReport_UnknownPeriodOrParallel_ExitsOne()
        {
            string zip = TestArchive.Write(TestArchive.School());
            string dir = TestArchive.NewDir();

            Assert.Equal(1, TestArchive.RunProgram("--zavuch-report", Path.Combine(dir, "a.docx"), "--journal-file", zip, "--zavuch-period", "АП9"));
            Assert.Equal(1, TestArchive.RunProgram("--zavuch-report", Path.Combine(dir, "b.docx"), "--journal-file", zip, "--zavuch-parallel", "9"));

            // The log gives the unknown period in lower case.
            Assert.Contains("ап9", File.ReadAllText(Path.Combine(dir, "a.docx.log")));
            Assert.Contains("9 параллели", File.ReadAllText(Path.Combine(dir, "b.docx.log")));
        }

        [Fact]
        public void ZavuchAll_WritesOneFilePerParallelAndBuildingNamedAsTheDialogNamesThem()
        {
            string zip = TestArchive.Write(TestArchive.School());
            string dir = Path.Combine(TestArchive.NewDir(), "all");

            // One folder receives a file per parallel and building.
            Assert.Equal(0, TestArchive.RunProgram("--zavuch-all", dir, "--journal-file", zip));

            string file = Directory.GetFiles(dir).Select(Path.GetFileName).Single();
            // The sample school yields one file, for parallel 5 and the main building, dated with
            // today's date in dd.MM.yyyy.
            Assert.Equal("Справка_ЭЖ_5_класс_Главный_корпус_" + System.DateTime.Today.ToString("dd.MM.yyyy") + ".docx", file);
        }

        [Fact]
        public void LowMarks_ListsPupilsBelowTheNormOfTheCurrentPeriod()
        {
            string zip = TestArchive.Write(TestArchive.School());
            string output = Path.Combine(TestArchive.NewDir(), "low.xlsx");

            Assert.Equal(0, TestArchive.RunProgram("--low-marks", output, "--journal-file", zip, "--skip-auth"));

            using (var wb = new XLWorkbook(output))
            {
                var ws = wb.Worksheet("По учителям");
                // The title names the current period and the analysis date.
                Assert.Equal("Низкая накопляемость оценок: АП1 (на 10.09.2024)", ws.Cell(1, 1).GetString());
                // Five lessons in one week: five hours, so the norm is five marks.
                Assert.Equal(new object[] { "Иванов Иван", "5-А", "Математика", "Сидорова М. И.", 2.0, 5.0, 5.0, 5.0, 5.0 },
                    Enumerable.Range(1, 9).Select(c => ws.Cell(6, c).Value.IsNumber ? (object)ws.Cell(6, c).GetDouble() : ws.Cell(6, c).GetString()));
                // Row 7 holds the next pupil below the norm.
                Assert.Equal("Петров Пётр", ws.Cell(7, 1).GetString());
            }
        }

        [Fact]
        public void SpravkaPeriod_ListsTheFinalsOfTheCurrentTrimesterAndWhoIsMissing()
        {
            var school = TestArchive.School();
            var pupils = ((object[])school["students.json"]).ToList();
            // A fourth pupil of 5-А, added as an anonymous object beside the sample pupils.
            pupils.Add(new { id = 4, user_name = "Новенький Илья", class_unit = new { id = 10, name = "5-А" } });
            school["students.json"] = pupils;
            string zip = TestArchive.Write(school);
            string output = Path.Combine(TestArchive.NewDir(), "period.xlsx");

            Assert.Equal(0, TestArchive.RunProgram("--spravka-period", output, "--journal-file", zip, "--skip-auth"));

            using (var wb = new XLWorkbook(output))
            {
                var ws = wb.Worksheet("1 триместр");
                // Column 7 holds the mark as text and column 8 the same mark as a number.
                Assert.Equal("Отметка", ws.Cell(1, 7).GetString());
                Assert.Equal(("Иванов Иван", "АП1", "5", 5.0), (ws.Cell(2, 3).GetString(), ws.Cell(2, 6).GetString(), ws.Cell(2, 7).GetString(), ws.Cell(2, 8).GetDouble()));
                // A «no mark» final shows as б/о in the mark column.
                Assert.Equal("б/о", ws.Cell(3, 7).GetString());
                var absent = wb.Worksheet(FormSkin.AbsentSheet);
                // The added pupil is listed on the absent sheet, and as its only row.
                Assert.Equal(("Новенький Илья", "5-А"), (absent.Cell(2, 1).GetString(), absent.Cell(2, 2).GetString()));
                Assert.True(absent.Cell(3, 1).IsEmpty());
            }
        }
    }
}
