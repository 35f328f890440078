/*
 * Tracks progress along an already built route. It is initialized once with a route and a starting
 * position, lets callers peek at the next entry, and moves forward only when the scene actually
 * reached matches that entry. Every public member except IsInitialized throws until Initialize has
 * run.
 */
using System;

namespace Raid.Application.SceneFlow
{
    /// <summary>
    /// Состояние уже построенного маршрута и позиции текущей игровой комнаты.
    /// </summary>
    public sealed class RunRouteState
    {
        private RunRoute _route;
        /// <summary>
        /// -1 marks the uninitialized state. After Initialize the value always stays within
        /// 0..Entries.Count-1, which is why Current can index without a bounds check.
        /// </summary>
        private int _currentIndex = -1;

        public bool IsInitialized => _route != null;

        public RunRoute Route
        {
            get
            {
                EnsureInitialized();
                return _route;
            }
        }

        public int CurrentIndex
        {
            get
            {
                EnsureInitialized();
                return _currentIndex;
            }
        }

        public RunRouteEntry Current
        {
            get
            {
                EnsureInitialized();
                return _route.Entries[_currentIndex];
            }
        }

        public bool HasNext
        {
            get
            {
                EnsureInitialized();
                // On a one-entry route this is false right after Initialize.
                return _currentIndex < _route.Entries.Count - 1;
            }
        }

        public void Initialize(RunRoute route, int currentIndex = 0)
        {
            if (route == null)
            {
                throw new ArgumentNullException(nameof(route));
            }

            if (IsInitialized)
            {
                throw new InvalidOperationException(
                    "Состояние маршрута уже было инициализировано."
                );
            }

            // An empty route fails here, because even the default index 0 is then out of range.
            if (currentIndex < 0 || currentIndex >= route.Entries.Count)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(currentIndex),
                    currentIndex,
                    "Текущий индекс находится за границами маршрута."
                );
            }

            _route = route;
            _currentIndex = currentIndex;
        }

        /// <summary>
        /// Only reads the next entry; the position changes solely through CommitAdvance.
        /// </summary>
        public bool TryGetNext(out RunRouteEntry entry)
        {
            EnsureInitialized();

            var nextIndex = _currentIndex + 1;
            if (nextIndex >= _route.Entries.Count)
            {
                entry = default;
                return false;
            }

            entry = _route.Entries[nextIndex];
            return true;
        }

        public void CommitAdvance(SceneId reachedSceneId)
        {
            EnsureInitialized();

            if (!reachedSceneId.IsInitialized)
            {
                throw new ArgumentException(
                    "SceneId достигнутой сцены не был инициализирован.",
                    nameof(reachedSceneId)
                );
            }

            var nextIndex = _currentIndex + 1;
            if (nextIndex >= _route.Entries.Count)
            {
                throw new InvalidOperationException(
                    "Маршрут уже находится на последнем элементе."
                );
            }

            // Example: with entries [A, B, C] and current index 0, only B is accepted; passing C
            // throws and the index stays 0.
            var expectedScene = _route.Entries[nextIndex];
            if (expectedScene.SceneId != reachedSceneId)
            {
                throw new InvalidOperationException(
                    $"Нельзя зафиксировать переход в сцену '{reachedSceneId}'. " +
                    $"Следующей ожидается сцена '{expectedScene.SceneId}'."
                );
            }

            // Advancing by exactly one step keeps the position in range, because the last-entry
            // case already threw above.
            _currentIndex = nextIndex;
        }

        private void EnsureInitialized()
        {
            if (!IsInitialized)
            {
                throw new InvalidOperationException(
                    "Состояние маршрута не было инициализировано."
                );
            }
        }
    }
}
