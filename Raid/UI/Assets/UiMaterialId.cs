/*
 * Ids of UI materials. None is zero and is never registered.
 */
namespace Raid.UI.Assets
{
    public enum UiMaterialId
    {
        None = 0,
        RunCardDissolve = 1,
        MetaCardNode = 2,
        HealthBlood = 3,
        BloodResonance = 4
    }
}
