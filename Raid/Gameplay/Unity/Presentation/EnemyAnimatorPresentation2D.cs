/*
 * Drives an enemy's Unity Animator from creature simulation frames through two bools and three
 * triggers. ValidateConfiguration checks several things: the owner is an EnemyRuntime, this
 * component sits on the presentation root, the Animator is active inside the enemy's hierarchy,
 * and its controller exposes each parameter with the expected type. Initialize then records the
 * owner and resets the parameters. Each ApplySimulationFrame mirrors move intent and grounding
 * into the bools and pulses Jump, Attack and Hit when the frame calls for them. Attack fires once
 * per new attack id, so the last id is kept between frames until ResetForReuse clears it.
 */
using System;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Unity.Runtime;
using Raid.Gameplay.Weapons.EnemyMelee;
using Raid.Gameplay.Weapons.EnemyRanged;
using Raid.Gameplay.Weapons.EnemyThrower;
using UnityEngine;
using EntityId = Raid.Gameplay.Entities.EntityId;

namespace Raid.Gameplay.Unity.Presentation
{
    [DisallowMultipleComponent]
    public sealed class EnemyAnimatorPresentation2D : MonoBehaviour
    {
        /// <summary>
        /// Hashes are computed once and used for every Animator call; the matching name constants
        /// below serve only the error messages.
        /// </summary>
        private static readonly int HasMoveIntentParameterHash =
            Animator.StringToHash("HasMoveIntent");
        
        private static readonly int IsGroundedParameterHash =
            Animator.StringToHash("IsGrounded");
        
        private static readonly int JumpParameterHash =
            Animator.StringToHash("Jump");
        
        private static readonly int AttackParameterHash =
            Animator.StringToHash("Attack");
        
        private static readonly int HitParameterHash =
            Animator.StringToHash("Hit");

        /// <summary>
        /// Applied damage at or below this threshold does not count toward a hit.
        /// </summary>
        private const float DamageEpsilon = 0.0001f;
        
        private const string HasMoveIntentParameterName = "HasMoveIntent";
        
        private const string IsGroundedParameterName = "IsGrounded";
        
        private const string JumpParameterName = "Jump";
        
        private const string AttackParameterName = "Attack";
        
        private const string HitParameterName = "Hit";

        [SerializeField]
        private Animator _animator;

        private EntityId _ownerEntityId;
        
        /// <summary>
        /// Id of the attack that last pulsed the Attack trigger; default after Initialize and
        /// ResetForReuse.
        /// </summary>
        private CreatureAttackId _lastAttackId;
        
        private bool _isInitialized;

        public bool IsInitialized => _isInitialized;

        /// <summary>
        /// Throws on the first failed check and changes no state, so it can be called ahead of
        /// Initialize.
        /// </summary>
        public void ValidateConfiguration(
            PhysicsEntityRuntime ownerRuntime,
            Transform presentationRoot)
        {
            if (ownerRuntime == null)
            {
                throw new ArgumentNullException(nameof(ownerRuntime));
            }

            if (ownerRuntime is not EnemyRuntime)
            {
                throw new InvalidOperationException(
                    "EnemyAnimatorPresentation2D может использоваться только Enemy.");
            }

            if (presentationRoot == null)
            {
                throw new ArgumentNullException(nameof(presentationRoot));
            }

            if (transform != presentationRoot)
            {
                throw new InvalidOperationException(
                    "EnemyAnimatorPresentation2D должен находиться на корне Entity Presentation.");
            }

            if (_animator == null)
            {
                throw new InvalidOperationException("Animator врага не назначен.");
            }

            Transform animatorTransform = _animator.transform;
            Transform ownerTransform = ownerRuntime.transform;

            // The Animator may sit on the enemy's own transform or on any of its descendants.
            if (animatorTransform != ownerTransform
                && !animatorTransform.IsChildOf(ownerTransform))
            {
                throw new InvalidOperationException(
                    "Animator должен находиться внутри иерархии Enemy.");
            }

            // Both the Animator component and its GameObject must be active in the hierarchy when
            // configuration is checked.
            if (!_animator.enabled || !_animator.gameObject.activeInHierarchy)
            {
                throw new InvalidOperationException(
                    "Animator врага должен быть активен.");
            }

            if (_animator.runtimeAnimatorController == null)
            {
                throw new InvalidOperationException(
                    "Animator Controller врага не назначен.");
            }

            // Every parameter the frame handlers write is checked up front, so a controller that
            // lacks one fails here instead of during play.
            ValidateAnimatorParameter(
                HasMoveIntentParameterHash,
                AnimatorControllerParameterType.Bool,
                HasMoveIntentParameterName);

            ValidateAnimatorParameter(
                IsGroundedParameterHash,
                AnimatorControllerParameterType.Bool,
                IsGroundedParameterName);

            ValidateAnimatorParameter(
                JumpParameterHash,
                AnimatorControllerParameterType.Trigger,
                JumpParameterName);

            ValidateAnimatorParameter(
                AttackParameterHash,
                AnimatorControllerParameterType.Trigger,
                AttackParameterName);

            ValidateAnimatorParameter(
                HitParameterHash,
                AnimatorControllerParameterType.Trigger,
                HitParameterName);
        }

