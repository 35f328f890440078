/*
 * Declares text lookup by table and key with an optional fallback, plus language switching and a
 * LanguageChanged event.
 */
using System;

namespace Raid.Application.Localization
{
    public interface ILocalization
    {
        event Action LanguageChanged;

        GameLanguage CurrentLanguage
        {
            get;
        }

        string CurrentLanguageLabel
        {
            get;
        }

        string Get(string table, string key, string fallback = null);

        void SetLanguage(GameLanguage language);

        void ToggleLanguage();
    }
}
