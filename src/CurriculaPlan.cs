using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JournalWork {
    public class CurriculaPlan {
        [JsonPropertyName("id")]
        public long Id { get; set; }
        /// <summary>
        /// Initialized so that a plan without this key has an empty list rather than null.
        /// </summary>
        [JsonPropertyName("class_units")]   // Список типових классов
        public List<CurriculaClassUnit> ClassUnits { get; set; } = new();
        [JsonPropertyName("name")]
        public string Name { get; set; }    // Школьный класс по плану обучения
        [JsonPropertyName("class_level_id")]
        public int ClassLevelId { get; set; }   // идентификатор класса
        /// <summary>Дней недели в неделе в школьном расписании.
        /// В пятидневке 5 дней с пн по пт,
        /// в шестидневке 6 дней с пн по сб и т.д.</summary>
        [JsonPropertyName("days_in_week")]
        public int DaysInWeek { get; set; }
        /// <summary>Список дат начало-конец недели в плане обучения</summary>
        [JsonPropertyName("weeks")]
        [JsonConverter(typeof(CurriculaWeeksConverter))]
        public List<(DateTime, DateTime)> Weeks { get; set; } = new();    //  Конвертер обязательно нужен
        [JsonPropertyName("subjects")]
        public List<CurriculaSubject> Subjects { get; set; } = new();       // Список учебных предметов в учебном плане

        /// <summary>
        /// Linear search. The day is truncated to midnight and compared with both ends inclusive,
        /// so the last day of a week still matches. When weeks overlap, the one listed first wins.
        /// It returns -1 for a day outside every week or when Weeks is empty.
        /// </summary>
        public int GetWeekIndex(DateTime date) {
            for (int i = 0; i < Weeks.Count; i++)
                if (date.Date >= Weeks[i].Item1 && date.Date <= Weeks[i].Item2)
                    return i;
            return -1;
        }
    }

    /// <summary>
    /// Некоторая фиктивная структура, которая будет помогать фиксировать отклонение от плана методиста после расчёта
    /// </summary>
    public class CurriculumDeviation {
        public string ClassName { get; set; }       // Имя класса в методическом плане
        public int ClassNum { get; set; }         // Номер класса в классах
        public string SubjectName { get; set; }     // Имя предмета в методическом плане
        public DateTime WeekBegin { get; set; }
        public DateTime WeekEnd { get; set; }
        public int Planned { get; set; }          // Запланированно уроков
        public int Actual { get; set; }           // Фактически запланированно уроков

        // Складные показатели
        /// <summary>
        /// Actual minus Planned: Planned 3 and Actual 5 give 2; Planned 4 and Actual 1 give -3.
        /// </summary>
        public int Delta { get { return Actual - Planned; } }
        /// <summary>
        /// Only a positive delta gets a "+" sign. Zero is shown as "0" and a negative value already
        /// carries its own minus.
        /// </summary>
        public string DeltaStr { get { return Delta <= 0 ? Delta.ToString() : $"+{Delta}"; } }
        /// <summary>
        /// A delta of zero falls into the "Лишний" branch, just like a surplus. Only a negative
        /// delta reads "Не хватает".
        /// </summary>
        public string ErrorType { get { return Delta >= 0 ? "Лишний" : "Не хватает"; } }
        public string WeekStr { get {
                // The text takes the week number from WeekBegin only, e.g. "нед. 02: 04.09 –
                // 10.09".
                return $"нед. {SchoolWeek(WeekBegin):00}: {WeekBegin:dd.MM} – {WeekEnd:dd.MM}"; } }
        /// <summary>Вычислить календарный номер недели по дате</summary>
        public static int SchoolWeek(DateTime day) {
            DateTime schStart = new DateTime(day.Month >= 8 ? day.Year : day.Year - 1, 9, 1);   // 1 сентября
            // понедельник недели, на которую приходится 1 сентября
            DateTime schPn0 = schStart.AddDays(-(((int)schStart.DayOfWeek + 6) % 7));
            // Monday on or before September 1. DayOfWeek has Sunday as 0, so (d + 6) % 7 is the
            // count of days since Monday: Sunday gives 6, Monday 0. If September 1 is a Friday
            // (5), the result is (5 + 6) % 7 = 4, so the count starts four days earlier.
            return ((day.Date - schPn0).Days) / 7 + 1;                          // целая часть
        }
    }

    // Конвертер списка недель учебного плана
    public class CurriculaWeeksConverter : JsonConverter<List<(DateTime, DateTime)>> {
        /// <summary>
        /// Expects an array of pairs shaped [[y, m, d], [y, m, d]], which gives the start and end
        /// of a week, each built at midnight.
        /// </summary>
        public override List<(DateTime, DateTime)> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var result = new List<(DateTime, DateTime)>();
            // The parsed document is disposed at the end of Read. Only DateTime values built from
            // it outlive the method.
            using var doc = JsonDocument.ParseValue(ref reader);
            var root = doc.RootElement;
            foreach (var pair in root.EnumerateArray()) {
                var arr = pair.EnumerateArray().ToList();
                // A pair with fewer than two elements is skipped without error. Elements after the
                // second are ignored.
                if (arr.Count >= 2) {
                    DateTime ParseYMD(JsonElement el) {
                        var ymd = el.EnumerateArray().Select(x => x.GetInt32()).ToArray();
                        // Fewer than three numbers in a date throws IndexOutOfRangeException. An
                        // impossible date such as month 13 throws ArgumentOutOfRangeException.
                        // Either one aborts the whole deserialization.
                        return new DateTime(ymd[0], ymd[1], ymd[2]);
                    }
                    result.Add((ParseYMD(arr[0]), ParseYMD(arr[1])));
                }
            }
            return result;
        }
        public override void Write(Utf8JsonWriter writer, List<(DateTime, DateTime)> value, JsonSerializerOptions options) {
            // The list can only be read. Serializing a CurriculaPlan with Weeks set throws.
            throw new NotSupportedException();
        }
    }
}
