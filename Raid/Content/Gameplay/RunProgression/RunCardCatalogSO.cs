using System;
using System.Collections.Generic;
using UnityEngine;

namespace Raid.Content.Gameplay.RunProgression
{
    /// <summary>
    /// Authoring list of run cards with the offer settings: how many cards an offer shows, whether
    /// an offer must hold a laser and a ranged card while those slots are empty, and which rooms
    /// (by ordinal, from 1) give a reward.
    /// </summary>
    [CreateAssetMenu(
        fileName = "RunCardCatalog",
        menuName = "Raid/Gameplay/Run Card Catalog")]
    public sealed class RunCardCatalogSO : ScriptableObject
    {
        [SerializeField]
        private RunCardDefinitionSO[] _cards = Array.Empty<RunCardDefinitionSO>();

        [Header("Offer")]
        [SerializeField]
        [Range(3, 4)]
        private int _offerCardCount = 3;

        [SerializeField] private bool _ensureLaserAndRangedWhileEmpty = true;

        [SerializeField] private int[] _rewardRoomOrdinals = Array.Empty<int>();

        public IReadOnlyList<RunCardDefinitionSO> Cards => _cards;

        public int OfferCardCount => _offerCardCount;

        public bool EnsureLaserAndRangedWhileEmpty => _ensureLaserAndRangedWhileEmpty;

        public IReadOnlyList<int> RewardRoomOrdinals => _rewardRoomOrdinals;
    }
}
