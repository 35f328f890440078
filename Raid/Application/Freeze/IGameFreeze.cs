/*
 * Declares the global game pause: each Acquire returns a disposable tied to a GameFreezeReason,
 * and StateChanged carries a bool.
 */
using System;

namespace Raid.Application.Freeze
{
    public enum GameFreezeReason
    {
        None = 0,
        ModalUi = 1,
        SceneTransition = 2,
    }

    /// <summary>
    /// Глобальная пауза игры.
    /// </summary>
    public interface IGameFreeze
    {
        event Action<bool> StateChanged;

        bool IsFrozen
        {
            get;
        }

        IDisposable Acquire(GameFreezeReason reason);
    }
}
