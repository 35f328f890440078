/*
 * Receives hit, checkpoint-respawn and blood-crystal pickup observations through one submit method
 * per kind, none of which returns a value.
 */
using Raid.Gameplay.Combat;
using Raid.Gameplay.Observations;
using Raid.Gameplay.BloodCrystals;

namespace Raid.Gameplay.Unity.Input
{
    public interface IGameplayRuntimeInputSink
    {
        void SubmitHitObservation(CreatureHitObservation observation);
        void SubmitCheckpointRespawnObservation(PlayerCheckpointRespawnObservation observation);
        void SubmitBloodCrystalPickupObservation(BloodCrystalPickupObservation observation);
    }
}
