/*
 * Registers UiCancelRoute entries, each returning an IDisposable, and exposes a CancelUnhandled
 * event.
 */
using System;

namespace Raid.UI.Navigation
{
    public interface IUiCancelRouter
    {
        event Action CancelUnhandled;

        IDisposable Register(UiCancelRoute route);
    }
}
