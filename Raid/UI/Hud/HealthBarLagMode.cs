/*
 * Health bar lag modes None, Damage and Heal. None is zero.
 */
namespace Raid.UI.Hud
{
    public enum HealthBarLagMode
    {
        None = 0,
        Damage = 1,
        Heal = 2
    }
}
