/*
 * Toggles the language while the main menu is up, and checks that the menu status label is
 * rendered again from the Russian string table.
 */
using Raid.Application.Localization;
using Raid.Unity.Localization;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using Xunit;

namespace Raid.Tests.UI
{
    [Collection(EngineCollection.Name)]
    public sealed class LocalizationTests
    {
        [Fact]
        public void ToggleLanguageRerendersTheMenuStatusAndIsRemembered()
        {
            using var kit = new UiTestKit();
            kit.StartMenu();
            Assert.Equal("No save.", kit.Find<Label>("main-menu-status").text);

            kit.Localization.ToggleLanguage();

            Assert.Equal(GameLanguage.Russian, kit.Localization.CurrentLanguage);
            Assert.Equal("Сохранение отсутствует.", kit.Find<Label>("main-menu-status").text);
            // A new service created after the toggle also starts in Russian, so the choice was
            // stored beyond the first instance.
            Assert.Equal(GameLanguage.Russian, new UnityLocalizationService().CurrentLanguage);
        }
    }
}
