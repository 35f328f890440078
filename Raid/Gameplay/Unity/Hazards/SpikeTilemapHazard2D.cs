/*
 * Spike tiles on a static tilemap trigger that report a hit when a player creature enters them
 * while no other player collider is inside. After BindSceneWorld validates the components and
 * stores the input sink and a collider resolver, trigger enter and exit keep a set of overlapping
 * player collider ids. A hit observation is submitted only when that set goes from empty to one
 * entry. The hit direction points upward, with a sideways part chosen by which side of the foot
 * cell's centre the player is on. UnbindSceneWorld and OnDisable clear the set.
 */
using System;
using System.Collections.Generic;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Scene;
using Raid.Gameplay.Unity.Combat;
using Raid.Gameplay.Unity.Input;
using Raid.Gameplay.Unity.Physics;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.SceneObjects;
using UnityEngine;
using UnityEngine.Tilemaps;
using EntityId = Raid.Gameplay.Entities.EntityId;

namespace Raid.Gameplay.Unity.Hazards
{
    [DisallowMultipleComponent]
    [RequireComponent(
        typeof(Tilemap),
        typeof(TilemapCollider2D),
        typeof(Rigidbody2D))]
    public sealed class SpikeTilemapHazard2D : SceneGameplayObject2D, ISceneWorldEntityRuntime
    {
        [Header("Physics")]
        [SerializeField]
        private TilemapCollider2D _triggerCollider;

        [SerializeField]
        private Tilemap _tilemap;

        [SerializeField]
        private Rigidbody2D _rigidbody;

        [Header("Damage")]
        [SerializeField, Min(0f)]
        private float _damage = 10f;

        [SerializeField, Min(0f)]
        private float _baseKnockbackVelocity = 8f;

        /// <summary>
        /// Size of the sideways part of the hit direction; the vertical part is fixed at 1, and
        /// validation keeps this in [0, 1].
        /// </summary>
        [SerializeField, Range(0f, 1f)]
        private float _horizontalHitDirection = 0.45f;

        [SerializeField, Min(0f)]
        private float _hitStunDuration = 0.2f;

        /// <summary>
        /// Keyed by Unity's per-object id rather than the collider reference; it holds the player
        /// colliders currently touching the spike trigger.
        /// </summary>
        private readonly HashSet<UnityEngine.EntityId> _overlappingPlayerColliderIds =
            new HashSet<UnityEngine.EntityId>();

        private IGameplayRuntimeInputSink? _runtimeInputs;
        private CreatureColliderResolver2D? _colliderResolver;
        private bool _isSceneWorldBound;

        public bool IsSceneWorldBound => _isSceneWorldBound;

        public void BindSceneWorld(
            SceneWorld sceneWorld,
            GameplayRuntimeBindings runtimeBindings,
            IGameplayRuntimeInputSink runtimeInputs)
        {
            if (_isSceneWorldBound)
            {
                throw new InvalidOperationException(
                    $"{nameof(SpikeTilemapHazard2D)} уже связан с SceneWorld.");
            }

            if (sceneWorld == null) throw new ArgumentNullException(nameof(sceneWorld));
            if (runtimeBindings == null) throw new ArgumentNullException(nameof(runtimeBindings));
            if (runtimeInputs == null) throw new ArgumentNullException(nameof(runtimeInputs));

            // Validation throws before any state is set, leaving the object unbound on failure.
            ValidateConfiguration(gameObject.scene);

            _runtimeInputs = runtimeInputs;
            _colliderResolver = new CreatureColliderResolver2D(runtimeBindings);
            // Starting with an empty set makes the first player contact after bind count as a
            // fresh entry.
            _overlappingPlayerColliderIds.Clear();
            _isSceneWorldBound = true;
        }

        public void UnbindSceneWorld()
        {
            if (!_isSceneWorldBound)
            {
                throw new InvalidOperationException(
                    $"{nameof(SpikeTilemapHazard2D)} не связан с SceneWorld.");
            }

            // With the flag cleared, TryResolvePlayer rejects enters and exit ignores callbacks,
            // so the set stays empty.
            _isSceneWorldBound = false;
            _overlappingPlayerColliderIds.Clear();
            _colliderResolver = null;
            _runtimeInputs = null;
        }

