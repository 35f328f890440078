/*
 * Finds the bodies inside a circle around a detonation point and turns each one into a single hit
 * observation for the gameplay runtime. Emit first plays the optional impact sound and VFX. It
 * then builds a layer filter from the attacker's faction and runs a 2D circle overlap into a
 * reused list. Each collider is resolved to a combat target, and the source itself, targets that
 * cannot be damaged and repeat entities are dropped. The two reused collections are cleared on
 * entry and again in a finally block, so no call sees entries left by another.
 */
using System;
using System.Collections.Generic;
using Raid.Application.Audio;
using Raid.Core.Space;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Explosions;
using Raid.Gameplay.Observations;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Combat;
using Raid.Gameplay.Unity.Input;
using Raid.Gameplay.Unity.Physics;
using Raid.Unity.Audio;
using UnityEngine;
using EntityId = Raid.Gameplay.Entities.EntityId;

namespace Raid.Gameplay.Unity.Explosions
{
    /// <summary>
    /// Конкретный Unity-adapter для radial area hit. Он отвечает только за соседей, фильтры
    /// и unary-submission; финальное invulnerability/damage/death решает runtime.
    /// </summary>
    public sealed class ExplosiveAreaHitEmitter2D
    {
        /// <summary>
        /// Squared-length threshold, a length of 0.001, below which the offset from origin to
        /// target counts as zero and is replaced by a horizontal fallback.
        /// </summary>
        private const float MinimumDirectionSqrMagnitude = 0.000001f;

        /// <summary>
        /// Reused buffer for OverlapCircle results; Unity resizes the list when more colliders are
        /// found, so the capacity of 8 only presizes it.
        /// </summary>
        private readonly List<Collider2D> _overlapResults = new List<Collider2D>(8);
        /// <summary>
        /// Entity ids already hit in the current Emit, so a body with several colliders in range
        /// gets one observation.
        /// </summary>
        private readonly HashSet<EntityId> _submittedTargets = new HashSet<EntityId>();
        private readonly IGameplayRuntimeInputSink _runtimeInputs;
        private readonly CombatTargetColliderResolver2D _colliderResolver;
        private readonly ExplosionImpactVfxPool2D _impactVfxPool;
        private readonly ISceneSoundService _soundService;

        public ExplosiveAreaHitEmitter2D(
            IGameplayRuntimeInputSink runtimeInputs,
            GameplayRuntimeBindings runtimeBindings)
            : this(runtimeInputs, runtimeBindings, impactVfxPool: null, soundService: null)
        {
        }

        public ExplosiveAreaHitEmitter2D(
            IGameplayRuntimeInputSink runtimeInputs,
            GameplayRuntimeBindings runtimeBindings,
            ExplosionImpactVfxPool2D impactVfxPool)
            : this(runtimeInputs, runtimeBindings, impactVfxPool, soundService: null)
        {
        }

        /// <summary>
        /// The VFX pool and sound service are optional; a missing sound service only matters when a
        /// call actually asks for a sound cue.
        /// </summary>
        public ExplosiveAreaHitEmitter2D(
            IGameplayRuntimeInputSink runtimeInputs,
            GameplayRuntimeBindings runtimeBindings,
            ExplosionImpactVfxPool2D impactVfxPool,
            ISceneSoundService soundService)
        {
            _runtimeInputs = runtimeInputs ?? throw new ArgumentNullException(nameof(runtimeInputs));
            // The bindings are only used to build the collider resolver and are not kept.
            if (runtimeBindings is null) throw new ArgumentNullException(nameof(runtimeBindings));

            _colliderResolver = new CombatTargetColliderResolver2D(runtimeBindings);
            _impactVfxPool = impactVfxPool;
            _soundService = soundService;
        }

