/*
 * Bundles a loaded run save document with where it was loaded from, the scene to enter and how the
 * scene transition completed. Construction rejects a null document, an uninitialized entry scene
 * or a None completion.
 */
namespace Raid.Application.Save
{
    using System;
    using Raid.Application.SceneFlow;

    /// <summary>
    /// Документ и источник последнего checkpoint для загружаемой сцены.
    /// </summary>
    public sealed class RunSessionLoadResult
    {
        public RunSessionLoadResult(
            RunSaveDocument document,
            RunSaveLoadSource source,
            SceneTransitionCompletion completion)
            : this(document, source, document?.SceneId ?? default, completion)
        {
        }

        public RunSessionLoadResult(
            RunSaveDocument document,
            RunSaveLoadSource source,
            SceneId entrySceneId,
            SceneTransitionCompletion completion)
        {
            Document = document ?? throw new ArgumentNullException(nameof(document));

            // An entry scene that differs from document.SceneId is accepted; only an uninitialized
            // one is rejected.
            if (!entrySceneId.IsInitialized)
            {
                throw new ArgumentException(
                    "Фактическая сцена входа должна быть инициализирована.",
                    nameof(entrySceneId));
            }

            if (completion == SceneTransitionCompletion.None)
            {
                throw new ArgumentException(
                    "Состояние завершения перехода не определено.",
                    nameof(completion));
            }

            Source = source;
            EntrySceneId = entrySceneId;
            Completion = completion;
        }

        public RunSaveDocument Document { get; }

        public RunSaveLoadSource Source { get; }

        /// <summary>
        /// Фактическая сцена, которую должен загрузить SceneFlow.
        /// </summary>
        public SceneId EntrySceneId { get; }

        public SceneTransitionCompletion Completion { get; }
    }
}
