/*
 * Holds raw journal inputs set by the caller, and fills output lists from them when Process is
 * called. Process rebuilds the outputs on each call: one grade row per student and group, a copy
 * of each raw semester row, and a copy of the events list. GetSpisokCopy duplicates a list of
 * grade rows into new objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JournalWork
{
    /// <summary>
    /// Обработка сырых данных.
    /// </summary>
    public class DataBinder
    {
        // ----- Входные данные (сырые) -----
        public List<Lesson> Lessons { get; set; } = new List<Lesson>();
        public List<Group> Groups { get; set; } = new List<Group>();
        public List<Students> Students { get; set; } = new List<Students>();
        public List<Mark> Marks { get; set; } = new List<Mark>();
        public List<Attendance> Attendances { get; set; } = new List<Attendance>();
        public List<Homework> Homework { get; set; } = new List<Homework>();
        public List<ControlForm> Controls { get; set; } = new List<ControlForm>();
        public List<AttestationPeriod> Attestations { get; set; } = new List<AttestationPeriod>();
        public List<Tutor> Tutors { get; set; } = new List<Tutor>();
        public List<Subject> Subjects { get; set; } = new List<Subject>();
        public List<Event_> EventsRaw { get; set; } = new List<Event_>();
        public List<Semestr_> SemestrRaw { get; set; } = new List<Semestr_>();
        public DateTime CurrentDate { get; set; } = DateTime.Now.Date;

        // ----- Выходные данные -----
        public List<Spisok> Spisok { get; private set; } = new List<Spisok>();
        public List<Semestr_> SemestrErrors { get; private set; } = new List<Semestr_>();
        public List<Event_> Events { get; private set; } = new List<Event_>();
        public RootCollection LstSemestr { get; private set; } = new RootCollection();

        // Коэффициенты по предметам
        private readonly Dictionary<string, double> _subjKoeff = new Dictionary<string, double>();

        /// <summary>
        /// Обработка всех данных.
        /// </summary>
        public void Process()
        {
            // Clearing first means repeated Process calls do not accumulate rows from earlier
            // runs.
            Spisok.Clear();
            SemestrErrors.Clear();
            Events.Clear();

            // Events becomes a new list with the same elements, so adding or removing entries in
            // it does not change EventsRaw.
            Events = new List<Event_>(EventsRaw);

            if (LstSemestr == null)
                LstSemestr = new RootCollection();

            // Построение таблицы оценок
            if (Groups.Any() && Students.Any())
            {
                // Only groups above level 1 with a positive StudentCount produce rows. Both rows
                // and students are required, otherwise Spisok stays empty.
                foreach (var grp in Groups.Where(g => g.ClassLevelId > 1 && g.StudentCount > 0))
                {
                    // Students marked Deleted or not in the group's StudentIds are skipped. A
                    // student in several groups gets one row per group.
                    var members = Students.Where(s => grp.StudentIds != null &&
                                                      grp.StudentIds.Contains((long)s.Id) && !s.Deleted).ToList();
                    foreach (var st in members)
                    {
                        // Rows start with empty Tutor and Name and zero ball and avg. Only
                        // subject, class, level and student name are taken from the data.
                        var sp = new Spisok
                        {
                            Tutor = "",
                            Subj = grp.SubjectName,
                            Class_ = grp.ClassUnitName,
                            ClassNum = grp.ClassLevelId,
                            Name = "",
                            Student = st.Name,
                            ball = 0,
                            avg = 0.0
                        };
                        Spisok.Add(sp);
                    }
                }
            }

            // Копируем SemestrRaw в SemestrErrors
            foreach (var row in SemestrRaw)
            {
                // Each raw semester row is copied into a new Semestr_, so edits to SemestrErrors
                // rows do not touch SemestrRaw.
                SemestrErrors.Add(new Semestr_
                {
                    Name = row.Name,
                    kod = row.kod,
                    Tutor = row.Tutor,
                    Student = row.Student,
                    Subj = row.Subj,
                    Class_ = row.Class_,
                    ClassNum = row.ClassNum,
                    avg = row.avg,
                    event_ = row.event_
                });
            }
        }

        /// <summary>
        /// Глубокая копия списка оценок.
        /// </summary>
        public List<Spisok> GetSpisokCopy(List<Spisok> original)
        {
            // A null original throws on Count. The capacity is preset to the source size.
            var list = new List<Spisok>(original.Count);
            foreach (var q in original)
            {
                // Each element becomes a new Spisok with the listed fields assigned. Fields not
                // listed here keep their default values in the copy.
                var sp = new Spisok
                {
                    Tutor = q.Tutor,
                    Subj = q.Subj,
                    Class_ = q.Class_,
                    ClassNum = q.ClassNum,
                    Name = q.Name,
                    Student = q.Student,
                    ball = q.ball,
                    ball1 = q.ball1,
                    avg = q.avg,
                    n2 = q.n2,
                    n3 = q.n3,
                    n4 = q.n4,
                    n5 = q.n5,
                    n6 = q.n6,
                    sou = q.sou
                };
                list.Add(sp);
            }
            return list;
        }
    }
}
