/*
 * Cancel rules None, Handle and Block. None is zero and is the default.
 */
namespace Raid.UI.Navigation
{
    public enum UiCancelRule
    {
        None = 0,
        Handle = 1,
        Block = 2
    }
}
