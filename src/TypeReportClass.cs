/*
 * Checks the journal lesson by lesson and reports violations as Event_ rows, using kod numbers
 * that RemediationHints turns into hints. LessonEvents builds lookups keyed by lesson id from
 * marks, attendances, homework and "Без ДЗ" marks, then runs each check per lesson in time order.
 * HomeworkStats, Tutors and Buildings are separate aggregations over the same lessons and groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JournalWork.Services;

namespace JournalWork
{
    /// <summary>
    /// Анализ журнала по урокам: нарушения на уроках и статистика домашних заданий.
    /// </summary>
    public static class TypeReportClass
    {
        /// <summary>Виды работ, отметки за которые ставятся в день урока (подсказка к kod 88).</summary>
        public static readonly HashSet<string> SameDayWorks = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Выразительное чтение", "Диалог/полилог", "Доклад", "Зачёт", "Монолог", "Опрос", "Пересказ",
            "Письменный ответ", "Решение задач", "Смысловое чтение", "Тестирование физических качеств",
            "Техника чтения", "Устный ответ", "Устный счёт", "Учебная работа", "Учебное задание",
            "Учебное упражнение", "Чтение"
        };

        /// <summary>
        /// Нарушения на уроках, проведённых до даты анализа: kod 3 — ни отметки, ни отсутствия;
        /// 82 — нет темы; 85 — не выдано ДЗ и урок не отмечен «Без ДЗ»; 83 — ДЗ задано не к
        /// следующему уроку группы; 84 — ДЗ внесено позже дня урока; 88 — отметка за работу из
        /// списка подсказки 88 выставлена в другой день или после 20:00.
        /// </summary>
        public static List<Event_> LessonEvents(List<Lesson> lessons, List<Group> groups, List<Mark> marks,
            List<Attendance> attendances, List<Homework> homework, List<HomeworkAbsence> homeworkAbsences,
            List<ControlForm> controls, DateTime date)
        {
            // Duplicate group ids keep their first record. Lessons whose group is not listed are
            // skipped later.
            var groupById = groups.GroupBy(g => g.Id).ToDictionary(g => g.Key, g => g.First());
            var marksOf = marks.ToLookup(m => m.ScheduleLessonId);
            var absent = new HashSet<long>(attendances.Select(a => a.ScheduleLessonId));
            var homeworkOf = homework.ToLookup(h => h.ScheduleLessonId);
            var noHomework = new HashSet<long>(homeworkAbsences.Select(h => h.ScheduleLessonId));
            // Control form names are trimmed, and compared without regard to case, against
            // SameDayWorks. Only forms that match are checked for kod 88.
            var sameDayForms = new HashSet<long>(controls.Where(c => SameDayWorks.Contains((c.Name ?? "").Trim())).Select(c => c.Id));
            var formName = controls.GroupBy(c => c.Id).ToDictionary(g => g.Key, g => g.First().Name);
            // Distinct sorted lesson days per group, so two lessons on one day count as one day
            // when the next lesson is looked for.
            var daysOf = lessons.GroupBy(l => l.GroupId)
                .ToDictionary(g => g.Key, g => g.Select(l => l.IsoDateTime.Date).Distinct().OrderBy(d => d).ToList());

            var list = new List<Event_>();
            // Only lessons strictly before the analysis date are checked, so that day's lessons
            // are never flagged. Ordering by time and then lesson number keeps the output
            // chronological.
            foreach (Lesson l in lessons.Where(l => l.IsoDateTime.Date < date.Date).OrderBy(l => l.IsoDateTime).ThenBy(l => l.LessonNumber))
            {
                if (!groupById.TryGetValue(l.GroupId, out Group g)) continue;
                DateTime day = l.IsoDateTime.Date;
                void Add(int kod, string text, string comment) => list.Add(new Event_
                {
                    Tutor = l.TeacherName, Building = l.BuildingName, Subj = g.SubjectName, Class_ = g.ClassUnitName,
                    ClassNum = g.ClassLevelId, Student = "", dt = day, event_ = text, Comment = comment,
                    Fix = RemediationHints.GetHint(kod), kod = kod
                });

                List<Mark> lessonMarks = marksOf[l.Id].ToList();
                // Any attendance record for the lesson, for any pupil, is enough to clear kod 3.
                if (lessonMarks.Count == 0 && !absent.Contains(l.Id))
                    Add(3, "Нет отметок и отсутствий за урок", $"Урок {l.LessonNumber}, {day:dd.MM.yyyy}");
                if (string.IsNullOrWhiteSpace(l.LessonName))
                    Add(82, "Нет темы урока", $"Урок {l.LessonNumber}, {day:dd.MM.yyyy}");

                List<Homework> given = homeworkOf[l.Id].ToList();
                // A lesson with homework is never reported as kod 85, and a lesson without
                // homework is never checked for 83 or 84.
                if (given.Count == 0)
                {
                    if (!noHomework.Contains(l.Id))
                        Add(85, "Не выдано ДЗ", $"Урок {l.LessonNumber}, {day:dd.MM.yyyy}");
                }
                else
                {
                    // The first lesson day of the group after this lesson. For example, with
                    // lessons on Monday and Thursday, Monday's homework must be due Thursday.
                    // After the group's last lesson this is default, and kod 83 is skipped.
                    DateTime next = daysOf[l.GroupId].FirstOrDefault(d => d > day);
                    if (next != default(DateTime) && !given.Any(h => h.DateAssignedOn.Date == next))
                        Add(83, "Нет ДЗ на следующий урок",
                            $"Следующий урок {next:dd.MM.yyyy}, ДЗ задано на {string.Join(", ", given.Select(h => h.DateAssignedOn.ToString("dd.MM.yyyy")).Distinct())}");
                    // Only the first late entry is named in the comment, even if several were
                    // entered late.
                    Homework late = given.FirstOrDefault(h => h.CreatedAt.Date > day);
                    if (late != null)
                        Add(84, "ДЗ выдано позже урока", $"Урок {day:dd.MM.yyyy}, ДЗ внесено {late.CreatedAt:dd.MM.yyyy HH:mm}");
                }

                // Marks with a missing CreatedAt are skipped. A mark is late if it was entered on
                // any other day, earlier or later, or after 20:00 on the lesson day; exactly 20:00
                // is not flagged.
                var lateMarks = lessonMarks.Where(m => sameDayForms.Contains(m.ControlFormId) && m.CreatedAt != DateTime.MinValue
                    && (m.CreatedAt.Date != day || m.CreatedAt.TimeOfDay > new TimeSpan(20, 0, 0))).ToList();
                if (lateMarks.Count > 0)
                    Add(88, "Отметки выставлены не в день урока",
                        $"Отметок: {lateMarks.Count}, «{formName[lateMarks[0].ControlFormId]}», выставлены {lateMarks[0].CreatedAt:dd.MM.yyyy HH:mm}");
            }
            return list;
        }

        /// <summary>
        /// Статистика ДЗ: по классу, предмету и учителю ball — сколько проведённых до даты уроков
        /// с выданным заданием.
        /// </summary>
        public static List<Spisok> HomeworkStats(List<Lesson> lessons, List<Group> groups, List<Homework> homework, DateTime date)
        {
            // ball counts a lesson once if it has any homework record, however many there are.
            var withHomework = new HashSet<long>(homework.Select(h => h.ScheduleLessonId));
            var groupById = groups.GroupBy(g => g.Id).ToDictionary(g => g.Key, g => g.First());
            // Rows are keyed by class name, subject and teacher, so different groups of one class
            // and subject with the same teacher merge into one row. ClassNum comes from the first
            // lesson's group.
            return lessons.Where(l => l.IsoDateTime.Date < date.Date && groupById.ContainsKey(l.GroupId))
                .GroupBy(l => (groupById[l.GroupId].ClassUnitName, groupById[l.GroupId].SubjectName, l.TeacherName))
                .Select(g => new Spisok
                {
                    Class_ = g.Key.Item1, Subj = g.Key.Item2, Tutor = g.Key.Item3,
                    ClassNum = groupById[g.First().GroupId].ClassLevelId,
                    ball = g.Count(l => withHomework.Contains(l.Id))
                })
                .ToList();
        }

        /// <summary>
        /// Классные руководители (наставники учеников) по классам; корпус — тот, где у класса
        /// больше всего уроков.
        /// </summary>
        public static List<Tutor> Tutors(List<Students> students, List<Group> groups, List<Lesson> lessons)
        {
            var classOfGroup = groups.GroupBy(g => g.Id).ToDictionary(g => g.Key, g => g.First().ClassUnitId);
            // Per class unit, the building with the most lessons. On a tie, the building whose
            // lessons come first in the list wins.
            var buildingOf = lessons.Where(l => !string.IsNullOrEmpty(l.BuildingName) && classOfGroup.ContainsKey(l.GroupId))
                .GroupBy(l => classOfGroup[l.GroupId])
                .ToDictionary(g => g.Key, g => g.GroupBy(l => l.BuildingName).OrderByDescending(b => b.Count()).First().Key);
            // Each mentor of each non-deleted pupil is paired with the pupil's class. Grouping by
            // mentor name and class id leaves one row per mentor and class, with the class unit id
            // stored in ClassNum.
            return students.Where(s => !s.Deleted && s.class_unit != null && s.Mentors != null)
                .SelectMany(s => s.Mentors.Select(m => (m.Name, cu: s.class_unit)))
                .Where(x => !string.IsNullOrEmpty(x.Name))
                .GroupBy(x => (x.Name, x.cu.Id))
                .Select(x => new Tutor
                {
                    Name = x.Key.Name, Class_ = x.First().cu.Name, ClassNum = x.Key.Id,
                    Building = buildingOf.TryGetValue(x.Key.Id, out string b) ? b : ""
                })
                .OrderBy(t => t.Class_).ToList();
        }

        /// <summary>Корпуса, в которых проходят уроки.</summary>
        public static List<Building> Buildings(List<Lesson> lessons)
        {
            // Empty building names are dropped and duplicates removed, and the result is sorted by
            // name.
            return lessons.Select(l => l.BuildingName).Where(b => !string.IsNullOrEmpty(b)).Distinct()
                .OrderBy(b => b).Select(b => new Building { Name = b }).ToList();
        }
    }
}
