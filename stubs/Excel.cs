// Stand-in for Microsoft Excel's interop types (Microsoft.Office.Interop.Excel), which these machines
// lack: not Excel itself. It holds only the members that OfficeOperate calls and does their work on
// .xlsx files through ClosedXML. Like Excel, an Application has a process of its own: a placeholder
// whose id serves as the window handle, and which Quit leaves running.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlFileFormat { xlOpenXMLWorkbook = 51 }
    public enum XlSaveAsAccessMode { xlExclusive = 3 }
    public enum XlDeleteShiftDirection { xlShiftUp = -4162 }

    /// <summary>Gives Application its Application member, which C# allows only from a base class.</summary>
    public class ExcelObject
    {
        public Application Application => (Application)this;
    }

    public class Application : ExcelObject
    {
        // Ends by itself when this program ends, since its standard input closes then.
        readonly Process placeholder = Process.Start(new ProcessStartInfo("cat") { UseShellExecute = false, RedirectStandardInput = true });

        public bool Visible { get; set; }
        public bool UserControl { get; set; }
        public bool DisplayAlerts { get; set; }
        public Workbooks Workbooks { get; } = new Workbooks();
        public int Hwnd => placeholder.Id;

        public void Quit()
        {
            foreach (var book in Workbooks.Opened) book.Book.Dispose();
        }
    }

    public class Workbooks
    {
        internal readonly List<Workbook> Opened = new List<Workbook>();

        public Workbook Open(object Filename, object UpdateLinks, object ReadOnly, object Format, object Password,
            object WriteResPassword, object IgnoreReadOnlyRecommended, object Origin, object Delimiter, object Editable,
            object Notify, object Converter, object AddToMru, object Local, object CorruptLoad)
        {
            var book = new Workbook(new XLWorkbook((string)Filename));
            Opened.Add(book);
            return book;
        }
    }

    public class Workbook
    {
        internal readonly XLWorkbook Book;
        internal Workbook(XLWorkbook book) { Book = book; }

        public Sheets Worksheets => new Sheets(Book);

        /// <summary>The sheet last activated; at open, the workbook's active sheet.</summary>
        public object ActiveSheet => new Worksheet(Book.Worksheets.FirstOrDefault(s => s.TabActive) ?? Book.Worksheet(1));

        public void SaveAs(object Filename, object FileFormat, object Password, object WriteResPassword,
            object ReadOnlyRecommended, object CreateBackup, XlSaveAsAccessMode AccessMode, object ConflictResolution,
            object AddToMru, object TextCodepage, object TextVisualLayout, object Local)
        {
            Book.SaveAs((string)Filename);
        }

        public void Close(object SaveChanges, object Filename, object RouteWorkbook)
        {
            Book.Dispose();
        }
    }

    /// <summary>A foreach walks the sheets as they were when it began.</summary>
    public class Sheets : IEnumerable
    {
        readonly XLWorkbook book;
        internal Sheets(XLWorkbook book) { this.book = book; }
        public Worksheet this[object Index] => new Worksheet(book.Worksheet((int)Index));
        public IEnumerator GetEnumerator() => book.Worksheets.Select(s => new Worksheet(s)).ToList().GetEnumerator();
    }

    public class Worksheet
    {
        readonly IXLWorksheet sheet;
        internal Worksheet(IXLWorksheet sheet) { this.sheet = sheet; }

        public string Name => sheet.Name;
        public Range Cells => new Range(sheet.AsRange());
        public Range Range => Cells;
        public Range UsedRange => new Range(sheet.Range(1, 1, sheet.LastRowUsed()?.RowNumber() ?? 1, 1));
        public PageSetup PageSetup => new PageSetup(sheet.PageSetup);
        public void Activate() => sheet.SetTabActive();
        public void Delete() => sheet.Delete();
    }

    public class Range
    {
        readonly IXLRange range;
        internal Range(IXLRange range) { this.range = range; }

        /// <summary>A cell by row and column, or rows by an address such as "5:200" (either order).
        /// A value assigned to a cell is written to it; null leaves it empty.</summary>
        public dynamic this[object RowIndex, object ColumnIndex]
        {
            get
            {
                var address = RowIndex as string;
                if (address == null) return new Range(range.Cell((int)RowIndex, (int)ColumnIndex).AsRange());
                var rows = address.Split(':').Select(int.Parse).OrderBy(n => n).ToArray();
                return new Range(range.Worksheet.Range(rows[0], 1, rows[rows.Length - 1], XLHelper.MaxColumnNumber));
            }
            set { range.Cell((int)RowIndex, (int)ColumnIndex).Value = XLCellValue.FromObject((object)value); }
        }

        /// <summary>The first cell's displayed text.</summary>
        public object Text => range.FirstCell().GetFormattedString();
        public Range Rows => this;
        public int Count => range.RowCount();
        public void Delete(XlDeleteShiftDirection Shift) => range.Delete(XLShiftDeletedCells.ShiftCellsUp);
        public void Select() => range.FirstCell().SetActive();
    }

    public class PageSetup
    {
        readonly IXLPageSetup setup;
        internal PageSetup(IXLPageSetup setup) { this.setup = setup; }

        /// <summary>A percentage scales the print; false leaves it to FitToPagesTall and FitToPagesWide.</summary>
        public object Zoom { set { if (value is int) setup.Scale = (int)value; } }
        public object FitToPagesTall { set { setup.PagesTall = Convert.ToInt32(value); } }
        public object FitToPagesWide { set { setup.PagesWide = Convert.ToInt32(value); } }
        public string LeftHeader { set { setup.Header.Left.Clear(); setup.Header.Left.AddText(value); } }
    }
}
