/*
 * Checks the monitoring figures end to end. The first test fills MonitoringModule's static input
 * lists (groups, pupils, lessons, attendance, marks, events, period rows and period errors) and
 * runs CalculateAll for one week and one period. It then reads each category's percent and detail
 * rows back from MonitoringCategories. Because inputs and results are static and shared, later
 * asserts see only the most recent calculation. The other two tests cover MetricValue's comparison
 * with its norm, and the school-week calendar with its lookup of a period by week.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace JournalWork.Tests
{
    /// <summary>MonitoringModule's figures, the metric norms and the school weeks.</summary>
    public class MonitoringTests
    {
        /// <summary>
        /// Monday 2 September 2024. Offsets 0 to 5 fall in the week 1–7 September used below, and
        /// offsets 7 or 8 fall in the following week.
        /// </summary>
        private static readonly DateTime Mon = new DateTime(2024, 9, 2);
        /// <summary>
        /// One teacher name for lessons, events and period rows, so every figure here is counted
        /// under the same teacher.
        /// </summary>
        private const string T = "Учитель А. А.";

        /// <summary>
        /// Lesson of a group held the given number of days after Mon.
        /// </summary>
        private static Lesson L(long id, long group, int day) => new Lesson { Id = id, GroupId = group, IsoDateTime = Mon.AddDays(day), TeacherName = T };
        /// <summary>
        /// Algebra event of class 7-А by the shared teacher. Its kod and day decide which week
        /// figure it lands in, and a day past 5 lies outside the tested week.
        /// </summary>
        private static Event_ E(int kod, int day) => new Event_ { kod = kod, dt = Mon.AddDays(day), Tutor = T, Subj = "Алгебра", Class_ = "7-А" };
        /// <summary>
        /// Period row: the period name, the subject, class and level, the pupil, that pupil's
        /// counts of 2s, 3s, 4s and 5s, then ball, avg and sou.
        /// </summary>
        private static Spisok S(string period, string subj, string cls, int level, string student, int n2, int n3, int n4, int n5, int ball, double avg, double sou) =>
            new Spisok { Name = period, Tutor = T, Subj = subj, Class_ = cls, ClassNum = level, Student = student, n2 = n2, n3 = n3, n4 = n4, n5 = n5, ball = ball, avg = avg, sou = sou };

        /// <summary>
        /// Single throws unless exactly one category carries the code, so a renamed or duplicated
        /// code fails loudly here.
        /// </summary>
        private static double Percent(string code) => MonitoringCategories.Categories.Single(c => c.Code == code).metric.Calculate;

        [Fact]
        public void CalculateAll_WeeklyAndPeriodFigures()
        {
            // Pupil 4 sits in the algebra group but is marked Deleted below, so the figures count
            // only pupils 1 and 2 there.
            MonitoringModule.groups = new List<Group>
            {
                new Group { Id = 1, SubjectName = "Алгебра", ClassUnitName = "7-А", ClassLevelId = 7, StudentIds = new List<long> { 1, 2, 4 } },
                new Group { Id = 2, SubjectName = "Физкультура", ClassUnitName = "7-А", ClassLevelId = 7, StudentIds = new List<long> { 1, 2 } },
                new Group { Id = 3, SubjectName = "Математика", ClassUnitName = "3-А", ClassLevelId = 3, StudentIds = new List<long> { 3 } }
            };
            MonitoringModule.students = new List<Students>
            {
                new Students { Id = 1 }, new Students { Id = 2 }, new Students { Id = 3 }, new Students { Id = 4, Deleted = true }
            };
            // Group 1 has four lessons inside the week (days 0–3) and one on 9 September outside
            // it. Group 2 has two lessons inside, which gives 7-А its six lessons of the week.
            MonitoringModule.lessons = new List<Lesson> { L(11, 1, 0), L(12, 1, 1), L(13, 1, 2), L(14, 1, 3), L(15, 1, 7), L(21, 2, 0), L(22, 2, 1) };
            // Attendance trace: algebra expects 2 pupils × 4 lessons = 8, less the 3 absence
            // records here, which leaves 5. PE adds 2 × 2 = 4. That gives 9 of 12, or 75%.
            MonitoringModule.attendances = new List<Attendance>
            {
                new Attendance { ScheduleLessonId = 11, StudentProfileId = 1, AbsenceReasonId = 3 },
                new Attendance { ScheduleLessonId = 12, StudentProfileId = 1, AbsenceReasonId = 3 },
                new Attendance { ScheduleLessonId = 13, StudentProfileId = 2, AbsenceReasonId = 1 }
            };
            // Two marks on lesson 11 and one on lesson 12; the other lessons of the week have
            // none.
            MonitoringModule.marks = new List<Mark>
            {
                new Mark { ScheduleLessonId = 11 }, new Mark { ScheduleLessonId = 11 }, new Mark { ScheduleLessonId = 12 }
            };
            MonitoringModule.events = new List<Event_> { E(3, 1), E(82, 8), E(88, 0), E(84, 0), E(84, 2) };
            // CalculateAll below gets period АП1, so the АП2 row is left out. Achievement trace:
            // excluding PE, the АП1 rows hold 4 + 4 + 2 = 10 marks, of which 3 + 0 + 2 = 5 are
            // fours or fives, giving 50%. Learning level adds the same three rows' sou, 0.6 + 0.16
            // + 1.0 = 1.76, over 3 rows.
            MonitoringModule.semestr = new List<Spisok>
            {
                S("АП1", "Алгебра", "7-А", 7, "Первый", 0, 1, 2, 1, 4, 4.0, 0.6),
                S("АП1", "Алгебра", "7-А", 7, "Второй", 4, 0, 0, 0, 2, 2.0, 0.16),
                S("АП1", "Физкультура", "7-А", 7, "Первый", 0, 0, 0, 3, 5, 5.0, 1.0),
                S("АП1", "Математика", "3-А", 3, "Третий", 0, 0, 0, 2, 5, 5.0, 1.0),
                S("АП2", "Алгебра", "7-А", 7, "Первый", 0, 0, 0, 9, 5, 5.0, 1.0)
            };
            MonitoringModule.semestrErrors = new List<Semestr_>
            {
                new Semestr_ { Name = "АП1", kod = 11, Tutor = T, Subj = "Алгебра", Class_ = "7-А", ClassNum = 7, Student = "Второй" }
            };
            // 1 September 2024 is a Sunday, so this is one Sunday-to-Saturday week, matching the
            // generator tested below.
            var week = new WeekPeriod { StartDate = new DateTime(2024, 9, 1), EndDate = new DateTime(2024, 9, 7) };
            // Collects every progress value reported; only the last one is checked.
            var progress = new List<int>();

            MonitoringModule.CalculateAll(week, new ItemRoot { ID = "АП1" }, progress.Add);

            Assert.Equal(100, progress.Last());
            Assert.Equal(Math.Round(6.0 / 16 * 100, 2), Percent("schedule_fill"));  // 6 of 8 and 0 of 8
            Assert.Equal(50, Percent("system_absence"));      // one of the two pupils, the deleted one aside
            Assert.Equal(75, Percent("attendance"));          // (2·4 − 3) + (2·2) of 12 expected
            Assert.Equal(Math.Round(5.0 / 6 * 100, 2), Percent("e_journal"));
            Assert.Equal(100, Percent("lesson_plan"));        // the kod 82 lies after the week
            Assert.Equal(Math.Round(2.0 / 3 * 100, 2), Percent("marks_timely"));
            Assert.Equal(Math.Round(4.0 / 6 * 100, 2), Percent("hw_timely"));
            Assert.Equal(50, Percent("achievement"));         // 5 fours and fives of 10 marks, PE aside
            Assert.Equal(50, Percent("system_fail"));         // from the 5th class on
            Assert.Equal(60, Percent("avg_mark"));            // (4 + 2) / 2 of 5
            Assert.Equal(Math.Round(2.0 / 3 * 100, 2), Percent("knowledge_quality"));
            Assert.Equal(Math.Round(1.76 / 3 * 100, 2), Percent("learning_level"));
            // Detail rows are read by property name through reflection, so the test depends only
            // on Tutor, Value and Total being present.
            var schedule = MonitoringCategories.Categories.Single(c => c.Code == "schedule_fill").metric.detail;
            object Get(object row, string name) => row.GetType().GetProperty(name).GetValue(row);
            // Expected in this order: 3-А with none of its 8, then 7-А with 6 of 8.
            Assert.Equal(new[] { "3-А:0/8", "7-А:6/8" }, schedule.Select(d => $"{Get(d, "Tutor")}:{Get(d, "Value")}/{Get(d, "Total")}"));

            // A pupil with a 5 in one subject and a 3 in another is no quality pupil.
            MonitoringModule.CalculateKnowledgeQuality(new ItemRoot { ID = "АП1" }, new List<Spisok>
            {
                S("АП1", "Алгебра", "7-А", 7, "Первый", 0, 0, 0, 1, 5, 5.0, 1.0),
                S("АП1", "Геометрия", "7-А", 7, "Первый", 0, 1, 0, 0, 3, 3.0, 0.36),
                S("АП1", "Алгебра", "7-А", 7, "Второй", 0, 0, 1, 0, 4, 4.0, 0.64)
            });
            // With these rows Первый has a 3 in geometry, so only Второй, whose single mark is a
            // 4, qualifies: 1 of 2 pupils gives 50%.
            Assert.Equal(50, Percent("knowledge_quality"));

            // A second algebra group of the class and teacher, with a topic on the day of group 1's
            // lesson without one, keeps its lesson filled.
            MonitoringModule.groups.Add(new Group { Id = 4, SubjectName = "Алгебра", ClassUnitName = "7-А", ClassLevelId = 7, StudentIds = new List<long>() });
            // Same day as group 1's Monday lesson, but this lesson carries its own topic name.
            MonitoringModule.lessons.Add(new Lesson { Id = 41, GroupId = 4, IsoDateTime = Mon, TeacherName = T, LessonName = "Дроби" });
            MonitoringModule.events.Add(E(82, 0));
            // Without a progress callback; every result is recomputed from the lists as now
            // amended.
            MonitoringModule.CalculateAll(week, new ItemRoot { ID = "АП1" });
            var plan = MonitoringCategories.Categories.Single(c => c.Code == "lesson_plan").metric.detail;
            // Expected for algebra: group 1's four lessons of the week with three counted filled,
            // then group 4's single lesson counted filled.
            Assert.Equal(new[] { "3/4", "1/1" }, plan.Where(d => (string)Get(d, "Subj") == "Алгебра").Select(d => $"{Get(d, "Value")}/{Get(d, "Total")}"));
        }

        /// <summary>
        /// MetricValue takes value, total, a mode (0 for "at least", 1 for "at most") and the norm
        /// in percent.
        /// </summary>
        [Fact]
        public void MetricState_AtLeastAndAtMostIncludeTheLimit()
        {
            // 3 of 4 is 75%, which equals the norm of at least 75, so the limit itself passes.
            Assert.True(new MetricValue(3, 4, 0, 75).getState());
            Assert.False(new MetricValue(2, 4, 0, 75).getState());
            // 1 of 4 is 25%, exactly the "at most 25" limit, so it passes; 2 of 4 (50%) does not.
            Assert.True(new MetricValue(1, 4, 1, 25).getState());
            Assert.False(new MetricValue(2, 4, 1, 25).getState());
            // A zero total still passes an "at most" norm.
            Assert.True(new MetricValue(5, 0, 1, 5).getState());
            // 7 of 4 would be 175% but Calculate caps the value at 100.
            Assert.Equal(100, new MetricValue(7, 4).Calculate);
            Assert.Equal("Не более 5%", new MetricValue(0, 0, 1, 5).Info);
        }

        /// <summary>
        /// Generate fills the static weeks list for the school year that starts in the given year.
        /// </summary>
        [Fact]
        public void Weeks_RunSundayToSaturdayFromTheFirstOfSeptember()
        {
            WeekPeriodsGenerator.Generate(2023);
            List<WeekPeriod> weeks = WeekPeriodsGenerator.weeks;

            // 1 September 2023 is a Friday, so the first week is cut short: Friday to Saturday.
            Assert.Equal((new DateTime(2023, 9, 1), new DateTime(2023, 9, 2)), (weeks[0].StartDate, weeks[0].EndDate));
            Assert.Equal((new DateTime(2023, 9, 3), new DateTime(2023, 9, 9)), (weeks[1].StartDate, weeks[1].EndDate));
            Assert.Equal(new DateTime(2024, 8, 31), weeks.Last().EndDate);
            Assert.Same(weeks[1], WeekPeriodsGenerator.GetWeekByDate(new DateTime(2023, 9, 9)));
            // A time on the final Saturday still belongs to that week, so the end date is compared
            // as the whole day.
            Assert.Same(weeks[1], WeekPeriodsGenerator.GetWeekByDate(new DateTime(2023, 9, 9, 15, 30, 0)));
            var periods = new RootCollection { new ItemRoot { ID = "АП1", dt1 = new DateTime(2023, 9, 1), dt2 = new DateTime(2023, 9, 5) }, new ItemRoot { ID = "АП2", dt1 = new DateTime(2023, 9, 6), dt2 = new DateTime(2023, 12, 1) } };
            // The week 3–9 September straddles both periods; АП1, which holds the week's start, is
            // expected.
            Assert.Equal("АП1", MonitoringModule.GetSemestrByDate(weeks[1], periods).ID);
            Assert.Equal("АП2", MonitoringModule.GetSemestrByDate(weeks[2], periods).ID);
        }
    }
}
