/*
 * Names the Physics2D layers that gameplay code relies on and resolves them to layer indices and
 * bit masks, throwing instead of returning -1 or a silently short mask when a name is not defined
 * in the project's layer settings.
 */
using System;
using UnityEngine;

namespace Raid.Gameplay.Unity.Physics
{
    public static class GameplayPhysicsLayers
    {
        public const string PlayerLayerName = "Player";
        public const string EnemyLayerName = "Enemy";
        public const string WorldLayerName = "World";
        public const string HazardLayerName = "Hazard";
        public const string PlayerDashLayerName = "PlayerDash";
        public const string PlayerDamageLayerName = "PlayerDamage";
        public const string EnemyDamageLayerName = "EnemyDamage";
        public const string OneWayPlatformLayerName = "OneWayPlatform";
        public const string EnemyNoHitLayerName = "EnemyNoHit";
        public const string ExplosiveLayerName = "Explosive";
        public const string DamageableObjectLayerName = "DamageableObject";
        public const string RoomExitLayerName = "RoomExit";

        /// <summary>
        /// LayerMask.NameToLayer returns -1 for an unknown name, which is turned here into an
        /// exception that names the missing layer.
        /// </summary>
        public static int GetRequiredLayer(string layerName)
        {
            if (string.IsNullOrWhiteSpace(layerName))
                throw new ArgumentException("Имя слоя не должно быть пустым.", nameof(layerName));

            var layer = LayerMask.NameToLayer(layerName);
            if (layer < 0)
                throw new InvalidOperationException($"Не найден обязательный Physics2D layer '{layerName}'.");

            return layer;
        }

        /// <summary>
        /// ORs one bit per named layer; layers 8 and 9 give 0x300. An empty argument list yields
        /// mask 0, and a repeated name sets the same bit again.
        /// </summary>
        public static LayerMask GetRequiredMask(params string[] layerNames)
        {
            if (layerNames == null)
                throw new ArgumentNullException(nameof(layerNames));

            var mask = 0;
            for (var i = 0; i < layerNames.Length; i++)
            {
                var layer = GetRequiredLayer(layerNames[i]);
                mask |= 1 << layer;
            }

            return mask;
        }

        public static bool Contains(LayerMask mask, int layer)
        {
            // Indices outside 0..31 have no bit in a 32-bit mask, and C# would wrap the shift
            // count, so they are rejected.
            if (layer < 0 || layer > 31)
                throw new ArgumentOutOfRangeException(nameof(layer));

            return (mask.value & (1 << layer)) != 0;
        }
    }
}
