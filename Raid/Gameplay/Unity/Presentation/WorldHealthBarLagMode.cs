/*
 * Internal lag mode for a world health bar: none, damage or heal.
 */
namespace Raid.Gameplay.Unity.Presentation
{
    internal enum WorldHealthBarLagMode
    {
        None = 0,
        Damage = 1,
        Heal = 2
    }
}
