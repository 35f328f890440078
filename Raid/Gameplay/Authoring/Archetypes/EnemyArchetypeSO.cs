/*
 * Checks an enemy archetype asset, which pairs a simulation kind with a runtime prefab, a common
 * definition and a kind-specific simulation definition, and throws InvalidOperationException on
 * the first broken rule. ValidateConfiguration runs the checks in a fixed order. First, the kind
 * must be one of the five supported values. Then the prefab must be present and be a prefab asset,
 * and both definitions must be present. Next, the simulation definition's concrete type must match
 * the kind. Last, the prefab's runtime controller must report the same kind. The public getters
 * return the serialized fields as they are and check nothing themselves.
 */
using Raid.Content.Gameplay.Definitions;
using Raid.Gameplay.Enemies.Composition;
using Raid.Gameplay.Unity.Runtime;
using System;
using UnityEngine;

namespace Raid.Gameplay.Authoring.Archetypes
{
    [CreateAssetMenu(
        fileName = "EnemyArchetype",
        menuName = "Raid/Gameplay/Enemy Archetype"
    )]
    public sealed class EnemyArchetypeSO : ScriptableObject
    {
        /// <summary>
        /// Must be one of Melee, Ranged, Thrower, Bomber or Summoner, and must equal the
        /// SimulationKind of the prefab's runtime controller; both switch statements below list
        /// these same five values, so a new kind has to be added to both or it is rejected.
        /// </summary>
        [SerializeField]
        EnemySimulationKind _simulationKind;

        /// <summary>
        /// Must reference a prefab asset; a scene object assigned here fails ValidateConfiguration.
        /// </summary>
        [SerializeField]
        EnemyRuntime _prefab;

        [SerializeField]
        EnemyDefinitionSO _definition;

        /// <summary>
        /// Its concrete type is chosen by the kind; for example a Ranged archetype needs
        /// EnemyRangedSimulationDefinitionSO.
        /// </summary>
        [SerializeField]
        EnemySimulationDefinitionSO _simulationDefinition;

        public EnemySimulationKind SimulationKind => _simulationKind;
        public EnemyRuntime Prefab => _prefab;
        public EnemyDefinitionSO Definition => _definition;
        public EnemySimulationDefinitionSO SimulationDefinition =>
            _simulationDefinition;

        public void ValidateConfiguration()
        {
            // Runs first, so an unsupported kind is reported before any missing reference.
            ValidateSimulationKind();

            if (_prefab == null)
            {
                throw new InvalidOperationException(
                    $"Enemy archetype '{name}' не содержит runtime-prefab."
                );
            }

            // A GameObject inside a prefab asset has no valid scene, while an object in a loaded
            // scene does, so a valid scene here means the field points at a scene instance.
            if (_prefab.gameObject.scene.IsValid())
            {
                throw new InvalidOperationException(
                    $"Enemy archetype '{name}' должен ссылаться на prefab asset, " +
                    $"а не на объект сцены."
                );
            }

            if (_definition == null)
            {
                throw new InvalidOperationException(
                    $"Enemy archetype '{name}' не содержит common definition."
                );
            }

            if (_simulationDefinition == null)
            {
                throw new InvalidOperationException(
                    $"Enemy archetype '{name}' не содержит simulation definition."
                );
            }

            // Comes after the null check on purpose: a null definition would fail every type test
            // below and be reported as the wrong type instead of as missing.
            ValidateSimulationDefinition();

            // Read only after the prefab is known to be non-null and an asset.
            EnemyRuntimeController2D runtimeController = _prefab.RuntimeController;

            if (runtimeController == null)
            {
                throw new InvalidOperationException(
                    $"Enemy archetype '{name}' prefab не содержит " +
                    $"runtime controller."
                );
            }

            // Example: an archetype set to Bomber whose prefab controller reports Melee throws
            // here even though every earlier check passed.
            if (runtimeController.SimulationKind != _simulationKind)
            {
                throw new InvalidOperationException(
                    $"Enemy archetype '{name}' использует simulation kind " +
                    $"'{_simulationKind}', но prefab " +
                    $"runtime controller использует " +
                    $"'{runtimeController.SimulationKind}'."
                );
            }
        }

        /// <summary>
        /// Rejects enum values with no matching case, such as an integer stored in the asset that
        /// is none of the five named kinds.
        /// </summary>
        void ValidateSimulationKind()
        {
            switch (_simulationKind)
            {
                case EnemySimulationKind.Melee:
                case EnemySimulationKind.Ranged:
                case EnemySimulationKind.Thrower:
                case EnemySimulationKind.Bomber:
                case EnemySimulationKind.Summoner:
                    return;
                default:
                    throw new InvalidOperationException(
                        $"Enemy archetype '{name}' содержит неподдерживаемый " +
                        $"simulation kind: {_simulationKind}."
                    );
            }
        }

        /// <summary>
        /// Pattern-matches the simulation definition against the subtype the kind requires; a class
        /// derived from the required type also passes, because the is test accepts derived types.
        /// </summary>
        void ValidateSimulationDefinition()
        {
            switch (_simulationKind)
            {
                case EnemySimulationKind.Melee:
                    if (
                        !(
                            _simulationDefinition
                                is EnemyMeleeSimulationDefinitionSO
                        )
                    )
                    {
                        throw new InvalidOperationException(
                            $"Enemy archetype '{name}' с типом Melee требует " +
                            $"EnemyMeleeSimulationDefinitionSO."
                        );
                    }

                    break;

                case EnemySimulationKind.Ranged:
                    if (
                        !(
                            _simulationDefinition
                                is EnemyRangedSimulationDefinitionSO
                        )
                    )
                    {
                        throw new InvalidOperationException(
                            $"Enemy archetype '{name}' с типом Ranged требует " +
                            $"EnemyRangedSimulationDefinitionSO."
                        );
                    }

                    break;

                case EnemySimulationKind.Thrower:
                    if (
                        !(
                            _simulationDefinition
                                is EnemyThrowerSimulationDefinitionSO
                        )
                    )
                    {
                        throw new InvalidOperationException(
                            $"Enemy archetype '{name}' с типом Thrower требует " +
                            $"EnemyThrowerSimulationDefinitionSO."
                        );
                    }

                    break;

                case EnemySimulationKind.Bomber:
                    if (
                        !(
                            _simulationDefinition
                                is EnemyBomberSimulationDefinitionSO
                        )
                    )
                    {
                        throw new InvalidOperationException(
                            $"Enemy archetype '{name}' с типом Bomber требует " +
                            $"EnemyBomberSimulationDefinitionSO."
                        );
                    }

                    break;

                case EnemySimulationKind.Summoner:
                    if (
                        !(
                            _simulationDefinition
                                is EnemySummonerSimulationDefinitionSO
                        )
                    )
                    {
                        throw new InvalidOperationException(
                            $"Enemy archetype '{name}' с типом Summoner требует " +
                            $"EnemySummonerSimulationDefinitionSO."
                        );
                    }

                    break;

                // Reached only if this switch and the one in ValidateSimulationKind list different
                // kinds.
                default:
                    throw new InvalidOperationException(
                        $"Enemy archetype '{name}' содержит неподдерживаемый " +
                        $"simulation kind: {_simulationKind}."
                    );
            }
        }
    }
}
