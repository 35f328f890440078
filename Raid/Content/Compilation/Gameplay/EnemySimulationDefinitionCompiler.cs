/*
 * Dispatches an authored enemy simulation asset to the compiler for its kind. The kind supplied by
 * the caller decides which asset subtype is required. The asset is type-tested against that
 * subtype and, on a match, handed to the kind-specific compiler, whose result is returned as an
 * EnemySimulationDefinition. A mismatch throws InvalidOperationException naming the asset, and an
 * unknown kind throws ArgumentOutOfRangeException. Neither is wrapped here.
 */
using System;
using Raid.Gameplay.Enemies.Composition;
using Raid.Content.Gameplay.Definitions;

namespace Raid.Content.Compilation.Gameplay
{
    public static class EnemySimulationDefinitionCompiler
    {
        public static EnemySimulationDefinition Compile(
            EnemySimulationKind simulationKind,
            EnemySimulationDefinitionSO source)
        {
            // Checked before the switch, so a null asset gives ArgumentNullException even when the
            // kind is unsupported.
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            switch (simulationKind)
            {
                case EnemySimulationKind.Melee:
                {
                    // The pattern test both checks and casts. For example, kind Melee with a
                    // ranged asset fails here and no compiler runs, even though a ranged compiler
                    // exists.
                    if (!(source is EnemyMeleeSimulationDefinitionSO melee))
                    {
                        throw new InvalidOperationException(
                            $"Simulation definition '{source.name}' " +
                            "не является melee definition.");
                    }

                    // Exceptions from the kind-specific compiler, already wrapped there, pass
                    // through unchanged because this method has no catch.
                    return EnemyMeleeSimulationDefinitionCompiler
                        .Compile(melee);
                }

                case EnemySimulationKind.Ranged:
                {
                    if (!(source is EnemyRangedSimulationDefinitionSO ranged))
                    {
                        throw new InvalidOperationException(
                            $"Simulation definition '{source.name}' " +
                            "не является ranged definition.");
                    }

                    return EnemyRangedSimulationDefinitionCompiler
                        .Compile(ranged);
                }

                case EnemySimulationKind.Thrower:
                {
                    if (!(source is EnemyThrowerSimulationDefinitionSO thrower))
                    {
                        throw new InvalidOperationException(
                            $"Simulation definition '{source.name}' " +
                            "не является thrower definition.");
                    }

                    return EnemyThrowerSimulationDefinitionCompiler
                        .Compile(thrower);
                }

                case EnemySimulationKind.Bomber:
                {
                    if (!(source is EnemyBomberSimulationDefinitionSO bomber))
                    {
                        throw new InvalidOperationException(
                            $"Simulation definition '{source.name}' " +
                            "не является bomber definition.");
                    }

                    return EnemyBomberSimulationDefinitionCompiler
                        .Compile(bomber);
                }

                case EnemySimulationKind.Summoner:
                {
                    if (!(source is EnemySummonerSimulationDefinitionSO summoner))
                    {
                        throw new InvalidOperationException(
                            $"Simulation definition '{source.name}' " +
                            "не является Summoner definition.");
                    }

                    return EnemySummonerSimulationDefinitionCompiler
                        .Compile(summoner);
                }

                // Reached by any kind without a case, including integers cast into the enum, so
                // adding a kind needs a new case here.
                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(simulationKind),
                        simulationKind,
                        "Тип enemy simulation не поддерживается.");
            }
        }
    }
}
