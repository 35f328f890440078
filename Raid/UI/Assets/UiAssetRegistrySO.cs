/*
 * Serves UI layouts with their style sheets, sprites and materials by enum id, from three arrays
 * edited in the inspector. Each array is indexed into a dictionary on the first lookup through the
 * matching Ensure method, and OnEnable drops all three dictionaries so they are rebuilt from
 * current data. Every rebuild validates each entry and throws InvalidOperationException on a null
 * entry, a None id, a missing object or a repeated id. For layouts it also throws on a null or
 * repeated style sheet. ValidateConfiguration forces all three rebuilds at once, so configuration
 * errors show up before the first lookup.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Raid.UI.Assets
{
    /// <summary>
    /// The arrays are read only by the Rebuild methods. Every lookup goes through a dictionary
    /// cache.
    /// </summary>
    [CreateAssetMenu(
        fileName = "UiAssetRegistry",
        menuName = "Raid/UI/UI Asset Registry")]
    public sealed class UiAssetRegistrySO : ScriptableObject, IUiSpriteProvider, IUiMaterialProvider
    {
        /// <summary>
        /// Serialized source data. Edits made after a cache is built are not seen until OnEnable or
        /// ValidateConfiguration rebuilds that cache.
        /// </summary>
        [SerializeField]
        private UiAssetEntry[] _assets = Array.Empty<UiAssetEntry>();

        [SerializeField]
        private UiSpriteEntry[] _sprites = Array.Empty<UiSpriteEntry>();

        [SerializeField]
        private UiMaterialEntry[] _materials = Array.Empty<UiMaterialEntry>();

        /// <summary>
        /// Lazily built caches, where null means not built yet. Each cache is assigned only after
        /// its whole array has passed validation.
        /// </summary>
        private Dictionary<UiMaterialId, Material> _materialMap;

        private Dictionary<UiAssetId, UiAssetEntry> _assetMap;

        private Dictionary<UiSpriteId, Sprite> _spriteMap;

        /// <summary>
        /// Rebuilds all three caches every time, replacing any existing ones. The first invalid
        /// entry throws, and the caches later in this order keep their previous state.
        /// </summary>
        public void ValidateConfiguration()
        {
            RebuildAssetCache();
            RebuildSpriteCache();
            RebuildMaterialCache();
        }

        /// <summary>
        /// On a miss the tree is null and the list is empty rather than null.
        /// </summary>
        public bool TryGet(
            UiAssetId assetId,
            out VisualTreeAsset visualTreeAsset,
            out IReadOnlyList<StyleSheet> styleSheets)
        {
            // The cache is built before the None check, so even a None lookup throws if the asset
            // array is invalid.
            EnsureAssetCache();

            if (assetId == UiAssetId.None ||
                !_assetMap.TryGetValue(
                    assetId,
                    out UiAssetEntry entry))
            {
                visualTreeAsset = null;
                styleSheets = Array.Empty<StyleSheet>();
                return false;
            }

            visualTreeAsset = entry.VisualTreeAsset;
            // A null style sheet array is returned as an empty list. ValidateStyleSheets also
            // accepted it as empty.
            styleSheets = entry.StyleSheets ?? Array.Empty<StyleSheet>();
            return true;
        }

        public bool TryGet(
            UiSpriteId spriteId,
            out Sprite sprite)
        {
            // As in the layout lookup, all sprites are validated before the None check.
            EnsureSpriteCache();

            if (spriteId == UiSpriteId.None)
            {
                sprite = null;
                return false;
            }

            // On a missing id, sprite is left at null and the method returns false.
            return _spriteMap.TryGetValue(
                spriteId,
                out sprite);
        }

        /// <summary>
        /// Strict variant: any TryGet failure, including None, becomes an InvalidOperationException
        /// that names the id.
        /// </summary>
        public Sprite GetRequired(UiSpriteId spriteId)
        {
            if (TryGet(
                    spriteId,
                    out Sprite sprite))
            {
                return sprite;
            }

            throw new InvalidOperationException(
                $"UI-спрайт '{spriteId}' " +
                "не зарегистрирован.");
        }

        public bool TryGet(
            UiMaterialId materialId,
            out Material material)
        {
            EnsureMaterialCache();

            if (materialId == UiMaterialId.None)
            {
                material = null;
                return false;
            }

            return _materialMap.TryGetValue(materialId, out material);
        }

        /// <summary>
        /// Same contract as the sprite GetRequired, but for materials.
        /// </summary>
        public Material GetRequired(UiMaterialId materialId)
        {
            if (TryGet(materialId, out Material material))
            {
                return material;
            }

            throw new InvalidOperationException(
                $"UI-материал '{materialId}' " +
                "не зарегистрирован.");
        }

        /// <summary>
        /// Unity calls this when the asset is loaded or enabled again. Dropping the caches makes
        /// the next lookup rebuild from the serialized arrays as they are now.
        /// </summary>
        private void OnEnable()
        {
            ClearCaches();
        }

        private void ClearCaches()
        {
            _assetMap = null;
            _spriteMap = null;
            _materialMap = null;
        }

        /// <summary>
        /// Builds the material cache only on first use or after ClearCaches. Later calls reuse it.
        /// </summary>
        private void EnsureMaterialCache()
        {
            if (_materialMap is null)
            {
                RebuildMaterialCache();
            }
        }

        /// <summary>
        /// Checks material entries in array order and throws on the first problem. The map is
        /// stored only at the end, so a throw leaves _materialMap as it was, and a null cache makes
        /// the next lookup try again.
        /// </summary>
        private void RebuildMaterialCache()
        {
            var map =
                new Dictionary<UiMaterialId, Material>();

            // A null array counts as empty: the cache is built, but every lookup misses.
            UiMaterialEntry[] entries =
                _materials
                ?? Array.Empty<UiMaterialEntry>();

            for (
                int entryIndex = 0;
                entryIndex < entries.Length;
                entryIndex++
            )
            {
                UiMaterialEntry entry =
                    entries[entryIndex];

                if (entry == null)
                {
                    throw new InvalidOperationException(
                        "UiAssetRegistrySO содержит пустую material запись " +
                        $"с индексом {entryIndex}.");
                }

                if (entry.MaterialId ==
                    UiMaterialId.None)
                {
                    throw new InvalidOperationException(
                        "UiAssetRegistrySO содержит " +
                        "материал без идентификатора.");
                }

                // Unity's overloaded == also treats a destroyed or missing Material reference as
                // null.
                if (entry.Material == null)
                {
                    throw new InvalidOperationException(
                        "UI-материал " +
                        $"'{entry.MaterialId}' пуст.");
                }

                // TryAdd fails on a repeated id. For example, two entries both set to HealthBlood
                // throw on the second one.
                if (!map.TryAdd(
                        entry.MaterialId,
                        entry.Material))
                {
                    throw new InvalidOperationException(
                        "UI-материал " +
                        $"'{entry.MaterialId}' " +
                        "зарегистрирован повторно.");
                }
            }

            _materialMap = map;
        }

        private void EnsureAssetCache()
        {
            if (_assetMap is null)
            {
                RebuildAssetCache();
            }
        }

        private void EnsureSpriteCache()
        {
            if (_spriteMap is null)
            {
                RebuildSpriteCache();
            }
        }

        /// <summary>
        /// Same validate-then-store pattern as the material cache. Checks run in this order: null
        /// entry, None id, missing VisualTreeAsset, repeated id, then style sheets.
        /// </summary>
        private void RebuildAssetCache()
        {
            var map =
                new Dictionary<UiAssetId, UiAssetEntry>();

            UiAssetEntry[] entries =
                _assets
                ?? Array.Empty<UiAssetEntry>();

            for (int entryIndex = 0; entryIndex < entries.Length; entryIndex++)
            {
                UiAssetEntry entry = entries[entryIndex];

                if (entry == null)
                {
                    throw new InvalidOperationException(
                        "UiAssetRegistrySO содержит пустую UI asset запись " +
                        $"с индексом {entryIndex}.");
                }

                if (entry.AssetId == UiAssetId.None)
                {
                    throw new InvalidOperationException(
                        "UiAssetRegistrySO содержит UI asset без идентификатора " +
                        $"с индексом {entryIndex}.");
                }

                if (entry.VisualTreeAsset == null)
                {
                    throw new InvalidOperationException(
                        $"UI-asset '{entry.AssetId}' " +
                        "не содержит VisualTreeAsset.");
                }

                if (map.ContainsKey(entry.AssetId))
                {
                    throw new InvalidOperationException(
                        $"UI-asset '{entry.AssetId}' " +
                        "зарегистрирован повторно.");
                }

                // A bad style sheet list stops the whole rebuild, not only this entry.
                ValidateStyleSheets(entry);
                map.Add(entry.AssetId, entry);
            }

            _assetMap = map;
        }

        /// <summary>
        /// Same pattern for sprites, but the map stores the Sprite itself rather than the entry.
        /// </summary>
        private void RebuildSpriteCache()
        {
            var map =
                new Dictionary<UiSpriteId, Sprite>();

            UiSpriteEntry[] entries =
                _sprites
                ?? Array.Empty<UiSpriteEntry>();

            for (
                int entryIndex = 0;
                entryIndex < entries.Length;
                entryIndex++
            )
            {
                UiSpriteEntry entry =
                    entries[entryIndex];

                if (entry == null)
                {
                    throw new InvalidOperationException(
                        "UiAssetRegistrySO содержит пустую sprite запись " +
                        $"с индексом {entryIndex}.");
                }

                if (entry.SpriteId == UiSpriteId.None)
                {
                    throw new InvalidOperationException(
                        "UiAssetRegistrySO содержит sprite без идентификатора " +
                        $"с индексом {entryIndex}.");
                }

                if (entry.Sprite == null)
                {
                    throw new InvalidOperationException(
                        $"UI-спрайт '{entry.SpriteId}' " +
                        "не содержит Sprite.");
                }

                if (map.ContainsKey(entry.SpriteId))
                {
                    throw new InvalidOperationException(
                        $"UI-спрайт '{entry.SpriteId}' " +
                        "зарегистрирован повторно.");
                }

                map.Add(
                    entry.SpriteId,
                    entry.Sprite);
            }

            _spriteMap = map;
        }

        /// <summary>
        /// Rejects null or repeated sheets within one entry; a null array passes as empty. Example:
        /// sheets [A, B, A] throw at index 2 as a repeat, and [A, null] throws at index 1 as empty.
        /// </summary>
        private static void ValidateStyleSheets(UiAssetEntry entry)
        {
            StyleSheet[] styleSheets =
                entry.StyleSheets
                ?? Array.Empty<StyleSheet>();

            var set = new HashSet<StyleSheet>();

            for (int index = 0; index < styleSheets.Length; index++)
            {
                StyleSheet styleSheet = styleSheets[index];

                if (styleSheet == null)
                {
                    throw new InvalidOperationException(
                        $"UI-asset '{entry.AssetId}' содержит " +
                        $"пустой StyleSheet с индексом {index}.");
                }

                // HashSet.Add returns false for a sheet already seen, which finds a repeat in one
                // pass.
                if (!set.Add(styleSheet))
                {
                    throw new InvalidOperationException(
                        $"UI-asset '{entry.AssetId}' содержит " +
                        "повторяющийся StyleSheet.");
                }
            }
        }

        /// <summary>
        /// Serialized row that pairs a layout id with its tree and sheets, exposed through
        /// read-only properties.
        /// </summary>
        [Serializable]
        private sealed class UiAssetEntry
        {
            [SerializeField]
            private UiAssetId _assetId;

            [SerializeField]
            private VisualTreeAsset _visualTreeAsset;

            [SerializeField]
            private StyleSheet[] _styleSheets =
                Array.Empty<StyleSheet>();

            public UiAssetId AssetId =>
                _assetId;

            public VisualTreeAsset VisualTreeAsset =>
                _visualTreeAsset;

            public StyleSheet[] StyleSheets =>
                _styleSheets;
        }

        /// <summary>
        /// Serialized row that pairs a sprite id with its Sprite.
        /// </summary>
        [Serializable]
        private sealed class UiSpriteEntry
        {
            [SerializeField]
            private UiSpriteId _spriteId;

            [SerializeField]
            private Sprite _sprite;

            public UiSpriteId SpriteId =>
                _spriteId;

            public Sprite Sprite =>
                _sprite;
        }

        /// <summary>
        /// Serialized row that pairs a material id with its Material.
        /// </summary>
        [Serializable]
        private sealed class UiMaterialEntry
        {
            [SerializeField]
            private UiMaterialId _materialId;

            [SerializeField]
            private Material _material;

            public UiMaterialId MaterialId =>
                _materialId;

            public Material Material =>
                _material;
        }
    }
}
