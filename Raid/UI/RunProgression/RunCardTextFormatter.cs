/*
 * Replaces tokens of the form [[source|format]] in card description text with numbers taken from
 * the card definition or the effect catalog, formatted with the culture of the game language.
 * FormatDescription scans the text left to right. TryResolveToken splits each token at its last
 * '|'. TryResolveSourceValue uses the source prefix to pick a card parameter, a card stat or an
 * effect value. TryFormatValue then turns the float into a string. A token that fails is copied
 * into the output unchanged and logged with the card id, so one bad token never stops the rest of
 * the text. Inserted values are appended and never rescanned.
 */
using System;
using System.Globalization;
using System.Text;
using Raid.Application.Localization;
using Raid.Gameplay.Effects;
using Raid.Gameplay.RunProgression;
using Raid.Gameplay.Stats;
using UnityEngine;

namespace Raid.UI.RunProgression
{
    /// <summary>
    /// Выполняет единственную подстановку gameplay-значений в текстах карточек.
    /// </summary>
    public static class RunCardTextFormatter
    {
        private const string TokenOpening = "[[";
        private const string TokenClosing = "]]";
        private const string ParameterPrefix = "param:";
        private const string StatPrefix = "stat:";
        private const string EffectPrefix = "effect:";
        /// <summary>
        /// This has the same text as StatPrefix, but it is matched against the property part after
        /// the dot of an effect source, not against the whole source.
        /// </summary>
        private const string EffectStatPrefix = "stat:";

        public static string FormatDescription(
            string source,
            RunCardDefinition definition,
            CreatureEffectCatalog effectCatalog,
            GameLanguage language)
        {
            // Null or empty text returns before the argument checks, so a null definition or
            // catalog goes unnoticed when there is no text.
            if (string.IsNullOrEmpty(source))
            {
                return string.Empty;
            }

            if (definition == null)
            {
                throw new ArgumentNullException(nameof(definition));
            }

            if (effectCatalog == null)
            {
                throw new ArgumentNullException(nameof(effectCatalog));
            }

            // The culture is resolved before scanning, so an unsupported language throws even for
            // text without tokens.
            var culture = ResolveCulture(language);
            var result = new StringBuilder(source.Length);
            var cursor = 0;

            while (cursor < source.Length)
            {
                var openingPosition = source.IndexOf(TokenOpening, cursor, StringComparison.Ordinal);

                if (openingPosition < 0)
                {
                    result.Append(source, cursor, source.Length - cursor);
                    break;
                }

                // Literal text between the previous token and this "[[" is copied unchanged.
                result.Append(source, cursor, openingPosition - cursor);

                var tokenStart = openingPosition + TokenOpening.Length;
                // The search starts after "[[", so "[[]]" yields an empty token. For "[[a[[b]]"
                // the token is "a[[b", which then fails to resolve and is kept as written.
                var closingPosition = source.IndexOf(TokenClosing, tokenStart, StringComparison.Ordinal);

                if (closingPosition < 0)
                {
                    // With no "]]" the rest of the text, starting at "[[", is copied verbatim and
                    // scanning ends.
                    var unclosedToken = source.Substring(openingPosition);
                    LogDiagnostic(definition, unclosedToken, "Не найдена закрывающая последовательность ']]'.");
                    result.Append(unclosedToken);
                    break;
                }

                var tokenEnd = closingPosition + TokenClosing.Length;
                var originalToken = source.Substring(openingPosition, tokenEnd - openingPosition);
                // The token excludes the brackets and is what gets resolved. The original token
                // includes them and is what gets written back on failure.
                var token = source.Substring(tokenStart, closingPosition - tokenStart);

                if (TryResolveToken(
                    token,
                    definition,
                    effectCatalog,
                    culture,
                    out var formattedValue,
                    out var diagnostic))
                {
                    result.Append(formattedValue);
                }
                else
                {
                    result.Append(originalToken);
                    LogDiagnostic(definition, originalToken, diagnostic);
                }

                // Scanning resumes after "]]", so the inserted value is never searched for further
                // tokens.
                cursor = tokenEnd;
            }

            return result.ToString();
        }

        private static bool TryResolveToken(
            string token,
            RunCardDefinition definition,
            CreatureEffectCatalog effectCatalog,
            CultureInfo culture,
            out string result,
            out string diagnostic)
        {
            result = null;
            diagnostic = null;

            if (string.IsNullOrWhiteSpace(token))
            {
                diagnostic = "Пустой formatter token.";
                return false;
            }

            // The last '|' splits the token, so "param:damage|number" gives the source
            // "param:damage" and the format "number". A bar at the first or last position leaves
            // one side empty and is rejected.
            var separatorPosition = token.LastIndexOf('|');

            if (separatorPosition <= 0 || separatorPosition >= token.Length - 1)
            {
                diagnostic = "Token должен содержать source и format, разделённые '|'.";
                return false;
            }

            var sourceText = token.Substring(0, separatorPosition);
            var formatName = token.Substring(separatorPosition + 1);

            if (!TryResolveSourceValue(
                sourceText,
                definition,
                effectCatalog,
                out var value,
                out diagnostic))
            {
                return false;
            }

            return TryFormatValue(value, formatName, culture, out result, out diagnostic);
        }

