/*
 * Curtain modes for UI transitions. Cover is zero, so it is the default.
 */
namespace Raid.UI.Motion
{
    internal enum UiTransitionCurtainMode
    {
        Cover = 0,
        Reveal = 1
    }
}
