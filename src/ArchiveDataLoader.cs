/*
 * Reads every .json entry of a zip archive into memory as text, closes the archive, then
 * deserializes the known file names into the public lists. Four files (controls, students,
 * lessons, marks) are parsed on parallel tasks, and the results are assigned only after all of
 * those tasks finish. The remaining files are parsed one after another on the calling thread.
 * Lessons, students and attestation periods are then normalized in place. A list whose file is
 * absent from the archive keeps whatever value it had before Load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace JournalWork
{
    /// <summary>
    /// Загружает данные из архива .zip — для режима "локальный архив".
    /// После Load всё в памяти, архив закрыт.
    /// </summary>
    public class ArchiveDataLoader
    {
        public List<Lesson> Lessons { get; private set; } = new List<Lesson>();
        public List<Group> Groups { get; private set; } = new List<Group>();
        /// <summary>
        /// Пустые группы: одна запись на группу без ведомостей.
        /// </summary>
        public List<Group> EmptyGroups { get; private set; } = new List<Group>();
        public List<Students> Students { get; private set; } = new List<Students>();
        public List<Mark> Marks { get; private set; } = new List<Mark>();
        public List<Attendance> Attendances { get; private set; } = new List<Attendance>();
        public List<Homework> Homework { get; private set; } = new List<Homework>();
        public List<HomeworkAbsence> HomeworkAbsences { get; private set; } = new List<HomeworkAbsence>();
        public List<ControlForm> Controls { get; private set; } = new List<ControlForm>();
        public List<AttestationPeriod> Attestations { get; private set; } = new List<AttestationPeriod>();
        public List<UnitClass> Classes { get; private set; } = new List<UnitClass>();
        public List<CurriculaPlan> Curricula { get; private set; } = new List<CurriculaPlan>();

        /// <summary>
        /// A single static options instance is shared by every Deserialize call, including the
        /// concurrent ones. Property names match case-insensitively, numbers may arrive as JSON
        /// strings, and the five converters listed here are applied.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOpts = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            Converters =
            {
                new FlexibleStringConverter(),
                new NullToDefaultIntConverter(),
                new NullToDefaultLongConverter(),
                new NullToDefaultBoolConverter(),
                new ObjectToNativeConverter()
            }
        };

        public void Load(string zipPath)
        {
            // Читаем все .json в память сразу и закрываем архив, не держа его открытым,
            // пока парсятся тяжёлые файлы.
            var jsonFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                // The filter tests FullName, but the key is the bare entry Name lowercased, so
                // folders are ignored. For example, "a/Marks.json" and "b/marks.json" both map to
                // "marks.json", and the one later in Entries wins.
                foreach (var entry in zip.Entries)
                    if (entry.FullName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                        jsonFiles[entry.Name.ToLower()] = ReadEntry(entry);
            }

            // Самые тяжёлые файлы разбираем параллельно.
            List<ControlForm> parsedControls = null;
            List<Students> parsedStudents = null;
            List<Lesson> parsedLessons = null;
            List<Mark> parsedMarks = null;
            var tasks = new List<Task>();
            // Each task writes only its own captured local, and the locals are read only after
            // WaitAll. This keeps the public properties from being touched from worker threads.
            if (jsonFiles.TryGetValue("controls.json", out var controlsJson))
                tasks.Add(Task.Run(() => parsedControls =
                    JsonSerializer.Deserialize<List<ControlForm>>(controlsJson, _jsonOpts)));
            if (jsonFiles.TryGetValue("students.json", out var studentsJson))
                tasks.Add(Task.Run(() => parsedStudents =
                    JsonSerializer.Deserialize<List<Students>>(studentsJson, _jsonOpts)));
            if (jsonFiles.TryGetValue("lessons.json", out var lessonsJson))
                tasks.Add(Task.Run(() => parsedLessons =
                    JsonSerializer.Deserialize<List<Lesson>>(lessonsJson, _jsonOpts)));
            if (jsonFiles.TryGetValue("marks.json", out var marksJson))
                tasks.Add(Task.Run(() => parsedMarks =
                    JsonSerializer.Deserialize<List<Mark>>(marksJson, _jsonOpts)));
            // If any parse throws, WaitAll throws an AggregateException once all tasks end. Load
            // then stops before any of these four lists is assigned.
            Task.WaitAll(tasks.ToArray());
            // A JSON literal null deserializes to null, so the null checks keep the previous list
            // in that case.
            if (parsedControls != null)
                Controls = parsedControls;
            if (parsedMarks != null)
                Marks = parsedMarks;
            if (parsedLessons != null)
            {
                Lessons = parsedLessons;
                foreach (var l in Lessons)
                {
                    // The teacher name is shortened to initials by ShortFio.
                    l.TeacherName = ShortFio(l.TeacherName);
                    // Drops the time-of-day, leaving midnight of the same date.
                    l.IsoDateTime = l.IsoDateTime.Date;
                }
            }
            if (parsedStudents != null)
            {
                Students = parsedStudents;
                foreach (var s in Students)
                    if (string.IsNullOrEmpty(s.FullName)) s.FullName = s.Name;
            }

            if (jsonFiles.TryGetValue("groups.json", out var groupsJson))
                Groups = JsonSerializer.Deserialize<List<Group>>(groupsJson, _jsonOpts);
            // Only EmptyGroups is replaced with an empty list when its file contains JSON null.
            if (jsonFiles.TryGetValue("empty_groups.json", out var emptyGroupsJson))
                EmptyGroups = JsonSerializer.Deserialize<List<Group>>(emptyGroupsJson, _jsonOpts) ?? new List<Group>();
            if (jsonFiles.TryGetValue("attendances.json", out var attendancesJson))
                Attendances = JsonSerializer.Deserialize<List<Attendance>>(attendancesJson, _jsonOpts);
            if (jsonFiles.TryGetValue("homework.json", out var homeworkJson))
                Homework = JsonSerializer.Deserialize<List<Homework>>(homeworkJson, _jsonOpts);
            if (jsonFiles.TryGetValue("homework_absences.json", out var absencesJson))
                HomeworkAbsences = JsonSerializer.Deserialize<List<HomeworkAbsence>>(absencesJson, _jsonOpts);
            if (jsonFiles.TryGetValue("classes.json", out var classesJson))
                Classes = JsonSerializer.Deserialize<List<UnitClass>>(classesJson, _jsonOpts);
            if (jsonFiles.TryGetValue("curricula.json", out var curriculaJson))
                Curricula = JsonSerializer.Deserialize<List<CurriculaPlan>>(curriculaJson, _jsonOpts);
            if (jsonFiles.TryGetValue("periods.json", out var periodsJson))
            {
                Attestations = JsonSerializer.Deserialize<List<AttestationPeriod>>(periodsJson, _jsonOpts);
                // Приводим имена периодов к виду "АП<номер>"; запись без списка периодов получает пустой.
                foreach (var ap in Attestations)
                {
                    // A missing period list becomes an empty list, so the inner loop and later
                    // readers never see null.
                    ap.Periods = ap.Periods ?? new List<Period>();
                    foreach (var p in ap.Periods)
                        p.Name = "АП" + ParseInt(System.Text.RegularExpressions.Regex.Replace(p.Name ?? "", "[^0-9]", ""));
                }
            }
        }

        // "Фамилия Имя Отчество" → "Фамилия И. О."
        private static string ShortFio(string fio)
        {
            // Null, empty or whitespace input is returned unchanged.
            if (string.IsNullOrWhiteSpace(fio)) return fio;
            var parts = fio.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // A single word is returned as given, untrimmed.
            if (parts.Length < 2) return fio;
            string result = parts[0];
            // Every word after the first collapses to its first character plus a dot. For example,
            // "Surname Name Patronymic" becomes "Surname N. P.", and a fourth word would add a
            // fourth initial.
            for (int i = 1; i < parts.Length; i++)
                result += " " + parts[i][0] + ".";
            return result;
        }

        private static int ParseInt(string s)
        {
            // Empty, non-numeric or out-of-int-range input yields 0.
            return int.TryParse(s, out int v) ? v : 0;
        }

        private static string ReadEntry(ZipArchiveEntry entry)
        {
            // StreamReader with no encoding argument reads UTF-8 by default and honours a
            // byte-order mark.
            using (var s = entry.Open())
            using (var sr = new StreamReader(s))
                return sr.ReadToEnd();
        }
    }
}
