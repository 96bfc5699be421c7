/*
 * Builds an Excel workbook with ClosedXML and saves it to the given path. Each named DataTable
 * becomes a worksheet, in the order the sequence yields them, with a styled header row, typed cell
 * values, borders and frozen panes. If notes are given, a notes sheet is added last. SafeSheetName
 * cleans each table name before it is used as a sheet name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ClosedXML.Excel;

namespace JournalWork.Services
{
    public static class XlsxWriter
    {
        public static void Save(string path, IEnumerable<Tuple<string,DataTable>> sheets, string[] notes)
        {
            using (var wb=new XLWorkbook())
            {
                foreach (var s in sheets)
                {
                    var dt=s.Item2;
                    var ws=wb.Worksheets.Add(SafeSheetName(s.Item1));
                    // Column names fill row 1, so data rows are written from row 2. Excel cells
                    // are 1-based, so table row r goes to sheet row r+2.
                    for (int c=0;c<dt.Columns.Count;c++) ws.Cell(1,c+1).Value=dt.Columns[c].ColumnName;
                    for (int r=0;r<dt.Rows.Count;r++)
                        for (int c=0;c<dt.Columns.Count;c++)
                        {
                            var v=dt.Rows[r][c];
                            var cell=ws.Cell(r+2,c+1);
                            // Null and DBNull values leave the cell empty.
                            if (v!=null && v!=DBNull.Value)
                            {
                                // Fractional types get a two-decimal display format. Integers are
                                // written as plain numbers, and any other type, such as dates, is
                                // written as its text form.
                                if (v is double || v is float || v is decimal) { cell.Value=Convert.ToDouble(v); cell.Style.NumberFormat.Format="0.00"; }
                                else if (v is int || v is long) cell.Value=Convert.ToDouble(v);
                                else cell.Value=v.ToString();
                            }
                        }
                    // With zero columns the header range would end at column 0, so it is kept at
                    // least one column wide.
                    int last=Math.Max(1,dt.Columns.Count);
                    var header=ws.Range(1,1,1,last);
                    header.Style.Font.Bold=true;
                    header.Style.Fill.BackgroundColor=XLColor.FromArgb(217,226,243);
                    header.Style.Alignment.WrapText=true;
                    header.Style.Alignment.Horizontal=XLAlignmentHorizontalValues.Center;
                    header.Style.Alignment.Vertical=XLAlignmentVerticalValues.Center;
                    if (dt.Rows.Count>0)
                    {
                        if (dt.Columns.Count>2) ws.Range(2,3,dt.Rows.Count+1,last).Style.Alignment.Horizontal=XLAlignmentHorizontalValues.Center;
                        var range=ws.Range(1,1,dt.Rows.Count+1,last);
                        range.Style.Border.InsideBorder=XLBorderStyleValues.Thin;
                        range.Style.Border.OutsideBorder=XLBorderStyleValues.Thin;
                        range.Style.Border.InsideBorderColor=XLColor.FromArgb(187,187,187);
                        range.Style.Border.OutsideBorderColor=XLColor.FromArgb(187,187,187);
                        // The header row and the first two columns stay visible while scrolling.
                        ws.SheetView.FreezeRows(1);
                        ws.SheetView.FreezeColumns(2);
                    }
                    ws.Row(1).Height=46;
                    ws.Columns().AdjustToContents(1.0,60.0);
                    // The autofit width of column 1 is clamped to 22–38, so a fit of 50 becomes
                    // 38. Column 2 keeps its autofit width, which is capped at 60.
                    if (dt.Columns.Count>0) ws.Column(1).Width=Math.Min(38,Math.Max(22,ws.Column(1).Width));
                    // Numeric-style columns from the third on are clamped to 11–16.
                    for (int c=3;c<=dt.Columns.Count;c++) ws.Column(c).Width=Math.Min(16,Math.Max(11,ws.Column(c).Width));
                }
                if (notes!=null && notes.Length>0)
                {
                    var ws=wb.Worksheets.Add("Пояснение");
                    ws.Cell(1,1).Value="Как читать отчёт";
                    ws.Cell(1,1).Style.Font.Bold=true;
                    for (int i=0;i<notes.Length;i++) ws.Cell(i+2,1).Value=notes[i];
                    // The source line sits after one blank row. With 3 notes in rows 2–4, it lands
                    // on row 6.
                    ws.Cell(notes.Length+3,1).Value="Источник: архив журнала «Моя школа», загруженный в программу.";
                    ws.Column(1).Width=100;
                }
                wb.SaveAs(path);
            }
        }
        private static string SafeSheetName(string name)
        {
            if (string.IsNullOrEmpty(name)) name="Лист";
            // Characters Excel forbids in sheet names become spaces.
            foreach (char ch in new[] { ':','\\','/','?','*','[',']' }) name=name.Replace(ch,' ');
            // Excel limits sheet names to 31 characters.
            return name.Length>31?name.Substring(0,31):name;
        }
    }
}
