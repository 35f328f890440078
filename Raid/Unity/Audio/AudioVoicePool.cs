/*
 * Plays clips on a bounded set of AudioSource components, each created on its own child object
 * under one root placed beneath the given parent. A play request reuses a source that is neither
 * playing nor held by a loop. If there is none, it creates a new source while the count is below
 * the hard limit, and otherwise it returns false rather than interrupting a voice. One-shot voices
 * become reusable as soon as they stop playing, while loop voices stay reserved until their
 * LoopVoiceHandle is disposed. Dispose resets every voice and destroys the root, after which every
 * play method throws ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using Raid.Application.Audio;
using UnityEngine;
using UnityEngine.Audio;

namespace Raid.Unity.Audio
{
    /// <summary>
    /// Bounded pool scene-owned AudioSource. Выделяет voices вручную без ObjectPool API и не владеет
    /// shared AudioClip.
    /// </summary>
    public sealed class AudioVoicePool : IDisposable
    {
        private const string RootName = "[Raid Audio Voices]";

        /// <summary>
        /// Holds every created voice in creation order and shrinks only in Dispose. Entries whose
        /// objects were destroyed elsewhere stay as null, are skipped by AcquireVoice and still
        /// count toward _hardLimit.
        /// </summary>
        private readonly List<AudioSource> _voices = new();
        private readonly int _hardLimit;
        private GameObject _root;
        private bool _isDisposed;
        /// <summary>
        /// Voices owned by a loop handle. AcquireVoice skips them even if they stop playing, so a
        /// loop voice is never handed to another request.
        /// </summary>
        private readonly HashSet<AudioSource> _reservedVoices = new();

        public AudioVoicePool(Transform parent, int prewarmCount, int hardLimit)
        {
            if (parent == null)
            {
                throw new ArgumentNullException(nameof(parent));
            }

            if (prewarmCount < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(prewarmCount));
            }

            // For example, prewarm 16 with limit 64 passes and prewarm 0 with limit 1 passes,
            // while prewarm 65 with limit 64, or any limit of 0, throws.
            if (hardLimit <= 0 || prewarmCount > hardLimit)
            {
                throw new ArgumentOutOfRangeException(nameof(hardLimit), hardLimit, "Hard limit должен быть положительным и не меньше prewarm count.");
            }

            _hardLimit = hardLimit;
            // All voices sit under this one root, so Dispose can remove them with a single destroy
            // call.
            _root = new GameObject(RootName);
            _root.transform.SetParent(parent, false);

            for (int index = 0; index < prewarmCount; index++)
            {
                CreateVoice();
            }
        }

        public int VoiceCount => _voices.Count;

        public int HardLimit => _hardLimit;

        /// <summary>
        /// Returns false only when every live voice is playing or reserved and the pool already
        /// holds _hardLimit voices. A null clip or group throws instead.
        /// </summary>
        public bool TryPlay(AudioClip clip, AudioMixerGroup outputGroup, float volume, float pitch)
        {
            EnsureNotDisposed();
            ValidatePlaybackArguments(clip, outputGroup);

            AudioSource voice = AcquireVoice();
            if (voice == null)
            {
                return false;
            }

            PrepareVoice(voice, clip, outputGroup, volume, pitch);
            // A reused voice may keep the position and spatial blend of an earlier positional
            // play, so it is moved back onto the root and made fully 2D before it starts.
            ConfigureTwoDimensionalVoice(voice);
            voice.Play();
            return true;
        }

        public bool TryPlayAt(
            AudioClip clip,
            AudioMixerGroup outputGroup,
            float volume,
            float pitch,
            Vector3 worldPosition,
            float spatialBlend,
            float minimumDistance,
            float maximumDistance)
        {
            EnsureNotDisposed();
            ValidatePlaybackArguments(clip, outputGroup);
            // Spatial arguments are checked before a voice is acquired, so bad input throws
            // without touching any voice.
            ValidateSpatialArguments(worldPosition, spatialBlend, minimumDistance, maximumDistance);

            AudioSource voice = AcquireVoice();
            if (voice == null)
            {
                return false;
            }

            PrepareVoice(voice, clip, outputGroup, volume, pitch);
            ConfigurePositionalVoice(voice, worldPosition, spatialBlend, minimumDistance, maximumDistance);
            voice.Play();
            return true;
        }

        /// <summary>
        /// Works like TryPlay, but the voice stays reserved until the returned handle is disposed.
        /// When no voice is available, the handle is null.
        /// </summary>
        internal bool TryPlayLoop(
            AudioClip clip,
            AudioMixerGroup outputGroup,
            float volume,
            float pitch,
            out ISceneSoundLoopHandle loopHandle)
        {
            EnsureNotDisposed();
            ValidatePlaybackArguments(clip, outputGroup);

            AudioSource voice = AcquireVoice();
            if (voice == null)
            {
                loopHandle = null;
                return false;
            }

            PrepareVoice(voice, clip, outputGroup, volume, pitch);
            ConfigureTwoDimensionalVoice(voice);
            // StartLoop must run after PrepareVoice, because PrepareVoice sets loop back to false.
            StartLoop(voice);
            loopHandle = new LoopVoiceHandle(this, voice);
            return true;
        }

        internal bool TryPlayLoopAt(
            AudioClip clip,
            AudioMixerGroup outputGroup,
            float volume,
            float pitch,
            Vector3 worldPosition,
            float spatialBlend,
            float minimumDistance,
            float maximumDistance,
            out ISceneSoundLoopHandle loopHandle)
        {
            EnsureNotDisposed();
            ValidatePlaybackArguments(clip, outputGroup);
            ValidateSpatialArguments(worldPosition, spatialBlend, minimumDistance, maximumDistance);

            AudioSource voice = AcquireVoice();
            if (voice == null)
            {
                loopHandle = null;
                return false;
            }

            PrepareVoice(voice, clip, outputGroup, volume, pitch);
            ConfigurePositionalVoice(voice, worldPosition, spatialBlend, minimumDistance, maximumDistance);
            StartLoop(voice);
            loopHandle = new LoopVoiceHandle(this, voice);
            return true;
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            // The flag is set first, so handles that release during cleanup hit the early return
            // in ReleaseLoop.
            _isDisposed = true;
            for (int index = 0; index < _voices.Count; index++)
            {
                AudioSource voice = _voices[index];
                if (voice == null)
                {
                    continue;
                }

                // Each live voice is stopped and cleared, so nothing keeps playing or stays
                // referenced while the root's deferred destroy is pending.
                ResetVoice(voice);
            }

            // With the reservations cleared, outstanding loop handles report IsActive as false,
            // and their later Dispose becomes a no-op in ReleaseLoop.
            _reservedVoices.Clear();
            _voices.Clear();
            if (_root != null)
            {
                // Object.Destroy cannot be used outside play mode, so edit-mode teardown needs
                // DestroyImmediate.
                if (UnityEngine.Application.isPlaying)
                {
                    UnityEngine.Object.Destroy(_root);
                }
                else
                {
                    UnityEngine.Object.DestroyImmediate(_root);
                }
            }

            _root = null;
        }

        /// <summary>
        /// Scans the voices in order and takes the first free one. For example, with voice 0
        /// playing, voice 1 reserved and voice 2 idle, voice 2 is returned. If all three were busy
        /// and the limit were 3, the result would be null.
        /// </summary>
        private AudioSource AcquireVoice()
        {
            for (int index = 0; index < _voices.Count; index++)
            {
                AudioSource voice = _voices[index];
                if (voice == null || _reservedVoices.Contains(voice))
                {
                    continue;
                }

                if (!voice.isPlaying)
                {
                    return voice;
                }
            }

            if (_voices.Count >= _hardLimit)
            {
                return null;
            }

            return CreateVoice();
        }

        private AudioSource CreateVoice()
        {
            if (_root == null)
            {
                throw new InvalidOperationException("Корневой объект voice pool уже уничтожен.");
            }

            // The name uses the count before adding, so names follow creation order starting at
            // "Audio Voice 0".
            int index = _voices.Count;
            GameObject voiceObject = new($"Audio Voice {index}");
            voiceObject.transform.SetParent(_root.transform, false);

            AudioSource voice = voiceObject.AddComponent<AudioSource>();
            // A new voice starts silent and non-looping, with Doppler off, until a play method
            // configures it.
            voice.playOnAwake = false;
            voice.loop = false;
            voice.dopplerLevel = 0f;

            _voices.Add(voice);
            return voice;
        }

        private void StartLoop(AudioSource voice)
        {
            // A voice that is already reserved throws rather than being shared by two handles.
            if (!_reservedVoices.Add(voice))
            {
                throw new InvalidOperationException("Audio voice уже зарезервирован активным loop.");
            }

            voice.loop = true;
            voice.Play();
        }

        private void ReleaseLoop(AudioSource voice)
        {
            // Does nothing after Dispose, for a null voice, or for a voice that is not reserved,
            // so a second release has no effect.
            if (_isDisposed || voice == null)
            {
                return;
            }

            if (!_reservedVoices.Remove(voice))
            {
                return;
            }

            ResetVoice(voice);
        }

        private bool IsLoopActive(AudioSource voice)
        {
            return !_isDisposed && voice != null && _reservedVoices.Contains(voice);
        }

        private void SetLoopWorldPosition(AudioSource voice, Vector3 worldPosition)
        {
            // Moves are ignored for released loops and after Dispose, but a non-finite position on
            // an active loop still throws ArgumentOutOfRangeException.
            if (!IsLoopActive(voice))
            {
                return;
            }

            ValidateWorldPosition(worldPosition);
            voice.transform.position = worldPosition;
        }

        private static void PrepareVoice(AudioSource voice, AudioClip clip, AudioMixerGroup outputGroup, float volume, float pitch)
        {
            voice.Stop();
            voice.clip = clip;
            voice.outputAudioMixerGroup = outputGroup;
            // Volume and pitch are clamped, not rejected. For example, volume 1.4 plays at 1 and
            // pitch 0 plays at 0.1, unlike spatial values, which throw.
            voice.volume = Mathf.Clamp01(volume);
            voice.pitch = Mathf.Clamp(pitch, 0.1f, 3f);
            voice.loop = false;
        }

        private static void ConfigureTwoDimensionalVoice(AudioSource voice)
        {
            voice.transform.localPosition = Vector3.zero;
            voice.spatialBlend = 0f;
            voice.dopplerLevel = 0f;
        }

        private static void ConfigurePositionalVoice(
            AudioSource voice,
            Vector3 worldPosition,
            float spatialBlend,
            float minimumDistance,
            float maximumDistance)
        {
            voice.transform.position = worldPosition;
            voice.spatialBlend = spatialBlend;
            voice.rolloffMode = AudioRolloffMode.Linear;
            voice.minDistance = minimumDistance;
            voice.maxDistance = maximumDistance;
            voice.dopplerLevel = 0f;
        }

        /// <summary>
        /// Restores neutral playback settings but leaves position, rolloff and distances as they
        /// are. Every play path sets position and spatial blend again on each use.
        /// </summary>
        private static void ResetVoice(AudioSource voice)
        {
            voice.Stop();
            voice.loop = false;
            voice.clip = null;
            voice.outputAudioMixerGroup = null;
            voice.volume = 1f;
            voice.pitch = 1f;
            voice.spatialBlend = 0f;
            voice.dopplerLevel = 0f;
        }

        private static void ValidatePlaybackArguments(AudioClip clip, AudioMixerGroup outputGroup)
        {
            if (clip == null)
            {
                throw new ArgumentNullException(nameof(clip));
            }

            if (outputGroup == null)
            {
                throw new ArgumentNullException(nameof(outputGroup));
            }
        }

        private static void ValidateSpatialArguments(
            Vector3 worldPosition,
            float spatialBlend,
            float minimumDistance,
            float maximumDistance)
        {
            ValidateWorldPosition(worldPosition);
            ValidateRange(spatialBlend, 0f, 1f, nameof(spatialBlend));
            ValidatePositiveFinite(minimumDistance, nameof(minimumDistance));
            ValidatePositiveFinite(maximumDistance, nameof(maximumDistance));
            // Equal distances pass: min 5 with max 5 is accepted, while min 5 with max 4 throws.
            if (maximumDistance < minimumDistance)
            {
                throw new ArgumentOutOfRangeException(nameof(maximumDistance), maximumDistance, "Максимальная дистанция не может быть меньше минимальной.");
            }
        }

        private static void ValidateWorldPosition(Vector3 position)
        {
            if (!IsFinite(position.x) || !IsFinite(position.y) || !IsFinite(position.z))
            {
                throw new ArgumentOutOfRangeException(nameof(position), "Позиция AudioSource должна содержать только конечные координаты.");
            }
        }

        private static void ValidateRange(float value, float minimum, float maximum, string parameterName)
        {
            if (!IsFinite(value) || value < minimum || value > maximum)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    $"Значение должно находиться в диапазоне {minimum}..{maximum}.");
            }
        }

        private static void ValidatePositiveFinite(float value, string parameterName)
        {
            if (!IsFinite(value) || value <= 0f)
            {
                throw new ArgumentOutOfRangeException(parameterName, value, "Значение должно быть положительным конечным числом.");
            }
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(AudioVoicePool));
            }
        }

        /// <summary>
        /// The caller's handle for one reserved loop voice. Dispose clears both references before
        /// releasing, so the pool is asked to release at most once per handle. Afterwards IsActive
        /// is false, and SetWorldPosition and Dispose do nothing.
        /// </summary>
        private sealed class LoopVoiceHandle : ISceneSoundLoopHandle
        {
            private AudioVoicePool _owner;
            private AudioSource _voice;

            public LoopVoiceHandle(AudioVoicePool owner, AudioSource voice)
            {
                _owner = owner ?? throw new ArgumentNullException(nameof(owner));
                _voice = voice ?? throw new ArgumentNullException(nameof(voice));
            }

            /// <summary>
            /// Also becomes false once the pool is disposed, because IsLoopActive checks
            /// _isDisposed.
            /// </summary>
            public bool IsActive => _owner != null && _owner.IsLoopActive(_voice);

            public void SetWorldPosition(Vector3 worldPosition)
            {
                _owner?.SetLoopWorldPosition(_voice, worldPosition);
            }

            public void Dispose()
            {
                AudioVoicePool owner = _owner;
                AudioSource voice = _voice;
                if (owner == null)
                {
                    return;
                }

                _owner = null;
                _voice = null;
                owner.ReleaseLoop(voice);
            }
        }
    }
}
