/*
 * Serializable inspector entry that ties one blood crystal type id string to a prefab and a number
 * of instances to create in advance. The pool service reads TypeId, Prefab and PrewarmCount and
 * calls ValidateConfiguration before it builds a bucket from the entry.
 */
using System;
using Raid.Gameplay.BloodCrystals;
using UnityEngine;

namespace Raid.Gameplay.Unity.BloodCrystals
{
    [Serializable]
    public sealed class BloodCrystalRuntimeBinding
    {
        [SerializeField]
        private string _typeId = "blood.default";

        [SerializeField]
        private BloodCrystalRuntime2D _prefab;

        [SerializeField, Min(0)]
        private int _prewarmCount = 8;

        /// <summary>
        /// Builds a new BloodCrystalTypeId from the stored string on each read; nothing is cached.
        /// </summary>
        public BloodCrystalTypeId TypeId => new BloodCrystalTypeId(_typeId);

        public BloodCrystalRuntime2D Prefab => _prefab;

        public int PrewarmCount => _prewarmCount;

        internal void ValidateConfiguration()
        {
            if (string.IsNullOrWhiteSpace(_typeId))
            {
                throw new InvalidOperationException(
                    "Blood crystal runtime binding не содержит Type Id.");
            }

            if (_prefab == null)
            {
                throw new InvalidOperationException(
                    $"Blood crystal runtime binding '{_typeId}' не содержит prefab.");
            }

            // A prefab asset has no valid scene, while an object taken from a loaded scene does,
            // so rejecting the latter stops the pool from cloning a live scene object.
            if (_prefab.gameObject.scene.IsValid())
            {
                throw new InvalidOperationException(
                    $"Blood crystal runtime binding '{_typeId}' должен ссылаться на prefab asset, а не на объект сцены.");
            }

            // The Min attribute only clamps in the inspector, so the value is checked again here.
            if (_prewarmCount < 0)
            {
                throw new InvalidOperationException(
                    $"Blood crystal runtime binding '{_typeId}' содержит отрицательный prewarm count.");
            }

            _prefab.ValidateConfiguration();
        }
    }
}
