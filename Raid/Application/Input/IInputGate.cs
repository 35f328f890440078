/*
 * Declares input blocking: Acquire returns a disposable tied to an InputBlockReason, and
 * StateChanged carries a bool.
 */
using System;

namespace Raid.Application.Input
{
    public enum InputBlockReason
    {
        System = 0,
        SceneTransition = 1,
        ModalUi = 2,
    }

    public interface IInputGate
    {
        event Action<bool> StateChanged;

        bool IsBlocked
        {
            get;
        }

        IDisposable Acquire(InputBlockReason reason);
    }
}
