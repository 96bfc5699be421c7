/*
 * Builds attestation-period summaries from the journal data. Periods merges the periods of every
 * schedule by name into one date range each, and Current picks one of them for a date. BuildSpisok
 * walks each started period and each group, collects the 2–5 marks inside that group's own bounds,
 * and produces one Spisok per pupil. The same pass appends period violations to the caller's
 * errors list. Tutors, PeriodOf and Pupils are lookups that BuildSpisok relies on.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JournalWork
{
    /// <summary>
    /// Анализ журнала по аттестационным периодам: периоды, итоги учеников, нарушения за период.
    /// </summary>
    public static class SemestrPIAS
    {
        /// <summary>
        /// The kod values written into Semestr_ for a pupil with no marks and for more than three
        /// twos.
        /// </summary>
        public const int KodNoMarks = 9;
        public const int KodManyTwos = 11;

        /// <summary>Один период на имя («АП1», …): от самого раннего начала до самого позднего конца.</summary>
        public static RootCollection Periods(List<AttestationPeriod> attestations)
        {
            var result = new RootCollection();
            // A null list, or a schedule whose Periods is null, is skipped. If two schedules both
            // define «АП1», the merged range runs from the earlier start to the later end.
            result.AddRange((attestations ?? new List<AttestationPeriod>())
                .Where(a => a.Periods != null)
                .SelectMany(a => a.Periods)
                .GroupBy(p => p.Name)
                .Select(g => new ItemRoot { ID = g.Key, dt1 = g.Min(p => p.BeginDate).Date, dt2 = g.Max(p => p.EndDate).Date })
                .OrderBy(p => p.dt1));
            return result;
        }

        /// <summary>Период, в который попадает дата; между периодами — последний начавшийся.</summary>
        public static ItemRoot Current(RootCollection periods, DateTime date)
        {
            // A date inside a period returns that period. A date in a gap returns the last period
            // that began before it, which is the latest one when the list comes from Periods,
            // sorted by dt1. A date before every period gives null.
            return periods.FirstOrDefault(p => p.dt1 <= date.Date && p.dt2 >= date.Date)
                ?? periods.LastOrDefault(p => p.dt1 <= date.Date);
        }

        /// <summary>
        /// Итоги учеников по группам за каждый начавшийся к дате анализа период: число отметок
        /// 2–5, взвешенный средний, показываемая итоговая и степень обученности. В errors
        /// попадают нарушения за период: kod 9 — у группы были уроки, а у ученика нет ни одной
        /// отметки; kod 11 — больше трёх «2».
        /// </summary>
        public static List<Spisok> BuildSpisok(RootCollection periods, List<Group> groups, List<Students> students,
            List<Mark> marks, List<Lesson> lessons, List<AttestationPeriod> attestations, List<ControlForm> controls,
            DateTime date, List<Semestr_> errors)
        {
            // Lesson days per group. A group with no lessons gets an empty sequence from the
            // lookup, so held is false for it.
            var lessonDays = lessons.ToLookup(l => l.GroupId, l => l.IsoDateTime.Date);
            var formW = Services.PivotReports.FormWeights(controls);
            var byId = Pupils(students);
            // Only marks from 2 to 5 count. Any other value is ignored by the counts, the average
            // and the error checks.
            var marksOf = marks.Where(m => m.Name >= 2 && m.Name <= 5)
                .ToLookup(m => (m.StudentProfileId, m.GroupId));
            var tutors = Tutors(lessons);

            var list = new List<Spisok>();
            // Periods that start after the analysis date are skipped. Groups with ClassLevelId of
            // 1 or less, or without a pupil list, are skipped as well.
            foreach (ItemRoot period in periods.Where(p => p.dt1 <= date.Date))
                foreach (Group g in groups.Where(g => g.ClassLevelId > 1 && g.StudentIds != null))
                {
                    Period own = PeriodOf(g, attestations, p => p.Name == period.ID);
                    // The group's own schedule sets the bounds when it has a period with this
                    // name. Otherwise the merged bounds from Periods are used, and own stays null,
                    // so no final mark is looked up.
                    DateTime from = own?.BeginDate.Date ?? period.dt1, to = own?.EndDate.Date ?? period.dt2;
                    bool open = from <= date.Date && to >= date.Date;
                    // held counts only lessons on or before the analysis date. This keeps a
                    // running period from flagging pupils before any lesson has happened.
                    bool held = lessonDays[g.Id].Any(d => d >= from && d <= to && d <= date.Date);
                    foreach (long id in g.StudentIds)
                    {
                        // Ids that are missing, or that belong to pupils marked Deleted, are left
                        // out of the summary.
                        if (!byId.TryGetValue(id, out Students st)) continue;
                        var ms = marksOf[(id, g.Id)].Where(m => m.Date >= from && m.Date <= to).ToList();
                        double w = ms.Sum(m => Services.PivotReports.MarkWeight(m, formW));
                        // Weighted mean rounded to two places. For example, a 5 with weight 2 and
                        // a 3 with weight 1 give (10 + 3) / 3 = 4.333, which becomes 4.33. With
                        // zero total weight the average is 0.
                        double avg = w > 0 ? Math.Round(ms.Sum(m => m.Name * Services.PivotReports.MarkWeight(m, formW)) / w, 2, MidpointRounding.AwayFromZero) : 0;
                        var sp = new Spisok
                        {
                            Name = period.ID,
                            Tutor = tutors.TryGetValue(g.Id, out string t) ? t : "",
                            Subj = g.SubjectName,
                            Class_ = g.ClassUnitName,
                            ClassNum = g.ClassLevelId,
                            Student = st.Name,
                            n2 = ms.Count(m => m.Name == 2),
                            n3 = ms.Count(m => m.Name == 3),
                            n4 = ms.Count(m => m.Name == 4),
                            n5 = ms.Count(m => m.Name == 5),
                            avg = avg
                        };
                        int count = sp.n2 + sp.n3 + sp.n4 + sp.n5;
                        // Each mark is weighted by the square of its share of the top mark: 1,
                        // 0.64, 0.36 and 0.16. For example, one 5 and one 4 give (1 + 0.64) / 2 =
                        // 0.82.
                        sp.sou = count == 0 ? 0 : (sp.n5 + 0.64 * sp.n4 + 0.36 * sp.n3 + 0.16 * sp.n2) / count;
                        FinalMark fm = own == null ? null : st.FinalMarks?.FirstOrDefault(f =>
                            f.SubjectId == g.SubjectId && f.AttestationPeriodId == own.Id && !f.IsYearMark);
                        // The stored final mark, its no-mark flag, the average rounded to a whole
                        // number, the count of marks and whether the period is still open go to
                        // PeriodPresence.SpisokBall, which produces the shown mark.
                        sp.ball = PeriodPresence.SpisokBall(fm?.Value ?? 0, fm?.NoMark ?? false,
                            (int)Math.Round(avg, MidpointRounding.AwayFromZero), count, open);
                        list.Add(sp);
                        // A pupil with no marks is flagged only if the group actually held a
                        // lesson in the period. The n2 check counts four or more twos.
                        if (count == 0 && held)
                            errors.Add(Error(sp, KodNoMarks, "Нет отметок за период"));
                        else if (sp.n2 > 3)
                            errors.Add(Error(sp, KodManyTwos, $"Более трёх «2» за период ({sp.n2})"));
                    }
                }
            return list;
        }

        private static Semestr_ Error(Spisok s, int kod, string text)
        {
            return new Semestr_
            {
                Name = s.Name, kod = kod, Student = s.Student, Subj = s.Subj, Class_ = s.Class_,
                ClassNum = s.ClassNum, Tutor = s.Tutor, avg = s.avg, event_ = text
            };
        }

        /// <summary>Учитель группы — тот, кто провёл больше всего её уроков.</summary>
        public static Dictionary<long, string> Tutors(List<Lesson> lessons)
        {
            // Lessons with no teacher name are ignored, so a group taught only by such lessons
            // gets no entry, and BuildSpisok then writes "". On a tie in lesson count, the
            // alphabetically first name wins.
            return lessons.Where(l => !string.IsNullOrWhiteSpace(l.TeacherName))
                .GroupBy(l => l.GroupId)
                .ToDictionary(g => g.Key, g => g.GroupBy(l => l.TeacherName)
                    .OrderByDescending(t => t.Count()).ThenBy(t => t.Key).First().Key);
        }

        /// <summary>Период из расписания аттестации группы, удовлетворяющий условию.</summary>
        public static Period PeriodOf(Group g, List<AttestationPeriod> attestations, Func<Period, bool> match)
        {
            // A group tied to a schedule id searches only that schedule. A group without one
            // searches every schedule and takes the first match in list order.
            return (attestations ?? new List<AttestationPeriod>())
                .Where(a => a.Periods != null && (!g.AttestationPeriodsScheduleId.HasValue || a.Id == g.AttestationPeriodsScheduleId.Value))
                .SelectMany(a => a.Periods)
                .FirstOrDefault(match);
        }

        /// <summary>Ученики, кроме выбывших, по id.</summary>
        public static Dictionary<long, Students> Pupils(List<Students> students)
        {
            // When an id appears more than once among non-deleted pupils, the first record is
            // kept.
            return students.Where(s => !s.Deleted).GroupBy(s => s.Id).ToDictionary(g => (long)g.Key, g => g.First());
        }
    }
}
