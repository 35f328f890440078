/*
 * Plays an ambient cue for a living non-player creature at random intervals drawn between two
 * serialized bounds. ValidateConfiguration checks where the component sits in the owner's
 * hierarchy and checks its settings. ApplySimulationFrame is then called once per fixed step with
 * the creature's frame and an initialized sound emitter. The two private fields form a countdown:
 * the first living frame only draws an interval, later frames subtract Time.fixedDeltaTime, and
 * reaching zero plays the cue and draws the next interval. A dead frame or ResetForReuse clears
 * the countdown, so the next living frame starts a fresh one.
 */
using System;
using Raid.Application.Audio;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Unity.Audio;
using Raid.Gameplay.Unity.Runtime;
using UnityEngine;

namespace Raid.Gameplay.Unity.Presentation
{
    [DisallowMultipleComponent]
    public sealed class CreatureAmbientSoundPresentation2D : MonoBehaviour
    {
        [Header("Ambient")]
        [SerializeField]
        [Min(0.1f)]
        private float _minimumInterval = 5f;

        [SerializeField]
        [Min(0.1f)]
        private float _maximumInterval = 10f;

        [SerializeField]
        private AudioCueId _ambientCue;

        /// <summary>
        /// Seconds left before the next cue; the value means something only while
        /// _hasScheduledAmbient is true.
        /// </summary>
        private float _remainingInterval;
        private bool _hasScheduledAmbient;

        public void ValidateConfiguration(
            PhysicsEntityRuntime ownerRuntime,
            Transform presentationRoot)
        {
            if (ownerRuntime == null)
                throw new ArgumentNullException(nameof(ownerRuntime));

            if (presentationRoot == null)
                throw new ArgumentNullException(nameof(presentationRoot));

            if (ownerRuntime is PlayerRuntime)
                throw new InvalidOperationException(
                    "CreatureAmbientSoundPresentation2D сейчас предназначен только для Enemy.");

            var ownerTransform = ownerRuntime.transform;

            // The root must sit strictly below the owner. IsChildOf is true for a transform
            // compared with itself, so equality is rejected separately.
            if (presentationRoot == ownerTransform
                || !presentationRoot.IsChildOf(ownerTransform))
                throw new InvalidOperationException(
                    "Presentation root должен находиться в дочерней иерархии сущности.");

            // Unlike the root check above, here the component may sit on the root itself or
            // anywhere beneath it.
            if (transform != presentationRoot
                && !transform.IsChildOf(presentationRoot))
                throw new InvalidOperationException(
                    "CreatureAmbientSoundPresentation2D должен находиться " +
                    "на Presentation root или в его дочерней иерархии.");

            if (gameObject.scene != ownerRuntime.gameObject.scene)
                throw new InvalidOperationException(
                    "CreatureAmbientSoundPresentation2D должен принадлежать " +
                    "той же сцене, что и runtime сущности.");

            if (!enabled || !gameObject.activeInHierarchy)
                throw new InvalidOperationException(
                    "CreatureAmbientSoundPresentation2D должен находиться " +
                    "в активной иерархии.");

            if (_ambientCue == AudioCueId.None)
                throw new InvalidOperationException(
                    "CreatureAmbientSoundPresentation2D не содержит Ambient Cue.");

            // The Min attribute limits only Inspector edits, so the intervals are checked here for
            // NaN, infinity and non-positive values however they were set.
            EnsurePositiveFinite(
                _minimumInterval,
                nameof(_minimumInterval));

            EnsurePositiveFinite(
                _maximumInterval,
                nameof(_maximumInterval));

            // Equal bounds pass and give a fixed interval between cues.
            if (_maximumInterval < _minimumInterval)
                throw new InvalidOperationException(
                    "Maximum Ambient Interval должен быть не меньше " +
                    "Minimum Ambient Interval.");
        }

        public void ApplySimulationFrame(
            CreatureSimulationFrame frame,
            EntitySoundEmitter soundEmitter)
        {
            if (!frame.IsInitialized)
                throw new ArgumentException(
                    "Simulation frame должен быть инициализирован.",
                    nameof(frame));

            if (soundEmitter == null)
                throw new ArgumentNullException(nameof(soundEmitter));

            if (!soundEmitter.IsInitialized)
                throw new InvalidOperationException(
                    "Entity Sound Emitter должен быть инициализирован до " +
                    "применения ambient presentation.");

            // A dead creature stays silent. Clearing the schedule means a revived or reused
            // creature waits a full new interval instead of resuming the old countdown.
            if (!frame.IsAlive)
            {
                ResetSchedule();
                return;
            }

            // The first living frame only draws the interval; counting down starts on the
            // following call.
            if (!_hasScheduledAmbient)
            {
                ScheduleNext();
                return;
            }

            // Time.fixedDeltaTime is read here rather than passed in, so this expects one call per
            // fixed step, and the clamp keeps the countdown from going below zero. Example: with a
            // drawn interval of 7.3 and a step of 0.02, the cue plays on about the 365th call
            // after scheduling.
            _remainingInterval = Mathf.Max(
                0f,
                _remainingInterval - Time.fixedDeltaTime);

            if (_remainingInterval > 0f)
                return;

            soundEmitter.Play(_ambientCue);
            ScheduleNext();
        }

        public void ResetForReuse()
        {
            ResetSchedule();
        }

        private void ScheduleNext()
        {
            // With float arguments Random.Range can return either bound, so equal minimum and
            // maximum give exactly that value.
            _remainingInterval = UnityEngine.Random.Range(
                _minimumInterval,
                _maximumInterval);

            _hasScheduledAmbient = true;
        }

        private void ResetSchedule()
        {
            _remainingInterval = 0f;
            _hasScheduledAmbient = false;
        }

        private static void EnsurePositiveFinite(
            float value,
            string fieldName)
        {
            if (float.IsNaN(value)
                || float.IsInfinity(value)
                || value <= 0f)
                throw new InvalidOperationException(
                    $"Параметр '{fieldName}' должен быть конечным и положительным.");
        }
    }
}
