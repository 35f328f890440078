/*
 * Turns each simulation frame's player laser state into visuals, audio, projectile removal and hit
 * reports. ApplySimulationFrame plays start, loop and end sounds by comparing the new frame with
 * the stored previous one. It then moves the beam origin to the live fire point, shortens the beam
 * at the nearest World collider, and draws the line renderer with end and impact particles. While
 * the beam is active, both projectile pools are asked to destroy projectiles inside the beam
 * capsule. On a damage tick with a new attack id, one hit observation is submitted per eligible
 * entity. Bind must succeed before any frame is applied, and ResetForReuse returns the component
 * to an unbound state so Bind can run again.
 */
using System;
using System.Collections.Generic;
using Raid.Application.Audio;
using Raid.Core.Space;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Unity.Audio;
using Raid.Gameplay.Unity.Binding;
using Raid.Gameplay.Unity.Combat;
using Raid.Gameplay.Unity.Explosions;
using Raid.Gameplay.Unity.Input;
using Raid.Gameplay.Unity.Physics;
using Raid.Gameplay.Unity.Presentation;
using Raid.Gameplay.Unity.Projectiles;
using Raid.Gameplay.Unity.Projectiles.Homing;
using Raid.Gameplay.Unity.Runtime;
using Raid.Gameplay.Weapons.PlayerLaser;
using Raid.Unity.Audio;
using UnityEngine;
using EntityId = Raid.Gameplay.Entities.EntityId;

