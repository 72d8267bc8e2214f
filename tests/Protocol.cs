/*
 * Builds a small Word document with the Open XML SDK and saves it at the given path. Make adds the
 * style, numbering and header parts first, then builds the body that points at them. Heading
 * styles link to numbering instance 1, and the last section properties link the header part by its
 * relationship id. The helpers build the styles, numbering levels, table cells, plain or styled
 * paragraphs and content-control properties.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

static class Protocol
{
    /// <summary>
    /// Writes a small protocol: a header table (study, document, version, date), numbered level-1
    /// and level-2 headings, a page break, and the controls T1 "AE.AETERM=Yes(Note)" (two
    /// paragraphs, page 1), T2 "XX.VAR" and T3 "DM" (inside paragraphs, page 2).
    /// </summary>
    public static string Make(string path)
    {
        // Disposing the document at the end of the using block saves and closes the package, so
        // the file is complete before the path is returned.
        using (var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document))
        {
            var main = doc.AddMainDocumentPart();
            main.AddNewPart<StyleDefinitionsPart>().Styles = new Styles(Heading("Heading1", 0), Heading("Heading2", 1));
            // Both heading styles use this one instance, so the headings number as Introduction
            // "1", Background "1.1", Plan "2", Visits "2.1".
            main.AddNewPart<NumberingDefinitionsPart>().Numbering = new Numbering(
                new AbstractNum(Level(0, "%1"), Level(1, "%1.%2")) { AbstractNumberId = 0 },
                new NumberingInstance(new AbstractNumId { Val = 0 }) { NumberID = 1 });
            var header = main.AddNewPart<HeaderPart>();
            // The empty paragraph after the table stops the header from ending in a table, which
            // Word does not expect.
            header.Header = new Header(new Table(new TableProperties(), new TableGrid(), new TableRow(Cell("Study X"), Cell("Protocol"), Cell("Version 2.0"), Cell("2026年3月4日"))), new Paragraph());
            main.Document = new Document(new Body(
                Para("Heading1", "Introduction"),
                Para("Heading2", "Background"),
                new SdtBlock(Control("T1", "AE.AETERM=Yes(Note)"), new SdtContentBlock(Para(null, "Headache"), Para(null, "Nausea"))),
                new Paragraph(new Run(new Break { Type = BreakValues.Page })),
                Para("Heading1", "Plan"),
                new Paragraph(new Run(new Text("Sex: ") { Space = SpaceProcessingModeValues.Preserve }),
                    new SdtRun(Control("T2", "XX.VAR"), new SdtContentRun(new Run(new Text("Male"))))),
                Para("Heading2", "Visits"),
                new Paragraph(new SdtRun(Control("T3", "DM"), new SdtContentRun(new Run(new Text("Subjects"))))),
                new Paragraph(),
                new SectionProperties(new HeaderReference { Type = HeaderFooterValues.Default, Id = main.GetIdOfPart(header) })));
        }
        return path;
    }

    /// <summary>
    /// The numbering level and the outline level both use level, so Heading1 maps to level 0 and
    /// Heading2 to level 1.
    /// </summary>
    static Style Heading(string id, int level) => new Style(new StyleParagraphProperties(
        new NumberingProperties(new NumberingLevelReference { Val = level }, new NumberingId { Val = 1 }),
        new OutlineLevel { Val = level })) { StyleId = id, Type = StyleValues.Paragraph };

    static Level Level(int index, string text) => new Level(new StartNumberingValue { Val = 1 }, new LevelText { Val = text }) { LevelIndex = index };

    /// <summary>
    /// A table cell needs at least one paragraph, so the text goes inside one.
    /// </summary>
    static TableCell Cell(string text) => new TableCell(Para(null, text));

    static Paragraph Para(string style, string text) => style == null
        ? new Paragraph(new Run(new Text(text)))
        : new Paragraph(new ParagraphProperties(new ParagraphStyleId { Val = style }), new Run(new Text(text)));

    /// <summary>
    /// The alias holds the control's title, and the tag holds its data string.
    /// </summary>
    static SdtProperties Control(string title, string tag) => new SdtProperties(new SdtAlias { Val = title }, new Tag { Val = tag });
}
