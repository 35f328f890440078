// Stand-in for UnityEngine.LayerMask: a bit set of layers. The layer names are the project's: the
// engine's built-in layers, then the gameplay layers the code asks for by name.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct LayerMask
    {
        private static readonly string[] LayerNames =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI",
            "Player", "Enemy", "World", "Hazard", "PlayerDash", "PlayerDamage",
            "EnemyDamage", "OneWayPlatform", "EnemyNoHit", "Explosive", "DamageableObject", "RoomExit"
        };

        public int value { get; private set; }

        public static int NameToLayer(string layerName)
        {
            return string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(LayerNames, layerName);
        }

        public static string LayerToName(int layer)
        {
            return layer >= 0 && layer < LayerNames.Length ? LayerNames[layer] : string.Empty;
        }

        public static implicit operator int(LayerMask mask) => mask.value;

        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }
}
