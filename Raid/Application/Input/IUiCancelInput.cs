/*
 * Declares a parameterless CancelRequested event for subscribers to UI cancel input.
 */
using System;

namespace Raid.Application.Input
{
    public interface IUiCancelInput
    {
        event Action CancelRequested;
    }
}
