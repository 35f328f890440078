/*
 * Side a creature belongs to: neutral, player, or enemy.
 */
namespace Raid.Gameplay.Combat;

public enum CreatureFaction
{
    Neutral = 0,
    Player = 1,
    Enemy = 2
}
