/*
 * Checks the monitoring and curriculum tabs by driving a real, shown FormSkin loaded with the
 * TestArchive school. InShownWindow turns SkipAuth on, opens the zip, shows the window and pumps
 * messages before the check runs. It then closes the window and turns the option off, even when an
 * assertion fails. ChooseCategory selects a monitoring category by its code and pumps messages
 * again. That way the handlers that fill the details grid and decide whether its context menu may
 * open have run before the test reads the grids.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace JournalWork.Tests
{
    /// <summary>The monitoring and curriculum tabs of the main window, on the test school.</summary>
    public class TabsTests
    {
        /// <summary>
        /// Searches nested containers too; Single throws when the name is missing or used twice, so
        /// a renamed control fails the test at once.
        /// </summary>
        private static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

        /// <summary>Opens the test school in the shown window (no login) and runs the check on it.</summary>
        private static void InShownWindow(Action<FormSkin> check)
        {
            // Set before the form is built so the window opens without the login form; the finally
            // block resets it because tests share Program's static state and run one at a time.
            TestArchive.SetOption("SkipAuth", true);
            var form = new FormSkin();
            try
            {
                form.OpenArchive(TestArchive.Write(TestArchive.School()));
                form.Show();
                // Lets the messages queued by Show run, so the tabs are filled before the check
                // reads them.
                Application.DoEvents();
                check(form);
            }
            finally
            {
                form.Close();
                TestArchive.SetOption("SkipAuth", false);
            }
        }

        private static void ChooseCategory(FormSkin form, string code)
        {
            var grid = Find<DataGridView>(form, "monitoringCategoriesGrid");
            // The row index is the category's position in Categories, so the grid must list them
            // in that order; an unknown code gives -1 and the row lookup throws.
            int row = MonitoringCategories.Categories.FindIndex(c => c.Code == code);
            grid.CurrentCell = grid.Rows[row].Cells[0];
            Application.DoEvents();
        }

        [Fact]
        public void Monitoring_ChoosingAWeekComputesItsFiguresAndDetails()
        {
            InShownWindow(form =>
            {
                var week = Find<ComboBox>(form, "monitorWeek");
                // The window starts on a later week that holds none of the five lessons, so the
                // test switches to the first week.
                Assert.Equal("08.09.2024 - 14.09.2024", week.SelectedItem.ToString());

                week.SelectedIndex = 0;   // 01.09–07.09: five lessons, three of them empty
                ChooseCategory(form, "e_journal");

                Assert.Equal(MonitoringCategories.Categories.Count, Find<DataGridView>(form, "monitoringCategoriesGrid").DisplayedRowCount(false));
                var categories = (DataTable)Find<DataGridView>(form, "monitoringCategoriesGrid").DataSource;
                DataRow journal = categories.Rows.Cast<DataRow>().Single(r => (string)r["Показатель"] == "Работа с электронным журналом");
                // Two of five lessons count, 2 / 5 = 40 %, formatted with the current culture's
                // N2; that is below the 85 % norm, hence the not-done mark.
                Assert.Equal(40.0.ToString("N2") + " %", journal["Значение"]);
                Assert.Equal("Не менее 85%", journal["Норма"]);
                Assert.Equal("нет", journal["Выполнено"]);
                var details = (DataTable)Find<DataGridView>(form, "monitoringDataGridView").DataSource;
                // The first details row carries the same two counts, 2 of 5, under the lessons'
                // teacher.
                Assert.Equal((2, 5), ((int)details.Rows[0]["Value"], (int)details.Rows[0]["Total"]));
                Assert.Equal("Сидорова М. И.", details.Rows[0]["Tutor"]);
            });
        }

        [Fact]
        public void Monitoring_RegroupingByTeacherCountsPupilsWithFoursAndFives()
        {
            InShownWindow(form =>
            {
                var grid = Find<DataGridView>(form, "monitoringDataGridView");
                var menu = grid.ContextMenuStrip;
                var combo = (ToolStripComboBox)menu.Items[0];
                // Nothing computes lessons_actual: its details stay null and the menu does not open.
                ChooseCategory(form, "lessons_actual");
                menu.Show(grid, Point.Empty);
                Assert.False(menu.Visible);

                ChooseCategory(form, "knowledge_quality");
                menu.Show(grid, Point.Empty);
                // knowledge_quality has details, so the menu opens and its combo box can regroup
                // them.
                Assert.True(menu.Visible);

                // Choosing the teacher grouping rebuilds the details table with a Tutor column and
                // double counts.
                combo.SelectedItem = "Учитель";

                var rows = (DataTable)Find<DataGridView>(form, "monitoringDataGridView").DataSource;
                // Value and Total count pupils: one of the group's two, so Percent is 1 / 2 × 100
                // = 50.
                Assert.Equal(new[] { "Name", "Tutor", "Value", "Total", "Percent" }, rows.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
                // Иванов has the final 5 for АП1, Петров «без оценки».
                Assert.Equal(("АП1", "Сидорова М. И.", 1.0, 2.0, 50.0),
                    ((string)rows.Rows[0]["Name"], (string)rows.Rows[0]["Tutor"], (double)rows.Rows[0]["Value"], (double)rows.Rows[0]["Total"], (double)rows.Rows[0]["Percent"]));
            });
        }

        [Fact]
        public void Curriculum_ShowsTheWeekWithFewerLessonsThanPlanned()
        {
            InShownWindow(form =>
            {
                var table = (DataTable)Find<DataGridView>(form, "curriculumGrid").DataSource;

                DataRow row = table.Rows.Cast<DataRow>().Single();
                // Planned 6 hours against 5 lessons held in the curriculum's only week gives the
                // difference -1, stored as a string, and the shortage flag.
                Assert.Equal(new object[] { "5-А", "Математика", "нед. 02: 02.09 – 08.09", 6, 5, "-1", "Не хватает" }, row.ItemArray);
            });
        }
    }
}
