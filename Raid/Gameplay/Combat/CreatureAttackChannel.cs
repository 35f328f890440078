/*
 * Byte-backed channels for creature attacks; values start at 1, so zero names none.
 */
namespace Raid.Gameplay.Combat;

public enum CreatureAttackChannel : byte
{
    Melee = 1,
    Ranged = 2,
    ExplosionArea = 3,
    ExplosionShard = 4,
    Dash = 5,
    Laser = 6
}
