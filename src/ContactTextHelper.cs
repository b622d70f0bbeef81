using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace MOCommunicator
{
    /// <summary>
    /// Turns RTF or HTML notes into the plain text that Graph accepts for a contact.
    /// </summary>
    public static class ContactTextHelper
    {
        // Destinations whose text is not part of the note.
        private static readonly HashSet<string> s_skippedGroups = new HashSet<string> { "fonttbl", "colortbl", "stylesheet", "info", "pict" };

        public static string StripToPlainText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return text;

            if (text.TrimStart().StartsWith(@"{\rtf"))
                return RtfToText(text).Trim();

            if (Regex.IsMatch(text, @"<[a-zA-Z!/][^>]*>"))
                return HtmlToText(text).Trim();

            return text.Trim();
        }

        private static string HtmlToText(string html)
        {
            string text = Regex.Replace(html, @"<(script|style)\b.*?</\1\s*>", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            text = Regex.Replace(text, @"<br\s*/?>|</(p|div|li|tr|h[1-6])\s*>", "\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<[^>]*>", string.Empty);
            return WebUtility.HtmlDecode(text);
        }

        private static string RtfToText(string rtf)
        {
            var sb = new StringBuilder();
            var outer = new Stack<bool>();
            bool skip = false;
            int i = 0;

            while (i < rtf.Length)
            {
                char c = rtf[i];
                if (c == '{')
                {
                    outer.Push(skip);
                    i++;
                    if (rtf.Length > i + 1 && rtf[i] == '\\' && rtf[i + 1] == '*')
                        skip = true;
                    continue;
                }
                if (c == '}')
                {
                    skip = outer.Count > 0 && outer.Pop();
                    i++;
                    continue;
                }
                if (c == '\r' || c == '\n')
                {
                    i++;
                    continue;
                }
                if (c != '\\' || i + 1 >= rtf.Length)
                {
                    if (!skip)
                        sb.Append(c);
                    i++;
                    continue;
                }

                char next = rtf[i + 1];
                if (next == '\\' || next == '{' || next == '}')
                {
                    if (!skip)
                        sb.Append(next);
                    i += 2;
                }
                else if (next == '\'' && i + 3 < rtf.Length)
                {
                    if (!skip)
                        sb.Append((char)System.Convert.ToInt32(rtf.Substring(i + 2, 2), 16));
                    i += 4;
                }
                else if (char.IsLetter(next))
                {
                    var word = Regex.Match(rtf.Substring(i + 1), @"^([a-zA-Z]+)(-?\d+)? ?");
                    string name = word.Groups[1].Value;
                    i += 1 + word.Length;

                    if (s_skippedGroups.Contains(name))
                        skip = true;
                    else if (skip)
                        continue;
                    else if (name == "par" || name == "line")
                        sb.Append('\n');
                    else if (name == "tab")
                        sb.Append('\t');
                    else if (name == "u" && word.Groups[2].Success)
                    {
                        int code = int.Parse(word.Groups[2].Value);
                        sb.Append((char)(code < 0 ? code + 65536 : code));
                        // The one-character fallback that follows \uN is not part of the text.
                        if (i < rtf.Length)
                            i += rtf[i] == '\\' && i + 1 < rtf.Length && rtf[i + 1] == '\'' ? 4 : 1;
                    }
                }
                else
                {
                    i += 2;
                }
            }

            return sb.ToString();
        }
    }
}
