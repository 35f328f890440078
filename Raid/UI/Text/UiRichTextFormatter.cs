/*
 * Converts brace markup into Unity rich text tags: {tag:content} becomes a color, italic or bold
 * wrapper around the content, and markup can nest. FormatRange scans left to right and hands each
 * '{' to TryReadMarkup. On success it formats the inner range recursively before wrapping it;
 * anything that is not valid markup, including unknown tags, is copied unchanged. Example:
 * "{accent:a {b:x}}" becomes the AccentColor color tag around "a <b>x</b>".
 */
namespace Raid.UI.Text
{
    using System.Text;

    public static class UiRichTextFormatter
    {
        public const string AccentTag = "accent";
        public const string BloodTag = "blood";
        public const string PositiveTag = "positive";
        public const string NegativeTag = "negative";
        public const string WarningTag = "warning";
        public const string ItalicTag = "i";
        public const string BoldTag = "b";
        public const string BoldItalicTag = "bi";

        public const string AccentColor = "#D3A66D";
        public const string BloodColor = "#C64349";
        public const string PositiveColor = "#70BE7A";
        public const string NegativeColor = "#D74E54";
        public const string WarningColor = "#E0AF58";

        public static string Format(string source)
        {
            // Both null and empty input give an empty string, never null.
            if (string.IsNullOrEmpty(source))
            {
                return string.Empty;
            }

            return FormatRange(source, 0, source.Length);
        }

        private static string FormatRange(string source, int start, int end)
        {
            var builder = new StringBuilder(end - start);
            var index = start;

            while (index < end)
            {
                // A '{' that does not start valid markup falls through to the copy below as a
                // literal character.
                if (source[index] == '{' && TryReadMarkup(source, index, end, out var tag, out var contentStart, out var contentEnd, out var nextIndex))
                {
                    var content = FormatRange(source, contentStart, contentEnd);
                    builder.Append(Wrap(tag, content));
                    index = nextIndex;
                    continue;
                }

                builder.Append(source[index]);
                index++;
            }

            return builder.ToString();
        }

        private static bool TryReadMarkup(
            string source,
            int start,
            int end,
            out string tag,
            out int contentStart,
            out int contentEnd,
            out int nextIndex)
        {
            tag = null;
            contentStart = -1;
            contentEnd = -1;
            nextIndex = start + 1;
            if (start < 0 || start >= end || source[start] != '{')
            {
                return false;
            }

            // The tag runs from just after '{' to the first ':'. A '}', '{' or whitespace before
            // that colon means this is not markup, as in "{x}" or "{a b:x}".
            var separator = -1;
            for (var i = start + 1; i < end; i++)
            {
                var character = source[i];
                if (character == ':')
                {
                    separator = i;
                    break;
                }

                if (character == '}' || character == '{' || char.IsWhiteSpace(character))
                {
                    return false;
                }
            }

            // Rejects input with no colon, where separator stays -1, and input with an empty tag
            // such as "{:x}".
            if (separator <= start + 1)
            {
                return false;
            }

            tag = source.Substring(start + 1, separator - start - 1);
            if (!IsSupportedTag(tag))
            {
                return false;
            }

            // Braces inside the content are counted to find the matching '}'. In "{b:{i:x}}" the
            // first '}' closes the inner brace and the second ends the bold content. Inner braces
            // that are not markup stay literal, so "{b:{x}}" gives "<b>{x}</b>".
            var nestedDepth = 0;
            for (var i = separator + 1; i < end; i++)
            {
                var character = source[i];
                if (character == '{')
                {
                    nestedDepth++;
                    continue;
                }

                if (character == '}')
                {
                    if (nestedDepth > 0)
                    {
                        nestedDepth--;
                        continue;
                    }

                    contentStart = separator + 1;
                    contentEnd = i;
                    nextIndex = i + 1;
                    return true;
                }
            }

            // Reached when the braces never balance before the end of the range, so "{b:x" is
            // copied as plain text.
            return false;
        }

        private static bool IsSupportedTag(string tag)
        {
            return tag == AccentTag
                || tag == BloodTag
                || tag == PositiveTag
                || tag == NegativeTag
                || tag == WarningTag
                || tag == ItalicTag
                || tag == BoldTag
                || tag == BoldItalicTag;
        }

        /// <summary>
        /// Only called for tags that have passed IsSupportedTag, so each of them has a case here.
        /// bi puts italic inside bold.
        /// </summary>
        private static string Wrap(string tag, string content)
        {
            switch (tag)
            {
                case AccentTag:
                    return Color(AccentColor, content);
                case BloodTag:
                    return Color(BloodColor, content);
                case PositiveTag:
                    return Color(PositiveColor, content);
                case NegativeTag:
                    return Color(NegativeColor, content);
                case WarningTag:
                    return Color(WarningColor, content);
                case ItalicTag:
                    return "<i>" + content + "</i>";
                case BoldTag:
                    return "<b>" + content + "</b>";
                case BoldItalicTag:
                    return "<b><i>" + content + "</i></b>";
                default:
                    return content;
            }
        }

        /// <summary>
        /// The content is inserted unescaped, so any rich text tags already present in it pass
        /// straight through.
        /// </summary>
        private static string Color(string color, string content)
        {
            return "<color=" + color + ">" + content + "</color>";
        }
    }
}
