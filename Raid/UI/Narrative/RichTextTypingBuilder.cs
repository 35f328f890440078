/*
 * Produces typewriter-style prefixes of rich text without leaving markup broken. Any '<' that has
 * a '>' somewhere after it is read as a tag and is not counted as visible. CountVisibleCharacters,
 * Build and TryGetVisibleCharacterAt all scan the same way, so their visible indexes agree. Build
 * copies tags and characters until enough visible characters have been emitted, tracks open tag
 * names on a stack, and closes them in reverse order.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Raid.UI.Narrative
{
    /// <summary>
    /// Строит контролируемый rich text prefix, который нужно повторно назначать каждую фазу печати.
    ///
    /// Почему отдельный builder, а не substring:
    /// - отрезанный rich text может не закрыть открытый tag;
    /// - `<b>` / `<color>` несут форматирование следующих символов;
    /// - тег внутри допишется мгновенно, чтобы печать не зависала на невидимом markup.
    ///
    /// Это presentation-only слой.
    /// </summary>
    public static class RichTextTypingBuilder
    {
        private static readonly HashSet<string> SelfClosingTags = new HashSet<string>(StringComparer.Ordinal)
        {
            "br",
            "sprite"
        };

        public static int CountVisibleCharacters(string richText)
        {
            if (string.IsNullOrEmpty(richText))
                return 0;

            // Example: "<b>Hi</b>" counts 2.
            var count = 0;
            var index = 0;
            while (index < richText.Length)
            {
                if (richText[index] == '<' && TryReadTag(richText, index, out _, out var nextIndex))
                {
                    index = nextIndex;
                    continue;
                }
                count++;
                index++;
            }
            return count;
        }

        public static string Build(string richText, int visibleCharacters)
        {
            if (string.IsNullOrEmpty(richText) || visibleCharacters <= 0)
                return string.Empty;

            var total = CountVisibleCharacters(richText);
            // When the prefix covers every visible character, the input is returned unchanged,
            // including any unbalanced tags.
            if (visibleCharacters >= total)
                return richText;

            var result = new StringBuilder(richText.Length);
            var openTags = new List<string>(8);
            var emittedVisible = 0;
            var index = 0;
            // The loop stops right after the last allowed character, so tags before it are copied
            // and tags after it are not.
            while (index < richText.Length && emittedVisible < visibleCharacters)
            {
                if (richText[index] == '<' && TryReadTag(richText, index, out var tagText, out var nextIndex))
                {
                    result.Append(tagText);
                    ApplyTagToStack(tagText, openTags);
                    index = nextIndex;
                    continue;
                }

                result.Append(richText[index]);
                emittedVisible++;
                index++;
            }

            // Example: "<b><i>Hello</i></b>" with 2 emits "<b><i>He", then appends "</i></b>".
            for (var i = openTags.Count - 1; i >= 0; i--)
                result.Append("</").Append(openTags[i]).Append('>');

            return result.ToString();
        }

        public static bool TryGetVisibleCharacterAt(string richText, int visibleIndex, out char character)
        {
            character = default;
            if (string.IsNullOrEmpty(richText) || visibleIndex < 0)
                return false;

            var seen = 0;
            var index = 0;
            while (index < richText.Length)
            {
                if (richText[index] == '<' && TryReadTag(richText, index, out _, out var nextIndex))
                {
                    index = nextIndex;
                    continue;
                }

                // Tags are skipped, so visibleIndex counts only characters: "<b>Hi</b>" at index 1
                // gives 'i'.
                if (seen == visibleIndex)
                {
                    character = richText[index];
                    return true;
                }
                seen++;
                index++;
            }
            return false;
        }

        private static bool TryReadTag(string text, int start, out string tagText, out int nextIndex)
        {
            tagText = null;
            nextIndex = start + 1;
            if (start < 0 || start >= text.Length || text[start] != '<')
                return false;

            // A '<' with no later '>' counts as a visible character. A '>' anywhere later closes
            // the tag, so in "1 < 2 > 0" the span "< 2 >" is treated as markup.
            var end = text.IndexOf('>', start + 1);
            if (end < 0)
                return false;

            tagText = text.Substring(start, end - start + 1);
            nextIndex = end + 1;
            return true;
        }

        private static void ApplyTagToStack(string tagText, List<string> openTags)
        {
            // "<b>" is the shortest tag that can name anything.
            if (string.IsNullOrEmpty(tagText) || tagText.Length < 3)
                return;

            var isClosing = tagText[1] == '/';
            // A trailing slash such as "<br/>" marks a tag that is never pushed.
            var isSelfClosing = tagText.Length > 2 && tagText[tagText.Length - 2] == '/';
            var tagName = ExtractTagName(tagText, isClosing);
            // "br" and "sprite" are never pushed, even without a trailing slash; closing tags with
            // these names are ignored as well.
            if (string.IsNullOrEmpty(tagName) || SelfClosingTags.Contains(tagName))
                return;

            if (isClosing)
                RemoveLastMatchingTag(openTags, tagName);
            else if (!isSelfClosing)
                openTags.Add(tagName);
        }

        private static string ExtractTagName(string tagText, bool isClosing)
        {
            // Example: "<color=#FF0>" yields "color", and "</ b>" yields "b" after skipping the
            // whitespace.
            var start = isClosing ? 2 : 1;
            while (start < tagText.Length && char.IsWhiteSpace(tagText[start]))
                start++;

            var end = start;
            while (end < tagText.Length)
            {
                var ch = tagText[end];
                if (ch == '>' || ch == '/' || ch == '=' || char.IsWhiteSpace(ch))
                    break;
                end++;
            }

            return end <= start ? string.Empty : tagText.Substring(start, end - start);
        }

        private static void RemoveLastMatchingTag(List<string> openTags, string name)
        {
            // Searches from the top, so the most recent matching open tag is removed; a closing
            // tag with no match leaves the stack unchanged.
            for (var i = openTags.Count - 1; i >= 0; i--)
            {
                if (string.Equals(openTags[i], name, StringComparison.Ordinal))
                {
                    openTags.RemoveAt(i);
                    return;
                }
            }
        }
    }
}