        private static bool TryResolveSourceValue(
            string source,
            RunCardDefinition definition,
            CreatureEffectCatalog effectCatalog,
            out float value,
            out string diagnostic)
        {
            value = 0f;
            diagnostic = null;

            // Prefixes are matched case-sensitively, so "Param:" is reported as an unknown source.
            if (source.StartsWith(ParameterPrefix, StringComparison.Ordinal))
            {
                return TryResolveParameterValue(
                    source.Substring(ParameterPrefix.Length),
                    definition,
                    out value,
                    out diagnostic);
            }

            if (source.StartsWith(StatPrefix, StringComparison.Ordinal))
            {
                return TryResolveCardStatValue(
                    source.Substring(StatPrefix.Length),
                    definition,
                    out value,
                    out diagnostic);
            }

            if (source.StartsWith(EffectPrefix, StringComparison.Ordinal))
            {
                return TryResolveEffectValue(
                    source.Substring(EffectPrefix.Length),
                    definition,
                    effectCatalog,
                    out value,
                    out diagnostic);
            }

            diagnostic = $"Неизвестный source '{source}'.";
            return false;
        }

        private static bool TryResolveParameterValue(
            string parameterId,
            RunCardDefinition definition,
            out float value,
            out string diagnostic)
        {
            value = 0f;
            diagnostic = null;

            if (string.IsNullOrWhiteSpace(parameterId))
            {
                diagnostic = "Parameter Id не указан.";
                return false;
            }

            var runCardParameterId = new RunCardParameterId(parameterId);

            if (!definition.TryGetParameter(runCardParameterId, out value))
            {
                diagnostic = $"Параметр '{parameterId}' отсутствует в gameplay definition.";
                return false;
            }

            return true;
        }

        private static bool TryResolveCardStatValue(
            string statName,
            RunCardDefinition definition,
            out float value,
            out string diagnostic)
        {
            value = 0f;
            diagnostic = null;

            if (!TryParseStatId(statName, out var statId))
            {
                diagnostic = $"CreatureStatId '{statName}' не поддерживается.";
                return false;
            }

            var statModifiers = definition.StatModifiers;

            // The first modifier with a matching stat wins; later modifiers for the same stat are
            // ignored.
            for (var index = 0; index < statModifiers.Count; index++)
            {
                var modifier = statModifiers.GetAt(index);

                if (modifier.StatId != statId)
                {
                    continue;
                }

                value = modifier.Value;
                return true;
            }

            diagnostic = $"Stat '{statName}' отсутствует в gameplay definition.";
            return false;
        }

        private static bool TryResolveEffectValue(
            string source,
            RunCardDefinition definition,
            CreatureEffectCatalog effectCatalog,
            out float value,
            out string diagnostic)
        {
            value = 0f;
            diagnostic = null;

            // The split is at the first '.', so "0.stat:Armor" gives the index "0" and the
            // property "stat:Armor".
            var separatorPosition = source.IndexOf('.');

            if (separatorPosition <= 0 || separatorPosition >= source.Length - 1)
            {
                diagnostic = "Effect token должен иметь вид '<index>.<property>'.";
                return false;
            }

            var indexText = source.Substring(0, separatorPosition);

            // NumberStyles.None rejects signs, spaces and separators, so "-1" and " 1" fail here.
            // "01" parses as 1.
            if (!int.TryParse(indexText, NumberStyles.None, CultureInfo.InvariantCulture, out var index))
            {
                diagnostic = $"Effect index '{indexText}' не является целым числом.";
                return false;
            }

            // The index is checked against this card's effect count before the id is read, so it
            // counts the card's effects and not entries in the catalog.
            if (index < 0 || index >= definition.EffectCount)
            {
                diagnostic = $"Effect index '{index}' находится за пределами карточки.";
                return false;
            }

            var effectId = definition.GetEffectIdAt(index);

            if (!effectCatalog.TryGet(effectId, out var effect))
            {
                diagnostic = $"Effect '{effectId}' отсутствует в CreatureEffectCatalog.";
                return false;
            }

            var propertyName = source.Substring(separatorPosition + 1);

            // Property names are matched exactly and in lower case. Any name outside these four is
            // tried as an effect stat.
            switch (propertyName)
            {
                case "duration":
                    value = effect.Duration;
                    return true;

                case "maximum_stacks":
                    value = effect.MaximumStacks;
                    return true;

                case "periodic_damage":
                    // Both periodic properties require HasPeriodicDamage, so a token asking for
                    // them on an effect without periodic damage stays unreplaced.
                    if (!effect.HasPeriodicDamage)
                    {
                        diagnostic = $"Effect '{effectId}' не содержит periodic damage.";
                        return false;
                    }

                    value = effect.PeriodicDamage.DamagePerTick;
                    return true;

                case "periodic_interval":
                    if (!effect.HasPeriodicDamage)
                    {
                        diagnostic = $"Effect '{effectId}' не содержит periodic damage.";
                        return false;
                    }

                    value = effect.PeriodicDamage.Interval;
                    return true;

                default:
                    if (propertyName.StartsWith(EffectStatPrefix, StringComparison.Ordinal))
                    {
                        return TryResolveEffectStatValue(
                            propertyName.Substring(EffectStatPrefix.Length),
                            effect,
                            out value,
                            out diagnostic);
                    }

                    diagnostic = $"Effect property '{propertyName}' не поддерживается.";
                    return false;
            }
        }

