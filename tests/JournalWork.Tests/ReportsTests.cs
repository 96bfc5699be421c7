/*
 * Checks the reports end to end. The dialog tests open an archive in FormSkin, then use a WinForms
 * timer that runs while a dialog is shown to find open forms, answer them and close them, which
 * lets the clicks return. They read the dialogs' state or their messages. The other tests check
 * the raster fallback of the PDF export, ZavuchReportBuilder's choice of classes and its remarks,
 * the docx layout of the zavuch report, the low-marks norm, and the period-presence helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using JournalWork.Services.ZavuchReport;
using Xunit;

namespace JournalWork.Tests
{
    /// <summary>The report dialogs of the window, the PDF export and the rules of the reports.</summary>
    public class ReportsTests
    {
        [Fact]
        public void ReportsMenu_OpensThePivotAndZavuchDialogsOnTheOpenedArchive()
        {
            // The window loads the test archive, whose only class is 5-А, and the report dialogs
            // read it from there.
            var form = new FormSkin();
            form.OpenArchive(TestArchive.Write(TestArchive.School()));
            // The menu is found by its caption; Single fails if "Отчёты" is missing or duplicated.
            var reports = (ToolStripMenuItem)form.MainMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Отчёты");
            var seen = new List<string>();
            var timer = new Timer { Interval = 100 };
            // Every 100 ms the timer finds whichever report dialog is open, records its class
            // list's checked items or its combo's selection, and closes it. Ticks with no dialog
            // open do nothing.
            timer.Tick += (s, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is FormPivotReports || f is FormZavuchReport);
                if (dialog == null) return;
                var list = dialog.Controls.OfType<CheckedListBox>().FirstOrDefault();
                var combo = dialog.Controls.OfType<ComboBox>().FirstOrDefault();
                seen.Add(dialog.GetType().Name + ":" + (list != null ? string.Join(",", list.CheckedItems.Cast<object>()) : combo.SelectedItem));
                dialog.Close();
            };
            timer.Start();

            // The first menu item opens the pivot dialog and the second the zavuch dialog, as the
            // expected order of seen shows.
            reports.DropDownItems[0].PerformClick();
            reports.DropDownItems[1].PerformClick();
            timer.Dispose();
            form.Dispose();

            // The pivot dialog is expected to check 5-А, and the zavuch dialog to preselect the
            // 5th parallel.
            Assert.Equal(new[] { "FormPivotReports:5-А", "FormZavuchReport:5 класс" }, seen);
        }

        [Fact]
        public void ZavuchDialog_OneFile_TellsOfAnEmptyReportAndOfAFailedSave()
        {
            var form = new FormSkin();
            form.OpenArchive(TestArchive.Write(TestArchive.School()));
            // target names the file the save dialog is steered to; it is reassigned before each
            // generation.
            string dir = TestArchive.NewDir(), target = null;
            var told = new List<string>();
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // The loop runs over a copy of OpenForms because closing a form while enumerating
                // the live collection would change it mid-loop.
                foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
                {
                    // Under Mono the file and message dialogs are forms of their own.
                    ComboBox name = open.Controls.OfType<ComboBox>().FirstOrDefault(c => c.Text.EndsWith(".docx"));
                    // Message boxes are recognised by their non-public msgbox_text field; for
                    // other forms this is null.
                    string text = (string)open.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(open);
                    // A save dialog still showing another name gets the target name and is saved
                    // once. The check against target keeps it from being clicked again on later
                    // ticks.
                    if (name != null && name.Text != target)
                    {
                        name.Text = target;
                        Button save = open.Controls.OfType<Button>().Single(b => b.Text == "Save");
                        open.BeginInvoke((Action)save.PerformClick);   // its overwrite prompt must not block the timer
                    }
                    else if (text != null && open.Text != "Справка для завуча")
                        open.Controls.OfType<Button>().Single(b => b.Text == "OK").PerformClick();   // overwrite
                    else if (text != null)
                    {
                        // A message titled with the report's own caption is the report's outcome;
                        // its text is kept and it is closed.
                        told.Add(text);
                        open.Close();
                    }
                }
            };
            timer.Start();

            // The default period АП3 has no lessons in the building, so the report is empty.
            var dialog = new FormZavuchReport(form);
            dialog.Show();
            // The second combo picks the building.
            dialog.Controls.OfType<ComboBox>().ElementAt(1).SelectedItem = "Главный корпус";
            target = Path.Combine(dir, "empty.docx");
            // The first button generates the report.
            dialog.Controls.OfType<Button>().First().PerformClick();
            Assert.Equal(new[] { "Справка не сохранена: в 5 параллели в корпусе Главный корпус нет классов." }, told);
            // The empty report leaves no file behind.
            Assert.False(File.Exists(target));

            // A file held open elsewhere cannot be written: the dialog says so and stays usable.
            target = Path.Combine(dir, "held.docx");
            // FileShare.None keeps the file locked until the using block ends, so the dialog's
            // save fails.
            using (new FileStream(target, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                dialog = new FormZavuchReport(form);
                dialog.Show();
                dialog.Controls.OfType<ComboBox>().ElementAt(2).SelectedIndex = 0;   // the whole year
                dialog.Controls.OfType<Button>().First().PerformClick();
            }
            timer.Dispose();
            // The last message is the save error, and the dialog stays open with its wait cursor
            // cleared for another try.
            Assert.StartsWith("Ошибка при формировании справки:", told.Last());
            Assert.True(dialog.Visible);
            Assert.False(dialog.UseWaitCursor);
            dialog.Close();
            form.Dispose();
        }

        [Fact]
        public void PdfExport_WithoutAPdfPrinter_FallsBackToTheRasterPdf()
        {
            // Two prepared pages, A4 portrait then A4 landscape, dimensioned in millimetres.
            var report = new FastReport.Report();
            report.PreparedPages.AddPage(new FastReport.ReportPage { PaperWidth = 210, PaperHeight = 297 });
            report.PreparedPages.AddPage(new FastReport.ReportPage { PaperWidth = 297, PaperHeight = 210 });
            string path = Path.Combine(TestArchive.NewDir(), "report.pdf");

            // Export returns false when it takes the raster route.
            bool vector = CompactPdfExport.Export(report, path);

            Assert.False(vector);
            // LastFallbackReason names the missing printer by its public constant, so the test
            // follows any change of name.
            Assert.Equal("нет принтера " + CompactPdfExport.PdfPrinterName, CompactPdfExport.LastFallbackReason);
            string pdf = File.ReadAllText(path);
            Assert.StartsWith("%PDF-1.4", pdf);
            Assert.Contains("/Count 2", pdf);
            // Landscape A4 in points: 297 mm / 25.4 × 72 = 841.89 and 210 mm gives 595.28. The
            // landscape page keeps its own size.
            Assert.Contains("/MediaBox [0 0 841.89 595.28]", pdf);
            Assert.EndsWith("%%EOF\n", pdf);
        }

        /// <summary>
        /// Level-7 group with a default head count of 10; that count is the whole class for the "of
        /// 10" remark.
        /// </summary>
        private static Group G(long id, string cls, string subj, int count = 10) => new Group
        {
            Id = id, ClassLevelId = 7, ClassUnitName = cls, SubjectName = subj, StudentCount = count
        };

        /// <summary>
        /// Event dated the given number of days after Monday 2 September 2024.
        /// </summary>
        private static Event_ E(int kod, string cls, int day, string subj = "Алгебра", string tutor = "Иванова И. И.") => new Event_
        {
            kod = kod, Class_ = cls, Subj = subj, Tutor = tutor, dt = new DateTime(2024, 9, 2).AddDays(day)
        };

        [Fact]
        public void ZavuchReport_ClassesOfTheBuilding_HomeClassesApart_AndTheRemarks()
        {
            // 7-А has a full algebra group, a five-pupil algebra subgroup (group 5) and physics.
            // 7-Б and the home-based 7-НДО each have algebra.
            var groups = new List<Group> { G(1, "7-А", "Алгебра"), G(2, "7-Б", "Алгебра"), G(3, "7-НДО", "Алгебра"), G(4, "7-А", "Физика"), G(5, "7-А", "Алгебра", 5) };
            // Group 1's lessons and group 5's are in the main building, 7-Б's only lesson is in
            // the new one, and 7-НДО's is in the main building.
            var lessons = new List<Lesson>
            {
                new Lesson { Id = 10, GroupId = 1, BuildingName = "Главный корпус", TeacherName = "Иванова И. И.", IsoDateTime = new DateTime(2024, 9, 2) },
                new Lesson { Id = 11, GroupId = 1, BuildingName = "Главный корпус", TeacherName = "Иванова И. И.", IsoDateTime = new DateTime(2024, 9, 3) },
                new Lesson { Id = 12, GroupId = 5, BuildingName = "Главный корпус", TeacherName = "Иванова И. И.", IsoDateTime = new DateTime(2024, 9, 4) },
                new Lesson { Id = 20, GroupId = 2, BuildingName = "Новый корпус", TeacherName = "Иванова И. И.", IsoDateTime = new DateTime(2024, 9, 2) },
                new Lesson { Id = 30, GroupId = 3, BuildingName = "Главный корпус", TeacherName = "Иванова И. И.", IsoDateTime = new DateTime(2024, 9, 2) }
            };
            var controls = new List<ControlForm> { new ControlForm { Id = 5, Name = "Контрольная работа" }, new ControlForm { Id = 6, Name = "Устный ответ" } };
            // Lesson 10 on 2 September has marks for 7 of group 1's 10 pupils, which the expected
            // remark reports as missing for 3 of 10.
            var marks = Enumerable.Range(1, 7).Select(i => new Mark { ScheduleLessonId = 10, StudentProfileId = i, ControlFormId = 5, Date = new DateTime(2024, 9, 2) })
                .Concat(Enumerable.Range(1, 8).Select(i => new Mark { ScheduleLessonId = 11, StudentProfileId = i, ControlFormId = 5, Date = new DateTime(2024, 9, 3) }))
                // The whole subgroup of five is marked: no remark.
                .Concat(Enumerable.Range(1, 5).Select(i => new Mark { ScheduleLessonId = 12, StudentProfileId = i, ControlFormId = 5, Date = new DateTime(2024, 9, 4) }))
                .ToList();
            var events = new List<Event_>
            {
                E(85, "7-А", 0), E(85, "7-А", 1), E(85, "7-А", 2), E(85, "7-А", 3), E(83, "7-А", 4),
                E(82, "7-Б", 0), E(3, "7-НДО", 0), E(88, "7-А", 1, "Физика", "Петров П. П.")
            };
            // Period-error row naming Сидоров, who then appears in the algebra remark about pupils
            // without marks.
            var semestr = new List<Semestr_> { new Semestr_ { kod = 9, Class_ = "7-А", Subj = "Алгебра", Tutor = "Иванова И. И.", Student = "Сидоров" } };
            var homework = new List<Spisok> { new Spisok { Class_ = "7-А", Subj = "Алгебра", Tutor = "Иванова И. И.", ball = 6 } };

            // Parallel 7, building "Главный", and no date range.
            ZavuchReport report = ZavuchReportBuilder.Build(7, "Главный", events, semestr, homework, groups, new List<Tutor>(),
                lessons, marks, controls, null, null);

            // 7-Б drops out because its lessons are in another building; 7-НДО is reported apart
            // in NdoRows.
            Assert.Equal(new[] { "7-А" }, report.ClassUnits);
            Assert.Equal(new[] { "7-НДО" }, report.NdoRows.Select(r => r.ClassUnitName));
            // The date is that of 7-НДО's lesson and event.
            Assert.Equal("Нет отметок у учеников за 02.09.2024", report.NdoRows.Single().Remarks.Single());
            ZavuchRow algebra = report.Rows.Single(r => r.SubjectName == "Алгебра");
            Assert.Equal(new[]
            {
                "Не выставлены отметки в полном объёме за работу «Контрольная работа» 02.09.2024 (нет у 3 из 10)",
                "40% уроков без дом.заданий",
                "Нет отметок у учеников (1): Сидоров"
            }, algebra.Remarks);
            ZavuchRow physics = report.Rows.Single(r => r.SubjectName == "Физика");
            // The physics remark comes from the kod 88 event on 3 September by the other teacher.
            Assert.Equal("Отметки за работу выставлены на другой день (даты урока: 03.09.2024)", physics.Remarks.Single());
            // Conclusions group teachers under fixed category texts; a category with no teacher is
            // still present as an empty set.
            Assert.Equal(new[] { "Иванова И. И." }, report.ConclusionsByCategory["Не всегда выдаются домашние задания после проведённых уроков"]);
            Assert.Equal(new[] { "Иванова И. И." }, report.ConclusionsByCategory["Нет отметок у учеников за урок"]);
            Assert.Empty(report.ConclusionsByCategory["Не заполнены темы уроков"]);

            // The period keeps only its own events; the few days without homework are listed.
            ZavuchReport week = ZavuchReportBuilder.Build(7, "", events, semestr, homework, groups, new List<Tutor>(),
                null, null, null, new DateTime(2024, 9, 2), new DateTime(2024, 9, 3));
            Assert.Equal(new[] { "7-А", "7-Б" }, week.ClassUnits);
            // Only the two days inside the range are named.
            Assert.Equal("Не выдано дом.задание 02.09.2024, 03.09.2024", week.Rows.First(r => r.SubjectName == "Алгебра").Remarks[0]);

            // A building is matched by whole words: «Корпус 1» is not «Корпус 11».
            groups.Add(G(6, "7-Г", "Алгебра"));
            lessons.Add(new Lesson { Id = 60, GroupId = 6, BuildingName = "Корпус 11", IsoDateTime = new DateTime(2024, 9, 2) });
            // "Корпус 1" must not match the lesson in "Корпус 11", so no class is selected.
            Assert.Empty(ZavuchReportBuilder.Build(7, "Корпус 1", events, semestr, homework, groups, new List<Tutor>(),
                lessons, marks, controls, null, null).ClassUnits);
        }

        [Fact]
        public void ZavuchDocx_HasATablePerClassAndTheConclusions()
        {
            // Hand-built report; the docx writer needs no archive.
            var report = new ZavuchReport { Parallel = 7, ClassUnits = new List<string> { "7-А" }, ReviewerName = "Кузнецова О. В." };
            report.Rows.Add(new ZavuchRow { ClassUnitName = "7-А", SubjectName = "Алгебра", TeacherName = "Иванова И. И.", Remarks = new List<string> { "Нет темы урока 02.09.2024" } });
            report.ConclusionsByCategory["Не заполнены темы уроков"] = new HashSet<string> { "Иванова И. И." };
            string path = Path.Combine(TestArchive.NewDir(), "r.docx");

            ZavuchDocxWriter.Save(report, path);

            using (var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(path, false))
            {
                var body = doc.MainDocumentPart.Document.Body;
                var table = body.Elements<DocumentFormat.OpenXml.Wordprocessing.Table>().First();
                // The first table's first cell turns class 7-А into "7 класс «А»".
                Assert.Equal("Предмет 7 класс «А»", table.Elements<DocumentFormat.OpenXml.Wordprocessing.TableRow>().First().Elements<DocumentFormat.OpenXml.Wordprocessing.TableCell>().First().InnerText);
                // Conclusions are numbered, and each lists its teachers in brackets.
                Assert.Contains("1. Не заполнены темы уроков (Иванова И. И.);", body.InnerText);
                // The reviewer line is one whole paragraph.
                Assert.Contains("Проверяющий: зам. директора по УВР Кузнецова О. В.", body.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().Select(p => p.InnerText));
            }
        }

        [Fact]
        public void LowMarks_NormNeverExceedsTheLessonsHeld()
        {
            // "x/6" yields a norm of 3 for one hour a week and 6 for two or more hours.
            LowMarksRule rule = LowMarksRule.Parse("x/6");
            var candidates = new List<LowMarksCandidate>
            {
                new LowMarksCandidate { Student = "А", Marks = 2, LessonsPassed = 10, HoursPerWeek = 1 },  // norm 3
                new LowMarksCandidate { Student = "Б", Marks = 3, LessonsPassed = 10, HoursPerWeek = 1 },
                new LowMarksCandidate { Student = "В", Marks = 3, LessonsPassed = 4, HoursPerWeek = 2 },   // norm 4, not 6
                new LowMarksCandidate { Student = "Г", Marks = 0, LessonsPassed = 0, HoursPerWeek = 2 }    // no lessons yet
            };

            List<LowMarksRow> rows = LowMarksReport.Build(candidates, rule);

            Assert.Equal((3, 6), (rule.OneHour, rule.TwoPlus));
            // А has 2 of a norm of 3 and is listed. Б meets the norm and is not. В has 2 hours, so
            // the norm is 6, but it is lowered to the 4 lessons held, and 3 falls short. Г has had
            // no lessons and is not listed.
            Assert.Equal(new[] { "А:3", "В:4" }, rows.Select(r => r.Student + ":" + r.Norm));
            // 2 and 4 September share a week and 9 September starts the next, giving 2.
            Assert.Equal(2, LowMarksReport.HoursPerWeek(new[] { new DateTime(2024, 9, 2), new DateTime(2024, 9, 4), new DateTime(2024, 9, 9) }));
            var pupil = new Students { Groups = new List<StudentGroupLink> { new StudentGroupLink { Id = 5, BeginDate = "16.09.2024" }, new StudentGroupLink { Id = 6, BeginDate = "2024-09-16" } } };
            // Only the day.month.year form is read; the ISO form gives null.
            Assert.Equal(new DateTime(2024, 9, 16), LowMarksReport.JoinDate(pupil, 5));
            Assert.Null(LowMarksReport.JoinDate(pupil, 6));
        }

        [Fact]
        public void PeriodPresence_TrimesterByNameOrLength_AndWhoHasNoFinals()
        {
            // A name with "триместр" counts even for a period that is not short.
            Assert.True(PeriodPresence.IsTrimester("2 триместр", new DateTime(2024, 9, 1), new DateTime(2025, 1, 31)));
            // "полугодие" and "семестр" in the name rule a period out even when it is short.
            Assert.False(PeriodPresence.IsTrimester("1 полугодие", new DateTime(2024, 9, 1), new DateTime(2024, 10, 1)));
            Assert.False(PeriodPresence.IsTrimester("1 семестр", new DateTime(2024, 9, 1), new DateTime(2024, 10, 1)));
            // For another name the length decides: to 30 November counts as a trimester, to 28
            // December does not.
            Assert.True(PeriodPresence.IsTrimester("АП1", new DateTime(2024, 9, 1), new DateTime(2024, 11, 30)));
            Assert.False(PeriodPresence.IsTrimester("АП1", new DateTime(2024, 9, 1), new DateTime(2024, 12, 28)));

            // Pupil with one final in the given period, or with no final list at all when the
            // period is null.
            Students With(int id, int? period) => new Students { Id = id, FinalMarks = period == null ? null : new List<FinalMark> { new FinalMark { AttestationPeriodId = period } } };
            var all = new List<Students> { With(1, 11), With(2, null), With(3, 12), With(4, null) };
            // For period 11 pupil 1 has a final and pupil 2 is excluded by the id list. Pupil 3
            // (only period 12) and pupil 4 (no finals) remain.
            Assert.Equal(new[] { 3, 4 }, PeriodPresence.StudentsNotInPeriod(all, 11, new List<long> { 2 }).OrderBy(i => i));
            // When no pupil has a final in the period, no one is reported.
            Assert.Empty(PeriodPresence.StudentsNotInPeriod(all, 13, new List<long>()));
        }
    }
}
