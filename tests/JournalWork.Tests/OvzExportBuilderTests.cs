/*
 * Checks how pupils with a special status are listed for export. BuildFromJson reads a JSON array
 * of student records, Build takes the students of an archive loaded by ArchiveDataLoader, and
 * RunHeadless turns an archive file into a workbook file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JournalWork.Services;
using Xunit;

namespace JournalWork.Tests
{
    /// <summary>OvzExportBuilder: who is listed and with which statuses.</summary>
    public class OvzExportBuilderTests
    {
        [Fact]
        public void Statuses_ComeFromProfilePeriodsClassAndPhysicalGroup()
        {
            // Six records, one per case: Я has only a home-based period; Б has a home-based
            // profile, a home-based class and PE group 4; В has group "4" as a string; Г has group
            // 2 and an empty period; Д is deleted; А has a profile and a sex.
            var rows = OvzExportBuilder.BuildFromJson(@"[
                {""user_name"":""Я"",""class_unit"":{""name"":""10-А"",""class_level_id"":10},""home_based_periods"":[{""date_from"":""2024-09-01""}]},
                {""user_name"":""Б"",""class_unit"":{""name"":""9-НДО"",""class_level_id"":9,""home_based"":true},""home_based_profile"":true,""physical_training_group_id"":4},
                {""user_name"":""В"",""class_unit"":{""name"":""9-А"",""class_level_id"":9},""physical_training_group_id"":""4""},
                {""user_name"":""Г"",""class_unit"":{""name"":""9-А"",""class_level_id"":9},""physical_training_group_id"":2,""home_based_periods"":[{}]},
                {""user_name"":""Д"",""deleted"":true,""home_based_profile"":true},
                {""user_name"":""А"",""class_unit"":{""name"":""9-А"",""class_level_id"":9},""home_based_profile"":true,""sex"":""Ж""}
            ]");

            // Г and Д are not listed. The expected order follows the class (9-А, 9-НДО, then 10-А,
            // with 10 after 9) and then the name.
            Assert.Equal(new[] { "А", "В", "Б", "Я" }, rows.Select(r => r.Name));
            Assert.Equal("Ж", rows[0].Sex);
            // The string "4" is read the same as the number 4.
            Assert.Equal(("Спецгруппа физкультуры", "4 (специальная)"), (rows[1].Status, rows[1].PhysGroup));
            // Б's three statuses are joined in a fixed order: profile, class, then PE group.
            Assert.Equal("Надомник (ИОТ) • Класс НДО • Спецгруппа физкультуры", rows[2].Status);
            Assert.Equal("4 (специальная)", rows[2].PhysGroup);
            Assert.Equal("Надомник (ИОТ)", rows[3].Status);
            // A period with no end date keeps the dash and leaves the end blank.
            Assert.Equal("2024-09-01 — ", rows[3].HomeBasedPeriods);
        }

        [Fact]
        public void Build_FromTheLoadedModel_KeepsNamesAndClasses()
        {
            var loader = new ArchiveDataLoader();
            // The archive written by TestArchive.School has two pupils, both in 5-А.
            loader.Load(TestArchive.Write(TestArchive.School()));

            List<OvzRow> rows = OvzExportBuilder.Build(loader.Students);

            Assert.Equal(new[] { "Иванов Иван", "Петров Пётр" }, rows.Select(r => r.Name));
            Assert.All(rows, r => Assert.Equal("5-А", r.Class_));
        }

        [Fact]
        public void RunHeadless_WithoutStudentsFile_Fails()
        {
            var files = TestArchive.School();
            files.Remove("students.json");
            string zip = TestArchive.Write(files);

            // Without students.json no output is written; RunHeadless throws instead.
            Assert.Throws<FileNotFoundException>(() => OvzExportBuilder.RunHeadless(zip, zip + ".xlsx"));
        }
    }
}
