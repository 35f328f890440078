/*
 * Contract for UI that receives an ILocalization through SetLocalization.
 */
using Raid.Application.Localization;

namespace Raid.UI.Localization
{
    public interface IUiLocalizationTarget
    {
        void SetLocalization(ILocalization localization);
    }
}
