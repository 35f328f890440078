using System;
using Raid.Application.Lifetime;

namespace Raid.Application.Input
{
    /// <summary>
    /// Ввод заблокирован, пока жив хотя бы один handle, полученный через Acquire.
    /// </summary>
    public sealed class InputGate : HoldCounter, IInputGate
    {
        public bool IsBlocked => IsHeld;

        public IDisposable Acquire(InputBlockReason reason)
        {
            return AcquireHold();
        }
    }
}
