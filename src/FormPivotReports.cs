/*
 * Shows a dialog for picking school classes and writes one or two xlsx summary reports for them
 * into a folder the user chooses. The constructor builds the controls, then fills the list from
 * the students held by the main form and pre-selects classes. Quick-pick buttons, the "Все классы"
 * box and the clear button all change the checked set, and each change refreshes a label with
 * class and student counts. Run takes the checked names and asks Services.PivotReports to build
 * tables from the main form's datasets. Services.XlsxWriter then saves those tables, and the user
 * is offered the folder to open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace JournalWork
{
    /// <summary>
    /// Окно выбора классов и построения сводных отчётов (ведомость и средний балл) в xlsx.
    /// </summary>
    public class FormPivotReports : Form
    {
        /// <summary>
        /// Source of every dataset this form reads (dsStudents, dsGroup, dsAttestation, dsMarks,
        /// dsControl); the count label and every report go through it.
        /// </summary>
        private readonly FormSkin _main;
        private CheckedListBox _clbClasses;
        private CheckBox _chkAll;
        private Button _btnVedomost;
        private Button _btnAverage;
        private Button _btnBoth;
        private Button _btnClose;
        private Label _lblInfo;
        /// <summary>
        /// True only while a quick-pick button is running, so that its unchecking of "Все классы"
        /// does not reach the handler that would clear every item just picked.
        /// </summary>
        private bool _suppressAllToggle;

        /// <summary>
        /// BuildUi has to run before FillClasses, because FillClasses fills _clbClasses and may set
        /// _chkAll, and both are created in BuildUi.
        /// </summary>
        public FormPivotReports(FormSkin main)
        {
            _main = main;
            BuildUi();
            FillClasses();
        }

        private void BuildUi()
        {
            Text = "Сводные отчёты по классам";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(760, 560);
            Font = new Font("Segoe UI", 9f);

            var lblTitle = new Label
            {
                Text = "Выберите классы:",
                Location = new Point(14, 12),
                Size = new Size(200, 18),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold)
            };
            Controls.Add(lblTitle);

            _chkAll = new CheckBox { Text = "Все классы", Location = new Point(14, 34), Size = new Size(110, 22) };
            // Applies the box state to every item, so unchecking it by hand clears the whole
            // selection. Quick picks set the flag to skip this.
            _chkAll.CheckedChanged += (s, e) =>
            {
                if (_suppressAllToggle)
                    return;
                for (int i = 0; i < _clbClasses.Items.Count; i++)
                    _clbClasses.SetItemChecked(i, _chkAll.Checked);
            };
            Controls.Add(_chkAll);

            // Both ends of each range are included: a class whose leading number is 5, 7 or 9
            // falls in the middle group.
            AddQuickPick("Начальные 1–4", new Point(132, 32), 1, 4);
            AddQuickPick("Средние 5–9", new Point(252, 32), 5, 9);
            AddQuickPick("Старшие 10–11", new Point(360, 32), 10, 11);

            var btnClearAll = new Button
            {
                Text = "Снять всё",
                Location = new Point(486, 31),
                Size = new Size(88, 25),
                UseVisualStyleBackColor = true
            };
            btnClearAll.Click += (s, e) =>
            {
                for (int i = 0; i < _clbClasses.Items.Count; i++)
                    _clbClasses.SetItemChecked(i, false);
            };
            Controls.Add(btnClearAll);

            _clbClasses = new CheckedListBox
            {
                Location = new Point(14, 62),
                Size = new Size(730, 300),
                CheckOnClick = true,
                MultiColumn = true,
                ColumnWidth = 240,
                IntegralHeight = false
            };
            // ItemCheck is raised before the item's checked state changes, so the count is posted
            // with BeginInvoke to read the new state. BeginInvoke needs a window handle, and there
            // is none yet while FillClasses checks items from the constructor. That is why it ends
            // with its own UpdateSelectedCount call.
            _clbClasses.ItemCheck += (s, e) => { if (IsHandleCreated) BeginInvoke(new Action(UpdateSelectedCount)); };
            Controls.Add(_clbClasses);

            _lblInfo = new Label
            {
                Location = new Point(14, 370),
                Size = new Size(730, 36),
                ForeColor = Color.DimGray,
                Text = ""
            };
            Controls.Add(_lblInfo);

            // Each of the three buttons calls Run with flags (vedomost, average) that choose which
            // reports are built.
            _btnVedomost = MakeButton("Ведомость: триместры и год (xlsx)", new Point(14, 414));
            _btnVedomost.Click += (s, e) => Run(true, false);
            Controls.Add(_btnVedomost);

            _btnAverage = MakeButton("Средний балл по предметам (xlsx)", new Point(14, 452));
            _btnAverage.Click += (s, e) => Run(false, true);
            Controls.Add(_btnAverage);

            _btnBoth = MakeButton("Оба отчёта сразу", new Point(14, 490));
            _btnBoth.Click += (s, e) => Run(true, true);
            Controls.Add(_btnBoth);

            // Stays hidden until a Run has finished without an error.
            _btnClose = new Button
            {
                Text = "Закрыть",
                Location = new Point(660, 490),
                Size = new Size(84, 30),
                Visible = false
            };
            _btnClose.Click += (s, e) => Close();
            Controls.Add(_btnClose);
        }

        /// <summary>
        /// Buttons with labels longer than 12 characters get a width of 118 instead of 112.
        /// Clicking one replaces the whole selection instead of adding to it.
        /// </summary>
        private void AddQuickPick(string text, Point loc, int fromLevel, int toLevel)
        {
            var btn = new Button
            {
                Text = text,
                Location = loc,
                Size = new Size(text.Length > 12 ? 118 : 112, 25),
                UseVisualStyleBackColor = true
            };
            btn.Click += (s, e) =>
            {
                _suppressAllToggle = true;
                for (int i = 0; i < _clbClasses.Items.Count; i++)
                {
                    int level = LevelOf(_clbClasses.Items[i].ToString());
                    // Keeps levels from fromLevel to toLevel inclusive: "10-А" gives 10 and is
                    // picked only by the 10–11 button. Names without leading digits give 0, and no
                    // quick-pick range includes 0.
                    _clbClasses.SetItemChecked(i, level >= fromLevel && !(level > toLevel));
                }
                // Runs while the flag is set, so the box only shows it is no longer "all", and the
                // items chosen above stay checked.
                _chkAll.Checked = false;
                _suppressAllToggle = false;
                // Refreshes the label at once for the new selection.
                UpdateSelectedCount();
            };
            Controls.Add(btn);
        }

        /// <summary>Числовая параллель класса по ведущим цифрам названия (0, если цифр нет).</summary>
        private static int LevelOf(string className)
        {
            if (string.IsNullOrEmpty(className))
                return 0;
            int level;
            // Parses only the leading run of digits: "11-Б" gives "11", so 11. "А-5" gives an
            // empty string, TryParse fails and 0 is returned. A digit run too long for int also
            // gives 0.
            if (!int.TryParse(new string(className.TakeWhile(char.IsDigit).ToArray()), out level))
                return 0;
            return level;
        }

        private void UpdateSelectedCount()
        {
            // Returns without action if called before BuildUi has created both controls.
            if (_lblInfo == null || _clbClasses == null)
                return;

            var selected = SelectedClasses();
            // Counts all students not marked Deleted, or 0 when the main form has no student list.
            int totalStudents = _main.dsStudents != null ? _main.dsStudents.Count(s => !s.Deleted) : 0;
            if (selected.Count == 0)
            {
                _lblInfo.Text = string.Format("Ничего не выбрано. Всего в архиве: {0} классов, {1} учеников.",
                    _clbClasses.Items.Count, totalStudents);
                return;
            }

            // Names are compared without regard to case, so "10-а" among students matches a
            // checked "10-А".
            var set = new HashSet<string>(selected, StringComparer.OrdinalIgnoreCase);
            int selectedStudents = _main.dsStudents == null ? 0 : _main.dsStudents.Count(s =>
            {
                if (s.Deleted)
                    return false;
                // Uses the linked class unit's name when it has one, otherwise Class_, with null
                // treated as an empty string.
                string cls = s.class_unit == null || string.IsNullOrEmpty(s.class_unit.Name)
                    ? (s.Class_ ?? "")
                    : s.class_unit.Name;
                return set.Contains(cls);
            });
            _lblInfo.Text = string.Format("Выбрано классов: {0} из {1} · учеников в них: {2}",
                selected.Count, _clbClasses.Items.Count, selectedStudents);
        }

        private Button MakeButton(string text, Point loc)
        {
            return new Button
            {
                Text = text,
                Location = loc,
                Size = new Size(630, 30),
                TextAlign = ContentAlignment.MiddleCenter,
                UseVisualStyleBackColor = true
            };
        }

        private void FillClasses()
        {
            // Items are added in the order AvailableClasses returns them.
            var classes = Services.PivotReports.AvailableClasses(_main.dsStudents);
            _clbClasses.Items.Clear();
            foreach (string c in classes)
                _clbClasses.Items.Add(c);

            // по умолчанию отмечаются 10-е и 11-е классы, если их нет — все
            bool anyChecked = false;
            for (int i = 0; i < _clbClasses.Items.Count; i++)
            {
                string name = _clbClasses.Items[i].ToString();
                // Uses an ordinal prefix test with a hyphen: "10-А" and "11-Б" are pre-checked,
                // but "10А" or "1-А" are not.
                if (name.StartsWith("10-", StringComparison.Ordinal) || name.StartsWith("11-", StringComparison.Ordinal))
                {
                    _clbClasses.SetItemChecked(i, true);
                    anyChecked = true;
                }
            }
            // Setting the box goes through its CheckedChanged handler, which checks every item. An
            // empty list leaves the box unchecked.
            if (!anyChecked && _clbClasses.Items.Count > 0)
                _chkAll.Checked = true;
            // Needed here because the deferred ItemCheck updates are skipped before the handle
            // exists.
            UpdateSelectedCount();
        }

        private List<string> SelectedClasses()
        {
            // Checked item texts, in list order.
            return _clbClasses.CheckedItems.Cast<object>().Select(o => o.ToString()).ToList();
        }

        private void Run(bool vedomost, bool average)
        {
            var classes = SelectedClasses();
            if (classes.Count == 0)
            {
                MessageBox.Show("Не выбран ни один класс.", "Сводные отчёты", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            string folder;
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Куда сохранить отчёты";
                dlg.SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                // Cancelling the folder dialog returns before anything is built or written.
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;
                folder = dlg.SelectedPath;
            }

            UseWaitCursor = true;
            // Lets the wait cursor paint before the report building blocks the UI thread.
            Application.DoEvents();
            var saved = new List<string>();
            try
            {
                string date = DateTime.Now.ToString("dd.MM.yyyy");
                // For file names: more than four classes collapse to a count, e.g. 6 gives
                // "6классов". Up to four are joined, e.g. "10-А", "11 Б" gives "10-А_11Б".
                string suffix = classes.Count > 4
                    ? classes.Count.ToString() + "классов"
                    : string.Join("_", classes).Replace(" ", "");
                // Replaces any character that is not allowed in a Windows file name with "_", so
                // the class names cannot break Path.Combine or the save.
                foreach (char ch in Path.GetInvalidFileNameChars())
                    suffix = suffix.Replace(ch, '_');

                if (vedomost)
                {
                    // One sheet, plus note lines that the writer adds to explain the cell format
                    // "АП1/АП2/АП3 | Год" and the special marks.
                    var table = Services.PivotReports.BuildVedomostPivot(_main.dsStudents, _main.dsGroup, _main.dsAttestation, classes);
                    string path = Path.Combine(folder, "Ведомость_" + suffix + "_" + date + ".xlsx");
                    Services.XlsxWriter.Save(path,
                        new[] { Tuple.Create("Ведомость", table) },
                        new[]
                        {
                            "Формат ячейки: АП1/АП2/АП3 | Год",
                            "Пример: 4/5/5 | 5 — первый период 4, второй 5, третий 5, годовая 5",
                            "«-» — отметка за период не выставлена",
                            "«б/о» — без оценки, «н/а» — не аттестован, «АЗ» — академическая задолженность",
                            "",
                            "Источник: архив журнала «Моя школа», загруженный в программу."
                        });
                    saved.Add(path);
                }

                if (average)
                {
                    // Both average tables use the same inputs and differ only in the boolean flag:
                    // false feeds the year sheet, true feeds the per-period sheet.
                    var yearTable = Services.PivotReports.BuildAveragePivot(_main.dsStudents, _main.dsGroup, _main.dsAttestation,
                        _main.dsMarks, classes, false, _main.dsControl);
                    var periodTable = Services.PivotReports.BuildAveragePivot(_main.dsStudents, _main.dsGroup, _main.dsAttestation,
                        _main.dsMarks, classes, true, _main.dsControl);
                    // Selects which explanatory notes AverageNotes returns for the saved workbook.
                    bool hasWeights = Services.PivotReports.HasWeights(_main.dsMarks, _main.dsControl);
                    string path = Path.Combine(folder, "Средний_балл_" + suffix + "_" + date + ".xlsx");
                    Services.XlsxWriter.Save(path,
                        new[] { Tuple.Create("Средний за год", yearTable), Tuple.Create("По периодам", periodTable) },
                        Services.PivotReports.AverageNotes(hasWeights));
                    saved.Add(path);
                }
            }
            catch (Exception ex)
            {
                // Any failure stops the remaining report and returns. A ведомость file already
                // written stays on disk, but the summary dialog is skipped and _btnClose stays
                // hidden.
                MessageBox.Show("Ошибка построения отчёта:\n" + ex.Message, "Сводные отчёты", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            finally
            {
                // Runs on the error return as well, so the cursor is always restored.
                UseWaitCursor = false;
            }

            // Lists only file names, one per line, followed by the folder. Choosing Yes opens the
            // folder in Explorer.
            if (MessageBox.Show("Сохранено:\n" + string.Join("\n", saved.Select(Path.GetFileName)) +
                                "\n\nПапка: " + folder + "\n\nОткрыть папку?",
                    "Сводные отчёты", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.Yes)
            {
                System.Diagnostics.Process.Start("explorer.exe", folder);
            }
            _btnClose.Visible = true;
        }
    }
}
