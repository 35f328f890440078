/*
 * Opens the settings dialog from the main menu and checks how the audio and cancel paths behave.
 * Moving a slider previews the level on the audio mixer without committing it. Apply commits it,
 * cancel restores the committed level, and UI/Cancel closes only the topmost dialog.
 */
using Raid.Application.Settings;
using UnityEngine.StandIn;
using UnityEngine.UIElements;
using Xunit;

namespace Raid.Tests.UI
{
    [Collection(EngineCollection.Name)]
    public sealed class SettingsDialogTests
    {
        [Fact]
        public void ASliderPreviewsTheVolumeAndApplySavesIt()
        {
            using var kit = new UiTestKit();
            OpenFromMenu(kit);

            kit.Find<Slider>("settings-music").value = 0.1f;
            // A slider value of 0.1 reads as -20 dB on the mixer, and the default 0.5 reads as
            // -6.02 dB; both match 20·log10 of the value. The committed setting keeps 0.5 until
            // apply.
            Assert.Equal(-20f, kit.MixerValue(UiTestKit.MusicVolumeParameter), 2);
            Assert.Equal(0.5f, kit.SettingsCoordinator.Current.Audio.MusicVolume);
            kit.Click("settings-apply");
            Engine.RunUntil(() => !kit.IsShown("settings-dialog"));

            Assert.Equal(0.1f, kit.SettingsCoordinator.Current.Audio.MusicVolume);
        }

        [Fact]
        public void CancelRestoresTheCommittedVolume()
        {
            using var kit = new UiTestKit();
            OpenFromMenu(kit);

            kit.Find<Slider>("settings-music").value = 0.1f;
            kit.Click("settings-cancel");
            Engine.RunUntil(() => !kit.IsShown("settings-dialog"));

            Assert.Equal(-6.02f, kit.MixerValue(UiTestKit.MusicVolumeParameter), 2);
            Assert.Equal(AudioSettings.Default, kit.SettingsCoordinator.Current.Audio);
        }

        [Fact]
        public void TheCancelInputClosesOnlyTheTopDialog()
        {
            using var kit = new UiTestKit();
            OpenFromMenu(kit);
            kit.Click("settings-wipe-progress");
            Engine.Frame();
            Assert.True(kit.IsShown("confirm-dialog"));

            // The first cancel closes the wipe-progress confirm stacked on top and leaves settings
            // shown. The second cancel closes settings.
            InputDriver.Press("UI/Cancel");
            InputDriver.Release("UI/Cancel");
            Engine.Frame();
            Assert.False(kit.IsShown("confirm-dialog"));
            Assert.True(kit.IsShown("settings-dialog"));

            InputDriver.Press("UI/Cancel");
            Engine.RunUntil(() => !kit.IsShown("settings-dialog"));
        }

        private static void OpenFromMenu(UiTestKit kit)
        {
            kit.StartMenu();
            kit.Click("main-menu-settings");
            // The test waits for the cancel button to be enabled as well as the dialog to show, so
            // the dialog is ready for input before the test acts.
            Engine.RunUntil(() => kit.IsShown("settings-dialog") && kit.Find<Button>("settings-cancel").enabledSelf);
        }
    }
}
