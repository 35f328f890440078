/*
 * Ids of UI sprites looked up through IUiSpriteProvider. None (0) is never registered, because the
 * registry throws on entries that use it and TryGet returns false for it.
 */
namespace Raid.UI.Assets
{
    public enum UiSpriteId
    {
        None = 0,
        BackIcon = 1,
        CloseIcon = 2,
        WarningIcon = 3,
        SettingsIcon = 4,
        BurnEffectIcon = 5,
        BloodEffectIcon = 6,
        FreezeEffectIcon = 7,
        MeleeEnemyIcon = 8,
        RangedEnemyIcon = 9,
        ThrowerEnemyIcon = 10,
        BomberEnemyIcon = 11,
        SummonerEnemyIcon = 12,
        BloodClotWeaponIcon = 13,
        BloodFlowWeaponIcon = 14,
        ButtonFrame = 15,
        PanelFrame = 16,
        MainMenuBackground = 17,
        LoadingScreen = 18
    }
}
