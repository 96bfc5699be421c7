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
    }
}
