/*
 * Builds Excel reports from the loaded archive and handles the Reports menu that calls them. The
 * Save methods read the ds lists filled by OpenArchive, AnalysisDate and, for period reports,
 * CurrentPeriod, and finish with a writer call. The headless job calls SaveLowMarks and
 * SaveSpravkaPeriod directly with a fixed path. Each menu handler checks ArchiveOpened first, then
 * either opens a dialog form or goes through SaveReport. SaveReport asks for a file name stamped
 * with the analysis date, runs the builder under a wait cursor and shows either the saved path or
 * the exception message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using JournalWork.Services;

namespace JournalWork
{
    public partial class FormSkin
    {
        /// <summary>
        /// Name of the second sheet of the period report, listing students with no presence in the
        /// period.
        /// </summary>
        public const string AbsentSheet = "Отсутствия в периоде";

        /// <summary>ОВЗ и надомники открытого архива; возвращает число учеников.</summary>
        public int SaveOvz(string path)
        {
            // Works from the archive file path rather than from the loaded lists, and passes
            // through the builder's student count.
            return OvzExportBuilder.RunHeadless(JournalFile, path);
        }

        /// <summary>
        /// Низкая накопляемость за текущий период: по группе и ученику — отметки за период, уроки,
        /// прошедшие к дате анализа с даты зачисления, уроки периода и часы в неделю.
        /// </summary>
        public void SaveLowMarks(string path, LowMarksRule rule)
        {
            // Tutor and pupil dictionaries are built once per report and looked up by group id and
            // student id below.
            var tutors = SemestrPIAS.Tutors(dsLesson);
            var pupils = SemestrPIAS.Pupils(dsStudents);
            // Keying marks by the (student, group) pair makes each candidate's count a lookup
            // instead of a scan. A missing key yields an empty sequence, so the count is 0.
            var marksOf = dsMarks.ToLookup(m => (m.StudentProfileId, m.GroupId));
            var lessonsOf = dsLesson.ToLookup(l => l.GroupId);
            var candidates = new List<LowMarksCandidate>();
            // Groups with ClassLevelId 1 or below, and groups without a student list, add no
            // candidates.
            foreach (Group g in dsGroup.Where(g => g.ClassLevelId > 1 && g.StudentIds != null))
            {
                // Each group uses its own attestation period for which IsCurrent holds at the
                // analysis date. A group with no such period is skipped.
                Period p = SemestrPIAS.PeriodOf(g, dsAttestation, x => LowMarksReport.IsCurrent(x.BeginDate, x.EndDate, AnalysisDate));
                if (p == null) continue;
                // Only lessons whose date lies inside the period, both ends inclusive, count
                // toward the totals.
                var lessons = lessonsOf[g.Id].Where(l => l.IsoDateTime.Date >= p.BeginDate.Date && l.IsoDateTime.Date <= p.EndDate.Date).ToList();
                var dates = lessons.Select(l => l.IsoDateTime.Date).ToList();
                // The group's building is the most frequent non-empty building name among these
                // lessons. On a tie, the name met first wins, and with no names the building is
                // empty.
                string building = lessons.Where(l => !string.IsNullOrEmpty(l.BuildingName)).GroupBy(l => l.BuildingName)
                    .OrderByDescending(b => b.Count()).FirstOrDefault()?.Key ?? "";
                foreach (long id in g.StudentIds)
                {
                    // Students listed in the group but absent from the pupil dictionary are
                    // skipped.
                    if (!pupils.TryGetValue(id, out Students st)) continue;
                    // Without a join date every lesson up to the analysis date counts as passed.
                    DateTime from = LowMarksReport.JoinDate(st, g.Id) ?? DateTime.MinValue;
                    // Example: 10 period lessons, 6 on or before the analysis date, 2 of those
                    // before the join date, give LessonsPassed 4 and LessonsTotal 10.
                    candidates.Add(new LowMarksCandidate
                    {
                        Period = p.Name, Tutor = tutors.TryGetValue(g.Id, out string t) ? t : "", Building = building,
                        Class_ = g.ClassUnitName, ClassNum = g.ClassLevelId, Subj = g.SubjectName, Student = st.Name,
                        Marks = marksOf[(id, g.Id)].Count(m => m.Date >= p.BeginDate.Date && m.Date <= p.EndDate.Date),
                        LessonsPassed = dates.Count(d => d <= AnalysisDate.Date && d >= from),
                        LessonsTotal = dates.Count,
                        HoursPerWeek = LowMarksReport.HoursPerWeek(dates)
                    });
                }
            }
            // Deciding which candidates fall below the norm is left to Build with the same rule
            // that is written into the workbook.
            LowMarksReport.SaveExcel(LowMarksReport.Build(candidates, rule), rule, AnalysisDate, path);
        }

        /// <summary>
        /// Справка за текущий период: итоговые отметки учеников по предметам и ученики без итоговых
        /// и без отметок за период.
        /// </summary>
        public void SaveSpravkaPeriod(string path)
        {
            // The exception text reaches the user through SaveReport's message box or the headless
            // log.
            if (CurrentPeriod == null)
                throw new InvalidOperationException("В архиве нет аттестационных периодов.");
            var tutors = SemestrPIAS.Tutors(dsLesson);
            var pupils = SemestrPIAS.Pupils(dsStudents);
            var rows = new List<Vedomost>();
            var periodIds = new HashSet<int>();
            // This ordering, parallel, then class, then subject, becomes the row order of the
            // grades sheet.
            foreach (Group g in dsGroup.Where(g => g.StudentIds != null).OrderBy(g => g.ClassLevelId).ThenBy(g => g.ClassUnitName).ThenBy(g => g.SubjectName))
            {
                // Groups are matched to the current period by name. Different groups may hold
                // different period records with that name, so periodIds can collect several ids.
                Period p = SemestrPIAS.PeriodOf(g, dsAttestation, x => x.Name == CurrentPeriod.ID);
                if (p == null) continue;
                periodIds.Add(p.Id);
                foreach (long id in g.StudentIds)
                {
                    if (!pupils.TryGetValue(id, out Students st)) continue;
                    // Only the subject's mark for this exact period counts, with year marks
                    // excluded. A student with no FinalMarks list gets no mark.
                    FinalMark fm = st.FinalMarks?.FirstOrDefault(f => f.SubjectId == g.SubjectId && f.AttestationPeriodId == p.Id && !f.IsYearMark);
                    // A missing final mark still produces a row, with empty mark text, value 0 and
                    // no debt flag.
                    rows.Add(new Vedomost
                    {
                        Class_ = g.ClassUnitName, ClassNum = g.ClassLevelId, Student = st.Name,
                        Tutor = tutors.TryGetValue(g.Id, out string t) ? t : "", Subj = g.SubjectName, Period = p.Name,
                        Mark = fm == null ? "" : PivotReports.MarkText(fm) ?? "", MarkValue = fm?.Value ?? 0,
                        AcademicDebt = fm != null && fm.AcademicDebt ? "АЗ" : ""
                    });
                }
            }

            var grades = new DataTable();
            foreach (string c in new[] { "Класс", "Параллель", "Ученик", "Учитель", "Предмет", "Период", "Отметка", "Балл", "Академическая задолженность" })
                grades.Columns.Add(c, c == "Параллель" || c == "Балл" ? typeof(int) : typeof(string));
            foreach (Vedomost v in rows)
                grades.Rows.Add(v.Class_, v.ClassNum, v.Student, v.Tutor, v.Subj, v.Period, v.Mark, v.MarkValue, v.AcademicDebt);

            // Students with at least one mark dated inside the current period, both bounds
            // inclusive.
            var withMarks = new HashSet<long>(dsMarks.Where(m => m.Date >= CurrentPeriod.dt1 && m.Date <= CurrentPeriod.dt2).Select(m => m.StudentProfileId));
            HashSet<int> absent = null;
            // The first id's set is taken as is and each further set narrows it by intersection,
            // so a student is listed only if absent from every collected period. With no period
            // ids, absent stays null and the sheet is empty.
            foreach (int id in periodIds)
            {
                HashSet<int> notIn = PeriodPresence.StudentsNotInPeriod(pupils.Values, id, withMarks);
                if (absent == null) absent = notIn; else absent.IntersectWith(notIn);
            }
            var absentTable = new DataTable();
            absentTable.Columns.Add("Ученик");
            absentTable.Columns.Add("Класс");
            // Rows are sorted by class unit name, then by student name. Class_ is shown when the
            // student has no class unit.
            foreach (Students st in pupils.Values.Where(s => absent != null && absent.Contains(s.Id)).OrderBy(s => s.class_unit?.Name).ThenBy(s => s.Name))
                absentTable.Rows.Add(st.Name, st.class_unit?.Name ?? st.Class_);

            // The sheet title is the digits of the period ID followed by the kind word. For
            // example, an ID whose only digit is 2 gives "2 " plus the trimester or half-year
            // word.
            string kind = PeriodPresence.IsTrimester(CurrentPeriod.ID, CurrentPeriod.dt1, CurrentPeriod.dt2) ? "триместр" : "полугодие";
            string title = new string(CurrentPeriod.ID.Where(char.IsDigit).ToArray()) + " " + kind;
            XlsxWriter.Save(path, new[] { Tuple.Create(title, grades), Tuple.Create(AbsentSheet, absentTable) }, null);
        }

        private bool ArchiveOpened()
        {
            // JournalFile is assigned only after the loader has read the archive successfully.
            if (JournalFile != null)
                return true;
            MessageBox.Show(this, "Сначала откройте архив журнала: Файл → Открыть архив...", "Отчёты",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        private string AskSavePath(string fileName)
        {
            using (var dlg = new SaveFileDialog())
            {
                dlg.Filter = "Книга Excel (*.xlsx)|*.xlsx";
                dlg.FileName = fileName;
                // Returns null on cancel, which callers treat as "do nothing".
                return dlg.ShowDialog(this) == DialogResult.OK ? dlg.FileName : null;
            }
        }

        /// <summary>Сохраняет отчёт в выбранный файл и сообщает результат.</summary>
        private void SaveReport(string fileName, Action<string> save)
        {
            // A base name X becomes X_dd.MM.yyyy.xlsx using the analysis date.
            string path = AskSavePath(fileName + "_" + AnalysisDate.ToString("dd.MM.yyyy") + ".xlsx");
            if (path == null)
                return;
            try
            {
                // Setting the cursor inside the try lets the finally block always reset it, even
                // when the builder throws.
                UseWaitCursor = true;
                save(path);
                MessageBox.Show(this, "Сохранено:\n" + path, "Отчёты", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Builder errors are reported here and not rethrown, so the menu action simply
                // ends.
                MessageBox.Show(this, "Ошибка построения отчёта:\n" + ex.Message, "Отчёты", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                UseWaitCursor = false;
            }
        }

        private void menuPivot_Click(object sender, EventArgs e)
        {
            if (ArchiveOpened())
                using (var f = new FormPivotReports(this))
                    f.ShowDialog(this);
        }

        private void menuZavuch_Click(object sender, EventArgs e)
        {
            if (ArchiveOpened())
                using (var f = new FormZavuchReport(this))
                    f.ShowDialog(this);
        }

        private void menuOvz_Click(object sender, EventArgs e)
        {
            if (ArchiveOpened())
                SaveReport("ОВЗ_надомники", path => SaveOvz(path));
        }

        private void menuLowMarks_Click(object sender, EventArgs e)
        {
            if (!ArchiveOpened())
                return;
            // An empty or cancelled input ends the command before any file dialog. The prompt is
            // pre-filled with the default rule.
            string norm = Microsoft.VisualBasic.Interaction.InputBox(
                "Норма: при 1 уроке в неделю / при 2 и больше", "Низкая накопляемость",
                LowMarksRule.Default.Format());
            if (string.IsNullOrEmpty(norm))
                return;
            // The rule is parsed before the save dialog and captured by the lambda passed to
            // SaveReport.
            LowMarksRule rule = LowMarksRule.Parse(norm);
            SaveReport("Низкая_накопляемость", path => SaveLowMarks(path, rule));
        }

        private void menuSpravka_Click(object sender, EventArgs e)
        {
            if (ArchiveOpened())
                SaveReport("Справка_за_период", SaveSpravkaPeriod);
        }
    }
}