        /// <summary>
        /// Эмитит одноразовый area-attack из неподвижной точки детонации.
        /// Каждый уникальный Body в радиусе получает ровно одно hit-observation
        /// с тем же payload и направлением от точки детонации.
        /// </summary>
        public int Emit(
            CreatureAttackPayload attack,
            WorldPosition2D origin,
            ExplosiveAreaHitDefinition definition,
            AudioCueId impactSoundCue = default)
        {
            // The source is needed for self-exclusion and faction checks below; a target lock is
            // rejected because the overlap picks the targets.
            if (!attack.IsInitialized || !attack.HasSourceEntity)
                throw new ArgumentException("Area attack должен содержать инициализированный source.", nameof(attack));
            if (attack.HasIntendedTarget)
                throw new ArgumentException("Area attack не должен содержать target-lock.", nameof(attack));
            if (!definition.IsInitialized)
                throw new ArgumentException("Area hit definition должна быть инициализирована.", nameof(definition));

            // A default cue means no sound; a non-default cue without a sound service is treated
            // as a setup error instead of being skipped.
            if (impactSoundCue != default)
            {
                if (_soundService is null)
                    throw new InvalidOperationException("Explosion impact запросил SFX, но scene sound service не был предоставлен.");

                _soundService.PlayAt(impactSoundCue, new Vector3(origin.X, origin.Y, 0f));
            }
            // VFX plays before the overlap, so it shows even when nothing is hit.
            _impactVfxPool?.Play(origin, definition.Radius);

            // The layer mask is only a coarse pre-filter; CanDamage is still checked per target
            // below.
            var filter = CreateContactFilter(attack.SourceFaction);

            _overlapResults.Clear();
            _submittedTargets.Clear();
            int colliderCount = Physics2D.OverlapCircle(
                new Vector2(origin.X, origin.Y),
                definition.Radius,
                filter,
                _overlapResults);

            // The finally block clears both buffers even if resolution or submission throws, so no
            // collider references are held between calls.
            try
            {
                int submittedCount = 0;
                for (int i = 0; i < colliderCount; i++)
                {
                    Collider2D collider = _overlapResults[i];
                    if (!_colliderResolver.TryResolve(collider, out ICombatTargetRuntime2D target))
                        continue;

                    EntityId entityId = target.EntityId;
                    // An attacker whose own collider lies inside the radius is skipped by entity
                    // id and never hits itself.
                    if (entityId == attack.SourceEntityId)
                        continue;

                    if (!CreatureFactionRelations.CanDamage(attack.SourceFaction, target.Faction))
                        continue;

                    // Add returns false for an id already submitted in this call, which drops the
                    // extra colliders of the same body.
                    if (!_submittedTargets.Add(entityId))
                        continue;

                    // The direction runs to the target's bounds center, not to the collider, and
                    // is passed without normalizing, so origin (0,0) and center (3,4) give
                    // direction (3,4).
                    BodyBounds2D targetBounds = target.CaptureBoundsObservation();
                    var direction = CreateHitDirection(origin, targetBounds.Center);
                    var observation = new CreatureHitObservation(attack, entityId, direction);
                    _runtimeInputs.SubmitHitObservation(observation);
                    submittedCount++;
                }

                // Counts submitted observations, not colliders: five colliders, two of them on one
                // enemy and one on the source, give 3.
                return submittedCount;
            }
            finally
            {
                _overlapResults.Clear();
                _submittedTargets.Clear();
            }
        }

        private static CreatureHitDirection2D CreateHitDirection(WorldPosition2D origin, WorldPosition2D targetCenter)
        {
            float x = targetCenter.X - origin.X;
            float y = targetCenter.Y - origin.Y;
            // Example: an offset of (0.0005, 0) has a squared length of 2.5e-7, below the
            // threshold, so it falls back to (1,0); a target exactly on the origin's X also gets
            // (1,0) because the test is strict less-than.
            if ((x * x) + (y * y) >= MinimumDirectionSqrMagnitude)
                return new CreatureHitDirection2D(x, y);

            // Degenerate overlap без жёсткого axis-contract: горизонтальный knockback
            // зависит только от взаимного расположения Body, а не от фиксированной оси мира.
            return new CreatureHitDirection2D(targetCenter.X < origin.X ? -1f : 1f, 0f);
        }

        private static ContactFilter2D CreateContactFilter(CreatureFaction sourceFaction)
        {
            LayerMask includeMask;
            // Enemy and Player sources each hit the opposing layer plus DamageableObject, Neutral
            // hits all three layers, and any other faction throws.
            switch (sourceFaction)
            {
                case CreatureFaction.Enemy:
                    includeMask = GameplayPhysicsLayers.GetRequiredMask(
                        "Player",
                        "DamageableObject");
                    break;
                case CreatureFaction.Player:
                    includeMask = GameplayPhysicsLayers.GetRequiredMask(
                        "Enemy",
                        "DamageableObject");
                    break;
                case CreatureFaction.Neutral:
                    includeMask = GameplayPhysicsLayers.GetRequiredMask(
                        "Player",
                        "Enemy",
                        "DamageableObject");
                    break;
                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(sourceFaction),
                        sourceFaction,
                        "Source faction area-hit не поддерживается.");
            }

            ContactFilter2D filter = default;
            filter.SetLayerMask(includeMask);
            // Trigger colliders are left out, so only non-trigger colliders on the chosen layers
            // are found.
            filter.useTriggers = false;
            return filter;
        }
    }
}
