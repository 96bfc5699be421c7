/*
 * Checks CurriculumAnalysisModule.Analyze, which picks a curriculum plan for each class and
 * compares the plan's weekly hours per subject with the lessons held. It returns one row per
 * class, subject and week that deviates. Plan builds three-week plans with the same hours every
 * week, and G builds groups whose ClassLevelId equals the class number. Lessons gives each group
 * one lesson every weekday of the first two weeks only, five a week, so the third week has no
 * lessons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace JournalWork.Tests
{
    /// <summary>CurriculumAnalysisModule: which plan a class follows and which weeks are judged.</summary>
    public class CurriculumTests
    {
        private static readonly DateTime Mon = new DateTime(2024, 9, 2);

        private static CurriculaPlan Plan(long id, string name, params (long subject, int hours)[] subjects) => new CurriculaPlan
        {
            Id = id, Name = name,
            Weeks = new List<(DateTime, DateTime)> { (Mon, Mon.AddDays(6)), (Mon.AddDays(7), Mon.AddDays(13)), (Mon.AddDays(14), Mon.AddDays(20)) },
            Subjects = subjects.Select(s => new CurriculaSubject { SubjectId = s.subject, Name = "Предмет " + s.subject, Hours = new List<int> { s.hours, s.hours, s.hours } }).ToList()
        };

        private static Group G(long id, long subject, long cls, long[] plans, params long[] students) => new Group
        {
            Id = id, SubjectId = subject, ClassUnitId = cls, ClassUnitName = cls + "-А", ClassLevelId = (int)cls,
            ParallelCurriculumIds = plans.ToList(), StudentIds = students.ToList()
        };

        // One lesson a day, Monday to Friday, for the two first weeks only.
        private static List<Lesson> Lessons(params long[] groups) =>
            groups.SelectMany(g => Enumerable.Range(0, 12).Where(d => d % 7 < 5)
                .Select(d => new Lesson { GroupId = g, IsoDateTime = Mon.AddDays(d), LessonNumber = 1 })).ToList();

        [Fact]
        public void ClassFollowsItsPupilsMostFrequentPlan_TiesToTheSmallerId()
        {
            // Plan 7 sets 4 hours for subject 1 and plan 4 sets 5.
            var plans = new List<CurriculaPlan> { Plan(7, "10 А Технологический", (1, 4)), Plan(4, "10 А (гум.) Гуманитарный", (1, 5)) };
            var groups = new List<Group>
            {
                G(1, 1, 10, new long[] { 4, 7 }, 1, 2),   // pupils 1 and 2 vote for both plans once
                G(2, 1, 11, new long[] { 7 }, 3)
            };

            var list = CurriculumAnalysisModule.Analyze(plans, groups, Lessons(1, 2));

            // Class 10 takes plan 4 (5 hours), class 11 plan 7 (4 hours); both teach 5 a week.
            Assert.Equal(new[] { "11-А:4/5" }, list.Select(d => $"{d.ClassName}:{d.Planned}/{d.Actual}").Distinct());
            Assert.Equal(2, list.Count);   // the third week lies beyond the lessons and is not judged
            // Class 10 matches plan 4 and gives no row. Class 11's excess shows as the signed text
            // +1 with the type Лишний.
            Assert.Equal(("+1", "Лишний"), (list[0].DeltaStr, list[0].ErrorType));
            // For this name ProfileName returns the closing word.
            Assert.Equal("Гуманитарный", CurriculumAnalysisModule.ProfileName("10 А (гум.) Гуманитарный"));
        }

        [Fact]
        public void SubjectsWithoutGroups_CountAsZeroOnlyWhenTheClassHasThem_HomeClassesAside()
        {
            // Subject 1 is taught as planned, subject 2 has only an empty group in class 5, and
            // subject 3 has no group at all.
            var plans = new List<CurriculaPlan> { Plan(1, "5 А", (1, 5), (2, 2), (3, 1)) };
            var groups = new List<Group> { G(1, 1, 5, new long[] { 1 }, 1), G(2, 1, 6, new long[] { 1 }, 2) };
            // Group 9 has no plans and no pupils and is passed apart from the taught groups.
            var empty = new List<Group> { G(9, 2, 5, new long[0]) };
            // Class 6 is marked home-based; no row names it.
            var classes = new List<UnitClass> { new UnitClass { Id = 6, HomeBased = true } };

            var list = CurriculumAnalysisModule.Analyze(plans, groups, Lessons(1, 2), classes, empty);

            // Subject 2 shows for class 5 once per judged week with 0 lessons, while subject 3 is
            // not reported.
            Assert.Equal(new[] { "5-А/Предмет 2: 2/0", "5-А/Предмет 2: 2/0" }, list.Select(d => $"{d.ClassName}/{d.SubjectName}: {d.Planned}/{d.Actual}"));
        }
    }
}
