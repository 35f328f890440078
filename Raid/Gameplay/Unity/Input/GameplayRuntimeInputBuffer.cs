/*
 * Collects hit, blood-crystal pickup and checkpoint respawn observations from Unity components and
 * hands them to the simulation one fixed tick at a time. Submit methods write to the pending side.
 * PrepareFixedTick moves the pending side to the prepared side, which the tick reads through the
 * count properties and indexed getters. CompleteFixedTick then empties the prepared side. Each
 * tick therefore calls PrepareFixedTick, reads the prepared data, and then calls
 * CompleteFixedTick.
 */
using System.Collections.Generic;
using Raid.Gameplay.BloodCrystals;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Observations;

namespace Raid.Gameplay.Unity.Input
{
    /// <summary>
    /// Двойной буфер действий, которые Unity-компоненты публикуют между фиксированными тиками.
    /// </summary>
    /// <remarks>
    /// PrepareFixedTick замораживает опубликованное к началу тика; то, что приходит во время тика,
    /// ждёт следующего. CompleteFixedTick отбрасывает отданное тику. После Close публикации
    /// игнорируются.
    /// </remarks>
    public sealed class GameplayRuntimeInputBuffer : IGameplayRuntimeInputSink
    {
        /// <summary>
        /// Each kind of observation has a pending and a prepared list, and the two are swapped
        /// rather than copied, so no new lists are made per tick.
        /// </summary>
        private List<CreatureHitObservation> _pendingHits = new List<CreatureHitObservation>();
        private List<CreatureHitObservation> _preparedHits = new List<CreatureHitObservation>();
        private List<BloodCrystalPickupObservation> _pendingPickups = new List<BloodCrystalPickupObservation>();
        private List<BloodCrystalPickupObservation> _preparedPickups = new List<BloodCrystalPickupObservation>();
        /// <summary>
        /// At most one respawn is held; a later submission before the next PrepareFixedTick
        /// replaces the earlier one.
        /// </summary>
        private PlayerCheckpointRespawnObservation _pendingRespawn;
        private PlayerCheckpointRespawnObservation _preparedRespawn;
        /// <summary>
        /// These flags mark presence, because a default observation value cannot show on its own
        /// that nothing was submitted.
        /// </summary>
        private bool _hasPendingRespawn;
        private bool _hasPreparedRespawn;
        /// <summary>
        /// Once set, this is never cleared, so submissions stay ignored for the rest of the
        /// buffer's life.
        /// </summary>
        private bool _isClosed;

        public int PreparedHitObservationCount => _preparedHits.Count;

        public int PreparedBloodCrystalPickupObservationCount => _preparedPickups.Count;

        public void SubmitHitObservation(CreatureHitObservation observation)
        {
            if (!_isClosed)
            {
                _pendingHits.Add(observation);
            }
        }

        public void SubmitCheckpointRespawnObservation(PlayerCheckpointRespawnObservation observation)
        {
            if (!_isClosed)
            {
                _pendingRespawn = observation;
                _hasPendingRespawn = true;
            }
        }

        public void SubmitBloodCrystalPickupObservation(BloodCrystalPickupObservation observation)
        {
            if (!_isClosed)
            {
                _pendingPickups.Add(observation);
            }
        }

        /// <summary>Делает опубликованные до этого момента действия входом текущего тика.</summary>
        public void PrepareFixedTick()
        {
            (_preparedHits, _pendingHits) = (_pendingHits, _preparedHits);
            (_preparedPickups, _pendingPickups) = (_pendingPickups, _preparedPickups);
            // The respawn value is copied rather than swapped, and the pending slot is cleared so
            // it cannot be delivered twice.
            _preparedRespawn = _pendingRespawn;
            _hasPreparedRespawn = _hasPendingRespawn;
            _pendingRespawn = default;
            _hasPendingRespawn = false;
        }

        public void CompleteFixedTick()
        {
            // CompleteFixedTick has to run before the next PrepareFixedTick, because the prepared
            // lists become the next pending lists and anything left in them would be delivered
            // again.
            _preparedHits.Clear();
            _preparedPickups.Clear();
            _preparedRespawn = default;
            _hasPreparedRespawn = false;
        }

        /// <summary>
        /// Valid indexes run from 0 to the matching count minus one; the list indexer throws for
        /// any other index.
        /// </summary>
        public CreatureHitObservation GetPreparedHitObservationAt(int index) => _preparedHits[index];

        public BloodCrystalPickupObservation GetPreparedBloodCrystalPickupObservationAt(int index) => _preparedPickups[index];

        /// <summary>
        /// observation is always assigned, and it holds the default value when the method returns
        /// false.
        /// </summary>
        public bool TryGetPreparedCheckpointRespawnObservation(out PlayerCheckpointRespawnObservation observation)
        {
            observation = _preparedRespawn;
            return _hasPreparedRespawn;
        }

        /// <summary>
        /// Only the pending side is cleared; prepared data stays readable, so a tick already in
        /// progress can still finish.
        /// </summary>
        public void Close()
        {
            _isClosed = true;
            _pendingHits.Clear();
            _pendingPickups.Clear();
            _hasPendingRespawn = false;
        }
    }
}
