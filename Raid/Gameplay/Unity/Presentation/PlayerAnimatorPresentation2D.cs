/*
 * Drives the player's Unity Animator from per-tick creature simulation frames. Initialize first
 * checks where the component and Animator sit and that the controller exposes each expected
 * parameter with the expected type, then records the owner entity id and resets the Animator to a
 * grounded idle baseline. After that, each ApplySimulationFrame overwrites the bool and float
 * parameters from the frame and turns events into trigger pulses: jump requests, a new primary
 * attack id, the laser starting to engage, and damage that did not kill. The last primary attack
 * id and the previous laser state persist between frames so those triggers fire once per attack
 * rather than on every frame. ResetForReuse clears all of this, and Initialize must run again
 * before more frames are applied.
 */
using System;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Unity.Runtime;
using Raid.Gameplay.Weapons.PlayerLaser;
using Raid.Gameplay.Weapons.PlayerRanged;
using UnityEngine;
using EntityId = Raid.Gameplay.Entities.EntityId;

namespace Raid.Gameplay.Unity.Presentation
{
    [DisallowMultipleComponent]
    public sealed class PlayerAnimatorPresentation2D : MonoBehaviour
    {
        /// <summary>
        /// Hashes are computed once so the per-frame Set calls skip string lookups; the matching
        /// name constants below are used only to build error messages.
        /// </summary>
        static readonly int JumpParameterHash = Animator.StringToHash("Jump");
        static readonly int PrimaryAttackParameterHash = Animator.StringToHash("PrimaryAttack");
        static readonly int SecondaryAttackParameterHash = Animator.StringToHash("SecondaryAttack");
        static readonly int HitParameterHash = Animator.StringToHash("Hit");
        static readonly int IsGroundedParameterHash = Animator.StringToHash("IsGrounded");
        static readonly int VerticalSpeedParameterHash = Animator.StringToHash("VerticalSpeed");
        static readonly int HasMoveIntentParameterHash = Animator.StringToHash("HasMoveIntent");
        static readonly int IsDashingParameterHash = Animator.StringToHash("IsDashing");

        /// <summary>
        /// Applied damage at or below this threshold does not count as a hit, so an event with
        /// 0.00005 damage never pulses Hit.
        /// </summary>
        const float DamageEpsilon = 0.0001f;
        const string HasMoveIntentParameterName = "HasMoveIntent";
        const string IsDashingParameterName = "IsDashing";
        const string JumpParameterName = "Jump";
        const string PrimaryAttackParameterName = "PrimaryAttack";
        const string SecondaryAttackParameterName = "SecondaryAttack";
        const string HitParameterName = "Hit";
        const string IsGroundedParameterName = "IsGrounded";
        const string VerticalSpeedParameterName = "VerticalSpeed";

        [SerializeField] private Animator _animator;

        private EntityId _ownerEntityId;
        /// <summary>
        /// Id of the last primary attack that pulsed the trigger. Each frame's attack id is
        /// compared with it, so an attack that stays committed across several frames pulses only
        /// once.
        /// </summary>
        private CreatureAttackId _lastPrimaryAttackId;
        /// <summary>
        /// Whether the laser was Preparing or Active on the previous frame. Used to detect the
        /// rising edge into those phases.
        /// </summary>
        private bool _wasLaserEngaged;
        private bool _isInitialized;

        public bool IsInitialized => _isInitialized;

