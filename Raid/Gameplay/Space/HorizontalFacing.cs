/*
 * The explicit ±1 values let a facing serve as a sign, but default(HorizontalFacing) is 0 and
 * matches neither member.
 */
namespace Raid.Gameplay.Space
{
    public enum HorizontalFacing
    {
        Left = -1,
        Right = 1
    }
}
