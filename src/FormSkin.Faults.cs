/*
 * Builds the table of journal violations and runs command-line jobs without showing the window.
 * SetVisibleCore intercepts the first request to show the form when a headless output path is set.
 * It creates the handle and posts RunHeadlessAsync, which checks the licence, opens the archive
 * and writes one report chosen by which Program path is set, then exits the process with the job's
 * code. FaultsTable merges lesson violations and period violations into one DataTable.
 * CurrentEvents and CurrentSemestr filter both lists by CurrentPeriod, so OpenArchive must have
 * run first. The same table feeds the faults grid, the Excel export menu and the headless export.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using JournalWork.Services;

namespace JournalWork
{
    public partial class FormSkin
    {
        /// <summary>
        /// Used both as the DataTable name and as the worksheet name in every faults export.
        /// </summary>
        public const string FaultsSheet = "ДиагностикаЖурнала";

        /// <summary>
        /// Prevents a second start of the headless job, because SetVisibleCore can be called with
        /// true again after the first call.
        /// </summary>
        private bool _headlessStarted;

        /// <summary>Файл результата заданий командной строки; при нём окно не показывается.</summary>
        private static string HeadlessOutput => string.IsNullOrEmpty(Program.JournalFilePath)
            ? null
            : Program.HeadlessExportPath ?? Program.YearIssuesPath ?? Program.ZavuchReportPath ?? Program.ZavuchAllDir
              ?? Program.LowMarksPath ?? Program.SpravkaPeriodPath;

        protected override void SetVisibleCore(bool value)
        {
            // HeadlessOutput is null unless a journal path and at least one output path are given,
            // so ordinary runs go straight to the base call.
            if (value && HeadlessOutput != null && !_headlessStarted)
            {
                _headlessStarted = true;
                // BeginInvoke needs an existing handle, and the form would otherwise get one only
                // by being shown.
                CreateHandle();
                // Posting the job lets the message loop start first. The awaited result, 0 or 1,
                // becomes the process exit code.
                BeginInvoke(new Action(async () => Environment.Exit(await RunHeadlessAsync())));
                // Forcing false keeps the window hidden for the whole job.
                value = false;
            }
            base.SetVisibleCore(value);
        }

        /// <summary>
        /// Задание командной строки без показа окна: 0 — готово, 1 — ошибка (текст в OUT.log).
        /// </summary>
        private async Task<int> RunHeadlessAsync()
        {
            // Captured once so the catch block writes the log next to the same target, e.g.
            // report.xlsx gives report.xlsx.log.
            string output = HeadlessOutput;
            try
            {
                // A refused licence becomes an exception so it is logged like any other error and
                // yields exit code 1.
                if (!await CheckLicenceAsync())
                    throw new InvalidOperationException("Лицензия не подтверждена.");
                OpenArchive(Program.JournalFilePath);
                // The branch order matches the ?? order in HeadlessOutput, so the job that runs is
                // the one whose path became output.
                if (Program.HeadlessExportPath != null || Program.YearIssuesPath != null)
                {
                    // The plain export takes only the current period. The year job takes all
                    // periods, narrowed to one parallel when YearIssuesParallel is positive: 0
                    // keeps every class, 7 keeps only ClassNum 7.
                    DataTable table = Program.HeadlessExportPath != null
                        ? FaultsTable(CurrentEvents(), CurrentSemestr())
                        : FaultsTable(dsEvent.Where(e => Program.YearIssuesParallel <= 0 || e.ClassNum == Program.YearIssuesParallel),
                                      dsSemestr.Where(e => Program.YearIssuesParallel <= 0 || e.ClassNum == Program.YearIssuesParallel));
                    XlsxWriter.Save(output, new[] { Tuple.Create(FaultsSheet, table) }, null);
                }
                else if (Program.ZavuchReportPath != null || Program.ZavuchAllDir != null)
                {
                    // Only SaveAll receives this list. Any collected message fails the whole job,
                    // joined one per line.
                    var errors = new List<string>();
                    using (var dialog = new FormZavuchReport(this))
                    {
                        dialog.SelectPeriod(Program.ZavuchPeriod);
                        if (Program.ZavuchReportPath != null)
                            dialog.SaveOne(Program.ZavuchReportParallel, Program.ZavuchReportBuilding, output);
                        else
                            dialog.SaveAll(output, errors);
                    }
                    if (errors.Count > 0)
                        throw new InvalidOperationException(string.Join("\n", errors));
                }
                else if (Program.LowMarksPath != null)
                    SaveLowMarks(output, LowMarksRule.Default);
                else
                    SaveSpravkaPeriod(output);
                return 0;
            }
            catch (Exception ex)
            {
                // The log write is guarded itself, so a failing write still returns 1 instead of
                // throwing out of the job.
                try { File.WriteAllText(output + ".log", "ERROR: " + ex.Message + "\n" + ex.StackTrace + "\n"); } catch { }
                return 1;
            }
        }

        /// <summary>Нарушения на уроках текущего периода (все, если периода нет).</summary>
        public IEnumerable<Event_> CurrentEvents()
        {
            // Both bounds are inclusive and use only the date part, so an event at any hour of the
            // last day is kept.
            return CurrentPeriod == null ? dsEvent
                : dsEvent.Where(e => e.dt.Date >= CurrentPeriod.dt1 && e.dt.Date <= CurrentPeriod.dt2);
        }

        /// <summary>Нарушения учеников за текущий период (все, если периода нет).</summary>
        public IEnumerable<Semestr_> CurrentSemestr()
        {
            // Period violations are matched by comparing their Name with the period's ID rather
            // than by dates.
            return CurrentPeriod == null ? dsSemestr : dsSemestr.Where(e => e.Name == CurrentPeriod.ID);
        }

        /// <summary>Таблица нарушений: сначала по урокам (по дате), затем за период.</summary>
        public static DataTable FaultsTable(IEnumerable<Event_> events, IEnumerable<Semestr_> semestr)
        {
            var t = new DataTable(FaultsSheet);
            // Only the code column is an int; every other column is text, so period rows can leave
            // building and date as empty strings.
            foreach (string c in new[] { "Код", "Событие", "Учитель", "Корпус", "Класс", "Предмет", "Ученик", "Дата", "Комментарий", "Как исправить" })
                t.Columns.Add(c, c == "Код" ? typeof(int) : typeof(string));
            // Lesson rows come first, ordered by date, then class, then subject. A Fix stored on
            // the event takes priority over the generic hint for its code.
            foreach (Event_ e in events.OrderBy(e => e.dt).ThenBy(e => e.Class_).ThenBy(e => e.Subj))
                t.Rows.Add(e.kod, e.event_, e.Tutor, e.Building, e.Class_, e.Subj, e.Student, e.dt.ToString("dd.MM.yyyy"),
                    e.Comment, string.IsNullOrEmpty(e.Fix) ? RemediationHints.GetHint(e.kod) : e.Fix);
            // Period rows follow, with no building or date. The average is rounded to two
            // decimals, e.g. 2.456 is shown as 2.46, and the hint always comes from
            // RemediationHints.
            foreach (Semestr_ e in semestr.OrderBy(e => e.Name).ThenBy(e => e.Class_).ThenBy(e => e.Subj).ThenBy(e => e.Student))
                t.Rows.Add(e.kod, e.event_, e.Tutor, "", e.Class_, e.Subj, e.Student, "",
                    "Период " + e.Name + ", средний балл " + e.avg.ToString("0.00"), RemediationHints.GetHint(e.kod));
            return t;
        }

        private void FillFaults()
        {
            // Rebuilt from the current lists on every archive load, replacing the previous
            // binding.
            faultsGrid.DataSource = FaultsTable(CurrentEvents(), CurrentSemestr());
        }

        private void menuExportErrors_Click(object sender, EventArgs e)
        {
            using (var dlg = new SaveFileDialog())
            {
                dlg.Filter = "Книга Excel (*.xlsx)|*.xlsx";
                // The suggested file name carries the analysis date, not today's date.
                dlg.FileName = "Ошибки_журнала_" + AnalysisDate.ToString("dd.MM.yyyy") + ".xlsx";
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;
                // The table is rebuilt at click time, so it matches what the grid shows for the
                // same period.
                XlsxWriter.Save(dlg.FileName, new[] { Tuple.Create(FaultsSheet, FaultsTable(CurrentEvents(), CurrentSemestr())) }, null);
            }
        }
    }
}
