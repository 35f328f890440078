/*
 * Plays positional one-shot and looping cues for a scene through a voice pool that the service
 * builds from the scene references and releases on Dispose. Each play looks up the cue and checks
 * its playback mode, then fetches or creates that cue's runtime state. The state decides whether
 * the cue may play now and which variant and pitch to use. The service then routes the cue to the
 * SFX or ambience group, hands the clip to the pool, and commits the state only if the pool
 * accepted it. Plays return false until Activate is called and throw after Dispose.
 */
using Raid.Application.Audio;
using System;
using UnityEngine;
using UnityEngine.Audio;

namespace Raid.Unity.Audio
{
    /// <summary>
    /// Scene-owned воспроизведение позиционных SFX и ambience loops.
    /// Service держит per-cue runtime state и собственный voice pool.
    /// </summary>
    public sealed class SceneSoundService : ISceneSoundService, IDisposable
    {
        private readonly SceneAudioRefs _audioRefs;
        private readonly AudioCueRegistrySO _registry;
        private readonly AudioMixerRoutingSO _mixerRouting;
        private readonly AudioVoicePool _voicePool;
        /// <summary>
        /// Each cue id gets its own state on its first play request, and the whole map is dropped
        /// on Dispose.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<AudioCueId, AudioCueRuntimeState> _runtimeStates
            = new System.Collections.Generic.Dictionary<AudioCueId, AudioCueRuntimeState>();

        /// <summary>
        /// _isActive makes plays refuse with false, while _isDisposed makes Activate and both play
        /// methods throw.
        /// </summary>
        private bool _isActive;
        private bool _isDisposed;

        public SceneSoundService(
            SceneAudioRefs audioRefs,
            AudioCueRegistrySO registry,
            AudioMixerRoutingSO mixerRouting)
        {
            _audioRefs = audioRefs ?? throw new ArgumentNullException(nameof(audioRefs));
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
            _mixerRouting = mixerRouting ?? throw new ArgumentNullException(nameof(mixerRouting));

            // Both configurations are validated before the pool is built, so a bad asset throws
            // before any voice is set up.
            _registry.ValidateConfiguration();
            _mixerRouting.ValidateConfiguration();
            // The pool takes its root, prewarm count and hard limit from the scene references and
            // is owned by this service.
            _voicePool = new AudioVoicePool(
                _audioRefs.RuntimeRoot,
                _audioRefs.SfxPrewarmCount,
                _audioRefs.SfxHardLimit);
        }

        /// <summary>
        /// Can be read after Dispose without throwing, unlike the other members.
        /// </summary>
        public bool IsActive
            => _isActive && !_isDisposed;

        /// <summary>
        /// Nothing but Dispose turns _isActive back off.
        /// </summary>
        public void Activate()
        {
            EnsureNotDisposed();
            _isActive = true;
        }

        public bool PlayAt(AudioCueId cueId, Vector3 worldPosition)
        {
            EnsureNotDisposed();
            if (!_isActive)
            {
                return false;
            }

            if (!TryPreparePlayback(
                cueId,
                AudioCuePlaybackMode.OneShot,
                out AudioCueDefinitionSO cue,
                out AudioCueRuntimeState runtimeState,
                out AudioCuePlaybackSelection selection,
                out double realtime))
            {
                return false;
            }

            AudioMixerGroup outputGroup = ResolveOutputGroup(cue);
            AudioClip variant = cue.GetVariant(selection.VariantIndex);
            // A refusal from the pool returns before CommitPlayback, so this attempt's cooldown is
            // never recorded.
            if (!_voicePool.TryPlayAt(
                variant,
                outputGroup,
                cue.Volume,
                selection.Pitch,
                worldPosition,
                _audioRefs.SpatialBlend,
                _audioRefs.MinimumDistance,
                _audioRefs.MaximumDistance))
            {
                return false;
            }

            CommitPlayback(cue, runtimeState, selection, realtime);
            return true;
        }

