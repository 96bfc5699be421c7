/*
 * Turns a JSON array of student records into a filtered, sorted list of OvzRow entries, and can
 * write that list to an Excel sheet. BuildFromJson skips records flagged as deleted. For the rest
 * it reads class, birth date, sex, home-based periods and physical training group, and keeps a
 * student only when at least one status label applies. RunHeadless reads the students.json entry
 * from a zip archive, passes its text to BuildFromJson and writes the rows under a fixed header
 * row. Build serializes a student list and sends it down the same path, and the private helpers
 * turn raw sex and group codes into display text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ClosedXML.Excel;

namespace JournalWork.Services
{
    public static class OvzExportBuilder
    {
        /// <summary>
        /// The root must be an array: JsonDocument.Parse throws on malformed text, and
        /// EnumerateArray throws for any other root kind. Missing fields fall back to empty strings
        /// or zero.
        /// </summary>
        public static List<OvzRow> BuildFromJson(string json)
        {
            var rows = new List<OvzRow>();
            using (JsonDocument doc = JsonDocument.Parse(json))
            {
                foreach (JsonElement s in doc.RootElement.EnumerateArray())
                {
                    // Only a literal true skips the record; false, null or a missing flag keeps
                    // it.
                    if (s.TryGetProperty("deleted", out JsonElement d) && d.ValueKind == JsonValueKind.True) continue;

                    string name = s.TryGetProperty("user_name", out JsonElement un) ? un.GetString() : "";
                    string className = "";
                    bool homeBasedClass = false;
                    int classLevel = 0;
                    // If class_unit is missing or not an object, the defaults stay: empty class
                    // name, not home-based and level 0, so such students sort first.
                    if (s.TryGetProperty("class_unit", out JsonElement cu) && cu.ValueKind == JsonValueKind.Object)
                    {
                        if (cu.TryGetProperty("name", out JsonElement cn)) className = cn.GetString();
                        if (cu.TryGetProperty("home_based", out JsonElement hb) && hb.ValueKind == JsonValueKind.True)
                            homeBasedClass = true;
                        if (cu.TryGetProperty("class_level_id", out JsonElement cl) && cl.ValueKind == JsonValueKind.Number)
                            classLevel = cl.GetInt32();
                    }

                    bool homeProfile = s.TryGetProperty("home_based_profile", out JsonElement hbp) && hbp.ValueKind == JsonValueKind.True;

                    var periods = new List<string>();
                    if (s.TryGetProperty("home_based_periods", out JsonElement pr) && pr.ValueKind == JsonValueKind.Array)
                    {
                        foreach (JsonElement p in pr.EnumerateArray())
                        {
                            string from = p.TryGetProperty("date_from", out JsonElement f) ? f.GetString() : "";
                            string to = p.TryGetProperty("date_to", out JsonElement t) ? t.GetString() : "";
                            // A period with neither date is dropped, but one date alone is kept,
                            // e.g. a date_from with no date_to yields that date, the dash and
                            // nothing after it.
                            if (!string.IsNullOrEmpty(from) || !string.IsNullOrEmpty(to)) periods.Add(from + " — " + to);
                        }
                    }

                    string phys = "";
                    if (s.TryGetProperty("physical_training_group_id", out JsonElement pg) && pg.ValueKind != JsonValueKind.Null)
                    {
                        // A numeric group id becomes its digits, e.g. 4 -> "4", and a string id
                        // its text without quotes. Any other kind keeps its raw JSON text.
                        if (pg.ValueKind == JsonValueKind.Number) phys = pg.GetInt32().ToString();
                        else if (pg.ValueKind == JsonValueKind.String) phys = pg.GetString();
                        else phys = pg.GetRawText();
                    }

                    string birth = s.TryGetProperty("birth_date", out JsonElement bd) && bd.ValueKind == JsonValueKind.String ? bd.GetString() : "";
                    string sex = s.TryGetProperty("sex", out JsonElement sx) && sx.ValueKind == JsonValueKind.String ? sx.GetString() : "";

                    var statuses = new List<string>();
                    // Either the profile flag or at least one dated period marks the student as
                    // home-taught. Labels are collected in this order and joined with bullets
                    // below.
                    if (homeProfile || periods.Count > 0) statuses.Add("Надомник (ИОТ)");
                    if (homeBasedClass) statuses.Add("Класс НДО");
                    string phg = ResolvePhysGroup(phys);
                    // This compares against the display text from ResolvePhysGroup, so only a raw
                    // group id of 4, as a number or as the string "4", adds this status.
                    if (phg == "4 (специальная)") statuses.Add("Спецгруппа физкультуры");

                    // Students with no status are left out of the export entirely.
                    if (statuses.Count == 0) continue;

                    rows.Add(new OvzRow
                    {
                        Name = name ?? "",
                        Class_ = className ?? "",
                        ClassNum = classLevel,
                        BirthDate = birth,
                        Sex = ResolveSex(sex),
                        Status = string.Join(" • ", statuses),
                        HomeBasedPeriods = string.Join("; ", periods),
                        PhysGroup = phg
                    });
                }
            }
            // Numeric class level comes first, so level 2 precedes level 10, which a text sort
            // would reverse. Class name and then student name break ties.
            rows = rows.OrderBy(r => r.ClassNum).ThenBy(r => r.Class_).ThenBy(r => r.Name).ToList();
            return rows;
        }
        public static int RunHeadless(string zipPath, string outXlsx)
        {
            string json;
            using (var zip = System.IO.Compression.ZipFile.OpenRead(zipPath))
            {
                // The entry name must match exactly; if it is absent, the run stops with
                // FileNotFoundException carrying the archive path.
                var e = zip.GetEntry("students.json")
                    ?? throw new FileNotFoundException("В архиве нет students.json", zipPath);
                using (var s = e.Open()) using (var r = new StreamReader(s)) json = r.ReadToEnd();
            }
            var rows = BuildFromJson(json);
            using (var wb = new ClosedXML.Excel.XLWorkbook())
            {
                var ws = wb.Worksheets.Add("ОВЗ_надомники");
                string[] hdr = new[] { "ФИО", "Класс", "Дата рождения", "Пол", "Статус", "Периоды НДО", "Группа ФК" };
                // ClosedXML indexes cells from 1, so the headers fill row 1, columns 1 to 7.
                for (int c = 0; c < hdr.Length; c++)
                {
                    var cell = ws.Cell(1, c + 1);
                    cell.Value = hdr[c];
                    cell.Style.Font.Bold = true;
                    cell.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.LightGray;
                }
                // Data starts on sheet row 2, so list item i lands on row i + 2 and the column
                // order follows the header array. ClassNum is used only for sorting and is not
                // written.
                for (int i = 0; i < rows.Count; i++)
                {
                    var r = rows[i];
                    ws.Cell(i + 2, 1).Value = r.Name ?? "";
                    ws.Cell(i + 2, 2).Value = r.Class_ ?? "";
                    ws.Cell(i + 2, 3).Value = r.BirthDate ?? "";
                    ws.Cell(i + 2, 4).Value = r.Sex ?? "";
                    ws.Cell(i + 2, 5).Value = r.Status ?? "";
                    ws.Cell(i + 2, 6).Value = r.HomeBasedPeriods ?? "";
                    ws.Cell(i + 2, 7).Value = r.PhysGroup ?? "";
                }
                // Widths are fitted after all cells are filled, so they account for the data as
                // well as the headers.
                ws.Columns().AdjustToContents();
                wb.SaveAs(outXlsx);
            }
            // The count excludes the header row. When no student qualifies, it is zero and the
            // saved file holds only the header.
            return rows.Count;
        }
        // Оставляем совместимым старый API Build(List<Students>):
        // сериализуем через существующую модель и вызываем BuildFromJson.
        public static List<OvzRow> Build(System.Collections.Generic.List<Students> students)
        {
            // A null list gives an empty result without serializing anything.
            if (students == null) return new List<OvzRow>();
            string json = System.Text.Json.JsonSerializer.Serialize(students);
            return BuildFromJson(json);
        }
        #region Хелперы разрешения кодов
        private static string ResolveSex(string sex)
        {
            if (String.IsNullOrEmpty(sex)) return "";
            // Matching is case-insensitive, so "Male" or "F" both map. Unknown codes are returned
            // lowercased, e.g. "X" becomes "x".
            sex = sex.ToLower();
            if (sex == "male" || sex == "m" || sex == "м") return "М";
            if (sex == "female" || sex == "f" || sex == "ж") return "Ж";
            return sex;
        }
        // Группа ФК: код/имя из API -> человекочитаемо.
        private static string ResolvePhysGroup(object id)
        {
            if (id == null) return "";
            string s = id.ToString();
            if (s == "1") return "1 (основная)";
            if (s == "2") return "2 (подготовительная)";
            // Group 3 has no label and passes through as "3", and any unrecognised code is also
            // returned unchanged.
            if (s == "3") return "3";
            if (s == "4") return "4 (специальная)";
            return s;
        }
        // Период ИОТ: список объектов {date_from, date_to} -> "YYYY-MM-DD — YYYY-MM-DD; ..."
        private static string FormatPeriods(System.Collections.Generic.List<object> periods)
        {
            if (periods == null || periods.Count == 0) return "";
            var parts = new System.Collections.Generic.List<string>();
            foreach (var p in periods)
            {
                if (p is JsonElement el)
                {
                    if (el.ValueKind == JsonValueKind.Object)
                    {
                        string from = el.TryGetProperty("date_from", out var f) ? f.GetString() : "";
                        string to = el.TryGetProperty("date_to", out var t) ? t.GetString() : "";
                        if (!string.IsNullOrEmpty(from) || !string.IsNullOrEmpty(to)) parts.Add(from + " — " + to);
                    }
                }
            }
            return string.Join("; ", parts);
        }
        #endregion
    }
}
