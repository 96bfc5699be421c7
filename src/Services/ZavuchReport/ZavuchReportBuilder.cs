using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace JournalWork.Services.ZavuchReport
{
    /// <summary>
    /// Строит данные отчёта для заучей.
    ///
    /// Основной сценарий: выбрать параллель и корпус. Строки таблицы
    /// группируются по классу (ключу B.ClassUnitName — «9А», «9Б», …).
    /// </summary>
    public static class ZavuchReportBuilder
    {
        /// <summary>
        /// Null and empty both become an empty string, so callers can compare without null checks.
        /// </summary>
        private static string NormalizeBuilding(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Trim();
        }

        public static ZavuchReport Build(
            int parallel,
            string building,
            List<Event_> events,
            List<Semestr_> semestrErrors,
            List<Spisok> homeworkStat,
            List<Group> allGroups,
            List<Tutor> tutors,
            List<Lesson> lessons = null,
            List<Mark> marks = null,
            List<ControlForm> controls = null,
            DateTime? periodStart = null,
            DateTime? periodEnd = null)
        {
            // Фильтрация по периоду (если задан): оставляем события, уроки и отметки внутри периода.
            if (periodStart.HasValue || periodEnd.HasValue)
            {
                // A missing bound leaves that side of the period open. Comparisons use dates only,
                // and both ends are inclusive, so an end date covers that whole day.
                DateTime ps = periodStart ?? DateTime.MinValue;
                DateTime pe = periodEnd ?? DateTime.MaxValue;
                // Events are always filtered when a period is given. Lessons and marks are
                // filtered only when passed.
                events = events.Where(e => e.dt.Date >= ps.Date && e.dt.Date <= pe.Date).ToList();
                if (lessons != null)
                    lessons = lessons.Where(l => l.IsoDateTime.Date >= ps.Date && l.IsoDateTime.Date <= pe.Date).ToList();
                if (marks != null)
                    marks = marks.Where(m => m.Date.Date >= ps.Date && m.Date.Date <= pe.Date).ToList();
            }

            ZavuchReport report = new ZavuchReport
            {
                Parallel = parallel,
                Building = building
            };

            // Все группы выбранной параллели с классом.
            List<Group> classGroups = allGroups
                .Where(g => g.ClassLevelId == parallel
                            && !string.IsNullOrEmpty(g.ClassUnitName))
                .ToList();

            // Сопоставление класса с корпусом берётся из уроков за выбранный период;
            // дополнительно подмешиваем корпуса, которые встречаются в самих событиях.
            Dictionary<string, string> classBuilding = BuildClassToBuildingMap(
                classGroups,
                lessons ?? new List<Lesson>(),
                events);

            // В отчёт выводим только тот класс, у которого есть хотя бы одно занятие в выбранном корпусе.
            bool IsInBuilding(string cu) =>
                string.IsNullOrEmpty(building) || EqualBuilding(classBuilding.TryGetValue(cu, out var b) ? b : "", building);

            // Классы параллели в выбранном корпусе.
            List<string> classes = classGroups
                .Select(g => g.ClassUnitName)
                .Where(s => !string.IsNullOrEmpty(s))
                .Distinct()
                .OrderBy(s => s)
                .ToList()
                .Where(IsInBuilding)
                .ToList();

            // Классы домашнего обучения (НДО) — отдельный раздел в конце отчёта.
            List<string> ndoClasses = classes
                .Where(c => LooksLikeNdo(c))
                .ToList();

            // Фильтруем «НДО»-классы из обычных, чтобы не дублировать их в двух разделах.
            classes = classes.Where(c => !LooksLikeNdo(c)).ToList();

            // The class list exposed by the report excludes home-schooling classes, which only
            // appear in NdoRows.
            report.ClassUnits = classes;

            // Замечания «На контроле учителей»: контрольные/практические/лабораторные
            // работы, где отметки поставлены не у всех учеников класса.
            Dictionary<(string cu, string subj, string teacher), List<string>> controlIssues =
                BuildControlWorkIssues(
                    classes.Concat(ndoClasses).ToList(),
                    classGroups,
                    lessons ?? new List<Lesson>(),
                    marks ?? new List<Mark>(),
                    controls ?? new List<ControlForm>());

            // Control issues were built for regular and home-schooling classes together, so both
            // loops share the same dictionary.
            foreach (string cls in classes)
            {
                List<ZavuchRow> rows = BuildRowsForClass(cls, parallel, events, semestrErrors, homeworkStat, classGroups, tutors, controlIssues);
                report.Rows.AddRange(rows);
            }

            foreach (string cls in ndoClasses)
            {
                List<ZavuchRow> rows = BuildRowsForClass(cls, parallel, events, semestrErrors, homeworkStat, classGroups, tutors, controlIssues);
                // Rows are marked only after they are built, and BuildRowsForClass itself never
                // sets the flag.
                foreach (ZavuchRow r in rows) r.IsNdo = true;
                report.NdoRows.AddRange(rows);
            }

            // Conclusions cover both sections, so a teacher with remarks only in home-schooling
            // classes still appears.
            report.ConclusionsByCategory = BuildConclusions(report.Rows.Concat(report.NdoRows).ToList());
            return report;
        }

        /// <summary>
        /// Распознаёт классы домашнего обучения по названию класса.
        /// </summary>
        private static bool LooksLikeNdo(string classUnit)
        {
            if (string.IsNullOrEmpty(classUnit)) return false;
            string name = classUnit.ToLower();
            // A class is treated as home-schooling when its lowercased name contains any of these
            // fragments.
            return name.Contains("ндо") || name.Contains("(дом)") || name.Contains("надом");
        }

        /// <summary>
        /// Сопоставляет класс с корпусом: учитываются занятия класса, берётся корпус,
        /// в котором таких занятий больше всего. Классам без занятий корпус назначается из событий Event_.
        /// </summary>
        private static Dictionary<string, string> BuildClassToBuildingMap(
            List<Group> groups,
            List<Lesson> lessons,
            List<Event_> events)
        {
            // Keys ignore case, so class names from events and lessons still match when their case
            // differs.
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Группа ученика → имя класса («9А»).
            Dictionary<long, string> groupIdToClass = groups
                .Where(g => !string.IsNullOrEmpty(g.ClassUnitName))
                .GroupBy(g => g.Id)
                .ToDictionary(g => g.Key, g => g.First().ClassUnitName);

            // Считаем, в каком корпусе занятия класса встречаются чаще.
            // Ключ — класс, значение — {корпус → число занятий в этом корпусе}.
            Dictionary<string, Dictionary<string, int>> counts = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);

            foreach (Lesson l in lessons)
            {
                if (!string.IsNullOrEmpty(l.BuildingName)
                    && groupIdToClass.TryGetValue(l.GroupId, out string cls))
                {
                    if (!counts.TryGetValue(cls, out Dictionary<string, int> byBuilding))
                    {
                        byBuilding = new Dictionary<string, int>();
                        counts[cls] = byBuilding;
                    }
                    // A missing building leaves n at zero, so the first lesson stores 1.
                    byBuilding.TryGetValue(l.BuildingName, out int n);
                    byBuilding[l.BuildingName] = n + 1;
                }
            }

            // Главный корпус класса = корпус с наибольшим числом занятий.
            foreach (KeyValuePair<string, Dictionary<string, int>> kv in counts)
            {
                // When buildings tie on count, the ordering is stable, so the building first met
                // in the lesson list wins.
                string main = kv.Value.OrderByDescending(p => p.Value).First().Key;
                map[kv.Key] = main;
            }

            // Доп. подстраховка из событий: если класса ещё нет в карте — назначаем корпус из события.
            foreach (Event_ e in events)
            {
                // Events only fill in classes that had no lesson with a building. Among events,
                // the first one seen for a class sets its building.
                if (!string.IsNullOrEmpty(e.Class_) && !string.IsNullOrEmpty(e.Building) && !map.ContainsKey(e.Class_))
                    map[e.Class_] = e.Building;
            }

            return map;
        }

        /// <summary>
        /// Замечания «На контроле учителей» по важным работам: если отметки за работу получили
        /// не менее 80% учеников группы урока — замечания нет; меньше —
        /// «Не выставлены отметки в полном объёме за работу «{название}» {дата} (нет у {x} из {всего})».
        /// </summary>
        private static Dictionary<(string cu, string subj, string teacher), List<string>> BuildControlWorkIssues(
            List<string> classUnits,
            List<Group> groups,
            List<Lesson> lessons,
            List<Mark> marks,
            List<ControlForm> controls)
        {
            Dictionary<(string cu, string subj, string teacher), List<string>> result =
                new Dictionary<(string, string, string), List<string>>();

            // If any of the three lists is empty, no control-work remarks are produced at all.
            if (lessons.Count == 0 || marks.Count == 0 || controls.Count == 0)
                return result;

            // Only control forms whose names pass IsImportantControlForm are tracked. With none of
            // them, no remarks are made.
            HashSet<long> importantControlIds = new HashSet<long>(
                controls.Where(c => IsImportantControlForm(c.Name)).Select(c => c.Id));

            if (importantControlIds.Count == 0)
                return result;

            // Duplicate group ids keep the first group.
            Dictionary<long, Group> groupById = groups
                .GroupBy(g => g.Id)
                .ToDictionary(g => g.Key, g => g.First());

            // Размер полного класса — максимум числа учеников среди групп класса.
            Dictionary<string, int> classFull = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (System.Linq.IGrouping<string, Group> byClass in groups.GroupBy(g => g.ClassUnitName))
            {
                if (string.IsNullOrEmpty(byClass.Key)) continue;
                // The full class size is the maximum student count among the class's groups. Classes
                // whose maximum is zero are left out of the map, and lessons of their groups that
                // report no students are skipped at the lookup below.
                int full = byClass.Max(g => g.StudentCount);
                if (full > 0) classFull[byClass.Key] = full;
            }

            Dictionary<long, List<Mark>> marksByLesson = marks
                .GroupBy(m => m.ScheduleLessonId)
                .ToDictionary(g => g.Key, g => g.ToList());

            foreach (Lesson lesson in lessons)
            {
                // Lessons without any marks are not checked.
                if (!marksByLesson.TryGetValue(lesson.Id, out List<Mark> lessonMarks)) continue;

                // A lesson is checked when at least one of its marks uses an important control
                // form. Marks with other forms do not add to the count below.
                bool isImportant = lessonMarks.Any(m => importantControlIds.Contains(m.ControlFormId));
                if (!isImportant) continue;

                // The lesson's group decides the class. Lessons of groups outside the passed list
                // are skipped.
                if (!groupById.TryGetValue(lesson.GroupId, out Group grp)) continue;

                string cu = grp.ClassUnitName;
                // Only classes included in the report are checked, so classes from other buildings
                // give no remarks.
                if (string.IsNullOrEmpty(cu) || !classUnits.Contains(cu)) continue;

                // Students are counted once each, however many important marks they got in the
                // lesson.
                int gotCount = lessonMarks
                    .Where(m => importantControlIds.Contains(m.ControlFormId))
                    .Select(m => m.StudentProfileId)
                    .Distinct()
                    .Count();

                // The lesson's own group is the measure, so a subgroup lesson is checked against the
                // subgroup; a group that reports no students falls back to the largest group of
                // the class.
                int ourCount = grp.StudentCount;
                if (ourCount == 0 && !classFull.TryGetValue(cu, out ourCount)) continue;

                // More distinct marked students than that yields zero or a negative count, and
                // such a lesson gives no remark.
                int missing = ourCount - gotCount;
                if (missing <= 0) continue;
                // A remark appears only when fewer than 80% of the group got a mark. With a group
                // of 25, 19 marked students gives 76% and the remark "нет у 6 из 25". 20 marked
                // students gives exactly 80%, so no remark is made.
                if ((double)gotCount / ourCount >= 0.8) continue;

                // Название работы — имя ControlForm, привязанной к этому уроку
                string controlName = controls
                    .Where(c => importantControlIds.Contains(c.Id) && lessonMarks.Any(m => m.ControlFormId == c.Id))
                    .Select(c => c.Name)
                    .FirstOrDefault() ?? "";

                (string cu, string subj, string teacher) key = (cu, grp.SubjectName, lesson.TeacherName);
                // Remarks are grouped by class, subject of the group and the lesson's teacher
                // name. BuildRowsForClass looks them up with the same three values.
                if (!result.TryGetValue(key, out List<string> list))
                {
                    list = new List<string>();
                    result[key] = list;
                }
                list.Add($"Не выставлены отметки в полном объёме за работу «{controlName}» {lesson.IsoDateTime:dd.MM.yyyy} (нет у {missing} из {ourCount})");
            }

            return result;
        }

        /// <summary>
        /// Контрольные/практические/лабораторные и другие важные работы для контроля за выставлением отметок
        /// (по названию формы контроля).
        /// </summary>
        private static bool IsImportantControlForm(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string lower = name.ToLower();
            // Matching is by word stems in the lowercased form name, so any inflection of these
            // words counts.
            return lower.Contains("контрольн")
                || lower.Contains("практическ")
                || lower.Contains("лаборатор")
                || lower.Contains("итогов")
                || lower.Contains("диагностич")
                || lower.Contains("сочинени")
                || lower.Contains("диктант")
                || lower.Contains("изложен");
        }

        private static List<ZavuchRow> BuildRowsForClass(
            string classUnit,
            int parallel,
            List<Event_> events,
            List<Semestr_> semestrErrors,
            List<Spisok> homeworkStat,
            List<Group> allGroups,
            List<Tutor> tutors,
            Dictionary<(string cu, string subj, string teacher), List<string>> controlIssues)
        {
            List<ZavuchRow> rows = new List<ZavuchRow>();

            // Предметы класса
            List<Group> classGroups = allGroups
                .Where(g => g.ClassUnitName == classUnit)
                .ToList();

            // Only subjects that have a group in the class produce rows. Groups without a subject
            // name are skipped.
            foreach (System.Linq.IGrouping<string, Group> grp in classGroups.Where(g => !string.IsNullOrEmpty(g.SubjectName)).GroupBy(g => g.SubjectName).OrderBy(g => g.Key))
            {
                // Teachers come only from events, semester errors and homework statistics. A
                // subject with none of these gets no row, even if it has control-work remarks.
                HashSet<string> teachersInSubject = new HashSet<string>();
                foreach (Event_ e in events.Where(e => e.Class_ == classUnit && e.Subj == grp.Key && !string.IsNullOrEmpty(e.Tutor)))
                    teachersInSubject.Add(e.Tutor);
                foreach (Semestr_ e in semestrErrors.Where(e => e.Class_ == classUnit && e.Subj == grp.Key && !string.IsNullOrEmpty(e.Tutor)))
                    teachersInSubject.Add(e.Tutor);
                foreach (Spisok s in homeworkStat.Where(s => s.Class_ == classUnit && s.Subj == grp.Key && !string.IsNullOrEmpty(s.Tutor)))
                    teachersInSubject.Add(s.Tutor);

                foreach (string teacher in teachersInSubject.OrderBy(t => t))
                {
                    List<string> remarks = BuildRemarks(classUnit, grp.Key, teacher, events, semestrErrors, homeworkStat);
                    if (controlIssues.TryGetValue((classUnit, grp.Key, teacher), out List<string> extra))
                    {
                        // The placeholder "Замечаний нет" is dropped before control-work remarks
                        // are added, so a row never holds both. Control-work remarks always go
                        // first.
                        if (remarks.Count == 1 && remarks[0] == "Замечаний нет") remarks.Clear();
                        remarks.InsertRange(0, extra);
                    }

                    ZavuchRow row = new ZavuchRow
                    {
                        ClassUnitName = classUnit,
                        SubjectName = grp.Key,
                        TeacherName = teacher,
                        Remarks = remarks
                    };
                    rows.Add(row);
                }
            }

            return rows;
        }

        private static bool EqualBuilding(string a, string b)
        {
            // Two empty values count as equal, and one empty against a non-empty value does not.
            if (string.IsNullOrEmpty(a) && string.IsNullOrEmpty(b)) return true;
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;

            string na = NormalizeBuilding(a);
            string nb = NormalizeBuilding(b);
            // Точное совпадение или вхождение целыми словами (поддержка "1", "Главное здание",
            // "Гл.здание"), чтобы корпус «1» не совпадал с корпусом «11».
            bool ContainsWords(string x, string y) =>
                Regex.IsMatch(x, @"(?<!\w)" + Regex.Escape(y) + @"(?!\w)", RegexOptions.IgnoreCase);
            return ContainsWords(na, nb) || ContainsWords(nb, na);
        }

        private static List<string> BuildRemarks(
            string classUnit,
            string subject,
            string teacher,
            List<Event_> events,
            List<Semestr_> semestrErrors,
            List<Spisok> homeworkStat)
        {
            List<string> rems = new List<string>();

            // Фильтруем события по предмету + классу + учителю
            List<Event_> rowEvents = events.Where(e => e.Class_ == classUnit && e.Subj == subject && e.Tutor == teacher).ToList();
            List<Semestr_> eSem = semestrErrors.Where(e => e.Class_ == classUnit && e.Subj == subject && e.Tutor == teacher).ToList();

            // --- kod 85 (не выдано домашнее задание) ---
            List<DateTime> days85 = rowEvents.Where(e => e.kod == 85).Select(e => e.dt.Date).Distinct().OrderBy(d => d).ToList();
            if (days85.Count > 0)
            {
                // The lesson total is the "ball" from the first matching homework statistics entry
                // plus the days without homework. For example, ball 6 and 4 such days gives 10
                // lessons, so 4·100/10 = 40%. That meets both thresholds and yields the percentage
                // remark. Division is integer, so 3 of 8 gives 37%.
                int lessonCount85 = (homeworkStat.FirstOrDefault(s => s.Class_ == classUnit && s.Subj == subject && s.Tutor == teacher)?.ball ?? 0) + days85.Count;
                int pct85 = lessonCount85 > 0 ? (days85.Count * 100) / lessonCount85 : 0;
                // Both conditions must hold. Three days at 100% still get listed by date rather
                // than as a percentage.
                if (pct85 >= 40 && days85.Count >= 4)
                {
                    rems.Add($"{pct85}% уроков без дом.заданий");
                }
                else if (days85.Count > 0)
                {
                    var dates = string.Join(", ", days85.Select(d => d.ToString("dd.MM.yyyy")));
                    rems.Add($"Не выдано дом.задание {dates}");
                }
            }

            // --- kod 82 (нет темы урока) ---
            List<DateTime> days82 = rowEvents.Where(e => e.kod == 82).Select(e => e.dt.Date).Distinct().OrderBy(d => d).ToList();
            if (days82.Count > 0)
            {
                var dates = string.Join(", ", days82.Select(d => d.ToString("dd.MM.yyyy")));
                rems.Add($"Нет темы урока {dates}");
            }

            // --- kod 3 (нет отметок у учеников) ---
            List<DateTime> days3 = rowEvents.Where(e => e.kod == 3).Select(e => e.dt.Date).Distinct().OrderBy(d => d).ToList();
            if (days3.Count > 0)
            {
                var dates = string.Join(", ", days3.Select(d => d.ToString("dd.MM.yyyy")));
                rems.Add($"Нет отметок у учеников за {dates}");
            }

            // --- kod 88 (отметки за урок не в свой день) ---
            List<DateTime> days88 = rowEvents.Where(e => e.kod == 88).Select(e => e.dt.Date).Distinct().OrderBy(d => d).ToList();
            if (days88.Count > 0)
            {
                var dates = string.Join(", ", days88.Select(d => d.ToString("dd.MM.yyyy")));
                rems.Add($"Отметки за работу выставлены на другой день (даты урока: {dates})");
            }

            // --- kod 83 (нет ДЗ на следующий урок): только если нет замечаний по kod 85 ---
            List<DateTime> days83 = rowEvents.Where(e => e.kod == 83).Select(e => e.dt.Date).Distinct().OrderBy(d => d).ToList();
            // Remarks for homework missing for the next lesson are suppressed whenever any day
            // without homework was found for this class, subject and teacher.
            if (days83.Count > 0 && days85.Count == 0)
            {
                var dates = string.Join(", ", days83.Select(d => d.ToString("dd.MM.yyyy")));
                rems.Add($"Нет ДЗ на следующий урок ({dates})");
            }

            // --- Ошибки в отметках за семестр (kod=9) — кратко, не более пяти учеников ---
            var students = eSem.Where(e => e.kod == SemestrPIAS.KodNoMarks).Select(e => e.Student).Distinct().Take(5).ToList();
            // At most five distinct students are listed, so the number in brackets never exceeds 5
            // even when more students have errors.
            if (students.Count > 0)
            {
                var list = string.Join(", ", students);
                rems.Add($"Нет отметок у учеников ({students.Count}): {list}");
            }

            // Every row carries at least one line. This placeholder is also what BuildRowsForClass
            // looks for when merging.
            if (rems.Count == 0)
                rems.Add("Замечаний нет");

            return rems;
        }

        private static Dictionary<string, HashSet<string>> BuildConclusions(List<ZavuchRow> rows)
        {
            var result = new Dictionary<string, HashSet<string>>
            {
                ["Не в полном объёме выставлены отметки за важные работы (контрольные, практические, лабораторные)"] = new HashSet<string>(),
                ["Не всегда выдаются домашние задания после проведённых уроков"] = new HashSet<string>(),
                ["Не заполнены темы уроков"] = new HashSet<string>(),
                ["Нет отметок у учеников за урок"] = new HashSet<string>(),
                ["Отметки за работу выставлены на другой день"] = new HashSet<string>()
            };

            foreach (ZavuchRow row in rows)
            {
                // Rows with an empty teacher or the dash placeholder are not listed in any
                // conclusion.
                if (row.TeacherName == "—" || string.IsNullOrEmpty(row.TeacherName)) continue;
                foreach (string rm in row.Remarks)
                {
                    // Conclusions are matched on substrings of the remark texts built in
                    // BuildRemarks and BuildControlWorkIssues. Rewording a remark there silently
                    // drops it from its category here.
                    if (rm.Contains("полном объёме за работу") || rm.Contains("полном объёме за важные"))
                        result["Не в полном объёме выставлены отметки за важные работы (контрольные, практические, лабораторные)"].Add(row.TeacherName);
                    // "дом.задание" matches the per-date homework remark, and "уроков без дом"
                    // matches the percentage form. The "Нет ДЗ на следующий урок" remark matches
                    // neither.
                    if (rm.Contains("дом.задание") || rm.Contains("уроков без дом"))
                        result["Не всегда выдаются домашние задания после проведённых уроков"].Add(row.TeacherName);
                    if (rm.Contains("Нет темы урока"))
                        result["Не заполнены темы уроков"].Add(row.TeacherName);
                    // This matches both the per-lesson remark "Нет отметок у учеников за …" and
                    // the semester remark "Нет отметок у учеников (n): …". Both land in the same
                    // category.
                    if (rm.Contains("Нет отметок у учеников"))
                        result["Нет отметок у учеников за урок"].Add(row.TeacherName);
                    if (rm.Contains("Отметки за работу выставлены на другой"))
                        result["Отметки за работу выставлены на другой день"].Add(row.TeacherName);
                }
            }
            return result;
        }
    }
}
