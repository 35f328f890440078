namespace Raid.Application.SceneFlow
{
    /// <summary>
    /// Closed set of persisted route entry kinds for the fixed linear run graph.
    /// </summary>
    public enum RunRouteEntryKind
    {
        None = 0,
        Start = 1,
        Room = 2,
        Boss = 3,
        Tutorial = 4
    }
}
