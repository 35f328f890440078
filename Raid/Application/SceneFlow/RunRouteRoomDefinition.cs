/*
 * Describes one candidate room and the rules the selector applies to it: a non-negative pick
 * weight, whether it is always included, an optional room it pulls in, and the rooms it cannot
 * coexist with. The constructor rejects uninitialized SceneIds and negative weights, and stores
 * its own copy of the exclusion list.
 */
using System;
using System.Collections.Generic;

namespace Raid.Application.SceneFlow
{
    /// <summary>
    /// Авторское правило выбора одной обычной комнаты Run-а.
    /// </summary>
    public sealed class RunRouteRoomDefinition
    {
        private readonly IReadOnlyList<SceneId> _excludedSceneIds;

        public RunRouteRoomDefinition(
            SceneId sceneId,
            int weight,
            bool guaranteed,
            SceneId? requiredSceneId = null,
            IReadOnlyList<SceneId> excludedSceneIds = null
        )
        {
            if (!sceneId.IsInitialized)
            {
                throw new ArgumentException(
                    "SceneId комнаты не был инициализирован.",
                    nameof(sceneId)
                );
            }

            // Zero is accepted. The selector never picks a zero-weight room on its own, so such a
            // room enters a selection only as guaranteed or through another room's Required chain.
            if (weight < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(weight),
                    weight,
                    "Вес комнаты не может быть отрицательным."
                );
            }

            if (requiredSceneId.HasValue && !requiredSceneId.Value.IsInitialized)
            {
                throw new ArgumentException(
                    "Обязательный SceneId комнаты не был инициализирован.",
                    nameof(requiredSceneId)
                );
            }

            SceneId = sceneId;
            Weight = weight;
            Guaranteed = guaranteed;
            RequiredSceneId = requiredSceneId;
            _excludedSceneIds = CopyExcludedSceneIds(excludedSceneIds);
        }

        public SceneId SceneId { get; }
        public int Weight { get; }
        public bool Guaranteed { get; }
        public SceneId? RequiredSceneId { get; }
        public IReadOnlyList<SceneId> ExcludedSceneIds => _excludedSceneIds;

        /// <summary>
        /// Null and empty both become the shared empty array, so ExcludedSceneIds is never null.
        /// Other lists are copied element by element after each id is checked.
        /// </summary>
        private static IReadOnlyList<SceneId> CopyExcludedSceneIds(
            IReadOnlyList<SceneId> source
        )
        {
            if (source == null || source.Count == 0)
            {
                return Array.Empty<SceneId>();
            }

            var copy = new SceneId[source.Count];
            for (var index = 0; index < source.Count; index++)
            {
                var excludedSceneId = source[index];
                if (!excludedSceneId.IsInitialized)
                {
                    throw new ArgumentException(
                        "Исключающий SceneId комнаты не был инициализирован.",
                        nameof(source)
                    );
                }

                copy[index] = excludedSceneId;
            }

            return Array.AsReadOnly(copy);
        }
    }
}