        /// <summary>
        /// Throws on the first broken rule. It needs an enabled trigger TilemapCollider2D, a
        /// Tilemap and a simulated Static Rigidbody2D, all on the root and in the expected scene,
        /// with the collider attached to that body. The root must be on the Hazard layer, and the
        /// damage settings must be non-negative and finite, with the horizontal part at most 1.
        /// </summary>
        protected override void ValidateSceneObjectConfiguration(UnityEngine.SceneManagement.Scene expectedScene)
        {
            if (_triggerCollider == null)
            {
                throw new InvalidOperationException(
                    $"{nameof(SpikeTilemapHazard2D)} не содержит {nameof(TilemapCollider2D)}.");
            }

            if (_triggerCollider.transform != transform)
            {
                throw new InvalidOperationException(
                    $"{nameof(TilemapCollider2D)} шипов должен находиться на корневом GameObject.");
            }

            if (_triggerCollider.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    $"{nameof(TilemapCollider2D)} шипов должен принадлежать ожидаемой сцене.");
            }

            if (!_triggerCollider.enabled)
            {
                throw new InvalidOperationException(
                    $"{nameof(TilemapCollider2D)} шипов должен быть включён.");
            }

            if (!_triggerCollider.isTrigger)
            {
                throw new InvalidOperationException(
                    $"{nameof(TilemapCollider2D)} шипов должен работать как trigger.");
            }

            if (_tilemap == null)
            {
                throw new InvalidOperationException(
                    $"{nameof(SpikeTilemapHazard2D)} не содержит {nameof(Tilemap)}.");
            }

            if (_tilemap.transform != transform)
            {
                throw new InvalidOperationException(
                    $"{nameof(Tilemap)} шипов должен находиться на корневом GameObject.");
            }

            if (_tilemap.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    $"{nameof(Tilemap)} шипов должен принадлежать ожидаемой сцене.");
            }

            if (_rigidbody == null)
            {
                throw new InvalidOperationException(
                    $"{nameof(SpikeTilemapHazard2D)} не содержит {nameof(Rigidbody2D)}.");
            }

            if (_rigidbody.transform != transform)
            {
                throw new InvalidOperationException(
                    $"{nameof(Rigidbody2D)} шипов должен находиться на корневом GameObject.");
            }

