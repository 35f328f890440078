/*
 * Places a looping particle effect at a 2D point with a depth supplied by the caller, and keeps it
 * playing while the point keeps being reported. ApplyEnd moves the object on every call, but it
 * starts the root system only on the first call after a stop, which one flag tracks. StopEmitting
 * and ResetForReuse both halt all the systems and clear their particles. StopEmitting acts only
 * when the flag says the effect is playing. ValidateConfiguration throws on the first broken rule
 * in the serialized setup.
 */
using System;
using UnityEngine;

namespace Raid.Gameplay.Unity.Weapons.PlayerLaser
{
    [DisallowMultipleComponent]
    public sealed class PlayerLaserEndParticles2D : MonoBehaviour
    {
        [Header("Particles")]
        [SerializeField]
        private ParticleSystem _rootParticles;

        /// <summary>
        /// True from a Play until the next stop, so repeated ApplyEnd calls do not call Play again.
        /// </summary>
        private bool _isEmitting;

        public void ApplyEnd(Vector2 position, float z)
        {
            // The position is set before the early return, so an effect that is already playing
            // still follows the point it is given.
            transform.position = new Vector3(position.x, position.y, z);
            if (_isEmitting)
            {
                return;
            }

            // Passing true also plays every child particle system.
            _rootParticles.Play(true);
            _isEmitting = true;
        }

        public void StopEmitting()
        {
            if (!_isEmitting)
            {
                return;
            }

            // StopEmittingAndClear removes live particles at once, so nothing is left at the last
            // position.
            _rootParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            _isEmitting = false;
        }

        public void ResetForReuse()
        {
            // Unlike StopEmitting, this ignores the flag, so a reused instance is cleared even if
            // the flag and the particle state disagree.
            _rootParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            _isEmitting = false;
        }

        public void ValidateConfiguration()
        {
            if (_rootParticles == null)
            {
                throw new InvalidOperationException(
                    "Player Laser End Particles не содержит Root Particles.");
            }

            Transform particlesRoot = _rootParticles.transform;
            if (particlesRoot != transform && !particlesRoot.IsChildOf(transform))
            {
                throw new InvalidOperationException(
                    "Root Particles должен находиться на объекте Player Laser End Particles или внутри его hierarchy.");
            }

            if (!_rootParticles.main.loop)
            {
                throw new InvalidOperationException(
                    "Root Particles должен работать в Looping mode.");
            }

            // Passing true includes inactive children, and the result also holds the root system
            // itself. With Local simulation space, live particles move with the transform as
            // ApplyEnd repositions it.
            ParticleSystem[] systems = GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem system in systems)
            {
                ParticleSystem.MainModule main = system.main;
                if (main.simulationSpace != ParticleSystemSimulationSpace.Local)
                {
                    throw new InvalidOperationException(
                        $"ParticleSystem '{system.name}' должен использовать Simulation Space = Local.");
                }

                // Play On Awake would start emission without setting _isEmitting, which would
                // leave StopEmitting unable to stop it.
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
