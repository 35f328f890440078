using System;
using System.Collections.Generic;
using UnityEngine;

namespace Raid.Content.Gameplay.MetaProgression
{
    /// <summary>
    /// Authoring list of every meta card, compiled once at startup into the runtime catalog.
    /// </summary>
    [CreateAssetMenu(
        fileName = "MetaCardCatalog",
        menuName = "Raid/Gameplay/Meta Card Catalog")]
    public sealed class MetaCardCatalogSO : ScriptableObject
    {
        [SerializeField]
        private MetaCardDefinitionSO[] _cards = Array.Empty<MetaCardDefinitionSO>();

        public IReadOnlyList<MetaCardDefinitionSO> Cards => _cards;
    }
}
