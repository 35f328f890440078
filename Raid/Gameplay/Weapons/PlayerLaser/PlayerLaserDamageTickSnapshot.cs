/*
 * Pairs the attack payload of one laser damage tick with the capsule it applies to. It refuses to
 * build the pair unless both parts report IsInitialized.
 */
using System;
using Raid.Gameplay.Combat;

namespace Raid.Gameplay.Weapons.PlayerLaser
{
    /// <summary>
    /// Один оплаченный damage tick лазера: атака и капсула, по которой её применяет runtime.
    /// </summary>
    public readonly struct PlayerLaserDamageTickSnapshot
    {
        public PlayerLaserDamageTickSnapshot(
            CreatureAttackPayload attack,
            PlayerLaserCapsuleGeometry geometry)
        {
            if (!attack.IsInitialized)
                throw new ArgumentException("Атака лазера должна быть инициализирована.", nameof(attack));
            if (!geometry.IsInitialized)
                throw new ArgumentException("Геометрия луча должна быть инициализирована.", nameof(geometry));

            Attack = attack;
            Geometry = geometry;
        }

        public CreatureAttackPayload Attack { get; }
        public PlayerLaserCapsuleGeometry Geometry { get; }
        /// <summary>
        /// Both constructor checks make this true for any constructed snapshot. A default snapshot
        /// skips the constructor and reports whatever its default parts report.
        /// </summary>
        public bool IsInitialized => Attack.IsInitialized && Geometry.IsInitialized;
    }
}
