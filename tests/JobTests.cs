/*
 * Runs OfficeOperate's export, read-back and apply jobs end to end and checks the workbook, log
 * and document that come out. Each test works on a protocol document that Protocol.Make writes
 * into a fresh temporary folder, or on a list it builds with ClosedXML. OfficeOperate's settings
 * are static fields, so the constructor and Export set logFileName, excelFileName, blEnglish and
 * blNewLine before any call. The jobs report through a ref message string, and an empty message is
 * taken as success.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using ReadWordContents;
using Xunit;

/// <summary>
/// The jobs through OfficeOperate as a caller runs them. They read the templates from, and log
/// to, the current directory, so they run one at a time from the folder that holds the templates.
/// </summary>
public class JobTests : IDisposable
{
    /// <summary>
    /// A random folder under the temp path; xUnit makes a new instance for each test, so each test
    /// gets its own folder, which Dispose deletes with everything in it.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public JobTests()
    {
        // Makes the relative "test.log" and the templates resolve against the build output folder,
        // whatever directory the runner started in.
        Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        Directory.CreateDirectory(dir);
        // File.Delete does not throw when the file is missing; clearing the log here means the
        // line count checked after an export covers only that test's run.
        File.Delete("test.log");
        OfficeOperate.logFileName = "test.log";
        OfficeOperate.excelFileName = "list.xlsx";
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    XLWorkbook Export(bool english, bool normal)
    {
        OfficeOperate.blEnglish = english;
        OfficeOperate.blNewLine = normal;
        string msg = string.Empty;
        var contents = OfficeOperate.GetWordContents(Protocol.Make(Path.Combine(dir, "p.docx")), "", ref msg);
        OfficeOperate.SaveAsExcle(dir, OfficeOperate.GetDictonaryForSaveToExcel(contents), ref msg);
        Assert.Equal("", msg);
        return new XLWorkbook(Path.Combine(dir, "list.xlsx"));
    }

    static string[] Row(XLWorkbook book, string sheet)
    {
        // Row 2 is the first data row under the header row; columns 1 to 14 are read as their
        // displayed text.
        return Enumerable.Range(1, 14).Select(c => book.Worksheet(sheet).Cell(2, c).GetFormattedString()).ToArray();
    }

    /// <summary>The page header of the exported list's first sheet, which ClosedXML does not read.</summary>
    string LeftHeader()
    {
        // The expected text starts with &L, Excel's code for the header's left section.
        using (var doc = SpreadsheetDocument.Open(Path.Combine(dir, "list.xlsx"), false))
            return doc.WorkbookPart.WorksheetParts.First().Worksheet.Descendants<OddHeader>().First().Text;
    }

    static OfficeOperate.Contents Row(string title, string flg, string tag, string content)
    {
        return new OfficeOperate.Contents { Title = title, flg = flg, Tag = tag, Content = content, local = title + "：" };
    }

    [Fact]
    public void ExportWritesEachControlToItsDomainSheetAndLogs()
    {
        using (var book = Export(false, true))
        {
            Assert.Equal(new[] { "DM", "AE", "共通" }, book.Worksheets.Select(s => s.Name));
            // In normal mode the control's two paragraphs reach the cell joined by a line feed;
            // the edc export checked below expects them run together.
            Assert.Equal(new[] { "AE", "AE", "AETERM", "Yes", "Note", "Headache\nNausea", "", "1", "Introduction", "1.1", "Background", "1", "T1", "" }, Row(book, "AE"));
            Assert.Equal(new[] { "DM", "DM", "", "", "", "Subjects", "", "2", "Plan", "2.1", "Visits", "2", "T3", "" }, Row(book, "DM"));
            // The section of chapter 1 is not carried into chapter 2.
            Assert.Equal(new[] { "XX", "XX", "VAR", "", "", "Male", "", "2", "Plan", "", "", "2", "T2", "" }, Row(book, "共通"));
            // Each sheet ends at row 2: one header row and the one control that belongs to it.
            Assert.All(book.Worksheets, s => Assert.Equal(2, s.LastRowUsed().RowNumber()));
            Assert.StartsWith("&LVersion 2.0 （作成日：2026年3月4日）  -  データ出力日時：", LeftHeader());
        }
        // The log is decoded as Shift_JIS; each record is comma-separated and ends with the
        // version, the creation date, the job, the mode and the language.
        var log = File.ReadAllLines("test.log", Encoding.GetEncoding("Shift_JIS"));
        Assert.Equal(2, log.Length);
        Assert.EndsWith(",Version 2.0,2026年3月4日,出力,通常,Japanese", log[1]);
        // The log gives the console back.
        Console.Out.Flush();

        // A sheet written past row 200 keeps all its rows.
        string msg = string.Empty;
        // Tags AE.V0 to AE.V198 give 199 rows on the AE sheet; under the header row the last lands
        // on row 200, so column 3 there must read V198.
        OfficeOperate.SaveAsExcle(dir, OfficeOperate.GetDictonaryForSaveToExcel(Enumerable.Range(0, 199)
            .Select(i => Row("R" + i.ToString("000"), null, "AE.V" + i, "")).ToList()), ref msg);
        using (var book = new XLWorkbook(Path.Combine(dir, "list.xlsx")))
            Assert.Equal("V198", book.Worksheet("AE").Cell(200, 3).GetString());
    }

    [Fact]
    public void ExportInEnglishEdcModeJoinsParagraphsAndLeavesTitlesOut()
    {
        // A culture whose date separator is not a slash.
        CultureInfo culture = CultureInfo.CurrentCulture;
        // de-DE writes dates with a dot, so the slashes expected in the header show that the date
        // is not formatted with the current culture's separator; finally puts the culture back for
        // later tests.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Export(true, false).Dispose();
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
        using (var book = new XLWorkbook(Path.Combine(dir, "list.xlsx")))
        {
            Assert.Equal(new[] { "DM", "AE", "Common" }, book.Worksheets.Select(s => s.Name));
            Assert.Equal("HeadacheNausea", Row(book, "AE")[5]);
            // Index 12 is column 13, which holds the title T1 in the Japanese normal export.
            Assert.Equal("", Row(book, "AE")[12]);
            Assert.StartsWith("&LVersion 2.0 (Creation Date:03/04/2026)  -  Data output time:", LeftHeader());
        }
    }

    [Fact]
    public void ReadBackTakesFlaggedRowsAndReportsBadOnes()
    {
        string path = Path.Combine(dir, "edited.xlsx");
        // Columns 1 to 6 take the first six values, column 13 the title and column 14 the flag;
        // data starts on row 2, so array index r is sheet row r + 2.
        using (var book = new XLWorkbook())
        {
            var sheet = book.AddWorksheet("AE");
            var rows = new[]
            {
                new[] { "AE", "AE", "AETERM", "Yes", "Note", "Headache", "T1", "2" },
                new[] { "DM", "DM", "", "", "", "Subjects", "T3", "9" },
                new[] { "AE", "AE", "AESEV", "", "", "Mild", "T4", "1" },
                new[] { "AE", "AE", "AEOUT", "", "", "Unflagged", "T5", "" },
                new[] { "AE", "CM", "AEDECOD", "", "", "", "T6", "1" },
                new[] { "AE", "AE", "AEACN", "", "", "", "", "2" },
                new[] { "AE", "AE", "AEREL", "", "", "", "T1", "9" },
            };
            sheet.Cell(1, 1).Value = "Domain";
            for (int r = 0; r < rows.Length; r++)
            {
                for (int c = 0; c < 6; c++) sheet.Cell(r + 2, c + 1).Value = rows[r][c];
                sheet.Cell(r + 2, 13).Value = rows[r][6];
                sheet.Cell(r + 2, 14).Value = rows[r][7];
            }
            book.SaveAs(path);
        }
        string msg = string.Empty;
        var contents = OfficeOperate.GetExcelContents(path, ref msg);
        // Only the first three entries are checked: rows with an empty flag, such as T5, do not
        // come back, and the tag is rebuilt from columns 2 to 5 as AE.AETERM=Yes(Note).
        Assert.Equal(new[] { "T1|2|AE.AETERM=Yes(Note)|Headache", "T3|9|DM|Subjects", "T4|1|AE.AESEV|Mild" },
            contents.Take(3).Select(c => c.Title + "|" + c.flg + "|" + c.Tag + "|" + c.Content));
        // Indexes 4, 5 and 6 are sheet rows 6, 7 and 8: a dataset that differs from the domain, a
        // missing title and a title (T1) already used; the messages are joined by CRLF.
        Assert.Equal("AEシートの6行目：DomainとDataset Nameが不一致\r\nAEシートの7行目：タイトルが未入力\r\nAEシートの8行目：タイトルが重複している", msg);
    }

    [Fact]
    public void ApplyUpdatesDeletesAndAddsOnlyWhenEveryRowMatches()
    {
        string path = Protocol.Make(Path.Combine(dir, "p.docx"));
        byte[] before = File.ReadAllBytes(path);
        string msg = string.Empty;
        // As the assertions below bear out, flag 2 rewrites a control's tag and content, 9 removes
        // the control, and 1 adds one unless the title exists.
        OfficeOperate.SaveToWord(path, "", new List<OfficeOperate.Contents>
        {
            Row("T1", "2", "AE.AETERM=No", "None"), Row("T2", "9", "XX.VAR", ""), Row("T3", "1", "DM", "Again"), Row("T4", "1", "VS.VSORRES", "120"),
        }, ref msg);
        Assert.Equal("", msg);
        // Before saving, the untouched document is kept beside it as p.bak.
        Assert.Equal(before, File.ReadAllBytes(Path.Combine(dir, "p.bak")));
        var after = OfficeOperate.GetWordContents(path, "", ref msg);
        // T3 exists already, so its add is dropped; T4 comes after a new page break.
        Assert.Equal(new[] { "T1|AE.AETERM=No|None|1", "T3|DM|Subjects|2", "T4|VS.VSORRES|120|3" },
            after.Select(c => c.Title + "|" + c.Tag + "|" + c.Content + "|" + c.Page));
        using (var doc = WordprocessingDocument.Open(path, false))
            Assert.DoesNotContain("Male", doc.MainDocumentPart.Document.Body.InnerText);

        path = Protocol.Make(Path.Combine(dir, "q.docx"));
        before = File.ReadAllBytes(path);
        // One title with no control (T8) rejects the whole batch: the document keeps its bytes and
        // no backup is written, although T1 matches.
        OfficeOperate.SaveToWord(path, "", new List<OfficeOperate.Contents> { Row("T1", "2", "AE", "x"), Row("T8", "2", "AE", "x") }, ref msg);
        Assert.Equal("T8：タイトルで紐付かない", msg);
        Assert.Equal(before, File.ReadAllBytes(path));
        Assert.False(File.Exists(Path.Combine(dir, "q.bak")));

        // With no file, a new document is made and not saved.
        msg = string.Empty;
        // msg is reset so that a message from this call alone would fail the check.
        OfficeOperate.SaveToWord("", "", new List<OfficeOperate.Contents> { Row("T9", "1", "AE", "x") }, ref msg);
        Assert.Equal("", msg);
    }

    [Fact]
    public void TagsSplitIntoSheetAndColumns()
    {
        OfficeOperate.blEnglish = false;
        var dic = OfficeOperate.GetDictonaryForSaveToExcel(new List<OfficeOperate.Contents>
        {
            Row("d", null, "FREE", ""), Row("c", null, "DM", ""), Row("b", null, "AE.AESEV(Note", ""), Row("a", null, "AE.AETERM=Yes（Note）", ""),
        });
        // Whatever the input order, the values come out as AE, DM, then the common sheet;
        // full-width parentheses split value and note, an unclosed one gives neither, and a tag
        // with no dot and no known domain lands in column 3 of the common sheet.
        Assert.Equal(new[] { "AE|AE|AE|AETERM|Yes|Note", "AE|AE|AE|AESEV||", "DM|DM|DM|||", "共通|||FREE||" },
            dic.Values.Select(c => string.Join("|", c.sht_nm, c.Col_1, c.Col_2, c.Col_3, c.Col_4, c.Col_5)));
        // The same title twice throws, so titles must be unique within one export.
        Assert.Throws<ArgumentException>(() => OfficeOperate.GetDictonaryForSaveToExcel(
            new List<OfficeOperate.Contents> { Row("a", null, "DM", ""), Row("a", null, "AE", "") }));
    }
}
