/*
 * Fills a card's description template with its modifier values. FormatDescription walks the
 * definition's modifiers in order and replaces each "{i}" token with the i-th modifier's value,
 * formatted by FormatModifierValue. The formatter uses the culture for the chosen language and
 * shows each value as a magnitude: a percentage, a plain decimal or a whole number, depending on
 * the modifier id.
 */
using System;
using System.Globalization;
using Raid.Application.Localization;
using Raid.Gameplay.MetaProgression;

namespace Raid.UI.MetaProgression
{
    /// <summary>
    /// Inserts actual modifier values into card localization templates.
    /// </summary>
    public static class MetaCardTextFormatter
    {
        /// <summary>
        /// Returns the card text with the "{index}" tokens replaced with the formatted values
        /// of the corresponding modifiers.
        /// </summary>
        /// <param name="source">Localization template.</param>
        /// <param name="definition">Card definition that owns the modifiers.</param>
        /// <param name="language">Localization language.</param>
        /// <returns>Formatted text.</returns>
        public static string FormatDescription(
            string source,
            MetaCardDefinition definition,
            GameLanguage language)
        {
            // A null or empty template returns empty before the definition is checked, so a null
            // definition throws only when there is text.
            if (string.IsNullOrEmpty(source)) return string.Empty;
            if (definition is null)
            {
                throw new ArgumentNullException(nameof(definition));
            }

            string text = source;
            for (int i = 0; i < definition.Modifiers.Count; i++)
            {
                MetaProgressionModifier modifier = definition.Modifiers.GetAt(i);
                // Every occurrence of the token is replaced, and tokens with no matching modifier
                // index stay in the text unchanged; for example "{0}" with a first modifier of
                // 0.15 on a percent id becomes "15".
                text = text.Replace("{" + i + "}", FormatModifierValue(modifier, language));
            }
            return text;
        }

        private static string FormatModifierValue(
            MetaProgressionModifier modifier,
            GameLanguage language)
        {
            // Any language other than Russian uses en-US, which sets the decimal separator: 1.5
            // prints as "1,5" in ru-RU and "1.5" in en-US.
            CultureInfo culture = language == GameLanguage.Russian
                ? CultureInfo.GetCultureInfo("ru-RU")
                : CultureInfo.GetCultureInfo("en-US");
            // The sign is dropped, so -0.1 and 0.1 print the same text.
            float value = Math.Abs(modifier.Value);

            switch (modifier.Id)
            {
                case MetaProgressionModifierId.MaxHealth:
                case MetaProgressionModifierId.RangedDamage:
                case MetaProgressionModifierId.RangedHealthCost:
                case MetaProgressionModifierId.LaserDamage:
                case MetaProgressionModifierId.LaserHealthCost:
                case MetaProgressionModifierId.DodgeChance:
                case MetaProgressionModifierId.BloodGain:
                case MetaProgressionModifierId.LaserBloodCost:
                case MetaProgressionModifierId.DashCooldown:
                case MetaProgressionModifierId.MovementSpeed:
                    // Converted to percent.
                    return (value * 100.0f).ToString("0.#", culture);
                case MetaProgressionModifierId.InvulnerabilityDuration:
                    // Up to two decimals are kept: 0.25 gives "0.25" and 1.0 gives "1".
                    return value.ToString("0.##", culture);
                case MetaProgressionModifierId.SkillCapacity:
                case MetaProgressionModifierId.BloodCapacity:
                case MetaProgressionModifierId.BloodGuardCost:
                    // Integer bonuses.
                    return value.ToString("0", culture);
                default:
                    // Any id not listed above throws instead of producing text.
                    throw new ArgumentOutOfRangeException(
                        nameof(modifier),
                        modifier.Id,
                        "Meta-модификатор не поддерживается formatter.");
            }
        }
    }
}
