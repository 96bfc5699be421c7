/*
 * Maps JSON payloads to typed classes through System.Text.Json attributes. The classes cover
 * activities, course plans, groups, lessons and control forms. Properties with a JsonPropertyName
 * attribute bind to those snake_case keys. Properties without one bind by their own name, under
 * whatever naming and case rules the serializer options set. ObjectToNativeConverter, when
 * registered for object, turns loosely typed JSON values into plain CLR values instead of
 * JsonElement.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JournalWork
{
    // --- Вспомогательный класс для типизированных отметок ---
    public class ObjectToNativeConverter : JsonConverter<object>
    {
        /// <summary>
        /// Read picks a CLR type from the current token and leaves the reader past the whole value,
        /// as a JsonConverter must, so the serializer can continue with the next property.
        /// </summary>
        public override object Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.Null:
                    return null;
                case JsonTokenType.True:
                    return true;
                case JsonTokenType.False:
                    return false;
                case JsonTokenType.Number:
                    // Integer literals that fit in a long come back as long, for example 5 gives
                    // 5L. A literal such as 5.0 or 3.5, or an integer beyond the long range, fails
                    // TryGetInt64 and falls through to double.
                    if (reader.TryGetInt64(out long l)) return l;
                    return reader.GetDouble();
                case JsonTokenType.String:
                    return reader.GetString();
                case JsonTokenType.StartArray:
                    // Если это массив, десериализуем его как список объектов
                    return JsonSerializer.Deserialize<List<object>>(ref reader, options);
                default:
                    // Для всего остального (например, JSON-объекты) просто возвращаем как есть
                    var doc = JsonDocument.ParseValue(ref reader);
                    return doc.RootElement.Clone();
            }
        }

        public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            // The runtime type is used instead of object, so a long or string is written by its
            // own built-in converter rather than recursing back into this Write.
            JsonSerializer.Serialize(writer, value, value.GetType(), options);
        }
    }
    // --- Конец вспомогательного класса ---


    // --- Класс ActivityVD ---
    public class ActivityVD
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("class_level_ids")]
        public List<int> ClassLevelIds { get; set; }

        [JsonPropertyName("class_units")]
        public List<ClassUnit> ClassUnits { get; set; }

        [JsonPropertyName("ec_field_id")]
        public int EcFieldId { get; set; }

        [JsonPropertyName("ec_form_id")]
        public int EcFormId { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("short_name")]
        public string ShortName { get; set; }

        [JsonPropertyName("teacher_ids")]
        public List<int> TeacherIds { get; set; }

        [JsonPropertyName("description")]
        public string Description { get; set; }

        [JsonPropertyName("ec_form_name")]
        public string EcFormName { get; set; }

        [JsonPropertyName("ec_field_name")]
        public string EcFieldName { get; set; }


        // --- Свойства для данных пересечения (lessons_count) ---
        [JsonPropertyName("ec_course_lesson_plan_id")]
        public int EcCourseLessonPlanId { get; set; }

        /// <summary>
        /// Both lesson-plan properties are non-nullable ints, so a missing key leaves 0 and a JSON
        /// null throws during deserialization.
        /// </summary>
        [JsonPropertyName("lessons_count")]
        public int LessonsCount { get; set; }
    }

    /// <summary>
    /// Nests plan, modules and topics. Modules and Topics carry no JsonPropertyName, so their JSON
    /// keys must match those names under the active options.
    /// </summary>
    public class CourseLessonPlan
    {
        public List<Module> Modules { get; set; }
    }
    public class Module
    {
        public List<Topic> Topics { get; set; }
    }
    public class Topic
    {
        /// <summary>
        /// Topic reads only the name; System.Text.Json skips unknown keys by default, so other
        /// topic fields are dropped.
        /// </summary>
        [JsonPropertyName("name")]
        public string Name { get; set; }
    }


    // --- Класс GroupVD ---
    public class GroupVD
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("school_id")]
        public int SchoolId { get; set; }

        [JsonPropertyName("class_level_ids")]
        public List<int> ClassLevelIds { get; set; }

        [JsonPropertyName("class_unit_ids")]
        public List<int> ClassUnitIds { get; set; }

        [JsonPropertyName("student_ids")]
        public List<int> StudentIds { get; set; }

        [JsonPropertyName("ec_activity_id")]
        public int EcActivityId { get; set; }

        [JsonPropertyName("teacher_ids")]
        public List<int> TeacherIds { get; set; }
    }

    // --- Класс LessonVD ---
    public class LessonVD
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("ec_group_id")]
        public int EcGroupId { get; set; }

        [JsonPropertyName("class_unit_ids")]
        public List<int> ClassUnitIds { get; set; }

        [JsonPropertyName("teacher_id")]
        public int TeacherId { get; set; }

        /// <summary>
        /// Date is parsed by the built-in DateTime converter, which accepts ISO 8601 text and
        /// throws JsonException on other formats. BeginTime, EndTime and Duration stay unparsed
        /// strings.
        /// </summary>
        [JsonPropertyName("date")]
        public DateTime Date { get; set; }

        [JsonPropertyName("begin_time")]
        public string BeginTime { get; set; }

        [JsonPropertyName("end_time")]
        public string EndTime { get; set; }

        [JsonPropertyName("duration")]
        public string Duration { get; set; }

        [JsonPropertyName("ec_activity_id")]
        public int EcActivityId { get; set; }

        [JsonPropertyName("ec_field_name")]
        public string EcFieldName { get; set; }

        /// <summary>
        /// Nullable so that a JSON null or absent calendar lesson is accepted. A plain int would
        /// throw on null.
        /// </summary>
        [JsonPropertyName("ec_course_calendar_lesson_id")]
        public int? CalendarLessonId { get; set; }

        [JsonPropertyName("ec_course_calendar_lesson_name")]
        public string LessonName { get; set; } // Тема урока

        [JsonPropertyName("comment")]
        public string Comment { get; set; } // Комментарий

        [JsonPropertyName("teacher_name")]
        public string TeacherName { get; set; }

        [JsonPropertyName("ec_group_name")]
        public string GroupName { get; set; }

        /// <summary>
        /// Classes has no attribute and is bound only if the payload has a key matching "Classes"
        /// under the options' rules.
        /// </summary>
        public string Classes { get; set; }
    }


    // --- Класс ControlFormVD ---
    public class ControlFormVD
    {
        /// <summary>
        /// No property has an attribute, so binding snake_case JSON here depends on the options'
        /// naming policy. The two nullable ids accept JSON null.
        /// </summary>
        public int Id { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }
        public int? EducationLevelId { get; set; }
        public int? OriginControlFormId { get; set; }
        public int SchoolId { get; set; }
        public bool IsExam { get; set; }
        public int GradeSystemId { get; set; }
    }
}
