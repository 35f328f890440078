/*
 * How a reapplied effect is handled: ignore it, refresh its duration, or stack and refresh.
 */
namespace Raid.Gameplay.Effects;

public enum CreatureEffectStackingPolicy
{
    IgnoreNew = 0,
    RefreshDuration = 1,
    AddStacksAndRefresh = 2
}
