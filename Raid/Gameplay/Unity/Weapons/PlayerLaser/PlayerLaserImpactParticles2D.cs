/*
 * Places a looping impact effect at a hit point and rotates it so its local +X axis points along
 * the hit normal. The effect is lifted off the surface along that normal. A near-zero normal
 * counts as no impact and stops emission. As with the end effect, one flag makes ApplyImpact start
 * the systems only once until a stop. StopEmitting lets existing particles finish, while
 * ResetForReuse clears them. ValidateConfiguration throws on the first bad setting and requires
 * World simulation space.
 */
using System;
using UnityEngine;

namespace Raid.Gameplay.Unity.Weapons.PlayerLaser
{
    [DisallowMultipleComponent]
    public sealed class PlayerLaserImpactParticles2D : MonoBehaviour
    {
        /// <summary>
        /// Squared-length threshold: 0.000001 corresponds to a normal length of 0.001.
        /// </summary>
        private const float NormalEpsilonSqr = 0.000001f;

        /// <summary>
        /// Distance in world units that the effect is pushed off the surface along the normal.
        /// </summary>
        [Header("Placement")]
        [SerializeField]
        [Min(0.0f)]
        private float _surfaceOffset = 0.02f;

        [Header("Particles")]
        [SerializeField]
        private ParticleSystem _rootParticles;

        private bool _isEmitting;

        public void ApplyImpact(Vector2 position, Vector2 normal, float z)
        {
            // The squared length avoids a square root. A normal this short has no usable direction
            // to normalize or to rotate toward.
            if (normal.sqrMagnitude <= NormalEpsilonSqr)
            {
                StopEmitting();
                return;
            }

            Vector2 normalizedNormal = normal.normalized;
            // Example: a hit at (3, 1) with normal (0, 2) normalizes to (0, 1), so the default
            // offset of 0.02 puts the effect at (3, 1.02).
            Vector2 impactPosition = position + normalizedNormal * _surfaceOffset;
            transform.position = new Vector3(
                impactPosition.x,
                impactPosition.y,
                z);

            // Atan2(y, x) gives the normal's angle from +X. For (0, 1) that is 90 degrees, so a
            // rotation about Z turns local +X onto the normal.
            float angleDegrees = Mathf.Atan2(
                normalizedNormal.y,
                normalizedNormal.x) * Mathf.Rad2Deg;

            transform.rotation = Quaternion.Euler(0.0f, 0.0f, angleDegrees);
            // The transform is updated before this check, so an effect that is already playing
            // still tracks the moving hit point.
            if (_isEmitting)
            {
                return;
            }

            _rootParticles.Play(true);
            _isEmitting = true;
        }

        public void StopEmitting()
        {
            if (!_isEmitting)
            {
                return;
            }

            // StopEmitting does not clear, so particles already emitted live out their lifetime.
            // In World space they stay where they spawned.
            _rootParticles.Stop(
                true,
                ParticleSystemStopBehavior.StopEmitting);

            _isEmitting = false;
        }

        /// <summary>
        /// This stops without checking the flag and clears live particles, so a reused instance
        /// starts with nothing on screen.
        /// </summary>
        public void ResetForReuse()
        {
            _rootParticles.Stop(
                true,
                ParticleSystemStopBehavior.StopEmittingAndClear);

            _isEmitting = false;
        }

        public void ValidateConfiguration()
        {
            if (_rootParticles == null)
            {
                throw new InvalidOperationException(
                    "Player Laser Impact Particles не содержит Root Particles.");
            }

            Transform particlesRoot = _rootParticles.transform;
            if (particlesRoot != transform && !particlesRoot.IsChildOf(transform))
            {
                throw new InvalidOperationException(
                    "Root Particles должен находиться на объекте Player Laser Impact Particles или внутри его hierarchy.");
            }

            // The Min attribute only limits inspector input. This check also rejects NaN and
            // infinity, which would carry into the computed position.
            if (_surfaceOffset < 0.0f ||
                float.IsNaN(_surfaceOffset) ||
                float.IsInfinity(_surfaceOffset))
            {
                throw new InvalidOperationException(
                    "Surface Offset должен быть конечным неотрицательным значением.");
            }

            if (!_rootParticles.main.loop)
            {
                throw new InvalidOperationException(
                    "Root Particles должен работать в Looping mode.");
            }

            ParticleSystem[] systems = GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem system in systems)
            {
                ParticleSystem.MainModule main = system.main;
                // World space leaves emitted particles where they spawned while the transform
                // moves, unlike the end effect, which requires Local.
                if (main.simulationSpace != ParticleSystemSimulationSpace.World)
                {
                    throw new InvalidOperationException(
                        $"ParticleSystem '{system.name}' должен использовать Simulation Space = World.");
                }

                if (main.playOnAwake)
                {
                    throw new InvalidOperationException(
                        $"ParticleSystem '{system.name}' не должен использовать Play On Awake.");
                }

                if (main.stopAction != ParticleSystemStopAction.None)
                {
                    throw new InvalidOperationException(
                        $"ParticleSystem '{system.name}' должен использовать Stop Action = None.");
                }
            }
        }
    }
}