        public bool TryPlayLoopAt(
            AudioCueId cueId,
            Vector3 worldPosition,
            out ISceneSoundLoopHandle loopHandle)
        {
            EnsureNotDisposed();
            // Cleared first so every false path hands the caller null; on success the pool fills
            // it with a handle that is also IDisposable.
            loopHandle = null;
            if (!_isActive)
            {
                return false;
            }

            if (!TryPreparePlayback(
                cueId,
                AudioCuePlaybackMode.Loop,
                out AudioCueDefinitionSO cue,
                out AudioCueRuntimeState runtimeState,
                out AudioCuePlaybackSelection selection,
                out double realtime))
            {
                return false;
            }

            AudioMixerGroup outputGroup = ResolveOutputGroup(cue);
            AudioClip variant = cue.GetVariant(selection.VariantIndex);
            if (!_voicePool.TryPlayLoopAt(
                variant,
                outputGroup,
                cue.Volume,
                selection.Pitch,
                worldPosition,
                _audioRefs.SpatialBlend,
                _audioRefs.MinimumDistance,
                _audioRefs.MaximumDistance,
                out loopHandle))
            {
                return false;
            }

            CommitPlayback(cue, runtimeState, selection, realtime);
            return true;
        }

        /// <summary>
        /// A second call returns at once. The service is marked disposed before its state is
        /// cleared and the pool is released, so later calls throw instead of reaching the released
        /// pool.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            _isActive = false;
            _runtimeStates.Clear();
            _voicePool.Dispose();
        }

        private bool TryPreparePlayback(
            AudioCueId cueId,
            AudioCuePlaybackMode expectedMode,
            out AudioCueDefinitionSO cue,
            out AudioCueRuntimeState runtimeState,
            out AudioCuePlaybackSelection selection,
            out double realtime)
        {
            cue = null;
            runtimeState = null;
            selection = default;
            realtime = 0.0;

            // AudioCueId.None is rejected without a registry lookup, and an unknown id also yields
            // false rather than an exception.
            if (cueId == AudioCueId.None || !_registry.TryGet(cueId, out cue))
            {
                return false;
            }

            // A cue registered with the other playback mode throws as a configuration error,
            // unlike a missing cue.
            ValidatePlaybackMode(cue, expectedMode);
            runtimeState = GetRuntimeState(cueId);
            // One unscaled timestamp is read here and reused by CommitPlayback, so the cooldown
            // check and the recorded play time agree, and the time scale does not affect them.
            realtime = UnityEngine.Time.realtimeSinceStartupAsDouble;
            if (!runtimeState.CanPlay(realtime))
            {
                return false;
            }

            // Two separate Random.value draws in [0, 1] are passed in along with the cue's variant
            // count, base pitch and pitch jitter. The state turns them into the variant index and
            // pitch used below.
            selection = runtimeState.Select(
                cue.VariantCount,
                UnityEngine.Random.value,
                UnityEngine.Random.value,
                cue.BasePitch,
                cue.PitchJitter);
            return true;
        }

        private static void CommitPlayback(
            AudioCueDefinitionSO cue,
            AudioCueRuntimeState runtimeState,
            AudioCuePlaybackSelection selection,
            double realtime)
        {
            runtimeState.Commit(
                selection,
                realtime,
                cue.CooldownSeconds);
        }

        private static void ValidatePlaybackMode(
            AudioCueDefinitionSO cue,
            AudioCuePlaybackMode expectedMode)
        {
            if (cue.PlaybackMode == expectedMode)
            {
                return;
            }

            throw new InvalidOperationException(
                $"Scene audio cue '{cue.CueId}' имеет " +
                $"Playback Mode '{cue.PlaybackMode}', " +
                $"но был запрошен как '{expectedMode}'.");
        }

        /// <summary>
        /// Creates the state lazily, so cues that are never requested allocate nothing, and returns
        /// the same instance until Dispose clears the map.
        /// </summary>
        private AudioCueRuntimeState GetRuntimeState(AudioCueId cueId)
        {
            if (_runtimeStates.TryGetValue(cueId, out AudioCueRuntimeState state))
            {
                return state;
            }

            state = new AudioCueRuntimeState();
            _runtimeStates.Add(cueId, state);
            return state;
        }

        /// <summary>
        /// Sfx and Ambience are the only buses a scene cue may use. Ui throws
        /// InvalidOperationException, and None (0) or any undefined value falls to the default and
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        private AudioMixerGroup ResolveOutputGroup(AudioCueDefinitionSO cue)
        {
            switch (cue.Bus)
            {
                case AudioCueBus.Sfx:
                    return _mixerRouting.SfxGroup;

                case AudioCueBus.Ambience:
                    return _mixerRouting.AmbienceGroup;

                case AudioCueBus.Ui:
                    throw new InvalidOperationException(
                        $"SceneSoundService не должен воспроизводить UI cue " +
                        $"'{cue.CueId}'.");

                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(cue.Bus),
                        cue.Bus,
                        "Неизвестная scene audio bus.");
            }
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(SceneSoundService));
            }
        }
    }
}
