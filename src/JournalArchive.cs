/*
 * Reads an export timestamp out of archive file names and uses it either to choose the date an
 * analysis refers to or to find a later archive in the same folder. ExportTime is the shared
 * parser. It returns null for any name that does not match the pattern or does not form a real
 * date, and AnalysisDate and FindNewer both rely on that null.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace JournalWork
{
    public static class JournalArchive
    {
        public static DateTime? ExportTime(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;

            // Only the file name is matched, so directory names are ignored. The match is not
            // anchored, so text before or after the stamp is allowed.
            Match m = ExportRx.Match(Path.GetFileName(path));

            if (!m.Success)
                return null;

            DateTime time;
            // Joins the six captured groups into one digit string: year, month, day, hour, minute,
            // second.
            string stamp = string.Join("", Enumerable.Range(1, 6).Select(i =>
                m.Groups[i].Value));

            // The regex accepts any digits, so impossible values such as month 13 are rejected
            // here and yield null.
            if (!DateTime.TryParseExact(stamp, "yyyyMMddHHmmss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
                return null;

            return time;
        }

        public static DateTime AnalysisDate(string path, DateTime now)
        {
            DateTime? export = ExportTime(path);

            // The export's date is used only if it falls on an earlier day than now. An export
            // stamped today or later falls back to today.
            return export != null && export.Value.Date < now.Date
                ? export.Value.Date
                : now.Date;
        }

        public static string FindNewer(string path)
        {
            try
            {
                DateTime? cur = ExportTime(path);
                string dir = Path.GetDirectoryName(path);

                if (cur == null || string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                    return null;

                // Only strictly later stamps count, and the latest one is returned. A file whose
                // name does not parse is skipped.
                return Directory.GetFiles(dir, "digit_journals_*.zip")
                    .Select(f => new { f, t = ExportTime(f) })
                    .Where(x => x.t != null && x.t.Value > cur.Value)
                    .OrderByDescending(x => x.t.Value)
                    .Select(x => x.f)
                    .FirstOrDefault();
            }
            catch
            {
                // Any exception from path or directory access gives the same null as finding
                // nothing newer.
                return null;
            }
        }

        /// <summary>
        /// Date and time are separated by '_' or 'T', and time parts by '-' or '_'. Matching
        /// ignores case.
        /// </summary>
        static readonly Regex ExportRx = new Regex(
            @"digit_journals_(\d{4})-(\d{2})-(\d{2})[_T](\d{2})[-_](\d{2})[-_](\d{2})",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
