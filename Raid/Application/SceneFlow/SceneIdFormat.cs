/*
 * Checks whether a scene id string has the canonical form. That form is one or more dot-separated
 * segments, each starting with a lowercase ASCII letter, continuing with lowercase letters, digits
 * or hyphens, and never ending with a hyphen.
 */
namespace Raid.Application.SceneFlow
{
    public static class SceneIdFormat
    {
        public static bool IsCanonical(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            // expectsSegmentStart is true at the start and right after a dot;
            // previousCharacterWasHyphen stops a segment from ending in a hyphen.
            bool expectsSegmentStart = true;
            bool previousCharacterWasHyphen = false;

            for (var index = 0; index < value.Length; index++)
            {
                char current = value[index];

                if (expectsSegmentStart)
                {
                    if (!IsLowerLetter(current))
                    {
                        return false;
                    }

                    expectsSegmentStart = false;
                    previousCharacterWasHyphen = false;
                    continue;
                }

                // A dot right after a hyphen is refused, as in "room-.a"; a dot at a segment start
                // already failed the letter check above, as in "a..b".
                if (current == '.')
                {
                    if (previousCharacterWasHyphen)
                    {
                        return false;
                    }

                    expectsSegmentStart = true;
                    continue;
                }

                if (IsLowerLetter(current) || IsDigit(current))
                {
                    previousCharacterWasHyphen = false;
                    continue;
                }

                // Consecutive hyphens are allowed, so "a--b" passes.
                if (current == '-')
                {
                    previousCharacterWasHyphen = true;
                    continue;
                }

                return false;
            }

            // Rejects a trailing dot or hyphen. Examples: "dungeon.room-2" is true, while
            // "dungeon." and "room-" are false.
            return !expectsSegmentStart && !previousCharacterWasHyphen;
        }

        /// <summary>
        /// ASCII only: uppercase and non-Latin letters fail.
        /// </summary>
        private static bool IsLowerLetter(char value)
        {
            return value >= 'a' && value <= 'z';
        }

        private static bool IsDigit(char value)
        {
            return value >= '0' && value <= '9';
        }
    }
}
