/*
 * Asset that gathers a player's movement, stats, ranged weapon and laser weapon settings, together
 * with the number of extra jumps allowed in the air. Unity calls OnValidate in the editor when the
 * asset is loaded or changed in the inspector. There, each section that came back null is replaced
 * by its default factory before it is normalized, so no normalize call runs on null.
 */
using System;
using UnityEngine;

namespace Raid.Content.Gameplay.Definitions
{
    [CreateAssetMenu(fileName = "PlayerDefinition", menuName = "Raid/Gameplay/Player Definition")]
    public sealed class PlayerDefinitionSO : ScriptableObject
    {
        [SerializeField]
        private CreatureMovementSettings _movement = CreatureMovementSettings.CreatePlayerDefault();

        [Header("Movement Abilities")]
        [SerializeField]
        [Min(0)]
        private int _airJumpCount = 1;

        [SerializeField]
        private CreatureStatsSettings _stats = CreatureStatsSettings.CreatePlayerDefault();

        [SerializeField]
        private PlayerRangedWeaponSettings _rangedWeapon = PlayerRangedWeaponSettings.CreateDefault();

        [SerializeField]
        private PlayerLaserWeaponSettings _laserWeapon = PlayerLaserWeaponSettings.CreateDefault();

        public CreatureMovementSettings Movement => _movement;

        public CreatureStatsSettings Stats => _stats;

        public PlayerRangedWeaponSettings RangedWeapon => _rangedWeapon;

        public PlayerLaserWeaponSettings LaserWeapon => _laserWeapon;

        public int AirJumpCount => _airJumpCount;

        private void OnValidate()
        {
            if (_movement == null)
            {
                _movement = CreatureMovementSettings.CreatePlayerDefault();
            }
            _movement.NormalizePlayerDefaults();

            if (_stats == null)
            {
                _stats = CreatureStatsSettings.CreatePlayerDefault();
            }
            _stats.NormalizePlayerDefaults();

            if (_rangedWeapon == null)
            {
                _rangedWeapon = PlayerRangedWeaponSettings.CreateDefault();
            }
            _rangedWeapon.Normalize();

            if (_laserWeapon == null)
            {
                _laserWeapon = PlayerLaserWeaponSettings.CreateDefault();
            }
            _laserWeapon.Normalize();

            // Air jumps are floored at zero with no upper bound, so a value of -2 becomes 0.
            _airJumpCount = Math.Max(0, _airJumpCount);
        }
    }
}
