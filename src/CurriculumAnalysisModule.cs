/*
 * Compares the planned weekly hours of each class's curriculum with the lessons actually held, and
 * returns one deviation record for each class, plan, subject and week where they differ. Lessons
 * are first reduced to distinct (date, lesson number) slots per group. Each student is then mapped
 * to their groups by subject and by parent subject. Each student of a class is assigned the plan
 * their groups point to most often, and classes are split by the chosen plan. Finally, the plan's
 * weeks inside the lesson date range are checked subject by subject, taking the smallest
 * per-student count as the actual value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JournalWork
{
    /// <summary>
    /// Сравнение учебного плана с фактическим проведением по неделям.
    ///
    /// Факт — проведённые уроки групп. План класса выбирается по группам
    /// «в параллель»: для каждого учащегося берётся план, на который чаще всего
    /// указывают его группы.
    /// </summary>
    public static class CurriculumAnalysisModule
    {
        /// <summary>
        /// Classes and students come only from groups. The classes list is used only to exclude
        /// home-based classes, and emptyGroups only widens the set of subjects a class must have.
        /// The result is sorted by class level, class name, week start and subject name.
        /// </summary>
        public static List<CurriculumDeviation> Analyze(
            List<CurriculaPlan> curricula,
            List<Group> groups,
            List<Lesson> lessons,
            List<UnitClass> classes = null,
            List<Group> emptyGroups = null)
        {
            // Without plans or lessons there is nothing to compare. A null groups list also yields
            // an empty result rather than an exception.
            if (curricula == null || curricula.Count == 0)
                return new List<CurriculumDeviation>();
            if (lessons == null || lessons.Count == 0 || groups == null)
                return new List<CurriculumDeviation>();

            // The date span of all lessons decides which plan weeks are complete enough to check,
            // so a narrow lesson sample checks only a few weeks.
            DateTime min = lessons.Min(l => l.IsoDateTime).Date;
            DateTime max = lessons.Max(l => l.IsoDateTime).Date;

            // If several plans share an id, only the first in the list is used.
            var plans = curricula.GroupBy(c => c.Id).ToDictionary(g => g.Key, g => g.First());

            // Классы надомного обучения: их группы в сравнение не входят.
            var homeBased = new HashSet<long>(
                (classes ?? new List<UnitClass>())
                .Where(c => c.HomeBased)
                .Select(c => (long)c.Id));

            // Факт по группе: множество (день, номер урока), чтобы один урок не считался дважды.
            var taught = new Dictionary<long, HashSet<(DateTime day, int number)>>();
            // Two lessons of the same group on the same date with the same number collapse into
            // one slot, so duplicates in the input do not raise the actual count.
            foreach (var l in lessons)
            {
                if (!taught.TryGetValue(l.GroupId, out var set))
                    taught[l.GroupId] = set = new HashSet<(DateTime, int)>();
                set.Add((l.IsoDateTime.Date, l.LessonNumber));
            }

            // Группы учащегося по дисциплине и по родительской дисциплине.
            var bySubject = new Dictionary<(long, long), List<long>>();
            var byParent = new Dictionary<(long, long), List<long>>();
            // subject id → родительский id
            var parentOf = new Dictionary<long, long>();
            // parentOf keeps the parent from the last group seen for a subject, and it is filled
            // from every group, including those without students.
            foreach (var g in groups)
            {
                if (g.StudentIds == null) continue;
                foreach (long stId in g.StudentIds)
                {
                    Add(bySubject, (stId, g.SubjectId), g.Id);
                    if (g.ParentSubjectId.HasValue)
                        Add(byParent, (stId, g.ParentSubjectId.Value), g.Id);
                }
                if (g.ParentSubjectId.HasValue)
                    parentOf[g.SubjectId] = g.ParentSubjectId.Value;
            }

            // ----- План класса по группам «в параллель» -----
            //
            // Для каждого учащегося класса считается, сколько раз его группы указывают
            // на каждый план; выбирается самый частый, при равенстве — с меньшим id.
            // Метагруппы и классы надомного обучения не учитываются.
            var classIds = new Dictionary<long, string>();
            var classNums = new Dictionary<long, int>();
            var tally = new Dictionary<(long, long), Dictionary<long, int>>();
            foreach (var g in groups)
            {
                // The class name and level are recorded before the student check, so a group
                // without a StudentIds list still registers its class but adds no votes.
                if (g.IsMetagroup || g.ClassUnitId == 0
                    || string.IsNullOrEmpty(g.ClassUnitName)
                    || g.ParallelCurriculumIds == null || g.ParallelCurriculumIds.Count == 0
                    || homeBased.Contains(g.ClassUnitId))
                    continue;
                classIds[g.ClassUnitId] = g.ClassUnitName;
                classNums[g.ClassUnitId] = g.ClassLevelId;
                if (g.StudentIds == null) continue;
                foreach (long st in g.StudentIds)
                {
                    if (!tally.TryGetValue((g.ClassUnitId, st), out var m))
                        tally[(g.ClassUnitId, st)] = m = new Dictionary<long, int>();
                    // A group votes once for each id in its ParallelCurriculumIds, so a student in
                    // three groups that list plans 7 and 9 gives both plans a count of 3.
                    foreach (long cid in g.ParallelCurriculumIds)
                        m[cid] = m.TryGetValue(cid, out int c) ? c + 1 : 1;
                }
            }

            var classOf = new Dictionary<(long, long), HashSet<long>>();
            foreach (var kv in tally)
            {
                // Example: counts {12:2, 5:2, 8:1} give plan 5, because 12 and 5 tie on the
                // highest count and the smaller id wins.
                long chosen = kv.Value.OrderByDescending(v => v.Value).ThenBy(v => v.Key).First().Key;
                var key = (kv.Key.Item1, chosen);
                if (!classOf.TryGetValue(key, out var set))
                    classOf[key] = set = new HashSet<long>();
                set.Add(kv.Key.Item2);
            }

            // Дисциплины, закреплённые за классом группами (включая пустые), кроме метагрупп.
            var required = new HashSet<(long, long)>();
            // Unlike the tally above, this step does not skip home-based classes or groups without
            // students. Those classes never reach classOf, however, so their entries are not used.
            foreach (var g in (groups ?? new List<Group>())
                .Concat(emptyGroups ?? new List<Group>()))
            {
                if (g.IsMetagroup || g.ClassUnitId == 0) continue;
                required.Add((g.ClassUnitId, g.SubjectId));
                if (g.ParentSubjectId.HasValue)
                    required.Add((g.ClassUnitId, g.ParentSubjectId.Value));
            }

            // Число планов на класс: при нескольких к имени класса добавляется профиль.
            var plansPerClass = classOf.Keys.GroupBy(k => k.Item1)
                .ToDictionary(gr => gr.Key, gr => gr.Count());

            var list = new List<CurriculumDeviation>();
            foreach (var kv in classOf)
            {
                long classUnit = kv.Key.Item1;
                long curId = kv.Key.Item2;
                // A plan id chosen by the votes but absent from curricula is skipped silently.
                if (!plans.TryGetValue(curId, out var plan)) continue;
                var students = kv.Value;
                if (students.Count == 0) continue;

                // A subject counts as a parent only when both it and one of its children are in
                // the same plan. That parent's row is then skipped, and the child rows pick up its
                // hours.
                var planSubjIds = new HashSet<long>(plan.Subjects.Select(s => s.SubjectId));
                var planSubjIdsForIds = new HashSet<long>(
                    planSubjIds.Where(id => parentOf.ContainsKey(id) && planSubjIds.Contains(parentOf[id])));
                var planParentIds = new HashSet<long>(planSubjIdsForIds.Select(id => parentOf[id]));

                foreach (var s in plan.Subjects)
                {
                    // Родительская дисциплина пропускается, если в плане есть её дочерняя.
                    if (planParentIds.Contains(s.SubjectId)) continue;

                    for (int i = 0; i < plan.Weeks.Count; i++)
                    {
                        var (wb, we) = plan.Weeks[i];
                        // Only weeks whose data covers the second through fifth day from the week
                        // start are checked. Example: with week start D, lessons starting at D+2
                        // or ending at D+3 exclude the week.
                        if (we < min || wb > max) continue;
                        if (min > wb.AddDays(1)) continue;
                        if (max < wb.AddDays(4)) continue;

                        // When a subject's Hours list is shorter than Weeks, the missing weeks
                        // count as zero planned hours and are skipped.
                        int planned = s.Hours.Count > i ? s.Hours[i] : 0;
                        if (planned == 0) continue;

                        // Факт по каждому учащемуся — уроки его групп за неделю;
                        // в сравнение идёт минимум по учащимся.
                        var perGroup = new List<int>(students.Count);
                        bool any = false;
                        foreach (long stId in students)
                        {
                            List<long> ids;
                            // A student's lessons for this subject come from groups of the subject
                            // itself and from groups of its child subjects, found through the
                            // parent-keyed map.
                            bySubject.TryGetValue((stId, s.SubjectId), out ids);
                            List<long> idsP;
                            byParent.TryGetValue((stId, s.SubjectId), out idsP);
                            // A student with no group for the subject is left out instead of
                            // counting as zero, so they cannot pull the minimum down.
                            if (ids == null && idsP == null) continue;
                            any = true;
                            var claimedBy = new HashSet<(DateTime, int)>();
                            // Slots are merged across the student's groups, so the same date and
                            // lesson number held in two of their groups counts once.
                            foreach (long gid in (ids ?? new List<long>()).Concat(idsP ?? new List<long>()))
                            {
                                if (taught.TryGetValue(gid, out var bag))
                                    foreach (var claim in bag)
                                        if (claim.day >= wb && claim.day <= we)
                                            claimedBy.Add(claim);
                            }
                            perGroup.Add(claimedBy.Count);
                        }
                        // Example: a subject listed only in the plan, with no group in this class,
                        // is ignored. If a group for it exists, or only an empty group does, the
                        // week is reported with actual 0.
                        if (!any || perGroup.Count == 0)
                        {
                            // Групп по дисциплине нет: отклонение только для дисциплин,
                            // закреплённых за классом, факт — ноль.
                            if (!required.Contains((classUnit, s.SubjectId))) continue;
                            perGroup.Clear();
                            perGroup.Add(0);
                        }
                        // After sorting, the first element is the minimum. Example: planned 3 with
                        // students at 3 and 2 slots gives actual 2 and a deviation.
                        perGroup.Sort();
                        int actual = perGroup[0];

                        // Excess as well as shortfall is reported. The profile suffix is added
                        // only when students of the same class were assigned different plans.
                        if (actual != planned)
                            list.Add(new CurriculumDeviation
                            {
                                ClassName = plansPerClass[classUnit] > 1
                                          ? classIds[classUnit] + " · " + ProfileName(plan.Name)
                                          : classIds[classUnit],
                                ClassNum    = classNums[classUnit],
                                SubjectName = s.Name,
                                WeekBegin   = wb,
                                WeekEnd     = we,
                                Planned     = planned,
                                Actual      = actual
                            });
                    }
                }
            }

            return list
                .OrderBy(d => d.ClassNum)
                .ThenBy(d => d.ClassName)
                .ThenBy(d => d.WeekBegin)
                .ThenBy(d => d.SubjectName)
                .ToList();
        }

        /// <summary>
        /// Короткое имя учебного плана — без текста в скобках и начального номера класса.
        /// </summary>
        public static string ProfileName(string planName)
        {
            // Example: "5 А Технологический (углублённый)" loses the bracket text, then the
            // leading "5 А ", leaving "Технологический".
            string s = System.Text.RegularExpressions.Regex.Replace(planName ?? "", @"\([^)]*\)", "");
            // Только в начале: средняя буква может быть частью слова («2 Б класс»).
            s = System.Text.RegularExpressions.Regex.Replace(s, @"^\s*\d+\s*[а-яА-ЯёЁ]?\s+", "");
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\s+", " ").Trim();
            // If stripping removes everything, as with "(x)", the original name is returned, and a
            // null name becomes an empty string.
            return s.Length > 0 ? s : planName ?? "";
        }

        /// <summary>
        /// Values are appended without a duplicate check. A group repeated for a key is harmless,
        /// because its slots are merged into a set later.
        /// </summary>
        private static void Add<TKey>(Dictionary<TKey, List<long>> map, TKey key, long value)
        {
            if (!map.TryGetValue(key, out var list))
                map[key] = list = new List<long>();
            list.Add(value);
        }
    }
}
