/*
 * Puts text on the clipboard as plain Unicode text. When HTML is given, it also adds the clipboard
 * HTML format, with its byte-offset header, and an RTF version built from the plain text.
 */
using System.Text;
using System.Windows;

namespace PdfToolkit;

internal static class ClipboardText
{
    internal static string HtmlFormat(string fragment)
    {
        const string prefix = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
        // Every offset is padded to ten digits, so the header measured with zeros is as long as
        // the final header. Offsets are UTF-8 byte counts: the header is 105 bytes and the opening
        // wrapper 32, so an 8-byte fragment gives StartFragment 137, EndFragment 145 and EndHTML
        // 177.
        var startHtml = Encoding.UTF8.GetByteCount(string.Format(prefix, 0, 0, 0, 0));
        var startFragment = startHtml + Encoding.UTF8.GetByteCount("<html><body><!--StartFragment-->");
        var endFragment = startFragment + Encoding.UTF8.GetByteCount(fragment);
        var endHtml = endFragment + Encoding.UTF8.GetByteCount("<!--EndFragment--></body></html>");
        return string.Format(prefix, startHtml, endHtml, startFragment, endFragment) + "<html><body><!--StartFragment-->" + fragment + "<!--EndFragment--></body></html>";
    }

    internal static string RtfFormat(string text)
    {
        var rtf = new StringBuilder(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Segoe UI;}}\f0\fs22 ");
        // CRLF and a lone CR both become LF, so each line break yields exactly one \par.
        var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
        foreach (var character in normalized)
        {
            if (character == '\n') rtf.Append(@"\par ");
            else if (character == '\t') rtf.Append(@"\tab ");
            else if (character is '\\' or '{' or '}') rtf.Append('\\').Append(character);
            else if (character > 127) rtf.Append(@"\u").Append((short)character).Append('?');
            else rtf.Append(character);
        }
        return rtf.Append('}').ToString();
    }

    internal static void Copy(string text, string? html)
    {
        var data = new DataObject();
        data.SetData(DataFormats.UnicodeText, text);
        // The RTF comes from the plain text, not the HTML, and both rich formats are skipped when
        // html is blank.
        if (!string.IsNullOrWhiteSpace(html)) { data.SetData(DataFormats.Html, HtmlFormat(html)); data.SetData(DataFormats.Rtf, RtfFormat(text)); }
        // Passing true keeps the data on the clipboard after the app exits.
        Clipboard.SetDataObject(data, true);
    }
}
