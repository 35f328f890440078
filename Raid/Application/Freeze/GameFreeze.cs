using System;
using Raid.Application.Lifetime;

namespace Raid.Application.Freeze
{
    /// <summary>
    /// Игра заморожена, пока жив хотя бы один handle, полученный через Acquire.
    /// </summary>
    public sealed class GameFreeze : HoldCounter, IGameFreeze
    {
        public bool IsFrozen => IsHeld;

        public IDisposable Acquire(GameFreezeReason reason)
        {
            return AcquireHold();
        }
    }
}