        public void Initialize(
            PhysicsEntityRuntime ownerRuntime,
            Transform presentationRoot)
        {
            if (_isInitialized)
            {
                throw new InvalidOperationException(
                    "EnemyAnimatorPresentation2D уже инициализирован.");
            }

            ValidateConfiguration(ownerRuntime, presentationRoot);

            if (!ownerRuntime.IsInitialized)
            {
                throw new InvalidOperationException(
                    "EnemyRuntime должен быть инициализирован до Animator presentation.");
            }

            // With the stored id cleared, the first attack seen after Initialize pulses unless its
            // id equals the default value.
            _ownerEntityId = ownerRuntime.EntityId;
            _lastAttackId = default;

            ResetAnimatorParameters();

            _isInitialized = true;
        }

        /// <summary>
        /// The frame must be initialized, belong to the owner and carry the Enemy faction;
        /// otherwise this throws before touching the Animator.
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

            if (frame.Faction != CreatureFaction.Enemy)
            {
                throw new InvalidOperationException(
                    "Animator presentation получил frame не Enemy faction.");
            }

            _animator.SetBool(
                HasMoveIntentParameterHash,
                frame.MotionIntent.IsHorizontalMovementRequested);

            _animator.SetBool(
                IsGroundedParameterHash,
                frame.BodyState.Contacts.IsGrounded);

            // Jump pulses on every frame that requests a jump, with no de-duplication across
            // frames.
            if (frame.MotionIntent.JumpRequested)
            {
                PulseTrigger(JumpParameterHash);
            }

            // Attack is de-duplicated by id, while Hit depends only on this frame's impacts.
            ApplyAttack(frame);

            if (HasDirectAppliedDamage(frame.ImpactFrame))
            {
                PulseTrigger(HitParameterHash);
            }
        }

        public void ResetForReuse()
        {
            EnsureInitialized();

            ResetAnimatorParameters();

            _ownerEntityId = default;
            _lastAttackId = default;
            _isInitialized = false;
        }

        /// <summary>
        /// Example: frames reporting attack ids 7, 7, 8 pulse Attack on the first and third only. A
        /// frame with no attack leaves the stored id untouched, so the sequence 7, none, 7 pulses
        /// just once.
        /// </summary>
        private void ApplyAttack(CreatureSimulationFrame frame)
        {
            if (!TryGetAttackId(frame, out CreatureAttackId attackId))
            {
                return;
            }

            if (attackId == _lastAttackId)
            {
                return;
            }

            _lastAttackId = attackId;

            PulseTrigger(AttackParameterHash);
        }

        /// <summary>
        /// Sources are tried in a fixed order: melee, ranged, thrower, then the summoner's ranged
        /// weapon frame, and the first to yield an id wins. A melee frame without a committed
        /// attack falls through to the next source.
        /// </summary>
        private static bool TryGetAttackId(
            CreatureSimulationFrame frame,
            out CreatureAttackId attackId)
        {
            if (frame.HasEnemyMeleeWeaponFrame)
            {
                EnemyMeleeWeaponFrame meleeFrame = frame.EnemyMeleeWeaponFrame;

                if (meleeFrame.HasCommittedAttack)
                {
                    attackId = meleeFrame.AttackSnapshot.Attack.AttackId;
                    return true;
                }
            }

            if (frame.HasEnemyRangedWeaponFrame
                && TryGetRangedAttackId(frame.EnemyRangedWeaponFrame, out attackId))
            {
                return true;
            }

            if (frame.HasEnemyThrowerWeaponFrame
                && TryGetThrowerAttackId(frame.EnemyThrowerWeaponFrame, out attackId))
            {
                return true;
            }

            if (frame.HasEnemySummonerFrame
                && TryGetRangedAttackId(frame.EnemySummonerFrame.WeaponFrame, out attackId))
            {
                return true;
            }

            attackId = default;
            return false;
        }

