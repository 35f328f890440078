/*
 * Supplies aim readings when no aiming device is present: Read returns the previous aim state
 * unchanged and never includes a world point.
 */
using Raid.Core.Space;
using Raid.Gameplay.Aiming;

namespace Raid.Gameplay.Player
{
    /// <summary>
    /// Источник прицеливания без устройства: каждое чтение сохраняет предыдущий прицел.
    /// </summary>
    public sealed class PreservedPlayerAimSource : IPlayerAimSource
    {
        public static readonly PreservedPlayerAimSource Instance = new PreservedPlayerAimSource();

        private PreservedPlayerAimSource()
        {
        }

        public PlayerAimObservation Read(WorldPosition2D playerPosition, AimState2D previousState)
        {
            // Throws when previousState is uninitialized, because PlayerAimObservation rejects it.
            return new PlayerAimObservation(previousState);
        }
    }
}