        private static bool TryResolveEffectStatValue(
            string statName,
            CreatureEffectDefinition effect,
            out float value,
            out string diagnostic)
        {
            value = 0f;
            diagnostic = null;

            if (!TryParseStatId(statName, out var statId))
            {
                diagnostic = $"CreatureStatId '{statName}' не поддерживается.";
                return false;
            }

            // As with card stats, the first modifier of the effect that matches the stat supplies
            // the value.
            for (var index = 0; index < effect.ModifierCount; index++)
            {
                var modifier = effect.GetModifier(index);

                if (modifier.StatId != statId)
                {
                    continue;
                }

                value = modifier.Value;
                return true;
            }

            diagnostic = $"Stat '{statName}' отсутствует в effect '{effect.Id}'.";
            return false;
        }

        private static bool TryFormatValue(
            float value,
            string format,
            CultureInfo culture,
            out string result,
            out string diagnostic)
        {
            result = null;
            diagnostic = null;

            double numericValue;
            string numericFormat;

            // With a value of 0.25, "percent" gives 25. A value of -0.25 also gives 25, because
            // "percent" takes the absolute value just like "abs-percent". With 1.15,
            // "bonus-percent" gives 15, and with 0.8, "reduction-percent" gives 20. The last two
            // use "0.#", so the float error of 1.15f (14.9999976) still shows as "15".
            switch (format)
            {
                case "number":
                case "seconds":
                    numericValue = value;
                    // "0.##" keeps at most two decimals and drops trailing zeros: 1.5 becomes
                    // "1.5" and 0.333 becomes "0.33".
                    numericFormat = "0.##";
                    break;

                case "integer":
                    // A value is rounded away from zero and must lie within 0.0001 of the result:
                    // 2.99995 passes as 3, while 2.5 is rejected rather than shown as 3.
                    var integerValue = Math.Round(value, MidpointRounding.AwayFromZero);

                    if (Math.Abs(value - integerValue) > 0.0001d)
                    {
                        diagnostic = $"Значение '{value}' не является целым.";
                        return false;
                    }

                    numericValue = integerValue;
                    numericFormat = "0";
                    break;

                case "percent":
                case "abs-percent":
                    numericValue = Math.Abs(value) * 100d;
                    numericFormat = "0.#";
                    break;

                case "multiplier":
                    numericValue = value;
                    numericFormat = "0.##";
                    break;

                case "bonus-percent":
                    numericValue = (value - 1d) * 100d;
                    numericFormat = "0.#";
                    break;

                case "reduction-percent":
                    numericValue = (1d - value) * 100d;
                    numericFormat = "0.#";
                    break;

                default:
                    diagnostic = $"Format '{format}' не поддерживается.";
                    return false;
            }

            // Infinite inputs, such as an infinite parameter used with "bonus-percent", are caught
            // here after the arithmetic.
            if (double.IsNaN(numericValue) || double.IsInfinity(numericValue))
            {
                diagnostic = "Formatter получил неконечное итоговое значение.";
                return false;
            }

            // The culture sets the decimal separator, so 1.5 is written as "1.5" in English and
            // "1,5" in Russian.
            result = numericValue.ToString(numericFormat, culture);
            return true;
        }

        private static bool TryParseStatId(string source, out CreatureStatId statId)
        {
            statId = default;

            if (string.IsNullOrWhiteSpace(source))
            {
                return false;
            }

            // Enum.TryParse also accepts numeric strings and comma-separated lists. The exact name
            // comparison below rejects these, as well as names with extra spaces, because GetName
            // of the parsed value does not equal such a string.
            if (!Enum.TryParse(source, false, out statId))
            {
                return false;
            }

            var enumeratorName = Enum.GetName(typeof(CreatureStatId), statId);
            return string.Equals(enumeratorName, source, StringComparison.Ordinal);
        }

        private static CultureInfo ResolveCulture(GameLanguage language)
        {
            // Only English and Russian have a culture here; any other language value throws.
            switch (language)
            {
                case GameLanguage.English:
                    return CultureInfo.GetCultureInfo("en-US");

                case GameLanguage.Russian:
                    return CultureInfo.GetCultureInfo("ru-RU");

                default:
                    throw new ArgumentOutOfRangeException(nameof(language), language, "Язык formatter не поддерживается.");
            }
        }

        private static void LogDiagnostic(RunCardDefinition definition, string token, string diagnostic)
        {
            // The warning names the card id and the full token text, so a broken token can be
            // found in its card's description.
            Debug.LogWarning(
                $"[{nameof(RunCardTextFormatter)}] Card '{definition.Id}', token '{token}': {diagnostic}");
        }
    }
}
