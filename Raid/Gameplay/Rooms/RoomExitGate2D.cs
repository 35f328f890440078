/*
 * Drives a room exit's gate. It validates that its approach trigger, the Animator and a separate
 * solid blocking collider are wired in the expected scene under the owning RoomExit2D. It raises
 * events when colliders enter or leave the approach trigger and fires the Animator's Open trigger
 * once on request. Awake looks up the owning exit among its parents and runs the full validation,
 * so a misconfigured gate throws as soon as it wakes. ValidateConfiguration checks the gate
 * itself, then the approach trigger, the Animator and the blocking collider, stopping at the first
 * failure.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Raid.Gameplay.Rooms
{
    [DisallowMultipleComponent]
    public sealed class RoomExitGate2D : MonoBehaviour
    {
        /// <summary>
        /// Hashed once and used both to fire the trigger and to find the matching parameter in
        /// HasOpenTrigger.
        /// </summary>
        static readonly int OpenTriggerId = Animator.StringToHash("Open");

        [SerializeField]
        Collider2D _approachTrigger;
        [SerializeField]
        Animator _animator;
        [SerializeField]
        Collider2D _blockingCollider;

        /// <summary>
        /// Only TryRequestOpen sets this, and nothing in this class resets it to false, so an open
        /// request is latched.
        /// </summary>
        bool _isOpenRequested;

        /// <summary>
        /// Срабатывает, когда коллайдер вошёл в approach trigger решётки.
        /// </summary>
        public event Action<RoomExitGate2D, Collider2D> ApproachEntered;

        /// <summary>
        /// Срабатывает, когда коллайдер покинул approach trigger решётки.
        /// </summary>
        public event Action<RoomExitGate2D, Collider2D> ApproachExited;

        public bool IsOpenRequested => _isOpenRequested;

        public Collider2D ApproachTrigger => _approachTrigger;
        public Collider2D BlockingCollider => _blockingCollider;

        void Awake()
        {
            // GetComponentInParent also searches this GameObject, so a RoomExit2D on the gate's
            // own object is found here and then rejected by the strict-child check in
            // ValidateConfiguration.
            RoomExit2D ownerExit = GetComponentInParent<RoomExit2D>();
            if (ownerExit == null)
            {
                throw new InvalidOperationException(
                    $"RoomExitGate2D '{name}' должен находиться внутри RoomExit2D."
                );
            }

            ValidateConfiguration(gameObject.scene, ownerExit);
        }

        /// <summary>
        /// Returns true only on the first call; later calls return false without touching the
        /// Animator, so callers may call it repeatedly. It relies on _animator being set, which the
        /// validation in Awake requires.
        /// </summary>
        public bool TryRequestOpen()
        {
            if (_isOpenRequested)
            {
                return false;
            }

            _isOpenRequested = true;
            _animator.SetTrigger(OpenTriggerId);
            return true;
        }

        public void ValidateConfiguration(
            UnityEngine.SceneManagement.Scene expectedScene,
            RoomExit2D ownerExit
        )
        {
            // A default Scene value is not valid, so passing one throws ArgumentException before
            // any other check.
            if (!expectedScene.IsValid())
            {
                throw new ArgumentException(
                    "Ожидаемая Unity-сцена должна быть валидной.",
                    nameof(expectedScene)
                );
            }

            if (ownerExit == null)
            {
                throw new ArgumentNullException(nameof(ownerExit));
            }

            if (gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    $"Решётка выхода '{name}' должна находиться в ожидаемой сцене."
                );
            }

            // Validation fails for a disabled component or an inactive hierarchy, so it has to run
            // while the gate is live.
            if (!enabled || !gameObject.activeInHierarchy)
            {
                throw new InvalidOperationException(
                    $"Решётка выхода '{name}' должна быть включена и активна."
                );
            }

            // Transform.IsChildOf is also true for the transform itself, so the equality test is
            // what rejects a gate placed on the exit's own object.
            if (
                transform == ownerExit.transform ||
                !transform.IsChildOf(ownerExit.transform)
            )
            {
                throw new InvalidOperationException(
                    $"Решётка выхода '{name}' должна быть дочерним объектом " +
                    $"выхода '{ownerExit.name}'."
                );
            }

            ValidateApproachTrigger(expectedScene);
            ValidateAnimator(expectedScene, ownerExit);
            ValidateBlockingCollider(expectedScene, ownerExit);
        }

        void ValidateApproachTrigger(UnityEngine.SceneManagement.Scene expectedScene)
        {
            if (_approachTrigger == null)
            {
                throw new InvalidOperationException(
                    $"Решётка выхода '{name}' не содержит approach trigger."
                );
            }

            // Must sit on the gate's own GameObject, because Unity sends OnTriggerEnter2D and
            // OnTriggerExit2D to scripts on the collider's GameObject, and that is how the
            // approach events are raised.
            if (_approachTrigger.gameObject != gameObject)
            {
                throw new InvalidOperationException(
                    $"Approach trigger решётки '{name}' должен находиться на " +
                    $"том же GameObject."
                );
            }

            if (_approachTrigger.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    $"Approach trigger решётки '{name}' должен принадлежать " +
                    $"ожидаемой сцене."
                );
            }

            if (
                !_approachTrigger.enabled ||
                !_approachTrigger.gameObject.activeInHierarchy
            )
            {
                throw new InvalidOperationException(
                    $"Approach trigger решётки '{name}' должен быть активен."
                );
            }

            if (!_approachTrigger.isTrigger)
            {
                throw new InvalidOperationException(
                    $"Approach collider решётки '{name}' должен быть trigger."
                );
            }
        }

        void ValidateAnimator(UnityEngine.SceneManagement.Scene expectedScene, RoomExit2D ownerExit)
        {
            if (_animator == null)
            {
                throw new InvalidOperationException(
                    $"Решётка выхода '{name}' не содержит Animator."
                );
            }

            if (_animator.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    $"Animator решётки '{name}' должен принадлежать " +
                    $"ожидаемой сцене."
                );
            }

            // The Animator lives on the exit's root object, not on the gate, so it is compared
            // with ownerExit.gameObject.
            if (_animator.gameObject != ownerExit.gameObject)
            {
                throw new InvalidOperationException(
                    $"Animator решётки '{name}' должен находиться на корневом " +
                    $"объекте выхода '{ownerExit.name}'."
                );
            }

            if (!_animator.enabled || !_animator.gameObject.activeInHierarchy)
            {
                throw new InvalidOperationException(
                    $"Animator решётки '{name}' должен быть включён " +
                    $"и активен."
                );
            }

            if (_animator.runtimeAnimatorController == null)
            {
                throw new InvalidOperationException(
                    $"Animator решётки '{name}' не содержит " +
                    $"Runtime Animator Controller."
                );
            }

            // Without a Trigger parameter named Open, the SetTrigger call in TryRequestOpen would
            // have nothing to fire.
            if (!HasOpenTrigger(_animator))
            {
                throw new InvalidOperationException(
                    $"Animator решётки '{name}' должен содержать " +
                    $"Trigger-параметр 'Open'."
                );
            }
        }

        void ValidateBlockingCollider(UnityEngine.SceneManagement.Scene expectedScene, RoomExit2D ownerExit)
        {
            if (_blockingCollider == null)
            {
                throw new InvalidOperationException(
                    $"Решётка выхода '{name}' не содержит blocking Collider2D."
                );
            }

            // Must differ from both the approach trigger and the exit's Trigger, so blocking and
            // detection do not share a collider.
            if (
                _blockingCollider == _approachTrigger ||
                _blockingCollider == ownerExit.Trigger
            )
            {
                throw new InvalidOperationException(
                    $"Blocking collider решётки '{name}' должен быть " +
                    $"отдельным Collider2D."
                );
            }

            if (_blockingCollider.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    $"Blocking collider решётки '{name}' должен принадлежать " +
                    $"ожидаемой сцене."
                );
            }

            if (
                _blockingCollider.transform == ownerExit.transform ||
                !_blockingCollider.transform.IsChildOf(ownerExit.transform)
            )
            {
                throw new InvalidOperationException(
                    $"Blocking collider решётки '{name}' должен находиться на " +
                    $"дочернем объекте выхода."
                );
            }

            if (
                !_blockingCollider.enabled ||
                !_blockingCollider.gameObject.activeInHierarchy
            )
            {
                throw new InvalidOperationException(
                    $"Blocking collider решётки '{name}' должен быть активен."
                );
            }

            // A trigger collider would not block movement, so the blocking collider has to be
            // solid.
            if (_blockingCollider.isTrigger)
            {
                throw new InvalidOperationException(
                    $"Blocking collider решётки '{name}' не должен быть trigger."
                );
            }
        }

        /// <summary>
        /// Matches by name hash and by type, so a Bool or Float parameter named Open does not
        /// count.
        /// </summary>
        static bool HasOpenTrigger(Animator animator)
        {
            foreach (
                AnimatorControllerParameter parameter
                in animator.parameters
            )
            {
                if (
                    parameter.nameHash == OpenTriggerId &&
                    parameter.type == AnimatorControllerParameterType.Trigger
                )
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Forwards every non-null collider to subscribers; any filtering by who entered is left to
        /// them.
        /// </summary>
        void OnTriggerEnter2D(Collider2D other)
        {
            if (other == null)
            {
                return;
            }

            ApproachEntered?.Invoke(this, other);
        }

        void OnTriggerExit2D(Collider2D other)
        {
            if (other == null)
            {
                return;
            }

            ApproachExited?.Invoke(this, other);
        }
    }
}
