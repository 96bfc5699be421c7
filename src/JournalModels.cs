using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace JournalWork
{
    /// <summary>
    /// Текущая отметка ученика (marks.json).
    /// </summary>
    public class Mark
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }

        [JsonPropertyName("student_profile_id")]
        public long StudentProfileId { get; set; }

        [JsonPropertyName("group_id")]
        public long GroupId { get; set; }

        [JsonPropertyName("schedule_lesson_id")]
        public long ScheduleLessonId { get; set; }

        [JsonPropertyName("control_form_id")]
        public long ControlFormId { get; set; }

        /// <summary>Сама отметка, 1–5.</summary>
        [JsonPropertyName("name")]
        public int Name { get; set; }

        [JsonPropertyName("weight")]
        public int? Weight { get; set; }

        /// <summary>День, за который стоит отметка.</summary>
        [JsonPropertyName("date")]
        [JsonConverter(typeof(DateOnlyConverter))]
        public DateTime Date { get; set; }

        /// <summary>Когда отметку выставили в журнал.</summary>
        [JsonPropertyName("created_at")]
        [JsonConverter(typeof(DateTimeMinuteConverter))]
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// Домашнее задание, выданное на уроке (homework.json).
    /// </summary>
    public class Homework
    {
        /// <summary>Урок, на котором задание выдано.</summary>
        [JsonPropertyName("schedule_lesson_id")]
        public long ScheduleLessonId { get; set; }

        /// <summary>День, к которому задание задано.</summary>
        [JsonPropertyName("date_assigned_on")]
        [JsonConverter(typeof(DateOnlyConverter))]
        public DateTime DateAssignedOn { get; set; }

        /// <summary>Когда задание внесли в журнал.</summary>
        [JsonPropertyName("created_at")]
        [JsonConverter(typeof(DateTimeMinuteConverter))]
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// Урок, отмеченный «Без ДЗ» (homework_absences.json).
    /// </summary>
    public class HomeworkAbsence
    {
        [JsonPropertyName("schedule_lesson_id")]
        public long ScheduleLessonId { get; set; }
    }

    public class Subject
    {
    }

    public class Building
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// Нарушение ведения журнала, найденное на уроке.
    /// </summary>
    public class Event_
    {
        public string Tutor { get; set; }       // Учитель
        public string Building { get; set; }    // Корпус
        public string Subj { get; set; }        // Предмет
        public string Class_ { get; set; }      // Класс
        public int ClassNum { get; set; }       // Параллель
        public string Student { get; set; }     // Ученик(и)
        public DateTime dt { get; set; }        // Дата урока
        public string event_ { get; set; }      // Событие
        public string Comment { get; set; }     // Подробности
        public string Fix { get; set; }         // Как исправить
        public int kod { get; set; }            // Код нарушения
    }

    /// <summary>
    /// Нарушение, найденное у ученика за аттестационный период.
    /// </summary>
    public class Semestr_
    {
        public string Name { get; set; }        // ID периода («АП1»)
        public int kod { get; set; }
        public string Student { get; set; }
        public string Subj { get; set; }
        public string Class_ { get; set; }
        public int ClassNum { get; set; }
        public string Tutor { get; set; }
        public double avg { get; set; }
        public string event_ { get; set; }
    }

    /// <summary>
    /// Итоги ученика по предмету (группе) за период; тот же тип хранит статистику ДЗ.
    /// </summary>
    public class Spisok
    {
        public string Name { get; set; }        // ID периода («АП1»)
        public string Tutor { get; set; }
        public string Subj { get; set; }
        public string Class_ { get; set; }
        public int ClassNum { get; set; }
        public string Student { get; set; }
        public int ball { get; set; }           // Показываемая итоговая
        public int ball1 { get; set; }
        public double avg { get; set; }         // Средний взвешенный
        public int n2 { get; set; }
        public int n3 { get; set; }
        public int n4 { get; set; }
        public int n5 { get; set; }
        public int n6 { get; set; }
        public double sou { get; set; }         // Степень обученности, 0..1
    }

    /// <summary>
    /// Аттестационный период в анализе: ID («АП1»), первый и последний день.
    /// </summary>
    public class ItemRoot
    {
        public string ID { get; set; }
        public DateTime dt1 { get; set; }
        public DateTime dt2 { get; set; }
    }

    public class RootCollection : List<ItemRoot>
    {
    }
}
