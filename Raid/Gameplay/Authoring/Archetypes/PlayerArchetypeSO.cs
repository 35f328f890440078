/*
 * Checks a player archetype asset that pairs a runtime prefab with a player definition;
 * ValidateConfiguration throws InvalidOperationException if the prefab is missing, if it is an
 * object in a scene rather than a prefab asset, or if the definition is missing.
 */
using Raid.Content.Gameplay.Definitions;
using Raid.Gameplay.Unity.Runtime;
using System;
using UnityEngine;

namespace Raid.Gameplay.Authoring.Archetypes
{
    [CreateAssetMenu(
        fileName = "PlayerArchetype",
        menuName = "Raid/Gameplay/Player Archetype"
    )]
    public sealed class PlayerArchetypeSO : ScriptableObject
    {
        [SerializeField]
        PlayerRuntime _prefab;

        [SerializeField]
        PlayerDefinitionSO _definition;

        public PlayerRuntime Prefab => _prefab;

        public PlayerDefinitionSO Definition => _definition;

        public void ValidateConfiguration()
        {
            if (_prefab == null)
            {
                throw new InvalidOperationException(
                    $"Player archetype '{name}' не содержит runtime-prefab."
                );
            }

            // A GameObject inside a prefab asset has no valid scene, so a valid scene means a
            // scene instance was assigned.
            if (_prefab.gameObject.scene.IsValid())
            {
                throw new InvalidOperationException(
                    $"Player archetype '{name}' должен ссылаться на prefab asset, " +
                    $"а не на объект сцены."
                );
            }

            if (_definition == null)
            {
                throw new InvalidOperationException(
                    $"Player archetype '{name}' не содержит definition."
                );
            }
        }
    }
}
