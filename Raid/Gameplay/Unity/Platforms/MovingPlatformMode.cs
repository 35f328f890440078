/*
 * Modes for a moving platform: a continuous loop or a triggered round trip.
 */
namespace Raid.Gameplay.Unity.Platforms
{
    public enum MovingPlatformMode
    {
        Loop = 0,
        TriggeredRoundTrip = 1
    }
}
