/*
 * Checks PivotReports' DataTable pivots: weighted mark averages per subject, optionally split by
 * period, and the statement of period and year finals. It also checks the ordering of class names.
 * Shared fixtures bind algebra to schedule 50 (АП1 from September to December, АП2 from January to
 * May) and physics to schedule 60, which has one year-long period.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using JournalWork.Services;
using Xunit;

namespace JournalWork.Tests
{
    /// <summary>PivotReports: the weighted averages and the period cells of both workbooks.</summary>
    public class PivotReportsTests
    {
        /// <summary>
        /// Pupil with an id, a class name and the given finals.
        /// </summary>
        private static Students Pupil(int id, string cls, params FinalMark[] finals) => new Students
        {
            Id = id, Name = "Ученик " + id, class_unit = new ClassUnit { Name = cls }, FinalMarks = finals.ToList()
        };

        private static readonly List<Group> Groups = new List<Group>
        {
            new Group { Id = 1, SubjectId = 10, SubjectName = "Алгебра", AttestationPeriodsScheduleId = 50 },
            new Group { Id = 2, SubjectId = 20, SubjectName = "Физика", AttestationPeriodsScheduleId = 60 }
        };

        private static readonly List<AttestationPeriod> Periods = new List<AttestationPeriod>
        {
            new AttestationPeriod
            {
                Id = 50,
                Periods = new List<Period>
                {
                    new Period { Id = 1, Name = "АП1", BeginDate = new DateTime(2024, 9, 1), EndDate = new DateTime(2024, 12, 31) },
                    new Period { Id = 2, Name = "АП2", BeginDate = new DateTime(2025, 1, 1), EndDate = new DateTime(2025, 5, 31) }
                }
            },
            new AttestationPeriod
            {
                Id = 60,
                Periods = new List<Period> { new Period { Id = 3, Name = "2 период", BeginDate = new DateTime(2024, 9, 1), EndDate = new DateTime(2025, 5, 31) } }
            }
        };

        /// <summary>
        /// Months 9 to 12 are dated 2024 and the rest 2025. A default October mark therefore lands
        /// in АП1, and a March mark in АП2 of schedule 50.
        /// </summary>
        private static Mark M(int student, long group, int value, int? weight = null, long form = 0, int month = 10) => new Mark
        {
            StudentProfileId = student, GroupId = group, Name = value, Weight = weight, ControlFormId = form,
            Date = new DateTime(month >= 9 ? 2024 : 2025, month, 15)
        };

        [Fact]
        public void Average_WeighsEachMarkByItsOwnWeightThenItsFormsThenOne()
        {
            var marks = new List<Mark>
            {
                M(1, 1, 5, weight: 3, form: 7),  // own weight 3 wins over the form's 2
                M(1, 1, 2, form: 7),             // the form's weight 2
                M(1, 1, 4, weight: 0),           // weight 0 counts as 1
                M(1, 1, 1), M(1, 1, 6),          // outside 2–5: ignored
                M(1, 99, 5)                      // unknown group: ignored
            };
            var forms = new List<ControlForm> { new ControlForm { Id = 7, Weight = 2 } };

            // A null class list and false for the per-period split give one overall average per
            // subject.
            DataTable t = PivotReports.BuildAveragePivot(new List<Students> { Pupil(1, "9-А") }, Groups, Periods,
                marks, null, false, forms);

            // (5·3 + 2·2 + 4·1) / 6 = 3.8333…
            Assert.Equal(3.83, (double)t.Rows[0]["Алгебра"]);
            // The overall average equals algebra's because algebra is the only subject with
            // counted marks.
            Assert.Equal(3.83, (double)t.Rows[0]["Средний по всем"]);
            // A subject gets a column only when it has marks.
            Assert.False(t.Columns.Contains("Физика"));
            // Mark weight 3 is enough even with no control forms passed.
            Assert.True(PivotReports.HasWeights(marks, null));
            // A weight of 0 and no forms with a weight give false.
            Assert.False(PivotReports.HasWeights(new List<Mark> { M(1, 1, 5, weight: 0) }, new List<ControlForm>()));
        }

        [Fact]
        public void AveragePerPeriod_UsesThePeriodsOfTheGroupsSchedule()
        {
            // Pupil 1 has algebra 5 in October and 4 in November, so АП1 averages (5 + 4) / 2 =
            // 4.50, and has physics 3 in March. Pupil 2 is in 9-Б.
            var marks = new List<Mark> { M(1, 1, 5, month: 10), M(1, 1, 4, month: 11), M(1, 2, 3, month: 3), M(2, 2, 5, month: 3) };

            DataTable t = PivotReports.BuildAveragePivot(new List<Students> { Pupil(1, "9-А"), Pupil(2, "9-Б") }, Groups, Periods,
                marks, new[] { "9-а" }, true);

            Assert.Single(t.Rows);
            // One slot per period, in order, with "-" where the period has no marks.
            Assert.Equal("4.50/-", t.Rows[0]["Алгебра"]);
            // Physics runs on schedule 60, whose only period is АП2.
            Assert.Equal("-/3.00", t.Rows[0]["Физика"]);
        }

        [Fact]
        public void Statement_ShowsPeriodFinalsThenTheYearMark()
        {
            // Algebra has АП1 marked as no mark despite its value, a 3 for АП2, and a year mark
            // with academic debt. Physics has an unattested period 3 and a 5 for period 999, which
            // no schedule contains. Subject 30 has no group.
            var pupil = Pupil(1, "9-А",
                new FinalMark { SubjectId = 10, AttestationPeriodId = 1, Value = 4, NoMark = true },
                new FinalMark { SubjectId = 10, AttestationPeriodId = 2, Value = 3 },
                new FinalMark { SubjectId = 10, IsYearMark = true, AcademicDebt = true },
                new FinalMark { SubjectId = 20, AttestationPeriodId = 3, Attested = false },
                new FinalMark { SubjectId = 20, AttestationPeriodId = 999, Value = 5 },
                new FinalMark { SubjectId = 30, AttestationPeriodId = 1, Attested = true });
            var gone = Pupil(2, "9-А", new FinalMark { SubjectId = 10, AttestationPeriodId = 1, Value = 5 });
            gone.Deleted = true;

            // Deleted pupils are dropped, and subject 30, having no group, gets no column.
            DataTable t = PivotReports.BuildVedomostPivot(new List<Students> { pupil, gone }, Groups, Periods, null);

            Assert.Single(t.Rows);
            Assert.Equal(new[] { "ФИО", "Класс", "Алгебра", "Физика" }, t.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            // Period slots are joined by "/", and the year mark follows after " | ". NoMark shows
            // as "б/о" instead of the value 4, and academic debt shows as "АЗ".
            Assert.Equal("б/о/3 | АЗ", t.Rows[0]["Алгебра"]);
            // The 5 for the unknown period 999 does not show.
            Assert.Equal("-/н/а", t.Rows[0]["Физика"]);
        }

        [Fact]
        public void AvailableClasses_SortsByTheNumberOfTheClass()
        {
            var list = new List<Students> { Pupil(1, "10-А"), Pupil(2, "9-Б"), Pupil(3, "9-А"), Pupil(4, "Спец"), Pupil(5, "9-А") };

            // Class names are distinct and ordered by their number before the letter, so 10-А
            // follows 9-Б; a name without a number comes last.
            Assert.Equal(new[] { "9-А", "9-Б", "10-А", "Спец" }, PivotReports.AvailableClasses(list));
        }
    }
}