            if (_rigidbody.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    $"{nameof(Rigidbody2D)} шипов должен принадлежать ожидаемой сцене.");
            }

            if (!_rigidbody.simulated)
            {
                throw new InvalidOperationException(
                    $"{nameof(Rigidbody2D)} шипов должен быть simulated.");
            }

            if (_rigidbody.bodyType != RigidbodyType2D.Static)
            {
                throw new InvalidOperationException(
                    $"{nameof(Rigidbody2D)} шипов должен иметь Body Type Static.");
            }

            if (_triggerCollider.attachedRigidbody != _rigidbody)
            {
                throw new InvalidOperationException(
                    $"{nameof(TilemapCollider2D)} шипов должен принадлежать указанному Rigidbody2D.");
            }

            var hazardLayer = GameplayPhysicsLayers.GetRequiredLayer("Hazard");

            if (gameObject.layer != hazardLayer)
            {
                throw new InvalidOperationException(
                    "Spike tilemap должен находиться на layer " +
                    "'Hazard'.");
            }

            EnsureNonNegativeFinite(_damage, nameof(_damage));
            EnsureNonNegativeFinite(
                _baseKnockbackVelocity,
                nameof(_baseKnockbackVelocity));
            EnsureNonNegativeFinite(
                _hitStunDuration,
                nameof(_hitStunDuration));
            // Range and Min only limit inspector edits, so the 0 to 1 bound is checked here too:
            // this call covers the lower end and the test below covers the upper.
            EnsureNonNegativeFinite(
                _horizontalHitDirection,
                nameof(_horizontalHitDirection));

            if (_horizontalHitDirection > 1f)
            {
                throw new InvalidOperationException(
                    "Горизонтальная составляющая направления шипов должна быть " +
                    "в диапазоне от 0 до 1.");
            }
        }

        /// <summary>
        /// A hit is sent only when the collider is new and is now the only entry in the set. A
        /// second player collider entering while another is still inside sends nothing until the
        /// set empties again.
        /// </summary>
        private void OnTriggerEnter2D(Collider2D other)
        {
            if (!TryResolvePlayer(other, out var playerEntityId))
            {
                return;
            }

            var colliderId = other.GetEntityId();

            if (!_overlappingPlayerColliderIds.Add(colliderId))
            {
                return;
            }

            if (_overlappingPlayerColliderIds.Count != 1)
            {
                return;
            }

            // If submission throws, the id is removed again so the set does not keep a collider
            // whose hit was never sent, and the exception is rethrown.
            try
            {
                SubmitHitObservation(playerEntityId, other);
            }
            catch
            {
                _overlappingPlayerColliderIds.Remove(colliderId);
                throw;
            }
        }

        /// <summary>
        /// Only a true null reference is skipped; exits while unbound are ignored, since unbinding
        /// already cleared the set.
        /// </summary>
        private void OnTriggerExit2D(Collider2D other)
        {
            if (ReferenceEquals(other, null) || !_isSceneWorldBound)
            {
                return;
            }

            _overlappingPlayerColliderIds.Remove(other.GetEntityId());
        }

        /// <summary>
        /// Trigger callbacks stop while disabled, so remembered overlaps are dropped; the bound
        /// flag is kept.
        /// </summary>
        private void OnDisable()
        {
            _overlappingPlayerColliderIds.Clear();
        }

        /// <summary>
        /// Same rule as the enter path: false when unbound, for null, for an unresolved collider or
        /// for a creature outside the Player faction.
        /// </summary>
        private bool TryResolvePlayer(
            Collider2D collider,
            out EntityId playerEntityId)
        {
            playerEntityId = default;

            if (!_isSceneWorldBound ||
                collider == null ||
                _colliderResolver == null)
            {
                return false;
            }

            if (!_colliderResolver.TryResolve(
                    collider,
                    out var creatureEntityId,
                    out var faction))
            {
                return false;
            }

            if (faction != CreatureFaction.Player)
            {
                return false;
            }

            playerEntityId = creatureEntityId;
            return true;
        }

        /// <summary>
        /// Finds the cell under the bottom centre of the player's bounds and pushes the player
        /// sideways away from that cell's centre. Example: a cell centre at x 3.5 and a player
        /// centre at x 3.8 give sign +1 and, with the default setting, a direction of (0.45, 1). A
        /// player centred within Mathf.Approximately gets (0, 1), and the vector is not normalised.
        /// </summary>
        private CreatureHitDirection2D GetHitDirection(Collider2D playerCollider)
        {
            var playerBounds = playerCollider.bounds;

            // The foot point keeps the bounds' centre x and z and takes the lowest y, so
            // WorldToCell picks the cell at the player's bottom edge.
            var footPoint = playerBounds.center;
            footPoint.y = playerBounds.min.y;

            var footCell = _tilemap.WorldToCell(footPoint);
            var footCellCenter = _tilemap.GetCellCenterWorld(footCell);

            var signedDistanceFromCellCenter =
                playerBounds.center.x - footCellCenter.x;

            var horizontalSign = Mathf.Approximately(
                signedDistanceFromCellCenter,
                0f)
                ? 0f
                : Mathf.Sign(signedDistanceFromCellCenter);

            return new CreatureHitDirection2D(
                horizontalSign * _horizontalHitDirection,
                1f);
        }

        private void SubmitHitObservation(
            EntityId playerEntityId,
            Collider2D playerCollider)
        {
            var hitDirection = GetHitDirection(playerCollider);

            // Every hit gets a new random attack id and comes from the Neutral faction, aimed at
            // the resolved player.
            var attackPayload = new CreatureAttackPayload(
                new CreatureAttackId(Guid.NewGuid()),
                default,
                CreatureFaction.Neutral,
                playerEntityId,
                _damage,
                _baseKnockbackVelocity,
                false,
                _hitStunDuration);

            var hitObservation = new CreatureHitObservation(
                attackPayload,
                playerEntityId,
                hitDirection);

            // Reached only from enter after TryResolvePlayer passed, so the sink is set.
            _runtimeInputs!.SubmitHitObservation(hitObservation);
        }

        /// <summary>
        /// Throws for NaN, either infinity or any negative value.
        /// </summary>
        private static void EnsureNonNegativeFinite(float value, string fieldName)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f)
            {
                throw new InvalidOperationException(
                    $"Параметр '{fieldName}' шипов должен быть конечным " +
                    "и неотрицательным.");
            }
        }
    }
}
