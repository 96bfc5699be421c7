/*
 * Fills the Monitoring and Curriculum tabs after an archive is opened. FillMonitoring builds the
 * school year's weeks for the analysis date and selects one. Any week selection, by code or by the
 * user, runs CalculateMonitoring, which hands the window's lists to the static MonitoringModule,
 * computes all categories and binds one row per category. Choosing a category row then shows its
 * detail rows through ShowMonitoringDetails, which stores the category code in tabMonitoring.Tag
 * for the header and context-menu handlers. FillCurriculum stands apart and lists curriculum
 * deviations per week.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace JournalWork
{
    public partial class FormSkin
    {
        /// <summary>Недели учебного года даты анализа; выбрана неделя этой даты.</summary>
        private void FillMonitoring()
        {
            // The school year starts in September: a date in March of year Y uses Y-1, a date in
            // October uses Y.
            WeekPeriodsGenerator.Generate(AnalysisDate.Month >= 9 ? AnalysisDate.Year : AnalysisDate.Year - 1);
            monitorWeek.Items.Clear();
            monitorWeek.Items.AddRange(WeekPeriodsGenerator.weeks.Cast<object>().ToArray());
            if (monitorWeek.Items.Count == 0)
                return;
            WeekPeriod current = WeekPeriodsGenerator.GetWeekByDate(AnalysisDate.Date);
            // When no week contains the analysis date, the last week is selected.
            int index = current == null ? monitorWeek.Items.Count - 1 : WeekPeriodsGenerator.weeks.IndexOf(current);
            // Setting the same index raises no change event, so the calculation is called directly
            // in that case.
            if (monitorWeek.SelectedIndex == index)
                CalculateMonitoring();
            else
                monitorWeek.SelectedIndex = index;
        }

        private void monitorWeek_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Clearing the items sets the index to -1, which must not reach the weeks list.
            if (monitorWeek.SelectedIndex >= 0)
                CalculateMonitoring();
        }

        /// <summary>Показатели мониторинга за выбранную неделю и её аттестационный период.</summary>
        private void CalculateMonitoring()
        {
            WeekPeriod week = WeekPeriodsGenerator.weeks[monitorWeek.SelectedIndex];
            // The static inputs are reassigned on every run because OpenArchive replaces the lists
            // with new instances.
            MonitoringModule.semestr = dsSpisok;
            MonitoringModule.semestrErrors = dsSemestr;
            MonitoringModule.attendances = dsAttendance;
            MonitoringModule.classes = Archive.Classes;
            MonitoringModule.groups = dsGroup;
            MonitoringModule.marks = dsMarks;
            MonitoringModule.lessons = dsLesson;
            MonitoringModule.events = dsEvent;
            MonitoringModule.students = dsStudents;
            MonitoringModule.form = this;
            // The week's own period is preferred, then the current period. An empty ItemRoot keeps
            // the call going when the archive has no periods.
            ItemRoot period = MonitoringModule.GetSemestrByDate(week, LstSemestr) ?? CurrentPeriod ?? new ItemRoot();
            try
            {
                // The progress callback redraws the bar at once, since the calculation runs on the
                // UI thread.
                MonitoringModule.CalculateAll(week, period, p => { monitoringProgress.Value = p; monitoringProgress.Update(); });
            }
            catch (Exception ex)
            {
                // Показатели не сходятся с данными архива — остальные вкладки работают.
                lStatus.Text = "Мониторинг не рассчитан: " + ex.Message;
            }

            // The table is built even after a failure, showing whatever values each category
            // currently holds.
            var table = new DataTable();
            table.Columns.Add("Показатель");
            table.Columns.Add("Значение");
            table.Columns.Add("Норма");
            table.Columns.Add("Выполнено");
            foreach (MonitoringCategory c in MonitoringCategories.Categories)
                table.Rows.Add(c.Name, c.metric.CalculatePercent, c.metric.Info, c.metric.getState() ? "да" : "нет");
            // Rebinding resets the current row, so its index is kept to restore the user's choice
            // afterwards.
            int selected = monitoringCategoriesGrid.CurrentRow?.Index ?? -1;
            monitoringCategoriesGrid.DataSource = table;
            monitoringCategoriesGrid.AutoResizeColumns();
            if (selected >= 0)
                monitoringCategoriesGrid.CurrentCell = monitoringCategoriesGrid.Rows[selected].Cells[0];
            // Called explicitly because restoring the same row may not raise SelectionChanged.
            ShowMonitoringDetails();
        }

        private void monitoringCategoriesGrid_SelectionChanged(object sender, EventArgs e)
        {
            ShowMonitoringDetails();
        }

        /// <summary>Детализация выбранного показателя; его код хранится в tabMonitoring.Tag.</summary>
        private void ShowMonitoringDetails()
        {
            int row = monitoringCategoriesGrid.CurrentRow?.Index ?? -1;
            // Grid rows were added in Categories order, so the row index is also the category
            // index.
            if (row < 0 || row >= MonitoringCategories.Categories.Count)
                return;
            MonitoringCategory category = MonitoringCategories.Categories[row];
            // The DataBindingComplete and context-menu handlers read the code from Tag to find
            // this category again.
            tabMonitoring.Tag = category.Code;
            // Clearing first keeps columns of the previous category from surviving the new
            // binding.
            monitoringDataGridView.Columns.Clear();
            monitoringDataGridView.DataSource = ToDataTableDynamic(category.metric.detail ?? new List<dynamic>());
            monitoringFillHeader(category.GetColumnHeaders(), category);
        }

        /// <summary>Отклонения проведённых уроков от учебного плана по неделям.</summary>
        private void FillCurriculum()
        {
            var table = new DataTable();
            // Plan and fact are int columns so they sort as numbers. The delta stays text as
            // supplied by DeltaStr.
            foreach (string c in new[] { "Класс", "Предмет", "Неделя", "План", "Факт", "Отклонение", "Ошибка" })
                table.Columns.Add(c, c == "План" || c == "Факт" ? typeof(int) : typeof(string));
            foreach (CurriculumDeviation d in CurriculumAnalysisModule.Analyze(Archive.Curricula, dsGroup, dsLesson,
                         Archive.Classes, Archive.EmptyGroups))
                table.Rows.Add(d.ClassName, d.SubjectName, d.WeekStr, d.Planned, d.Actual, d.DeltaStr, d.ErrorType);
            curriculumGrid.DataSource = table;
        }
    }
}
