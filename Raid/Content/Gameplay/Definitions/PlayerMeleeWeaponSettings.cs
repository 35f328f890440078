/*
 * Holds one weapon's blood crystal profile reference and its ordered list of melee attacks,
 * exposed by index. The array starts with the horizontal and ground-blades defaults. Normalize
 * refills a null or empty array and replaces null entries before normalizing each attack.
 */
using System;
using Raid.Content.Gameplay.BloodCrystals;
using UnityEngine;

namespace Raid.Content.Gameplay.Definitions
{
    /// <summary>
    /// Расчетные настройки оружия и его атак ближнего боя.
    /// </summary>
    [Serializable]
    public sealed class PlayerMeleeWeaponSettings
    {
        [Header("Blood Crystal")]
        [SerializeField]
        private BloodCrystalSettingsSO _bloodCrystalProfile;

        /// <summary>
        /// Order matters: index 0 defaults to the horizontal attack and every later index to ground
        /// blades, both here and when Normalize fills null entries.
        /// </summary>
        [SerializeField]
        private PlayerMeleeAttackSettings[] _attacks =
        {
            PlayerMeleeAttackSettings.CreateHorizontalDefault(),
            PlayerMeleeAttackSettings.CreateGroundBladesDefault()
        };

        /// <summary>
        /// Reports 0 for a null array instead of throwing.
        /// </summary>
        public int AttackCount => _attacks != null ? _attacks.Length : 0;

        public BloodCrystalSettingsSO BloodCrystalProfile => _bloodCrystalProfile;

        /// <summary>
        /// Throws InvalidOperationException for a null array and ArgumentOutOfRangeException for an
        /// index outside 0 through Length-1. Before Normalize runs, the returned element may still
        /// be null.
        /// </summary>
        public PlayerMeleeAttackSettings GetAttackAt(int index)
        {
            if (_attacks == null)
            {
                throw new InvalidOperationException("Melee attacks не инициализированы.");
            }

            if (index < 0 || index >= _attacks.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            return _attacks[index];
        }

        public static PlayerMeleeWeaponSettings CreateDefault()
        {
            PlayerMeleeWeaponSettings settings = new PlayerMeleeWeaponSettings();
            settings._bloodCrystalProfile = null;
            return settings;
        }

        internal void Normalize()
        {
            if (_attacks == null || _attacks.Length == 0)
            {
                _attacks = new[]
                {
                    PlayerMeleeAttackSettings.CreateHorizontalDefault(),
                    PlayerMeleeAttackSettings.CreateGroundBladesDefault()
                };
            }

            for (int index = 0; index < _attacks.Length; index++)
            {
                PlayerMeleeAttackSettings attack = _attacks[index];

                if (attack == null)
                {
                    // A null entry at index 0 becomes the horizontal default and any other becomes
                    // ground blades, so [null, null, null] turns into horizontal, blades, blades.
                    attack = index == 0
                        ? PlayerMeleeAttackSettings.CreateHorizontalDefault()
                        : PlayerMeleeAttackSettings.CreateGroundBladesDefault();

                    _attacks[index] = attack;
                }

                // Runs on existing and replacement entries alike, so every element is in range
                // once the loop ends.
                attack.Normalize();
            }
        }
    }
}
