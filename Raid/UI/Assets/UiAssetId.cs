/*
 * Ids of UI layouts kept by UiAssetRegistrySO. The registry rejects entries with None (0), and its
 * TryGet always misses for None.
 */
namespace Raid.UI.Assets
{
    public enum UiAssetId
    {
        None = 0,
        MainMenu = 1,
        PauseMenu = 2,
        ConfirmDialog = 3,
        SettingsDialog = 4,
        GameplayHud = 5,
        PlayerDeath = 6,
        RunCardSelection = 7,
        RunCardChoice = 8,
        MetaMenu = 9,
        MetaCardNode = 10,
        RunOverview = 11,
        Dialogue = 12,
        StaticInfoDialog = 13
    }
}
