/*
 * Checks how ArchiveDataLoader reads the JSON files of a journal archive and how JournalArchive
 * reads the export stamp in archive file names. Each test writes a zip through TestArchive.Write,
 * from a few hand-written files or from the sample school of TestArchive.School, then loads it and
 * inspects the typed lists. The asserts pin down the converters' rules: nulls become defaults,
 * numbers and text convert both ways, and dates keep only the day or the minute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace JournalWork.Tests
{
    /// <summary>ArchiveDataLoader and its JSON converters; JournalArchive's file-name rules.</summary>
    public class ArchiveLoaderTests
    {
        /// <summary>
        /// A fresh loader per call, so no test sees another's data.
        /// </summary>
        private static ArchiveDataLoader Load(Dictionary<string, object> files)
        {
            var loader = new ArchiveDataLoader();
            loader.Load(TestArchive.Write(files));
            return loader;
        }

        [Fact]
        public void NullsReadAsDefaults_NumbersFromText_TextFromScalars()
        {
            // id and student_profile_id come as text, user_name as a number and sex as a boolean;
            // nulls stand in for a number, a flag and a nested id.
            var loader = Load(new Dictionary<string, object>
            {
                ["students.json"] = "[{\"id\":\"7\",\"user_name\":123,\"sex\":true,\"age\":null,\"deleted\":null," +
                                    "\"school_id\":null,\"groups\":[{\"id\":null,\"begin_date\":\"01.09.2024\"}]}]",
                ["marks.json"] = "[{\"student_profile_id\":\"7\",\"name\":\"4\",\"weight\":null,\"group_id\":null}]"
            });

            Students s = loader.Students.Single();
            Assert.Equal(7, s.Id);
            Assert.Equal("123", s.Name);
            // The file gives no full name, and FullName takes the name.
            Assert.Equal("123", s.FullName);
            Assert.Equal("true", s.Sex);
            Assert.Equal(0, s.Age);
            Assert.False(s.Deleted);
            Assert.Equal(0, s.Groups.Single().Id);
            Mark m = loader.Marks.Single();
            Assert.Equal(4, m.Name);
            // Weight is nullable and stays null rather than 0.
            Assert.Null(m.Weight);
            Assert.Equal(7, m.StudentProfileId);
        }

        [Fact]
        public void Dates_KeepTheDayOrTheMinuteAsWritten()
        {
            var loader = Load(new Dictionary<string, object>
            {
                ["students.json"] = "[{\"id\":1,\"created_at\":\"2024-09-02T10:15:42.123+03:00\",\"updated_at\":\"вчера\"}]",
                ["marks.json"] = "[{\"date\":\"02.09.2024\",\"created_at\":\"2024-09-02T20:15:42+03:00\"},{\"date\":null,\"created_at\":null}]",
                ["periods.json"] = "[{\"id\":5,\"created_at\":\"2024-08-30T09:00:59\",\"periods\":[" +
                                   "{\"id\":1,\"name\":\"1 триместр\",\"begin_date\":\"2024-09-01T00:00:00+03:00\",\"end_date\":\"2024-11-30\"}," +
                                   "{\"id\":2,\"name\":\"Полугодие 2\",\"begin_date\":\"2024-12-01\",\"end_date\":\"2025-05-31\"}]}]"
            });

            // created_at stays text cut to the minute, with the clock time as written and the
            // offset dropped; an unreadable updated_at is kept as it is.
            Assert.Equal("2024-09-02 10:15", loader.Students[0].CreatedAt);
            Assert.Equal("вчера", loader.Students[0].UpdatedAt);
            Assert.Equal(new DateTime(2024, 9, 2), loader.Marks[0].Date);
            // The seconds are dropped and the +03:00 offset is ignored, so 20:15 stays 20:15.
            Assert.Equal(new DateTime(2024, 9, 2, 20, 15, 0), loader.Marks[0].CreatedAt);
            // A null date reads as DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, loader.Marks[1].Date);
            AttestationPeriod ap = loader.Attestations.Single();
            Assert.Equal(new DateTime(2024, 8, 30, 9, 0, 0), ap.CreatedAt);
            Assert.Equal(new DateTime(2024, 9, 1), ap.Periods[0].BeginDate);
            // Period names are rewritten: «1 триместр» and «Полугодие 2» become АП plus their
            // number.
            Assert.Equal(new[] { "АП1", "АП2" }, ap.Periods.Select(p => p.Name));
        }

        [Fact]
        public void Lessons_ShortTeacherNamesAndDayOnlyTimes()
        {
            var loader = Load(TestArchive.School());

            Lesson l = loader.Lessons[0];
            Assert.Equal("Сидорова М. И.", l.TeacherName);
            // The lesson time is cut to the day.
            Assert.Equal(new DateTime(2024, 9, 2), l.IsoDateTime);
        }

        [Fact]
        public void BrokenFile_FailsTheWholeLoad()
        {
            var files = TestArchive.School();
            // A lesson date in dd.MM.yyyy HH:mm form is rejected, and Load throws instead of
            // returning the other files.
            files["lessons.json"] = "[{\"id\":1,\"iso_date_time\":\"02.09.2024 08:30\"}]";

            Assert.Throws<AggregateException>(() => Load(files));
        }

        [Fact]
        public void AnalysisDateAndNewerArchive_ComeFromTheExportStamp()
        {
            string zip = TestArchive.Write(TestArchive.School());
            string dir = Path.GetDirectoryName(zip);
            // A sibling archive with a later stamp; one with an earlier stamp sits beside it and
            // must be passed over.
            string newer = Path.Combine(dir, "digit_journals_2024-09-11_08-00-00.zip");
            File.WriteAllText(newer, "");
            File.WriteAllText(Path.Combine(dir, "digit_journals_2024-09-09_08-00-00.zip"), "");

            // With a late 'now' the date comes from the archive's stamp; with an earlier 'now' it
            // is that day, with the time dropped.
            Assert.Equal(new DateTime(2024, 9, 10), JournalArchive.AnalysisDate(zip, new DateTime(2024, 12, 1)));
            Assert.Equal(new DateTime(2024, 9, 5), JournalArchive.AnalysisDate(zip, new DateTime(2024, 9, 5, 18, 0, 0)));
            Assert.Equal(newer, JournalArchive.FindNewer(zip));
            Assert.Null(JournalArchive.FindNewer(newer));
            // An impossible month in the stamp gives null rather than an exception.
            Assert.Null(JournalArchive.ExportTime("digit_journals_2024-13-01_00-00-00.zip"));
        }
    }
}
