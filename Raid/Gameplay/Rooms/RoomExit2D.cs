/*
 * Sits on an exit trigger and republishes its physics enter and exit callbacks as events that
 * carry the exit and the other collider. It also stores a presentation state pushed in from
 * outside and raises PresentationStateChanged only on the first call or when availability flips.
 * On Awake it finds the nearest RoomAuthoring above it and validates its placement and trigger
 * setup against that room, so an exit outside a room throws.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Raid.Gameplay.Rooms
{
    /// <summary>
    /// Unity-триггер выхода из комнаты, испускающий события Enter/Exit
    /// при пересечении его коллайдерами и событие смены presentation-состояния.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RoomExit2D : MonoBehaviour
    {
        [SerializeField] private Collider2D _trigger;
        [SerializeField] private RoomExitGate2D _gate;
        /// <summary>
        /// Meaningful only once _hasPresentationState is true. The flag stays false until the first
        /// ApplyPresentationState call.
        /// </summary>
        private RoomExitPresentationState _presentationState;
        private bool _hasPresentationState;

        /// <summary>Необязательный authored-слой presentation-состояния прохода.</summary>
        public RoomExitGate2D Gate => _gate;

        public event Action<RoomExit2D, Collider2D> TriggerEntered;
        public event Action<RoomExit2D, Collider2D> TriggerExited;
        public event Action<RoomExit2D, RoomExitPresentationState> PresentationStateChanged;

        /// <summary>Trigger-коллайдер выхода.</summary>
        public Collider2D Trigger => _trigger;

        public bool HasPresentationState => _hasPresentationState;

        public RoomExitPresentationState PresentationState => _presentationState;

        private void Awake()
        {
            // GetComponentInParent also searches this object itself, but the validation below
            // requires the room to be a strict ancestor.
            var room = GetComponentInParent<RoomAuthoring>();
            if (room == null)
            {
                throw new InvalidOperationException(
                    $"{nameof(RoomExit2D)} '{name}' должен находиться внутри {nameof(RoomAuthoring)}.");
            }

            ValidateConfiguration(gameObject.scene, room);
        }

        /// <summary>
        /// Always stores the new state, but notifies only on the first call or when IsAvailable
        /// changes. For example, applying available, then available again, then unavailable raises
        /// two events.
        /// </summary>
        public void ApplyPresentationState(RoomExitPresentationState state)
        {
            bool shouldNotify =
                !_hasPresentationState ||
                _presentationState.IsAvailable != state.IsAvailable;

            _presentationState = state;
            _hasPresentationState = true;
            if (!shouldNotify)
            {
                return;
            }

            PresentationStateChanged?.Invoke(this, state);
        }

        /// <summary>
        /// If a gate is assigned, it is validated before the trigger checks, so a broken gate is
        /// reported even when the trigger is also misconfigured.
        /// </summary>
        public void ValidateConfiguration(
            UnityEngine.SceneManagement.Scene expectedScene,
            RoomAuthoring ownerRoom)
        {
            if (!expectedScene.IsValid())
            {
                throw new ArgumentException(
                    "Ожидаемая Unity-сцена должна быть валидной.",
                    nameof(expectedScene));
            }

            if (ownerRoom == null)
                throw new ArgumentNullException(nameof(ownerRoom));

            if (gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    $"Выход '{name}' должен находиться в ожидаемой Unity-сцене.");
            }

            if (ownerRoom.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    $"Комната выхода '{name}' должна находиться в ожидаемой сцене.");
            }

            if (!enabled || !gameObject.activeInHierarchy)
            {
                throw new InvalidOperationException(
                    $"Выход '{name}' должен быть включён и активен.");
            }

            if (transform == ownerRoom.transform ||
                !transform.IsChildOf(ownerRoom.transform))
            {
                throw new InvalidOperationException(
                    $"Выход '{name}' должен быть дочерним объектом комнаты '{ownerRoom.name}'.");
            }

            if (_trigger == null)
            {
                throw new InvalidOperationException(
                    $"Выход '{name}' не содержит trigger Collider2D.");
            }

            if (_gate != null)
                _gate.ValidateConfiguration(expectedScene, this);

            // The trigger must sit on this GameObject, so the OnTrigger callbacks below come from
            // its collider.
            if (_trigger.gameObject != gameObject)
            {
                throw new InvalidOperationException(
                    $"Trigger выхода '{name}' должен находиться на том же GameObject.");
            }

            if (_trigger.gameObject.scene != expectedScene)
            {
                throw new InvalidOperationException(
                    $"Trigger выхода '{name}' должен принадлежать ожидаемой сцене.");
            }

            if (!_trigger.enabled || !_trigger.gameObject.activeInHierarchy)
            {
                throw new InvalidOperationException(
                    $"Trigger выхода '{name}' должен быть включён и активен.");
            }

            if (!_trigger.isTrigger)
            {
                throw new InvalidOperationException(
                    $"Collider2D выхода '{name}' должен быть trigger-коллайдером.");
            }
        }

        /// <summary>
        /// A null collider is dropped, so subscribers never receive null as the other collider.
        /// </summary>
        private void OnTriggerEnter2D(Collider2D other)
        {
            if (other == null)
                return;

            TriggerEntered?.Invoke(this, other);
        }

        private void OnTriggerExit2D(Collider2D other)
        {
            if (other == null)
                return;

            TriggerExited?.Invoke(this, other);
        }
    }
}
