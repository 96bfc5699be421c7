/*
 * Reads command-line switches into static properties, then takes one of three paths: a headless
 * pivot export, a headless OVZ export, or the interactive Windows Forms application. The pivot
 * branch is checked first, so when both export switches come with a journal file, only the pivot
 * export runs. Each headless path writes its own log file and exits with code 1 on failure; on
 * success Main just returns. The interactive path sets TLS, repairs or migrates the user settings,
 * and then runs FormSkin. ReportScriptEnv.EnsureLoaded runs before all of them.
 */
using System;
using System.Drawing.Printing;
using System.Net;
using System.Windows.Forms;
using JournalWork.Services;

namespace JournalWork
{
    static class Program
    {
        /// <summary>
        /// These properties can only be set inside this class, and they stay null or zero when
        /// their switch is absent.
        /// </summary>
        public static string HeadlessExportPath { get; private set; }
        public static string JournalFilePath { get; private set; }
        public static string ZavuchReportPath { get; private set; }
        /// <summary>
        /// This stays 0 when the value is missing or not an integer, because TryParse writes 0 on
        /// failure.
        /// </summary>
        public static int ZavuchReportParallel { get; private set; }
        public static string ZavuchReportBuilding { get; private set; }
        /// <summary>
        /// Besides --skip-auth, this is forced on by --zavuch-all, --year-issues, --ovz-export,
        /// --pivot-export and a non-empty --zavuch-report.
        /// </summary>
        public static bool SkipAuth { get; private set; }
        public static string ZavuchAllDir { get; private set; }
        /// <summary>
        /// This is stored lowercased, so "Year" and "year" give the same value.
        /// </summary>
        public static string ZavuchPeriod { get; private set; }
        public static string YearIssuesPath { get; private set; }
        public static int YearIssuesParallel { get; private set; }
        public static string OvzExportPath { get; private set; }
        public static string SpravkaPeriodPath { get; private set; }
        public static string LowMarksPath { get; private set; }
        public static string PivotExportDir { get; private set; }
        /// <summary>
        /// This is passed unchanged to PivotReports.RunHeadless and may be null.
        /// </summary>
        public static string PivotClasses { get; private set; }

        [STAThread]
        static void Main()
        {
            ReportScriptEnv.EnsureLoaded();
            var args = Environment.GetCommandLineArgs();
            // The loop starts at 1 because index 0 is the program path. A value token is not
            // skipped, so it is also compared with the switch names on the next pass. A repeated
            // switch overwrites its earlier value.
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "--export-errors" && i + 1 < args.Length)
                    HeadlessExportPath = args[i + 1];
                else if (args[i] == "--spravka-period" && i + 1 < args.Length)
                    SpravkaPeriodPath = args[i + 1];
                else if (args[i] == "--low-marks" && i + 1 < args.Length)
                    LowMarksPath = args[i + 1];
                else if (args[i] == "--journal-file" && i + 1 < args.Length)
                    JournalFilePath = args[i + 1];
                else if (args[i] == "--zavuch-report" && i + 1 < args.Length)
                    ZavuchReportPath = args[i + 1];
                else if (args[i] == "--zavuch-parallel" && i + 1 < args.Length)
                { int.TryParse(args[i + 1], out int zp); ZavuchReportParallel = zp; }
                else if (args[i] == "--zavuch-building" && i + 1 < args.Length)
                    ZavuchReportBuilding = args[i + 1];
                else if (args[i] == "--skip-auth")
                    SkipAuth = true;
                else if (args[i] == "--zavuch-all" && i + 1 < args.Length)
                { ZavuchAllDir = args[i + 1]; SkipAuth = true; }
                else if (args[i] == "--zavuch-period" && i + 1 < args.Length)
                    ZavuchPeriod = args[i + 1].ToLower();
                else if (args[i] == "--year-issues" && i + 1 < args.Length)
                { YearIssuesPath = args[i + 1]; SkipAuth = true; }
                else if (args[i] == "--year-parallel" && i + 1 < args.Length)
                { int.TryParse(args[i + 1], out int yp); YearIssuesParallel = yp; }
                else if (args[i] == "--ovz-export" && i + 1 < args.Length)
                { OvzExportPath = args[i + 1]; SkipAuth = true; }
                else if (args[i] == "--pivot-export" && i + 1 < args.Length)
                { PivotExportDir = args[i + 1]; SkipAuth = true; }
                else if (args[i] == "--pivot-classes" && i + 1 < args.Length)
                    PivotClasses = args[i + 1];
            }

