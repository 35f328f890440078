/*
 * Carries the melee kind's AI and weapon definitions as one unit and tags the base with
 * EnemySimulationKind.Melee. Both checks run before either property is set, so a constructed
 * instance never holds an uninitialized half. Code that reads Ai and Weapon therefore does not
 * need to validate them.
 */
using System;
using Raid.Gameplay.Enemies.Composition;
using Raid.Gameplay.Weapons.EnemyMelee;

namespace Raid.Gameplay.Enemies.Melee
{
    /// <summary>
    /// Melee simulation settings; both the AI and weapon definitions must be initialized, or
    /// construction throws.
    /// </summary>
    public sealed class EnemyMeleeSimulationDefinition : EnemySimulationDefinition
    {
        public EnemyMeleeSimulationDefinition(
            EnemyMeleeAiDefinition ai,
            EnemyMeleeWeaponDefinition weapon)
            : base(EnemySimulationKind.Melee)
        {
            if (!ai.IsInitialized)
            {
                throw new ArgumentException("Melee AI definition должен быть инициализирован.", nameof(ai));
            }

            if (!weapon.IsInitialized)
            {
                throw new ArgumentException("Melee weapon definition должен быть инициализирован.", nameof(weapon));
            }

            Ai = ai;
            Weapon = weapon;
        }

        public EnemyMeleeAiDefinition Ai { get; }

        public EnemyMeleeWeaponDefinition Weapon { get; }
    }
}