        /// <summary>
        /// Throws on the first failed check, in order: owner null or not a PlayerRuntime, missing
        /// root, component not on the root, Animator unassigned, outside the owner hierarchy,
        /// inactive, without a controller, then each parameter. Initialize calls it, and it can
        /// also be called alone.
        /// </summary>
        public void ValidateConfiguration(PhysicsEntityRuntime ownerRuntime, Transform presentationRoot)
        {
            if (ownerRuntime == null)
            {
                throw new ArgumentNullException(nameof(ownerRuntime));
            }

            if (!(ownerRuntime is PlayerRuntime))
            {
                throw new InvalidOperationException("PlayerAnimatorPresentation2D может использоваться только Player.");
            }

            if (presentationRoot == null)
            {
                throw new ArgumentNullException(nameof(presentationRoot));
            }

            // The component must be on the presentation root itself. Being on a child of the root
            // fails this check.
            if (transform != presentationRoot)
            {
                throw new InvalidOperationException(
                    "PlayerAnimatorPresentation2D должен находиться на корне Entity Presentation.");
            }

            if (_animator == null)
            {
                throw new InvalidOperationException("Animator игрока не назначен.");
            }

            Transform animatorTransform = _animator.transform;
            Transform ownerTransform = ownerRuntime.transform;

            // The Animator may be on the owner's own object or on any object below it.
            if (animatorTransform != ownerTransform && !animatorTransform.IsChildOf(ownerTransform))
            {
                throw new InvalidOperationException("Animator должен находиться внутри иерархии Player.");
            }

            if (!_animator.enabled || !_animator.gameObject.activeInHierarchy)
            {
                throw new InvalidOperationException("Animator игрока должен быть активен.");
            }

            if (_animator.runtimeAnimatorController == null)
            {
                throw new InvalidOperationException("Animator Controller игрока не назначен.");
            }

            // Each parameter must exist with exactly this type, so a mismatched controller fails
            // during setup instead of when the first frame is applied.
            ValidateAnimatorParameter(
                HasMoveIntentParameterHash,
                AnimatorControllerParameterType.Bool,
                HasMoveIntentParameterName);

            ValidateAnimatorParameter(
                IsDashingParameterHash,
                AnimatorControllerParameterType.Bool,
                IsDashingParameterName);

            ValidateAnimatorParameter(
                JumpParameterHash,
                AnimatorControllerParameterType.Trigger,
                JumpParameterName);

            ValidateAnimatorParameter(
                PrimaryAttackParameterHash,
                AnimatorControllerParameterType.Trigger,
                PrimaryAttackParameterName);

            ValidateAnimatorParameter(
                SecondaryAttackParameterHash,
                AnimatorControllerParameterType.Trigger,
                SecondaryAttackParameterName);

            ValidateAnimatorParameter(
                HitParameterHash,
                AnimatorControllerParameterType.Trigger,
                HitParameterName);

            ValidateAnimatorParameter(
                HasMoveIntentParameterHash,
                AnimatorControllerParameterType.Bool,
                HasMoveIntentParameterName);

            ValidateAnimatorParameter(
                IsGroundedParameterHash,
                AnimatorControllerParameterType.Bool,
                IsGroundedParameterName);

            ValidateAnimatorParameter(
                VerticalSpeedParameterHash,
                AnimatorControllerParameterType.Float,
                VerticalSpeedParameterName);

            ValidateAnimatorParameter(
                IsDashingParameterHash,
                AnimatorControllerParameterType.Bool,
                IsDashingParameterName);
        }

        /// <summary>
        /// Fails if called twice. ValidateConfiguration runs before the owner's IsInitialized is
        /// read, so a null or non-player owner is rejected first. The owner must already be
        /// initialized because its EntityId is captured here and every later frame and impact event
        /// is checked against it.
        /// </summary>
        public void Initialize(PhysicsEntityRuntime ownerRuntime, Transform presentationRoot)
        {
            if (_isInitialized)
            {
                throw new InvalidOperationException("PlayerAnimatorPresentation2D уже инициализирован.");
            }

            ValidateConfiguration(ownerRuntime, presentationRoot);

            if (!ownerRuntime.IsInitialized)
            {
                throw new InvalidOperationException(
                    "PlayerRuntime должен быть инициализирован до Animator presentation.");
            }

            _ownerEntityId = ownerRuntime.EntityId;
            _lastPrimaryAttackId = default;
            _wasLaserEngaged = false;

            // Clears any queued triggers and sets the grounded idle baseline before the first
            // frame arrives.
            ResetAnimatorParameters();

            _isInitialized = true;
        }

