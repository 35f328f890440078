/*
 * Turns a trigger collider on an enemy into contact damage against the player. Setup code calls
 * ValidateConfiguration or Bind to check where the collider sits, its trigger mode, its rigidbody
 * and its layer. Bind also stores the owning enemy, the attack definition and the input sink, and
 * ResetForReuse drops them again. While bound and enabled, OnTriggerEnter2D resolves a touching
 * collider to a PlayerRuntime and, on that player's first overlapping collider, submits one hit
 * observation. The overlap set and the active player are shared by the enter and exit callbacks,
 * so one continuous touch yields one hit until every collider of that player has left.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Definitions;
using Raid.Gameplay.Unity.Input;
using Raid.Gameplay.Unity.Physics;
using Raid.Gameplay.Unity.Runtime;

namespace Raid.Gameplay.Unity.Combat
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Collider2D))]
    public sealed class EnemyContactAttackTrigger2D : MonoBehaviour
    {
        /// <summary>
        /// Below this absolute horizontal gap between the enemy and player bodies, the positions
        /// count as equal and the player's velocity picks the knockback side.
        /// </summary>
        private const float MinimumHorizontalDelta = 0.0001f;
        /// <summary>
        /// Below this absolute player horizontal speed, the fallback direction +1 is used.
        /// </summary>
        private const float MinimumHorizontalVelocity = 0.0001f;

        /// <summary>
        /// Ids of the active player's colliders now inside the trigger. A hit is submitted only
        /// when this set goes from empty to one entry, and the active player is cleared when the
        /// set empties again.
        /// </summary>
        private readonly HashSet<UnityEngine.EntityId> _overlappingColliderIds = new HashSet<UnityEngine.EntityId>();

        [SerializeField]
        private Collider2D _triggerCollider;

        private EnemyRuntime _ownerRuntime;
        /// <summary>
        /// The one player tracked for the current contact; overlaps from any other player are
        /// ignored until this is cleared.
        /// </summary>
        private PlayerRuntime _activePlayerRuntime;
        private IGameplayRuntimeInputSink _runtimeInputs;
        private EnemyContactAttackDefinition _definition;
        /// <summary>
        /// Gates SetDamageEnabled and IsDamageEnabled. _isDamageEnabled is set to true by Bind and
        /// counts only while this is true.
        /// </summary>
        private bool _isBound;
        private bool _isDamageEnabled;

        public Collider2D TriggerCollider => _triggerCollider;

        public bool IsBound => _isBound;

        /// <summary>
        /// Reports false whenever the trigger is unbound, so enter callbacks that arrive after
        /// ResetForReuse do nothing.
        /// </summary>
        public bool IsDamageEnabled => _isBound && _isDamageEnabled;

        /// <summary>
        /// Throws on the first rule that fails. The collider must be set, sit on this GameObject,
        /// be enabled and be a trigger. This object must be a strict descendant of the enemy, the
        /// trigger's attached Rigidbody2D must be the enemy's own, and the layer must be the one
        /// registered as EnemyDamage.
        /// </summary>
        public void ValidateConfiguration(EnemyRuntime ownerRuntime)
        {
            if (ownerRuntime == null)
            {
                throw new ArgumentNullException(nameof(ownerRuntime));
            }

            if (_triggerCollider == null)
            {
                throw new InvalidOperationException("EnemyContactAttackTrigger2D не содержит ссылку на Collider2D.");
            }

            if (_triggerCollider.gameObject != gameObject)
            {
                throw new InvalidOperationException("Contact attack Collider2D должен находиться на том же GameObject, что и trigger-компонент.");
            }

            Transform enemyTransform = ownerRuntime.transform;
            // IsChildOf is also true for the transform itself, so the equality test is what
            // rejects a trigger placed on the enemy root.
            if (transform == enemyTransform || !transform.IsChildOf(enemyTransform))
            {
                throw new InvalidOperationException("Contact attack trigger должен быть дочерним объектом EnemyRuntime.");
            }

            if (!_triggerCollider.enabled)
            {
                throw new InvalidOperationException("Contact attack Collider2D должен быть включён.");
            }

            if (!_triggerCollider.isTrigger)
            {
                throw new InvalidOperationException("Contact attack Collider2D должен работать в режиме trigger.");
            }

            Rigidbody2D ownerRigidbody = ownerRuntime.Rigidbody;
            if (ownerRigidbody == null)
            {
                throw new InvalidOperationException("EnemyRuntime не содержит Rigidbody2D.");
            }

            // A child collider with its own Rigidbody2D reports that body as attachedRigidbody and
            // is rejected here.
            if (_triggerCollider.attachedRigidbody != ownerRigidbody)
            {
                throw new InvalidOperationException("Contact attack Collider2D должен быть связан с Rigidbody2D корневого EnemyRuntime.");
            }

            int enemyDamageLayer = GameplayPhysicsLayers.GetRequiredLayer("EnemyDamage");
            if (gameObject.layer != enemyDamageLayer)
            {
                throw new InvalidOperationException("Contact attack trigger должен использовать layer 'EnemyDamage'.");
            }
        }

        /// <summary>
        /// Binding a trigger that is already bound throws, so callers must call ResetForReuse
        /// between enemies. The definition is checked through its IsInitialized flag rather than
        /// against null.
        /// </summary>
        public void Bind(
            EnemyRuntime ownerRuntime,
            EnemyContactAttackDefinition definition,
            IGameplayRuntimeInputSink runtimeInputs)
        {
            if (_isBound)
            {
                throw new InvalidOperationException("EnemyContactAttackTrigger2D уже связан с активным врагом.");
            }

            if (ownerRuntime == null)
            {
                throw new ArgumentNullException(nameof(ownerRuntime));
            }

            if (!ownerRuntime.IsInitialized)
            {
                throw new InvalidOperationException("EnemyRuntime должен быть инициализирован до binding контактной trigger-зоны.");
            }

            if (!definition.IsInitialized)
            {
                throw new ArgumentException("Contact attack definition должен быть инициализирован.", nameof(definition));
            }

            if (runtimeInputs == null)
            {
                throw new ArgumentNullException(nameof(runtimeInputs));
            }

            // Validation and clearing run before any field is assigned, so a failing check leaves
            // the trigger unbound and holding no partial references.
            ValidateConfiguration(ownerRuntime);
            ClearContactState();

            _ownerRuntime = ownerRuntime;
            _definition = definition;
            _runtimeInputs = runtimeInputs;
            _isDamageEnabled = true;
            _isBound = true;
        }

        /// <summary>
        /// Returns the trigger to the unbound state so another enemy can bind it. Every step only
        /// clears, so calling it on an unbound trigger just clears again.
        /// </summary>
        public void ResetForReuse()
        {
            ClearContactState();
            _ownerRuntime = null;
            _runtimeInputs = null;
            _definition = default;
            _isDamageEnabled = false;
            _isBound = false;
        }

        /// <summary>
        /// Passing the current value does nothing. Disabling forgets tracked contacts, so a player
        /// still standing in the trigger when damage is re-enabled is hit only after a new
        /// OnTriggerEnter2D for one of its colliders.
        /// </summary>
        public void SetDamageEnabled(bool isEnabled)
        {
            if (!_isBound)
            {
                throw new InvalidOperationException(
                    "Contact attack trigger должен быть связан с активным врагом до изменения состояния урона.");
            }

            if (_isDamageEnabled == isEnabled)
            {
                return;
            }

            _isDamageEnabled = isEnabled;
            if (!isEnabled)
            {
                ClearContactState();
            }
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            if (!IsDamageEnabled || other == null)
            {
                return;
            }

            PlayerRuntime playerRuntime = ResolvePlayerRuntime(other);
            // Colliders without an attached Rigidbody2D that carries a PlayerRuntime, and
            // colliders of an uninitialized player, never start tracking.
            if (playerRuntime == null || !playerRuntime.IsInitialized)
            {
                return;
            }

            // Один враг может одновременно касаться нескольких коллайдеров одного и того же игрока.
            // Сопровождаем только одну активную цель, пока не выйдут все её коллайдеры.
            if (_activePlayerRuntime != null && !ReferenceEquals(_activePlayerRuntime, playerRuntime))
            {
                return;
            }

            UnityEngine.EntityId colliderInstanceId = other.GetEntityId();
            // A repeated enter for an id already in the set submits nothing.
            if (!_overlappingColliderIds.Add(colliderInstanceId))
            {
                return;
            }

            // Example: a player's body and feet colliders enter one after another and Count goes 1
            // then 2. Only the first enter submits a hit, and both colliders must exit before
            // another hit can happen.
            bool firstOverlapForTarget = _overlappingColliderIds.Count == 1;
            _activePlayerRuntime = playerRuntime;
            if (!firstOverlapForTarget)
            {
                return;
            }

            // If submission throws, the entering collider is untracked again and the active player
            // is cleared when nothing else overlaps, so a later enter can retry. The exception is
            // then rethrown.
            try
            {
                SubmitContactObservation(playerRuntime);
            }
            catch
            {
                _overlappingColliderIds.Remove(colliderInstanceId);
                if (_overlappingColliderIds.Count == 0)
                {
                    _activePlayerRuntime = null;
                }

                throw;
            }
        }

        private void OnTriggerExit2D(Collider2D other)
        {
            // Exits are processed even while damage is disabled; they only shrink tracking for the
            // active player.
            if (other == null || _activePlayerRuntime == null)
            {
                return;
            }

            PlayerRuntime playerRuntime = ResolvePlayerRuntime(other);
            // Exits from colliders that resolve to a different player, or to no player at all, are
            // ignored.
            if (!ReferenceEquals(playerRuntime, _activePlayerRuntime))
            {
                return;
            }

            _overlappingColliderIds.Remove(other.GetEntityId());
            if (_overlappingColliderIds.Count == 0)
            {
                _activePlayerRuntime = null;
            }
        }

        /// <summary>
        /// Disabling the component forgets tracked contacts but leaves the binding and the damage
        /// flag unchanged.
        /// </summary>
        private void OnDisable()
        {
            ClearContactState();
        }

        /// <summary>
        /// Builds a fresh attack id for each contact, credited to the enemy faction with the
        /// definition's damage, knockback speed and hit stun under the standard damage policy. The
        /// observation is handed to the input sink; nothing is applied to the player here.
        /// </summary>
        private void SubmitContactObservation(PlayerRuntime playerRuntime)
        {
            CreatureHitDirection2D hitDirection = CreateHitDirection(playerRuntime);

            var attackPayload = new CreatureAttackPayload(
                new CreatureAttackId(Guid.NewGuid()),
                _ownerRuntime.EntityId,
                CreatureFaction.Enemy,
                playerRuntime.EntityId,
                _definition.Damage,
                _definition.BaseKnockbackVelocity,
                false,
                _definition.HitStunDuration,
                default,
                CreatureDamagePolicy.Standard,
                null);

            var hitObservation = new CreatureHitObservation(
                attackPayload,
                playerRuntime.EntityId,
                hitDirection);

            _runtimeInputs.SubmitHitObservation(hitObservation);
        }

        /// <summary>
        /// Turns the definition's knockback angle in degrees into a direction whose horizontal sign
        /// points away from the enemy. Example: at 30 degrees with the player on the right the
        /// result is about (0.866, 0.5), and on the left about (-0.866, 0.5); the vertical part is
        /// the same on both sides.
        /// </summary>
        private CreatureHitDirection2D CreateHitDirection(PlayerRuntime playerRuntime)
        {
            float horizontalDirection = ResolveHorizontalDirection(playerRuntime);
            float angle = _definition.KnockbackAngleDegrees * Mathf.Deg2Rad;
            float x = horizontalDirection * Mathf.Cos(angle);
            float y = Mathf.Sin(angle);
            return new CreatureHitDirection2D(x, y);
        }

        private static PlayerRuntime ResolvePlayerRuntime(Collider2D collider)
        {
            // The lookup goes through attachedRigidbody, so the player's child colliders resolve
            // to the PlayerRuntime on the body's GameObject. A collider with no Rigidbody2D yields
            // null.
            Rigidbody2D attachedRigidbody = collider.attachedRigidbody;
            if (attachedRigidbody == null)
            {
                return null;
            }

            return attachedRigidbody.GetComponent<PlayerRuntime>();
        }

        private void ClearContactState()
        {
            _overlappingColliderIds.Clear();
            _activePlayerRuntime = null;
        }

        /// <summary>
        /// Returns +1 or -1. When the bodies are at least MinimumHorizontalDelta apart, the result
        /// is the player's side of the enemy; otherwise it is the opposite of the player's
        /// horizontal velocity; otherwise it is +1. Example: enemy x 2.0 and player x 1.5 give a
        /// delta of -0.5 and so -1. With equal x and player velocity +3 the result is -1, which
        /// pushes the player back against its motion.
        /// </summary>
        private float ResolveHorizontalDirection(PlayerRuntime playerRuntime)
        {
            float enemyX = _ownerRuntime.Rigidbody.position.x;
            float deltaX = playerRuntime.Rigidbody.position.x - enemyX;
            if (Mathf.Abs(deltaX) >= MinimumHorizontalDelta)
            {
                return deltaX > 0f ? 1f : -1f;
            }

            float velocityX = playerRuntime.Rigidbody.linearVelocity.x;
            if (Mathf.Abs(velocityX) >= MinimumHorizontalVelocity)
            {
                return velocityX > 0f ? -1f : 1f;
            }

            return 1f;
        }
    }
}
