using System;
using System.Collections.Generic;
using System.Linq;

namespace JournalWork
{
    public class WeekPeriod
    {
        private String period_;
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public String period { get { return period_; } set { period_ = value; } }

        public override string ToString()
        {
            return $"{((this.period != "" && this.period != null) ? (this.period + ": ") : "")}{this.StartDate:dd.MM.yyyy} - {this.EndDate:dd.MM.yyyy}";
        }
    }

    public static class WeekPeriodsGenerator
    {
        // Список недель, записываемый в Generate().
        public static List<WeekPeriod> weeks;
        /// <summary>
        /// Weeks run Sunday to Saturday, from 1 September of startYear to 31 August next year or
        /// today, whichever is earlier; the result replaces the static list.
        /// </summary>
        public static void Generate(int startYear)
        {
            List<WeekPeriod> weeks = new List<WeekPeriod>();
            // Определяем границы учебного года
            DateTime currentDate = new DateTime(startYear, 9, 1); // Начинаем с 1 сентября
            DateTime endDate = new DateTime(startYear + 1, 8, 31); // Заканчиваем 31 августа следующего года

            // Проверяем, что конечная дата не превышает сегодняшнюю дату
            DateTime today = DateTime.Today;
            // For the current school year the last week is cut at today, so it may be shorter than
            // seven days.
            if (endDate > today)
            {
                endDate = today;
            }

            // Генерация недель с 1 сентября до субботы включительно (Время сюда в т.ч. входят каникулы)
            if (currentDate.DayOfWeek != DayOfWeek.Sunday) // Если 1 сентября не воскресенье
            {
                // DayOfWeek counts Sunday as 0, so 6 minus it gives days to Saturday: a Wednesday
                // (3) ends 3 days later.
                DateTime firstWeekEnd = currentDate.AddDays(6 - (int)currentDate.DayOfWeek); // Суббота первой недели
                if (firstWeekEnd > endDate)
                {
                    firstWeekEnd = endDate;
                }

                weeks.Add(new WeekPeriod { StartDate = currentDate, EndDate = firstWeekEnd });
                currentDate = firstWeekEnd.AddDays(1); // Переходим к следующему воскресенью
            }

            // Генерация последующих недель, то есть, конец недели - суббота. 
            for (DateTime weekStart = currentDate; weekStart <= endDate; weekStart = weekStart.AddDays(7))
            {
                DateTime weekEnd = weekStart.AddDays(6); // Суббота конца недели
                if (weekEnd > endDate)
                {
                    weekEnd = endDate;
                }

                weeks.Add(new WeekPeriod { StartDate = weekStart, EndDate = weekEnd });
            }

            WeekPeriodsGenerator.weeks = weeks;
        }

        public static WeekPeriod GetWeekByDate(DateTime date)
        {
            if (weeks == null || weeks.Count == 0)
            {
                throw new InvalidOperationException("Сначала вызовите Generate().");
            }
            // Returns null for a date outside the generated range; the time of day is dropped, so
            // any moment of a week's last day matches that week.
            return weeks.FirstOrDefault(w => w.StartDate <= date.Date && w.EndDate >= date.Date);
        }
    }
}
