/*
 * Builds two kinds of report tables from an archive of school journal data: a per-student grid of
 * final marks by subject and period, and grids of weighted current-mark averages. Both builders
 * first normalise attestation period names to the form АП<n>, map subject ids to names and filter
 * and sort students. They then fill a dictionary keyed by student and subject, and turn it into a
 * DataTable with ФИО, Класс and one column per subject. RunHeadless loads an archive, runs both
 * builders for the chosen classes and saves the tables as xlsx workbooks with explanatory notes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace JournalWork.Services
{
    /// <summary>Отчёты сведения: «Ведомость» (подневный, сводный) и «Средний балл».</summary>
    public static class PivotReports
    {
        /// <summary>
        /// Collects the distinct normalised period names from all schedules and sorts them
        /// ordinally, so АП10 would come before АП2. This order sets the slash-separated positions
        /// in every period cell.
        /// </summary>
        private static List<string> PeriodOrder(List<AttestationPeriod> attestation)
        {
            var set = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var a in attestation ?? new List<AttestationPeriod>())
                if (a.Periods != null)
                    foreach (var p in a.Periods)
                    {
                        var n = NormalizePeriodName(p.Name);
                        if (n != null) set.Add(n);
                    }
            return set.ToList();
        }

        /// <summary>
        /// Returns null when the name cannot be mapped. Names starting with АП keep only the digits
        /// right after the prefix. Names containing ериод keep every digit in the string, so "2
        /// период" gives АП2.
        /// </summary>
        private static string NormalizePeriodName(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            string digits;
            if (raw.StartsWith("АП", StringComparison.Ordinal))
                digits = new string(raw.Skip(2).TakeWhile(char.IsDigit).ToArray());
            else if (raw.IndexOf("ериод", StringComparison.Ordinal) >= 0)
                digits = new string(raw.Where(char.IsDigit).ToArray());
            else
                return null;
            // Empty digit strings, numbers too large for int and zero all fail this test and yield
            // null.
            return int.TryParse(digits, out var n) && n > 0 ? "АП" + n : null;
        }

        /// <summary>
        /// Maps a period id to its normalised name. The first mappable name for an id wins, and ids
        /// whose names cannot be normalised are left out.
        /// </summary>
        private static Dictionary<int, string> PeriodNameById(List<AttestationPeriod> attestation)
        {
            var d = new Dictionary<int, string>();
            foreach (var a in attestation ?? new List<AttestationPeriod>())
                if (a.Periods != null)
                    foreach (var p in a.Periods)
                        if (!d.ContainsKey(p.Id))
                        {
                            var n = NormalizePeriodName(p.Name);
                            if (n != null) d[p.Id] = n;
                        }
            return d;
        }

        /// <summary>
        /// Takes the first non-empty name seen for each subject id across groups. Subject id 0 is
        /// ignored.
        /// </summary>
        private static Dictionary<long, string> SubjectNames(List<Group> groups)
        {
            var d = new Dictionary<long, string>();
            foreach (var g in groups ?? new List<Group>())
                if (g.SubjectId != 0 && !string.IsNullOrEmpty(g.SubjectName) && !d.ContainsKey(g.SubjectId))
                    d[g.SubjectId] = g.SubjectName;
            return d;
        }

        /// <summary>
        /// Drops deleted students. An empty or null class list selects every remaining student, and
        /// class matching ignores case. The result is ordered by class and then by name, and this
        /// order becomes the row order of both reports.
        /// </summary>
        private static List<Students> SelectStudents(List<Students> all, IEnumerable<string> classNames)
        {
            var set = new HashSet<string>(classNames ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            return (all ?? new List<Students>())
                .Where(s => !s.Deleted)
                .Where(s => set.Count == 0 || set.Contains(ClassOf(s)))
                .OrderBy(s => ClassOf(s), StringComparer.Ordinal)
                .ThenBy(s => FioOf(s), StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// The class unit's name takes priority over Class_, and an empty string is returned when
        /// neither is set.
        /// </summary>
        private static string ClassOf(Students s)
        {
            return s.class_unit != null && !string.IsNullOrEmpty(s.class_unit.Name)
                ? s.class_unit.Name
                : (s.Class_ ?? "");
        }

        /// <summary>
        /// Falls back to Name when FullName is empty, and returns an empty string when both are
        /// missing.
        /// </summary>
        private static string FioOf(Students s)
        {
            return string.IsNullOrEmpty(s.FullName) ? (s.Name ?? "") : s.FullName;
        }

        /// <summary>Текст итоговой: без оценки → «б/о», не аттестован → «н/а», АЗ → «АЗ».</summary>
        internal static string MarkText(FinalMark fm)
        {
            // The order of checks matters: an explicit no-mark flag beats a numeric value, and a
            // value beats the debt and not-attested flags. An attested mark with no value returns
            // null, and the caller skips it.
            if (fm.NoMark) return "б/о";
            if (fm.Value.HasValue) return fm.Value.Value.ToString();
            if (fm.AcademicDebt) return "АЗ";
            if (!fm.Attested) return "н/а";
            return null;
        }

        // ---------- ВЕДОМОСТЬ: ФИО и класс по строкам, каждый предмет + Год ----------

        /// <summary>
        /// «Ведомость» — сводный журнал: одна строка на ученика, по столбцу на предмет;
        /// значения периодов через «/», после вертикальной черты — годовая.
        /// </summary>
        public static DataTable BuildVedomostPivot(List<Students> students, List<Group> groups,
            List<AttestationPeriod> attestation, IEnumerable<string> classNames)
        {
            var PeriodBySchedule = PeriodNameById(attestation);
            var periodOrder = PeriodOrder(attestation);
            var subjNames = SubjectNames(groups);
            var studs = SelectStudents(students, classNames);

            // Holds, for each pair of student id and subject id, a map from period name (or Год)
            // to mark text. A later mark with the same key overwrites an earlier one.
            var cell = new Dictionary<Tuple<int, long>, Dictionary<string, string>>();
            var subjectIds = new HashSet<long>();
            foreach (var s in studs)
                if (s.FinalMarks != null)
                    foreach (var fm in s.FinalMarks)
                    {
                        if (fm.SubjectId == 0) continue;
                        string key;
                        // A year mark goes under Год. Any other mark needs a period id that
                        // PeriodNameById could map, otherwise it is dropped.
                        if (fm.IsYearMark) key = "Год";
                        else if (!(fm.AttestationPeriodId.HasValue &&
                                   PeriodBySchedule.TryGetValue(fm.AttestationPeriodId.Value, out key)))
                            continue;
                        var t = MarkText(fm);
                        if (t == null) continue;
                        var ck = Tuple.Create(s.Id, fm.SubjectId);
                        if (!cell.TryGetValue(ck, out var cols))
                            cell[ck] = cols = new Dictionary<string, string>();
                        cols[key] = t;
                        // Only subjects that have at least one displayable mark for a selected
                        // student get a column.
                        subjectIds.Add(fm.SubjectId);
                    }

            // предметы — по названию, без названия — по id
            var orderedSubjects = subjectIds
                .OrderBy(id => subjNames.ContainsKey(id) ? subjNames[id] : "яя" + id, StringComparer.Ordinal)
                .ToList();

            var tbl = new DataTable("ВедомостьСводная");
            tbl.Columns.Add("ФИО", typeof(string));
            tbl.Columns.Add("Класс", typeof(string));
            // Columns are added in the orderedSubjects order, so column index i + 2 below matches
            // subject i, after ФИО and Класс.
            foreach (var id in orderedSubjects)
                tbl.Columns.Add(UniqueColumnName(tbl, subjNames.ContainsKey(id) ? subjNames[id] : "Предмет " + id),
                                typeof(string));

            foreach (var s in studs)
            {
                var row = tbl.NewRow();
                row["ФИО"] = FioOf(s);
                row["Класс"] = ClassOf(s);
                for (int i = 0; i < orderedSubjects.Count; i++)
                {
                    // A student with no marks in a subject gets an empty string rather than a row
                    // of dashes.
                    if (!cell.TryGetValue(Tuple.Create(s.Id, orderedSubjects[i]), out var cols))
                    { row[i + 2] = ""; continue; }
                    // Every known period gets a slot, even periods from other schedules, and
                    // missing ones show as "-". With periods АП1..АП3 and marks 4, none, 5 plus a
                    // year mark 5, the cell reads "4/-/5 | 5".
                    var parts = periodOrder
                        .Select(p => cols.ContainsKey(p) ? cols[p] : "-").ToList();
                    var text = string.Join("/", parts);
                    if (cols.ContainsKey("Год"))
                        text += " | " + cols["Год"];
                    row[i + 2] = text;
                }
                tbl.Rows.Add(row);
            }
            return tbl;
        }

        /// <summary>
        /// Вклад одной отметки: если выставлен вес — он приоритетнее формы контроля;
        /// иначе вес формы контроля; иначе 1.
        /// </summary>
        internal static double MarkWeight(Mark m, Dictionary<long, int> controlFormWeights)
        {
            // Only positive values count as weights. A mark's own weight comes first, then its
            // control form's weight, and 1 otherwise.
            if (m.Weight.HasValue && m.Weight.Value > 0) return m.Weight.Value;
            if (controlFormWeights != null &&
                controlFormWeights.TryGetValue(m.ControlFormId, out var cfw) && cfw > 0)
                return cfw;
            return 1d;
        }

        /// <summary>Веса форм контроля по их id.</summary>
        internal static Dictionary<long, int> FormWeights(List<ControlForm> controlForms)
        {
            // Keeps the first positive weight found for each control form id. Forms without a
            // weight are left out, so MarkWeight falls back to 1 for them.
            var formW = new Dictionary<long, int>();
            foreach (var cf in controlForms ?? new List<ControlForm>())
                if (cf.Weight.HasValue && cf.Weight.Value > 0 && !formW.ContainsKey(cf.Id))
                    formW[cf.Id] = cf.Weight.Value;
            return formW;
        }

        /// <summary>Есть ли в архиве веса (расширение ≥ 1.6.6 выгружает их) — иначе среднее будет простым.</summary>
        public static bool HasWeights(List<Mark> marks, List<ControlForm> controlForms)
        {
            // Returns true as soon as any mark or any control form carries a positive weight.
            // AverageNotes uses this only to choose its wording; the average itself is computed
            // the same way either way.
            if (marks != null)
                foreach (var m in marks)
                    if (m.Weight.HasValue && m.Weight.Value > 0) return true;
            if (controlForms != null)
                foreach (var cf in controlForms)
                    if (cf.Weight.HasValue && cf.Weight.Value > 0) return true;
            return false;
        }

        private static double Round2(double v)
        {
            // Exact midpoints go away from zero, for example 2.125 becomes 2.13 rather than 2.12.
            return Math.Round(v, 2, MidpointRounding.AwayFromZero); // как принято в школьной математике
        }

        // ---------- СРЕДНИЙ БАЛЛ: расчёт по текущим отметкам ----------

        /// <summary>
        /// «Средний балл»: считается только по отметкам 2–5;
        /// каждая отметка входит со СВОИМ весом (или весом формы контроля);
        /// округление до сотых, ровная половина — вверх. Год — по всем отметкам года;
        /// период — по датам периода из расписания группы.
        /// </summary>
        public static DataTable BuildAveragePivot(List<Students> students, List<Group> groups,
            List<AttestationPeriod> attestation, List<Mark> marks,
            IEnumerable<string> classNames, bool byPeriod, List<ControlForm> controlForms = null)
        {
            // вес формы контроля — запасной (если в самой отметке веса нет)
            var formW = FormWeights(controlForms);

            var periodOrder = PeriodOrder(attestation);
            var subjNames = SubjectNames(groups);
            var studs = SelectStudents(students, classNames);
            // Mark filtering uses this set, so marks of students outside the chosen classes never
            // reach the accumulator.
            var studIds = new HashSet<int>(studs.Select(s => s.Id));
            // Maps each group to its subject and its attestation schedule. A later group with the
            // same id overwrites an earlier one.
            var groupSubject = new Dictionary<long, long>();
            var groupSchedule = new Dictionary<long, long?>();
            foreach (var g in groups ?? new List<Group>())
            {
                groupSubject[g.Id] = g.SubjectId;
                groupSchedule[g.Id] = g.AttestationPeriodsScheduleId;
            }

            // периоды (нормализованные) с их отрезками дат
            var periodRanges = new List<Tuple<DateTime, DateTime, string, int>>();
            // Each entry holds the period's start date, end date, normalised name and the id of
            // the schedule it belongs to.
            foreach (var ap in attestation ?? new List<AttestationPeriod>())
                if (ap.Periods != null)
                    foreach (var p in ap.Periods)
                    {
                        var n = NormalizePeriodName(p.Name);
                        if (n != null) periodRanges.Add(Tuple.Create(p.BeginDate, p.EndDate, n, ap.Id));
                    }

            // аккумулятор: ученик+предмет+ключ периода -> (сумма учтённых оценок, сумма их весов)
            var acc = new Dictionary<Tuple<int, long, string>, double[]>();
            var subjectIds = new HashSet<long>();
            foreach (var m in marks ?? new List<Mark>())
            {
                int sid = (int)m.StudentProfileId;
                // Only marks 2 to 5 count. The cast narrows the profile id to int to match
                // Students.Id.
                if (!studIds.Contains(sid) || m.Name < 2 || m.Name > 5) continue;
                // Marks whose group is unknown or has subject 0 are dropped before the subject is
                // recorded, so such marks never create a column.
                if (!groupSubject.TryGetValue(m.GroupId, out var subj) || subj == 0) continue;
                double w = MarkWeight(m, formW);
                if (w <= 0) w = 1; // учёт каждой работы минимум единожды
                subjectIds.Add(subj);
                // Every accepted mark counts toward the year. For example, a 5 with weight 2 and a
                // 4 with weight 1 give (10 + 4) / 3 = 4.67.
                Add(acc, sid, subj, "Год", m.Name * w, w);      // год: взвешенная оценка
                if (byPeriod)                                   // период: по датам периода из расписания группы
                {
                    groupSchedule.TryGetValue(m.GroupId, out var gsch);
                    // The mark goes to the first period, in attestation order, whose date range
                    // contains it with inclusive bounds. If the group has a schedule, the period
                    // must belong to that schedule; if it has none, any schedule's period can
                    // match.
                    foreach (var rg in periodRanges)
                        if ((!gsch.HasValue || rg.Item4 == gsch.Value) &&
                            m.Date >= rg.Item1 && m.Date <= rg.Item2)
                        { Add(acc, sid, subj, rg.Item3, m.Name * w, w); break; }
                }
            }

            var orderedSubjects = subjectIds
                .OrderBy(id => subjNames.ContainsKey(id) ? subjNames[id] : "яя" + id, StringComparer.Ordinal)
                .ToList();
            // The period report stores formatted text such as "4.50/-/3.67", while the year report
            // keeps numeric doubles so a spreadsheet can compute with them.
            Type colType = byPeriod ? typeof(string) : typeof(double);
            var tbl = new DataTable(byPeriod ? "СреднийПоПериодам" : "СреднийЗаГод");
            tbl.Columns.Add("ФИО", typeof(string));
            tbl.Columns.Add("Класс", typeof(string));
            foreach (var id in orderedSubjects)
                tbl.Columns.Add(UniqueColumnName(tbl, subjNames.ContainsKey(id) ? subjNames[id] : "Предмет " + id), colType);
            // Only the year table gets an overall column, computed from the running totals below.
            if (!byPeriod) tbl.Columns.Add("Средний по всем", typeof(double));

            foreach (var s in studs)
            {
                var row = tbl.NewRow();
                row["ФИО"] = FioOf(s);
                row["Класс"] = ClassOf(s);
                // These totals pool the raw weighted sums of every subject. Subject A with one 5
                // and subject B with three 3s give (5 + 9) / 4 = 3.5, not the mean of the subject
                // averages, 4.
                double total = 0, totalW = 0;
                for (int i = 0; i < orderedSubjects.Count; i++)
                {
                    if (byPeriod)
                    {
                        var parts = new List<string>();
                        bool any = false;
                        // Averages are written with two decimals in the current culture, and
                        // periods without marks show "-". If no period has any mark, the cell is
                        // left empty.
                        foreach (var p in periodOrder)
                            if (acc.TryGetValue(Tuple.Create(s.Id, orderedSubjects[i], p), out var a) && a[1] > 0)
                            { parts.Add(Round2(a[0] / a[1]).ToString("0.00")); any = true; }
                            else parts.Add("-");
                        row[i + 2] = any ? string.Join("/", parts) : "";
                    }
                    else if (acc.TryGetValue(Tuple.Create(s.Id, orderedSubjects[i], "Год"), out var a) && a[1] > 0)
                    {
                        // A subject with no counted marks gets DBNull rather than 0, so it does
                        // not look like a real average.
                        row[i + 2] = Round2(a[0] / a[1]);
                        total += a[0]; totalW += a[1];
                    }
                    else row[i + 2] = DBNull.Value;
                }
                // A student with no counted marks in any subject gets DBNull here as well.
                if (!byPeriod) row["Средний по всем"] = totalW > 0 ? (object)Round2(total / totalW) : DBNull.Value;
                tbl.Rows.Add(row);
            }
            return tbl;
        }

        /// <summary>
        /// Keeps the pair [sum of mark times weight, sum of weights] per student, subject and
        /// period key, creating it on first use. The average is the first entry divided by the
        /// second.
        /// </summary>
        private static void Add(Dictionary<Tuple<int, long, string>, double[]> acc,
                                int studentId, long subjectId, string periodKey, double weightedValue, double weight)
        {
            var k = Tuple.Create(studentId, subjectId, periodKey);
            if (!acc.TryGetValue(k, out var a)) acc[k] = a = new double[2];
            a[0] += weightedValue;
            a[1] += weight;
        }

        /// <summary>Имя колонки + защита от повторов внутри DataTable (одноимённые предметы — маловероятно, но бывает).</summary>
        private static string UniqueColumnName(DataTable tbl, string name)
        {
            // An empty subject name becomes Предмет, and repeated names get a suffix: the second
            // Математика becomes "Математика (2)" and the third "Математика (3)".
            if (string.IsNullOrEmpty(name)) name = "Предмет";
            if (!tbl.Columns.Contains(name)) return name;
            int i = 2;
            while (tbl.Columns.Contains(name + " (" + i + ")")) i++;
            return name + " (" + i + ")";
        }

        /// <summary>Примечания к книге «Средний балл» (зависят от того, выгрузили ли веса в архив).</summary>
        public static string[] AverageNotes(bool weighted)
        {
            // The empty string leaves a blank line between the fixed notes and the weighting note
            // added below.
            var n = new List<string>
            {
                "Средний балл считается по текущим отметкам (2–5).",
                "Лист «Средний за год» — по всем отметкам года + итоговый столбец.",
                "Лист «По периодам» — формат АП1/АП2/АП3.",
                "«б/о», «н/а» и незакрытые точки в расчёт не входят.",
                "Ровная половина округляется вверх: 4,675 → 4,68.",
                ""
            };
            if (weighted)
                n.Add("Среднее ВЗВЕШЕННОЕ: учтён вес формы контроля (контрольная обычно весит 2).");
            else
                n.Add("ВНИМАНИЕ: в этом архиве нет весов форм контроля — он выгружен расширением версии ниже 1.6.6. Среднее посчитано ПРОСТОЕ, поэтому по предметам с контрольными оно может отличаться от портала на десятые доли. Чтобы получить взвешенное — перевыгрузите журнал текущей версией расширения.");
            return n.ToArray();
        }

        /// <summary>Список классов для UI (отсортирован привычно: 1А, 1Б, 2А, …).</summary>
        public static List<string> AvailableClasses(List<Students> students)
        {
            // Gives the distinct non-empty class names of students who are not deleted. They are
            // sorted by leading number first and then ordinally, so 9Б comes before 10А.
            return (students ?? new List<Students>())
                .Where(s => !s.Deleted)
                .Select(ClassOf)
                .Where(c => !string.IsNullOrEmpty(c))
                .Distinct()
                .OrderBy(c => ClassSortKey(c))
                .ThenBy(c => c, StringComparer.Ordinal)
                .ToList();
        }

        private static int ClassSortKey(string cls)
        {
            // «10А» должен идти ПОСЛЕ «9Б»: сортируем по числовой части, если она есть
            var digits = new string(cls.TakeWhile(char.IsDigit).ToArray());
            // A class name without leading digits gets 99, which puts it after every numbered
            // class up to 98.
            return int.TryParse(digits, out var n) ? n : 99;
        }

        // =====================================================================
        //  БЕЗГОЛОВЫЙ РЕЖИМ: сводка без интерфейса
        // =====================================================================

        /// <summary>Собирает обе книги сведения для выбранных классов и сохраняет их xlsx в папку. Возвращает пути файлов.</summary>
        public static List<string> RunHeadless(string zipPath, string outDir, string classesCsv)
        {
            // Load must run before Students, Groups, Attestations, Marks and Controls are read
            // below.
            var loader = new ArchiveDataLoader();
            loader.Load(zipPath);
            // An empty or blank list selects every available class. Otherwise the comma-separated
            // entries are trimmed and empty ones dropped.
            var classes = string.IsNullOrWhiteSpace(classesCsv)
                ? AvailableClasses(loader.Students)
                : classesCsv.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            if (!System.IO.Directory.Exists(outDir)) System.IO.Directory.CreateDirectory(outDir);

            var dt = DateTime.Now.ToString("dd.MM.yyyy");
            // More than four classes are shown as a count in the file name, and fewer are joined
            // with underscores and stripped of spaces. Any character not allowed in a file name is
            // then replaced with an underscore.
            string clsTag = classes.Count > 4 ? (classes.Count + "классов") : string.Join("_", classes).Replace(" ", "");
            foreach (var c in System.IO.Path.GetInvalidFileNameChars()) clsTag = clsTag.Replace(c, '_');
            var files = new List<string>();

            // 1) ведомость сводная
            var ved = BuildVedomostPivot(loader.Students, loader.Groups, loader.Attestations, classes);
            var vedPath = System.IO.Path.Combine(outDir, "Ведомость_" + clsTag + "_" + dt + ".xlsx");
            XlsxWriter.Save(vedPath, new[] { Tuple.Create("Ведомость", ved) }, new[] {
                "Формат ячейки: АП1/АП2/АП3 | Год",
                "Пример: 4/5/5 | 5 — первый период 4, второй 5, третий 5, годовая 5",
                "«-» — отметка за период не выставлена",
                "«б/о» — без оценки, «н/а» — не аттестован, «АЗ» — академическая задолженность" });
            files.Add(vedPath);

            // 2) средний балл — два листа
            var avgYear = BuildAveragePivot(loader.Students, loader.Groups, loader.Attestations, loader.Marks, classes, false, loader.Controls);
            // Both average sheets come from the same inputs. They differ only in byPeriod, which
            // changes the cell format and the table name.
            var avgPer = BuildAveragePivot(loader.Students, loader.Groups, loader.Attestations, loader.Marks, classes, true, loader.Controls);
            var weighted = HasWeights(loader.Marks, loader.Controls);
            var avgPath = System.IO.Path.Combine(outDir, "Средний_балл_" + clsTag + "_" + dt + ".xlsx");
            // The workbook is written with the year sheet first and then the period sheet. The
            // notes depend on whether the archive has any weights.
            XlsxWriter.Save(avgPath, new[] { Tuple.Create("Средний за год", avgYear), Tuple.Create("По периодам", avgPer) }, AverageNotes(weighted));
            // The returned list holds the ведомость path first and then the average-score path.
            files.Add(avgPath);
            return files;
        }
    }
}
