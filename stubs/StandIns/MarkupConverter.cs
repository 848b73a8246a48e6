// Stands in for the MarkupConverter library (HtmlToRtfConverter), with the small RTF writer and reader
// that the Outlook and Word stand-ins share for item bodies.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace MarkupConverter;

// Paragraphs, line breaks, bold, italic, underline, lists, headings and entities; other tags are dropped.
public static class HtmlToRtfConverter
{
    static readonly Regex Hidden = new Regex(@"<!--.*?-->|<(script|style|head|title)\b.*?</\1\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
    static readonly Regex Tag = new Regex(@"<(/?)([a-zA-Z][a-zA-Z0-9]*)[^>]*>");
    static readonly int[] HeadingSizes = { 48, 36, 28, 24, 20, 16 }; // half-points, h1 to h6

    public static string ConvertHtmlToRtf(string html)
    {
        var rtf = new StringBuilder(Rtf.Header);
        var lists = new Stack<int>(); // 0 for a bulleted list, else the next number of an ordered one
        bool lineStart = true;
        html = Hidden.Replace(html ?? "", "");
        int at = 0;
        foreach (Match m in Tag.Matches(html))
        {
            Text(html.Substring(at, m.Index - at));
            at = m.Index + m.Length;
            bool close = m.Groups[1].Length > 0;
            string name = m.Groups[2].Value.ToLowerInvariant();
            switch (name)
            {
                case "p": case "div": Break(); break;
                case "br": rtf.Append(@"\line "); lineStart = true; break;
                case "b": case "strong": rtf.Append(close ? @"\b0 " : @"\b "); break;
                case "i": case "em": rtf.Append(close ? @"\i0 " : @"\i "); break;
                case "u": rtf.Append(close ? @"\ulnone " : @"\ul "); break;
                case "ul": case "ol":
                    Break();
                    if (!close) lists.Push(name == "ol" ? 1 : 0);
                    else if (lists.Count > 0) lists.Pop();
                    break;
                case "li":
                    Break();
                    if (close) break;
                    int number = lists.Count > 0 ? lists.Pop() : 0;
                    lists.Push(number > 0 ? number + 1 : 0);
                    rtf.Append(number > 0 ? $@"{number}.\tab " : @"\bullet\tab ");
                    lineStart = false;
                    break;
                default:
                    if (name.Length == 2 && name[0] == 'h' && name[1] >= '1' && name[1] <= '6')
                    {
                        Break();
                        rtf.Append(close ? @"\b0\fs22 " : $@"\b\fs{HeadingSizes[name[1] - '1']} ");
                    }
                    break;
            }
        }
        Text(html.Substring(at));
        return rtf.Append('}').ToString();

        void Break()
        {
            if (!lineStart) rtf.Append("\\par\r\n");
            lineStart = true;
        }

        void Text(string raw)
        {
            string text = WebUtility.HtmlDecode(Regex.Replace(raw, @"\s+", " "));
            if (lineStart) text = text.TrimStart(' ');
            if (text.Length == 0) return;
            rtf.Append(Rtf.Escape(text));
            lineStart = false;
        }
    }
}

internal static class Rtf
{
    internal const string Header = @"{\rtf1\ansi\ansicpg1252\deff0\uc1{\fonttbl{\f0\fswiss Calibri;}}\f0\fs22 ";

    static readonly Regex Token = new Regex(@"\\([a-zA-Z]+)(-?\d+)? ?|\\'([0-9a-fA-F]{2})|\\(.)|([{}])|([^\\{}\r\n]+)|[\r\n]+", RegexOptions.Singleline);
    static readonly HashSet<string> Destinations = new HashSet<string> { "fonttbl", "colortbl", "stylesheet", "info", "pict", "object", "header", "footer", "listtable", "listoverridetable" };

    // Escapes \ { } and writes tabs as \tab and non-ASCII characters as \uN?.
    internal static string Escape(string text)
    {
        var rtf = new StringBuilder();
        foreach (char c in text)
            rtf.Append(c == '\\' || c == '{' || c == '}' ? "\\" + c : c == '\t' ? @"\tab " : c > 127 ? $@"\u{(short)c}?" : c.ToString());
        return rtf.ToString();
    }

    // An RTF document of plain text, a paragraph a line.
    internal static string FromText(string text) =>
        Header + string.Join("\\par\r\n", text.Replace("\r\n", "\n").Split('\n').Select(Escape)) + "}";

    // The text of an RTF document: paragraphs and lines end in CR LF; tables, pictures and other destinations are skipped.
    internal static string ToText(string rtf)
    {
        var text = new StringBuilder();
        var outer = new Stack<bool>();
        bool skip = false;
        int fallback = 0; // characters still to drop after a \uN
        foreach (Match m in Token.Matches(rtf))
        {
            string word = m.Groups[1].Value, symbol = m.Groups[4].Value, run = null;
            if (m.Groups[5].Success)
            {
                if (m.Value == "{") outer.Push(skip);
                else skip = outer.Count > 0 && outer.Pop();
                continue;
            }
            if (Destinations.Contains(word) || symbol == "*") skip = true;
            else if (word == "par" || word == "line") run = "\r\n";
            else if (word == "tab") run = "\t";
            else if (word == "bullet") run = "\u2022";
            else if (word == "u") run = ((char)int.Parse(m.Groups[2].Value)).ToString();
            else if (m.Groups[3].Success) run = ((char)Convert.ToInt32(m.Groups[3].Value, 16)).ToString();
            else if (symbol == "~") run = "\u00A0";
            else if (symbol == "\\" || symbol == "{" || symbol == "}") run = symbol;
            else if (m.Groups[6].Success) run = m.Value;
            if (run == null || skip) continue;
            if (word == "u") { text.Append(run); fallback = 1; continue; }
            int dropped = Math.Min(fallback, run.Length);
            fallback -= dropped;
            text.Append(run, dropped, run.Length - dropped);
        }
        return text.ToString();
    }
}
