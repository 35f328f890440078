/*
 * Validated outcome of one scene transition, pairing a transition id with the source and target
 * scene handles and how the transition finished. The constructor requires every part to be
 * initialized, the two handles to differ, and a completion other than None.
 */
using System;

namespace Raid.Application.SceneFlow
{
    public readonly struct SceneTransitionResult
    {
        public SceneTransitionResult(
            SceneTransitionId transitionId,
            SceneHandle sourceScene,
            SceneHandle targetScene,
            SceneTransitionCompletion completion)
        {
            if (!transitionId.IsInitialized)
            {
                throw new ArgumentException(
                    "Идентификатор перехода должен быть инициализирован.",
                    nameof(transitionId));
            }

            if (!sourceScene.IsInitialized)
            {
                throw new ArgumentException(
                    "Исходная сцена должна быть инициализирована.",
                    nameof(sourceScene));
            }

            if (!targetScene.IsInitialized)
            {
                throw new ArgumentException(
                    "Целевая сцена должна быть инициализирована.",
                    nameof(targetScene));
            }

            // Uses the handle type's equality operator; a transition whose target equals its
            // source is refused.
            if (sourceScene == targetScene)
            {
                throw new ArgumentException(
                    "Исходный и целевой экземпляры сцены должны различаться.",
                    nameof(targetScene));
            }

            if (completion == SceneTransitionCompletion.None)
            {
                throw new ArgumentException(
                    "Состояние завершения перехода не определено.",
                    nameof(completion));
            }

            TransitionId = transitionId;
            SourceScene = sourceScene;
            TargetScene = targetScene;
            Completion = completion;
        }

        /// <summary>
        /// Covers the initialization and completion checks only; the rule that source and target
        /// differ is enforced by the constructor alone.
        /// </summary>
        public bool IsInitialized =>
            TransitionId.IsInitialized &&
            SourceScene.IsInitialized &&
            TargetScene.IsInitialized &&
            Completion != SceneTransitionCompletion.None;

        public SceneTransitionId TransitionId { get; }
        public SceneHandle SourceScene { get; }
        public SceneHandle TargetScene { get; }
        public SceneTransitionCompletion Completion { get; }
    }
}