        /// <summary>
        /// A committed attack takes priority over a shot when the frame has both.
        /// </summary>
        private static bool TryGetRangedAttackId(
            EnemyRangedWeaponFrame weaponFrame,
            out CreatureAttackId attackId)
        {
            if (weaponFrame.HasCommittedAttack)
            {
                attackId = weaponFrame.AttackSnapshot.Attack.AttackId;
                return true;
            }

            if (weaponFrame.HasShot)
            {
                attackId = weaponFrame.ShotSnapshot.Attack.AttackId;
                return true;
            }

            attackId = default;
            return false;
        }

        private static bool TryGetThrowerAttackId(
            EnemyThrowerWeaponFrame weaponFrame,
            out CreatureAttackId attackId)
        {
            if (weaponFrame.HasCommittedAttack)
            {
                attackId = weaponFrame.AttackSnapshot.Attack.AttackId;
                return true;
            }

            if (weaponFrame.HasShot)
            {
                attackId = weaponFrame.ShotSnapshot.Attack.AttackId;
                return true;
            }

            attackId = default;
            return false;
        }

        /// <summary>
        /// Returns true only when at least one impact applied more than DamageEpsilon and no impact
        /// in the frame killed the owner, so a killing blow never pulses Hit. Example: impacts of
        /// 0.00005 and 3 with no death give true, the same with either marked DidDie give false,
        /// and no impacts give false.
        /// </summary>
        private bool HasDirectAppliedDamage(CreatureImpactFrame impactFrame)
        {
            bool hasPositiveDamage = false;
            bool hasDeath = false;

            for (int i = 0; i < impactFrame.Count; i++)
            {
                CreatureImpactEvent impact = impactFrame.GetAt(i);

                // Every impact must target the owner and carry finite, non-negative damage; a
                // violation throws even after a qualifying hit has already been found.
                if (impact.TargetEntityId != _ownerEntityId)
                {
                    throw new InvalidOperationException(
                        "Impact event относится к другой сущности.");
                }

                float appliedDamage = impact.AppliedDamage;

                if (!IsFinite(appliedDamage) || appliedDamage < 0f)
                {
                    throw new InvalidOperationException(
                        "Applied damage должен быть конечным и неотрицательным.");
                }

                if (appliedDamage > DamageEpsilon)
                {
                    hasPositiveDamage = true;
                }

                if (impact.DidDie)
                {
                    hasDeath = true;
                }
            }

            return hasPositiveDamage && !hasDeath;
        }

        /// <summary>
        /// Neutral state: no move intent, grounded, and no trigger pending.
        /// </summary>
        private void ResetAnimatorParameters()
        {
            _animator.SetBool(HasMoveIntentParameterHash, false);
            _animator.SetBool(IsGroundedParameterHash, true);

            _animator.ResetTrigger(JumpParameterHash);
            _animator.ResetTrigger(AttackParameterHash);
            _animator.ResetTrigger(HitParameterHash);
        }

        /// <summary>
        /// Clearing the trigger before setting it leaves it set regardless of whether an earlier
        /// pulse was still unconsumed.
        /// </summary>
        private void PulseTrigger(int parameterHash)
        {
            _animator.ResetTrigger(parameterHash);
            _animator.SetTrigger(parameterHash);
        }

        /// <summary>
        /// Scans the controller's parameters linearly by name hash and throws if the name exists
        /// with another type or is absent.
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
                        $"Animator parameter '{parameterName}' имеет тип {parameter.type}, ожидался {expectedType}.");
                }

                return;
            }

            throw new InvalidOperationException(
                $"Animator parameter '{parameterName}' не найден.");
        }

        private void EnsureInitialized()
        {
            if (!_isInitialized)
            {
                throw new InvalidOperationException(
                    "EnemyAnimatorPresentation2D не инициализирован.");
            }
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
