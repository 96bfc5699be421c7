/*
 * Flags groups whose students were bound to them later than the group's classes began, and
 * produces one Event_ per group and binding date. Analyze first builds three lookups: past lessons
 * by group, attestation start dates by schedule id, and each student's earliest parsed binding per
 * group. It then walks each group's roster and compares every binding date with an anchor. The
 * anchor is the group's attestation start or, if later, the student's arrival in the class as
 * voted by ArrivalInClass. Students who moved from another group of the same subject are skipped
 * through IsTransferFromSameSubject, and TeacherOf supplies the tutor and building shown in the
 * event.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JournalWork
{

    public static class GroupBindingCheck // check 99: ученики привязаны к группе позже её начала
    {
        public const int Kod = 99;
        public const string EventText = "Ученики привязаны к группе позже начала занятий";
        public const string FixText =
            "В «Организации обучения» открыть карточку группы → список учеников → сменить дату " +
            "привязки у этих учеников на 01.09 (или на дату первого урока группы). После этого " +
            "замки на уроках до этой даты снимутся и учитель сможет выставить оценки.";

        /// <summary>
        /// Applies only when the lesson export starts more than three days after the anchor. In
        /// that case a binding is reported only if it is more than seven days late, because the
        /// lessons before it cannot be counted.
        /// </summary>
        public const int ToleranceDaysWithoutLessons = 7;
        private const string DateFmt = "dd.MM.yyyy";

        public static List<Event_> Analyze(List<Group> groups, List<Students> students,
            List<Lesson> lessons, List<AttestationPeriod> attestations,
            List<Teacher> teachers, DateTime today)
        {
            var events = new List<Event_>();
            // Null groups, null students or an empty student list give an empty result, while null
            // lessons, attestations or teachers are replaced by empty lists below.
            if (groups == null || students == null || students.Count == 0) return events;

            // если у учеников нет привязок к группам — проверять нечего
            bool hasLinks = students.Any(s => s.Groups != null && s.Groups.Count > 0);
            if (!hasLinks) return events;

            // The time of day is dropped so that every later comparison works on whole days.
            today = today.Date;
            lessons = lessons ?? new List<Lesson>();
            attestations = attestations ?? new List<AttestationPeriod>();
            teachers = teachers ?? new List<Teacher>();

            // уроки до сегодня
            var past = lessons.Where(l => l.IsoDateTime.Date <= today).ToList();
            // This is the first past lesson across all groups, not per group; it decides whether
            // the export reaches back far enough to count closed lessons.
            var earliestLesson = past.Count > 0 ? (DateTime?)past.Min(l => l.IsoDateTime.Date) : null;
            // Lessons in each group are sorted by time, and TeacherOf reads the building from the
            // last lesson of the chosen teacher.
            var lessonsByGroup = past.GroupBy(l => l.GroupId)
                                     .ToDictionary(g => g.Key, g => g.OrderBy(l => l.IsoDateTime).ToList());

            // старт аттестации периода назначения; если период неизвестен — с 01.09 текущего учебного года
            var attStart = new Dictionary<long, DateTime>();
            foreach (var a in attestations)
                if (a?.Periods != null && a.Periods.Count > 0)
                    attStart[a.Id] = a.Periods.Min(p => p.BeginDate).Date;
            // For today 15.03.2025 the month 3 is below 8, giving 01.09.2024; for 20.08.2025 the
            // result is 01.09.2025.
            var defaultAttStart = new DateTime(today.Month >= 8 ? today.Year : today.Year - 1, 9, 1);

            // по ученику: группы с разобранной датой привязки — (дата, исходная запись), в одном
            // экземпляре на группу (выбывший и перезачисленный в ту же группу — берём первое зачисление)
            var studentGroups = new Dictionary<long, Dictionary<long, (DateTime bind, StudentGroupLink link)>>();
            // по группе: ученики, у которых она есть в карточке
            var groupRoster = new Dictionary<long, List<Students>>();
            foreach (var s in students)
            {
                // Deleted students appear in neither the rosters nor the checks.
                if (s == null || s.Deleted || s.Groups == null) continue;
                var perGroup = new Dictionary<long, (DateTime bind, StudentGroupLink link)>();
                foreach (var lk in s.Groups)
                {
                    DateTime? d = ParseDate(lk.BeginDate);
                    // Links with an unparseable date are ignored, so that group does not count for
                    // this student at all.
                    if (d == null) continue;
                    // For repeated links to one group the earliest date wins: 01.09 and 10.01 keep
                    // 01.09.
                    if (!perGroup.TryGetValue(lk.Id, out var prev) || d.Value < prev.bind)
                        perGroup[lk.Id] = (d.Value, lk);
                }
                studentGroups[s.Id] = perGroup;
                foreach (var gid in perGroup.Keys)
                {
                    if (!groupRoster.TryGetValue(gid, out var lst))
                        groupRoster[gid] = lst = new List<Students>();
                    lst.Add(s);
                }
            }

            foreach (var group in groups)
            {
                // Groups that no student has a parsed link to are skipped.
                if (group == null || !groupRoster.TryGetValue(group.Id, out var inGroup)) continue;

                // If the schedule id is missing or has no known periods, the school-year default
                // is used.
                DateTime start = (group.AttestationPeriodsScheduleId.HasValue &&
                                  attStart.TryGetValue(group.AttestationPeriodsScheduleId.Value, out var a2))
                                 ? a2 : defaultAttStart;
                lessonsByGroup.TryGetValue(group.Id, out var gl);
                gl = gl ?? new List<Lesson>();

                var groupedByBind = new Dictionary<DateTime, List<(Students s, DateTime reference, int? closed)>>();
                foreach (var s in inGroup)
                {
                    var perGroup = studentGroups[s.Id];
                    var bind = perGroup[group.Id].bind;

                    // якорь — начало занятий группы либо, если позже, дата прихода ученика в класс
                    DateTime reference = start;
                    // перевод из другой группы того же предмета — не «привязан позже»
                    if (IsTransferFromSameSubject(s, group, bind)) continue;
                    // The arrival date can only move the anchor later, never before the group
                    // start.
                    DateTime? arrival = ArrivalInClass(s, perGroup, group.Id);
                    if (arrival != null && arrival.Value > reference) reference = arrival.Value;

                    // A binding on or before the anchor is not late.
                    if (bind <= reference) continue;

                    int? closed = null;
                    // Closed lessons are counted only if the export begins at most three days
                    // after the anchor: with anchor 01.09, an earliest lesson on 03.09 allows
                    // counting, and one on 10.09 falls to the tolerance branch.
                    if (earliestLesson != null && earliestLesson.Value <= reference.AddDays(3))
                    {
                        // The bound is exclusive, so lessons on the binding day are not counted; a
                        // future binding counts through today. With reference 01.09, bind 15.09
                        // and lessons on 02, 05, 12 and 15.09, closed is 3.
                        DateTime upper = bind <= today ? bind : today.AddDays(1);
                        closed = gl.Count(l => l.IsoDateTime.Date >= reference && l.IsoDateTime.Date < upper);
                        // If no lesson fell before the binding, nothing was locked, so the student
                        // is not reported.
                        if (closed == 0) continue;
                    }
                    // выгрузка уроков начинается позже якоря — уроков до привязки в ней может просто не быть
                    else if ((bind - reference).TotalDays <= ToleranceDaysWithoutLessons) continue;

                    // Students sharing one binding date are merged into a single event.
                    if (!groupedByBind.TryGetValue(bind, out var acc))
                        groupedByBind[bind] = acc = new List<(Students, DateTime, int?)>();
                    acc.Add((s, reference, closed));
                }

                // Each group's events come out in ascending binding date.
                foreach (var acc in groupedByBind.OrderBy(k => k.Key))
                {
                    DateTime bind = acc.Key;
                    var list = acc.Value;
                    // The batch's earliest anchor is shown as the date classes began.
                    DateTime firstLesson = list.Min(x => x.reference);
                    var (tutor, building) = TeacherOf(group, gl, teachers);

                    // Shows the largest closed count in the batch. If no student got a count, the
                    // text points to the export's start date instead.
                    string attCount = list.Any(x => x.closed.HasValue)
                        ? $"уроков до этой даты без возможности оценить: {list.Max(x => x.closed.GetValueOrDefault())}"
                        : "сколько уроков закрыто — не видно: уроки в архиве с " +
                          (earliestLesson.HasValue ? earliestLesson.Value.ToString(DateFmt) : "—") +
                          " (выгрузите журнал с 01.09)";

                    // inGroup holds every student with a parsed link, including those skipped
                    // above, so "all" means the whole roster was bound late on this date.
                    string attached = list.Count == inGroup.Count
                        ? $"все ученики группы ({list.Count})" : $"{list.Count} из {inGroup.Count} учеников";

                    // Falls back to the distinct non-empty class names of the listed students.
                    string klass = !string.IsNullOrEmpty(group.ClassUnitName)
                        ? group.ClassUnitName
                        : string.Join(", ", list.Select(x => x.s.Class_ ?? x.s.class_unit?.Name)
                                                .Where(n => !string.IsNullOrEmpty(n)).Distinct());

                    // At most five names are listed: eight students give five names plus a note
                    // about the other three.
                    events.Add(new Event_
                    {
                        Tutor = tutor,
                        Building = building,
                        Subj = group.SubjectName,
                        Class_ = klass,
                        ClassNum = group.ClassLevelId,
                        Student = list.Count == inGroup.Count
                            ? $"все ({list.Count})"
                            : string.Join(", ", list.Take(5).Select(x => x.s.Name)) +
                              (list.Count > 5 ? $" и ещё {list.Count - 5}" : ""),
                        dt = bind,
                        event_ = EventText,
                        Comment = "Привязаны с " + bind.ToString(DateFmt) + ": " + attached +
                                  "; занятия с " + firstLesson.ToString(DateFmt) + "; " + attCount,
                        Fix = FixText,
                        kod = Kod
                    });
                }
            }
            return events;
        }

        // Дата прихода ученика в класс: самая частая дата привязки к другим группам тех же
        // классов (при равенстве — самая ранняя)
        private static DateTime? ArrivalInClass(Students s,
            Dictionary<long, (DateTime bind, StudentGroupLink link)> map, long groupId)
        {
            // Uses the classes on this group's link. If there are none, it uses the student's own
            // class unit when its Id is non-zero. If the set is still empty, every other group
            // votes.
            var classes = new HashSet<long>(map[groupId].link.ClassUnitIds ?? new List<long>());
            if (classes.Count == 0 && s.class_unit != null && s.class_unit.Id != 0)
                classes.Add(s.class_unit.Id);

            var votes = new Dictionary<DateTime, int>();
            foreach (var kv in map)
            {
                if (kv.Key == groupId) continue;
                var other = kv.Value.link.ClassUnitIds;
                // When classes are known, groups sharing no class id with them cast no vote.
                if (classes.Count > 0 && (other == null || !other.Any(classes.Contains))) continue;
                votes.TryGetValue(kv.Value.bind, out int c);
                votes[kv.Value.bind] = c + 1;
            }
            // Returns the most frequent binding date, with ties going to the earliest. Bindings
            // 01.09, 01.09 and 12.01 give 01.09; 01.09 and 12.01 once each also give 01.09.
            return votes.Count == 0
                ? (DateTime?)null
                : votes.OrderByDescending(k => k.Value).ThenBy(k => k.Key).First().Key;
        }

        // ученик до привязки уже был в другой группе того же предмета и ушёл из неё не раньше
        // чем за неделю до привязки — это перевод между группами
        private static bool IsTransferFromSameSubject(Students s, Group group, DateTime bind)
        {
            foreach (var link in s.Groups)
            {
                // Only other groups of the same subject can make this a transfer.
                if (link.Id == group.Id || link.SubjectId != group.SubjectId) continue;
                DateTime? begin = ParseDate(link.BeginDate), end = ParseDate(link.EndDate);
                // The other group must have started strictly before this binding.
                if (begin == null || begin.Value >= bind) continue;
                // An open-ended link, or one ending no earlier than seven days before the binding,
                // counts as a transfer. With bind 20.01, an end of 15.01 is a transfer, but 10.01
                // is not.
                if (end == null || end.Value >= bind.AddDays(-7)) return true;
            }
            return false;
        }

        // учитель — тот, кто чаще всех вёл уроки группы; если уроков нет — назначенный на группу
        private static (string tutor, string building) TeacherOf(Group group, List<Lesson> groupLessons, List<Teacher> teachers)
        {
            // GroupBy keeps first-appearance order and OrderByDescending is stable, so on a tie
            // the teacher whose lesson comes first wins.
            var byLessons = groupLessons.Where(l => !string.IsNullOrWhiteSpace(l.TeacherName))
                                        .GroupBy(l => l.TeacherName)
                                        .OrderByDescending(g => g.Count())
                                        .FirstOrDefault();
            if (byLessons != null)
            {
                // The building comes from that teacher's latest lesson; if it is empty, the
                // teacher list is searched by exact name.
                string bld = byLessons.Last().BuildingName;
                if (string.IsNullOrEmpty(bld))
                    bld = teachers.FirstOrDefault(t => t.Name == byLessons.Key)?.Building;
                return (byLessons.Key, bld ?? "");
            }
            // With no named lessons, the first teacher assigned to the group is used, or empty
            // strings if there is none.
            var teacher = teachers.FirstOrDefault(t => t.AssignedGroupIds != null && t.AssignedGroupIds.Contains(group.Id));
            return (teacher?.Name ?? "", teacher?.Building ?? "");
        }

        /// <summary>
        /// Null, blank or non-matching text gives null; otherwise the trimmed text is parsed with
        /// the invariant culture and returned without a time part.
        /// </summary>
        internal static DateTime? ParseDate(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            return DateTime.TryParseExact(s.Trim(), DateFmt,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d)
                ? (DateTime?)d.Date : null;
        }
    }
}
