/*
 * Which side of a dialogue portrait has focus. None is zero.
 */
namespace Raid.UI.Narrative
{
    public enum DialoguePortraitFocus
    {
        None = 0,
        Left = 1,
        Right = 2
    }
}
