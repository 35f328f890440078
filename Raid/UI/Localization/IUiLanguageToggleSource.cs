/*
 * Raises an event with no arguments when a language toggle is requested.
 */
using System;

namespace Raid.UI.Localization
{
    public interface IUiLanguageToggleSource
    {
        event Action LanguageToggleRequested;
    }
}
