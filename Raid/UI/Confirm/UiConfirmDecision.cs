/*
 * Result of a confirm request. Rejected is zero, so it is the default value.
 */
namespace Raid.UI.Confirm
{
    public enum UiConfirmDecision
    {
        Rejected = 0,
        Accepted = 1
    }
}
