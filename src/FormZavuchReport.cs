/*
 * A parameter dialog turns the main form's journal data into one or more .docx reports for a class
 * parallel and a building. BuildUi fills the parallel, building and period lists from the main
 * form's lists and shows how much data is loaded. Generate then either asks for one file path and
 * calls GenerateOne, or asks for a folder and runs GenerateBatch over every parallel × building
 * pair. GenerateOne reads the period, reviewer and date straight from the controls, builds the
 * report with ZavuchReportBuilder and writes it with ZavuchDocxWriter. SelectPeriod, SaveOne and
 * SaveAll drive the same path without dialogs, so SelectPeriod must run before them when a period
 * other than the default is wanted.
 */
using JournalWork.Services.ZavuchReport;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace JournalWork
{
    public class FormZavuchReport : Form
    {
        /// <summary>
        /// Main form whose ds lists fill the combo boxes when the dialog is built and feed the
        /// report builder on every generation; it is dereferenced without a null check.
        /// </summary>
        private readonly FormSkin _main;

        private ComboBox _cmbParallel;
        private ComboBox _cmbBuilding;
        private ComboBox _cmbPeriod;
        private TextBox _txtReviewer;
        private DateTimePicker _dtReportDate;
        private Label _lblStatus;
        private Label _lblProgress;
        private ProgressBar _pbProgress;
        private Button _btnGenerate;
        private Button _btnCancel;

        /// <summary>
        /// All controls are built here, so SaveOne, SaveAll and SelectPeriod can be called right
        /// after construction without showing the form.
        /// </summary>
        public FormZavuchReport(FormSkin main)
        {
            _main = main;
            BuildUi();
        }

        private void BuildUi()
        {
            Text = "Справка для завуча — параметры";
            Width = 540;
            Height = 380;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            Font = new Font("Segoe UI", 10F);

            // --- Parallel
            var lblP = new Label { Text = "Параллель:", Left = 20, Top = 20, Width = 130 };
            _cmbParallel = new ComboBox { Left = 160, Top = 18, Width = 320, DropDownStyle = ComboBoxStyle.DropDownList };
            _cmbParallel.Items.Add("Все параллели (отдельный файл на каждую)");
            // Uses the same filter as AllParallels, so the combo items and the batch list match;
            // groups at levels 1, 5, 5 and 7 give the items "all", "5 класс" and "7 класс".
            // BtnGenerate_Click parses the number back from the text before the first space.
            foreach (int level in (_main.dsGroup ?? new List<Group>())
                                .Where(g => g.ClassLevelId > 1 && !string.IsNullOrEmpty(g.ClassUnitName))
                                .Select(g => g.ClassLevelId).Distinct().OrderBy(p => p).ToList())
                _cmbParallel.Items.Add($"{level} класс");
            // Preselects the lowest real parallel when one exists; otherwise only "all" is left,
            // and choosing it leads to the "no parallel found" warning.
            _cmbParallel.SelectedIndex = _cmbParallel.Items.Count > 1 ? 1 : 0;

            // --- Building
            var lblB = new Label { Text = "Корпус:", Left = 20, Top = 60, Width = 130 };
            _cmbBuilding = new ComboBox { Left = 160, Top = 58, Width = 320, DropDownStyle = ComboBoxStyle.DropDownList };
            _cmbBuilding.Items.Add("Все корпуса");
            // Берём корпуса из двух источников: справочника корпусов (dsBuilding)
            // и поля Building у учителей (Tutor.Building). Это нужно, потому
            // что dsBuilding может быть пуст или содержать «внутреннее»
            // имя корпуса, тогда как у учителя хранится реальное
            // человеко-читаемое имя (например, «Новый корпус»).
            var dsbuKnown = ((_main.dsBuilding ?? new List<Building>()).Select(b => b.Name?.Trim()).Where(s => !string.IsNullOrEmpty(s)).Distinct().OrderBy(b => b).ToList());
            // Tutor building names are shown in the combo, but AllBuildings leaves them out, so
            // they are used only when picked one at a time.
            var tutorBuKnown = (_main.dsTutor ?? new List<Tutor>())
                .Where(t => !string.IsNullOrEmpty(t.Building))
                .Select(t => t.Building.Trim())
                .Distinct().ToList();
            // Both lists hold trimmed names, so Union lists a building with stray spaces once.
            foreach (var buildingName in dsbuKnown.Union(tutorBuKnown).Distinct().OrderBy(b => b).ToList())
                _cmbBuilding.Items.Add(buildingName);
            // Index 0 is "all buildings", which BtnGenerate_Click detects by index rather than by
            // text.
            _cmbBuilding.SelectedIndex = 0;

            // --- Period (периоды АП — выбираем из справочника)
            var lblPer = new Label { Text = "Период:", Left = 20, Top = 100, Width = 130 };
            _cmbPeriod = new ComboBox { Left = 160, Top = 98, Width = 320, DropDownStyle = ComboBoxStyle.DropDownList };
            _cmbPeriod.Items.Add("Весь учебный год");
            // Only period names that start with "АП" are offered, taken from every attestation set
            // with duplicates removed; index 0 means no date limit in GenerateOne.
            foreach (var periodName in (_main.dsAttestation ?? new List<AttestationPeriod>())
                                .SelectMany(a => a.Periods)
                                .Select(p => p.Name)
                                .Where(n => !string.IsNullOrEmpty(n) && n.StartsWith("АП"))
                                .Distinct()
                                .OrderBy(n => n)
                                .ToList())
                _cmbPeriod.Items.Add(periodName);
            // По умолчанию — последний АП
            int defaultPeriod = _cmbPeriod.Items.Count > 1 ? _cmbPeriod.Items.Count - 1 : 0;
            // The default is the last name in sorted string order, or index 0 when no such period
            // exists.
            _cmbPeriod.SelectedIndex = defaultPeriod;

            // --- Reviewer
            var lblR = new Label { Text = "Проверяющий:", Left = 20, Top = 140, Width = 130 };
            // The text is trimmed and copied into each report at generation time, so later edits
            // apply to every file that follows.
            _txtReviewer = new TextBox { Left = 160, Top = 138, Width = 320, Text = "Сидорова Е.Н." };

            // --- Date
            var lblD = new Label { Text = "Дата проверки:", Left = 20, Top = 180, Width = 130 };
            // The chosen date becomes the report date and is also part of every suggested file
            // name.
            _dtReportDate = new DateTimePicker
            {
                Left = 160,
                Top = 178,
                Width = 320,
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "dd.MM.yyyy",
                Value = DateTime.Today
            };

            // --- Status: явно показываем сколько данных загружено
            _lblStatus = new Label
            {
                Left = 20,
                Top = 220,
                Width = 480,
                Height = 60,
                ForeColor = Color.DarkRed,
                Text = ""
            };
            // These counts are taken once, when the dialog is built, so data loaded into the main
            // form afterwards does not change the status or the button state.
            int evCount = _main.dsEvent?.Count ?? 0;
            int semCount = _main.dsSemestr?.Count ?? 0;
            int grCount = _main.dsGroup?.Count ?? 0;
            int tutCount = _main.dsTutor?.Count ?? 0;
            int hwCount = _main.dsHomework?.Count ?? 0;
            // No events, semester errors and groups means nothing is loaded. Groups but no events
            // or semester errors gives the second warning, and any event or semester error gives
            // the green summary. The homework count is shown but never affects which case applies.
            if (evCount == 0 && semCount == 0 && grCount == 0)
            {
                _lblStatus.Text = "⚠ Журнал не загружен. Сначала откройте архив через «Файл → Открыть», дождитесь окончания анализа и потом запустите справку.";
            }
            else if (evCount == 0 && semCount == 0)
            {
                _lblStatus.Text = $"⚠ Данные загружены, но события анализа пусты. " +
                    $"Группы: {grCount}, учителя: {tutCount}. " +
                    "Возможно анализ ещё не выполнен или отключены все проверки.";
            }
            else
            {
                _lblStatus.ForeColor = Color.DarkGreen;
                _lblStatus.Text = $"Загружено: {evCount} событий, {semCount} семестровых ошибок, " +
                                  $"{grCount} групп, {tutCount} учителей, ДЗ-статистика: {hwCount}";
            }

            _lblProgress = new Label
            {
                Left = 20,
                Top = 288,
                Width = 480,
                Height = 20,
                Text = "",
                ForeColor = Color.DimGray
            };

            _pbProgress = new ProgressBar
            {
                Left = 20,
                Top = 308,
                Width = 480,
                Height = 16,
                Style = ProgressBarStyle.Continuous,
                Visible = false
            };

            // --- Buttons
            _btnGenerate = new Button
            {
                Text = "Сгенерировать и сохранить...",
                Left = 160,
                Top = 335,
                Width = 220,
                Height = 36,
                Enabled = (evCount > 0 || semCount > 0 || grCount > 0)
            };
            // The button was created disabled in exactly the first status case; in the form only
            // GenerateBatch's finally block changes Enabled after that.
            _btnGenerate.Click += BtnGenerate_Click;

            _btnCancel = new Button
            {
                Text = "Отмена",
                Left = 385,
                Top = 335,
                Width = 95,
                Height = 36
            };
            _btnCancel.Click += (s, e) => Close();

            // With the starting height of 380, the buttons at top 335 would fall partly outside
            // the client area once the title bar and borders are counted, so the final height is
            // set after layout.
            Height = 455;

            // The labels exist only in this collection; nothing else keeps a reference to them.
            Controls.AddRange(new Control[]
            {
                lblP, _cmbParallel,
                lblB, _cmbBuilding,
                lblPer, _cmbPeriod,
                lblR, _txtReviewer,
                lblD, _dtReportDate,
                _lblStatus, _lblProgress, _pbProgress,
                _btnGenerate, _btnCancel
            });
        }

        /// <summary>
        /// Works out the list of parallels and the list of buildings, then takes the single-file
        /// path when their product is one, and the folder batch path otherwise.
        /// </summary>
        private void BtnGenerate_Click(object sender, EventArgs e)
        {
            if (_cmbParallel.SelectedIndex < 0)
            {
                MessageBox.Show("Выберите параллель.", "Справка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            bool allParallels = (_cmbParallel.SelectedIndex == 0);
            bool allBuildings = (_cmbBuilding.SelectedIndex == 0);
            // A named building is passed on as the exact combo text, which may come from the tutor
            // list; the empty string is used only in the "all" case.
            string building = allBuildings ? "" : (string)_cmbBuilding.SelectedItem;

            // Список параллелей к обработке
            List<int> parallelList;
            if (allParallels)
            {
                parallelList = AllParallels();
                if (parallelList.Count == 0)
                {
                    MessageBox.Show("В архиве не найдено ни одной параллели.",
                        "Справка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            else
            {
                // Relies on the "{level} класс" item format from BuildUi: "7 класс" splits at the
                // space into "7", which parses to 7.
                int p = int.Parse(((string)_cmbParallel.SelectedItem).Split(' ')[0]);
                parallelList = new List<int> { p };
            }

            // Список корпусов к обработке берётся из справочника dsBuilding.
            // Если в нём нет ни одного корпуса, то корпус ровно один —
            // пустая строка (школа целиком).
            List<string> buildingList;
            if (allBuildings)
            {
                // This may be a single empty string meaning the whole school, so "all buildings"
                // can still produce just one file.
                buildingList = AllBuildings();
            }
            else
            {
                buildingList = new List<string> { building };
            }

            // Three parallels and two buildings give 6 files and the folder path; one parallel
            // with no buildings in dsBuilding gives 1 × 1 = 1 and the Save As path.
            int totalFiles = parallelList.Count * buildingList.Count;

            // Один файл — спрашиваем один путь (удобный UX).
            // Несколько — спрашиваем папку и генерируем все сразу.
            if (totalFiles == 1)
            {
                int parallel = parallelList[0];
                string corp = buildingList[0];
                string suggested = BuildSuggestedFileName(parallel, corp);
                using (var sfd = new SaveFileDialog())
                {
                    sfd.Filter = "Word documents (*.docx)|*.docx";
                    sfd.FileName = suggested;
                    sfd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                    // Cancelling the file dialog leaves the form open with nothing written.
                    if (sfd.ShowDialog(this) != DialogResult.OK) return;
                    try
                    {
                        // With openAfter set, GenerateOne shows the result message itself and
                        // closes this form.
                        GenerateOne(parallel, corp, sfd.FileName, openAfter: true);
                    }
                    catch (Exception ex)
                    {
                        // GenerateOne clears the wait cursor only on success, so it is reset here;
                        // the form stays open and the user can retry.
                        UseWaitCursor = false;
                        MessageBox.Show("Ошибка при формировании справки:\n" + ex.Message, "Справка для завуча",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                return;
            }

            // Несколько файлов — FolderBrowserDialog
            using (var fbd = new FolderBrowserDialog())
            {
                // The description shows the total file count and how it splits into parallels and
                // buildings.
                fbd.Description = $"Папка для сохранения справок ({totalFiles} файлов: {parallelList.Count} параллелей × {buildingList.Count} корпус(а/ов))";
                fbd.SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                if (fbd.ShowDialog(this) != DialogResult.OK) return;

                List<string> errs = new List<string>();
                // errs collects one line per failed pair, while ok counts files written and empty
                // counts pairs skipped because they had no content.
                GenerateBatch(parallelList, buildingList, fbd.SelectedPath, errs, out int ok, out int empty);

                string msg = $"Сгенерировано: {ok} справок.\n";
                if (empty > 0) msg += $"Пропущено пустых: {empty}.\n";
                if (errs.Count > 0)
                    msg += $"Ошибок: {errs.Count}.\n  " + string.Join("\n  ", errs.Take(5)) + "\n";
                msg += $"\nПапка: " + fbd.SelectedPath + "\n\nОткрыть папку?";

                if (MessageBox.Show(msg, "Справка для завуча", MessageBoxButtons.YesNo,
                        MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    // Opens the chosen folder in Explorer only when the user answers Yes.
                    System.Diagnostics.Process.Start("explorer.exe", fbd.SelectedPath);
                }

                // The dialog closes with OK after any batch, whether or not some files failed.
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        /// <summary>Параллели выше первой, в которых есть классы.</summary>
        private List<int> AllParallels()
        {
            // Level 1 and groups without a class unit name are excluded, and the result is
            // ascending, so FirstOrDefault in SaveOne gives the lowest level.
            return (_main.dsGroup ?? new List<Group>())
                .Where(g => g.ClassLevelId > 1 && !string.IsNullOrEmpty(g.ClassUnitName))
                .Select(g => g.ClassLevelId).Distinct().OrderBy(p => p).ToList();
        }

        /// <summary>Корпуса пакетной генерации; пустая строка — школа целиком.</summary>
        private List<string> AllBuildings()
        {
            // Names are not trimmed here and tutor buildings are not added, unlike the combo list
            // built in BuildUi.
            var buildingList = (_main.dsBuilding ?? new List<Building>())
                .Select(b => b.Name)
                .Where(s => !string.IsNullOrEmpty(s))
                .Distinct().OrderBy(b => b).ToList();
            if (buildingList.Count == 0)
                buildingList.Add(""); // единственный «школьный» корпус
            return buildingList;
        }

        /// <summary>Справки по всем парам «параллель × корпус» в папку.</summary>
        private void GenerateBatch(List<int> parallelList, List<string> buildingList, string folder,
            List<string> errs, out int ok, out int empty)
        {
            // The total sets the progress bar maximum and the "[idx/total]" counter.
            int totalFiles = parallelList.Count * buildingList.Count;
            ok = 0;
            empty = 0;
            try
            {
                UseWaitCursor = true;
                _btnGenerate.Enabled = false;
                // A chained assignment disables all three controls whose values every file in the
                // batch reads.
                _cmbPeriod.Enabled = _txtReviewer.Enabled = _dtReportDate.Enabled = false;
                _pbProgress.Visible = true;
                _pbProgress.Minimum = 0;
                // With Maximum equal to the pair count, the last idx fills the bar exactly.
                _pbProgress.Maximum = totalFiles;
                _pbProgress.Value = 0;
                int idx = 0;
                // DoEvents lets the label and progress bar repaint during the synchronous
                // loop; the form stays open, but Generate and the period, reviewer and date
                // fields that every file of the batch reads stay disabled meanwhile.
                Application.DoEvents();

                foreach (int parallel in parallelList)
                {
                    foreach (string corp in buildingList)
                    {
                        idx++;
                        // An empty building name is shown as "все" (all) in the progress text.
                        _lblProgress.Text = $"[{idx}/{totalFiles}] Параллель {parallel}, корпус: {(string.IsNullOrEmpty(corp) ? "все" : corp)}";
                        _pbProgress.Value = idx;
                        Application.DoEvents();

                        string suggested = BuildSuggestedFileName(parallel, corp);
                        // Every pair gets its own name from parallel, building and date, so files
                        // in one batch do not overwrite each other unless two building names map
                        // to the same file name.
                        string outFile = Path.Combine(folder, suggested);

                        try
                        {
                            // A same-named file of an earlier run is removed first, so only a
                            // file written now counts as saved.
                            File.Delete(outFile);
                            // openAfter is false, so GenerateOne shows no message box and does not
                            // close the form during the loop.
                            GenerateOne(parallel, corp, outFile, openAfter: false);
                            // A missing file means GenerateOne found no class units and no NDO
                            // rows and skipped the write, so the pair counts as empty, not as an
                            // error.
                            if (!File.Exists(outFile)) empty++; else ok++;
                        }
                        catch (Exception ex)
                        {
                            // A failure in one pair is recorded as "N класс / building: message"
                            // and the loop moves on to the next pair.
                            errs.Add($"{parallel} класс / {corp}: {ex.Message}");
                        }
                    }
                }

                // Reached only if the loop finishes; the counts also go back to the caller through
                // the out parameters.
                _lblProgress.Text = $"Готово: {ok} файлов сохранено, {empty} пропущено.";
            }
            finally
            {
                // Runs even after an exception and turns Generate back on unconditionally; the
                // progress bar is left visible.
                UseWaitCursor = false;
                _btnGenerate.Enabled = true;
                _cmbPeriod.Enabled = _txtReviewer.Enabled = _dtReportDate.Enabled = true;
            }
        }

        /// <summary>
        /// Выбирает период по имени без учёта регистра (пустое — весь учебный год).
        /// </summary>
        internal void SelectPeriod(string name)
        {
            // An empty name picks index 0, the whole school year; any other name is matched
            // case-insensitively, so "ап2" finds "АП2", and FindIndex gives -1 when nothing
            // matches.
            int index = string.IsNullOrEmpty(name) ? 0 : _cmbPeriod.Items.Cast<string>().ToList()
                .FindIndex(p => string.Equals(p, name, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                throw new ArgumentException("В архиве нет периода " + name);
            // Only the selection is stored; GenerateOne reads it when a report is built.
            _cmbPeriod.SelectedIndex = index;
        }

        /// <summary>Одна справка без диалогов; параллель 0 — самая младшая выше первой.</summary>
        internal void SaveOne(int parallel, string building, string outFile)
        {
            if (parallel == 0)
                parallel = AllParallels().FirstOrDefault();
            // The old file is removed so that the File.Exists check below shows only what this
            // call wrote.
            File.Delete(outFile);
            // A null building is treated as the whole school.
            GenerateOne(parallel, building ?? "", outFile, openAfter: false);
            // An empty report is turned into an exception here, while the dialog path shows a
            // warning instead.
            if (!File.Exists(outFile))
                throw new InvalidOperationException($"Справка пуста: нет классов {parallel} параллели" +
                    (string.IsNullOrEmpty(building) ? "" : " в корпусе " + building));
        }

        /// <summary>Пакет справок, как «Все параллели» × «Все корпуса» диалога.</summary>
        internal int SaveAll(string folder, List<string> errs)
        {
            // The folder is created when missing, because GenerateBatch writes into it without
            // checking.
            Directory.CreateDirectory(folder);
            // The empty count is discarded; failures are appended to the caller's errs and only
            // the saved count is returned.
            GenerateBatch(AllParallels(), AllBuildings(), folder, errs, out int ok, out _);
            return ok;
        }

        /// <summary>
        /// Turns the period selection into a date range, builds the report, writes it only when it
        /// has content, and in interactive mode reports the result and closes the form. Returns the
        /// main row count plus the NDO row count.
        /// </summary>
        private int GenerateOne(int parallel, string building, string outFile, bool openAfter)
        {
            // This cursor is only cleared after a successful save; if Build or Save throws, the
            // caller resets it (the batch's finally block, the single-file catch).
            UseWaitCursor = true;
            // DoEvents lets the wait cursor appear before the synchronous build begins.
            Application.DoEvents();

            // Null bounds mean no period limit; they stay null for the whole-year entry and for a
            // name that no longer matches any period.
            DateTime? from = null, to = null;
            if (_cmbPeriod.SelectedIndex > 0)
            {
                string apName = (string)_cmbPeriod.SelectedItem;
                var allPeriods = (_main.dsAttestation ?? new List<AttestationPeriod>())
                    .SelectMany(a => a.Periods).Where(p => p.Name == apName).ToList();
                if (allPeriods.Count > 0)
                {
                    // A name found in several attestation sets gives the widest span: one running
                    // from day 10 to day 40 and another from day 12 to day 45 give day 10 to day
                    // 45.
                    from = allPeriods.Min(p => p.BeginDate);
                    to = allPeriods.Max(p => p.EndDate);
                }
            }

            // Every null ds list is replaced with an empty list, so the builder always receives
            // non-null collections.
            var report = ZavuchReportBuilder.Build(
                parallel: parallel,
                building: building,
                events: _main.dsEvent ?? new List<Event_>(),
                semestrErrors: _main.dsSemestr ?? new List<Semestr_>(),
                homeworkStat: _main.dsHomework ?? new List<Spisok>(),
                allGroups: _main.dsGroup ?? new List<Group>(),
                tutors: _main.dsTutor ?? new List<Tutor>(),
                lessons: _main.dsLesson ?? new List<Lesson>(),
                marks: _main.dsMarks ?? new List<Mark>(),
                controls: _main.dsControl ?? new List<ControlForm>(),
                periodStart: from,
                periodEnd: to);

            // Reviewer and date are set on the built report, taking the control values as they are
            // at this moment.
            report.ReviewerName = _txtReviewer.Text.Trim();
            report.ReportDate = _dtReportDate.Value;
            int rowCount = report.Rows.Count + report.NdoRows.Count;

            // A report with no class units and no NDO rows is not written. In single-file mode the
            // message below then says so and offers no file to open.
            bool saved = report.ClassUnits.Count > 0 || report.NdoRows.Count > 0;
            if (saved)
            {
                ZavuchDocxWriter.Save(report, outFile);
            }
            // Reached only when Build and Save do not throw.
            UseWaitCursor = false;

            if (openAfter)
            {
                // A report that was not written gets a warning instead of the "saved" message, and
                // the form still closes with OK below.
                if (!saved)
                    MessageBox.Show($"Справка не сохранена: в {parallel} параллели" +
                        (string.IsNullOrEmpty(building) ? "" : " в корпусе " + building) + " нет классов.",
                        "Справка для завуча", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                else if (MessageBox.Show(
                        $"Справка сохранена:\n{outFile}\n\n" +
                        $"Результат: {report.Rows.Count} строк (основной таблицы), " +
                        $"{report.NdoRows.Count} строк НДО.\n" +
                        $"Классы: {string.Join(", ", report.ClassUnits)}\n\nОткрыть файл?",
                        "Справка для завуча", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    // UseShellExecute opens the .docx in the program associated with that file
                    // type.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = outFile, UseShellExecute = true });
                }
                // Closing happens in both branches of the interactive mode, whether or not
                // anything was saved or opened.
                DialogResult = DialogResult.OK;
                Close();
            }
            return rowCount;
        }

        /// <summary>Формирует понятное имя файла справки по параметрам.</summary>
        private string BuildSuggestedFileName(int parallel, string building)
        {
            // An empty building becomes "Все_корпуса", and spaces in a name become underscores.
            string bp = string.IsNullOrEmpty(building) ? "Все_корпуса" : building.Replace(" ", "_");
            // Parallel 7 with building "Новый корпус" gives "Справка_ЭЖ_7_класс_Новый_корпус_"
            // followed by the report date as dd.MM.yyyy and ".docx".
            string name = $"Справка_ЭЖ_{parallel}_класс_{bp}_{_dtReportDate.Value:dd.MM.yyyy}.docx";
            // Splitting on invalid file-name characters and joining with "_" replaces each such
            // character with an underscore, so "A/B" becomes "A_B".
            return string.Join("_", name.Split(Path.GetInvalidFileNameChars()));
        }
    }
}
