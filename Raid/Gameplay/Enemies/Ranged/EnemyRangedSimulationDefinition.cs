using System;
using Raid.Gameplay.Enemies.Composition;
using Raid.Gameplay.Weapons.EnemyRanged;

namespace Raid.Gameplay.Enemies.Ranged;

/// <summary>
/// Concrete ranged-враг расширяет общий <see cref="EnemySimulationDefinition" /> своей боевой частью.
/// </summary>
public sealed class EnemyRangedSimulationDefinition : EnemySimulationDefinition
{
    /// <summary>
    /// Создаёт параметры ranged-симуляции.
    /// </summary>
    public EnemyRangedSimulationDefinition(EnemyRangedAiDefinition ai, EnemyRangedWeaponDefinition weapon)
        : base(EnemySimulationKind.Ranged)
    {
        // Both parts are checked before either is stored, so a constructed definition never holds
        // an uninitialized AI or weapon baseline.
        if (!ai.IsInitialized)
        {
            throw new ArgumentException("Ranged AI definition должен быть инициализирован.", nameof(ai));
        }

        // Weapon is checked after AI; when both are invalid, the exception names the ai parameter.
        if (!weapon.IsInitialized)
        {
            throw new ArgumentException("Ranged weapon definition должен быть инициализирован.", nameof(weapon));
        }

        Ai = ai;
        Weapon = weapon;
    }

    /// <summary>Ranged AI baseline.</summary>
    public EnemyRangedAiDefinition Ai { get; }

    /// <summary>Ranged firing baseline.</summary>
    public EnemyRangedWeaponDefinition Weapon { get; }
}