        /// <summary>
        /// Rejects a frame that is uninitialized, belongs to another entity, or is not of the
        /// Player faction. The four continuous parameters are overwritten on every call, so they
        /// always reflect the latest frame. Triggers are pulsed only when an event is detected.
        /// </summary>
        public void ApplySimulationFrame(CreatureSimulationFrame frame)
        {
            EnsureInitialized();

            if (!frame.IsInitialized)
            {
                throw new ArgumentException(
                    "Simulation frame должен быть инициализирован.",
                    nameof(frame));
            }

            if (frame.EntityId != _ownerEntityId)
            {
                throw new InvalidOperationException(
                    "Animator presentation получил frame другой сущности.");
            }

            if (frame.Faction != CreatureFaction.Player)
            {
                throw new InvalidOperationException(
                    "Animator presentation получил frame не Player faction.");
            }

            _animator.SetBool(
                HasMoveIntentParameterHash,
                frame.MotionIntent.IsHorizontalMovementRequested);

            _animator.SetBool(
                IsGroundedParameterHash,
                frame.BodyState.Contacts.IsGrounded);

            _animator.SetFloat(
                VerticalSpeedParameterHash,
                frame.BodyState.LinearVelocity2D.Y);

            _animator.SetBool(
                IsDashingParameterHash,
                frame.MotionIntent.IsDashActive);

            // Unlike the attacks, a jump pulses on every frame where JumpRequested is true. There
            // is no per-jump deduplication.
            if (frame.MotionIntent.JumpRequested)
            {
                PulseTrigger(JumpParameterHash);
            }

            // Several triggers can be pulsed in the same frame: jump, both attacks and hit are
            // evaluated independently.
            ApplyPrimaryAttack(frame);
            ApplySecondaryAttack(frame);

            if (HasDirectAppliedDamage(frame.ImpactFrame))
            {
                PulseTrigger(HitParameterHash);
            }
        }

        /// <summary>
        /// Only valid after Initialize. The Animator goes back to its baseline, and the owner id
        /// and edge state are cleared. The component then counts as uninitialized, so
        /// ApplySimulationFrame throws until Initialize is called again.
        /// </summary>
        public void ResetForReuse()
        {
            EnsureInitialized();

            ResetAnimatorParameters();

            _ownerEntityId = default;
            _lastPrimaryAttackId = default;
            _wasLaserEngaged = false;
            _isInitialized = false;
        }

        /// <summary>
        /// A missing weapon frame or an absent attack returns early and leaves _lastPrimaryAttackId
        /// unchanged. For example, frames carrying attack id A, then none, then A again pulse only
        /// once.
        /// </summary>
        private void ApplyPrimaryAttack(CreatureSimulationFrame frame)
        {
            if (!frame.HasPlayerRangedWeaponFrame)
            {
                return;
            }

            PlayerRangedWeaponFrame weaponFrame =
                frame.PlayerRangedWeaponFrame;

            if (!TryGetPrimaryAttackId(
                    weaponFrame,
                    out CreatureAttackId attackId))
            {
                return;
            }

            if (attackId == _lastPrimaryAttackId)
            {
                return;
            }

            _lastPrimaryAttackId = attackId;
            PulseTrigger(PrimaryAttackParameterHash);
        }

        /// <summary>
        /// When no laser weapon frame is present, the edge state resets, so the next engaged frame
        /// fires again. Example: Idle to Preparing pulses, Preparing to Active does not, and Active
        /// to no frame to Preparing pulses again.
        /// </summary>
        private void ApplySecondaryAttack(CreatureSimulationFrame frame)
        {
            if (!frame.HasPlayerLaserWeaponFrame)
            {
                _wasLaserEngaged = false;
                return;
            }

            PlayerLaserWeaponFrame weaponFrame =
                frame.PlayerLaserWeaponFrame;

            bool isLaserEngaged =
                weaponFrame.Phase == PlayerLaserWeaponPhase.Preparing ||
                weaponFrame.Phase == PlayerLaserWeaponPhase.Active;

            if (isLaserEngaged && !_wasLaserEngaged)
            {
                PulseTrigger(SecondaryAttackParameterHash);
            }

            _wasLaserEngaged = isLaserEngaged;
        }