namespace Raid.Gameplay.Unity.Weapons.PlayerLaser
{
    /// <summary>
    /// Визуальный Runtime лазера, следующий за активным спавном игрока.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PlayerLaserWeaponRuntime2D : PlayerRuntimeController2D
    {
        /// <summary>
        /// Size of the reused overlap buffer. SubmitOverlapObservations throws when a query fills
        /// it, so at most 63 colliders are handled per damage tick.
        /// </summary>
        private const int OverlapBufferCapacity = 64;
        /// <summary>
        /// Size of the reused occlusion buffer. ResolveOccludedGeometry throws when a cast fills
        /// it, so at most 7 World hits are handled per frame.
        /// </summary>
        private const int OcclusionBufferCapacity = 8;
        /// <summary>
        /// Length tolerance. A cast range at or below it skips the occlusion cast, and an impact
        /// normal whose squared length is at or below its square (1e-8) is replaced by the reversed
        /// beam direction.
        /// </summary>
        private const float GeometryEpsilon = 0.0001f;

        /// <summary>
        /// Property ids are resolved once and written by ApplyBeamShaderProperties: the visible
        /// beam length, and an activation flag that is 0 in Preparing and 1 in Active.
        /// </summary>
        private static readonly int BeamLengthShaderPropertyId = Shader.PropertyToID("_BeamLength");
        private static readonly int ActivationShaderPropertyId = Shader.PropertyToID("_Activation");

        /// <summary>
        /// ValidateConfiguration requires all three cues to be set and pairwise different.
        /// </summary>
        [Header("Audio")]
        [SerializeField] private AudioCueId _startSoundCue = AudioCueId.PlayerLaserStart;
        [SerializeField] private AudioCueId _loopSoundCue = AudioCueId.PlayerLaserLoop;
        [SerializeField] private AudioCueId _endSoundCue = AudioCueId.PlayerLaserEnd;
        /// <summary>
        /// Taken from the owner's presentation root in Bind and dropped in ResetForReuse. Every
        /// frame checks through EnsureSoundEmitterReady that it is still present and initialized.
        /// </summary>
        private EntitySoundEmitter _soundEmitter;
        /// <summary>
        /// Handle of the currently playing loop sound, or null when none is playing.
        /// EnsureLaserLoop creates it, and StopLaserLoop disposes it and sets it back to null.
        /// </summary>
        private ISceneSoundLoopHandle _laserLoop;

        [Header("Visual")]
        [SerializeField] private LineRenderer _beamRenderer;
        /// <summary>
        /// Beam width during the Preparing phase is thickness times this value. For example, a
        /// thickness of 0.5 times 0.2 gives 0.1. Active uses the full thickness.
        /// </summary>
        [Header("Beam")]
        [SerializeField, Range(0.01f, 1f)] private float _preparationWidthMultiplier = 0.2f;
        [Header("End Visual")]
        [SerializeField] private PlayerLaserEndParticles2D _endParticles;
        [Header("Impact Visual")]
        [SerializeField] private PlayerLaserImpactParticles2D _impactParticles;

        [Header("Debug")]
        [SerializeField] private bool _drawGizmos = true;

        /// <summary>
        /// Bind sets the references below and ResetForReuse clears them. EnsureBound refuses frames
        /// while any of the required ones is null.
        /// </summary>
        private PlayerRuntime _ownerRuntime;
        private IGameplayRuntimeInputSink _runtimeInputs;
        private ProjectilePoolRuntime2D _projectiles;
        private HomingProjectilePoolRuntime2D _homingProjectiles;
        private CombatTargetColliderResolver2D _colliderResolver;
        /// <summary>
        /// Bind builds these filters. The target filter matches the Enemy and DamageableObject
        /// layers, and the occlusion filter matches World. Both exclude triggers.
        /// </summary>
        private ContactFilter2D _targetContactFilter;
        private ContactFilter2D _occlusionContactFilter;

        /// <summary>
        /// The query buffers are reused every frame to avoid allocations. After each query the
        /// filled entries are cleared, so the buffers do not keep collider references.
        /// </summary>
        private readonly Collider2D[] _overlapResults =
            new Collider2D[OverlapBufferCapacity];

        private readonly RaycastHit2D[] _occlusionResults =
            new RaycastHit2D[OcclusionBufferCapacity];

        /// <summary>
        /// Entity ids already hit within the current damage tick. An entity with several
        /// overlapping colliders therefore receives only one observation per tick.
        /// </summary>
        private readonly HashSet<EntityId> _hitTargetIds =
            new HashSet<EntityId>();

        /// <summary>
        /// The previous laser frame, which ApplyAudioPresentation compares against to detect phase
        /// changes. It is None after ClearPresentation, so the next engaged frame counts as a fresh
        /// start.
        /// </summary>
        private PlayerLaserWeaponFrame _lastFrame;
        /// <summary>
        /// The geometry after the live fire-point and occlusion steps. OnDrawGizmos draws it. It is
        /// None when there is nothing to draw.
        /// </summary>
        private PlayerLaserCapsuleGeometry _lastResolvedGeometry;
        /// <summary>
        /// The id of the last attack whose hits were submitted. The flag below separates "nothing
        /// processed yet" from a default id, so the first tick is never skipped.
        /// </summary>
        private CreatureAttackId _lastProcessedAttackId;
        /// <summary>
        /// Created lazily by EnsureBeamPropertyBlock and reused for every shader write.
        /// </summary>
        private MaterialPropertyBlock _beamPropertyBlock;
        private bool _hasProcessedAttack;
        private bool _isBound;

        /// <summary>
        /// Показывает, связан ли компонент с активным игроком.
        /// </summary>
        public override bool IsBound
        {
            get { return _isBound; }
        }

        /// <summary>
        /// Проверяет Prefab для заданного Player.
        /// </summary>
        public override void ValidateConfiguration(PlayerRuntime ownerRuntime)
        {
            if (ownerRuntime == null)
            {
                throw new ArgumentNullException(nameof(ownerRuntime));
            }

            // Missing Anchors and a missing Weapon Mount both raise the same Weapon Mount error,
            // because the null-conditional access turns a missing Anchors into a null mount.
            Transform weaponMount = ownerRuntime.Anchors?.WeaponMount;

            if (weaponMount == null)
            {
                throw new InvalidOperationException(
                    "Player не содержит Weapon Mount.");
            }

            // The component must sit on a strict descendant of the mount. Transform.IsChildOf
            // returns true for the transform itself, so sitting on the mount object is rejected
            // separately.
            if (transform == weaponMount ||
                !transform.IsChildOf(weaponMount))
            {
                throw new InvalidOperationException(
                    "Laser Runtime должен находиться на дочернем объекте " +
                    "Weapon Mount.");
            }

            if (_beamRenderer == null)
            {
                throw new InvalidOperationException(
                    "Laser Runtime не содержит ссылку на Beam Renderer.");
            }

            if (_endParticles == null)
            {
                throw new InvalidOperationException(
                    "Laser Runtime не содержит ссылку на End Particles.");
            }

            if (_impactParticles == null)
            {
                throw new InvalidOperationException(
                    "Laser Runtime не содержит ссылку на Impact Particles.");
            }

            if (_startSoundCue == AudioCueId.None)
            {
                throw new InvalidOperationException(
                    "Laser Runtime не содержит Start Sound Cue.");
            }

            if (_loopSoundCue == AudioCueId.None)
            {
                throw new InvalidOperationException(
                    "Laser Runtime не содержит Loop Sound Cue.");
            }

            if (_endSoundCue == AudioCueId.None)
            {
                throw new InvalidOperationException(
                    "Laser Runtime не содержит End Sound Cue.");
            }

            // The check is pairwise: start equal to end fails even when the loop cue differs from
            // both.
            if (_startSoundCue == _loopSoundCue ||
                _startSoundCue == _endSoundCue ||
                _loopSoundCue == _endSoundCue)
            {
                throw new InvalidOperationException(
                    "Start, Loop и End лазера должны использовать разные Audio Cue.");
            }

            EntityPresentationRoot presentation =
                EntityPresentationRoot.GetRequired(ownerRuntime);

            if (presentation.SoundEmitter == null)
            {
                throw new InvalidOperationException(
                    "Player presentation не содержит Entity Sound Emitter.");
            }

            // Each particle component validates its own setup, and only after every check on this
            // component has passed.
            _endParticles.ValidateConfiguration();
            _impactParticles.ValidateConfiguration();
        }

        /// <summary>
        /// Связывает визуальный Runtime с Player и общими Runtime-коллекциями.
        /// </summary>
        public override void Bind(
            PlayerRuntime ownerRuntime,
            IGameplayRuntimeInputSink runtimeInputs,
            GameplayRuntimeBindings runtimeBindings,
            ProjectilePoolRuntime2D projectiles,
            HomingProjectilePoolRuntime2D homingProjectiles,
            ExplosiveProjectilePoolRuntime2D explosives)
        {
            // Bind works only once until ResetForReuse clears _isBound. _isBound is set only at
            // the very end, so a throw partway through leaves the component unbound and
            // EnsureBound keeps rejecting frames.
            if (_isBound)
            {
                throw new InvalidOperationException(
                    "Laser Runtime уже связан.");
            }

            // Configuration errors surface first, before any field is assigned.
            ValidateConfiguration(ownerRuntime);

            _ownerRuntime = ownerRuntime ??
                throw new ArgumentNullException(nameof(ownerRuntime));

            _runtimeInputs = runtimeInputs ??
                throw new ArgumentNullException(nameof(runtimeInputs));

            if (runtimeBindings == null)
            {
                throw new ArgumentNullException(nameof(runtimeBindings));
            }

            if (projectiles == null)
            {
                throw new ArgumentNullException(nameof(projectiles));
            }

            // Both pools must already be initialized, because DestroyIntersectingProjectiles calls
            // into them from the first active frame onward.
            if (!projectiles.IsInitialized)
            {
                throw new InvalidOperationException(
                    "Projectile pool должен быть инициализирован до binding " +
                    "лазера.");
            }

            if (homingProjectiles == null)
            {
                throw new ArgumentNullException(nameof(homingProjectiles));
            }

            if (!homingProjectiles.IsInitialized)
            {
                throw new InvalidOperationException(
                    "Homing projectile pool должен быть инициализирован до " +
                    "binding лазера.");
            }

            _projectiles = projectiles;
            _homingProjectiles = homingProjectiles;

            EntityPresentationRoot presentation =
                EntityPresentationRoot.GetRequired(ownerRuntime);

            _soundEmitter = presentation.SoundEmitter;

            if (_soundEmitter == null)
            {
                throw new InvalidOperationException(
                    "Player presentation не содержит Entity Sound Emitter.");
            }

            // Maps hit colliders to combat targets through the shared runtime bindings.
            // SubmitOverlapObservations uses it on damage ticks.
            _colliderResolver =
                new CombatTargetColliderResolver2D(runtimeBindings);

            LayerMask targetMask = GameplayPhysicsLayers.GetRequiredMask(
                "Enemy",
                "DamageableObject");

            // Triggers are excluded from both queries, so only solid colliders count as targets or
            // as occluders.
            _targetContactFilter = new ContactFilter2D();
            _targetContactFilter.SetLayerMask(targetMask);
            _targetContactFilter.useTriggers = false;

            LayerMask occlusionMask = GameplayPhysicsLayers.GetRequiredMask(
                "World");
            _occlusionContactFilter = new ContactFilter2D();
            _occlusionContactFilter.SetLayerMask(occlusionMask);
            _occlusionContactFilter.useTriggers = false;

            // Sets up a two-point world-space segment with a stretched texture and no caps or
            // corners. This matches ApplyBeamVisual, which writes exactly positions 0 and 1.
            _beamRenderer.useWorldSpace = true;
            _beamRenderer.positionCount = 2;
            _beamRenderer.textureMode = LineTextureMode.Stretch;
            _beamRenderer.numCapVertices = 0;
            _beamRenderer.numCornerVertices = 0;
            // Clears and reapplies the property block so no earlier shader values remain. The
            // renderer stays hidden until the first frame in the Preparing or Active phase.
            EnsureBeamPropertyBlock();
            _beamPropertyBlock.Clear();
            _beamRenderer.SetPropertyBlock(_beamPropertyBlock);
            _beamRenderer.enabled = false;

            // Clears particle and loop state left from any earlier use before the first frame
            // arrives.
            _endParticles.ResetForReuse();
            _impactParticles.ResetForReuse();
            StopLaserLoop();

            // With no previous frame recorded, the first engaged frame plays the start cue, and
            // the first damage tick is always processed.
            _lastFrame = PlayerLaserWeaponFrame.None;
            _lastResolvedGeometry = PlayerLaserCapsuleGeometry.None;
            _hasProcessedAttack = false;
            _isBound = true;
        }

        /// <summary>
        /// Применяет актуальное состояние визуального лазера.
        /// </summary>
        public override void ApplySimulationFrame(CreatureSimulationFrame frame)
        {
            // Throws unless Bind has completed and every required reference is present.
            EnsureBound();

            // If the frame has no laser state, everything is cleared, including _lastFrame. A
            // later engaged frame therefore plays the start cue again.
            if (!frame.HasPlayerLaserWeaponFrame)
            {
                ClearPresentation();
                return;
            }

            PlayerLaserWeaponFrame currentFrame =
                frame.PlayerLaserWeaponFrame;

            // Audio must run before _lastFrame is overwritten, because it detects transitions
            // against the previous frame.
            ApplyAudioPresentation(frame, currentFrame);

            _lastFrame = currentFrame;

            // Audio and _lastFrame still update here, but the beam and both particle systems are
            // hidden. No projectiles are destroyed and no damage is applied.
            if (!currentFrame.Geometry.IsInitialized)
            {
                _lastResolvedGeometry = PlayerLaserCapsuleGeometry.None;
                DisableBeamVisual();
                _endParticles.StopEmitting();
                _impactParticles.StopEmitting();
                return;
            }

            // The beam, end particles, impact particles, projectile destruction and damage overlap
            // all use the occluded geometry. So nothing is drawn, destroyed or hit past the first
            // World collider.
            PlayerLaserCapsuleGeometry liveGeometry =
                ResolveLiveGeometry(currentFrame.Geometry);

            PlayerLaserCapsuleGeometry visualGeometry =
                ResolveOccludedGeometry(
                    liveGeometry,
                    out var occlusionHit);

            _lastResolvedGeometry = visualGeometry;
            ApplyBeamVisual(currentFrame, visualGeometry);
            ApplyEndParticles(currentFrame, visualGeometry);
            ApplyImpactParticles(currentFrame, occlusionHit);

            // Projectiles are removed on every active frame, not only on damage ticks.
            if (currentFrame.IsBeamActive)
            {
                DestroyIntersectingProjectiles(
                    CreatureFaction.Player,
                    visualGeometry);
            }

            if (!currentFrame.HasDamageTick)
            {
                return;
            }

            var tick = currentFrame.DamageTick;
            CreatureAttackId attackId = tick.Attack.AttackId;

            // A tick that repeats an attack id already processed submits nothing. For example, id
            // A seen twice submits hits once, and a later id B is processed normally.
            if (_hasProcessedAttack && _lastProcessedAttackId == attackId)
            {
                return;
            }

            // The id is recorded only after submission returns. If the overlap buffer overflows
            // and throws, the attack stays unrecorded.
            SubmitOverlapObservations(tick.Attack, visualGeometry);
            _lastProcessedAttackId = attackId;
            _hasProcessedAttack = true;
        }

        private void DestroyIntersectingProjectiles(
            CreatureFaction sourceFaction,
            PlayerLaserCapsuleGeometry geometry)
        {
            // Both pools receive the same capsule description (origin, center, length, radius as
            // half the thickness, and angle) together with the Player faction as the source.
            float radius = geometry.Thickness * 0.5f;

            _projectiles.DestroyProjectilesIntersectingCapsule(
                geometry.Origin,
                geometry.Center,
                geometry.Length,
                radius,
                geometry.AngleDegrees,
                sourceFaction);

            _homingProjectiles.DestroyProjectilesIntersectingCapsule(
                geometry.Origin,
                geometry.Center,
                geometry.Length,
                radius,
                geometry.AngleDegrees,
                sourceFaction);
        }

        /// <summary>
        /// Start plays when the phase enters Preparing or Active from any other phase or from no
        /// frame. Preparing to Active plays no second start. While the beam is active the loop is
        /// kept running. When the beam stops after being active, the loop stops and the end cue
        /// plays only if the owner is alive, so death ends the sound silently.
        /// </summary>
        private void ApplyAudioPresentation(
            CreatureSimulationFrame ownerFrame,
            PlayerLaserWeaponFrame frame)
        {
            EnsureSoundEmitterReady();

            // With no previous frame, wasEngaged is false.
            bool wasEngaged =
                _lastFrame.IsInitialized &&
                IsLaserEngagedPhase(_lastFrame.Phase);

            if (IsLaserEngagedPhase(frame.Phase) && !wasEngaged)
            {
                _soundEmitter.Play(_startSoundCue);
            }

            bool wasBeamActive =
                _lastFrame.IsInitialized &&
                _lastFrame.IsBeamActive;

            // StopLaserLoop runs on every inactive frame, and does nothing once the handle is
            // null.
            if (!frame.IsBeamActive)
            {
                StopLaserLoop();

                if (wasBeamActive && ownerFrame.IsAlive)
                {
                    _soundEmitter.Play(_endSoundCue);
                }

                return;
            }

            EnsureLaserLoop();
        }

        private void EnsureLaserLoop()
        {
            // A handle that has stopped on its own is disposed and replaced. If TryPlayLoop fails,
            // the field stays null and the loop is retried on the next active frame.
            if (_laserLoop != null && !_laserLoop.IsActive)
            {
                _laserLoop.Dispose();
                _laserLoop = null;
            }

            if (_laserLoop == null)
            {
                if (!_soundEmitter.TryPlayLoop(
                    _loopSoundCue,
                    out ISceneSoundLoopHandle loop))
                {
                    return;
                }

                _laserLoop = loop;
            }

            // The loop position is refreshed every active frame, so the sound follows the player's
            // emitter.
            if (_laserLoop.IsActive)
            {
                _laserLoop.SetWorldPosition(_soundEmitter.WorldPosition);
            }
        }

        private void StopLaserLoop()
        {
            // The field is cleared before Dispose, so it never holds a disposed handle. Repeated
            // calls do nothing.
            ISceneSoundLoopHandle loop = _laserLoop;
            _laserLoop = null;

            if (loop == null)
            {
                return;
            }

            loop.Dispose();
        }

        /// <summary>
        /// The player's emitter must be initialized before any laser frame is applied. Otherwise
        /// applying a frame throws.
        /// </summary>
        private void EnsureSoundEmitterReady()
        {
            if (_soundEmitter == null)
            {
                throw new InvalidOperationException(
                    "Laser Runtime потерял Entity Sound Emitter.");
            }

            if (!_soundEmitter.IsInitialized)
            {
                throw new InvalidOperationException(
                    "Entity Sound Emitter игрока не был инициализирован до " +
                    "применения Laser frame.");
            }
        }

        /// <summary>
        /// Only Preparing and Active count as engaged for the start cue. Every other phase counts
        /// as idle.
        /// </summary>
        private static bool IsLaserEngagedPhase(PlayerLaserWeaponPhase phase)
        {
            return phase == PlayerLaserWeaponPhase.Preparing ||
                phase == PlayerLaserWeaponPhase.Active;
        }

        /// <summary>
        /// Возвращает Runtime в состояние библиотеки до повторной выдачи.
        /// </summary>
        public override void ResetForReuse()
        {
            // Every reference is null-checked, because this can run on a component that was never
            // bound or configured.
            ClearPresentation();

            if (_endParticles != null)
            {
                _endParticles.ResetForReuse();
            }

            if (_impactParticles != null)
            {
                _impactParticles.ResetForReuse();
            }

            if (_beamRenderer != null)
            {
                // Removes the property block from the renderer entirely, then empties the cached
                // block so a later Bind starts from clean shader values.
                _beamRenderer.SetPropertyBlock(null);
            }

            _beamPropertyBlock?.Clear();

            StopLaserLoop();

            // Resetting the processed-attack state lets the next owner's first tick through.
            // Setting _isBound to false allows Bind to run again.
            _lastProcessedAttackId = default;
            _hasProcessedAttack = false;
            _hitTargetIds.Clear();
            Array.Clear(_overlapResults, 0, _overlapResults.Length);
            Array.Clear(_occlusionResults, 0, _occlusionResults.Length);

            _ownerRuntime = null;
            _runtimeInputs = null;
            _projectiles = null;
            _homingProjectiles = null;
            _colliderResolver = null;
            _soundEmitter = null;
            _targetContactFilter = default;
            _occlusionContactFilter = default;
            _isBound = false;
        }

        private PlayerLaserCapsuleGeometry ResolveLiveGeometry(
            PlayerLaserCapsuleGeometry geometry)
        {
            // Replaces the simulation origin with the current fire point transform, keeping
            // direction, length and thickness. If there is no fire point, the simulation geometry
            // is used unchanged. The fire point's z value is dropped here.
            CreatureAnchors2D anchors = _ownerRuntime.Anchors;

            if (!anchors.HasWeaponFirePoint)
            {
                return geometry;
            }

            Vector3 firePoint = anchors.WeaponFirePoint.position;

            return new PlayerLaserCapsuleGeometry(
                new WorldPosition2D(firePoint.x, firePoint.y),
                geometry.Direction,
                geometry.Length,
                geometry.Thickness);
        }

        private PlayerLaserCapsuleGeometry ResolveOccludedGeometry(
            PlayerLaserCapsuleGeometry geometry,
            out RaycastHit2D occlusionHit)
        {
            // occlusionHit stays default unless a World collider shortens the beam.
            // ApplyImpactParticles treats a null collider as "no impact".
            occlusionHit = default;
            float thickness = geometry.Thickness;
            // A circle of diameter thickness is swept from half a thickness past the origin over
            // Length minus thickness, so its far edge reaches exactly Length. For example, length
            // 10 and thickness 1 give a range of 9, and the swept circle covers 0 to 10.
            float range = geometry.Length - thickness;

            // When Length is at most thickness plus the tolerance, no cast is made and the full
            // geometry is kept.
            if (range <= GeometryEpsilon)
            {
                return geometry;
            }

            Vector2 direction = new Vector2(
                geometry.Direction.X,
                geometry.Direction.Y);

            float halfThickness = thickness * 0.5f;

            Vector2 sweepOrigin =
                new Vector2(
                    geometry.Origin.X,
                    geometry.Origin.Y) +
                direction * halfThickness;

            Vector2 traceSize = new Vector2(thickness, thickness);

            int hitCount = Physics2D.CapsuleCast(
                sweepOrigin,
                traceSize,
                CapsuleDirection2D.Horizontal,
                geometry.AngleDegrees,
                direction,
                _occlusionContactFilter,
                _occlusionResults,
                range);

            // Computed before the try block so that finally clears only the filled entries, even
            // when hitCount is zero.
            int clearCount = Math.Min(
                hitCount,
                _occlusionResults.Length);

            try
            {
                if (hitCount <= 0)
                {
                    return geometry;
                }

                // A full buffer means nearer hits may have been dropped, so this throws. The
                // finally block still clears the buffer.
                if (hitCount >= _occlusionResults.Length)
                {
                    throw new InvalidOperationException(
                        "Laser occlusion buffer полностью заполнен.");
                }

                float nearestDistance = float.PositiveInfinity;

                // Keeps the nearest hit that has a collider. Equal or farther distances are
                // skipped.
                for (int index = 0; index < hitCount; index++)
                {
                    RaycastHit2D hit = _occlusionResults[index];

                    if (hit.collider == null ||
                        hit.distance >= nearestDistance)
                    {
                        continue;
                    }

                    nearestDistance = hit.distance;
                    occlusionHit = hit;
                }

                // If every hit lacked a collider, the beam keeps its full length and no impact is
                // reported.
                if (float.IsPositiveInfinity(nearestDistance))
                {
                    occlusionHit = default;
                    return geometry;
                }

                // The beam ends at the far edge of the swept circle where it touches the wall. For
                // example, a hit at distance 3 with thickness 1 puts the circle's center at 3.5,
                // so the visible length is 3 + 1 = 4. The clamp keeps the length between thickness
                // and the original Length.
                float visibleLength = nearestDistance + thickness;

                visibleLength = Mathf.Clamp(
                    visibleLength,
                    thickness,
                    geometry.Length);

                return new PlayerLaserCapsuleGeometry(
                    geometry.Origin,
                    geometry.Direction,
                    visibleLength,
                    thickness);
            }
            finally
            {
                Array.Clear(
                    _occlusionResults,
                    0,
                    clearCount);
            }
        }

        private void ApplyImpactParticles(
            PlayerLaserWeaponFrame frame,
            RaycastHit2D occlusionHit)
        {
            // Impact particles emit only while the beam is active and a World collider was hit. In
            // the Preparing phase they stop.
            if (!frame.IsBeamActive || occlusionHit.collider == null)
            {
                _impactParticles.StopEmitting();
                return;
            }

            Vector2 impactNormal = occlusionHit.normal;

            // When the hit normal is near zero, it falls back to the reversed beam direction,
            // which points back toward the fire point.
            if (impactNormal.sqrMagnitude <= GeometryEpsilon * GeometryEpsilon)
            {
                impactNormal = -new Vector2(
                    frame.Geometry.Direction.X,
                    frame.Geometry.Direction.Y);
            }

            // The particles take the fire point's depth, matching the beam's z in ApplyBeamVisual.
            float worldZ =
                _ownerRuntime.Anchors.WeaponFirePoint.position.z;

            _impactParticles.ApplyImpact(
                occlusionHit.point,
                impactNormal,
                worldZ);
        }

        private void ApplyEndParticles(
            PlayerLaserWeaponFrame frame,
            PlayerLaserCapsuleGeometry geometry)
        {
            // End particles run only while the beam is active and stop during Preparing.
            if (!frame.IsBeamActive)
            {
                _endParticles.StopEmitting();
                return;
            }

            Vector2 direction = new Vector2(
                geometry.Direction.X,
                geometry.Direction.Y);

            Vector2 start = new Vector2(
                geometry.Origin.X,
                geometry.Origin.Y);

            // Uses the occluded length, so the end effect sits at the wall contact or at full
            // range.
            Vector2 endPosition =
                start + direction * geometry.Length;

            float worldZ =
                _ownerRuntime.Anchors.WeaponFirePoint.position.z;

            _endParticles.ApplyEnd(endPosition, worldZ);
        }

        private void SubmitOverlapObservations(
            CreatureAttackPayload attack,
            PlayerLaserCapsuleGeometry geometry)
        {
            // Overlaps the same capsule the beam shows: centered on the geometry center, Length by
            // Thickness, horizontal before rotation by the beam angle.
            Vector2 center = new Vector2(
                geometry.Center.X,
                geometry.Center.Y);

            Vector2 size = new Vector2(
                geometry.Length,
                geometry.Thickness);

            int hitCount = Physics2D.OverlapCapsule(
                center,
                size,
                CapsuleDirection2D.Horizontal,
                geometry.AngleDegrees,
                _targetContactFilter,
                _overlapResults);

            int clearCount = Math.Min(
                hitCount,
                _overlapResults.Length);

            // Cleared per tick, so duplicate filtering applies only within this tick.
            _hitTargetIds.Clear();

            try
            {
                // A full buffer throws before any observation is submitted, and the attack id is
                // then left unrecorded by the caller.
                if (hitCount >= _overlapResults.Length)
                {
                    throw new InvalidOperationException(
                        "Laser overlap buffer полностью заполнен.");
                }

                for (int index = 0; index < hitCount; index++)
                {
                    Collider2D collider = _overlapResults[index];

                    // Colliders that do not resolve to a combat target are skipped, as are the
                    // attack's own source entity, targets the source faction cannot damage, and
                    // entities already hit in this tick.
                    if (!_colliderResolver.TryResolve(
                        collider,
                        out ICombatTargetRuntime2D target))
                    {
                        continue;
                    }

                    EntityId targetId = target.EntityId;

                    if (targetId == attack.SourceEntityId)
                    {
                        continue;
                    }

                    if (
                        !CreatureFactionRelations.CanDamage(
                            attack.SourceFaction,
                            target.Faction))
                    {
                        continue;
                    }

                    if (!_hitTargetIds.Add(targetId))
                    {
                        continue;
                    }

                    // Every observation carries the beam direction as its hit direction.
                    var direction =
                        new CreatureHitDirection2D(
                            geometry.Direction.X,
                            geometry.Direction.Y);

                    _runtimeInputs.SubmitHitObservation(
                        new CreatureHitObservation(
                            attack,
                            targetId,
                            direction));
                }
            }
            finally
            {
                Array.Clear(
                    _overlapResults,
                    0,
                    clearCount);
            }
        }

        private void ApplyBeamVisual(
            PlayerLaserWeaponFrame frame,
            PlayerLaserCapsuleGeometry geometry)
        {
            // The beam is drawn only in Preparing, narrowed by the preparation multiplier, and in
            // Active at full thickness. For example, thickness 0.4 gives width 0.08 in Preparing
            // and 0.4 in Active. Other phases hide it.
            bool isPreparing =
                frame.Phase == PlayerLaserWeaponPhase.Preparing;

            bool isActive =
                frame.Phase == PlayerLaserWeaponPhase.Active;

            if (!isPreparing && !isActive)
            {
                DisableBeamVisual();
                return;
            }

            float widthMultiplier = isPreparing
                ? _preparationWidthMultiplier
                : 1f;

            float beamWidth = geometry.Thickness * widthMultiplier;

            Vector3 direction = new Vector3(
                geometry.Direction.X,
                geometry.Direction.Y,
                0f);

            // Both endpoints use the fire point's z, so the beam renders at the weapon's depth
            // rather than at z = 0.
            float worldZ =
                _ownerRuntime.Anchors.WeaponFirePoint.position.z;

            Vector3 start = new Vector3(
                geometry.Origin.X,
                geometry.Origin.Y,
                worldZ);

            Vector3 end =
                start +
                direction * geometry.Length;

            _beamRenderer.startWidth = beamWidth;
            _beamRenderer.endWidth = beamWidth;
            _beamRenderer.SetPosition(0, start);
            _beamRenderer.SetPosition(1, end);
            ApplyBeamShaderProperties(
                geometry.Length,
                isActive);
            _beamRenderer.enabled = true;
        }

        private void ApplyBeamShaderProperties(
            float beamLength,
            bool isActive)
        {
            EnsureBeamPropertyBlock();

            // Reads the renderer's current block first, so any other properties on it are kept
            // when the two values are overwritten and applied back.
            _beamRenderer.GetPropertyBlock(_beamPropertyBlock);
            _beamPropertyBlock.SetFloat(
                BeamLengthShaderPropertyId,
                beamLength);
            _beamPropertyBlock.SetFloat(
                ActivationShaderPropertyId,
                isActive ? 1f : 0f);
            _beamRenderer.SetPropertyBlock(_beamPropertyBlock);
        }

        private void EnsureBeamPropertyBlock()
        {
            // Shared by Bind and ApplyBeamShaderProperties, so the block is created once and then
            // reused.
            if (_beamPropertyBlock == null)
            {
                _beamPropertyBlock = new MaterialPropertyBlock();
            }
        }

        private void DisableBeamVisual()
        {
            // Null-checked because ClearPresentation can run from ResetForReuse on an unconfigured
            // component.
            if (_beamRenderer != null)
            {
                _beamRenderer.enabled = false;
            }
        }

        private void ClearPresentation()
        {
            // Forgets the previous frame and geometry, so the next laser frame counts as a fresh
            // start. The loop stops without playing the end cue.
            _lastFrame = PlayerLaserWeaponFrame.None;
            _lastResolvedGeometry = PlayerLaserCapsuleGeometry.None;

            DisableBeamVisual();
            StopLaserLoop();

            if (_endParticles != null)
            {
                _endParticles.StopEmitting();
            }

            if (_impactParticles != null)
            {
                _impactParticles.StopEmitting();
            }
        }

        /// <summary>
        /// Рисует capsule пришедшего Laser frame в Scene View.
        /// </summary>
        private void OnDrawGizmos()
        {
            if (!_drawGizmos || !_lastResolvedGeometry.IsInitialized)
            {
                return;
            }

            // The previous Gizmos color is restored in finally, so other gizmo drawing is
            // unaffected even if drawing throws.
            Color previousColor = Gizmos.color;

            try
            {
                // Red means the last frame had an active beam. Yellow covers every other drawn
                // state.
                Gizmos.color = _lastFrame.IsBeamActive
                    ? Color.red
                    : Color.yellow;

                DrawCapsule(_lastResolvedGeometry);
            }
            finally
            {
                Gizmos.color = previousColor;
            }
        }

        private static void DrawCapsule(
            PlayerLaserCapsuleGeometry geometry)
        {
            // The gizmo is drawn at z = 0 regardless of the fire point's depth.
            Vector3 center = new Vector3(
                geometry.Center.X,
                geometry.Center.Y,
                0f);

            Vector3 direction = new Vector3(
                geometry.Direction.X,
                geometry.Direction.Y,
                0f);

            Vector3 normal = new Vector3(
                -direction.y,
                direction.x,
                0f);

            float radius = geometry.Thickness * 0.5f;

            // The two circle centers sit half of Length minus Thickness from the center in each
            // direction. For example, Length 4 and Thickness 1 give ±1.5 with radius 0.5, so the
            // ends reach ±2. The Max keeps a beam no longer than its thickness as a single circle.
            float centerOffset = Mathf.Max(
                0f,
                (geometry.Length - geometry.Thickness) * 0.5f);

            Vector3 lowerCenter =
                center - direction * centerOffset;

            Vector3 upperCenter =
                center + direction * centerOffset;

            Gizmos.DrawWireSphere(lowerCenter, radius);
            Gizmos.DrawWireSphere(upperCenter, radius);

            // The side lines run along the perpendicular of the beam direction, one radius to each
            // side.
            Vector3 offset = normal * radius;

            Gizmos.DrawLine(
                lowerCenter + offset,
                upperCenter + offset);

            Gizmos.DrawLine(
                lowerCenter - offset,
                upperCenter - offset);
        }

        private void EnsureBound()
        {
            // Checks the bound flag and every reference that ApplySimulationFrame depends on.
            if (!_isBound ||
                _ownerRuntime == null ||
                _runtimeInputs == null ||
                _colliderResolver == null ||
                _projectiles == null ||
                _homingProjectiles == null)
            {
                throw new InvalidOperationException(
                    "Laser Runtime не связан с активным игроком.");
            }
        }
    }
}
