/*
 * Supplies the test data and the hooks the UI tests need. School describes a small school as a map
 * from archive entry name to an object graph. Write serializes each graph to JSON inside a zip in
 * a new temp folder, which FormSkin.OpenArchive reads back. SetOption writes Program's static
 * option properties by reflection, and RunProgram starts the built executable as a child process,
 * under mono when the tests run on Mono. Options and forms are shared across the whole process, so
 * the assembly attribute turns off parallel test runs to keep one test's options from leaking into
 * another running at the same time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.Json;
using JournalWork;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace JournalWork.Tests
{
    /// <summary>
    /// Builds journal archives in temp folders, as the browser export lays them out, and runs the
    /// program the way its users do.
    /// </summary>
    public static class TestArchive
    {
        /// <summary>
        /// The time stamp in this name is the only place the archive carries the analysis day that
        /// WindowTests expects OpenArchive to report.
        /// </summary>
        public const string ZipName = "digit_journals_2024-09-10_12-00-00.zip";

        /// <summary>
        /// Class 5-А (level 5) with one maths group of two pupils, five lessons from Monday
        /// 02.09.2024, three marks and trimesters АП1–АП3. A third pupil is deleted.
        /// </summary>
        public static Dictionary<string, object> School()
        {
            // Five lessons on consecutive days, ids 1000 to 1004, all in group 100 with one
            // teacher and one building; marks reference only 1000 and 1001, homework 1000 and the
            // homework absence 1002.
            var lessons = new List<object>();
            for (int i = 0; i < 5; i++)
                lessons.Add(new
                {
                    id = 1000 + i, group_id = 100, iso_date_time = new DateTime(2024, 9, 2 + i, 8, 30, 0),
                    teacher_id = 5, teacher_name = "Сидорова Мария Ивановна", building_name = "Главный корпус",
                    lesson_number = 1, lesson_name = "Тема " + i
                });
            // One anonymous object is shared by every student entry, so all three pupils serialize
            // with class id 10, which classes.json and the group's class_unit_id also use.
            var classUnit = new { id = 10, class_level_id = 5, name = "5-А", home_based = false };
            // The object[] arrays mix differently shaped anonymous types, which System.Text.Json
            // writes by their runtime type; casts such as (int?)null give an anonymous property a
            // type, so the JSON holds an explicit null.
            return new Dictionary<string, object>
            {
                ["students.json"] = new object[]
                {
                    new
                    {
                        // The first pupil has final marks for periods 11 and 13 plus a year mark,
                        // a mentor and a home-based period; the second has one mark-less final
                        // mark for period 11; the third is deleted, yet it is still counted among
                        // the three loaded students.
                        id = 1, user_name = "Иванов Иван", class_unit = classUnit, birth_date = "2013-05-01", sex = "male",
                        groups = new[] { new { id = 100, begin_date = "01.09.2024", subject_id = 1, class_unit_ids = new[] { 10 } } },
                        final_marks = new object[]
                        {
                            new { id = 1, subject_id = 1, value = 5, attestation_period_id = 11, attested = true },
                            new { id = 2, subject_id = 1, value = 4, attestation_period_id = 13, attested = true },
                            new { id = 3, subject_id = 1, value = 5, is_year_mark = true, attested = true }
                        },
                        mentors = new[] { new { id = 7, name = "Петрова Анна Сергеевна" } },
                        home_based_profile = true,
                        home_based_periods = new[] { new { date_from = "2024-09-01", date_to = "2024-12-31" } }
                    },
                    new
                    {
                        id = 2, user_name = "Петров Пётр", class_unit = classUnit, sex = "F", physical_training_group_id = 4,
                        groups = new[] { new { id = 100, begin_date = "01.09.2024", subject_id = 1, class_unit_ids = new[] { 10 } } },
                        final_marks = new object[] { new { id = 4, subject_id = 1, value = (int?)null, no_mark = true, attestation_period_id = 11 } }
                    },
                    new { id = 3, user_name = "Выбывший Олег", deleted = true, class_unit = classUnit, home_based_profile = true }
                },
                ["groups.json"] = new[]
                {
                    new
                    {
                        // The group links the rest by id: students 1 and 2, period schedule 50 in
                        // periods.json and curriculum 900 in curricula.json.
                        id = 100, name = "5-А Математика", subject_id = 1, subject_name = "Математика", class_level_id = 5,
                        class_unit_id = 10, class_unit_name = "5-А", student_count = 2, student_ids = new[] { 1, 2 },
                        attestation_periods_schedule_id = 50, parallel_curriculum_id = new[] { 900 }
                    }
                },
                ["lessons.json"] = lessons,
                ["marks.json"] = new object[]
                {
                    new { id = 1, student_profile_id = 1, group_id = 100, schedule_lesson_id = 1000, control_form_id = 70, name = "5", weight = 2, date = "2024-09-02", created_at = "2024-09-02T10:00:00" },
                    new { id = 2, student_profile_id = 1, group_id = 100, schedule_lesson_id = 1001, control_form_id = 71, name = "4", weight = (int?)null, date = "2024-09-03", created_at = "2024-09-03T10:00:00" },
                    new { id = 3, student_profile_id = 2, group_id = 100, schedule_lesson_id = 1001, control_form_id = 71, name = "3", weight = (int?)null, date = "2024-09-03", created_at = "2024-09-03T10:00:00" }
                },
                ["attendances.json"] = new[] { new { id = 1, absence_reason_id = 3, student_profile_id = 2, schedule_lesson_id = 1000, teacher_id = 5, date = "2024-09-02" } },
                ["homework.json"] = new[] { new { schedule_lesson_id = 1000, date_assigned_on = "2024-09-03", created_at = "2024-09-02T12:00:00" } },
                ["homework_absences.json"] = new[] { new { schedule_lesson_id = 1002 } },
                ["controls.json"] = new[]
                {
                    new { id = 70, subject_id = 1, name = "Контрольная работа", weight = 2 },
                    new { id = 71, subject_id = 1, name = "Устный ответ", weight = 1 }
                },
                ["periods.json"] = new[]
                {
                    new
                    {
                        // Three periods under schedule 50; ids 11 and 13 are the ones the final
                        // marks point to, and OpenArchive names them АП1 to АП3 in this order.
                        id = 50, name = "Триместры", academic_year_id = 12,
                        periods = new[]
                        {
                            new { id = 11, name = "1 триместр", begin_date = "2024-09-01", end_date = "2024-11-30" },
                            new { id = 12, name = "2 триместр", begin_date = "2024-12-01", end_date = "2025-02-28" },
                            new { id = 13, name = "3 триместр", begin_date = "2025-03-01", end_date = "2025-05-31" }
                        }
                    }
                },
                ["classes.json"] = new[] { new { id = 10, name = "5-А", class_level_id = 5, home_based = false } },
                ["curricula.json"] = new[]
                {
                    new
                    {
                        // Each week is a pair of [year, month, day] arrays, and hours holds one
                        // planned count per week: here 6 for the only week, against which the five
                        // lessons fall short by one.
                        id = 900, name = "5 А", class_level_id = 5, days_in_week = 5,
                        weeks = new[] { new[] { new[] { 2024, 9, 2 }, new[] { 2024, 9, 8 } } },
                        subjects = new[] { new { subject_id = 1, name = "Математика", hours = new[] { 6 } } }
                    }
                },
                ["empty_groups.json"] = new object[0]
            };
        }

        public static string NewDir()
        {
            // The Guid in N form makes each folder name new on every call; the folders are left
            // behind.
            string dir = Path.Combine(Path.GetTempPath(), "jw_test_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Writes the files into a new zip; a string value is written as raw JSON.</summary>
        public static string Write(Dictionary<string, object> files, string name = ZipName)
        {
            // Each zip gets its own folder, so the fixed default name never collides.
            string path = Path.Combine(NewDir(), name);
            // In Create mode only one entry may be open at a time, so each writer is disposed,
            // closing its entry, before the next is made; UTF-8 is written without a byte order
            // mark, and a string value goes in unchanged so a test can supply any text.
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (var kv in files)
                    using (var w = new StreamWriter(zip.CreateEntry(kv.Key).Open(), new UTF8Encoding(false)))
                        w.Write(kv.Value as string ?? JsonSerializer.Serialize(kv.Value));
            return path;
        }

        /// <summary>Runs JournalWork.exe with these arguments and returns its exit code.</summary>
        public static int RunProgram(params string[] args)
        {
            // The executable is looked for next to the test assembly, so it must be copied into
            // the test output folder.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JournalWork.exe");
            var quoted = new List<string>();
            foreach (string a in args)
                quoted.Add("\"" + a + "\"");
            // On Mono the executable becomes the first, quoted argument of the mono launcher,
            // ahead of the program's own arguments.
            bool mono = Type.GetType("Mono.Runtime") != null;
            var psi = new ProcessStartInfo(mono ? "mono" : exe,
                (mono ? "\"" + exe + "\" " : "") + string.Join(" ", quoted))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var p = Process.Start(psi))
            {
                // Both streams are read to the end and discarded so the child does not stall on a
                // full output pipe before WaitForExit.
                p.StandardOutput.ReadToEnd();
                p.StandardError.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        /// <summary>Sets one of Program's parsed command-line options, as Main would.</summary>
        public static void SetOption(string name, object value)
        {
            // An unknown type or option name makes GetType or GetProperty yield null, and the call
            // then throws; the value must match the property's type, and the null target selects
            // the static property.
            typeof(FormSkin).Assembly.GetType("JournalWork.Program")
                .GetProperty(name, BindingFlags.Public | BindingFlags.Static)
                .SetValue(null, value);
        }
    }
}
