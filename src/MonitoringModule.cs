/*
 * Computes monitoring indicators for a chosen week and attestation period from data lists that
 * callers place in the static fields. Each result goes into the metric of the MonitoringCategory
 * whose Code matches. CalculateAll clears every category's detail, narrows the lessons to the week
 * in lessons_week, and then runs the calculators in a fixed order while reporting progress; the
 * week-based calculators read lessons_week, so they depend on that step. Each calculator stores
 * detail rows grouped by teacher and class or group, each with a Value, a Total and a percentage
 * capped at 100, plus overall Value and Total figures. Helpers turn Value/Total pairs into
 * percentages and find the period or semester that overlaps a week.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static JournalWork.SemestrPIAS;
using static JournalWork.TypeReportClass;

namespace JournalWork
{
    public static class MonitoringModule
    {
        /// <summary>
        /// Attestation records per student and subject, matched to the period when Name equals its
        /// ID. The average mark calculator reads this field directly, and four other calculators
        /// get it as an argument from CalculateAll.
        /// </summary>
        public static List<Spisok> semestr;
        /// <summary>
        /// Error records that the fail indicator matches by kod, period name, teacher, subject and
        /// class unit name.
        /// </summary>
        public static List<Semestr_> semestrErrors;
        /// <summary>
        /// Attendance records keyed by ScheduleLessonId. The absence indicator keeps only those
        /// with AbsenceReasonId 3, while the attendance indicator counts every record on a lesson.
        /// </summary>
        public static List<Attendance> attendances;
        public static List<UnitClass> classes;
        /// <summary>
        /// Look-up for each lesson's GroupId. The week calculators take the subject, class unit
        /// name, class level and student ids from the matching group.
        /// </summary>
        public static List<Group> groups;
        public static List<Mark> marks;
        /// <summary>
        /// Full lesson list; CalculateAll copies the week's slice into lessons_week, and the week
        /// calculators only read that slice.
        /// </summary>
        public static List<Lesson> lessons;
        /// <summary>
        /// Each week calculator filters events by date and its own kod: 82 for the lesson plan, 3
        /// for the journal, 88 for marks and 84 for homework.
        /// </summary>
        public static List<Event_> events;
        /// <summary>
        /// Only entries with Deleted false are counted as group members.
        /// </summary>
        public static List<Students> students;
        public static FormSkin form;
        // Предметы, учитываемые при расчётах
        public static HashSet<string> subjects = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
        "русский", "литература", "математика",  "алгебра", "математического анализа", "геометрия",
            "статистика", "биология", "география", "иностранный язык", "информатика",
            "история", "обществознание", "физика", "химия"
        };
        /// <summary>
        /// Lessons whose IsoDateTime lies inside the week, with both ends included. Only
        /// CalculateAll sets it, so a week calculator called on its own uses the slice left by the
        /// last run, or null before any run.
        /// </summary>
        private static List<Lesson> lessons_week;

        /// <summary>
        /// Progress rises by 8 after each of the first ten calculators and jumps from 88 to 100
        /// after the last one. onProgress may be null, in which case nothing is reported.
        /// </summary>
        public static void CalculateAll(WeekPeriod week, ItemRoot period, Action<int> onProgress = null)
        {
            // Details of all categories are reset before any calculator runs, so a category this
            // run does not fill shows no rows from an earlier run; Total and Value are not reset
            // here.
            MonitoringCategories.Categories.ForEach(sl => sl.metric.detail = null);
            lessons_week = lessons.Where(b => b.IsoDateTime >= week.StartDate && b.IsoDateTime <= week.EndDate).ToList();

            // The period calculators and the week calculators are interleaved. Each writes only
            // its own category, so their relative order does not change the results, but all of
            // them must follow the lessons_week assignment.
            CalculateAchievement(period, semestr);
            onProgress?.Invoke(8);
            CalculateSystemFail(period, semestr,semestrErrors);
            onProgress?.Invoke(16);
            CalculateSystemAbsence(week,period);
            onProgress?.Invoke(24);
            CalculateScheduleFill(week);
            onProgress?.Invoke(32);
            CalculateLessonPlan(week);
            onProgress?.Invoke(40);
            CalculateEJournal(week);
            onProgress?.Invoke(48);
            CalculateMarksTimely(week);
            onProgress?.Invoke(56);
            CalculateAttendance(week);
            onProgress?.Invoke(64);
            CalculateHwTimely(week);
            onProgress?.Invoke(72);
            CalculateAvgMark(period);
            onProgress?.Invoke(80);
            CalculateKnowledgeQuality(period, semestr);
            onProgress?.Invoke(88);
            CalculateLearningLevel(period, semestr);
            onProgress?.Invoke(100);
        }


        //Тьюторы имеют возможность мониторинга и контроля за следующими показателями:
        // F1_1.Процент освоения учащимися основных образовательных программ по результатам итоговой аттестации и ГИА(в том числе по каждому предмету)(Успеваемость)
        public static void CalculateAchievement(ItemRoot period, List<Spisok> spisok)
        {
            // F1_1.2.Процент учащихся, обучающихся на «4» и «5» по результатам итоговой аттестации (качество знаний) 
            var category = MonitoringCategories.Categories.FirstOrDefault(c => c.Code == "achievement");
            // Every calculator returns without changes when no category has its code, leaving that
            // category's Total, Value and cleared detail as they were.
            if (category == null) return;

            // A record is kept when Name equals the period ID and its lowercased subject contains
            // any listed subject as a substring, so a longer subject name that includes one of
            // them also passes. The set's case-insensitive comparer plays no part, because Any
            // compares each entry with Contains.
            var query = spisok.Where(m => m.Name == period.ID && subjects.Any(f => m.Subj.ToLower().Contains(f))).ToList();
            // Числитель: (4) и (5)  (q44) 
            int v = query.Sum(m => m.n4 + m.n5);
            // Знаменатель: (2) + (3) + (4) + (5) (q42)
            int t = query.Sum(m => m.n2 + m.n3 + m.n4 + m.n5);

            // One row per period, teacher, subject, class level and class unit. Rows are sorted by
            // teacher, then level, then unit.
            category.metric.detail = query.GroupBy(x => new { x.Name, x.Tutor,x.Subj, x.ClassNum, x.Class_ }).Select(b =>
            {
                // Numerator is the summed count of 4 and 5 grades in the row, and the denominator
                // is the summed count of 2 through 5.
                int q44 = b.Sum(m => m.n4 + m.n5);
                int q42 = b.Sum(m => m.n2 + m.n3 + m.n4 + m.n5);
                // Per-row percentage is 0 when the denominator is 0, 100 when the numerator
                // exceeds it, and otherwise rounded to two places. For n2=1, n3=3, n4=4, n5=2 it
                // is 6/10, which gives 60.00.
                double r = q42 == 0 ? 0 : q44 <= q42 ? Math.Round(((double)q44 / q42 * 100), 2) : 100;
                return new { b.Key.Name, b.Key.Tutor,b.Key.Subj, b.Key.Class_, b.Key.ClassNum, Value = q44, Total = q42, Percentage = r };
            })
                        .OrderBy(x => x.Tutor)
                        .ThenBy(x => x.ClassNum)
                        .ThenBy(x => x.Class_)
                        .ToList<object>();
            // Overall figures come from the whole filtered list, which equals the sum of the row
            // values here because each filtered record falls in exactly one row.
            category.metric.Total = t;
            category.metric.Value = v;
        }
        // F1_1.1.Процент учащихся, имеющих неудовлетворительные результаты по итоговым аттестациям
        public static void CalculateSystemFail(ItemRoot period, List<Spisok> spisok, List<Semestr_> errors)
        {
            var category = MonitoringCategories.Categories.FirstOrDefault(c => c.Code == "system_fail");
            if (category == null) return;
            // Unlike the achievement indicator, this one considers only class levels 5 and up.
            var query = spisok.Where(m => m.Name == period.ID && m.ClassNum >= 5 && subjects.Any(f => m.Subj.ToLower().Contains(f))).ToList();

            // Rows count students rather than grade records. The denominator is distinct Student
            // values in the row, and the numerator is distinct students in errors with kod
            // KodManyTwos for the same period, teacher, subject and class unit name.
            category.metric.detail = query.GroupBy(x => new { x.Name, x.Tutor,x.Subj, x.ClassNum ,x.Class_})
                        .Select(b =>
                        {
                            // Числитель: учащиеся с неудовлетворительными результатами
                            int q44 = errors.Where(m => m.kod == KodManyTwos && m.Name == period.ID && m.Tutor == b.Key.Tutor && m.Subj == b.Key.Subj && m.Class_ == b.Key.Class_).GroupBy(x => new { x.Student}).Count();
                            // Знаменатель: все учащиеся группы
                            
                                int q40 = b.GroupBy(x => new { x.Student}).Count();
                            
                           
                            // Example: 3 failing students out of 25 in the row give 12.00.
                            double r = q40 == 0 ? 0 : q44 <= q40 ? Math.Round(((double)q44 / q40 * 100), 2) : 100;

                            return new { b.Key.Name, b.Key.Tutor,b.Key.Subj, b.Key.Class_, b.Key.ClassNum, Value = q44, Total = q40, Percentage = r };
                        })
                         .OrderBy(x => x.Tutor)
                        .ThenBy(x => x.ClassNum)
                        .ThenBy(x => x.Class_)
                        .ToList<object>();
            // Overall figures sum the row counts, so a student who appears in several subject rows
            // is counted once per row.
            category.metric.Total = category.metric.detail.Sum(sl => sl.Total);
            category.metric.Value = category.metric.detail.Sum(sl => sl.Value);
        }

      

        // 2.2.3. Процент учащихся, пропустивших занятия по неуважительным причинам
        //Тьюторы имеют возможность мониторинга и контроля за следующими показателями:
        //F2_2.Своевременность и качество заполнения учителем классного журнала(посещаемость):


        public static void CalculateSystemAbsence(WeekPeriod week, ItemRoot period)
        {
            // Detail rows come from this week's lessons grouped by teacher and group, while the
            // overall figures are computed separately from the whole week.
            MonitoringCategory category = MonitoringCategories.Categories.FirstOrDefault(c => c.Code == "system_absence");
            if (category == null) return;

            // 1. Получаем детализированные данные по учителям и группам
            List<object> detailsList = lessons_week
           .GroupBy(b => new { TeacherName = b.TeacherName, GroupId = b.GroupId })
           .Select(b =>
           {
               // The group found by id supplies both the member list for the denominator and the
               // subject and class fields of the row.
               Group group = groups
                   .FirstOrDefault(g => g.Id == b.Key.GroupId);

               List<long> studentIds = group?.StudentIds;

               // Denominator is group members who are present in students and not deleted; ids
               // without a matching student are not counted.
               int totalStudents = students
                   .Where(sl => studentIds.Contains(sl.Id) && !sl.Deleted)
                   .Count();

               List<long> lessonIds = b.Select(x => x.Id).ToList();
               // Считаем учащихся, отсутствовавших по неуважительной причине
               int q24 = attendances
                   .Where(sl => lessonIds.Contains(sl.ScheduleLessonId) && sl.AbsenceReasonId == 3)
                   .GroupBy(x => new { x.StudentProfileId })
                   .Count();

               // Example: 2 absent students in a group of 25 give 8.00.
               double percentage = totalStudents == 0 ? 0 : q24 <= totalStudents ? Math.Round(((double)q24 / totalStudents * 100), 2) : 100;

               // Name holds the week's text rather than the period, because this indicator is
               // weekly.
               return new
               {
                   Name = week.ToString(),
                   Tutor = b.Key.TeacherName,
                   Subj = group.SubjectName,
                   Class_ = group.ClassUnitName,
                   ClassNum = group.ClassLevelId,
                   Value = q24,
                   Total = totalStudents,
                   Percentage = percentage,
               };
           })
            .OrderBy(x => x.Tutor)
            .ThenBy(x => x.ClassNum)
            .ThenBy(x => x.Class_).ToList<object>();

           List<long> lessonIds_ = lessons_week.Select(x => x.Id).ToList();
            List<long> groupIds_ = lessons_week.Select(x => x.GroupId).Distinct().ToList();
          // Overall denominator is distinct non-deleted students who belong to any group with a
          // lesson this week. A student in several groups counts once here, although each group's
          // row counts them.
          int q15 = students
        .Where(m =>
            !m.Deleted &&
            groups
                .Where(g => groupIds_.Contains(g.Id))
                .Any(g => g.StudentIds.Contains(m.Id))
        )
        .Select(x => x.Id)
        .Distinct().Count();

            // Overall numerator counts distinct absent students across all week lessons, so it is
            // not the sum of the row values.
            int q24 = attendances
                .Where(sl => lessonIds_.Contains(sl.ScheduleLessonId) && sl.AbsenceReasonId == 3)
                .GroupBy(x => new { x.StudentProfileId })
                .Count();

            category.metric.detail = detailsList;
            category.metric.Total = q15;
            category.metric.Value = q24;
        }

        // 1.3.5. Процент полноты заполнения календарно-тематического планирования

        public static void CalculateScheduleFill(WeekPeriod week)
        {
            MonitoringCategory category = MonitoringCategories.Categories.FirstOrDefault(c => c.Code == "schedule_fill");
            if (category == null) return;


            // Rows are per class (level and unit name) and are built from all groups, so a class
            // with no lessons this week still appears, showing 0 of 8.
            List<object> detailsList = groups
                .GroupBy(x => new { x.ClassLevelId, x.ClassUnitName })
                .Select(b =>
                {
                    var groupSet = new HashSet<long>(b.Select(x => x.Id));

                    // Counts the week lessons of any group belonging to the class.
                    int q35 = lessons_week.Count(m => groupSet.Contains(m.GroupId));
                    // Denominator is 8 when the class has 7 or fewer lessons and otherwise equals
                    // the count. So 5 lessons give 5/8 = 62.50, and 12 lessons give 12/12 = 100.
                    int q34 = q35 > 7 ? q35 : 8;
                    double r = q34 == 0 ? 0 : q35 <= q34 ? Math.Round(((double)q35 / q34 * 100), 2) : 100;
                    // Tutor carries the class unit name while Subj and Class_ are empty, so
                    // sorting by Class_ leaves rows of the same level in grouping order.
                    return new
                    {
                        Name = week.ToString(),
                        Tutor = b.Key.ClassUnitName,
                        ClassNum = b.Key.ClassLevelId,
                        Subj = "",
                        Class_ = "",
                        Value = q35,
                        Total = q34,
                        Percentage = r
                    };
                }).
                OrderBy(x => x.ClassNum).
                ThenBy(x => x.Class_)
                .ToList<object>();
            category.metric.detail = detailsList;
            // Overall figures are sums over the class rows, so every class adds at least 8 to the
            // Total.
            category.metric.Total = category.metric.detail.Sum(b => b.Total);
            category.metric.Value = category.metric.detail.Sum(b => b.Value);
        }

        //2.2.1. Наличие календарно-тематического планирования Менее 95% всех учебных предметов	1 балл
        //(q125)Общее количество учебных предметов, обучающихся в волонтерство  (Значения берутся из электронного журнала)
        //(q126)ИСКЛЮЧИТЬ записи по количество учебных предметов,обучающихся в волонтерство , в которых не заполнено календарно-тематическое планирование

        public static void CalculateLessonPlan(WeekPeriod week)
        {

            var category = MonitoringCategories.Categories.FirstOrDefault(c => c.Code == "lesson_plan");
            if (category == null) return;
            // Keeps only kod 82 events whose date falls inside the week, with both ends included.
            var query = events.Where(b => b.dt >= week.StartDate && b.dt <= week.EndDate
              && b.kod == 82
            ).ToList();



            category.metric.detail = lessons_week
                 .GroupBy(x => new { x.GroupId, x.TeacherName })
                 .Select(b =>
                 {
                     // Each row takes its subject, class unit name and level from the group with
                     // the lesson's GroupId.
                     var gr = groups.Where(m => m.Id == b.Key.GroupId).First();
                     int q127 = b.Count();
                     // Each lesson of the group without a topic that a matching event flags is
                     // removed from the filled count. Events carry no group id, so they match on
                     // subject, teacher, class unit name and the lesson's day, and another group's
                     // event never removes a lesson twice. For example, 5 lessons with 1 event
                     // leave 4, which is 80.0.
                     int q126 = q127 - b.Count(l => string.IsNullOrWhiteSpace(l.LessonName) && query
                        .Any(sl => sl.dt >= week.StartDate && sl.dt <= week.EndDate
                              && sl.kod == 82
                              && sl.Subj == gr.SubjectName
                              && sl.Tutor == b.Key.TeacherName
                              && sl.Class_ == gr.ClassUnitName
                              && sl.dt.Date == l.IsoDateTime.Date
                        ));
                     // q126 can never exceed q127, because it is q127 minus a non-negative count,
                     // so the cap branch is not reached here.
                     double r = q127 == 0 ? 0 : q126 <= q127 ? Math.Round(((double)q126 / q127 * 100), 2) : 100;
                     return new
                     {
                         Name = week.ToString(),
                         Tutor = b.Key.TeacherName,
                         Subj = gr.SubjectName,
                         Class_ = gr.ClassUnitName,
                         ClassNum = gr.ClassLevelId,
                         Value = q126,
                         Total = q127,
                         Percentage = r
                     };

                 })
                 .OrderBy(x => x.Tutor)
                .ThenBy(x => x.ClassNum)
                .ThenBy(x => x.Class_)
                .ToList<object>();

            // Overall figures do not sum the rows. Total is every week lesson, and Value subtracts
            // every kod 82 event of the week whether or not it matched a lesson, so an unmatched
            // event still lowers the overall value.
            category.metric.Total = lessons_week.Count;
            category.metric.Value = lessons_week.Count - query.Count();
        }

        //2.2.2. Своевременность заполнение электронного журнала ≥ 95% всех уроков	1 балл
        //(q135)Общее количество уроков (Значения берутся из электронного журнала)
        //(q136)ИСКЛЮЧИТЬ уроков, когда не заполнен электронный журнал

        public static void CalculateEJournal(WeekPeriod week)
        {
            var category = MonitoringCategories.Categories.FirstOrDefault(c => c.Code == "e_journal");
            if (category == null) return;
            // Keeps only kod 3 events whose date falls inside the week.
            var query = events.Where(b => b.dt >= week.StartDate && b.dt <= week.EndDate
              && b.kod == 3
            ).ToList();
            category.metric.detail = lessons_week
                 .GroupBy(x => new { x.TeacherName, x.GroupId })
                 .Select(b =>
                 {
                     var gr = groups.Where(m => m.Id == b.Key.GroupId).First();
                     int q135 = b.Count();
                     // Unlike the lesson plan, events here are not tied to a lesson day or a
                     // missing topic. Every kod 3 event with the group's subject, teacher and
                     // class unit name lowers the count by one, so 4 lessons and 1 matching event
                     // give 3/4 = 75.00.
                     int q136 = q135 - query
                        .Where(sl => sl.dt >= week.StartDate && sl.dt <= week.EndDate
                              && sl.kod == 3
                              && sl.Subj == gr.SubjectName
                              && sl.Tutor == b.Key.TeacherName
                              && sl.Class_ == gr.ClassUnitName
                        )
                        .Count();
                     double r = q135 == 0 ? 0 : q136 <= q135 ? Math.Round(((double)q136 / q135 * 100), 2) : 100;
                     return new
                     {
                         Name = week.ToString(),
                         Tutor = b.Key.TeacherName,
                         Subj = gr.SubjectName,
                         Class_ = gr.ClassUnitName,
                         ClassNum = gr.ClassLevelId,
                         Value = q136,
                         Total = q135,
                         Percentage = r
                     };
                 })
                 .OrderBy(x => x.Tutor)
                .ThenBy(x => x.ClassNum)
                .ThenBy(x => x.Class_)
                .ToList<object>();
            // As with the lesson plan, overall Total is all week lessons and Value subtracts all
            // kod 3 events of the week rather than summing the rows.
            category.metric.Total = lessons_week.Count;
            category.metric.Value = lessons_week.Count - query.Count();
        }

        // 2.2.3. Своевременность и качество выставленных учителем оценок 

        public static void CalculateMarksTimely(WeekPeriod week)
        {
            var category = MonitoringCategories.Categories.FirstOrDefault(c => c.Code == "marks_timely");
            if (category == null) return;
            // Keeps only kod 88 events whose date falls inside the week.
            var query = events.Where(b => b.dt >= week.StartDate && b.dt <= week.EndDate
               && b.kod == 88
            ).ToList();
            category.metric.detail = lessons_week
                 .GroupBy(x => new { x.TeacherName, x.GroupId })
                 .Select(b =>
                 {
                     var gr = groups.Where(m => m.Id == b.Key.GroupId).First();
                     List<long> lessonIds = b.Select(x => x.Id).ToList();

                     // Total is the number of marks on the pair's week lessons, not the number of
                     // lessons.
                     int q135 = marks.Count(m => lessonIds.Contains(m.ScheduleLessonId));
                     // Each matching kod 88 event takes one mark off, so 10 marks and 2 events
                     // give 8/10 = 80.00.
                     int q136 = q135 - query
                        .Where(sl => sl.dt >= week.StartDate && sl.dt <= week.EndDate
                              && sl.kod == 88
                              && sl.Subj == gr.SubjectName
                              && sl.Tutor == b.Key.TeacherName
                              && sl.Class_ == gr.ClassUnitName
                        )
                        .Count();
                     double r = q135 == 0 ? 0 : q136 <= q135 ? Math.Round(((double)q136 / q135 * 100), 2) : 100;
                     return new
                     {

                         Name = week.ToString(),
                         Tutor = b.Key.TeacherName,
                         Subj = gr.SubjectName,
                         Class_ = gr.ClassUnitName,
                         ClassNum = gr.ClassLevelId,
                         Value = q136,
                         Total = q135,
                         Percentage = r
                     };
                 })
                 .Where(sl => sl.Total > 0)
                 .OrderBy(x => x.Tutor)
                .ThenBy(x => x.ClassNum)
                .ThenBy(x => x.Class_)
                .ToList<object>();
            // Rows with no marks are dropped before sorting, and the overall figures are the sums
            // over the remaining rows.
            category.metric.Total = category.metric.detail.Sum(sl => sl.Total);
            category.metric.Value = category.metric.detail.Sum(sl => sl.Value);
        }

        // 2.2.4. Своевременность и качество заполнения учителем классного журнала(посещаемость) 

        public static void CalculateAttendance(WeekPeriod week)
        {
            var category = MonitoringCategories.Categories.FirstOrDefault(c => c.Code == "attendance");
            if (category == null) return;

            List<object> details = lessons_week
                 .GroupBy(x => new { GroupId = x.GroupId, TeacherName = x.TeacherName })
                 .Select(b =>
                 {
                     // Получаем учеников соответствующих группы
                     Group group = groups
                         .FirstOrDefault(g => g.Id == b.Key.GroupId)
                        ;
                     List<long> studentIds = group?.StudentIds
                        ;
                     // Counts the group's non-deleted members, in the same way as the absence
                     // indicator.
                     int totalStudents = students
                         .Where(sl => studentIds.Contains(sl.Id) && !sl.Deleted)
                         .Count()
                        ;
                     List<long> lessonIds = b.Select(x => x.Id).ToList();
                     // Expected records are one per member per lesson, so 20 students and 3
                     // lessons give 60.
                     totalStudents = totalStudents * lessonIds.Count // Умножаем на количество уроков
                       ;
                     // Value is expected records minus all attendance records on those lessons,
                     // whatever their reason. With 6 records, the row shows 54/60 = 90.00.
                     int q24 = totalStudents - attendances
                         .Where(sl => lessonIds.Contains(sl.ScheduleLessonId))
                         .Count();

                     double percentage = totalStudents == 0 ? 0 : q24 <= totalStudents ? Math.Round(((double)q24 / totalStudents * 100), 2) : 100;
                     return new
                     {

                         Name = week.ToString(),
                         Tutor = b.Key.TeacherName,
                         Subj = group.SubjectName,
                         Class_ = group.ClassUnitName,
                         ClassNum = group.ClassLevelId,
                         Value = q24,
                         Total = totalStudents,
                         Percentage = percentage
                     };
                 })
                 .OrderBy(x => x.Tutor)
                .ThenBy(x => x.ClassNum)
                .ThenBy(x => x.Class_)
                .ToList<object>();
            category.metric.detail = details;
            // Overall figures sum the rows, so the Total is the week's expected student-lesson
            // records across all groups.
            category.metric.Total = category.metric.detail.Sum(sl => sl.Total);
            category.metric.Value = category.metric.detail.Sum(sl => sl.Value);
        }

        //2.2.5. Своевременность и качество заполнение заполнения домашнего задания



        public static void CalculateHwTimely(WeekPeriod week)
        {
            var category = MonitoringCategories.Categories.FirstOrDefault(c => c.Code == "hw_timely");
            if (category == null) return;
            // Keeps only kod 84 events whose date falls inside the week.
            var query = events.Where(b => b.dt >= week.StartDate && b.dt <= week.EndDate
               && b.kod == 84
            ).ToList();
            category.metric.detail = lessons_week
                 .GroupBy(x => new { x.TeacherName, x.GroupId })
                 .Select(b =>
                 {
                     var gr = groups.Where(m => m.Id == b.Key.GroupId).First();
                     int q135 = b.Count();
                     // Uses the same subtraction as the journal indicator, with kod 84 events
                     // taken off the lesson count of the teacher and group pair.
                     int q136 = q135 - query
                        .Where(sl => sl.dt >= week.StartDate && sl.dt <= week.EndDate
                              && sl.kod == 84
                              && sl.Subj == gr.SubjectName
                              && sl.Tutor == b.Key.TeacherName
                              && sl.Class_ == gr.ClassUnitName
                        )
                        .Count();
                     double r = q135 == 0 ? 0 : q136 <= q135 ? Math.Round(((double)q136 / q135 * 100), 2) : 100;
                     return new
                     {

                         Name = week.ToString(),
                         Tutor = b.Key.TeacherName,
                         Subj = gr.SubjectName,
                         Class_ = gr.ClassUnitName,
                         ClassNum = gr.ClassLevelId,
                         Value = q136,
                         Total = q135,
                         Percentage = r
                     };
                 })
                 .Where(sl => sl.Total > 0)
                 .OrderBy(x => x.Tutor)
                .ThenBy(x => x.ClassNum)
                .ThenBy(x => x.Class_)
                .ToList<object>();
            // Overall Total is all week lessons and Value subtracts all kod 84 events of the week,
            // not the row sums.
            category.metric.Total = lessons_week.Count;
            category.metric.Value = lessons_week.Count - query.Count();
        }

        //1.3.3. Средняя оценка учащихся по предмету на урочной части 

        public static void CalculateAvgMark(ItemRoot period)
        {
            MonitoringCategory category = MonitoringCategories.Categories.FirstOrDefault(c => c.Code == "avg_mark");
            if (category == null) return;

            // Получаем данные для урочной части
            List<Spisok> uroki = semestr.
            Where(m => m.Name == period.ID && m.ClassNum >= 5
            && subjects.Any(f => m.Subj.ToLower().Contains(f))
            && m.avg > 0 ).ToList();

            // Reads the semestr field rather than a parameter. Records need class level 5 or up, a
            // listed subject and avg above 0, so records without an average do not pull a row
            // down.
            category.metric.detail = uroki
                .GroupBy(x => new { x.Name, x.Tutor, x.Subj, x.ClassNum, x.Class_ })
                    .Select(b =>
                    {
                        // The scale maximum of 5 serves as each row's Total.
                        double q43 = 5;
                        // Средний балл по группе
                        double q44 = b.Sum(m => m.avg) / b.Count();
                        // Row percentage is the average as a share of 5, so averages 4.2 and 3.8
                        // give 4.0 and 80.00; an average above 5 is shown as 100.
                        double r = q43 == 0 ? 0 : q44 <= q43 ? Math.Round(q44 / q43 * 100, 2) : 100;

                        return new
                        {
                            Name = b.Key.Name,
                            Tutor = b.Key.Tutor,
                            Subj = b.Key.Subj,
                            Class_ = b.Key.Class_,
                            ClassNum = b.Key.ClassNum,
                            Value = q44,
                            Total = q43,
                            Percentage = r
                        };
                    })
                    .Where(sl => sl.Value != 0)
                    .OrderBy(x => x.Tutor)
                   .ThenBy(x => x.ClassNum)
                   .ThenBy(x => x.Class_)
                    .ToList<object>();
            // Total is fixed at 5 while Value is a mean, so the overall pair is a score out of 5
            // rather than a count ratio.
            category.metric.Total = 5;
            // The overall value is the unweighted mean of the row averages; with no rows it is 0.
            category.metric.Value = category.metric.detail.Count == 0 ? 0 : category.metric.detail.Sum(sl => (double)sl.Value) / category.metric.detail.Count();
        }

        //        2.2.25 %качества: Процентное отношение числа учащихся, обучающихся на «4» и «5», к числу учащихся, обучавшихся в данный период

        public static void CalculateKnowledgeQuality(ItemRoot period, List<Spisok> spisok)
        {
            MonitoringCategory category = MonitoringCategories.Categories.FirstOrDefault(c => c.Code == "knowledge_quality");
            if (category == null) return;

            // 1. Получаем детализированные данные
            List<object> detailsList = spisok.Where(m => m.Name == period.ID
                 && subjects.Any(f => m.Subj.ToLower().Contains(f)))
                .GroupBy(x => new { x.Name, x.Tutor, x.Subj, x.ClassNum, x.Class_ })
                .Select(b =>
                {
                    // Per row, a student counts in the numerator when any of their records in that
                    // row has ball 4 or 5, and the denominator is distinct students in the row.
                    int q22 = b.Where(m => m.ball == 4 || m.ball == 5).GroupBy(x => new { x.Student }).Count();
                    int q21 = b.GroupBy(x => new { x.Student }).Count();
                    // Example: 18 of 24 students give 75.00.
                    double r = q21 == 0 ? 0 : q22 <= q21 ? Math.Round(((double)q22 / q21 * 100), 2) : 100;
                    return new { b.Key.Name, b.Key.Tutor, b.Key.Subj, b.Key.Class_, b.Key.ClassNum, Value = q22, Total = q21, Percentage = r };
                })
                .OrderBy(x => x.Tutor)
                .ThenBy(x => x.ClassNum)
                .ThenBy(x => x.Class_)
                .ToList<object>();

            // Overall figures regroup the same filtered records by student only, across all
            // subjects and teachers.
            var byStudent = spisok
                .Where(m => m.Name == period.ID && subjects.Any(f => m.Subj.ToLower().Contains(f)))
                .GroupBy(x => new { x.Student })
                .ToList();
            // Числитель (v): учащиеся, у которых по всем предметам «4» и «5»
            int v = byStudent.Count(g => g.All(m => m.ball == 4 || m.ball == 5));

            // Знаменатель (t): все учащиеся за период
            int t = byStudent.Count;

            // 2. Заполняем Metric
            category.metric.detail = detailsList; // Детализированные данные
            // Example: a student with balls 5, 4 and 3 in three subjects counts in the first two
            // rows but not in the overall numerator, since every one of their records must be 4 or
            // 5.
            category.metric.Total = t;                 // Знаменатель
            category.metric.Value = v;                 // Числитель
        }

        //        2.2.26 %обученности : Процентное отношение суммы всех оценок(текущих по всем предметам, полученных учащимися в данный период, к количеству всех оценок за рассматриваемый период.

        public static void CalculateLearningLevel(ItemRoot period, List<Spisok> spisok)
        {
            MonitoringCategory category = MonitoringCategories.Categories.FirstOrDefault(c => c.Code == "learning_level");
            if (category == null) return;

            // Общая выборка по периоду и предмету
            var query = spisok
                .Where(m => m.Name == period.ID && subjects.Any(f => m.Subj.ToLower().Contains(f)))
                .ToList();

            // Формируем детализированные данные
            List<object> detailsList = spisok
                .Where(m => m.Name == period.ID && subjects.Any(f => m.Subj.ToLower().Contains(f)) && m.sou > 0)
                .GroupBy(x => new { x.Name, x.Tutor, x.Subj, x.ClassNum, x.Class_ })
                .Select(b =>
                {
                    // Сумма показателей обученности (q22)
                    double q22 = b.Sum(m => m.sou);
                    // Количество записей с ненулевым показателем (q21)
                    int q21 = b.Where(st => st.sou > 0).Count();
                    // Because rows keep only records with sou above 0, q21 is the row's record
                    // count. The percentage is the mean sou times 100 when that mean is at most 1,
                    // otherwise 100, so sou values 0.8 and 0.6 give 1.4/2 = 70.00.
                    double r = q21 == 0 ? 0 : q22 <= q21 ? Math.Round(q22 / q21 * 100, 2) : 100;
                    // Результат
                    return new { b.Key.Name, b.Key.Tutor, b.Key.Subj, b.Key.Class_, b.Key.ClassNum, Value = q22, Total = q21, Percentage = r };
                })
                .OrderBy(x => x.Tutor)
                .ThenBy(x => x.ClassNum)
                .ThenBy(x => x.Class_)
                .ToList<object>();

            // Сумма показателей обученности
            double t = query.Sum(m => m.sou);

            // The overall count includes only positive sou, while the sum above adds every record
            // of the query, including any whose sou is zero or negative.
            int v = query.Where(st => st.sou > 0).Count();
            // Заполняем Metric
            category.metric.detail = detailsList;
            // Here v holds the record count and goes to Total, while t holds the sou sum and goes
            // to Value.
            category.metric.Total = v;                 // Знаменатель
            category.metric.Value = t;                 // Числитель
        }


        public static double CalculatePercentage(double value, double total)
        {
            // A zero total gives 0 instead of a division. Unlike the row formulas, there is no cap
            // at 100, so 12 of 8 gives 150.
            if (total == 0) return 0;
            // Example: 3 of 8 gives 37.5.
            return Math.Round((value / total) * 100, 2);
        }

        /// <summary>
        /// Builds a new dictionary with the same keys, each mapped through CalculatePercentage on
        /// its Value and Total. The input is left unchanged, and an empty input gives an empty
        /// result.
        /// </summary>
        public static Dictionary<string, double> AnalyzeMetrics(Dictionary<string, MetricValue> metrics)
        {
            var analysis = new Dictionary<string, double>();

            foreach (var metric in metrics)
            {
                analysis[metric.Key] = CalculatePercentage(
                    metric.Value.Value,
                    metric.Value.Total
                );
            }

            return analysis;
        }
    

    
    /// <summary>
    /// Returns the first period in list order whose dates overlap the week, with both bounds
    /// inclusive, so a period ending on the week's first day still matches. Null arguments or no
    /// overlap give null.
    /// </summary>
    public static Period GetAttestationPeriodByDate(WeekPeriod week, List<Period> periods)
        {
            if (week == null || periods == null) return null;

            return periods.FirstOrDefault(period =>
                week.StartDate <= period.EndDate && week.EndDate >= period.BeginDate);
        }

        /// <summary>
        /// Flattens the Periods lists of all attestation periods in order, skipping null lists,
        /// then applies the same inclusive overlap test and returns the first match or null.
        /// </summary>
        public static Period GetAttestationPeriodByDate(WeekPeriod week, List<AttestationPeriod> attestationPeriods)
        {
            if (week == null || attestationPeriods == null) return null;

            return attestationPeriods
                .Where(att => att.Periods != null)
                .SelectMany(att => att.Periods)
                .FirstOrDefault(period =>
                    week.StartDate <= period.EndDate && week.EndDate >= period.BeginDate);
        }


        /// <summary>
        /// Scans the collection in order and returns the first item whose dt1 to dt2 range overlaps
        /// the week, both ends inclusive, or null when the week is null or nothing overlaps.
        /// </summary>
        public static ItemRoot GetSemestrByDate(WeekPeriod week, RootCollection lst)
        {
            if (week == null) return null;
            foreach (ItemRoot item in lst)
            {
                if (week.StartDate <= item.dt2 && week.EndDate >= item.dt1)
                {
                    return item;
                }
            }
            return null;
        }
    }
}
