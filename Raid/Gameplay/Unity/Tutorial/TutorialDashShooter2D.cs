/*
 * Drives one projectile body in a repeating physics-step cycle: an initial delay, a linear move
 * from the start point to the end point over a fixed travel time, then a jump back to the start
 * and a reload delay. FixedUpdate advances the cycle only after StartLoop has set it running, and
 * StopLoop halts it and puts the projectile back at the start. Timing depends only on the fixed
 * time step, so every run moves the projectile the same way. ValidateConfiguration requires a
 * kinematic, simulated body and two distinct points, all in the expected scene.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Raid.Gameplay.Unity.Tutorial
{
    /// <summary>
    /// A deterministic timed shooter for a dash tutorial. Its scene-local
    /// kinematic projectile travels from the Start point to the End point,
    /// then waits for the reload time before the next shot.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class TutorialDashShooter2D : MonoBehaviour
    {
        [Header("Projectile")]
        [SerializeField]
        private Rigidbody2D _projectileBody;
        [SerializeField]
        private Transform _startPoint;
        [SerializeField]
        private Transform _endPoint;

        [Header("Timing")]
        [SerializeField]
        [Min(0.01f)]
        private float _travelSeconds = 0.75f;
        [SerializeField]
        [Min(0f)]
        private float _initialDelaySeconds = 0.50f;
        [SerializeField]
        [Min(0f)]
        private float _reloadSeconds = 0.65f;

        /// <summary>
        /// Seconds spent in the current flight; it is divided by _travelSeconds to get the
        /// interpolation factor.
        /// </summary>
        private float _travelElapsed;
        /// <summary>
        /// Countdown used for both the initial delay and each reload; travel starts once it drops
        /// to zero or below.
        /// </summary>
        private float _delayRemaining;
        private bool _isTravelling;
        private bool _isRunning;

        private void Awake()
        {
            ValidateConfiguration(gameObject.scene);
            // Placing the body at the start in Awake keeps it away from the path until StartLoop
            // is called.
            ResetProjectile();
        }

        private void FixedUpdate()
        {
            if (!_isRunning)
            {
                return;
            }

            float deltaTime = Time.fixedDeltaTime;
            // With the defaults and a 0.02 s fixed step, the 0.5 s initial delay lasts about 25
            // steps. Travel then starts and advances on that same step, so the first move already
            // covers 0.02 / 0.75 ≈ 2.7% of the path.
            if (!_isTravelling)
            {
                _delayRemaining -= deltaTime;
                if (_delayRemaining > 0f)
                {
                    return;
                }

                BeginTravel();
            }

            _travelElapsed += deltaTime;
            // Clamp01 stops an overshooting final step past the end. For example, 38 steps of 0.02
            // s give 0.76 s, which is more than 0.75 s, and the clamp lands the body exactly on
            // End.
            float normalizedTime = Mathf.Clamp01(
                _travelElapsed / _travelSeconds);
            Vector2 position = Vector2.Lerp(
                _startPoint.position,
                _endPoint.position,
                normalizedTime);
            // MovePosition moves the kinematic body through the physics step instead of
            // teleporting it, so the projectile sweeps the path and its contacts register along
            // the way.
            _projectileBody.MovePosition(position);

            if (normalizedTime < 1f)
            {
                return;
            }

            // On arrival the body is snapped straight back to the start and the reload countdown
            // begins; the next flight starts from the delay branch above.
            ResetProjectile();
            _isTravelling = false;
            _delayRemaining = _reloadSeconds;
        }

        public void ValidateConfiguration(UnityEngine.SceneManagement.Scene expectedScene)
        {
            if (!expectedScene.IsValid())
            {
                throw new ArgumentException(
                    "Ожидаемая Tutorial-сцена должна быть валидной.",
                    nameof(expectedScene));
            }

            if (_projectileBody == null)
            {
                throw new InvalidOperationException(
                    $"TutorialDashShooter2D '{name}' не содержит projectile body.");
            }

            if (_startPoint == null || _endPoint == null)
            {
                throw new InvalidOperationException(
                    $"TutorialDashShooter2D '{name}' не содержит start/end point.");
            }

            if (_projectileBody.gameObject.scene != expectedScene ||
                _startPoint.gameObject.scene != expectedScene ||
                _endPoint.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    "TutorialDashShooter2D должен использовать только scene-local объекты.");
            }

            if (_projectileBody.bodyType != RigidbodyType2D.Kinematic)
            {
                throw new InvalidOperationException(
                    "Tutorial Dash projectile должен использовать Kinematic Rigidbody2D.");
            }

            if (!_projectileBody.simulated)
            {
                throw new InvalidOperationException(
                    "Tutorial Dash projectile должен участвовать в Physics2D.");
            }

            if (_travelSeconds <= 0f)
            {
                throw new InvalidOperationException(
                    "Время движения Tutorial projectile должно быть больше нуля.");
            }

            // Two points 0.01 units apart or closer count as the same point; the check uses the
            // transforms' world positions at validation time.
            if (Vector2.Distance(_startPoint.position, _endPoint.position) <= 0.01f)
            {
                throw new InvalidOperationException(
                    "Start и End Tutorial projectile должны находиться в разных точках.");
            }
        }

        public void StartLoop()
        {
            // StartLoop restarts the cycle from scratch each time it is called, beginning with the
            // initial delay rather than the reload.
            ResetProjectile();
            _travelElapsed = 0f;
            _delayRemaining = _initialDelaySeconds;
            _isTravelling = false;
            _isRunning = true;
        }

        public void StopLoop()
        {
            _isRunning = false;
            _isTravelling = false;
            _travelElapsed = 0f;
            _delayRemaining = 0f;
            ResetProjectile();
        }

        private void BeginTravel()
        {
            _travelElapsed = 0f;
            _isTravelling = true;
            // Setting position teleports the body to Start for a flight that begins in this step;
            // the interpolated move that follows in the same step then advances it.
            _projectileBody.position = _startPoint.position;
        }

        private void ResetProjectile()
        {
            // The null guard lets ResetProjectile run from Awake even when the configuration is
            // incomplete.
            if (_projectileBody == null || _startPoint == null)
            {
                return;
            }

            _projectileBody.position = _startPoint.position;
        }
    }
}
