/*
 * Main window that loads a journal archive, analyzes it and shows the results. The constructor
 * prepares the data folder and the controls, then defers startup to the Shown event, where the
 * licence is checked and an archive from the command line is opened. OpenArchive is the central
 * step: it loads into a fresh ArchiveDataLoader, replaces all the public ds lists, takes
 * AnalysisDate from the file name and runs Analyze to fill the result lists and CurrentPeriod. It
 * then refreshes the three tabs. Report code and other forms read these public lists, so their
 * contents reflect the last successful OpenArchive.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Zuby.ADGV;

namespace JournalWork
{
    /// <summary>
    /// Главное окно: открытие архива журнала, анализ и вкладки с его результатами.
    /// </summary>
    public partial class FormSkin : MaterialSkin.Controls.MaterialForm
    {
        /// <summary>
        /// Set by the constructor, so it refers to the most recently created window.
        /// </summary>
        public static FormSkin mainForm;

        /// <summary>Рабочая папка программы (с разделителем в конце).</summary>
        public string PathData;

        // ----- Данные открытого архива -----
        public ArchiveDataLoader Archive { get; private set; } = new ArchiveDataLoader();
        /// <summary>
        /// Null until an archive has loaded; ArchiveOpened relies on this.
        /// </summary>
        public string JournalFile { get; private set; }
        /// <summary>
        /// Stays today's date until an archive is opened.
        /// </summary>
        public DateTime AnalysisDate { get; private set; } = DateTime.Today;

        /// <summary>
        /// The input lists are replaced wholesale on each open rather than cleared and refilled.
        /// </summary>
        public List<Group> dsGroup = new List<Group>();
        public List<Students> dsStudents = new List<Students>();
        public List<Lesson> dsLesson = new List<Lesson>();
        public List<Mark> dsMarks = new List<Mark>();
        public List<Attendance> dsAttendance = new List<Attendance>();
        public List<ControlForm> dsControl = new List<ControlForm>();
        public List<AttestationPeriod> dsAttestation = new List<AttestationPeriod>();

        // ----- Результаты анализа -----
        public List<Tutor> dsTutor = new List<Tutor>();
        public List<Building> dsBuilding = new List<Building>();
        /// <summary>
        /// Lesson violations after DataBinder processing; their count plus dsSemestr's is the
        /// reported total.
        /// </summary>
        public List<Event_> dsEvent = new List<Event_>();
        /// <summary>
        /// Per-period violations of students, also produced by DataBinder.
        /// </summary>
        public List<Semestr_> dsSemestr = new List<Semestr_>();
        public List<Spisok> dsSpisok = new List<Spisok>();
        public List<Spisok> dsHomework = new List<Spisok>();
        public RootCollection LstSemestr = new RootCollection();
        /// <summary>Период, в который попадает дата анализа.</summary>
        public ItemRoot CurrentPeriod;

        /// <summary>Окно авторизации, прошедшее проверку лицензии (null — проверки не было).</summary>
        private FormShow _login;

        private MenuStrip menuMain;
        private ToolStripMenuItem menuFile;
        private ToolStripMenuItem menuOpen;
        private ToolStripMenuItem menuExit;
        private ToolStripMenuItem menuExportErrors;
        private ToolStripMenuItem menuReports;
        private TabPage tabFaults;
        private DataGridView faultsGrid;
        private TabControl tabMain;
        private TabPage tabMonitoring;
        private ComboBox monitorWeek;
        private AdvancedDataGridView monitoringDataGridView;
        private ContextMenuStrip monitoringMenu;
        private ToolStripComboBox monitoringGroupBy;
        private Label lStatus;
        private DataGridView monitoringCategoriesGrid;
        private ProgressBar monitoringProgress;
        private TabPage tabCurriculum;
        private DataGridView curriculumGrid;

        public FormSkin()
        {
            // Assigned before InitializeComponent so anything created during setup can already
            // reach the window.
            mainForm = this;
            // The folder path ends with a separator, e.g. ...\JournalWork\, so callers can append
            // file names directly.
            PathData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JournalWork")
                       + Path.DirectorySeparatorChar;
            // Creating the folder does nothing when it already exists.
            Directory.CreateDirectory(PathData);
            InitializeComponent();
            // In headless mode the form is never shown, so this handler does not run and
            // RunHeadlessAsync does the licence check instead.
            Shown += async (s, e) => await OnShownAsync();
        }

        private async Task OnShownAsync()
        {
            // Без --skip-auth сначала проверка лицензии; без неё окно закрывается.
            if (!await CheckLicenceAsync())
            {
                // Without a confirmed licence the window closes before any archive is opened.
                Close();
                return;
            }

            // The path given on the command line may be swapped for a newer export in the same
            // folder.
            if (!string.IsNullOrEmpty(Program.JournalFilePath))
                OpenArchiveAndReport(OfferNewer(Program.JournalFilePath));
        }

        /// <summary>Окно авторизации и проверка обновления; true — работать можно.</summary>
        private async Task<bool> CheckLicenceAsync()
        {
            // With SkipAuth, _login stays null, so OpenArchive sends no summary.
            if (Program.SkipAuth)
                return true;
            _login = new FormShow();
            _login.ShowDialog(this);
            if (!FormShow.Autorized)
                return false;
            FormShow.SecurityQuestion answer = await _login.RecheckAsync();
            // The update runs only when the server's answer reports a newer version.
            if (_login.ServerIsNewer(answer))
                await _login.UpdateAsync(_login.UPD, answer.version, answer.desc);
            return true;
        }

        /// <summary>Если рядом лежит более новая выгрузка, предлагает открыть её.</summary>
        private string OfferNewer(string path)
        {
            string newer = JournalArchive.FindNewer(path);
            // The question appears only when a newer file exists. Declining keeps the original
            // path.
            if (newer != null && MessageBox.Show(this,
                    "В папке есть более новый архив:\n" + Path.GetFileName(newer) + "\n\nОткрыть его?",
                    "Архив журнала", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                return newer;
            return path;
        }

        private void OpenArchiveAndReport(string path)
        {
            try
            {
                UseWaitCursor = true;
                // Load or analysis errors go to both the status bar and a message box.
                OpenArchive(path);
            }
            catch (Exception ex)
            {
                lStatus.Text = "Архив не открыт: " + ex.Message;
                MessageBox.Show(this, "Не удалось открыть архив:\n" + ex.Message, "Архив журнала",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                UseWaitCursor = false;
            }
        }

        /// <summary>
        /// Загружает архив в списки окна и анализирует его; дата анализа — дата выгрузки из имени
        /// файла.
        /// </summary>
        public void OpenArchive(string path)
        {
            // Loading into a new loader means a failure in Load leaves the previous archive's data
            // untouched, since every assignment comes after it.
            var loader = new ArchiveDataLoader();
            loader.Load(path);

            Archive = loader;
            JournalFile = path;
            AnalysisDate = JournalArchive.AnalysisDate(path, DateTime.Now);
            dsGroup = loader.Groups;
            dsStudents = loader.Students;
            dsLesson = loader.Lessons;
            dsMarks = loader.Marks;
            dsAttendance = loader.Attendances;
            dsControl = loader.Controls;
            dsAttestation = loader.Attestations;

            // Analyze reads the lists just assigned, so it must follow them.
            Analyze();

            Text = "JournalWork — " + Path.GetFileName(path);
            lStatus.Text = string.Format("Архив {0}: учеников {1}, групп {2}, уроков {3}, отметок {4}. Дата анализа {5:dd.MM.yyyy}, период {6}.",
                Path.GetFileName(path), dsStudents.Count, dsGroup.Count, dsLesson.Count, dsMarks.Count, AnalysisDate,
                CurrentPeriod?.ID ?? "—");
            // The tabs are filled after Analyze because they use CurrentPeriod and the result
            // lists it sets.
            FillFaults();
            FillMonitoring();
            FillCurriculum();
            // The summary is sent only when the licence was checked in this run. The task is not
            // awaited, and the flag is true when no violations were found.
            if (_login != null && FormShow.Autorized)
                _ = _login.SendJournalAsync(Path.GetFileName(path) + ": нарушений " + (dsEvent.Count + dsSemestr.Count),
                    dsEvent.Count + dsSemestr.Count == 0);
        }

        /// <summary>Анализ журнала: периоды, итоги учеников, нарушения, статистика ДЗ.</summary>
        private void Analyze()
        {
            // CurrentPeriod becomes null when no period contains the analysis date; callers treat
            // null as "all periods".
            LstSemestr = SemestrPIAS.Periods(dsAttestation);
            CurrentPeriod = SemestrPIAS.Current(LstSemestr, AnalysisDate);
            // BuildSpisok fills semestrRaw as a side output, which then goes to the binder.
            var semestrRaw = new List<Semestr_>();
            dsSpisok = SemestrPIAS.BuildSpisok(LstSemestr, dsGroup, dsStudents, dsMarks, dsLesson, dsAttestation,
                dsControl, AnalysisDate, semestrRaw);
            var eventsRaw = TypeReportClass.LessonEvents(dsLesson, dsGroup, dsMarks, dsAttendance, Archive.Homework,
                Archive.HomeworkAbsences, dsControl, AnalysisDate);
            // Group-binding findings join the lesson events before the binder processes them
            // together.
            eventsRaw.AddRange(GroupBindingCheck.Analyze(dsGroup, dsStudents, dsLesson, dsAttestation, null, AnalysisDate));

            var binder = new DataBinder
            {
                Lessons = dsLesson, Groups = dsGroup, Students = dsStudents, Marks = dsMarks,
                Attendances = dsAttendance, Homework = Archive.Homework, Controls = dsControl,
                Attestations = dsAttestation, EventsRaw = eventsRaw, SemestrRaw = semestrRaw,
                CurrentDate = AnalysisDate
            };
            // Process turns the raw lists into the final Events and SemestrErrors read below.
            binder.Process();
            dsEvent = binder.Events;
            dsSemestr = binder.SemestrErrors;
            dsHomework = TypeReportClass.HomeworkStats(dsLesson, dsGroup, Archive.Homework, AnalysisDate);
            dsTutor = TypeReportClass.Tutors(dsStudents, dsGroup, dsLesson);
            dsBuilding = TypeReportClass.Buildings(dsLesson);
        }

        private void menuOpen_Click(object sender, EventArgs e)
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = "Открыть архив журнала";
                dlg.Filter = "Архив журнала (*.zip)|*.zip";
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;
                OpenArchiveAndReport(OfferNewer(dlg.FileName));
            }
        }

        /// <summary>
        /// Подписи столбцов детализации мониторинга: значение и «всего» — по категории.
        /// </summary>
        private void monitoringFillHeader(Tuple<string, string> tuple, MonitoringCategory category)
        {
            // Only the Tutor header depends on the category: schedule_fill rows hold a class
            // there.
            var headers = new Dictionary<string, string>
            {
                ["Name"] = "Период",
                ["Tutor"] = category.Code == "schedule_fill" ? "Класс" : "Учитель",
                ["Subj"] = "Предмет",
                ["Class_"] = "Класс",
                ["ClassNum"] = "Параллель",
                ["Value"] = tuple.Item1,
                ["Total"] = tuple.Item2,
                ["Percent"] = "%",
                ["Percentage"] = "%"
            };
            foreach (DataGridViewColumn col in monitoringDataGridView.Columns)
            {
                // Columns without an entry keep their property name as header.
                if (headers.TryGetValue(col.DataPropertyName, out string text))
                    col.HeaderText = text;
                // Пустой заголовок второго столбца значит, что он не нужен (средний балл).
                if (col.DataPropertyName == "Total" && string.IsNullOrEmpty(tuple.Item2))
                    col.Visible = false;
            }
        }

        /// <summary>Таблица из списка объектов (в том числе анонимных): столбец на свойство.</summary>
        public DataTable ToDataTableDynamic(List<object> list)
        {
            // An empty or null list gives a table with no columns and no rows.
            var table = new DataTable();
            if (list == null || list.Count == 0)
                return table;
            // Columns come from the first item's runtime type, which lets anonymous objects work.
            // Nullable types are unwrapped because DataTable columns cannot hold Nullable<T>, and
            // null values are stored as DBNull.
            var props = list[0].GetType().GetProperties();
            foreach (var p in props)
                table.Columns.Add(p.Name, Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType);
            foreach (object item in list)
                table.Rows.Add(props.Select(p => p.GetValue(item) ?? DBNull.Value).ToArray());
            return table;
        }

        /// <summary>
        /// Builds all controls in code. The categories grid is sized to show every category row at
        /// once, and the detail grid is placed below it using the categories grid's bottom edge.
        /// </summary>
        private void InitializeComponent()
        {
            menuMain = new MenuStrip();
            menuFile = new ToolStripMenuItem("Файл");
            menuOpen = new ToolStripMenuItem("Открыть архив...");
            menuExit = new ToolStripMenuItem("Выход");
            menuExportErrors = new ToolStripMenuItem("Экспорт ошибок в Excel...");
            tabFaults = new TabPage("Ошибки журнала");
            faultsGrid = new DataGridView();
            tabMain = new TabControl();
            tabMonitoring = new TabPage("Мониторинг");
            monitorWeek = new ComboBox();
            monitoringDataGridView = new AdvancedDataGridView();
            monitoringMenu = new ContextMenuStrip();
            monitoringGroupBy = new ToolStripComboBox();
            lStatus = new Label();
            monitoringCategoriesGrid = new DataGridView();
            monitoringProgress = new ProgressBar();
            tabCurriculum = new TabPage("Учебный план");
            curriculumGrid = new DataGridView();
            SuspendLayout();
            //
            // menuMain
            //
            menuOpen.ShortcutKeys = Keys.Control | Keys.O;
            menuOpen.Click += menuOpen_Click;
            menuExit.Click += (s, e) => Close();
            menuExportErrors.Click += menuExportErrors_Click;
            menuFile.DropDownItems.AddRange(new ToolStripItem[] { menuOpen, menuExportErrors, new ToolStripSeparator(), menuExit });
            menuMain.Items.Add(menuFile);
            menuReports = new ToolStripMenuItem("Отчёты");
            menuReports.DropDownItems.Add("Сводные отчёты...", null, menuPivot_Click);
            menuReports.DropDownItems.Add("Справка для завуча...", null, menuZavuch_Click);
            menuReports.DropDownItems.Add("ОВЗ и надомники...", null, menuOvz_Click);
            menuReports.DropDownItems.Add("Низкая накопляемость...", null, menuLowMarks_Click);
            menuReports.DropDownItems.Add("Справка за период...", null, menuSpravka_Click);
            menuMain.Items.Add(menuReports);
            menuMain.Dock = DockStyle.Top;
            //
            // tabMonitoring (мониторинг)
            //
            monitorWeek.Name = "monitorWeek";
            monitorWeek.DropDownStyle = ComboBoxStyle.DropDownList;
            monitorWeek.Location = new Point(8, 8);
            monitorWeek.Size = new Size(320, 24);
            monitoringGroupBy.DropDownStyle = ComboBoxStyle.DropDownList;
            monitoringGroupBy.Items.AddRange(new object[] { "Класс", "Учитель", "Школа" });
            monitorWeek.SelectedIndexChanged += monitorWeek_SelectedIndexChanged;
            monitoringProgress.Location = new Point(340, 8);
            monitoringProgress.Size = new Size(200, 22);
            monitoringGroupBy.SelectedIndexChanged += monitoringGroupBy_SelectedIndexChanged;
            monitoringMenu.Items.Add(monitoringGroupBy);
            // Перегруппировка детализации — только когда у выбранного показателя есть её строки.
            monitoringMenu.Opening += (s, e) => e.Cancel = !(MonitoringCategories.Categories.FirstOrDefault(c => c.Code == (string)tabMonitoring.Tag)?.metric.detail?.Count > 0);
            monitoringCategoriesGrid.Name = "monitoringCategoriesGrid";
            monitoringCategoriesGrid.Location = new Point(8, 40);
            // Все показатели видны без прокрутки.
            monitoringCategoriesGrid.Size = new Size(960, monitoringCategoriesGrid.ColumnHeadersHeight + MonitoringCategories.Categories.Count * monitoringCategoriesGrid.RowTemplate.Height + 3);
            monitoringCategoriesGrid.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            monitoringCategoriesGrid.ReadOnly = true;
            monitoringCategoriesGrid.AllowUserToAddRows = false;
            monitoringCategoriesGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            monitoringCategoriesGrid.MultiSelect = false;
            monitoringCategoriesGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            monitoringCategoriesGrid.SelectionChanged += monitoringCategoriesGrid_SelectionChanged;
            // Под Mono ширина столбцов по содержимому считается, только когда таблица видна.
            monitoringCategoriesGrid.VisibleChanged += (s, e) => monitoringCategoriesGrid.AutoResizeColumns();
            monitoringDataGridView.Name = "monitoringDataGridView";
            monitoringDataGridView.Location = new Point(8, monitoringCategoriesGrid.Bottom + 8);
            monitoringDataGridView.Size = new Size(960, 560 - monitoringCategoriesGrid.Bottom);
            monitoringDataGridView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            monitoringDataGridView.ReadOnly = true;
            monitoringDataGridView.AllowUserToAddRows = false;
            monitoringDataGridView.ContextMenuStrip = monitoringMenu;
            // Столбцы появляются при привязке; подписи ставятся и тогда.
            monitoringDataGridView.DataBindingComplete += (s, e) =>
            {
                MonitoringCategory c = MonitoringCategories.Categories.FirstOrDefault(x => x.Code == (string)tabMonitoring.Tag);
                if (c != null)
                    monitoringFillHeader(c.GetColumnHeaders(), c);
            };
            tabMonitoring.Controls.Add(monitorWeek);
            tabMonitoring.Controls.Add(monitoringProgress);
            tabMonitoring.Controls.Add(monitoringCategoriesGrid);
            tabMonitoring.Controls.Add(monitoringDataGridView);
            //
            // tabFaults (ошибки журнала)
            //
            faultsGrid.Dock = DockStyle.Fill;
            faultsGrid.ReadOnly = true;
            faultsGrid.AllowUserToAddRows = false;
            faultsGrid.Name = "faultsGrid";
            faultsGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            tabFaults.Controls.Add(faultsGrid);
            tabMain.TabPages.Add(tabFaults);
            tabMain.TabPages.Add(tabMonitoring);
            //
            // tabCurriculum (учебный план)
            //
            curriculumGrid.Name = "curriculumGrid";
            curriculumGrid.Dock = DockStyle.Fill;
            curriculumGrid.ReadOnly = true;
            curriculumGrid.AllowUserToAddRows = false;
            curriculumGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            tabCurriculum.Controls.Add(curriculumGrid);
            tabMain.TabPages.Add(tabCurriculum);
            tabMain.Dock = DockStyle.Fill;
            //
            // lStatus
            //
            lStatus.Dock = DockStyle.Bottom;
            lStatus.Height = 22;
            lStatus.Text = "Откройте архив журнала: Файл → Открыть архив...";
            //
            // FormSkin
            //
            ClientSize = new Size(1000, 640);
            Controls.Add(tabMain);
            Controls.Add(lStatus);
            Controls.Add(menuMain);
            MainMenuStrip = menuMain;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "JournalWork";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
