/*
 * Copies tagged text between the content controls of a Word document and an Excel workbook, in
 * both directions, by driving hidden Word and Excel instances through COM interop. On export,
 * GetWordContents reads each control's title, tag, text, page and enclosing level-1 and level-2
 * headings. GetDictonaryForSaveToExcel splits the tags into columns keyed by title, and
 * SaveAsExcle writes those rows into a template workbook with one sheet per domain. On import,
 * GetExcelContents turns flagged rows back into Contents, and SaveToWord applies them as
 * additions, updates or deletions. The static flags blEnglish and blNewLine choose the language,
 * the template and how line breaks are handled. strOutput2ExcelInfo carries header text and a
 * timestamp from the Word step to SaveAsExcle and OutputLog, so a Word step must run first.
 */
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Interop.Word;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace ReadWordContents
{
    public class OfficeOperate
    {
        /// <summary>
        /// Win32 call that KillExcel uses to turn Excel's main window handle into the id of the
        /// process that owns it.
        /// </summary>
        [DllImport("User32.dll", EntryPoint = "GetWindowThreadProcessId")]
        public static extern int GetWindowThreadProcessId(IntPtr hWnd, out int ProcessId);
        /// <summary>
        /// When true, the shared sheet is named "Common" and the English templates, month/day/year
        /// dates and English header labels are used. When false, the Japanese equivalents are used.
        /// </summary>
        public static bool blEnglish = false;
        /// <summary>
        /// One content control's data. Export fills Title, Tag, Content, Page and the heading
        /// fields. Import fills Title, Tag, Content, flg (the action code from column 14) and local
        /// (a sheet-and-row prefix for error messages).
        /// </summary>
        public struct Contents
        {
            /// <summary>
            /// title
            /// </summary>
            public String Title;
            /// <summary>
            /// Tag
            /// </summary>
            public String Tag;
            /// <summary>
            /// Content
            /// </summary>
            public String Content;
            /// <summary>
            /// 大目次
            /// </summary>
            public String BCatalog;
            /// <summary>
            /// Text of the enclosing level-1 heading paragraph; BCatalog holds that heading's list
            /// number.
            /// </summary>
            public String BCatalogName;
            /// <summary>
            /// 中目次
            /// </summary>
            public String Catalog;
            /// <summary>
            /// Text of the enclosing level-2 heading paragraph; Catalog holds its list number.
            /// </summary>
            public String CatalogName;
            /// <summary>
            /// Page
            /// </summary>
            public String Page;
            /// <summary>
            /// flg
            /// </summary>
            public String flg;
            /// <summary>
            /// local
            /// </summary>
            public String local;
        }

        /// <summary>
        /// Index 0 and index 1 are the third and fourth fields of the first section's header, and
        /// stay empty when no header has more than three fields. Index 2 is the time of the Word
        /// step in yyyy/MM/dd HH:mm:ss invariant form, which SaveAsExcle parses back with that same
        /// pattern.
        /// </summary>
        private static string[] strOutput2ExcelInfo;
        /// <summary>
        /// File name only; SaveAsExcle joins it to the output folder.
        /// </summary>
        public static string excelFileName;
        /// <summary>
        /// Resolved against the current directory by both callers of OutputLog.
        /// </summary>
        public static string logFileName;
        
        /// <summary>
        /// When true, Word line breaks become CRLF, the title goes to column 13 and the normal
        /// templates are used. When false, breaks are removed and the EDC templates are used; the
        /// log records the mode either way.
        /// </summary>
        public static bool blNewLine = false;
        /// <summary>
        /// A tag prefix found here gets its own sheet; any other prefix goes to the shared sheet.
        /// SaveAsExcle looks up sheets by these names, and when the template has no such sheet the
        /// previously active sheet stays active and receives the rows.
        /// </summary>
        static List<string> DomainList = InitList();
        private static List<string> InitList()
        {
            return new List<string> { "TA", "TD", "TE", "TI", "TS", "TV", "CO", "DM", "SE", "SV", "CM", "EC", "EX", "PR", "SU", "AE", "CE", "DS", "DV", "HO", "MH", "DA", "DD", "EG", "FA", "IE", "IS", "LB", "MB", "MI", "MO", "MS", "PC", "PE", "PP", "QS", "RP", "RS", "SC", "SR", "SS", "TR", "TU", "VS" };
        }
        /// <summary>
        /// 規格書から取得
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static List<Contents> GetWordContents(string filePath, string password, ref string msg)
        {
            // Missing.Value fills the optional COM arguments that are left at Word's defaults.
            object missing = System.Reflection.Missing.Value;

            // Filled one entry per content control. Whatever was read before an exception is still
            // returned, and msg holds the error.
            List<Contents> ls = new List<Contents>();
            // 创建Word 应用程序变量
            Microsoft.Office.Interop.Word.Application objApp = new Microsoft.Office.Interop.Word.Application();
            // Word是否可见 
            // 设置为false后，打开文档时Word运行，但是不可见（如同后台运行） 
            // 默认为false 
            objApp.Visible = false;
            //创建Word文档 
            Microsoft.Office.Interop.Word.Document objDoc = null;
            try
            {
                // 打开模板
                
                objDoc = objApp.Documents.Open(filePath, ref missing, true, missing,
                                            password, missing, missing, missing, missing, missing, missing, missing,
                                            missing, missing, missing, ref missing);
                // 分割符
                String splitStr = String.Empty;
                // TablesOfContents is 1-based. With no table of contents, splitStr stays empty and
                // Split returns a single empty string.
                if (0 < objDoc.TablesOfContents.Count)
                    splitStr = objDoc.TablesOfContents[1].Range.Text;
                string[] tableOfContents = splitStr.Split('\r');

                //从文档中找出第个一级的标题
                var dic_lvl1 = new Dictionary<int, KeyValuePair<string, string>>();//this will hold the key-value pairs of 1 list items and the text after the item position in the doc
                // Both heading maps are built before the control loop because GetContentsLocation
                // finds headings by comparing character offsets against their keys.
                GetAllChapterTitleMap(ref objDoc, ref dic_lvl1, WdOutlineLevel.wdOutlineLevel1);
                //从文档中找出第个二级的标题
                var dic_lvl2 = new Dictionary<int, KeyValuePair<string, string>>();//this will hold the key-value pairs of 1 list items and the text after the item position in the doc
                GetAllChapterTitleMap(ref objDoc, ref dic_lvl2, WdOutlineLevel.wdOutlineLevel2);

                // Each control becomes one Contents, in the order the ContentControls collection
                // yields them.
                foreach (Microsoft.Office.Interop.Word.ContentControl cc in objDoc.ContentControls)
                {
                    OfficeOperate.Contents c = new OfficeOperate.Contents();
                    c.Title = cc.Title;
                    c.Tag = cc.Tag;
                    // The adjusted page number is the one Word displays for the end of the
                    // control's range, so it respects any custom starting page number.
                    c.Page = cc.Range.Information[Microsoft.Office.Interop.Word.WdInformation.wdActiveEndAdjustedPageNumber].ToString();
                    
                    // Word ends paragraphs with a bare CR. For example, "A\rB" becomes "A\r\nB" in
                    // normal mode and "AB" in EDC mode.
                    string content = cc.Range.Text;

                    if (blNewLine)
                    {
                        content = content.Replace("\r", "\r\n");
                    }
                    else {
                        content = content.Replace("\r", "");
                    }
                    c.Content = content;
                    GetContentsLocation(objDoc, cc, ref c, dic_lvl1, dic_lvl2);
                    ls.Add(c);
                }

                // Reset on every call so that header fields from an earlier document cannot carry
                // over. The timestamp uses the invariant culture so that the later ParseExact
                // succeeds whatever the system locale is.
                strOutput2ExcelInfo = new string[] { string.Empty, string.Empty, System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) };
                // The headers are examined only when the first section's primary header exists.
                if (objDoc.Sections.First.Headers[WdHeaderFooterIndex.wdHeaderFooterPrimary].Exists)
                {
                    // All header kinds of the first section (primary, first-page, even-page) are
                    // tried, and the first one with more than three fields wins.
                    foreach (Microsoft.Office.Interop.Word.HeaderFooter header in objDoc.Sections.First.Headers)
                    {
                        // Runs of CR and the cell-end mark \a count as a single separator, so
                        // table cells and lines both become fields. For example, "X\rY\r\aZ\aW\r"
                        // gives X, Y, Z, W and a trailing empty field, so index 2 is Z and index 3
                        // is W.
                        string[] headerFields = Regex.Split(header.Range.Text, "[\\r\\a]+");
                        if (headerFields.Length > 3)// 最終行は改行コード
                        {
                            strOutput2ExcelInfo[0] = headerFields[2];
                            strOutput2ExcelInfo[1] = headerFields[3];
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Only the message is kept; the caller learns of the failure through msg, while
                // the list still returns.
                msg = e.Message;
            }
            finally
            {
                object saveChanges = false;
                // The document was opened read-only, and closing discards any changes. The Word
                // instance is always shut down, even after an error, and a document that failed to
                // open has nothing to close.
                if (objDoc != null)
                    objDoc.Close(ref saveChanges, ref missing, ref missing);
                objApp.Quit(ref saveChanges, ref missing, ref missing);
            }

            return ls;
        }

        /// <summary>
        /// 目次情報取得
        /// </summary>
        /// <param name="strFilterTableOfContents"></param>
        /// <returns></returns>
        private static Dictionary<string, string> GetTableOfContentsInfo(string[] strFilterTableOfContents)
        {
            // Turns table-of-contents lines into "text|page" keys mapped to heading numbers. For
            // example, "1\tIntro\t5" maps "Intro|5" to "1", while "Intro\t5" maps it to "0". Lines
            // without a tab are skipped, a repeated key keeps its first number, and parts after
            // the third are ignored.
            Dictionary<string, string> dic = new Dictionary<string, string>();
            foreach (string value in strFilterTableOfContents)
            {
                if (value.Contains("\t"))
                {
                    string[] splits = value.Split('\t');
                    if (2 < splits.Length)
                    {
                        if (!dic.ContainsKey(splits[1] + "|" + splits[2]))
                        {
                            dic.Add(splits[1] + "|" + splits[2], splits[0]);
                        }
                    }
                    else if (1 < splits.Length)
                    {
                        if (!dic.ContainsKey(splits[0] + "|" + splits[1]))
                        {
                            dic.Add(splits[0] + "|" + splits[1], "0");
                        }
                    }
                }
            }

            return dic;
        }
        /// <summary>
        /// 目次情報取得
        /// </summary>
        /// <param name="wordDoc"></param>
        /// <param name="dic_lvl"></param>
        /// <param name="lvl"></param>
        private static void GetAllChapterTitleMap(ref Microsoft.Office.Interop.Word.Document wordDoc, ref Dictionary<int, KeyValuePair<string, string>> dic_lvl, WdOutlineLevel lvl)
        {
            // The search starts over the whole document. Each successful Execute shrinks range to
            // the paragraph it matched.
            Microsoft.Office.Interop.Word.Range range = wordDoc.Content;

            // Holds the start of the previous match. If Find returns the same start again, the
            // loop stops instead of spinning forever, and Add cannot throw on a repeated key.
            int lastPos = -1;
            // Searching for empty text with Format set matches on formatting alone, so any
            // paragraph at this outline level is found.
            range.Find.ParagraphFormat.OutlineLevel = lvl;
            while (range.Find.Execute(string.Empty, Format: true))
            {
                if (range.Start == lastPos) break;
                lastPos = range.Start;

                //the list item text - e.g., "Chapter 1" or "1.1.1.4 Section_Heading_text"// ListFormat.ListString
                //you can then get a reference to the next paragraph and get more details such as the page number etc.// Paragraphs[1].Range.Page(text)
                dic_lvl.Add(lastPos, new KeyValuePair<string, string>(range.ListFormat.ListString, range.Paragraphs[1].Range.Text.TrimEnd()));
                // Moves the range start one paragraph past the heading just recorded, so that the
                // next Execute continues beyond it.
                range.MoveStart(WdUnits.wdParagraph, 1);
                // The outline-level criterion is set again on the moved range before the next
                // search.
                range.Find.ParagraphFormat.OutlineLevel = lvl;
            }
        }

        /// <summary>
        /// 目次及び標題のNo情報を取得する
        /// </summary>
        /// <param name="tnum1"></param>
        /// <param name="tnum2"></param>
        /// <param name="dic"></param>
        /// <param name="c"></param>
        /// <returns></returns>
        private static bool bp_GetContentsLocation(string tnum1, string tnum2, Dictionary<string, string> dic, ref OfficeOperate.Contents c)
        {
            // Looks up the heading numbers tnum1 and tnum2 among the values from
            // GetTableOfContentsInfo and takes the text part of the first matching key as the
            // name. It returns true only when tnum1 is found.
            bool blFlg1 = false;
            if (dic.ContainsValue(tnum1))
            {
                string key = dic.First(x => x.Value == tnum1).Key;
                // int.Parse throws on text that is not numeric. The value "0", given to unnumbered
                // entries, sets the name but not BCatalog; for example, tnum1 "3" with
                // "Scope|4"→"3" gives BCatalog "3" and the name "Scope".
                if (int.Parse(tnum1) > 0)
                    c.BCatalog = tnum1;
                c.BCatalogName = key.Split('|')[0];
                blFlg1 = true;
            }
            if (dic.ContainsValue(tnum2))
            {
                string key = dic.First(x => x.Value == tnum2).Key;
                c.Catalog = tnum2;
                c.CatalogName = key.Split('|')[0];
            }
            return blFlg1;
        }

        /// <summary>
        /// その項目の目次をチェックする
        /// </summary>
        /// <param name="cc"></param>
        /// <param name="c"></param>
        /// <param name="dic_lvl1"></param>
        /// <param name="dic_lvl2"></param>
        private static void GetContentsLocation(Microsoft.Office.Interop.Word.Document wordDoc, Microsoft.Office.Interop.Word.ContentControl cc, ref OfficeOperate.Contents c, Dictionary<int, KeyValuePair<string, string>> dic_lvl1, Dictionary<int, KeyValuePair<string, string>> dic_lvl2)
        {
            // The control's character offset; a heading counts as enclosing when its start offset
            // is at or before this.
            int docidx = cc.Range.Start;
            int p1_idx = -1;
            // Takes the nearest heading at or before the control. With level-1 headings at 0 and
            // 500 and a control at 620, 500 is chosen. When none qualifies, FirstOrDefault yields
            // a default pair whose Value equals the default tested on the next line.
            var p1 = dic_lvl1.OrderByDescending(x => x.Key).Where(y => y.Key <= docidx).FirstOrDefault();
            if (!p1.Value.Equals(default(KeyValuePair<string, string>)))
            {
                p1_idx = p1.Key;
            }
            int p2_idx = -1;
            var p2 = dic_lvl2.OrderByDescending(x => x.Key).Where(y => y.Key <= docidx).FirstOrDefault();
            if (!p2.Value.Equals(default(KeyValuePair<string, string>)))
            {
                p2_idx = p2.Key;
            }

            if (p1_idx >= 0)
            {
                c.BCatalog = dic_lvl1[p1_idx].Key;
                c.BCatalogName = dic_lvl1[p1_idx].Value;
            }
            // A level-2 heading is used only when it starts after the chosen level-1 heading. With
            // level-1 at 500 and level-2 at 300, the level-2 heading belongs to an earlier chapter
            // and Catalog stays unset.
            if (p1_idx >= 0 && p2_idx >= 0 && p1_idx < p2_idx)
            {
                c.Catalog = dic_lvl2[p2_idx].Key;
                c.CatalogName = dic_lvl2[p2_idx].Value;
            }
        }
        /// <summary>
        /// When the used range starts in row 1, this is one past the last used row.
        /// GetExcelContents reads while the row number is below it.
        /// </summary>
        private static int GetLastRow(Microsoft.Office.Interop.Excel.Worksheet exlSheet)
        {
            return exlSheet.UsedRange.Rows.Count + 1;
        }

        /// <summary>
        /// Tableの内容
        /// </summary>
        public struct ContentsForExcel
        {
            /// <summary>
            /// Target sheet for the row. Each Col_n is written to column n by SaveAsExcle;
            /// GetDictonaryForSaveToExcel leaves Col_7 and Col_14 unset.
            /// </summary>
            public String sht_nm; // sheet名
            public String Col_1;
            public String Col_2;
            public String Col_3;
            public String Col_4;
            public String Col_5;
            public String Col_6;
            public String Col_7;
            public String Col_8;
            public String Col_9;
            public String Col_10;
            public String Col_11;
            public String Col_12;
            public String Col_13;
            public String Col_14;
        }
        /// <summary>
        /// 保存内容
        /// </summary>
        /// <param name="contentsList"></param>
        public static Dictionary<String, ContentsForExcel> GetDictonaryForSaveToExcel(List<Contents> contentsList)
        {
            ContentsForExcel cfe;
            // Keyed by Title. The result is rebuilt sorted by sheet name and then by title, and
            // SaveAsExcle depends on enumerating it in that order so that each sheet's rows are
            // adjacent.
            Dictionary<String, ContentsForExcel> dic = new Dictionary<string, ContentsForExcel>();
            string key = string.Empty; // 見出し

            for (int i = 0; i < contentsList.Count; i++)
            {
                string[] strChildren;
                cfe = new ContentsForExcel();
                // Full-width parentheses are changed to ASCII before parsing, so both forms of the
                // note brackets are recognised.
                key = contentsList[i].Tag;
                key = key.Replace('（', '(').Replace('）', ')');
                // Tagが見出し
                if (key.Contains("."))
                {
                    // Tags read as DOMAIN.VARIABLE=VALUE(NOTE). For example, "AE.AESEV=MILD（x）"
                    // goes to sheet AE with Col_1 and Col_2 "AE", Col_3 "AESEV", Col_4 "MILD" and
                    // Col_5 "x". Only the first two dot-separated parts are used.
                    String[] values = key.Split('.');
                    if (OfficeOperate.DomainList.Contains(values[0]))
                    {
                        cfe.sht_nm = values[0];
                    }
                    else
                    {
                        cfe.sht_nm = blEnglish? "Common" : "共通";
                    }
                    // 括弧チェック
                    if (key.Contains("("))
                    {
                        string[] fuki = key.Split('(');
                        if (fuki[1].Contains(")"))
                        {
                            // The note is the text between the first "(" in the whole tag and the
                            // next ")"; without a closing bracket, Col_5 stays unset.
                            cfe.Col_5 = fuki[1].Split(')')[0].Trim();
                        }
                    }
                    // Col_1 and Col_2 both get the prefix, even a prefix that is not a domain,
                    // because GetExcelContents reports a row whose two columns differ.
                    cfe.Col_1 = values[0].Trim();
                    cfe.Col_2 = values[0].Trim();
                    // 御希望に以下情報登録してください
                    // Variable Name
                    if (values[1].Contains("="))
                    {
                        // Anything after a second "=" is dropped, because only the first two split
                        // parts are read.
                        strChildren = values[1].Split('=');
                        cfe.Col_3 = strChildren[0].Trim();
                        string value = strChildren[1];
                        // A note after the value is cut off here; it was already placed in Col_5.
                        if (value.Contains("("))
                        {
                            string[] fuki = value.Split('(');
                            cfe.Col_4 = fuki[0].Trim();
                        }
                        else
                        {
                            cfe.Col_4 = strChildren[1].Trim();
                        }
                    }
                    else if (values[1].Contains("("))
                    {
                        // Without "=", the variable name is the text before the note bracket.
                        strChildren = values[1].Split('(');
                        cfe.Col_3 = strChildren[0].Trim();
                    }
                    else
                    {
                        cfe.Col_3 = values[1].Trim();
                    }
                }
                // domainチェック
                else
                {
                    // A tag without a dot is either a domain name, such as "DM" giving sheet DM
                    // with Col_1 and Col_2 set, or a plain variable, such as "FOO" going to the
                    // shared sheet as Col_3.
                    string value = key.Trim();
                    if (OfficeOperate.DomainList.Contains(value))
                    {
                        cfe.sht_nm = value;
                        cfe.Col_1 = value.Trim();
                        cfe.Col_2 = value.Trim();
                    }
                    else
                    {
                        cfe.sht_nm = blEnglish ? "Common" : "共通";
                        cfe.Col_3 = value.Trim();
                    }
                }

                // Column 6 holds the text, columns 8 to 11 hold the heading numbers and names, and
                // column 12 holds the page.
                cfe.Col_6 = contentsList[i].Content;
                cfe.Col_8 = contentsList[i].BCatalog;
                cfe.Col_9 = contentsList[i].BCatalogName;
                cfe.Col_10 = contentsList[i].Catalog;
                cfe.Col_11 = contentsList[i].CatalogName;
                cfe.Col_12 = contentsList[i].Page;
                // Only normal mode writes the title to column 13, which GetExcelContents requires
                // when reading the workbook back.
                if (blNewLine)
                {
                    cfe.Col_13 = contentsList[i].Title;
                }
                // Titles must be unique: Dictionary.Add throws on a repeated title, and this
                // method catches nothing.
                dic.Add(contentsList[i].Title, cfe);
            }

            // 並替え（sht_nm,Title）
            return dic.OrderBy(o => o.Value.sht_nm).ThenBy(p => p.Key).ToDictionary(o => o.Key, o => o.Value);
        }

        /// <summary>
        /// （Excel）シート切替
        /// </summary>
        /// <returns>書き込みシート</returns>
        private static Workbook SwitchWorkSheet(Workbook exlBook, string sheetName)
        {
            // シート一覧
            foreach (Worksheet sheet in exlBook.Worksheets)
            {
                // The name must match exactly. When no sheet matches, nothing is activated and the
                // previously active sheet stays current.
                if (sheet.Name == sheetName)
                {
                    sheet.Activate();
                    break;
                }
            }

            // The same workbook is returned; callers read its ActiveSheet to get the sheet that
            // was switched to.
            return exlBook;
        }

        /// <summary>
        /// Word転換Excel
        /// </summary>
        /// <param name="outFilePath">出力先</param>
        /// <param name="dic">内容Dic</param>
        public static void SaveAsExcle(string outFilePath, Dictionary<String, ContentsForExcel> dic, ref string msg)
        {
            object missing = System.Reflection.Missing.Value;

            // エクセル起動
            Microsoft.Office.Interop.Excel.Application excel = new Microsoft.Office.Interop.Excel.Application();
            // エクセル表示 
            excel.Visible = false;
            excel.UserControl = true;

            // The template is looked up in the current working directory. Language and mode choose
            // one of four files.
            string fileFullPath = Directory.GetCurrentDirectory();
            if (blEnglish)
            {
                if (blNewLine)
                {
                    fileFullPath += @"\Cdisc variable list_template_en.xlsx";
                }
                else {
                    fileFullPath += @"\Cdisc variable list_Template_Edc_En.xlsx";
                }
            }
            else
            {
                if (blNewLine)
                {
                    fileFullPath += @"\CDISC変数一覧_雛形_Ja.xlsx";
                }
                else
                {
                    fileFullPath += @"\CDISC変数一覧_雛形_Edc_Ja.xlsx";
                }
            }

            try
            {
                // The template opens read-only and the result is written with SaveAs under a new
                // name, so the template file itself is not changed.
                Workbook book = excel.Application.Workbooks.Open(fileFullPath, missing, true, missing,
                                            missing, missing, missing, missing, missing, true, missing, missing, missing, missing, missing);

                // Empty means no sheet has been started yet, so the first row always causes a
                // switch.
                string oldName = string.Empty;
                Microsoft.Office.Interop.Excel.Worksheet exlSheet = (Microsoft.Office.Interop.Excel.Worksheet)book.ActiveSheet;
                //行REC
                int DetailRowSt = 2;
                // Names of the sheets that received rows. Every other sheet is deleted before
                // saving.
                List<String> usedSheets = new List<String>();
                foreach (ContentsForExcel cfe in dic.Values)
                {
                    // 名称チェック
                    if (string.Empty.Equals(oldName) || (!string.Empty.Equals(oldName) && !oldName.Equals(cfe.sht_nm)))
                    {
                        // Closing off the previous sheet: it is recorded as used, its leftover
                        // template rows are removed and it is fitted to one printed page.
                        if (!string.Empty.Equals(oldName))
                        {
                            usedSheets.Add(oldName);

                            // Deletes the unused template rows from the next free row down to row
                            // 200. A sheet written past row 200 has none left, and its rows stay.
                            if (DetailRowSt <= 200)
                            {
                                // "N:200" addresses whole rows N through 200. Writing 5 rows
                                // leaves DetailRowSt at 7, so rows 7 to 200 are deleted and the
                                // rows below shift up.
                                Microsoft.Office.Interop.Excel.Range rgTarget = exlSheet.Range[DetailRowSt.ToString() + ":200", Type.Missing];
                                rgTarget.Delete(Microsoft.Office.Interop.Excel.XlDeleteShiftDirection.xlShiftUp);
                                // The Range COM object is released at once so it does not hold a
                                // reference to the Excel process.
                                Marshal.ReleaseComObject(rgTarget);
                            }
                            // Zoom must be turned off for Excel to honour the FitToPagesTall and
                            // FitToPagesWide settings.
                            exlSheet.PageSetup.Zoom = false;//サイズ設定 zoom
                            // 一枚写る
                            exlSheet.PageSetup.FitToPagesTall = 1;
                            exlSheet.PageSetup.FitToPagesWide = 1;
                        }
                        oldName = cfe.sht_nm;
                        // シート切換
                        book = OfficeOperate.SwitchWorkSheet(book, oldName);
                        exlSheet = (Microsoft.Office.Interop.Excel.Worksheet)book.ActiveSheet;
                        // Row 1 holds the template headings, so data starts at row 2 on every
                        // sheet.
                        DetailRowSt = 2;
                    }

                    // Assigning a null field leaves the cell empty.
                    exlSheet.Cells[DetailRowSt, 1] = cfe.Col_1;
                    exlSheet.Cells[DetailRowSt, 2] = cfe.Col_2;
                    exlSheet.Cells[DetailRowSt, 3] = cfe.Col_3;
                    exlSheet.Cells[DetailRowSt, 4] = cfe.Col_4;
                    exlSheet.Cells[DetailRowSt, 5] = cfe.Col_5;
                    exlSheet.Cells[DetailRowSt, 6] = cfe.Col_6;
                    exlSheet.Cells[DetailRowSt, 7] = cfe.Col_7;
                    exlSheet.Cells[DetailRowSt, 8] = cfe.Col_8;
                    exlSheet.Cells[DetailRowSt, 9] = cfe.Col_9;
                    exlSheet.Cells[DetailRowSt, 10] = cfe.Col_10;
                    exlSheet.Cells[DetailRowSt, 11] = cfe.Col_11;
                    exlSheet.Cells[DetailRowSt, 12] = cfe.Col_12;
                    exlSheet.Cells[DetailRowSt, 13] = cfe.Col_13;
                    exlSheet.Cells[DetailRowSt, 14] = cfe.Col_14;

                    DetailRowSt++;
                }
                // The last sheet is never closed inside the loop, so it is recorded and trimmed
                // here.
                if (!usedSheets.Contains(oldName))
                {
                    usedSheets.Add(oldName);
                }
                if (DetailRowSt <= 200)
                {
                    Microsoft.Office.Interop.Excel.Range rgTarget2 = exlSheet.Range[DetailRowSt.ToString() + ":200", Type.Missing];
                    rgTarget2.Delete(Microsoft.Office.Interop.Excel.XlDeleteShiftDirection.xlShiftUp);
                    Marshal.ReleaseComObject(rgTarget2);
                }
                exlSheet.PageSetup.Zoom = false;//サイズ設定 zoom
                // 一枚写る
                exlSheet.PageSetup.FitToPagesTall = 1;
                exlSheet.PageSetup.FitToPagesWide = 1;

                // The creation date is header field 1. In English mode the Japanese year, month
                // and day markers become slashes and the parts are reordered, so "yyyy年M月d日"
                // becomes MM/dd/yyyy with zero padding. Fewer than three parts leave the text
                // unchanged.
                string dealDt = strOutput2ExcelInfo[1];
                if (blEnglish)
                {
                    dealDt = dealDt.Replace("年", "/").Replace("月", "/").Replace("日", "");
                    string[] dateParts = dealDt.Split('/');
                    if (dateParts.Length > 2)
                    {
                        dealDt = dateParts[1].PadLeft(2, '0') + "/" + dateParts[2].PadLeft(2, '0') + "/" + dateParts[0].PadLeft(4, '0');
                    }
                }
                // The Word-step timestamp is parsed with the same invariant pattern it was written
                // in, then shown month first in English mode.
                string outDt = blEnglish ? DateTime.ParseExact(strOutput2ExcelInfo[2], "yyyy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture).ToString("MM/dd/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) : strOutput2ExcelInfo[2];
                // One left-header text for every kept sheet: the protocol field, the creation date
                // and the output time.
                string strHeader = strOutput2ExcelInfo[0] + (blEnglish ? " (Creation Date:" : " （作成日：") + dealDt + (blEnglish ? ")  -  Data output time:" : "）  -  データ出力日時：") + outDt;
                foreach (Worksheet sheet in book.Worksheets)
                {
                    // Alerts are off around each Delete so that Excel's confirmation prompt cannot
                    // block the hidden instance.
                    excel.DisplayAlerts = false;
                    if (!usedSheets.Contains(sheet.Name))
                    {
                        sheet.Delete();
                    }
                    else
                    {
                        // The sheet must be active before Select works. Selecting A1 makes each
                        // sheet open scrolled to the top.
                        sheet.Activate();
                        sheet.PageSetup.LeftHeader = strHeader;
                        sheet.Cells[1, 1].Select();
                    }
                    excel.DisplayAlerts = true;
                }
                // The first remaining sheet is activated so the saved workbook opens on it.
                book.Worksheets[1].Activate();
                // 名前を付けて保存（xlsx形式で保存）
                string saveFileName = outFilePath + @"\" + excelFileName;
                // xlOpenXMLWorkbook writes the .xlsx format whatever name excelFileName has.
                book.SaveAs(saveFileName, XlFileFormat.xlOpenXMLWorkbook, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                                           XlSaveAsAccessMode.xlExclusive, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                // Logged only after SaveAs has succeeded, since any earlier exception skips this
                // call.
                OutputLog(Directory.GetCurrentDirectory() + @"\" + logFileName, "出力");
                book.Close(true, Type.Missing, Type.Missing);
                excel.Quit();
            }
            catch (Exception e)
            {
                msg = e.Message;
            }
            finally
            {
                // excel is created before the try, so it is set here. KillExcel ends the process
                // through its window handle even after Quit, and GC.Collect lets the remaining
                // interop wrappers be finalized.
                if (excel != null)
                {
                    KillExcel(excel);
                    GC.Collect();
                }
            }
        }

        /// <summary>
        /// LOG出力
        /// </summary>
        /// <param name="filePath">FILE地址</param>
        /// <param name="dealType">操作区分（出力/更新）</param>
        private static void OutputLog(string filePath, string dealType)
        {
            // Records whether the file existed before the writer creates it, so the CSV header row
            // is written only once.
            bool blFileCheck = false;
            if (File.Exists(filePath))
            {
                blFileCheck = true;
            }

            TextWriter stdOut = System.Console.Out;
            // Opened in append mode and encoded as Shift_JIS, so each call adds one line.
            StreamWriter srOut = new StreamWriter(filePath, true, Encoding.GetEncoding("Shift_JIS"));
            // Console output goes to the log file until the writer is disposed, then back to where
            // it went before.
            System.Console.SetOut(srOut);

            if (!blFileCheck)
            {
                Console.WriteLine("ホスト名" + "," + "IPアドレス" + "," + "データ出力日時" + "," + "プロトコールバージョン情報" + "," + "プロトコル作成日" + "," + "処理内容" + "," + "出力方法" + "," + "言語");
            }

            //PCのホスト名
            string hostname = Dns.GetHostName();
            //IPアドレス
            string ipadrs = "";
            //ホスト名から取得する
            foreach (IPAddress ip in Dns.GetHostAddresses(hostname))
            {
                // Takes the first address with a dot that is not loopback 127.x, which picks an
                // IPv4 address. When there is none, the field stays empty.
                string str = ip.ToString();
                //ドットを含んでいて、"127.0.0.1"以外ならば
                if (str.IndexOf(".") > 0 && !str.StartsWith("127."))
                {
                    //IPアドレス
                    ipadrs = str;
                    break;
                }
            }
            // These fields come from the last Word step; GetWordContents or SaveToWord must have
            // run first.
            string datetime = OfficeOperate.strOutput2ExcelInfo[2];
            string protocol = OfficeOperate.strOutput2ExcelInfo[0];
            string protocolcreatedate = OfficeOperate.strOutput2ExcelInfo[1];
            string outmethod = blNewLine ? "通常" : "EDC";
            string language = blEnglish ? "English" : "Japanese";
            // One CSV line with unquoted fields, so a comma inside the header text shifts the
            // later columns.
            Console.WriteLine(hostname + "," + ipadrs + "," + datetime + "," + protocol + "," + protocolcreatedate + "," + dealType + "," + outmethod + "," + language);

            // Disposing flushes and closes the file before Console output is restored.
            srOut.Dispose();
            System.Console.SetOut(stdOut);
        }

        /// <summary>
        /// EXCEL読取
        /// </summary>
        /// <param name="filePath">EXCEL地址</param>
        /// <returns></returns>
        public static List<Contents> GetExcelContents(string filePath, ref string msg)
        {
            object missing = System.Reflection.Missing.Value;
            List<OfficeOperate.Contents> ls = new List<Contents>();
            Microsoft.Office.Interop.Excel.Application excel = new Microsoft.Office.Interop.Excel.Application();
            excel.Visible = false;
            // Same hidden setup as in SaveAsExcle. Any exception ends the read, and KillExcel
            // still runs in finally.
            excel.UserControl = true;

            try
            {
                // Opened read-only; the workbook is only read and then closed.
                Workbook book = excel.Application.Workbooks.Open(filePath, missing, true, missing,
                                            missing, missing, missing, missing, missing, true, missing, missing, missing, missing, missing);

                //行REC
                String tagName = string.Empty;
                String flag = string.Empty;
                String tagValue = string.Empty;
                String tagNote = string.Empty;
                // Titles seen so far across all sheets, so a duplicate is reported even when it is
                // on another sheet.
                List<String> titles = new List<String>();
                string errMsg = string.Empty;
                foreach (Worksheet sheet in book.Worksheets)
                {
                    // Evaluated once per sheet; rows from 2 up to the row before this value are
                    // read.
                    int intLastRow = GetLastRow(sheet);

                    for (Int32 DetailRowSt = 2; DetailRowSt < intLastRow; DetailRowSt++)
                    {
                        // Text returns the cell's displayed text. Rows with an empty column 14 are
                        // skipped, and the value is kept as flg, which SaveToWord reads as "1"
                        // add, "2" update and "9" delete.
                        flag = sheet.Cells[DetailRowSt, 14].Text.ToString().Trim();
                        if (!string.Empty.Equals(flag))
                        {
                            // Domainチェック
                            if (!sheet.Cells[DetailRowSt, 1].Text.ToString().Trim().Equals(sheet.Cells[DetailRowSt, 2].Text.ToString().Trim()))
                            {
                                // Errors are appended to msg one per line, and the row is still
                                // added to the result.
                                errMsg = sheet.Name + "シートの" + DetailRowSt + "行目：DomainとDataset Nameが不一致";
                                msg = string.Empty.Equals(msg) ? errMsg : msg + "\r\n" + errMsg;
                            }
                            // Titleチェック
                            if (string.Empty.Equals(sheet.Cells[DetailRowSt, 13].Text.ToString().Trim()))
                            {
                                errMsg = sheet.Name + "シートの" + DetailRowSt + "行目：タイトルが未入力";
                                msg = string.Empty.Equals(msg) ? errMsg : msg + "\r\n" + errMsg;
                            }
                            else
                            {
                                if (titles.Contains(sheet.Cells[DetailRowSt, 13].Text.ToString().Trim()))
                                {
                                    errMsg = sheet.Name + "シートの" + DetailRowSt + "行目：タイトルが重複している";
                                    msg = string.Empty.Equals(msg) ? errMsg : msg + "\r\n" + errMsg;
                                }
                                else
                                {
                                    // Only titles that are present and not yet seen are recorded,
                                    // so each duplicate after the first is reported.
                                    titles.Add(sheet.Cells[DetailRowSt, 13].Text.ToString().Trim());
                                }
                            }
                            // Tag組み立て
                            tagNote = string.Empty.Equals(sheet.Cells[DetailRowSt, 5].Text.ToString().Trim()) ? "" : "(" + sheet.Cells[DetailRowSt, 5].Text.ToString().Trim() + ")";
                            tagValue = string.Empty.Equals(sheet.Cells[DetailRowSt, 4].Text.ToString().Trim()) ? "" : "=" + sheet.Cells[DetailRowSt, 4].Text.ToString().Trim();
                            tagName = string.Empty.Equals(sheet.Cells[DetailRowSt, 3].Text.ToString().Trim()) ? "" : "." + sheet.Cells[DetailRowSt, 3].Text.ToString().Trim();
                            // Rebuilds the tag that GetDictonaryForSaveToExcel took apart: column
                            // 2, then ".", column 3, "=", column 4 and the note from column 5 in
                            // brackets, each part left out when empty. For example, AE, AESEV,
                            // MILD and an empty note give "AE.AESEV=MILD".
                            tagName = sheet.Cells[DetailRowSt, 2].Text.ToString().Trim() + tagName;

                            OfficeOperate.Contents c = new OfficeOperate.Contents();
                            c.Title = sheet.Cells[DetailRowSt, 13].Text.ToString().Trim();
                            c.Tag = tagName + tagValue + tagNote;
                            c.flg = flag;
                            c.Content = sheet.Cells[DetailRowSt, 6].Text.ToString().Trim();
                            // Prefix naming the sheet and row; SaveToWord puts it before its own
                            // error messages.
                            c.local = sheet.Name + "シートの" + DetailRowSt + "行目：";
                            ls.Add(c);
                        }
                    }
                }
                book.Close(missing, missing, missing);
                excel.Quit();
            }
            catch (Exception e)
            {
                msg = e.Message;
            }
            finally
            {
                if (excel != null)
                {
                    KillExcel(excel);
                    GC.Collect();
                }
            }

            // A non-empty msg does not empty the list; rows read before or despite errors are
            // still returned.
            return ls;
        }

        /// <summary>
        /// Word更新
        /// </summary>
        /// <param name="filePath">Word地址</param>
        /// <param name="contentsList">更新内容</param>
        /// <param name="msg">msg</param>
        public static void SaveToWord(string filePath, string password, List<OfficeOperate.Contents> contentsList, ref string msg)
        {
            object missing = System.Reflection.Missing.Value;

            // 创建Word 应用程序变量
            Microsoft.Office.Interop.Word.Application objApp = new Microsoft.Office.Interop.Word.Application();
            // Word是否可见 
            // 设置为false后，打开文档时Word运行，但是不可见（如同后台运行） 
            // 默认为false 
            objApp.Visible = false;
            //创建Word文档 
            Microsoft.Office.Interop.Word.Document objDoc = null;
            try
            {
                // 打开模板
                if (!string.Empty.Equals(filePath))
                {
                    // Opened writable (third argument false). With an empty path, a new blank
                    // document is used instead, and it is never saved.
                    objDoc = objApp.Documents.Open(filePath, ref missing, false, missing,
                                            password, missing, missing, missing, missing, missing, missing, missing,
                                            missing, missing, missing, ref missing);
                }
                else
                {
                    objDoc = objApp.Documents.Add(ref missing, ref missing, ref missing, ref missing);
                }
                


                //proType
                List<OfficeOperate.Contents> addList = new List<Contents>();
                // Rows flagged "2" or "9" are applied to existing controls; rows flagged "1"
                // become new controls.
                List<OfficeOperate.Contents> updList = new List<Contents>();
                string errMsg = string.Empty;
                bool blSkipAdd = false;
                bool blCheck = false;
                // A first pass checks every row against the document's titles without changing
                // anything, so a single error blocks all edits.
                foreach (OfficeOperate.Contents cont in contentsList)
                {
                    // blSkipAdd starts false only for flag "1"; blCheck starts false only for
                    // flags "2" and "9", which need a matching title.
                    blSkipAdd = !"1".Equals(cont.flg);
                    blCheck = !("2".Equals(cont.flg) || "9".Equals(cont.flg));
                    if (!blSkipAdd)
                    {
                        addList.Add(cont);
                    }
                    if (!blCheck)
                    {
                        updList.Add(cont);
                    }
                    foreach (Microsoft.Office.Interop.Word.ContentControl cc in objDoc.ContentControls)
                    {
                        if (cc.Title.Equals(cont.Title))
                        {
                            // Finding the title flips blSkipAdd. A "1" row whose title already
                            // exists is dropped from the additions without an error, while a
                            // matched "2" or "9" row just clears its error.
                            blSkipAdd = !blSkipAdd;
                            blCheck = true;
                            break;
                        }
                    }
                    if (!blCheck)
                    {
                        // A "2" or "9" row whose title matches no control is an error.
                        errMsg = cont.local + "タイトルで紐付かない";
                        msg = string.Empty.Equals(msg) ? errMsg : msg + "\r\n" + errMsg;
                    }
                    // Remove does nothing for a row that was never added, such as one with an
                    // unknown flag.
                    if (blSkipAdd)
                    {
                        addList.Remove(cont);
                    }
                }

                // Any message, including one already passed in by the caller, blocks the backup
                // and every change.
                if (string.Empty.Equals(msg))
                {
                    if (!string.Empty.Equals(filePath))
                    {
                        // バックアップ作成
                        string backup = filePath.Substring(0, filePath.LastIndexOf('.')) + ".bak";
                        if (File.Exists(backup))
                        {
                            File.Delete(backup);
                        }
                        File.Copy(filePath, backup);
                    }

                    // 修正
                    foreach (OfficeOperate.Contents cont in updList)
                    {
                        // For "2", the first control with the title gets the new tag and text, and
                        // the search stops. For "9", every control with the title is removed and
                        // the search goes on.
                        foreach (Microsoft.Office.Interop.Word.ContentControl cc in objDoc.ContentControls)
                        {
                            if (cc.Title.Equals(cont.Title))
                            {
                                if ("2".Equals(cont.flg))
                                {
                                    cc.Tag = cont.Tag;
                                    cc.Range.Text = cont.Content;
                                    break;
                                }
                                else if ("9".Equals(cont.flg))
                                {
                                    // The text is deleted first because Delete(false) removes the
                                    // control but keeps its contents.
                                    cc.Range.Delete(Type.Missing, Type.Missing);
                                    cc.Delete(false);
                                }
                            }
                        }
                    }
                    // 追加
                    if (!string.Empty.Equals(filePath) && addList.Count > 0)
                    {
                        // When adding to an existing file, a new paragraph and a page break put
                        // the additions on a new page.
                        object page = WdBreakType.wdPageBreak;
                        objDoc.Content.Paragraphs.Last.Range.InsertParagraphAfter();
                        objDoc.Content.Paragraphs.Last.Range.InsertBreak(ref page);
                    }
                    // The first addition uses the last paragraph as it stands; each later one
                    // first adds a paragraph, so every control sits in its own paragraph.
                    bool blFirst = true;
                    foreach (OfficeOperate.Contents cont in addList)
                    {
                        if (!blFirst)
                        {
                            objDoc.Content.Paragraphs.Last.Range.InsertParagraphAfter();
                        }
                        // ContentControls.Add takes the range as a ref object, hence the object
                        // variable.
                        object oEndOfDoc = objDoc.Content.Paragraphs.Last.Range;

                        // A plain-text control wraps the last paragraph; its tag, text and title
                        // come from the row.
                        Microsoft.Office.Interop.Word.ContentControl oCC = objDoc.ContentControls.Add(WdContentControlType.wdContentControlText, ref oEndOfDoc);
                        oCC.Tag = cont.Tag;
                        oCC.Range.Text = cont.Content;
                        oCC.Title = cont.Title;
                        blFirst = false;
                    }
                }

                if (string.Empty.Equals(msg) && !string.Empty.Equals(filePath))
                {
                    // Saved only when there are no errors and the document has a file, since Word
                    // would ask for a name. The close in finally discards any changes, so a run
                    // that failed validation leaves the file unchanged.
                    objDoc.Save();
                }

                // 取得
                strOutput2ExcelInfo = new string[] { string.Empty, string.Empty, System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) };
                // The header is read from the document after the edits, so the log carries its
                // current values.
                if (objDoc.Sections.First.Headers[WdHeaderFooterIndex.wdHeaderFooterPrimary].Exists)
                {
                    foreach (Microsoft.Office.Interop.Word.HeaderFooter header in objDoc.Sections.First.Headers)
                    {
                        string[] headerFields = Regex.Split(header.Range.Text, "[\\r\\a]+");
                        if (headerFields.Length > 3)// 最終行は改行コード
                        {
                            strOutput2ExcelInfo[0] = headerFields[2];
                            strOutput2ExcelInfo[1] = headerFields[3];
                            break;
                        }
                    }
                }
                // Logged only when the document was saved.
                if (string.Empty.Equals(msg) && !string.Empty.Equals(filePath))
                    OutputLog(Directory.GetCurrentDirectory() + @"\" + logFileName, "更新");
            }
            catch (Exception e)
            {
                // The message replaces any errors gathered earlier; the close in finally then
                // discards unsaved edits.
                msg = e.Message;
            }
            finally
            {
                object saveChanges = false;
                if (objDoc != null)
                    objDoc.Close(ref saveChanges, ref missing, ref missing);
                objApp.Quit(ref saveChanges, ref missing, ref missing);
            }
        }

        /**
         * タスク マネージャから Excel のプロセスを削除する
         */
        private static void KillExcel(Microsoft.Office.Interop.Excel.Application theApp)
        {
            // EX.ExcelのHwnd（ウィンドウのハンドル）を取得
            int id = 0;
            // Read before the try, so an exception from Hwnd reaches the caller's finally instead
            // of the catch below.
            IntPtr intptr = new IntPtr(theApp.Hwnd);
            Process p = null;

            try
            {
                // HwndからExcelのプロセスIDを取得
                GetWindowThreadProcessId(intptr, out id);

                // プロセスIDからExcelのプロセスを取得
                p = Process.GetProcessById(id);

                // プロセスが取得できたら強制終了
                if (p != null)
                {
                    // Kill ends Excel without save prompts; both callers have already saved or
                    // closed their workbook by this point.
                    p.Kill();
                    p.Dispose();
                }
            }
            catch (Exception e)//どうしてもプロセスIDが取得できない場合はKillに失敗し、タスクマネージャにExcelプロセスが残る
            {
                // A failure is shown in a message box instead of being returned through msg.
                MessageBox.Show(e.Message);
            }
        }
    }
}
