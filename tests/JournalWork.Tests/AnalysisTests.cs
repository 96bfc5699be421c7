/*
 * Checks the journal analysis on small journals built in memory around Monday 2 September 2024. It
 * covers the per-lesson fault codes of TypeReportClass.LessonEvents, the per-period pupil rows and
 * faults of SemestrPIAS.BuildSpisok, how SemestrPIAS merges and picks periods, the homework, tutor
 * and building lists, and GroupBindingCheck. The helpers L, M and H place lessons, marks and
 * homework by a day offset from Mon. Events turns every list left null into an empty one and fixes
 * the analysis date at Mon + 7. Kods reads back the sorted codes of one day.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace JournalWork.Tests
{
    /// <summary>The journal analysis: lesson faults, pupils' period results and faults, periods.</summary>
    public class AnalysisTests
    {
        /// <summary>
        /// A Monday, so offsets 0–4 are Monday to Friday and 7 is the next Monday; every date here
        /// is Mon plus whole days.
        /// </summary>
        private static readonly DateTime Mon = new DateTime(2024, 9, 2);
        /// <summary>
        /// Group 1 (Algebra, class 7-А, pupils 1–3) is the one most tests use; group 2 holds pupil
        /// 4 alone and yields no row in the Spisok test.
        /// </summary>
        private static readonly List<Group> Groups = new List<Group>
        {
            new Group { Id = 1, SubjectId = 10, SubjectName = "Алгебра", ClassLevelId = 7, ClassUnitId = 70, ClassUnitName = "7-А", StudentIds = new List<long> { 1, 2, 3 } },
            new Group { Id = 2, SubjectId = 20, SubjectName = "Чтение", ClassLevelId = 1, ClassUnitId = 10, ClassUnitName = "1-А", StudentIds = new List<long> { 4 } }
        };
        /// <summary>
        /// Form 1 sets no Weight and form 2 weighs 2, so the Spisok average counts a form-2 mark
        /// twice against a form-1 mark.
        /// </summary>
        private static readonly List<ControlForm> Forms = new List<ControlForm>
        {
            new ControlForm { Id = 1, Name = "Устный ответ" },
            new ControlForm { Id = 2, Name = "Контрольная работа", Weight = 2 }
        };

        /// <summary>
        /// Every lesson is lesson 1 of its day with the same teacher and building, so the tutor and
        /// building checks have one expected value.
        /// </summary>
        private static Lesson L(long id, int day, string topic = "Тема", long group = 1) => new Lesson
        {
            Id = id, GroupId = group, IsoDateTime = Mon.AddDays(day), LessonNumber = 1, LessonName = topic,
            TeacherName = "Учитель А. А.", BuildingName = "Корпус 1"
        };

        /// <summary>
        /// Unless set is given, CreatedAt is 10:00 on the mark's own day, well before the 20:00
        /// cut-off the kod 88 test finds.
        /// </summary>
        private static Mark M(long student, long lesson, int value, DateTime? set = null, long form = 1, int day = 0, long group = 1) => new Mark
        {
            StudentProfileId = student, ScheduleLessonId = lesson, GroupId = group, Name = value, ControlFormId = form,
            Date = Mon.AddDays(day), CreatedAt = set ?? Mon.AddDays(day).AddHours(10)
        };

        /// <summary>
        /// Homework given at a lesson, meant for day forDay and set down at the given hour on day
        /// setDay.
        /// </summary>
        private static Homework H(long lesson, int forDay, int setDay, int hour = 12) => new Homework
        {
            ScheduleLessonId = lesson, DateAssignedOn = Mon.AddDays(forDay), CreatedAt = Mon.AddDays(setDay).AddHours(hour)
        };

        /// <summary>
        /// With the analysis date at Mon + 7, lessons from day 7 on are not judged.
        /// </summary>
        private static List<Event_> Events(List<Lesson> lessons, List<Mark> marks = null, List<Homework> hw = null,
            List<Attendance> att = null, List<HomeworkAbsence> none = null)
        {
            return TypeReportClass.LessonEvents(lessons, Groups, marks ?? new List<Mark>(), att ?? new List<Attendance>(),
                hw ?? new List<Homework>(), none ?? new List<HomeworkAbsence>(), Forms, Mon.AddDays(7));
        }

        /// <summary>
        /// Sorting makes the asserts independent of the order in which LessonEvents emits the codes
        /// of one lesson.
        /// </summary>
        private static int[] Kods(List<Event_> events, long day) =>
            events.Where(e => e.dt == Mon.AddDays(day)).Select(e => e.kod).OrderBy(k => k).ToArray();

        [Fact]
        public void Lesson_WithoutMarksAbsencesTopicOrHomework_GivesKods3_82_85()
        {
            // Lesson 1 has only a blank topic; lesson 2 has a mark and homework; lesson 3 has only
            // an absence record and a no-homework record; lesson 4 falls on the analysis date.
            var lessons = new List<Lesson> { L(1, 0, topic: " "), L(2, 1), L(3, 2), L(4, 7) };
            var events = Events(lessons,
                marks: new List<Mark> { M(1, 2, 5, day: 1) },
                att: new List<Attendance> { new Attendance { ScheduleLessonId = 3 } },
                hw: new List<Homework> { H(2, 2, 1) },
                none: new List<HomeworkAbsence> { new HomeworkAbsence { ScheduleLessonId = 3 } });

            // One lesson can carry several codes at once; 3 and 85 are the empty lesson and the
            // missing homework, as the faults export test reads them, which leaves 82 for the
            // blank topic.
            Assert.Equal(new[] { 3, 82, 85 }, Kods(events, 0));
            Assert.Empty(Kods(events, 1));
            // An attendance record alone spares lesson 3 kod 3, and a HomeworkAbsence spares it
            // kod 85.
            Assert.Empty(Kods(events, 2));
            // The lesson on the analysis date is not judged yet.
            Assert.Empty(Kods(events, 7));
            // The Fix check against the hint for 3 holds only if events[0] is the kod 3 event.
            // ClassNum here comes from the group's ClassLevelId, 7.
            Event_ e = events[0];
            Assert.Equal("7-А", e.Class_);
            Assert.Equal(7, e.ClassNum);
            Assert.Equal("Учитель А. А.", e.Tutor);
            Assert.Equal("Корпус 1", e.Building);
            Assert.Equal(Services.RemediationHints.GetHint(3), e.Fix);
        }

        [Fact]
        public void Homework_ForAnotherDayOrSetDownLate_GivesKods83And84()
        {
            // Every lesson gets a mark, so only homework codes can appear; the gap after day 0
            // makes Wednesday the next lesson after lesson 1.
            var lessons = new List<Lesson> { L(1, 0), L(2, 2), L(3, 3), L(4, 4) };
            var marks = lessons.Select(l => M(1, l.Id, 4, day: (l.IsoDateTime - Mon).Days)).ToList();
            var events = Events(lessons, marks, new List<Homework>
            {
                H(1, 1, 0),        // for Tuesday, but the next lesson is Wednesday
                H(2, 3, 3),        // for the next lesson, set down the day after
                H(3, 4, 3, 23),    // in time, late in the evening of the same day
                H(4, 9, 4)         // the last lesson: no next lesson to compare with
            });

            Assert.Equal(new[] { 83 }, Kods(events, 0));
            Assert.Equal(new[] { 84 }, Kods(events, 2));
            // Homework set down at 23:00 on the lesson day still passes, so lateness is judged by
            // the day, not the hour.
            Assert.Empty(Kods(events, 3));
            // Lesson 4 is the last lesson, so its homework for day 9 has no next lesson to be
            // checked against.
            Assert.Empty(Kods(events, 4));
        }

        [Fact]
        public void Mark_ForAListedWorkSetOnAnotherDayOrAfter8pm_GivesKod88()
        {
            var lessons = new List<Lesson> { L(1, 0), L(2, 1), L(3, 2), L(4, 3) };
            // Each lesson gets homework for the next day, set on the lesson day, so no homework
            // code interferes and only kod 88 is in play.
            var hw = lessons.Select(l => H(l.Id, (l.IsoDateTime - Mon).Days + 1, (l.IsoDateTime - Mon).Days)).ToList();
            var events = Events(lessons, new List<Mark>
            {
                M(1, 1, 5, Mon.AddDays(1).AddHours(9), day: 0),           // next day
                M(1, 2, 5, Mon.AddDays(1).AddHours(20).AddMinutes(5), day: 1), // after 20:00
                M(1, 3, 5, Mon.AddDays(2).AddHours(19).AddMinutes(59), day: 2),
                M(1, 4, 5, Mon.AddDays(5), form: 2, day: 3)                // a test: not on the list
            }, hw);

            Assert.Equal(new[] { 88 }, Kods(events, 0));
            Assert.Equal(new[] { 88 }, Kods(events, 1));
            // 19:59 on the lesson day passes while 20:05 fails, so the cut-off lies at 20:00.
            Assert.Empty(Kods(events, 2));
            // Form 2 is not among the works this check covers, so a test mark entered two days
            // late raises nothing.
            Assert.Empty(Kods(events, 3));
        }

        [Fact]
        public void Spisok_CountsWeighsAndGradesEachPupilOfTheGroupPerPeriod()
        {
            // With the analysis date at day 20, АП1 (days 0–13) is closed, АП2 (14–27) is open and
            // АП3 (28–40) has not begun and yields no rows.
            var att = new List<AttestationPeriod>
            {
                new AttestationPeriod
                {
                    Id = 5,
                    Periods = new List<Period>
                    {
                        new Period { Id = 51, Name = "АП1", BeginDate = Mon, EndDate = Mon.AddDays(13) },
                        new Period { Id = 52, Name = "АП2", BeginDate = Mon.AddDays(14), EndDate = Mon.AddDays(27) },
                        new Period { Id = 53, Name = "АП3", BeginDate = Mon.AddDays(28), EndDate = Mon.AddDays(40) }
                    }
                }
            };
            // Pupil 3 is deleted and pupil 4 belongs only to group 2; neither appears in the list.
            var students = new List<Students>
            {
                new Students { Id = 1, Name = "Первый", FinalMarks = new List<FinalMark> { new FinalMark { SubjectId = 10, AttestationPeriodId = 51, Value = 5 } } },
                new Students { Id = 2, Name = "Второй", FinalMarks = new List<FinalMark> { new FinalMark { SubjectId = 10, AttestationPeriodId = 52, NoMark = true } } },
                new Students { Id = 3, Name = "Третий", Deleted = true },
                new Students { Id = 4, Name = "Первоклассник" }
            };
            // Pupil 1's mark of 1 is left out of both the counts and the average. In АП2 the four
            // 2s and a 5 average 13 / 5 = 2.6.
            var marks = new List<Mark>
            {
                M(1, 1, 3, form: 2, day: 1), M(1, 2, 4, day: 2), M(1, 2, 1, day: 2),   // АП1
                M(1, 3, 2, day: 15), M(1, 3, 2, day: 16), M(1, 3, 2, day: 17), M(1, 3, 2, day: 18), M(1, 3, 5, day: 19), // АП2
                M(2, 3, 4, day: 15)
            };
            var lessons = new List<Lesson> { L(1, 1), L(2, 2), L(3, 15) };
            var periods = SemestrPIAS.Periods(att);
            var errors = new List<Semestr_>();

            var spisok = SemestrPIAS.BuildSpisok(periods, Groups, students, marks, lessons, att, Forms, Mon.AddDays(20), errors);

            // Rows run period by period, and within a period pupil 1 comes before pupil 2, which
            // is not alphabetical.
            Assert.Equal(new[] { "АП1/Первый", "АП1/Второй", "АП2/Первый", "АП2/Второй" }, spisok.Select(s => s.Name + "/" + s.Student));
            Spisok first = spisok[0];
            Assert.Equal((0, 1, 1, 0), (first.n2, first.n3, first.n4, first.n5));
            Assert.Equal(3.33, first.avg);                       // (3·2 + 4·1) / 3
            Assert.Equal(5, first.ball);                          // the final mark wins
            // sou is expected at 0.5, the plain mean of two values, with no extra weight for the
            // form-2 mark that avg doubles.
            Assert.Equal((0.36 + 0.64) / 2, first.sou, 6);
            Assert.Equal("Учитель А. А.", first.Tutor);
            // Pupil 2 has neither a mark nor a final in the closed АП1, which also gives kod 9
            // below.
            Assert.Equal(0, spisok[1].ball);                      // closed period, no final, no marks
            Assert.Equal(0, spisok[1].sou);
            Assert.Equal(2.6, spisok[2].avg);
            // 2.6 rounds to 3 because АП2 is still open and pupil 1 has no final there.
            Assert.Equal(3, spisok[2].ball);                      // open period: the rounded average
            // Pupil 2's mark of 4 on day 15 does not lift the ball.
            Assert.Equal(0, spisok[3].ball);                      // «без оценки» keeps 0

            // kod 11 goes to pupil 1 in АП2, the period with four 2s; the next test shows that
            // three 2s alone raise nothing.
            Assert.Equal(new[] { "АП1/Второй/9", "АП2/Первый/11" }, errors.Select(e => e.Name + "/" + e.Student + "/" + e.kod));
            Assert.Equal("Учитель А. А.", errors[1].Tutor);

            // The binder hands each fault on once.
            var binder = new DataBinder { SemestrRaw = errors };
            binder.Process();
            Assert.Equal(new[] { "АП1/Второй/9", "АП2/Первый/11" }, binder.SemestrErrors.Select(e => e.Name + "/" + e.Student + "/" + e.kod));
        }

        [Fact]
        public void NoMarks_IsAFaultOnlyWhenTheGroupHadLessons_AndThreeTwosAreNot()
        {
            // One period from day 0 to day 30 with the analysis date at day 5, so it is open.
            var att = new List<AttestationPeriod>
            {
                new AttestationPeriod { Id = 5, Periods = new List<Period> { new Period { Id = 51, Name = "АП1", BeginDate = Mon, EndDate = Mon.AddDays(30) } } }
            };
            var students = new List<Students> { new Students { Id = 1, Name = "Первый" }, new Students { Id = 2, Name = "Второй" } };
            // Pupil 1 has three 2s and pupil 2 no marks. The only lesson falls on day 10, after
            // the analysis date, so the group has had no lesson yet.
            var marks = new List<Mark> { M(1, 9, 2), M(1, 9, 2), M(1, 9, 2) };
            var errors = new List<Semestr_>();

            SemestrPIAS.BuildSpisok(SemestrPIAS.Periods(att), Groups, students, marks, new List<Lesson> { L(9, 10) }, att, Forms, Mon.AddDays(5), errors);

            // Neither pupil 2's missing marks nor pupil 1's three 2s count as a fault.
            Assert.Empty(errors);
        }

        [Fact]
        public void Periods_OnePerNameAndTheCurrentOneByDate()
        {
            // АП2 appears in two attestation periods with different dates, and the entry that also
            // lists АП1 comes second.
            var att = new List<AttestationPeriod>
            {
                new AttestationPeriod { Periods = new List<Period> { new Period { Name = "АП2", BeginDate = new DateTime(2025, 1, 10), EndDate = new DateTime(2025, 5, 25) } } },
                new AttestationPeriod { Periods = new List<Period>
                {
                    new Period { Name = "АП1", BeginDate = new DateTime(2024, 9, 1), EndDate = new DateTime(2024, 12, 28) },
                    new Period { Name = "АП2", BeginDate = new DateTime(2025, 1, 9), EndDate = new DateTime(2025, 5, 31) }
                } }
            };

            RootCollection periods = SemestrPIAS.Periods(att);

            Assert.Equal(new[] { "АП1", "АП2" }, periods.Select(p => p.ID));
            // The merged АП2 spans 9 January to 31 May, the second entry's dates, which are also
            // the earlier start and the later end of the two.
            Assert.Equal((new DateTime(2025, 1, 9), new DateTime(2025, 5, 31)), (periods[1].dt1, periods[1].dt2));
            // An afternoon time on the last day still falls in АП1, so the end date counts through
            // its whole day.
            Assert.Equal("АП1", SemestrPIAS.Current(periods, new DateTime(2024, 12, 28, 15, 0, 0)).ID);
            // A date in the gap between periods keeps the period that ended last; before the first
            // period there is none.
            Assert.Equal("АП1", SemestrPIAS.Current(periods, new DateTime(2025, 1, 3)).ID);
            Assert.Null(SemestrPIAS.Current(periods, new DateTime(2024, 8, 31)));
        }

        [Fact]
        public void HomeworkStatsTutorsAndBuildings()
        {
            // Lesson 4 on day 9 is past the analysis date, and lesson 3 moves to a second
            // building.
            var lessons = new List<Lesson> { L(1, 0), L(2, 1), L(3, 2), L(4, 9) };
            lessons[2].BuildingName = "Корпус 2";
            var students = new List<Students>
            {
                new Students { Id = 1, class_unit = new ClassUnit { Id = 70, Name = "7-А" }, Mentors = new List<Mentor> { new Mentor { Name = "Петрова А. С." } } },
                new Students { Id = 2, class_unit = new ClassUnit { Id = 70, Name = "7-А" }, Mentors = new List<Mentor> { new Mentor { Name = "Петрова А. С." } } }
            };

            // The single row for group 1 expects ball 1; only lesson 1's homework is dated before
            // the analysis date.
            Spisok hw = TypeReportClass.HomeworkStats(lessons, Groups, new List<Homework> { H(1, 1, 0), H(4, 10, 9) }, Mon.AddDays(7)).Single();
            Tutor tutor = TypeReportClass.Tutors(students, Groups, lessons).Single();

            Assert.Equal(("7-А", "Алгебра", "Учитель А. А.", 1), (hw.Class_, hw.Subj, hw.Tutor, hw.ball));
            // Here ClassNum is the class unit's Id, 70, where LessonEvents gave the level, 7. The
            // building is Корпус 1, though one lesson of the class is in Корпус 2.
            Assert.Equal(("Петрова А. С.", "7-А", 70, "Корпус 1"), (tutor.Name, tutor.Class_, tutor.ClassNum, tutor.Building));
            Assert.Equal(new[] { "Корпус 1", "Корпус 2" }, TypeReportClass.Buildings(lessons).Select(b => b.Name));
        }

        [Fact]
        public void GroupBinding_LaterThanTheFirstLesson_GivesKod99()
        {
            var lessons = new List<Lesson> { L(1, 0), L(2, 1), L(3, 8) };
            // BeginDate is text in dd.MM.yyyy form, and the link matches group 1 by subject 10 and
            // class unit 70.
            StudentGroupLink Link(string begin) => new StudentGroupLink { Id = 1, BeginDate = begin, SubjectId = 10, ClassUnitIds = new List<long> { 70 } };
            var students = new List<Students>
            {
                new Students { Id = 1, Name = "Поздний", Groups = new List<StudentGroupLink> { Link("05.09.2024") } },
                new Students { Id = 2, Name = "Вовремя", Groups = new List<StudentGroupLink> { Link("01.09.2024") } }
            };

            // The pupil bound from 1 September, before the first lesson, raises nothing. The one
            // bound from 5 September gets a single kod 99 event dated that day.
            Event_ e = GroupBindingCheck.Analyze(Groups, students, lessons, null, null, Mon.AddDays(10)).Single();

            Assert.Equal((99, "Поздний", new DateTime(2024, 9, 5)), (e.kod, e.Student, e.dt));
            // The count 2 is the lessons of 2 and 3 September, held before the binding began.
            Assert.Contains("уроков до этой даты без возможности оценить: 2", e.Comment);
        }
    }
}
