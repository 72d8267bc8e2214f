using System;
using System.IO;
using ReadWordContents;

/// <summary>
/// A caller's part, one job a run, started from the build output folder that holds the templates:
///   Example.exe (en|ja) (normal|edc) LOG export PROTOCOL.docx PASSWORD OUTPUT-FOLDER LIST.xlsx
///   Example.exe (en|ja) (normal|edc) LOG import LIST.xlsx PROTOCOL.docx PASSWORD
/// It stops at the first call that returns a message, prints it and exits with 1.
/// </summary>
static class Program
{
    static int Main(string[] args)
    {
        OfficeOperate.blEnglish = args[0] == "en";
        OfficeOperate.blNewLine = args[1] == "normal";
        OfficeOperate.logFileName = args[2];
        string msg = string.Empty;
        string done;
        if (args[3] == "export")
        {
            OfficeOperate.excelFileName = args[7];
            var contents = OfficeOperate.GetWordContents(args[4], args[5], ref msg);
            if (string.Empty.Equals(msg))
                OfficeOperate.SaveAsExcle(args[6], OfficeOperate.GetDictonaryForSaveToExcel(contents), ref msg);
            done = contents.Count + " content controls written to " + Path.Combine(args[6], args[7]);
        }
        else
        {
            var rows = OfficeOperate.GetExcelContents(args[4], ref msg);
            if (string.Empty.Equals(msg))
                OfficeOperate.SaveToWord(args[5], args[6], rows, ref msg);
            done = rows.Count + " rows applied to " + args[5];
        }
        if (!string.Empty.Equals(msg))
        {
            Console.Error.WriteLine(msg);
            return 1;
        }
        Console.WriteLine(done);
        return 0;
    }
}
