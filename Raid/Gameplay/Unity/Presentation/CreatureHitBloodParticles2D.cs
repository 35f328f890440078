/*
 * Emits a burst of blood particles at the edge of the owner's root collider for each damaging
 * impact in a simulation frame. Initialize validates the prefab placement and the ParticleSystem
 * main-module settings, captures the owner, its root collider and its entity id, and clears any
 * existing particles. For each impact with damage above the epsilon, EmitImpact finds the collider
 * point facing where the hit came from, moves and rotates this GameObject there, and emits a fixed
 * count. ResetForReuse clears the particles and the captured state so Initialize can run again.
 */
using System;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Unity.Runtime;
using UnityEngine;
using EntityId = Raid.Gameplay.Entities.EntityId;

namespace Raid.Gameplay.Unity.Presentation
{
    /// <summary>
    /// Streaming-compatible визуализация кровавого hit VFX.
    /// Компонент берётся только из prefab рептилии и не создаёт глобальный или дочерний shared VFX.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CreatureHitBloodParticles2D : MonoBehaviour
    {
        private const float DamageEpsilon = 0.0001f;

        [Header("Particles")]
        [SerializeField] private ParticleSystem _particles;
        /// <summary>
        /// Added to the owner root's Z, so the emission depth follows the root rather than the
        /// collider.
        /// </summary>
        [SerializeField] private float _zOffset;

        [SerializeField, Min(1)] private int _particlesPerHit = 10;

        [Header("Placement")]
        [SerializeField, Min(0.0f)] private float _surfaceProbePadding = 0.05f;

        /// <summary>
        /// Distance by which the spawn point is moved from the surface point toward the side the
        /// hit came from.
        /// </summary>
        [SerializeField, Min(0.0f)] private float _surfaceOffset = 0.02f;

        private PhysicsEntityRuntime _ownerRuntime;
        private Collider2D _rootCollider;
        private EntityId _expectedEntityId;
        private bool _isInitialized;

        public bool IsInitialized => _isInitialized;

        public void ValidateConfiguration(
            PhysicsEntityRuntime ownerRuntime,
            Transform presentationRoot)
        {
            if (ownerRuntime == null) throw new ArgumentNullException(nameof(ownerRuntime));
            if (presentationRoot == null) throw new ArgumentNullException(nameof(presentationRoot));

            if (_particles == null)
                throw new InvalidOperationException(
                    "Hit blood presentation не содержит ParticleSystem.");
            if (transform == presentationRoot || !transform.IsChildOf(presentationRoot))
                throw new InvalidOperationException(
                    $"{nameof(CreatureHitBloodParticles2D)} должен находиться внутри " +
                    "Entity Presentation root.");
            // The ParticleSystem must sit on this GameObject because EmitImpact positions each
            // burst by moving this transform.
            if (_particles.transform != transform)
                throw new InvalidOperationException(
                    "ParticleSystem кровавого hit VFX должен находиться на том же " +
                    "GameObject, что и presentation.");
            if (ownerRuntime.RootCollider == null)
                throw new InvalidOperationException(
                    "Owner Runtime не содержит Root Collider для определения точки hit VFX.");
            if (_particlesPerHit < 1)
                throw new InvalidOperationException(
                    "Particles Per Hit должен быть не меньше единицы.");
            EnsureNonNegativeFinite(_surfaceProbePadding, nameof(_surfaceProbePadding));
            EnsureNonNegativeFinite(_surfaceOffset, nameof(_surfaceOffset));
            EnsureFinite(_zOffset, nameof(_zOffset));

            // World simulation space keeps earlier particles in place when the transform jumps to
            // the next hit. With Play On Awake off, nothing plays before a hit, and Stop Action
            // None keeps the system from disabling or destroying its GameObject when it stops.
            ParticleSystem.MainModule main = _particles.main;
            if (main.simulationSpace != ParticleSystemSimulationSpace.World)
                throw new InvalidOperationException(
                    "Hit blood ParticleSystem должен использовать Simulation Space = World.");
            if (main.playOnAwake)
                throw new InvalidOperationException(
                    "Hit blood ParticleSystem не должен использовать Play On Awake.");
            if (main.stopAction != ParticleSystemStopAction.None)
                throw new InvalidOperationException(
                    "Hit blood ParticleSystem должен использовать Stop Action = None.");
        }

        public void Initialize(
            PhysicsEntityRuntime ownerRuntime,
            Transform presentationRoot)
        {
            if (_isInitialized)
                throw new InvalidOperationException(
                    $"{nameof(CreatureHitBloodParticles2D)} уже инициализирован.");

            ValidateConfiguration(ownerRuntime, presentationRoot);
            if (!ownerRuntime.IsInitialized)
                throw new InvalidOperationException(
                    "Owner Runtime должен быть инициализирован до hit blood presentation.");

            _ownerRuntime = ownerRuntime;
            _rootCollider = ownerRuntime.RootCollider;
            _expectedEntityId = ownerRuntime.EntityId;
            // Clears any particles left over from an earlier use and stops emission before the
            // first hit.
            _particles.Stop(
                withChildren: false,
                stopBehavior: ParticleSystemStopBehavior.StopEmittingAndClear);
            _isInitialized = true;
        }

        public void ApplySimulationFrame(CreatureSimulationFrame frame)
        {
            EnsureInitialized();
            if (!frame.IsInitialized)
                throw new ArgumentException("Simulation frame должен быть инициализирован.", nameof(frame));
            if (frame.EntityId != _expectedEntityId)
                throw new InvalidOperationException(
                    "Hit blood presentation получил frame другой сущности.");

            CreatureImpactFrame impactFrame = frame.ImpactFrame;
            for (int impactIndex = 0; impactIndex < impactFrame.Count; impactIndex++)
            {
                CreatureImpactEvent impact = impactFrame.GetAt(impactIndex);
                if (impact.TargetEntityId != _expectedEntityId)
                    throw new InvalidOperationException(
                        "Impact event относится к другой сущности.");

                float damage = impact.AppliedDamage;
                if (!IsFinite(damage) || damage < 0.0f)
                    throw new InvalidOperationException(
                        "Applied damage должен быть конечным и неотрицательным.");
                // Impacts with damage at or below 0.0001 emit nothing.
                if (damage <= DamageEpsilon)
                    continue;

                // Each damaging impact emits its own burst, so several impacts in one frame
                // produce several bursts, and the transform is left at the last impact's point.
                EmitImpact(impact.HitDirection);
            }
        }

        public void ResetForReuse()
        {
            EnsureInitialized();
            _particles.Stop(
                withChildren: false,
                stopBehavior: ParticleSystemStopBehavior.StopEmittingAndClear);
            _ownerRuntime = null;
            _rootCollider = null;
            _expectedEntityId = default;
            _isInitialized = false;
        }

        private void EmitImpact(CreatureHitDirection2D hitDirection)
        {
            if (!hitDirection.IsInitialized)
                throw new InvalidOperationException(
                    "Hit direction должен быть инициализирован.");

            Vector2 incomingDirection = new Vector2(
                    hitDirection.X,
                    hitDirection.Y)
                .normalized;
            Bounds bounds = _rootCollider.bounds;
            Vector2 center = new Vector2(bounds.center.x, bounds.center.y);
            Vector2 extents = new Vector2(bounds.extents.x, bounds.extents.y);
            // Half the bounds diagonal plus the padding puts the probe outside the bounds box on
            // the side the hit came from, so ClosestPoint returns the facing surface point.
            // Example: extents (0.3, 0.4) give 0.5 + 0.05 = 0.55 from the center.
            float probeDistance = extents.magnitude + _surfaceProbePadding;
            Vector2 probeOrigin = center - incomingDirection * probeDistance;
            Vector2 surfacePoint = _rootCollider.ClosestPoint(probeOrigin);
            Vector2 spawnPoint = surfacePoint - incomingDirection * _surfaceOffset;
            Vector3 currentPosition = _ownerRuntime.transform.position;

            // X/Y берутся из ближайшей точки поверхности collider в мировых координатах,
            // а Z — от root со смещением, чтобы частицы рендерились на фиксированной глубине.
            transform.position = new Vector3(
                spawnPoint.x,
                spawnPoint.y,
                currentPosition.z + _zOffset);
            // Rotates about Z so the system's local +X axis points along the hit direction.
            // Example: direction (0, -1) gives -90 degrees.
            float angle = Mathf.Atan2(incomingDirection.y, incomingDirection.x) *
                          Mathf.Rad2Deg;
            transform.rotation = Quaternion.Euler(0.0f, 0.0f, angle);
            // The system is started only when it is stopped, so repeated hits do not restart it;
            // the burst itself comes from Emit with the configured count.
            if (!_particles.isPlaying)
                _particles.Play(withChildren: false);
            _particles.Emit(_particlesPerHit);
        }

        private void EnsureInitialized()
        {
            if (!_isInitialized)
                throw new InvalidOperationException(
                    $"{nameof(CreatureHitBloodParticles2D)} не был инициализирован.");
        }

        /// <summary>
        /// Unlike the frame checks, these helpers validate serialized fields and throw
        /// InvalidOperationException that names the field.
        /// </summary>
        private static void EnsureNonNegativeFinite(float value, string fieldName)
        {
            if (!IsFinite(value) || value < 0.0f)
                throw new InvalidOperationException(
                    $"Параметр '{fieldName}' должен быть конечным и неотрицательным.");
        }

        private static void EnsureFinite(float value, string fieldName)
        {
            if (!IsFinite(value))
                throw new InvalidOperationException(
                    $"Параметр '{fieldName}' должен быть конечным.");
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
