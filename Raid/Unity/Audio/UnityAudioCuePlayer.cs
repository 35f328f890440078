/*
 * Plays non-positional one-shot and looping cues through a voice pool supplied by the caller,
 * routing each cue to the UI, SFX or ambience mixer group. Each play looks up the cue, checks its
 * playback mode and gets that cue's runtime state, which decides whether the cue may play and
 * picks the variant and pitch. The clip then goes to the pool, and the state is committed only if
 * the pool accepted it. This player has no activation or disposal state and never disposes the
 * injected pool.
 */
using Raid.Application.Audio;
using System;
using UnityEngine;
using UnityEngine.Audio;

namespace Raid.Unity.Audio
{
    public sealed class UnityAudioCuePlayer : IAudioCuePlayer
    {
        private readonly AudioCueRegistrySO _registry;
        private readonly AudioMixerRoutingSO _mixerRouting;
        private readonly AudioVoicePool _voicePool;
        /// <summary>
        /// Per-cue state is created on first request and kept for the player's lifetime, since no
        /// member here clears it.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<AudioCueId, AudioCueRuntimeState> _runtimeStates
            = new System.Collections.Generic.Dictionary<AudioCueId, AudioCueRuntimeState>();

        public UnityAudioCuePlayer(
            AudioCueRegistrySO registry,
            AudioMixerRoutingSO mixerRouting,
            AudioVoicePool voicePool)
        {
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
            _mixerRouting = mixerRouting ?? throw new ArgumentNullException(nameof(mixerRouting));
            _voicePool = voicePool ?? throw new ArgumentNullException(nameof(voicePool));

            // Configuration is checked once, here, so the play methods rely on a registry and
            // routing that passed validation.
            _registry.ValidateConfiguration();
            _mixerRouting.ValidateConfiguration();
        }

        /// <summary>
        /// Returns false for None, an unknown id, a cue its runtime state holds back, or a pool
        /// refusal; a cue set up as Loop throws instead.
        /// </summary>
        public bool Play(AudioCueId cueId)
        {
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

            AudioClip variant = cue.GetVariant(selection.VariantIndex);
            AudioMixerGroup outputGroup = ResolveOutputGroup(cue.Bus);
            // Uses the pool's non-positional TryPlay, and the state is committed only after it
            // succeeds.
            if (!_voicePool.TryPlay(variant, outputGroup, cue.Volume, selection.Pitch))
            {
                return false;
            }

            CommitPlayback(cue, runtimeState, selection, realtime);
            return true;
        }

        public bool TryPlayLoop(AudioCueId cueId, out IAudioCueLoopHandle loopHandle)
        {
            loopHandle = null;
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

            AudioClip variant = cue.GetVariant(selection.VariantIndex);
            AudioMixerGroup outputGroup = ResolveOutputGroup(cue.Bus);
            // The pool hands back a scene loop handle, which is exposed as IAudioCueLoopHandle
            // because ISceneSoundLoopHandle extends it.
            if (!_voicePool.TryPlayLoop(
                variant,
                outputGroup,
                cue.Volume,
                selection.Pitch,
                out ISceneSoundLoopHandle sceneLoopHandle))
            {
                return false;
            }

            CommitPlayback(cue, runtimeState, selection, realtime);
            // Assigned only after the commit, so every false return leaves loopHandle null.
            loopHandle = sceneLoopHandle;
            return true;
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

            if (cueId == AudioCueId.None || !_registry.TryGet(cueId, out cue))
            {
                return false;
            }

            ValidatePlaybackMode(cue, expectedMode);
            runtimeState = GetRuntimeState(cueId);
            // The same unscaled timestamp feeds CanPlay here and Commit after the pool accepts.
            realtime = UnityEngine.Time.realtimeSinceStartupAsDouble;
            if (!runtimeState.CanPlay(realtime))
            {
                return false;
            }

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
                $"Audio cue '{cue.CueId}' имеет " +
                $"Playback Mode '{cue.PlaybackMode}', " +
                $"но был запрошен как '{expectedMode}'.");
        }

        /// <summary>
        /// Creates the state on first use and returns the same instance on every later call.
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
        /// Unlike the scene service, this one allows the UI bus; None (0) and undefined values
        /// throw.
        /// </summary>
        private AudioMixerGroup ResolveOutputGroup(AudioCueBus bus)
        {
            switch (bus)
            {
                case AudioCueBus.Ui:
                    return _mixerRouting.UiGroup;

                case AudioCueBus.Sfx:
                    return _mixerRouting.SfxGroup;

                case AudioCueBus.Ambience:
                    return _mixerRouting.AmbienceGroup;

                default:
                    throw new ArgumentOutOfRangeException(nameof(bus), bus, "Неизвестная audio bus.");
            }
        }
    }
}
