/*
 * Selects whether a creature attack sound plays at commit or at release.
 */
namespace Raid.Gameplay.Unity.Presentation
{
    public enum CreatureAttackSoundMoment
    {
        Committed = 0,
        Released = 1
    }
}
