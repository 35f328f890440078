/*
 * Four card types and six card slots, where the slots split utility into three numbered members.
 */
namespace Raid.Gameplay.RunProgression
{
    public enum RunCardType
    {
        Laser,
        Ranged,
        Dash,
        Utility
    }

    public enum RunCardSlot
    {
        Laser,
        Ranged,
        Dash,
        Utility1,
        Utility2,
        Utility3
    }
}
