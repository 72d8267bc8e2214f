// Stand-in for Microsoft Word's interop types (Microsoft.Office.Interop.Word), which these machines
// lack: not Word itself. It holds only the members that OfficeOperate calls and does their work on
// a copy of a .docx in memory through DocumentFormat.OpenXml. Text reads as Word's does: each
// paragraph's text followed by "\r", and a range's Start and End are offsets into that text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Microsoft.Office.Interop.Word
{
    public enum WdOutlineLevel { wdOutlineLevel1 = 1, wdOutlineLevel2 = 2 }
    public enum WdHeaderFooterIndex { wdHeaderFooterPrimary = 1 }
    public enum WdUnits { wdParagraph = 4 }
    public enum WdBreakType { wdPageBreak = 7 }
    public enum WdContentControlType { wdContentControlText = 1 }
    public enum WdInformation { wdActiveEndAdjustedPageNumber = 1 }

    public class Application
    {
        public bool Visible { get; set; }
        public Documents Documents { get; } = new Documents();
        /// <summary>
        /// Does nothing here, so no document is saved or closed; Word's Quit ends the application
        /// and saves or discards open documents as SaveChanges says.
        /// </summary>
        public void Quit(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument) { }
    }

    public class Documents
    {
        /// <summary>Loads a copy of the file. A password does not stop an unencrypted file.</summary>
        public Document Open(object FileName, ref object ConfirmConversions, object ReadOnly, object AddToRecentFiles,
            object PasswordDocument, object PasswordTemplate, object Revert, object WritePasswordDocument,
            object WritePasswordTemplate, object Format, object Encoding, object Visible, object OpenAndRepair,
            object DocumentDirection, object NoEncodingDialog, ref object XMLTransform)
        {
            return new Document((string)FileName, (bool)ReadOnly);
        }

        /// <summary>
        /// Template and the other arguments are ignored and the document starts as one empty
        /// paragraph with no style or numbering parts, where Word bases a new document on the
        /// template, or on Normal when none is given.
        /// </summary>
        public Document Add(ref object Template, ref object NewTemplate, ref object DocumentType, ref object Visible)
        {
            return new Document();
        }
    }

    public class Document
    {
        readonly string path;
        readonly bool readOnly;
        MemoryStream stream = new MemoryStream();
        internal WordprocessingDocument Package;

        /// <summary>A new empty document with no file.</summary>
        public Document()
        {
            Package = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document);
            Package.AddMainDocumentPart().Document = new W.Document(new W.Body(new W.Paragraph()));
        }

        internal Document(string path, bool readOnly)
        {
            this.path = path;
            this.readOnly = readOnly;
            Load(File.ReadAllBytes(path));
        }

        void Load(byte[] bytes)
        {
            stream = new MemoryStream();
            stream.Write(bytes, 0, bytes.Length);
            Package = WordprocessingDocument.Open(stream, true);
        }

        internal W.Body Body => Package.MainDocumentPart.Document.Body;
        public Range Content => new Range(this, Body, 0, new Layout(Body).Text.Length);
        public ContentControls ContentControls => new ContentControls(this);
        public Sections Sections => new Sections(this);
        public TablesOfContents TablesOfContents => new TablesOfContents(this);

        /// <summary>Writes the document back to its file, and keeps it open.</summary>
        public void Save()
        {
            if (path == null || readOnly) throw new IOException("The document was opened read-only or has no file.");
            Package.Dispose();
            File.WriteAllBytes(path, stream.ToArray());
            Load(stream.ToArray());
        }

        /// <summary>Drops the document, so unsaved edits are lost.</summary>
        public void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
        {
            // SaveChanges is ignored here; in Word, wdSaveChanges saves the document before it
            // closes.
            Package.Dispose();
        }

        W.Style Style(string id)
        {
            return Package.MainDocumentPart.StyleDefinitionsPart?.Styles?.Elements<W.Style>().FirstOrDefault(s => s.StyleId == id);
        }

        /// <summary>Takes a paragraph property from the paragraph, else from its style and the styles it is based on.</summary>
        T Property<T>(W.Paragraph p) where T : OpenXmlElement
        {
            T found = p.ParagraphProperties?.GetFirstChild<T>();
            for (var style = Style(p.ParagraphProperties?.ParagraphStyleId?.Val); found == null && style != null; style = Style(style.BasedOn?.Val))
                found = style.StyleParagraphProperties?.GetFirstChild<T>();
            return found;
        }

        /// <summary>1 to 9, or 10 for body text.</summary>
        internal int OutlineLevel(W.Paragraph p)
        {
            return (Property<W.OutlineLevel>(p)?.Val?.Value ?? 9) + 1;
        }

        /// <summary>The list number as Word shows it: a counter per list and level, decimal.</summary>
        internal string ListString(W.Paragraph target)
        {
            var numbering = Package.MainDocumentPart.NumberingDefinitionsPart?.Numbering;
            var counters = new Dictionary<int, int?[]>();
            foreach (var p in new Layout(Body).Paras)
            {
                string text = "";
                var numPr = Property<W.NumberingProperties>(p);
                int numId = numPr?.NumberingId?.Val?.Value ?? 0;
                var instance = numbering?.Elements<W.NumberingInstance>().FirstOrDefault(n => n.NumberID?.Value == numId);
                var abstractNum = numbering?.Elements<W.AbstractNum>().FirstOrDefault(a => a.AbstractNumberId?.Value == instance?.AbstractNumId?.Val?.Value);
                if (abstractNum != null)
                {
                    Func<int, W.Level> level = i => abstractNum.Elements<W.Level>().FirstOrDefault(l => l.LevelIndex?.Value == i);
                    Func<int, int> start = i => level(i)?.StartNumberingValue?.Val?.Value ?? 0;
                    int ilvl = numPr.NumberingLevelReference?.Val?.Value ?? 0;
                    if (!counters.ContainsKey(numId)) counters[numId] = new int?[9];
                    var counter = counters[numId];
                    counter[ilvl] = counter[ilvl] + 1 ?? start(ilvl);
                    for (int k = ilvl + 1; k < 9; k++) counter[k] = null;
                    // Every %n is written as a decimal number, since the level's number format is
                    // never read, so a lettered or roman level still reads as digits here, unlike
                    // Word, which formats each level as defined.
                    text = Regex.Replace(level(ilvl)?.LevelText?.Val?.Value ?? "", "%([1-9])",
                        m => (counter[m.Groups[1].Value[0] - '1'] ?? start(m.Groups[1].Value[0] - '1')).ToString());
                }
                if (p == target) return text;
            }
            return "";
        }
    }

    /// <summary>The text of a story (the body or a header) with the offsets of its elements and page breaks.</summary>
    internal class Layout
    {
        internal readonly StringBuilder Text = new StringBuilder();
        internal readonly List<W.Paragraph> Paras = new List<W.Paragraph>();
        internal readonly Dictionary<OpenXmlElement, int> Starts = new Dictionary<OpenXmlElement, int>();
        internal readonly Dictionary<OpenXmlElement, int> Ends = new Dictionary<OpenXmlElement, int>();
        internal readonly List<int> Breaks = new List<int>();

        internal Layout(OpenXmlElement story) { Walk(story); }

        void Walk(OpenXmlElement e)
        {
            Starts[e] = Text.Length;
            var p = e as W.Paragraph;
            var br = e as W.Break;
            if (p != null)
            {
                Paras.Add(p);
                if (p.ParagraphProperties?.PageBreakBefore != null) Breaks.Add(Text.Length);
            }
            if (e is W.Text) Text.Append(e.InnerText);
            else if (e is W.TabChar) Text.Append('\t');
            else if (br != null && br.Type?.Value == W.BreakValues.Page) Breaks.Add(Text.Length);
            else if (br != null && br.Type == null) Text.Append('\v');
            foreach (var child in e.ChildElements) Walk(child);
            if (p != null)
            {
                // Table cells get no end-of-cell mark here, so a table reads as its paragraphs
                // alone, where Word's text ends each cell with a carriage return and a bell
                // character.
                Text.Append('\r');
                // Every section break counts as a new page here, a continuous one too, which
                // starts no new page in Word; text that flows onto a following page is never
                // counted, unlike Word's layout.
                if (p.ParagraphProperties?.SectionProperties != null) Breaks.Add(Text.Length);
            }
            Ends[e] = Text.Length;
        }

        /// <summary>The paragraph that holds the offset, or the last one.</summary>
        internal W.Paragraph ParaAt(int offset)
        {
            return Paras.FirstOrDefault(p => Ends[p] > offset) ?? Paras.Last();
        }
    }

    public class Range
    {
        readonly Document doc;
        readonly OpenXmlElement story;
        readonly OpenXmlElement sdt;
        Find find;

        internal Range(Document doc, OpenXmlElement story, int start, int end, OpenXmlElement sdt = null)
        {
            this.doc = doc;
            this.story = story;
            this.sdt = sdt;
            Start = start;
            End = end;
        }

        public int Start { get; internal set; }
        public int End { get; internal set; }
        internal Document Document => doc;
        internal Layout Layout() => new Layout(story);

        /// <summary>Setting it is for a content control's range: the text replaces the control's content.</summary>
        public string Text
        {
            get { return Layout().Text.ToString(Start, End - Start); }
            set { ContentControl.Fill(ContentControl.ContentOf(sdt), value); }
        }

        public Find Find => find ?? (find = new Find(this));
        public ListFormat ListFormat => new ListFormat { ListString = doc.ListString(Para) };

        public Paragraphs Paragraphs
        {
            get
            {
                var layout = Layout();
                return new Paragraphs(layout.Paras.Where(p => layout.Ends[p] > Start && layout.Starts[p] <= Math.Max(Start, End - 1))
                    .Select(p => new Paragraph(new Range(doc, story, layout.Starts[p], layout.Ends[p]))).ToList());
            }
        }

        /// <summary>The page number is 1 plus the page breaks before the end of the range.</summary>
        public Dictionary<WdInformation, object> Information => new Dictionary<WdInformation, object>
        {
            [WdInformation.wdActiveEndAdjustedPageNumber] = 1 + Layout().Breaks.Count(b => b < End)
        };

        /// <summary>Moves the start to the start of the next paragraph, and the end with it where passed.</summary>
        public int MoveStart(WdUnits Unit, int Count)
        {
            var layout = Layout();
            for (int i = 0; i < Count; i++)
            {
                var next = layout.Paras.FirstOrDefault(p => layout.Starts[p] > Start);
                Start = next == null ? layout.Text.Length : layout.Starts[next];
            }
            End = Math.Max(Start, End);
            // Returns Count even when no further paragraph was there to move to, where Word
            // returns the units actually moved; Unit is ignored, so only paragraphs are stepped.
            return Count;
        }

        /// <summary>Empties the content of a content control's range.</summary>
        public int Delete(object Unit, object Count)
        {
            // Unit and Count are ignored and 1 is always returned, where Word deletes by the given
            // units and returns how many were deleted.
            ContentControl.Fill(ContentControl.ContentOf(sdt), null);
            return 1;
        }

        public void InsertParagraphAfter()
        {
            // The new paragraph follows the paragraph that holds the range's start, and the range
            // keeps its offsets; Word adds it at the range's end and extends the range over it.
            Para.InsertAfterSelf(new W.Paragraph());
        }

        public void InsertBreak(ref object Type)
        {
            // Type is ignored: a page break is always appended at the end of the paragraph holding
            // the range's start, where Word inserts the given break at the range and replaces a
            // range that is not collapsed.
            Para.AppendChild(new W.Run(new W.Break { Type = W.BreakValues.Page }));
        }

        internal W.Paragraph Para => Layout().ParaAt(Start);
    }

    public class Find
    {
        readonly Range range;
        internal Find(Range range) { this.range = range; }
        public ParagraphFormat ParagraphFormat { get; } = new ParagraphFormat();

        /// <summary>Searches by paragraph format only: the next paragraph at or after the range's start
        /// whose outline level matches becomes the range.</summary>
        public bool Execute(string FindText, bool Format = false)
        {
            var layout = range.Layout();
            var hit = layout.Paras.FirstOrDefault(p => layout.Starts[p] >= range.Start
                && range.Document.OutlineLevel(p) == (int)ParagraphFormat.OutlineLevel);
            if (hit == null) return false;
            range.Start = layout.Starts[hit];
            range.End = layout.Ends[hit];
            return true;
        }
    }

    public class ParagraphFormat
    {
        public WdOutlineLevel OutlineLevel { get; set; }
    }

    public class ListFormat
    {
        public string ListString { get; internal set; }
    }

    public class Paragraphs
    {
        readonly List<Paragraph> items;
        internal Paragraphs(List<Paragraph> items) { this.items = items; }
        public Paragraph this[int Index] => items[Index - 1];
        public Paragraph Last => items[items.Count - 1];
    }

    public class Paragraph
    {
        internal Paragraph(Range range) { Range = range; }
        public Range Range { get; }
    }

    public class ContentControl
    {
        readonly Document doc;
        readonly W.SdtElement sdt;
        internal ContentControl(Document doc, W.SdtElement sdt) { this.doc = doc; this.sdt = sdt; }

        public string Title
        {
            get { return sdt.SdtProperties?.GetFirstChild<W.SdtAlias>()?.Val?.Value ?? ""; }
            set { Property<W.SdtAlias>().Val = value; }
        }

        public string Tag
        {
            get { return sdt.SdtProperties?.GetFirstChild<W.Tag>()?.Val?.Value ?? ""; }
            set { Property<W.Tag>().Val = value; }
        }

        /// <summary>The control's content; a block control's range leaves out its last paragraph mark.</summary>
        public Range Range
        {
            get
            {
                var content = ContentOf(sdt);
                var layout = new Layout(doc.Body);
                int start = layout.Starts[content];
                int end = layout.Ends[content] - (content.Descendants<W.Paragraph>().Any() ? 1 : 0);
                return new Range(doc, doc.Body, start, Math.Max(start, end), sdt);
            }
        }

        /// <summary>Removes the control; its content stays where it stood unless DeleteContents.</summary>
        public void Delete(bool DeleteContents)
        {
            if (!DeleteContents)
                foreach (var child in ContentOf(sdt).ChildElements.ToList()) sdt.InsertBeforeSelf(child.CloneNode(true));
            sdt.Remove();
        }

        T Property<T>() where T : OpenXmlElement, new()
        {
            var properties = sdt.SdtProperties ?? sdt.PrependChild(new W.SdtProperties());
            return properties.GetFirstChild<T>() ?? properties.AppendChild(new T());
        }

        internal static OpenXmlElement ContentOf(OpenXmlElement sdt)
        {
            return sdt.ChildElements.First(c => c.LocalName == "sdtContent");
        }

        /// <summary>Replaces the content with the text: a paragraph a line in a block control, line
        /// breaks in a control inside a paragraph. Null leaves a block control one empty paragraph.</summary>
        internal static void Fill(OpenXmlElement content, string text)
        {
            content.RemoveAllChildren();
            bool inline = content is W.SdtContentRun;
            var run = new W.Run();
            foreach (var line in text == null ? new string[0] : Regex.Split(text, "\r\n|\r|\n"))
            {
                if (!inline) run = new W.Run();
                else if (run.HasChildren) run.AppendChild(new W.Break());
                run.AppendChild(new W.Text(line) { Space = SpaceProcessingModeValues.Preserve });
                if (!inline) content.AppendChild(new W.Paragraph(run));
            }
            if (inline) content.AppendChild(run);
            else if (!content.HasChildren) content.AppendChild(new W.Paragraph());
        }
    }

    /// <summary>Every content control of the body in document order; a foreach walks a snapshot.</summary>
    public class ContentControls : IEnumerable
    {
        readonly Document doc;
        internal ContentControls(Document doc) { this.doc = doc; }

        public IEnumerator GetEnumerator()
        {
            return doc.Body.Descendants<W.SdtElement>().Select(s => new ContentControl(doc, s)).ToList().GetEnumerator();
        }

        /// <summary>Puts a new plain-text control at the end of the range's paragraph.</summary>
        public ContentControl Add(WdContentControlType Type, ref object Range)
        {
            // Type is ignored and a plain-text control is always made, where Word makes the
            // control type asked for.
            var sdt = new W.SdtRun(new W.SdtProperties(new W.SdtContentText()), new W.SdtContentRun(new W.Run()));
            ((Range)Range).Para.AppendChild(sdt);
            return new ContentControl(doc, sdt);
        }
    }

    public class Sections
    {
        readonly Document doc;
        internal Sections(Document doc) { this.doc = doc; }
        public Section First => new Section(doc);
    }

    public class Section
    {
        readonly Document doc;
        internal Section(Document doc) { this.doc = doc; }

        /// <summary>The primary, first-page and even-page headers of the first section.</summary>
        public HeadersFooters Headers
        {
            get
            {
                var sectPr = doc.Body.Descendants<W.SectionProperties>().FirstOrDefault();
                return new HeadersFooters(new[] { W.HeaderFooterValues.Default, W.HeaderFooterValues.First, W.HeaderFooterValues.Even }
                    .Select(type => sectPr?.Elements<W.HeaderReference>().FirstOrDefault(r => r.Type?.Value == type))
                    .Select(r => new HeaderFooter(doc, r == null ? null : ((HeaderPart)doc.Package.MainDocumentPart.GetPartById(r.Id)).Header))
                    .ToList());
            }
        }
    }

    public class HeadersFooters : IEnumerable
    {
        readonly List<HeaderFooter> items;
        internal HeadersFooters(List<HeaderFooter> items) { this.items = items; }
        public HeaderFooter this[WdHeaderFooterIndex Index] => items[(int)Index - 1];
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class HeaderFooter
    {
        readonly Document doc;
        readonly W.Header header;
        internal HeaderFooter(Document doc, W.Header header) { this.doc = doc; this.header = header; }
        public bool Exists => header != null;

        public Range Range
        {
            get
            {
                OpenXmlElement story = header ?? new W.Header(new W.Paragraph());
                return new Range(doc, story, 0, new Layout(story).Text.Length);
            }
        }
    }

    /// <summary>The TOC fields of the body: simple fields, and complex fields whose instruction starts with TOC.</summary>
    public class TablesOfContents
    {
        readonly List<TableOfContents> items = new List<TableOfContents>();

        internal TablesOfContents(Document doc)
        {
            var layout = new Layout(doc.Body);
            var open = new Stack<KeyValuePair<W.Paragraph, StringBuilder>>();
            Action<W.Paragraph, W.Paragraph> add = (first, last) => items.Add(new TableOfContents
            {
                Range = new Range(doc, doc.Body, layout.Starts[first], layout.Ends[last])
            });
            foreach (var e in doc.Body.Descendants())
            {
                var paragraph = e.Ancestors<W.Paragraph>().FirstOrDefault();
                var simple = e as W.SimpleField;
                var fieldChar = e as W.FieldChar;
                if (simple != null && simple.Instruction.Value.TrimStart().StartsWith("TOC"))
                    add(paragraph, paragraph);
                else if (fieldChar?.FieldCharType?.Value == W.FieldCharValues.Begin)
                    open.Push(new KeyValuePair<W.Paragraph, StringBuilder>(paragraph, new StringBuilder()));
                else if (e is W.FieldCode && open.Count > 0)
                    open.Peek().Value.Append(e.InnerText);
                else if (fieldChar?.FieldCharType?.Value == W.FieldCharValues.End && open.Count > 0)
                {
                    var field = open.Pop();
                    if (field.Value.ToString().TrimStart().StartsWith("TOC")) add(field.Key, paragraph);
                }
            }
        }

        public int Count => items.Count;
        public TableOfContents this[int Index] => items[Index - 1];
    }

    public class TableOfContents
    {
        public Range Range { get; internal set; }
    }
}
