/*
 * Defines a fixed set of monitoring categories, each pairing a display name and code with a
 * MetricValue that holds a threshold rule. Callers set Value and Total on a category's metric.
 * Calculate derives a capped percentage from them, and the setters raise change notifications for
 * the derived properties so bound views refresh. getState compares that percentage with the limit
 * in the direction given by the operation, and Info describes the rule as text. GetColumnHeaders
 * supplies the two table headers matching each code.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System;

namespace JournalWork
{
    public static class MonitoringCategories
    {
        /// <summary>
        /// The list is static and its MetricValue objects are mutable, so values set through it are
        /// shared by every reader. Operation 0 means the percentage must reach the limit and 1
        /// means it must not exceed it; for example, system_fail passes at 9% or less.
        /// </summary>
        public static readonly List<MonitoringCategory> Categories = new List<MonitoringCategory>
    {
        new MonitoringCategory("Уровень успеваемости", "achievement", 0, 75),
        new MonitoringCategory("Системная неуспеваемость", "system_fail", 1, 9),
        new MonitoringCategory("Системная непосещаемость", "system_absence", 1, 5),
        new MonitoringCategory("Наполненность расписания", "schedule_fill", 0, 95),
        new MonitoringCategory("Планирование уроков: темы и ДЗ", "lesson_plan", 0, 80),
        new MonitoringCategory("Работа с электронным журналом", "e_journal", 0, 85),
        new MonitoringCategory("Своевременное выставление отметок", "marks_timely", 0, 85),
        new MonitoringCategory("Посещаемость", "attendance", 0, 85),
        new MonitoringCategory("Своевременная выдача ДЗ", "hw_timely", 0, 65),
        new MonitoringCategory("Средний балл", "avg_mark", 0, 85),
        new MonitoringCategory("Качество знаний", "knowledge_quality", 0, 40),
        new MonitoringCategory("Степень обученности", "learning_level", 0, 75),
        new MonitoringCategory("Фактическое проведение уроков", "lessons_actual", 0, 95)
    };
    }
    public class MetricValue : INotifyPropertyChanged
    {
        private double _value;
        private double _total;
        /// <summary>
        /// _operation and _limit are set only by the constructor and have no public setters, so a
        /// metric's rule is fixed once created.
        /// </summary>
        private int _operation;
        private int _limit;

        public double Value
        {
            // Получение текущего значения
            get
            { return _value; }

            set
            {
                _value = value;

                // Negative input is clamped to 0. Total gets no such clamp.
                if(_value < 0)
                {
                    _value = 0;
                }

                OnPropertyChanged();
                // Calculate and CalculatePercent have no setters of their own, so they are
                // announced here. Without this, bindings to them would keep stale values after
                // Value changes.
                OnPropertyChanged(nameof(Calculate));
                OnPropertyChanged(nameof(CalculatePercent));
            }
        }
        public double Total
        {
            // Получение текущего значения
            get
            { return _total; }

            set
            {
                _total = value;

                OnPropertyChanged();
                OnPropertyChanged(nameof(Calculate));
                OnPropertyChanged(nameof(CalculatePercent));
            }
        }
        /// <summary>
        /// Returns Value/Total as a percentage rounded to 2 places, capped at 100 when Value
        /// exceeds Total. For example, 7 of 9 gives 77.777… and then 77.78. A Total of 0 yields 0,
        /// and a negative Total with a non-negative Value yields 100.
        /// </summary>
        public double Calculate
        {
            get
            {
                // Делим на ноль нельзя, так что тут нужна проверка
                if (Total != 0)
                    return Math.Round(Value <= Total ? (Value / Total) * 100 : 100, 2);
                else
                    return 0;
            }
        }
        public string CalculatePercent
        {
            get
            {
                // N2 formats with the current culture, so 77.78 shows as "77,78 %" under a culture
                // that uses a comma separator.
                return $"{Calculate:N2} %";
            }
        }
        public List<dynamic> detail { get; set; }

        /// <summary>
        /// Writes fields directly, so no change event fires and a negative value is not clamped
        /// here, unlike the Value setter.
        /// </summary>
        public MetricValue(double value = 0, double total = 0, int operation = 0, int limit = 0)
        {
            _value = value;
            _total = total;
            _operation = operation;
            _limit = limit;
        }
        public string Info
        { 
            get
            {
                // Any operation other than 0 or 1 produces an empty description.
                switch (this._operation)
                {
                    case 0:
                        return $"Не менее {_limit}%";
                    case 1:
                        return $"Не более {_limit}%";

                }
                return ""; 

            } 
        }

        /// <summary>
        /// Operation 0 passes when Calculate ≥ limit, and every other operation passes when
        /// Calculate ≤ limit. With Total 0, Calculate is 0, so an "at least 75" rule fails while an
        /// "at most 9" rule passes.
        /// </summary>
        public Boolean getState()
        {
            if (this._operation == 0)
            {
                if (Calculate >= _limit)
                {
                    return true;
                }
            }
            else if (Calculate <= _limit)
            {
                return true;
            }
            return false;
        }



        // Change info
        public event PropertyChangedEventHandler PropertyChanged;

        // This method is called by the Set accessor of each property.  
        // The CallerMemberName attribute that is applied to the optional propertyName  
        // parameter causes the property name of the caller to be substituted as an argument.  
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The null check avoids an exception when nothing is subscribed.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Представляет одну категорию метрики для отображения
    /// </summary>
    public class MonitoringCategory
    {
        public string Name { get; set; }
        public string Code { get; set; }
        public MetricValue metric { get; set; }

        public MonitoringCategory(string name, string code, int operation, int limit)
        {
            Name = name;
            Code = code;
            // Each category gets its own metric starting at 0 of 0, which reads as 0% until Value
            // and Total are assigned.
            metric = new MetricValue(0, 0, operation, limit);
        }

        /// <summary>
        /// Returns the value-column and total-column headers for this category. An unknown code
        /// keeps the defaults, and avg_mark returns an empty second header.
        /// </summary>
        public Tuple<string, string> GetColumnHeaders()
        {
            // Значения по умолчанию
            string header1 = "Значение";
            string header2 = "Всего";

            switch (this.Code)
            {
                case "achievement":         // 4 и 5
                    header1 = "Отметки «4» и «5» ";
                    header2 = "Всего";
                    break;
                case "system_fail":         // Неуспевающих
                    header1 = "Неуспевающих";
                    header2 = "Всего";
                    break;
                case "system_absence":      // Отсутствий
                    header1 = "Отсутствий";
                    header2 = "Всего учеников";
                    break;
                case "schedule_fill":       // Заполнено
                    header1 = "Заполнено";
                    header2 = "Всего слотов";
                    break;
                case "lesson_plan":         // Данные внесены
                    header1 = "Данные внесены";
                    header2 = "Всего уроков";
                    break;
                case "e_journal":           // Журнал заполнен
                    header1 = "Журнал заполнен";
                    header2 = "Всего уроков";
                    break;
                case "marks_timely":        // Своевременно
                    header1 = "Своевременно";
                    header2 = "Всего отметок";
                    break;
                case "attendance":          // Присутствий
                    header1 = "Присутствий";
                    header2 = "Должно быть присутствий";
                    break;
                case "hw_timely":           // ДЗ выдано
                    header1 = "ДЗ выдано своевременно";
                    header2 = "Всего уроков";
                    break;
                case "avg_mark":            // Средний балл
                    header1 = "Средний балл";
                    header2 = ""; // Колонка 2 не нужна
                    break;
                case "knowledge_quality":   // 4 и 5
                    header1 = "Хорошистов и отличников";
                    header2 = "Всего учеников";
                    break;
                case "learning_level":      // Обученность
                    header1 = "Обученность";
                    header2 = "Всего учеников";
                    break;
                case "lessons_actual":      // Кол-во уроков
                    header1 = "Проведено";
                    header2 = "Всего уроков";
                    break;
            }
            return Tuple.Create(header1, header2);
        }
    }
}
