/*
 * Converts authored player melee weapon settings into a runtime weapon definition by validating
 * the source and copying each attack's values into a new attack definition array. Attacks are read
 * by index through GetAttackAt for the count reported by AttackCount. Each attack's geometry type
 * is translated by MapGeometryMode. The optional blood crystal profile is compiled separately. Any
 * missing piece throws rather than producing a partial definition.
 */
using System;
using Raid.Content.Gameplay.Definitions;
using Raid.Gameplay.BloodCrystals;
using Raid.Gameplay.Weapons.PlayerMelee;

namespace Raid.Content.Compilation.Gameplay
{
    public static class PlayerMeleeWeaponDefinitionCompiler
    {
        public static PlayerMeleeWeaponDefinition Compile(PlayerMeleeWeaponSettings source)
        {
            if (source is null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            // A count of zero or less is rejected here, so the array below always has at least one
            // slot.
            if (source.AttackCount <= 0)
            {
                throw new InvalidOperationException("Player melee weapon не содержит ни одной атаки.");
            }

            PlayerMeleeAttackDefinition[] attacks = new PlayerMeleeAttackDefinition[source.AttackCount];
            for (int index = 0; index < attacks.Length; index++)
            {
                PlayerMeleeAttackSettings attackSource = source.GetAttackAt(index);
                // A null entry at any index stops the whole compile, so no definition is ever
                // returned with empty attack slots.
                if (attackSource == null)
                {
                    throw new InvalidOperationException(
                        $"Player melee attack {index} " + "не задан.");
                }

                // Values are passed through unchanged and in constructor order. Only the geometry
                // type is converted, so a mismatch in argument order would go unnoticed by type
                // checks wherever neighbouring parameters share a type.
                attacks[index] = new PlayerMeleeAttackDefinition(
                    attackSource.BaseDamage,
                    attackSource.HealthCost,
                    attackSource.MaximumHealthDamageMultiplier,
                    attackSource.PreparationDuration,
                    attackSource.ActiveDuration,
                    attackSource.RecoveryDuration,
                    attackSource.FollowUpWindowDuration,
                    MapGeometryMode(attackSource.GeometryType),
                    attackSource.ForwardOffset,
                    attackSource.VerticalOffset,
                    attackSource.Width,
                    attackSource.Height,
                    attackSource.BaseKnockbackVelocity,
                    attackSource.KnockbackAngleDegrees,
                    attackSource.HitReactionDuration,
                    attackSource.FollowWeaponMount,
                    attackSource.CanAttackInAir,
                    attackSource.ActiveMovementMultiplier);
            }

            // With no authored profile, the weapon receives the default value of the profile type
            // instead of a compiled one.
            BloodCrystalProfileDefinition bloodCrystalProfile =
                default(BloodCrystalProfileDefinition);
            if (source.BloodCrystalProfile != null)
            {
                bloodCrystalProfile =
                    BloodCrystalProfileDefinitionCompiler.Compile(
                        source.BloodCrystalProfile);
            }

            return new PlayerMeleeWeaponDefinition(attacks, bloodCrystalProfile);
        }

        /// <summary>
        /// Translates the authored enum into the runtime enum case by case. Any other value,
        /// including an undefined cast, throws, so each new authored type needs its own case here.
        /// </summary>
        private static PlayerMeleeAttackGeometryMode MapGeometryMode(
            PlayerMeleeAttackGeometryType geometryType)
        {
            switch (geometryType)
            {
                case PlayerMeleeAttackGeometryType.HorizontalFromWeaponMount:
                    return PlayerMeleeAttackGeometryMode.HorizontalFromWeaponMount;

                case PlayerMeleeAttackGeometryType.VerticalFromBottom:
                    return PlayerMeleeAttackGeometryMode.VerticalFromBottom;

                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(geometryType),
                        geometryType,
                        "Неизвестный authored melee geometry type.");
            }
        }
    }
}