        /// <summary>
        /// If the weapon frame has both, the committed attack's id wins over the shot's id.
        /// </summary>
        private static bool TryGetPrimaryAttackId(
            PlayerRangedWeaponFrame weaponFrame,
            out CreatureAttackId attackId)
        {
            if (weaponFrame.HasCommittedAttack)
            {
                attackId =
                    weaponFrame.AttackSnapshot.Attack.AttackId;

                return true;
            }

            if (weaponFrame.HasShot)
            {
                attackId =
                    weaponFrame.ShotSnapshot.Attack.AttackId;

                return true;
            }

            attackId = default;
            return false;
        }

        /// <summary>
        /// Every event must target the owner, and its applied damage must be finite and
        /// non-negative, otherwise this throws. The loop does not stop early, so all events are
        /// checked. Returns true only if some event exceeds the epsilon and no event reports a
        /// death. Example: events with damage 5 and 3, where the second has DidDie, return false,
        /// so a lethal frame does not pulse Hit.
        /// </summary>
        private bool HasDirectAppliedDamage(CreatureImpactFrame impactFrame)
        {
            bool hasDamage = false;
            bool hasDeath = false;

            for (int eventIndex = 0;
                 eventIndex < impactFrame.Count;
                 eventIndex++)
            {
                CreatureImpactEvent impactEvent =
                    impactFrame.GetAt(eventIndex);

                if (impactEvent.TargetEntityId != _ownerEntityId)
                {
                    throw new InvalidOperationException(
                        "Impact event относится к другой сущности.");
                }

                float appliedDamage =
                    impactEvent.AppliedDamage;

                if (!IsFinite(appliedDamage) ||
                    appliedDamage < 0.0f)
                {
                    throw new InvalidOperationException(
                        "Applied damage должен быть конечным и неотрицательным.");
                }

                if (appliedDamage > DamageEpsilon)
                {
                    hasDamage = true;
                }

                if (impactEvent.DidDie)
                {
                    hasDeath = true;
                }
            }

            return hasDamage && !hasDeath;
        }

        /// <summary>
        /// Baseline: grounded, no movement, no dash, zero vertical speed, and all four triggers
        /// cleared.
        /// </summary>
        private void ResetAnimatorParameters()
        {
            _animator.SetBool(HasMoveIntentParameterHash, false);
            _animator.SetBool(IsGroundedParameterHash, true);
            _animator.SetFloat(VerticalSpeedParameterHash, 0.0f);
            _animator.SetBool(IsDashingParameterHash, false);

            _animator.ResetTrigger(JumpParameterHash);
            _animator.ResetTrigger(PrimaryAttackParameterHash);
            _animator.ResetTrigger(SecondaryAttackParameterHash);
            _animator.ResetTrigger(HitParameterHash);
        }

        /// <summary>
        /// The trigger is cleared and then set, so it ends up set whatever its prior state was. It
        /// stays pending until a transition consumes it or it is reset.
        /// </summary>
        private void PulseTrigger(int parameterHash)
        {
            _animator.ResetTrigger(parameterHash);
            _animator.SetTrigger(parameterHash);
        }

        /// <summary>
        /// Scans the controller parameters linearly and matches by hash. A match with the wrong
        /// type throws, and no match at all also throws.
        /// </summary>
        private void ValidateAnimatorParameter(
            int parameterHash,
            AnimatorControllerParameterType expectedType,
            string parameterName)
        {
            foreach (AnimatorControllerParameter parameter in _animator.parameters)
            {
                if (parameter.nameHash != parameterHash)
                {
                    continue;
                }

                if (parameter.type != expectedType)
                {
                    throw new InvalidOperationException(
                        $"Animator parameter '{parameterName}' имеет неверный тип.");
                }

                return;
            }

            throw new InvalidOperationException(
                $"Animator не содержит parameter '{parameterName}'.");
        }

        private void EnsureInitialized()
        {
            if (!_isInitialized)
            {
                throw new InvalidOperationException(
                    "PlayerAnimatorPresentation2D не был инициализирован.");
            }
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
