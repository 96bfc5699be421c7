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
                Assert.Equal("5/-/4 | 5", ws.Cell(2, 3).GetString());
                Assert.Equal("б/о/-/-", ws.Cell(3, 3).GetString());
            }
            string avg = Directory.GetFiles(outDir, "Средний_балл_5-А_*.xlsx").Single();
            using (var wb = new XLWorkbook(avg))
            {
                // (5·2 + 4·1) / 3: the mark's own weight, then the control form's.
                Assert.Equal(4.67, wb.Worksheet("Средний за год").Cell(2, 3).GetDouble());
                Assert.Equal("4.67/-/-", wb.Worksheet("По периодам").Cell(2, 3).GetString());
            }
        }

        [Fact]
        public void PivotExport_BrokenArchive_ExitsOneAndLogsTheError()
        {
            string dir = TestArchive.NewDir();
            string zip = Path.Combine(dir, TestArchive.ZipName);
            File.WriteAllText(zip, "not a zip");
            string outDir = Path.Combine(dir, "out");

            int code = TestArchive.RunProgram("--pivot-export", outDir, "--journal-file", zip);

            Assert.Equal(1, code);
            Assert.StartsWith("PIVOT_EXPORT_ERROR", File.ReadAllLines(Path.Combine(outDir, "pivot-export.log"))[1]);
        }

        [Fact]
        public void OvzExport_ListsHomeTaughtAndSpecialGroupPupils()
        {
            string zip = TestArchive.Write(TestArchive.School());
            string output = Path.Combine(TestArchive.NewDir(), "ovz.xlsx");

            int code = TestArchive.RunProgram("--ovz-export", output, "--journal-file", zip);

            Assert.Equal(0, code);
            Assert.Contains("OVZ_EXPORT_OK rows=2", File.ReadAllLines(output + ".log"));
            using (var wb = new XLWorkbook(output))
            {
                var ws = wb.Worksheet("ОВЗ_надомники");
                Assert.Equal("Иванов Иван", ws.Cell(2, 1).GetString());
                Assert.Equal("Надомник (ИОТ)", ws.Cell(2, 5).GetString());
                Assert.Equal("Спецгруппа физкультуры", ws.Cell(3, 5).GetString());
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
                Assert.Equal("Как исправить", ws.Cell(1, 10).GetString());
                // 03.09 no homework; 04.09 marked «Без ДЗ» but empty; 05–06.09 empty and no homework.
                Assert.Equal(new[] { 85, 3, 3, 85, 3, 85 }, Enumerable.Range(2, 6).Select(r => (int)ws.Cell(r, 1).GetDouble()));
                Assert.Equal("Сидорова М. И.", ws.Cell(2, 3).GetString());
                Assert.Equal("03.09.2024", ws.Cell(2, 8).GetString());
                Assert.True(ws.Cell(8, 1).IsEmpty());
            }
        }

        [Fact]
        public void YearIssues_KeepsOnlyTheChosenParallel()
        {
            string zip = TestArchive.Write(TestArchive.School());
            string dir = TestArchive.NewDir();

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
            Assert.False(File.Exists(output));
            Assert.StartsWith("ERROR", File.ReadAllText(output + ".log"));
        }
    }
}
