// Stands in for Word's object model (Microsoft.Office.Interop.Word) as Outlook's Word editor offers
// it: the document is the open item's body.
using System.IO;
using MarkupConverter;
using Microsoft.Office.Interop.Outlook;

namespace Microsoft.Office.Interop.Word;

public class Document
{
    public Document(AppointmentItem item) => Paragraphs = new Paragraphs(item);
    public Paragraphs Paragraphs { get; }
}

public class Paragraphs
{
    internal Paragraphs(AppointmentItem item) => First = new Paragraph(item);
    public Paragraph First { get; }
}

public class Paragraph
{
    internal Paragraph(AppointmentItem item) => Range = new Range(item);
    public Range Range { get; }
}

public class Range
{
    readonly AppointmentItem item;
    internal Range(AppointmentItem item) => this.item = item;

    // Inserts the file's text (an RTF or HTML file rendered to text) at the start of the body.
    public void InsertFile(string FileName, object Range = null, object ConfirmConversions = null, object Link = null, object Attachment = null)
    {
        string text = File.ReadAllText(FileName), ext = Path.GetExtension(FileName).ToLowerInvariant();
        if (ext == ".htm" || ext == ".html") text = HtmlToRtfConverter.ConvertHtmlToRtf(text);
        if (text.StartsWith(@"{\rtf")) text = Rtf.ToText(text);
        item.Body = text + item.Body;
    }
}
