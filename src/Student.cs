/*
 * Declares the data classes that System.Text.Json fills from the journal's JSON: student profiles
 * with their group links and final marks, teachers, attestation periods and their periods, class
 * units, lessons, control forms, attendance records, groups and curriculum subjects. Each JSON key
 * is bound through a JsonPropertyName attribute, so a C# property can be renamed freely, but the
 * attribute string must match the feed exactly, and matching is case-sensitive under default
 * options. Types nest: Students holds ClassUnit, Curricula, Mentor, StudentGroupLink and
 * FinalMark; AttestationPeriod holds Period; CurriculaPlan holds CurriculaClassUnit and
 * CurriculaSubject. The classes have no logic of their own. Setup, Tutor, StudTrimestr and a few
 * properties elsewhere carry no key mapping.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JournalWork {

    /// <summary>
    /// One student profile as the feed sends it. Loosely typed fields are object or
    /// List&lt;object&gt;, so their values must be checked at runtime before use. No list property
    /// here has an initializer, so a missing key leaves it null rather than empty, and readers have
    /// to test for null first.
    /// </summary>
    public class Students
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        /// <summary>
        /// CreatedAt is a string, yet it uses DateTimeMinuteConverter, the same converter that
        /// Period and AttestationPeriod attach to DateTime properties. System.Text.Json throws
        /// InvalidOperationException when an attribute's converter cannot convert the property's
        /// type, so that converter must handle both string and DateTime.
        /// </summary>
        [JsonPropertyName("created_at")]
        [JsonConverter(typeof(DateTimeMinuteConverter))]
        public string CreatedAt { get; set; }

        [JsonPropertyName("updated_at")]
        [JsonConverter(typeof(DateTimeMinuteConverter))]
        public string UpdatedAt { get; set; }
        

        /// <summary>
        /// DeletedAt has no converter, unlike CreatedAt and UpdatedAt, so it keeps the raw JSON
        /// text. Under default options a non-string JSON value here raises JsonException.
        /// </summary>
        [JsonPropertyName("deleted_at")]
        public string DeletedAt { get; set; }

        /// <summary>
        /// PersonId and OrganizationId are strings while the other ids are numbers. Under default
        /// options the feed must send them as JSON strings, because a bare number is not read into
        /// a string property.
        /// </summary>
        [JsonPropertyName("person_id")]
        public string PersonId { get; set; }

        [JsonPropertyName("transferred")]
        public bool Transferred { get; set; }

        [JsonPropertyName("school_id")]
        public int SchoolId { get; set; }

        [JsonPropertyName("organization_id")]
        public string OrganizationId { get; set; }

        [JsonPropertyName("user_id")]
        public int UserId { get; set; }

        [JsonPropertyName("study_mode_id")]
        public int StudyModeId { get; set; }

        /// <summary>
        /// Name is bound to the key user_name, not name, and no property of this class maps name. A
        /// name key in a student object is therefore ignored.
        /// </summary>
        [JsonPropertyName("user_name")]
        public string Name { get; set; }

        [JsonPropertyName("short_name")]
        public string ShortName { get; set; }

        [JsonPropertyName("last_name")]
        public string LastName { get; set; }

        [JsonPropertyName("first_name")]
        public string FirstName { get; set; }

        [JsonPropertyName("middle_name")]
        public string MiddleName { get; set; }

        [JsonPropertyName("change_password_required")]
        public bool ChangePasswordRequired { get; set; }

        [JsonPropertyName("birth_date")]
        public string BirthDate { get; set; }

        [JsonPropertyName("enlisted_on")]
        public string EnlistedOn { get; set; }

        [JsonPropertyName("gusoev_login")]
        public string GusoevLogin { get; set; }

        /// <summary>
        /// Non-nullable value-type properties such as this one read a JSON null, as well as a
        /// missing key, as zero or false (the loader's null converters).
        /// </summary>
        [JsonPropertyName("age")]
        public int Age { get; set; }

        [JsonPropertyName("sex")]
        public string Sex { get; set; }

        [JsonPropertyName("deleted")]
        public bool Deleted { get; set; }

        [JsonPropertyName("email")]
        public string Email { get; set; }

        [JsonPropertyName("phone_number")]
        public string PhoneNumber { get; set; }

        [JsonPropertyName("email_ezd")]
        public string EmailEzd { get; set; }

        [JsonPropertyName("phone_number_ezd")]
        public string PhoneNumberEzd { get; set; }

        /// <summary>
        /// The lower-case property name is used as it stands. The attribute fixes the JSON key, so
        /// renaming the property would leave deserialization unchanged but break code that refers
        /// to class_unit.
        /// </summary>
        [JsonPropertyName("class_unit")]
        public ClassUnit class_unit { get; set; }

        /// <summary>
        /// Properties typed object receive a plain value (long, double, string, bool or a list) from
        /// the loader's ObjectToNativeConverter; a JSON object stays a JsonElement.
        /// </summary>
        [JsonPropertyName("previously_class_unit")]
        public object PreviouslyClassUnit { get; set; }

        [JsonPropertyName("curricula")]
        public Curricula Curricula { get; set; }

        [JsonPropertyName("non_attendance")]
        public int NonAttendance { get; set; }

        [JsonPropertyName("mentors")]
        public List<Mentor> Mentors { get; set; }

        [JsonPropertyName("ispp_account")]
        public object IsppAccount { get; set; }

        [JsonPropertyName("previously_profile_id")]
        public object PreviouslyProfileId { get; set; }

        [JsonPropertyName("student_viewed")]
        public object StudentViewed { get; set; }

        [JsonPropertyName("migration_date")]
        public object MigrationDate { get; set; }

        [JsonPropertyName("education_level")]
        public string EducationLevel { get; set; }

        [JsonPropertyName("class_level")]
        public string ClassLevel { get; set; }

        [JsonPropertyName("physical_training_group_id")]
        public object PhysicalTrainingGroupId { get; set; }

        [JsonPropertyName("snils")]
        public object Snils { get; set; }

        [JsonPropertyName("last_sign_in_at")]
        public object LastSignInAt { get; set; }

        /// <summary>
        /// Each StudentGroupLink names a subject and a list of class unit ids. Groups is null when
        /// the key is absent, so iterating it needs a null check.
        /// </summary>
        [JsonPropertyName("groups")]
        public List<StudentGroupLink> Groups { get; set; }

        [JsonPropertyName("marks")]
        public List<object> Marks { get; set; }

        /// <summary>
        /// FinalMarks is strongly typed, while marks, attendances and the other List&lt;object&gt;
        /// fields hold untyped items that must be cast before use.
        /// </summary>
        [JsonPropertyName("final_marks")]
        public List<FinalMark> FinalMarks { get; set; }

        [JsonPropertyName("attendances")]
        public List<object> Attendances { get; set; }

        [JsonPropertyName("lesson_comments")]
        public List<object> LessonComments { get; set; }

        [JsonPropertyName("home_based_periods")]
        public List<object> HomeBasedPeriods { get; set; }

        [JsonPropertyName("home_based_profile")]
        public bool HomeBasedProfile { get; set; }

        [JsonPropertyName("subjects")]
        public List<object> Subjects { get; set; }

        [JsonPropertyName("ae_attendances")]
        public List<object> AeAttendances { get; set; }

        [JsonPropertyName("ec_attendances")]
        public List<object> EcAttendances { get; set; }

        [JsonPropertyName("assignments")]
        public List<object> Assignments { get; set; }

        [JsonPropertyName("ae_groups")]
        public List<object> AeGroups { get; set; }

        [JsonPropertyName("left_on_registry")]
        public object LeftOnRegistry { get; set; }

        /// <summary>
        /// FullName and Class_ have no JsonPropertyName. The serializer matches them only against
        /// keys spelled like the property names, after the naming policy in force; when no such key
        /// exists they stay null.
        /// </summary>
        public string FullName { get; set; }
        public string Class_ { get; set; }
    }

    /// <summary>
    /// A student's link to a group; the dates are text in dd.MM.yyyy form.
    /// </summary>
    public class StudentGroupLink
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }

        [JsonPropertyName("begin_date")]
        public string BeginDate { get; set; }

        [JsonPropertyName("end_date")]
        public string EndDate { get; set; }

        [JsonPropertyName("subject_id")]
        public long SubjectId { get; set; }

        /// <summary>
        /// Ids are long here, while ClassUnit.Id is int, so comparing the two widens the int.
        /// </summary>
        [JsonPropertyName("class_unit_ids")]
        public List<long> ClassUnitIds { get; set; }
    }

    /// <summary>
    /// The short class record nested in a student. UnitClass below carries the same id, name and
    /// level fields plus letter, display name and student count. Ids here are int but long in
    /// Group.ClassUnitId and Teacher.ManagedClassUnitIds, so lookups across them widen to long.
    /// </summary>
    public class ClassUnit
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("class_level_id")]
        public int ClassLevelId { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("home_based")]
        public bool HomeBased { get; set; }
    }

    /// <summary>
    /// ClassLevelId is object rather than int, so null, a number or a string all deserialize
    /// without error. Callers must test its runtime type before comparing it with the int
    /// ClassLevelId fields elsewhere.
    /// </summary>
    public class Curricula
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("class_level_id")]
        public object ClassLevelId { get; set; }
    }

    public class Mentor
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }
    }

    /// <summary>
    /// One final mark of a student for one subject. Value and AttestationPeriodId are int?, so a
    /// JSON null stays null instead of becoming 0, which keeps "no value" apart from a mark of 0.
    /// IsYearMark and YearMark are separate keys, each filled independently.
    /// </summary>
    public class FinalMark
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }

        [JsonPropertyName("subject_id")]
        public long SubjectId { get; set; }

        [JsonPropertyName("value")]
        public int? Value { get; set; }

        [JsonPropertyName("grade_system_type")]
        public string GradeSystemType { get; set; }

        [JsonPropertyName("academic_year_id")]
        public int AcademicYearId { get; set; }

        [JsonPropertyName("attestation_period_id")]
        public int? AttestationPeriodId { get; set; }

        [JsonPropertyName("is_year_mark")]
        public bool IsYearMark { get; set; }

        [JsonPropertyName("attested")]
        public bool Attested { get; set; }

        [JsonPropertyName("academic_debt")]
        public bool AcademicDebt { get; set; }

        [JsonPropertyName("no_mark")]
        public bool NoMark { get; set; }

        [JsonPropertyName("comment")]
        public string Comment { get; set; }

        [JsonPropertyName("mark_type")]
        public object MarkType { get; set; }

        [JsonPropertyName("year_mark")]
        public bool YearMark { get; set; }

        [JsonPropertyName("is_good_reason")]
        public bool IsGoodReason { get; set; }

        [JsonPropertyName("manual_value")]
        public object ManualValue { get; set; }

        [JsonPropertyName("eliminated")]
        public bool Eliminated { get; set; }
    }

    /// <summary>
    /// A teacher with the groups and class units tied to them. AssignedGroupIds and
    /// ManagedClassUnitIds are long lists, the same width as Group.Id and Group.ClassUnitId.
    /// </summary>
    public class Teacher
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("school_id")]
        public int SchoolId { get; set; }

        /// <summary>
        /// SchoolIntegrationId is long while SchoolId is int, so an integration id above int range
        /// still reads without overflow.
        /// </summary>
        [JsonPropertyName("school_integration_id")]
        public long SchoolIntegrationId { get; set; }

        /// <summary>
        /// The property reads the key korpus. Renaming Building is safe only while the attribute
        /// stays.
        /// </summary>
        [JsonPropertyName("korpus")]
        public string Building { get; set; }

        [JsonPropertyName("assigned_group_ids")]
        public List<long> AssignedGroupIds { get; set; }

        [JsonPropertyName("managed_class_unit_ids")]
        public List<long> ManagedClassUnitIds { get; set; }
    }
    /// <summary>
    /// One span inside an attestation period. BeginDate and EndDate go through DateOnlyConverter,
    /// while CreatedAt and UpdatedAt go through DateTimeMinuteConverter, so each pair depends on
    /// its own converter's text format. AcademicYearId is nullable here but not in
    /// AttestationPeriod.
    /// </summary>
    public class Period
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("created_at")]
        [JsonConverter(typeof(DateTimeMinuteConverter))]
        public DateTime CreatedAt { get; set; }

        [JsonPropertyName("updated_at")]
        [JsonConverter(typeof(DateTimeMinuteConverter))]
        public DateTime UpdatedAt { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("begin_date")]
		[JsonConverter (typeof(DateOnlyConverter))]
        public DateTime BeginDate { get; set; }

        [JsonPropertyName("end_date")]
		[JsonConverter (typeof(DateOnlyConverter))]
        public DateTime EndDate { get; set; }

        [JsonPropertyName("attestation_periods_schedule_id")]
        public int AttestationPeriodsScheduleId { get; set; }

        [JsonPropertyName("academic_year_id")]
        public int? AcademicYearId { get; set; }
    }

    /// <summary>
    /// A schedule of attestation periods for one school and academic year. Its Period rows arrive
    /// in Periods, which stays null when the key is missing.
    /// </summary>
    public class AttestationPeriod
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("created_at")]
        [JsonConverter(typeof(DateTimeMinuteConverter))]
        public DateTime CreatedAt { get; set; }

        [JsonPropertyName("updated_at")]
        [JsonConverter(typeof(DateTimeMinuteConverter))]
        public DateTime UpdatedAt { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("school_id")]
        public int SchoolId { get; set; }

        [JsonPropertyName("organization_id")]
        public string OrganizationId { get; set; }

        [JsonPropertyName("academic_year_id")]
        public int AcademicYearId { get; set; }

        [JsonPropertyName("periods")]
        public List<Period> Periods { get; set; }
    }
    
    /// <summary>
    /// The fuller class record: letter, display name, unit name and pupil count besides id, level
    /// and name. Its Id is int like ClassUnit.Id.
    /// </summary>
    public class UnitClass
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("display_name")]
        public string DisplayName { get; set; }

        [JsonPropertyName("letter")]
        public string Letter { get; set; }

        [JsonPropertyName("school_id")]
        public int SchoolId { get; set; }

        [JsonPropertyName("class_level_id")]
        public int ClassLevelId { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("unit_name")]
        public string UnitName { get; set; }

        [JsonPropertyName("student_count")]
        public int StudentCount { get; set; }

        [JsonPropertyName("home_based")]
        public bool HomeBased { get; set; }
    }

    /// <summary>
    /// One scheduled lesson. IsoDateTime has no converter, so the default DateTime reader parses it
    /// and needs ISO 8601 text; any other format throws JsonException. The keys isLesson and isHome
    /// are camelCase unlike the rest, and under default matching they must appear exactly so.
    /// </summary>
    public class Lesson
    {
        [JsonPropertyName("group_id")]
        public long GroupId { get; set; }

        [JsonPropertyName("id")]
        public long Id { get; set; }

        [JsonPropertyName("iso_date_time")]
        public DateTime IsoDateTime { get; set; }

        [JsonPropertyName("teacher_id")]
        public long TeacherId { get; set; }

        [JsonPropertyName("teacher_name")]
        public string TeacherName { get; set; }

        [JsonPropertyName("building_name")]
        public string BuildingName { get; set; }

        [JsonPropertyName("isLesson")]
        public bool IsLesson { get; set; }

        [JsonPropertyName("isHome")]
        public bool IsHome { get; set; }

        /// <summary>
        /// These ids are long?, so a JSON null or missing value stays null instead of 0, and code
        /// must check HasValue before use.
        /// </summary>
        [JsonPropertyName("lesson_id")]
        public long? LessonId { get; set; }

        [JsonPropertyName("lesson_plan_id")]
        public long? LessonPlanId { get; set; }

        [JsonPropertyName("lesson_number")]
        public int LessonNumber { get; set; }

        [JsonPropertyName("lesson_name")]
        public string LessonName { get; set; }

        [JsonPropertyName("calendar_lesson_id")]
        public long? CalendarLessonId { get; set; }

        [JsonPropertyName("calendar_plan_id")]
        public long? CalendarPlanId { get; set; }

        [JsonPropertyName("lesson_type")]
        public string LessonType { get; set; }

        /// <summary>
        /// First, Last and AttestationPeriodsScheduleId have no attribute, so they bind only to
        /// keys spelled like the property names. Group maps a long? of the same name from
        /// attestation_periods_schedule_id.
        /// </summary>
        public bool First { get; set; }
        public bool Last { get; set; }
        public long? AttestationPeriodsScheduleId { get; set; }
    }

    /// <summary>
    /// A form of control for a subject. Weight and OriginControlFormId are int?, so a null in the
    /// feed stays null. ChildControlFormIds holds int values although Id itself is long.
    /// </summary>
    public class ControlForm
    {
        [JsonPropertyName("subject_id")]
        public long SubjectId { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("short_name")]
        public string ShortName { get; set; }

        [JsonPropertyName("education_level_id")]
        public int EducationLevelId { get; set; }

        [JsonPropertyName("origin_control_form_id")]
        public int? OriginControlFormId { get; set; }

        [JsonPropertyName("child_control_form_ids")]
        public List<int> ChildControlFormIds { get; set; }

        [JsonPropertyName("school_id")]
        public int SchoolId { get; set; }

        [JsonPropertyName("id")]
        public long Id { get; set; }

        [JsonPropertyName("is_exam")]
        public bool IsExam { get; set; }

        [JsonPropertyName("weight")]
        public int? Weight { get; set; }

    }

    /// <summary>
    /// One attendance record for a student at a scheduled lesson. Date is read through
    /// DateOnlyConverter like the Period dates. StudentProfileId is int while Group.StudentIds
    /// holds longs, so matching them widens the int.
    /// </summary>
    public class Attendance
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }

        /// <summary>
        /// Non-nullable: a null reason is read as 0.
        /// </summary>
        [JsonPropertyName("absence_reason_id")]
        public int AbsenceReasonId { get; set; }

        [JsonPropertyName("student_profile_id")]
        public int StudentProfileId { get; set; }

        [JsonPropertyName("schedule_lesson_id")]
        public long ScheduleLessonId { get; set; }

        [JsonPropertyName("teacher_id")]
        public int TeacherId { get; set; }

		[JsonPropertyName("date")]
		[JsonConverter(typeof(DateOnlyConverter))]
		public DateTime Date { get; set; }
    }
    
    /// <summary>
    /// A teaching group within a class unit and subject. Its key parallel_curriculum_id is bound to
    /// a list, so the JSON must carry an array; a single number there throws JsonException under
    /// default reading.
    /// </summary>
    public class Group
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("short_name")]
        public string ShortName { get; set; }

        [JsonPropertyName("subject_id")]
        public long SubjectId { get; set; }

        [JsonPropertyName("subject_name")]
        public string SubjectName { get; set; }

        /// <summary>
        /// ParentSubjectId is long?, so a group without a parent subject keeps null rather than 0.
        /// </summary>
        [JsonPropertyName("parent_subject_id")]
        public long? ParentSubjectId { get; set; }

        [JsonPropertyName("class_level_id")]
        public int ClassLevelId { get; set; }

        [JsonPropertyName("class_unit_id")]
        public long ClassUnitId { get; set; }

        [JsonPropertyName("class_unit_name")]
        public string ClassUnitName { get; set; }

        [JsonPropertyName("student_count")]
        public int StudentCount { get; set; }

        [JsonPropertyName("student_ids")]
        public List<long> StudentIds { get; set; }

        [JsonPropertyName("academic_year_id")]
        public int? AcademicYearId { get; set; }

        [JsonPropertyName("attestation_periods_schedule_id")]
        public long? AttestationPeriodsScheduleId { get; set; }

        [JsonPropertyName("parallel_curriculum_id")]
        public List<long> ParallelCurriculumIds { get; set; }

        [JsonPropertyName("is_metagroup")]
        public bool IsMetagroup { get; set; }
    }
    
    /// <summary>
    /// An element of CurriculaPlan.ClassUnits, holding only an id and a name.
    /// </summary>
    public class CurriculaClassUnit
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }
        [JsonPropertyName("name")]
        public string Name { get; set; }
    }
    
    /// <summary>
    /// One subject of a curriculum plan, listed in CurriculaPlan.Subjects.
    /// </summary>
    public class CurriculaSubject
    {
        [JsonPropertyName("subject_id")]
        public long SubjectId { get; set; }
        [JsonPropertyName("name")]
        public string Name { get; set; }
        /// <summary>
        /// The initializer means a missing hours key leaves an empty list. An explicit JSON null,
        /// under default handling, replaces it with null.
        /// </summary>
        [JsonPropertyName("hours")]
        public List<int> Hours { get; set; } = new List<int>();
    }

    /// <summary>
    /// A display setting for one schedule row. The lower-case properties carry no attribute, so
    /// they are written and read under exactly these spellings, subject to the naming policy.
    /// </summary>
    public class Setup
    {
        /// <summary>
        /// Используется в расписании?
        /// </summary>
        public bool use { get; set; }
        
        /// <summary>
        /// Заголовок строки в расписании
        /// </summary>
        public string text { get; set; }
        
        /// <summary>
        /// Цвет для заголовка и предмета в расписании
        /// </summary>
        public int kod { get; set; }
    }
    
    /// <summary>
    /// Not bound to any JSON keys. The class is named both by text in Class_ and by an index in
    /// ClassNum, and the two must agree for lookups by either to find the same class.
    /// </summary>
    public class Tutor  // Классный руководитель
    {
        public string Name { get; set; }
        public string Class_ { get; set; }   // В каком классе
        public int ClassNum { get; set; }   // В каком классе из таблицы classunits.json
        public string Building { get; set; }    // Кабинет классного руководителя
    }

    /// <summary>
    /// One mark of one student, with its class, subject and date. The record is flat, so rows can
    /// be grouped by ClassNum, Subject or dt without touching the Students records.
    /// </summary>
    public class StudTrimestr
    {
        public string Name { get; set; }        // ФИО ученика
        public string Class_ { get; set; }      // Имя класса
        public int ClassNum { get; set; }       // Класс из таблицы classunits.json
        public string Subject { get; set; }     // предмет, которому принадлежит балл
        public DateTime dt { get; set; }        // Дата которую поставили в оценке
        public int balls { get; set; }          // Балл
    }

}
