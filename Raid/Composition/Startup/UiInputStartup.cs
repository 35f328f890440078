/*
 * Initializes the Unity UI input source when the container starts. The class holds no state and
 * has no teardown.
 */
using System;
using Raid.Unity.Input;
using VContainer.Unity;

namespace Raid.Composition.Startup
{
    /// <summary>
    /// Инициализирует Input System source при старте контейнера.
    /// </summary>
    public sealed class UiInputStartup : IStartable
    {
        private readonly UnityUiInputSource _inputSource;

        public UiInputStartup(UnityUiInputSource inputSource)
        {
            _inputSource = inputSource ?? throw new ArgumentNullException(nameof(inputSource));
        }

        public void Start()
        {
            _inputSource.Initialize();
        }
    }
}
