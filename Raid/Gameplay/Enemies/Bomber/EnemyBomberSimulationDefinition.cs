/*
 * Pairs the AI settings and the weapon settings of a bomber enemy and passes the Bomber simulation
 * kind to the base class. The constructor throws unless both parts are initialized values, so
 * every constructed definition holds initialized settings.
 */
namespace Raid.Gameplay.Enemies.Bomber
{
    public sealed class EnemyBomberSimulationDefinition
        : Composition.EnemySimulationDefinition
    {
        public EnemyBomberSimulationDefinition(
            Ranged.EnemyRangedAiDefinition ai,
            Weapons.EnemyBomber.EnemyBomberWeaponDefinition weapon)
            : base(Composition.EnemySimulationKind.Bomber)
        {
            if (!ai.IsInitialized)
            {
                throw new System.ArgumentException(
                    "Bomber AI definition должен быть инициализирован.",
                    nameof(ai));
            }

            if (!weapon.IsInitialized)
            {
                throw new System.ArgumentException(
                    "Bomber weapon definition должен быть инициализирован.",
                    nameof(weapon));
            }

            Ai = ai;
            Weapon = weapon;
        }

        public Ranged.EnemyRangedAiDefinition Ai { get; }

        public Weapons.EnemyBomber.EnemyBomberWeaponDefinition Weapon { get; }
    }
}