            // This check runs after the loop, so --zavuch-report bypasses authentication wherever
            // it appears on the command line.
            if (!string.IsNullOrEmpty(ZavuchReportPath)) SkipAuth = true;

            // Both values are required; --pivot-export without --journal-file falls through to the
            // later branches.
            if (!string.IsNullOrEmpty(PivotExportDir) && !string.IsNullOrEmpty(JournalFilePath))
            {
                // The directory is created first so that this log, written inside it, can be
                // opened.
                string plog = System.IO.Path.Combine(PivotExportDir, "pivot-export.log");
                try
                {
                    if (!System.IO.Directory.Exists(PivotExportDir)) System.IO.Directory.CreateDirectory(PivotExportDir);
                    // WriteAllText replaces the log from any earlier run, and the empty catch
                    // keeps a logging failure from stopping the export.
                    System.IO.File.WriteAllText(plog, "PivotExport start zip=" + JournalFilePath + " classes=" + PivotClasses + "\n");
                }
                catch { }
                try
                {
                    // The returned file names are written to the log one per line after the
                    // success marker.
                    var files = JournalWork.Services.PivotReports.RunHeadless(JournalFilePath, PivotExportDir, PivotClasses);
                    try { System.IO.File.AppendAllText(plog, "PIVOT_EXPORT_OK\n" + string.Join("\n", files) + "\n"); } catch { }
                }
                catch (Exception peEx)
                {
                    try { System.IO.File.AppendAllText(plog, "PIVOT_EXPORT_ERROR: " + peEx.Message + "\n" + peEx.StackTrace + "\n"); } catch { }
                    // A failure exits with code 1, while success falls off the end of Main with
                    // code 0.
                    Environment.Exit(1);
                }
            }
            else if (!string.IsNullOrEmpty(OvzExportPath) && !string.IsNullOrEmpty(JournalFilePath))
            {
                // The log sits next to the output file, so "out.xlsx" logs to "out.xlsx.log".
                string logPath = OvzExportPath + ".log";
                try
                {
                    System.IO.File.WriteAllText(logPath, "OvzExport start zip=" + JournalFilePath + "\n");
                }
                catch { }
                try
                {
                    int rows = JournalWork.Services.OvzExportBuilder.RunHeadless(JournalFilePath, OvzExportPath);
                    try { System.IO.File.AppendAllText(logPath, $"OVZ_EXPORT_OK rows={rows}\n"); } catch { }
                }
                catch (Exception oex)
                {
                    try { System.IO.File.AppendAllText(logPath, "OVZ_EXPORT_ERROR: " + oex.Message + "\n" + oex.StackTrace + "\n"); } catch { }
                    Environment.Exit(1);
                }
            }
            else
            {
            // Явно включаем TLS 1.2 (без этого на старых .NET Framework часто ошибка соединения)
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                                                 | SecurityProtocolType.Tls11
                                                 | SecurityProtocolType.Tls12;

            // При старте проверяем рабочие настройки на ошибку парсинга и сбрасываем при необходимости
            try
            {
                // Reading any setting forces the user configuration to load, and a corrupted file
                // throws ConfigurationErrorsException here.
                var s = Properties.Settings.Default;
                var _ = s.userName; // Может выбросить исключение из-за битого xml
            }
            catch (System.Configuration.ConfigurationErrorsException ex)
            {
                // The broken file is deleted and Reload is called, so the settings fall back to
                // their default values.
                string filename = ex.Filename;
                if (!string.IsNullOrEmpty(filename) && System.IO.File.Exists(filename))
                {
                    System.IO.File.Delete(filename);
                }
                Properties.Settings.Default.Reload();
            }

            // После сброса (или обычной загрузки) пытаемся подтянуть из предыдущей версии пользователя
            try
            {
                var s = Properties.Settings.Default;
                // Upgrade, which pulls values from the previous version's settings, is only tried
                // when both credentials are empty. The result is saved only if it restored
                // something.
                if (string.IsNullOrEmpty(s.userName) && string.IsNullOrEmpty(s.userPass))
                {
                    s.Upgrade();
                    if (!string.IsNullOrEmpty(s.userName) || !string.IsNullOrEmpty(s.userPass))
                    {
                        s.Save();
                    }
                }
            }
            catch (System.Configuration.ConfigurationErrorsException)
            {
            }

            // These calls must come before any window is created, and Run blocks until FormSkin
            // closes.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FormSkin());
            }
        }
    }
}
