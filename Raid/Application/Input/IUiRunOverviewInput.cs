/*
 * Declares a parameterless RunOverviewRequested event for subscribers to UI input.
 */
using System;

namespace Raid.Application.Input
{
    public interface IUiRunOverviewInput
    {
        event Action RunOverviewRequested;
    }
}
