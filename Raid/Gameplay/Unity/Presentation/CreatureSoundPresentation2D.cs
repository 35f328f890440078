/*
 * Turns each immutable creature simulation frame into sound cues on an EntitySoundEmitter, while
 * keeping only its own small memory between frames. ApplySimulationFrame first scans the frame's
 * impact events for damage and death. A death plays only the death cue; otherwise the attack,
 * movement and damage cues are considered in that order. The attack cue is played once per attack
 * id, and landing, dash start and footstep timing come from comparing the current frame with flags
 * kept from the previous call. ValidateConfiguration checks the hierarchy and cue setup up front,
 * and ResetForReuse clears the kept memory before pooled reuse.
 */
using System.Runtime.CompilerServices;
using Raid.Application.Audio;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Unity.Audio;
using Raid.Gameplay.Unity.Runtime;
using Raid.Gameplay.Weapons.EnemyMelee;
using Raid.Gameplay.Weapons.EnemyRanged;
using Raid.Gameplay.Weapons.EnemyThrower;
using Raid.Gameplay.Weapons.PlayerRanged;
using UnityEngine;

namespace Raid.Gameplay.Unity.Presentation
{
    /// <summary>
    /// Воспроизводит frame-derived SFX существа. Компонент не изменяет simulation state.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CreatureSoundPresentation2D : MonoBehaviour
    {
        /// <summary>
        /// Applied damage at or below this threshold counts as no hit. For example, 0.00005 damage
        /// plays no damage cue, while 0.001 does.
        /// </summary>
        private const float DamageEpsilon = 0.0001f;
        /// <summary>
        /// Minimum absolute X velocity for a footstep to count, so input pressed against a wall
        /// with near-zero speed stays silent.
        /// </summary>
        private const float MinimumFootstepHorizontalSpeed = 0.05f;

        [Header("Attack")]
        [SerializeField]
        private AudioCueId _attackCue;

        /// <summary>
        /// Chooses which weapon event counts as the attack: commit or release. Melee weapons only
        /// report Committed, so Released never sounds for them.
        /// </summary>
        [SerializeField]
        private CreatureAttackSoundMoment _attackMoment = CreatureAttackSoundMoment.Committed;

        [Header("Combat Reactions")]
        [SerializeField]
        private AudioCueId _damageCue;

        [SerializeField]
        private AudioCueId _deathCue;

        [Header("Movement")]
        [SerializeField]
        private AudioCueId _jumpCue;

        [SerializeField]
        private AudioCueId _landingCue;

        [SerializeField]
        private AudioCueId _footstepCue;

        /// <summary>
        /// Seconds between footsteps. The Min attribute only limits the inspector, so
        /// ValidateConfiguration also rejects zero, negative and non-finite values.
        /// </summary>
        [SerializeField]
        [Min(0.05f)]
        private float _footstepInterval = 0.35f;

        [SerializeField]
        private AudioCueId _dashCue;

        /// <summary>
        /// Id of the last attack that played a cue. _hasPresentedAttack guards it so that a default
        /// id is not mistaken for an attack already played.
        /// </summary>
        private CreatureAttackId _lastPresentedAttackId;
        private bool _hasPresentedAttack;

        /// <summary>
        /// False until the first alive frame after a reset stores _wasGrounded. This prevents that
        /// first frame from reporting a landing.
        /// </summary>
        private bool _hasGroundedState;
        private bool _wasGrounded;
        /// <summary>
        /// Countdown in seconds to the next footstep; zero means the next eligible frame plays one
        /// at once.
        /// </summary>
        private float _remainingFootstepTime;
        /// <summary>
        /// Dash flag from the previous call, used to detect the frame on which a dash starts.
        /// </summary>
        private bool _wasDashActive;

        /// <summary>
        /// Проверяет конфигурацию, владельца и дочернюю иерархию Presentation root.
        /// </summary>
        public void ValidateConfiguration(
            PhysicsEntityRuntime ownerRuntime,
            Transform presentationRoot)
        {
            if (ownerRuntime == null)
            {
                throw new System.ArgumentNullException(nameof(ownerRuntime));
            }

            if (presentationRoot == null)
            {
                throw new System.ArgumentNullException(nameof(presentationRoot));
            }

            Transform ownerTransform = ownerRuntime.transform;

            // IsChildOf is true for the transform itself, so equality is checked separately to
            // require a strict descendant of the owner.
            if (presentationRoot == ownerTransform || !presentationRoot.IsChildOf(ownerTransform))
            {
                throw new System.InvalidOperationException(
                    "Presentation root должен находиться в дочерней иерархии сущности.");
            }

            // Unlike the root check, here the component may sit on the presentation root itself or
            // anywhere below it.
            if (transform != presentationRoot && !transform.IsChildOf(presentationRoot))
            {
                throw new System.InvalidOperationException(
                    "CreatureSoundPresentation2D должен находиться на Presentation root или в его дочерней иерархии.");
            }

            if (gameObject.scene != ownerRuntime.gameObject.scene)
            {
                throw new System.InvalidOperationException(
                    "CreatureSoundPresentation2D должен принадлежать той же сцене, что и runtime сущности.");
            }

            // Both the component and its whole parent chain must be active.
            if (!enabled || !gameObject.activeInHierarchy)
            {
                throw new System.InvalidOperationException(
                    "CreatureSoundPresentation2D должен находиться в активной иерархии.");
            }

            if (_attackCue == AudioCueId.None)
            {
                throw new System.InvalidOperationException(
                    "CreatureSoundPresentation2D не содержит Attack Cue.");
            }

            // A serialized enum can hold any integer, so IsDefined rejects values that are not
            // declared members.
            if (!System.Enum.IsDefined(typeof(CreatureAttackSoundMoment), _attackMoment))
            {
                throw new System.InvalidOperationException(
                    "Attack Sound Moment не поддерживается.");
            }

            if (_damageCue == AudioCueId.None)
            {
                throw new System.InvalidOperationException(
                    "CreatureSoundPresentation2D не содержит Damage Cue.");
            }

            if (_deathCue == AudioCueId.None)
            {
                throw new System.InvalidOperationException(
                    "CreatureSoundPresentation2D не содержит Death Cue.");
            }

            // The three combat cues must be pairwise distinct, and all three are required for
            // every creature.
            if (_attackCue == _damageCue || _attackCue == _deathCue || _damageCue == _deathCue)
            {
                throw new System.InvalidOperationException(
                    "Attack, Damage и Death должны использовать разные Audio Cue.");
            }

            EnsurePositiveFinite(_footstepInterval, nameof(_footstepInterval));

            // For non-player creatures the footstep cue is optional, but if set it must differ
            // from the combat cues. Jump, landing and dash may stay None there, and
            // ApplyMovementSound then skips them.
            if (_footstepCue != AudioCueId.None
                && (_attackCue == _footstepCue
                || _damageCue == _footstepCue
                || _deathCue == _footstepCue))
            {
                throw new System.InvalidOperationException(
                    "Footstep должен использовать отдельный Audio Cue.");
            }

            // Players need all four movement cues. The six comparisons below cover every pair of
            // the four, so all of them must be distinct.
            if (ownerRuntime is PlayerRuntime)
            {
                if (_jumpCue == AudioCueId.None)
                {
                    throw new System.InvalidOperationException(
                        "Player sound presentation не содержит Jump Cue.");
                }

                if (_landingCue == AudioCueId.None)
                {
                    throw new System.InvalidOperationException(
                        "Player sound presentation не содержит Landing Cue.");
                }

                if (_footstepCue == AudioCueId.None)
                {
                    throw new System.InvalidOperationException(
                        "Player sound presentation не содержит Footstep Cue.");
                }

                if (_dashCue == AudioCueId.None)
                {
                    throw new System.InvalidOperationException(
                        "Player sound presentation не содержит Dash Cue.");
                }

                if (_jumpCue == _landingCue
                    || _jumpCue == _footstepCue
                    || _jumpCue == _dashCue
                    || _landingCue == _footstepCue
                    || _landingCue == _dashCue
                    || _footstepCue == _dashCue)
                {
                    throw new System.InvalidOperationException(
                        "Jump, Landing, Footstep и Dash должны использовать разные Audio Cue.");
                }
            }
        }

        /// <summary>
        /// Применяет immutable frame и эмитирует новые Attack и Damage cues.
        /// </summary>
        public void ApplySimulationFrame(
            CreatureSimulationFrame frame,
            EntitySoundEmitter soundEmitter)
        {
            // The frame and an initialized emitter are preconditions; the checks throw instead of
            // playing nothing.
            if (!frame.IsInitialized)
            {
                throw new System.ArgumentException(
                    "Simulation frame должен быть инициализирован.",
                    nameof(frame));
            }

            if (soundEmitter == null)
            {
                throw new System.ArgumentNullException(nameof(soundEmitter));
            }

            if (!soundEmitter.IsInitialized)
            {
                throw new System.InvalidOperationException(
                    "Entity Sound Emitter должен быть инициализирован до применения Creature Sound Presentation.");
            }

            // Throws if any impact event targets another entity, carries invalid damage, or
            // repeats a lethal signal.
            ResolveDamageState(frame, out bool hasDirectDamage, out bool didDie);

            // Death takes priority: no attack, movement or damage cue plays in that frame.
            // Movement memory is cleared but the last attack id is kept.
            if (didDie)
            {
                ResetMovementState();
                soundEmitter.Play(_deathCue);
                return;
            }

            // Attack and movement cues play before the damage cue on a surviving frame.
            ApplyAttackSound(frame, soundEmitter);
            ApplyMovementSound(frame, soundEmitter);

            if (hasDirectDamage)
            {
                soundEmitter.Play(_damageCue);
            }
        }

        /// <summary>
        /// Сбрасывает transient state перед pool reuse.
        /// </summary>
        public void ResetForReuse()
        {
            // With _hasPresentedAttack false, the first attack after reuse plays even if its id
            // matches the one from before reuse.
            _lastPresentedAttackId = default;
            _hasPresentedAttack = false;
            ResetMovementState();
        }

        private void ApplyAttackSound(
            CreatureSimulationFrame frame,
            EntitySoundEmitter soundEmitter)
        {
            // Frames with no attack at the configured moment leave the last presented id
            // untouched.
            if (!TryResolveAttackId(frame, _attackMoment, out CreatureAttackId attackId))
            {
                return;
            }

            // An attack reported over several frames plays once. Only the most recent id is
            // remembered, so the sequence A, B, A plays three cues.
            if (_hasPresentedAttack && _lastPresentedAttackId == attackId)
            {
                return;
            }

            soundEmitter.Play(_attackCue);
            _lastPresentedAttackId = attackId;
            _hasPresentedAttack = true;
        }

        private void ApplyMovementSound(
            CreatureSimulationFrame frame,
            EntitySoundEmitter soundEmitter)
        {
            // On a dead frame the remembered state is cleared, so the next alive frame starts
            // fresh.
            if (!frame.IsAlive)
            {
                ResetMovementState();
                return;
            }

            bool currentGrounded = frame.BodyState.Contacts.IsGrounded;
            bool landed = false;

            // The first call after a reset only records the grounded state; no landing can fire on
            // it.
            if (!_hasGroundedState)
            {
                _wasGrounded = currentGrounded;
                _hasGroundedState = true;
            }
            else
            {
                // A landing is the change from airborne on the previous call to grounded now.
                landed = currentGrounded && !_wasGrounded;
                _wasGrounded = currentGrounded;
            }

            // Jump is not edge-detected: the cue plays on every call where JumpRequested is set.
            bool jumpRequested = frame.MotionIntent.JumpRequested;
            bool currentDashActive = frame.MotionIntent.IsDashActive;
            // Dash plays only on the rising edge of IsDashActive, not on every frame of the dash.
            bool dashStarted = currentDashActive && !_wasDashActive;
            _wasDashActive = currentDashActive;

            // The None checks matter for non-player creatures, where these cues are allowed to be
            // unset.
            if (landed && _landingCue != AudioCueId.None)
            {
                soundEmitter.Play(_landingCue);
            }

            if (jumpRequested && _jumpCue != AudioCueId.None)
            {
                soundEmitter.Play(_jumpCue);
            }

            if (dashStarted && _dashCue != AudioCueId.None)
            {
                soundEmitter.Play(_dashCue);
            }

            // A landing, jump or dash cue in this frame suppresses the footstep so the two sounds
            // don't stack.
            ApplyFootstepSound(
                frame,
                soundEmitter,
                currentGrounded,
                landed || jumpRequested || dashStarted);
        }

        private void ApplyFootstepSound(
            CreatureSimulationFrame frame,
            EntitySoundEmitter soundEmitter,
            bool isGrounded,
            bool suppressThisFrame)
        {
            // Without a footstep cue the timer is held at zero and nothing else runs.
            if (_footstepCue == AudioCueId.None)
            {
                _remainingFootstepTime = 0.0f;
                return;
            }

            // All five conditions are required: grounded, horizontal input, speed above the
            // minimum, not dashing, and no active hit reaction.
            bool movingGrounded = isGrounded
                && frame.MotionIntent.IsHorizontalMovementRequested
                && Mathf.Abs(frame.BodyState.LinearVelocity2D.X) > MinimumFootstepHorizontalSpeed
                && !frame.MotionIntent.IsDashActive
                && !frame.HitReactionState.IsActive;

            // Stopping or leaving the ground clears the timer, so the first step after walking
            // resumes plays at once.
            if (!movingGrounded)
            {
                _remainingFootstepTime = 0.0f;
                return;
            }

            // A suppressed frame restarts the full interval. For example, landing while running
            // with an interval of 0.35 delays the next footstep by 0.35 seconds of fixed steps.
            if (suppressThisFrame)
            {
                _remainingFootstepTime = _footstepInterval;
                return;
            }

            // The timer counts down by Time.fixedDeltaTime per call, so it matches real time only
            // with one call per fixed step. With an interval of 0.35 and a step of 0.02, 0.01
            // remains after 17 calls, and the 18th call clamps to zero and plays.
            if (_remainingFootstepTime > 0.0f)
            {
                _remainingFootstepTime = Mathf.Max(
                    0.0f,
                    _remainingFootstepTime - Time.fixedDeltaTime);

                if (_remainingFootstepTime > 0.0f)
                {
                    return;
                }
            }

            // This is reached either when the timer was already zero (the first step) or when it
            // just reached zero in this call.
            soundEmitter.Play(_footstepCue);
            _remainingFootstepTime = _footstepInterval;
        }

        private void ResetMovementState()
        {
            // Clears everything used for landing, dash and footstep detection; attack tracking is
            // handled in ResetForReuse.
            _hasGroundedState = false;
            _wasGrounded = false;
            _wasDashActive = false;
            _remainingFootstepTime = 0.0f;
        }

        private static bool TryResolveAttackId(
            CreatureSimulationFrame frame,
            CreatureAttackSoundMoment moment,
            out CreatureAttackId attackId)
        {
            attackId = default;

            // Factions other than Player and Enemy never produce an attack sound.
            if (frame.Faction == CreatureFaction.Player)
            {
                return TryResolvePlayerAttackId(frame, moment, out attackId);
            }

            if (frame.Faction == CreatureFaction.Enemy)
            {
                return TryResolveEnemyAttackId(frame, moment, out attackId);
            }

            return false;
        }

        private static bool TryResolvePlayerAttackId(
            CreatureSimulationFrame frame,
            CreatureAttackSoundMoment moment,
            out CreatureAttackId attackId)
        {
            attackId = default;

            // A player frame without a ranged weapon frame has no attack to present.
            if (!frame.HasPlayerRangedWeaponFrame)
            {
                return false;
            }

            PlayerRangedWeaponFrame weaponFrame = frame.PlayerRangedWeaponFrame;

            switch (moment)
            {
                // Committed reads the id from the attack snapshot; Released reads it from the shot
                // snapshot.
                case CreatureAttackSoundMoment.Committed:
                    if (!weaponFrame.HasCommittedAttack)
                    {
                        return false;
                    }

                    attackId = weaponFrame.AttackSnapshot.Attack.AttackId;
                    return true;

                case CreatureAttackSoundMoment.Released:
                    if (!weaponFrame.HasShot)
                    {
                        return false;
                    }

                    attackId = weaponFrame.ShotSnapshot.Attack.AttackId;
                    return true;

                // Reachable only with an undeclared moment, which ValidateConfiguration already
                // rejects.
                default:
                    throw new System.ArgumentOutOfRangeException(
                        nameof(moment),
                        moment,
                        "Attack Sound Moment не поддерживается.");
            }
        }

        private static bool TryResolveEnemyAttackId(
            CreatureSimulationFrame frame,
            CreatureAttackSoundMoment moment,
            out CreatureAttackId attackId)
        {
            attackId = default;

            // Weapon frames are tried in a fixed order: summoner, melee, thrower, ranged. The
            // first one present decides, even if it reports no attack.
            if (frame.HasEnemySummonerFrame)
            {
                return TryResolveRangedAttackId(
                    frame.EnemySummonerFrame.WeaponFrame,
                    moment,
                    out attackId);
            }

            if (frame.HasEnemyMeleeWeaponFrame)
            {
                return TryResolveMeleeAttackId(
                    frame.EnemyMeleeWeaponFrame,
                    moment,
                    out attackId);
            }

            if (frame.HasEnemyThrowerWeaponFrame)
            {
                return TryResolveThrowerAttackId(
                    frame.EnemyThrowerWeaponFrame,
                    moment,
                    out attackId);
            }

            // The ranged frame is the last fallback; an enemy with no weapon frame yields no
            // attack.
            return frame.HasEnemyRangedWeaponFrame
                && TryResolveRangedAttackId(
                    frame.EnemyRangedWeaponFrame,
                    moment,
                    out attackId);
        }

        private static bool TryResolveMeleeAttackId(
            EnemyMeleeWeaponFrame frame,
            CreatureAttackSoundMoment moment,
            out CreatureAttackId attackId)
        {
            attackId = default;

            // Melee has no release event, so any moment other than Committed yields no attack.
            if (moment != CreatureAttackSoundMoment.Committed || !frame.HasCommittedAttack)
            {
                return false;
            }

            attackId = frame.AttackSnapshot.Attack.AttackId;
            return true;
        }

        private static bool TryResolveRangedAttackId(
            EnemyRangedWeaponFrame frame,
            CreatureAttackSoundMoment moment,
            out CreatureAttackId attackId)
        {
            attackId = default;

            switch (moment)
            {
                case CreatureAttackSoundMoment.Committed:
                    if (!frame.HasCommittedAttack)
                    {
                        return false;
                    }

                    attackId = frame.AttackSnapshot.Attack.AttackId;
                    return true;

                case CreatureAttackSoundMoment.Released:
                    if (!frame.HasShot)
                    {
                        return false;
                    }

                    attackId = frame.ShotSnapshot.Attack.AttackId;
                    return true;

                default:
                    throw new System.ArgumentOutOfRangeException(
                        nameof(moment),
                        moment,
                        "Attack Sound Moment не поддерживается.");
            }
        }

        private static bool TryResolveThrowerAttackId(
            EnemyThrowerWeaponFrame frame,
            CreatureAttackSoundMoment moment,
            out CreatureAttackId attackId)
        {
            attackId = default;

            switch (moment)
            {
                case CreatureAttackSoundMoment.Committed:
                    if (!frame.HasCommittedAttack)
                    {
                        return false;
                    }

                    attackId = frame.AttackSnapshot.Attack.AttackId;
                    return true;

                case CreatureAttackSoundMoment.Released:
                    if (!frame.HasShot)
                    {
                        return false;
                    }

                    attackId = frame.ShotSnapshot.Attack.AttackId;
                    return true;

                default:
                    throw new System.ArgumentOutOfRangeException(
                        nameof(moment),
                        moment,
                        "Attack Sound Moment не поддерживается.");
            }
        }

        private static void ResolveDamageState(
            CreatureSimulationFrame frame,
            out bool hasDirectDamage,
            out bool didDie)
        {
            CreatureImpactFrame impactFrame = frame.ImpactFrame;

            hasDirectDamage = false;
            // A periodic-damage death seeds didDie, so an impact event that also reports a death
            // then throws as a duplicate lethal signal.
            didDie = impactFrame.DidDieFromPeriodicDamage;

            for (int index = 0; index < impactFrame.Count; index++)
            {
                CreatureImpactEvent impactEvent = impactFrame.GetAt(index);

                // Every impact event in the frame must target this frame's entity.
                if (impactEvent.TargetEntityId != frame.EntityId)
                {
                    throw new System.InvalidOperationException(
                        "Impact event относится к другой сущности.");
                }

                float appliedDamage = impactEvent.AppliedDamage;

                // NaN, infinity or negative damage throws instead of being treated as zero.
                if (!IsFinite(appliedDamage) || appliedDamage < 0.0f)
                {
                    throw new System.InvalidOperationException(
                        "Applied damage должен быть конечным и неотрицательным.");
                }

                // Periodic damage alone does not set hasDirectDamage; only impact events with
                // damage above the threshold do.
                if (appliedDamage > DamageEpsilon)
                {
                    hasDirectDamage = true;
                }

                // At most one lethal signal per frame is accepted, counting the periodic-damage
                // death.
                if (impactEvent.DidDie)
                {
                    if (didDie)
                    {
                        throw new System.InvalidOperationException(
                            "Simulation frame содержит несколько lethal signals для одной сущности.");
                    }

                    didDie = true;
                }
            }
        }

        private static void EnsurePositiveFinite(float value, string fieldName)
        {
            // Rejects zero, negative, NaN and both infinities.
            if (!IsFinite(value) || value <= 0.0f)
            {
                throw new System.InvalidOperationException(
                    $"Параметр '{fieldName}' должен быть конечным и положительным.");
            }
        }

        private static bool IsFinite(float value)
        {
            // True for every value except NaN and positive or negative infinity.
            return !float.IsNaN(value)
                && !float.IsInfinity(value);
        }
    }
}
