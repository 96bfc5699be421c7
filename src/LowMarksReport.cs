/*
 * Finds students whose number of marks in a subject is below a norm and writes them to an Excel
 * workbook. Each LowMarksCandidate is one student-by-subject record. HoursPerWeek derives the
 * weekly lesson frequency from lesson dates. Norm picks a limit from LowMarksRule and caps it by
 * the lessons already held. Build keeps only candidates under their norm and sorts them, and
 * SaveExcel writes those rows as per-tutor blocks plus a summary sheet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ClosedXML.Excel;

namespace JournalWork
{
    public class LowMarksCandidate
    {
        public string Period { get; set; }
        public string Tutor { get; set; }
        public string Building { get; set; }
        public string Class_ { get; set; }
        /// <summary>
        /// Build sorts rows by this number before the class name.
        /// </summary>
        public int ClassNum { get; set; }
        public string Subj { get; set; }
        public string Student { get; set; }
        public int Marks { get; set; }
        /// <summary>
        /// Build skips any candidate whose value here is zero or negative.
        /// </summary>
        public int LessonsPassed { get; set; }
        public int LessonsTotal { get; set; }
        /// <summary>
        /// A value of 2 or more selects the TwoPlus limit; anything lower selects OneHour.
        /// </summary>
        public int HoursPerWeek { get; set; }
    }

    public class LowMarksRow : LowMarksCandidate
    {
        /// <summary>
        /// Norm computed by Build, kept so the sheet can show it beside the marks.
        /// </summary>
        public int Norm { get; set; }
    }

    /// <summary>Норма накопляемости: сколько оценок должен иметь ученик по предмету за прошедшие уроки.</summary>
    public class LowMarksRule
    {
        public int OneHour { get; set; } = 3;   // норма при уроке 1 раз в неделю
        public int TwoPlus { get; set; } = 5;   // норма при 2 и больше уроках в неделю

        /// <summary>
        /// Used whenever a null rule is passed. Its properties have public setters, so a change to
        /// it is seen by every such call.
        /// </summary>
        public static readonly LowMarksRule Default = new LowMarksRule();

        /// <summary>
        /// Parses "N/M": "4/6" gives 4 and 6. Any other number of parts, including null, returns
        /// the defaults 3/5. Each part is checked on its own, so "x/7" gives 3/7, and values
        /// outside 0..50 are ignored.
        /// </summary>
        public static LowMarksRule Parse(string s)
        {
            LowMarksRule r = new LowMarksRule();
            string[] p = (s ?? "").Split('/');

            if (p.Length != 2)
                return r;

            int v;

            if (int.TryParse(p[0].Trim(), out v) && v >= 0 && v <= 50)
                r.OneHour = v;

            if (int.TryParse(p[1].Trim(), out v) && v >= 0 && v <= 50)
                r.TwoPlus = v;

            return r;
        }

        public string Format()
        {
            // Produces the same "N/M" text that Parse reads.
            return OneHour + "/" + TwoPlus;
        }

        public override string ToString()
        {
            // SaveExcel places this text in the norm line under the title.
            return "не меньше " + OneHour + " оценок при 1 уроке в неделю, " + TwoPlus + " — при 2 и больше";
        }
    }

    public static class LowMarksReport
    {
        /// <summary>Период «текущий» = сегодня попадает в его даты.</summary>
        public static bool IsCurrent(DateTime begin, DateTime end, DateTime now)
        {
            // Only dates are compared, with both ends inclusive.
            return begin.Date <= now.Date && end.Date >= now.Date;
        }

        /// <summary>Недельная норма часов: среднее число уроков на календарную неделю,
        /// в которой были уроки; не меньше 1, если уроки есть.</summary>
        public static int HoursPerWeek(IEnumerable<DateTime> lessonDates)
        {
            List<DateTime> dates = (lessonDates ?? Enumerable.Empty<DateTime>()).ToList();

            if (dates.Count == 0)
                return 0;

            Calendar cal = CultureInfo.InvariantCulture.Calendar;

            // Keys each date as year*100+week, e.g. week 37 of year Y becomes Y*100+37, so equal
            // week numbers in different years stay distinct.
            int weeks = dates
                .Select(d => d.Year * 100 + cal.GetWeekOfYear(d, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday))
                .Distinct()
                .Count();

            // округление .5 вверх
            int hours = (int)Math.Round((double)dates.Count / Math.Max(1, weeks), MidpointRounding.AwayFromZero);

            return Math.Max(1, hours);
        }

        public static int Norm(int hoursPerWeek, int lessonsPassed, LowMarksRule rule)
        {
            rule = rule ?? LowMarksRule.Default;

            // 0 or 1 hours per week both select OneHour.
            int limit = hoursPerWeek >= 2 ? rule.TwoPlus : rule.OneHour;

            // Caps the limit by the lessons held, e.g. TwoPlus 5 with 3 lessons gives 3. A
            // negative limit or lesson count becomes 0.
            return Math.Min(Math.Max(0, limit), Math.Max(0, lessonsPassed));
        }

        /// <summary>Дата вступления (зачисления) ученика в КОНКРЕТНЫЙ класс —
        /// из Students.groups, dd.MM.yyyy. Это и «фильтр начала» подсчёта
        /// уроков для вновь вступивших; если записи нет — фильтра нет.</summary>
        public static DateTime? JoinDate(Students student, long groupId)
        {
            // Uses the first link for the group. A null student or null group list gives null.
            StudentGroupLink link = student?.Groups?.FirstOrDefault(g => g != null && g.Id == groupId);

            if (link == null || string.IsNullOrEmpty(link.BeginDate))
                return null;

            DateTime date;

            // Only exact dd.MM.yyyy text parses; anything else returns null, the same as having no
            // record.
            return DateTime.TryParseExact(link.BeginDate, "dd.MM.yyyy",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? (DateTime?)date : null;
        }

        public static List<LowMarksRow> Build(IEnumerable<LowMarksCandidate> candidates, LowMarksRule rule)
        {
            List<LowMarksRow> rows = new List<LowMarksRow>();

            foreach (LowMarksCandidate c in candidates ?? Enumerable.Empty<LowMarksCandidate>())
            {
                if (c == null || c.LessonsPassed <= 0)
                    continue;

                int norm = Norm(c.HoursPerWeek, c.LessonsPassed, rule);

                // Equal counts pass. A norm of 0 never flags anyone.
                if (c.Marks >= norm)
                    continue; // накопляемость в норме

                rows.Add(new LowMarksRow
                {
                    Period = c.Period,
                    Tutor = c.Tutor ?? "",
                    Building = c.Building,
                    Class_ = c.Class_,
                    ClassNum = c.ClassNum,
                    Subj = c.Subj,
                    Student = c.Student,
                    Marks = c.Marks,
                    LessonsPassed = c.LessonsPassed,
                    LessonsTotal = c.LessonsTotal,
                    HoursPerWeek = c.HoursPerWeek,
                    Norm = norm
                });
            }

            // SaveExcel groups rows in this order, so the tutor blocks come out sorted. The string
            // comparisons depend on the current thread culture.
            return rows.OrderBy(r => r.Tutor, StringComparer.CurrentCulture)
                .ThenBy(r => r.ClassNum)
                .ThenBy(r => r.Class_, StringComparer.CurrentCulture)
                .ThenBy(r => r.Subj, StringComparer.CurrentCulture)
                .ThenBy(r => r.Student, StringComparer.CurrentCulture)
                .ToList();
        }

        public static void SaveExcel(IList<LowMarksRow> rows, LowMarksRule rule, DateTime date, string path)
        {
            rule = rule ?? LowMarksRule.Default;

            // The title uses the first non-empty Period among the rows.
            string period = rows.Select(r => r.Period).FirstOrDefault(p => !string.IsNullOrEmpty(p)) ?? "";

            using (XLWorkbook wb = new XLWorkbook())
            {
                IXLWorksheet ws = wb.Worksheets.Add("По учителям");

                ws.Cell(1, 1).Value = "Низкая накопляемость оценок: " + period + " (на " + date.ToString("dd.MM.yyyy") + ")";
                ws.Cell(1, 1).Style.Font.Bold = true;
                ws.Cell(1, 1).Style.Font.FontSize = 13;
                ws.Cell(2, 1).Value = "Норма: " + rule + "; не больше числа прошедших уроков.";

                string[] headers = { "Ученик", "Класс", "Предмет", "Учитель", "Оценок", "Прошло уроков",
                                     "Уроков в периоде", "Часов в неделю", "Норма" };

                // Row 3 stays blank; tutor blocks start at row 4.
                int r = 4;

                // GroupBy keeps keys in first-seen order, so blocks follow the order of the rows
                // passed in.
                foreach (var g in rows.GroupBy(x => x.Tutor))
                {
                    var group = g.ToList();

                    // заголовок блока учителя
                    var lab = ws.Range(r, 1, r, headers.Length);
                    lab.Merge();
                    // Students are counted as distinct class-and-name pairs; records are the
                    // subject rows.
                    lab.Value = (string.IsNullOrEmpty(g.Key) ? "Учитель не указан" : g.Key)
                                + " — учеников: " + group.Select(x => x.Class_ + "|" + x.Student).Distinct().Count()
                                + ", записей: " + group.Count;
                    lab.Style.Font.Bold = true;
                    lab.Style.Fill.BackgroundColor = XLColor.LightSteelBlue;
                    r++;

                    // строка заголовков таблицы
                    for (int i = 0; i < headers.Length; i++)
                    {
                        ws.Cell(r, i + 1).Value = headers[i];
                        ws.Cell(r, i + 1).Style.Font.Bold = true;
                        ws.Cell(r, i + 1).Style.Fill.BackgroundColor = XLColor.LightGray;
                    }
                    r++;

                    foreach (LowMarksRow x in group)
                    {
                        ws.Cell(r, 1).Value = x.Student;
                        ws.Cell(r, 2).Value = x.Class_;
                        ws.Cell(r, 3).Value = x.Subj;
                        ws.Cell(r, 4).Value = x.Tutor;
                        ws.Cell(r, 5).Value = x.Marks;
                        ws.Cell(r, 6).Value = x.LessonsPassed;
                        ws.Cell(r, 7).Value = x.LessonsTotal;
                        ws.Cell(r, 8).Value = x.HoursPerWeek;
                        ws.Cell(r, 9).Value = x.Norm;
                        r++;
                    }

                    // Leaves one blank row between blocks.
                    r++;
                }

                if (rows.Count == 0)
                    ws.Cell(r, 1).Value = "Ученики с низкой накопляемостью не найдены.";

                // Starts sizing at row 5, so the title rows and the first merged tutor label do
                // not widen column A.
                ws.Columns(1, headers.Length).AdjustToContents(5, Math.Max(5, r));

                foreach (IXLColumn col in ws.Columns(1, headers.Length))
                    if (col.Width > 45)
                        col.Width = 45;

                // сводка по учителям
                IXLWorksheet sum = wb.Worksheets.Add("Сводка");

                sum.Cell(1, 1).Value = "Учитель";
                sum.Cell(1, 2).Value = "Учеников";
                sum.Cell(1, 3).Value = "Записей (ученик × предмет)";
                sum.Cell(1, 4).Value = "Классы";
                sum.Range(1, 1, 1, 4).Style.Font.Bold = true;

                int row = 2;

                // Tutors with the most records come first; the ordering is stable, so ties keep
                // first-seen order.
                foreach (var t in rows.GroupBy(x => x.Tutor).OrderByDescending(grp => grp.Count()))
                {
                    sum.Cell(row, 1).Value = string.IsNullOrEmpty(t.Key) ? "Учитель не указан" : t.Key;
                    sum.Cell(row, 2).Value = t.Select(x => x.Class_ + "|" + x.Student).Distinct().Count();
                    sum.Cell(row, 3).Value = t.Count();
                    // Class names are ordered by ClassNum and duplicates are removed.
                    sum.Cell(row, 4).Value = string.Join(", ", t.OrderBy(x => x.ClassNum).Select(x => x.Class_).Distinct());
                    row++;
                }

                sum.Columns().AdjustToContents();

                wb.SaveAs(path);
            }
        }
    }
}
