using System;
using System.Collections.Generic;
using UnityEngine;

namespace Raid.Content.Gameplay.Effects
{
    /// <summary>
    /// Authoring list of every creature effect the game knows, compiled once at startup into the
    /// runtime effect catalog.
    /// </summary>
    [CreateAssetMenu(
        fileName = "CreatureEffectCatalog",
        menuName = "Raid/Gameplay/Creature Effect Catalog")]
    public sealed class CreatureEffectCatalogSO : ScriptableObject
    {
        [SerializeField]
        private CreatureEffectDefinitionSO[] _effects = Array.Empty<CreatureEffectDefinitionSO>();

        public IReadOnlyList<CreatureEffectDefinitionSO> Effects => _effects;
    }
}
