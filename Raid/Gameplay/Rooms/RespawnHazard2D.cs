/*
 * Routes creatures that enter a 2D trigger by faction. A resolved player is sent back to a
 * checkpoint through the scene's PlayerSpawner, and a resolved enemy gets a hit observation
 * carrying float.MaxValue damage. Awake checks that the trigger collider, spawner and optional
 * respawn point all belong to the component's own scene. Trigger contacts are ignored until
 * BindRuntime supplies the input sink and builds a collider resolver. UnbindRuntime clears both
 * and makes the hazard inert again, and a second BindRuntime without unbinding first throws.
 */
using System;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Observations;
using Raid.Gameplay.Unity.Combat;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Input;
using Raid.Gameplay.Spawning;
using Raid.Gameplay.Unity.Runtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Raid.Core.Space;
using EntityId = Raid.Gameplay.Entities.EntityId;

namespace Raid.Gameplay.Rooms
{
    /// <summary>
    /// Физическая опасная зона: игроку выполняет checkpoint-respawn, врагу
    /// публикует летальное повреждение.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RespawnHazard2D : MonoBehaviour
    {
        [SerializeField]
        private Collider2D _trigger;
        [SerializeField]
        private PlayerSpawner? _playerSpawner;
        [SerializeField]
        [Tooltip("Опциональная точка возврата игрока. Если не указана, используется PlayerSpawner.")]
        private Transform? _playerRespawnPoint;

        private IGameplayRuntimeInputSink? _runtimeInputs;
        private CreatureColliderResolver2D? _colliderResolver;
        private bool _isRuntimeBound;

        private void Awake()
        {
            // Validation runs in Awake, so a misconfigured hazard throws as soon as its object
            // wakes instead of at its first collision.
            ValidateConfiguration(gameObject.scene);
        }

        public void ValidateConfiguration(UnityEngine.SceneManagement.Scene expectedScene)
        {
            if (!expectedScene.IsValid())
                throw new ArgumentException("Ожидаемая Unity-сцена должна быть валидной.", nameof(expectedScene));

            if (gameObject.scene != expectedScene)
                throw new InvalidOperationException($"Respawn hazard '{name}' должна находиться в ожидаемой сцене.");

            if (!enabled || !gameObject.activeInHierarchy)
                throw new InvalidOperationException($"Respawn hazard '{name}' должна быть включена и активна.");

            if (_trigger == null)
                throw new InvalidOperationException($"Respawn hazard '{name}' не содержит ссылку на Collider2D.");

            // Unity delivers OnTriggerEnter2D to scripts on the collider's own GameObject, so a
            // collider on another object would never reach this component.
            if (_trigger.gameObject != gameObject)
                throw new InvalidOperationException(
                    $"Collider2D respawn hazard '{name}' должен находиться на том же объекте.");

            if (!_trigger.enabled || !_trigger.isTrigger)
                throw new InvalidOperationException(
                    $"Collider2D respawn hazard '{name}' должен быть включённым trigger.");

            if (_playerSpawner == null)
                throw new InvalidOperationException($"Respawn hazard '{name}' не содержит PlayerSpawner.");

            // The respawn point is optional, so only a non-null one is checked against the scene.
            if (_playerRespawnPoint != null && _playerRespawnPoint.gameObject.scene != expectedScene)
                throw new InvalidOperationException(
                    $"Respawn point hazard '{name}' должна находиться в ожидаемой сцене.");

            if (_playerSpawner.gameObject.scene != expectedScene)
                throw new InvalidOperationException(
                    $"PlayerSpawner respawn hazard '{name}' должен находиться в ожидаемой сцене.");
        }

        public void BindRuntime(
            IGameplayRuntimeInputSink runtimeInputs,
            GameplayRuntimeBindings runtimeBindings)
        {
            // The flag is set only after both null checks pass, so a call that throws here leaves
            // the hazard unbound and it can be bound again.
            if (_isRuntimeBound)
                throw new InvalidOperationException(
                    $"RespawnHazard2D '{name}' уже связан с scene-local runtime.");

            if (runtimeInputs == null)
                throw new ArgumentNullException(nameof(runtimeInputs));
            if (runtimeBindings == null)
                throw new ArgumentNullException(nameof(runtimeBindings));

            _runtimeInputs = runtimeInputs;
            _colliderResolver = new CreatureColliderResolver2D(runtimeBindings);
            _isRuntimeBound = true;
        }

        /// <summary>
        /// Unbinding is unconditional and can be repeated, and clearing the flag makes
        /// OnTriggerEnter2D return before it would touch the nulled resolver.
        /// </summary>
        public void UnbindRuntime()
        {
            _isRuntimeBound = false;
            _colliderResolver = null;
            _runtimeInputs = null;
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            // The null-forgiving resolver and sink uses further down rely on this guard, because
            // both fields are non-null exactly while the flag is set.
            if (other == null || !_isRuntimeBound)
                return;

            // Colliders that the resolver can't map to a creature, such as scenery, are ignored.
            if (!_colliderResolver!.TryResolve(
                other,
                out EntityId entityId,
                out CreatureFaction faction))
                return;

            // Any faction other than Player or Enemy passes both checks and has no effect.
            if (faction == CreatureFaction.Player)
            {
                SubmitPlayerRespawn(entityId);
                return;
            }

            if (faction == CreatureFaction.Enemy)
                SubmitEnemyLethalHit(entityId);
        }

        private void SubmitPlayerRespawn(EntityId playerEntityId)
        {
            // The entity must be this spawner's own player, so another player id or a spawner that
            // has not spawned yet is ignored. HasSpawnedPlayer is tested first because Runtime
            // throws when no player exists.
            if (!_playerSpawner!.HasSpawnedPlayer ||
                _playerSpawner.Runtime.EntityId != playerEntityId)
                return;

            // Используем стандартный spawner-контракт: он уже публикует
            // PlayerCheckpointRespawnObservation.
            if (_playerRespawnPoint == null)
            {
                _playerSpawner.SubmitCheckpointRespawnObservation();
                return;
            }

            // Only x and y of the respawn point are used, so its z is dropped.
            _playerSpawner.SubmitCheckpointRespawnObservation(
                new WorldPosition2D(
                    _playerRespawnPoint.position.x,
                    _playerRespawnPoint.position.y));
        }

        /// <summary>
        /// The attack has no source entity and a Neutral faction, targets the enemy with
        /// float.MaxValue damage, and carries no knockback, no hit stun and a default crystal drop.
        /// </summary>
        private void SubmitEnemyLethalHit(EntityId enemyEntityId)
        {
            // Ownerless hazard сохраняет CreatureFactionRelations damage semantics: любой
            // входящий урон существенно превышает остаток здоровья цели.
            CreatureAttackPayload attack = new(
                new CreatureAttackId(Guid.NewGuid()),
                sourceEntityId: default,
                sourceFaction: CreatureFaction.Neutral,
                intendedTargetId: enemyEntityId,
                outgoingDamage: float.MaxValue,
                baseKnockbackVelocity: 0f,
                hitStunDuration: 0f,
                bloodCrystalDrop: default,
                damagePolicy: CreatureDamagePolicy.Standard,
                appliedEffect: null);

            // The hit direction is fixed as straight up, (0, 1), whatever side the enemy entered
            // from.
            CreatureHitObservation hit = new(
                attack,
                enemyEntityId,
                new CreatureHitDirection2D(0f, 1f));

            // The damage is not applied here but queued on the runtime input sink as an
            // observation, the same path the player respawn takes through the spawner.
            _runtimeInputs!.SubmitHitObservation(hit);
        }
    }
}
