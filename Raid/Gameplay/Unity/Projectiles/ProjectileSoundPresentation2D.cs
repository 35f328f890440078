/*
 * Plays the impact sounds of one projectile at the projectile root's position through a shared
 * scene sound service. ValidateConfiguration checks placement, enabled state and cue setup.
 * Initialize runs that check and binds the service and root, and it must come before either Play
 * method, which throw otherwise. ResetForReuse drops the binding so Initialize can be called
 * again.
 */
using System;
using Raid.Application.Audio;
using Raid.Gameplay.Projectiles;
using Raid.Unity.Audio;
using UnityEngine;

namespace Raid.Gameplay.Unity.Projectiles
{
    /// <summary>
    /// Исполняет impact-звуки projectile через общий <see cref="ISceneSoundService"/>.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ProjectileSoundPresentation2D : MonoBehaviour
    {
        [Header("Impact")]
        [SerializeField] private AudioCueId _hitTargetCue;
        [SerializeField] private AudioCueId _worldImpactCue;

        private ISceneSoundService _soundService;
        private Transform _projectileRoot;
        private bool _isInitialized;

        /// <summary>
        /// A cue equal to AudioCueId.None counts as unset.
        /// </summary>
        public bool HasHitTargetCue => _hitTargetCue != AudioCueId.None;

        public bool HasWorldImpactCue => _worldImpactCue != AudioCueId.None;

        public void ValidateConfiguration(Transform projectileRoot)
        {
            if (projectileRoot == null)
                throw new ArgumentNullException(nameof(projectileRoot));

            // The component may sit on the root itself or on any of its descendants.
            if (transform != projectileRoot && !transform.IsChildOf(projectileRoot))
            {
                throw new InvalidOperationException(
                    "ProjectileSoundPresentation2D должен находиться на projectile root или в его дочерней иерархии.");
            }

            if (!enabled)
            {
                throw new InvalidOperationException(
                    "ProjectileSoundPresentation2D должен быть включён.");
            }

            // activeSelf reads only this GameObject's own flag, not whether its parents are
            // active.
            if (!gameObject.activeSelf)
            {
                throw new InvalidOperationException(
                    "ProjectileSoundPresentation2D должен находиться на активном GameObject.");
            }

            // At least one cue must be set, and two set cues must differ: the same cue in both
            // fields throws, while one set cue and one None passes.
            if (!HasHitTargetCue && !HasWorldImpactCue)
            {
                throw new InvalidOperationException(
                    "ProjectileSoundPresentation2D должен содержать хотя бы один impact Audio Cue.");
            }

            if (HasHitTargetCue
                && HasWorldImpactCue
                && _hitTargetCue == _worldImpactCue)
            {
                throw new InvalidOperationException(
                    "Hit Target Cue и World Impact Cue должны использовать разные Audio Cue.");
            }
        }

        public void Initialize(ISceneSoundService soundService, Transform projectileRoot)
        {
            if (_isInitialized)
            {
                throw new InvalidOperationException(
                    "ProjectileSoundPresentation2D уже инициализирован.");
            }

            // Validation runs before the service is checked for null, so a misconfigured component
            // reports that problem first.
            ValidateConfiguration(projectileRoot);

            _soundService = soundService
                            ?? throw new ArgumentNullException(nameof(soundService));
            _projectileRoot = projectileRoot;
            _isInitialized = true;
        }

        public bool PlayHitTarget()
        {
            EnsureInitialized();

            if (!HasHitTargetCue)
                return false;

            // Returns false when the cue is unset; otherwise it returns whatever PlayAt reports,
            // using the root's position at the moment of the call.
            return _soundService.PlayAt(_hitTargetCue, _projectileRoot.position);
        }

        public bool PlayWorldImpact()
        {
            EnsureInitialized();

            if (!HasWorldImpactCue)
                return false;

            return _soundService.PlayAt(_worldImpactCue, _projectileRoot.position);
        }

        /// <summary>
        /// The cue fields are kept; only the runtime binding is cleared.
        /// </summary>
        public void ResetForReuse()
        {
            _soundService = null;
            _projectileRoot = null;
            _isInitialized = false;
        }

        private void EnsureInitialized()
        {
            // The stored references are checked as well, so a call after ResetForReuse throws just
            // like one before Initialize.
            if (!_isInitialized || _soundService == null || _projectileRoot == null)
            {
                throw new InvalidOperationException(
                    "ProjectileSoundPresentation2D ещё не инициализирован.");
            }
        }
    }
}
