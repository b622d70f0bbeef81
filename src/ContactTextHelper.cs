using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using RtfPipe;

namespace MOCommunicator
{
    /// <summary>
    /// Turns RTF or HTML notes into the plain text that Graph accepts for a contact.
    /// </summary>
    public static class ContactTextHelper
    {
        // RtfPipe reads the Windows code pages that RTF names, which .NET has only once they are registered.
        static ContactTextHelper() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        public static string StripToPlainText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return text;

            // RTF is turned into HTML first, and the HTML then into text.
            if (text.TrimStart().StartsWith(@"{\rtf"))
                text = Rtf.ToHtml(text);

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
    }
}
