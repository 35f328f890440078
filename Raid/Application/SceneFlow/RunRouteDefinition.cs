/*
 * Checks and holds the authored route configuration: the start scene, an optional tutorial scene
 * paired with the narrative interaction that completes it, the ordered gameplay locations, and the
 * minimum number of distinct routes RunRouteAnalyzer should confirm. Every check runs in the
 * constructor, and the locations are copied into a read-only array whose order the builder
 * follows.
 */
using System.Collections.Generic;
using Raid.Core.Narrative;

namespace Raid.Application.SceneFlow
{
    /// <summary>Authored-конфигурация маршрута и целевого объёма уникальных маршрутов.</summary>
    public sealed class RunRouteDefinition
    {
        private readonly IReadOnlyList<RunRouteLocationDefinition> _locations;

        public RunRouteDefinition(
            SceneId startSceneId,
            IReadOnlyList<RunRouteLocationDefinition> locations,
            int validationTargetRouteCount = 2,
            SceneId? tutorialSceneId = null,
            NarrativeInteractionId? tutorialCompletionInteractionId = null)
        {
            if (!startSceneId.IsInitialized)
                throw new System.ArgumentException("Стартовый SceneId маршрута не был инициализирован.", nameof(startSceneId));

            // The tutorial scene and its completion interaction come together or not at all;
            // giving just one of them throws.
            bool hasTutorialScene = tutorialSceneId.HasValue;
            bool hasTutorialCompletion = tutorialCompletionInteractionId.HasValue;
            if (hasTutorialScene != hasTutorialCompletion)
            {
                throw new System.ArgumentException(
                    "Tutorial SceneId и completion InteractionId должны быть указаны одновременно.");
            }
            if (hasTutorialScene)
            {
                if (!tutorialSceneId.Value.IsInitialized)
                {
                    throw new System.ArgumentException(
                        "Tutorial SceneId не был инициализирован.",
                        nameof(tutorialSceneId));
                }
                if (!tutorialCompletionInteractionId.Value.IsInitialized)
                {
                    throw new System.ArgumentException(
                        "Tutorial completion InteractionId не был инициализирован.",
                        nameof(tutorialCompletionInteractionId));
                }
                if (tutorialSceneId.Value == startSceneId)
                    throw new System.ArgumentException("Tutorial и Start не могут использовать одну сцену.");
            }
            if (locations == null)
                throw new System.ArgumentNullException(nameof(locations));
            if (locations.Count == 0)
                throw new System.ArgumentException("Маршрут должен содержать хотя бы одну локацию.", nameof(locations));
            // RunRouteAnalysis also rejects a target below 2, so this value can go to the analyzer
            // unchanged.
            if (validationTargetRouteCount < 2)
            {
                throw new System.ArgumentOutOfRangeException(
                    nameof(validationTargetRouteCount),
                    validationTargetRouteCount,
                    "Целевое количество маршрутов должно быть не меньше 2.");
            }

            var copy = new RunRouteLocationDefinition[locations.Count];
            // Each location id may appear only once; HashSet.Add returns false on a repeat, and
            // that throws.
            var locationIds = new HashSet<SceneLocationId>();

            for (var index = 0; index < locations.Count; index++)
            {
                RunRouteLocationDefinition location = locations[index];
                if (location == null)
                {
                    throw new System.ArgumentException(
                        $"Маршрут содержит пустую локацию с индексом {index}.",
                        nameof(locations));
                }
                if (!locationIds.Add(location.Location))
                {
                    throw new System.ArgumentException(
                        $"Маршрут содержит повторную локацию '{location.Location}'.",
                        nameof(locations));
                }

                copy[index] = location;
            }

            _locations = System.Array.AsReadOnly(copy);
            StartSceneId = startSceneId;
            TutorialSceneId = tutorialSceneId;
            TutorialCompletionInteractionId = tutorialCompletionInteractionId;
            ValidationTargetRouteCount = validationTargetRouteCount;
        }

        public SceneId StartSceneId { get; }
        public SceneId? TutorialSceneId { get; }
        public NarrativeInteractionId? TutorialCompletionInteractionId { get; }
        /// <summary>
        /// The constructor's pairing rule sets both values or neither, so this is true exactly when
        /// a tutorial was configured.
        /// </summary>
        public bool HasTutorial => TutorialSceneId.HasValue && TutorialCompletionInteractionId.HasValue;
        public IReadOnlyList<RunRouteLocationDefinition> Locations => _locations;
        public int ValidationTargetRouteCount { get; }
    }
}
