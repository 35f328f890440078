/*
 * Each frame, this service finds the nearest usable interactable around the player's sensor,
 * highlights it and starts one asynchronous interaction when an interact press is consumed.
 * Initialize must run once, with a player that carries the sensor, before Tick does anything more
 * than clear focus. Only one target is focused at a time, held in a single field, and a prompt cue
 * plays when focusing it succeeds. While an interaction task runs, the game is frozen, input is
 * blocked or the scene is ending, focus is cleared and no new interaction starts.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Raid.Application.Audio;
using Raid.Application.Freeze;
using Raid.Application.Input;
using Raid.Application.Lifetime;
using Raid.Gameplay.Unity.Input;
using Raid.Gameplay.Unity.Interaction;
using Raid.Gameplay.Unity.Runtime;
using UnityEngine;

namespace Raid.Composition.Gameplay.Interaction
{
    public sealed class PlayerInteractionSceneService : IDisposable
    {
        private readonly IPlayerInteractionInputSource _inputSource;
        private readonly IGameFreeze _gameFreeze;
        private readonly IInputGate _inputGate;
        private readonly IAudioCuePlayer _audioCuePlayer;
        private readonly SceneLifetime _sceneLifetime;

        /// <summary>
        /// Scratch buffers, cleared at the start of every scan. The list receives the overlap hits,
        /// and the dictionary keeps the smallest squared distance for each interactable, because
        /// one interactable can own several colliders.
        /// </summary>
        private readonly List<Collider2D> _overlapResults = new(16);
        private readonly Dictionary<PlayerInteractable2D, float> _candidateDistances = new(16);

        private PlayerRuntime _playerRuntime;
        private PlayerInteractable2D _focusedInteractable;
        private PlayerInteractionSensor2D _sensor;
        private ContactFilter2D _contactFilter;
        /// <summary>
        /// Starts as a completed task, so the first Tick is not treated as if an interaction were
        /// still in progress.
        /// </summary>
        private Task _activeInteraction = Task.CompletedTask;

        private bool _isInitialized;
        private bool _isDisposed;

        public PlayerInteractionSceneService(
            IPlayerInteractionInputSource inputSource,
            IGameFreeze gameFreeze,
            IInputGate inputGate,
            SceneLifetime sceneLifetime,
            IAudioCuePlayer audioCuePlayer)
        {
            _inputSource = inputSource ??
                           throw new ArgumentNullException(nameof(inputSource));
            _gameFreeze = gameFreeze ??
                          throw new ArgumentNullException(nameof(gameFreeze));
            _inputGate = inputGate ??
                         throw new ArgumentNullException(nameof(inputGate));
            _sceneLifetime = sceneLifetime ??
                             throw new ArgumentNullException(nameof(sceneLifetime));
            _audioCuePlayer = audioCuePlayer ??
                              throw new ArgumentNullException(nameof(audioCuePlayer));
        }

        public void Initialize(PlayerRuntime playerRuntime)
        {
            // A second call throws rather than replacing the player, and a call after Dispose
            // throws as well.
            EnsureNotDisposed();

            if (_isInitialized)
            {
                throw new InvalidOperationException(
                    $"{nameof(PlayerInteractionSceneService)} уже инициализирован.");
            }

            _playerRuntime = playerRuntime ??
                             throw new ArgumentNullException(nameof(playerRuntime));

            _sensor = _playerRuntime.GetComponent<PlayerInteractionSensor2D>();

            if (_sensor == null)
            {
                throw new InvalidOperationException(
                    $"{nameof(PlayerRuntime)} не содержит {nameof(PlayerInteractionSensor2D)}.");
            }

            // The layer mask from the sensor is read only once here, so any later change to it on
            // the sensor is not seen by the filter.
            _sensor.ValidateConfiguration(_playerRuntime);

            // Limits the overlap query to the sensor's layers and also counts trigger colliders as
            // hits.
            _contactFilter = new ContactFilter2D
            {
                useLayerMask = true,
                layerMask = _sensor.InteractionLayerMask,
                useTriggers = true
            };

            _isInitialized = true;
        }

        public void Tick()
        {
            if (_isDisposed ||
                !_isInitialized ||
                _sceneLifetime.IsCancellationRequested)
            {
                ClearInteractionFocus();
                return;
            }

            // Clearing focus here hides the prompt while an interaction runs, so no second
            // interaction can start until the stored task has completed.
            if (_gameFreeze.IsFrozen ||
                _inputGate.IsBlocked ||
                !_activeInteraction.IsCompleted)
            {
                ClearInteractionFocus();
                return;
            }

            if (!TryFindNearestInteractable(out PlayerInteractable2D interactable))
            {
                ClearInteractionFocus();
                return;
            }

            // The interact press is read only after a target is focused, so this method never
            // reads it when nothing is in range.
            SetInteractionFocus(interactable);

            if (!_inputSource.ConsumeInteractPressed())
            {
                return;
            }

            // Focus is dropped before starting, and the stored task then makes later ticks skip
            // both scanning and input until it finishes.
            ClearInteractionFocus();
            _activeInteraction = ExecuteInteractionAsync(interactable);
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            // The flag is set first, so any Tick after this point only clears focus and returns.
            _isDisposed = true;
            ClearInteractionFocus();

            _overlapResults.Clear();
            _candidateDistances.Clear();

            _playerRuntime = null;
            _sensor = null;
            _isInitialized = false;
        }

        private bool TryFindNearestInteractable(
            out PlayerInteractable2D interactable)
        {
            interactable = null;

            _overlapResults.Clear();
            _candidateDistances.Clear();

            Vector2 origin = _sensor.OriginPosition;

            Physics2D.OverlapCircle(
                origin,
                _sensor.Radius,
                _contactFilter,
                _overlapResults);

            for (int index = 0; index < _overlapResults.Count; index++)
            {
                Collider2D collider = _overlapResults[index];

                if (collider == null ||
                    !collider.enabled ||
                    !collider.gameObject.activeInHierarchy)
                {
                    continue;
                }

                PlayerInteractable2D candidate =
                    collider.GetComponentInParent<PlayerInteractable2D>();

                if (candidate == null ||
                    !candidate.CanInteract(_playerRuntime))
                {
                    continue;
                }

                // The distance is measured to the collider's closest point rather than to its
                // centre, and it is squared to avoid a root. For example, a closest point 3 units
                // right and 4 units up from the origin gives 25.
                float distanceSquared =
                    (collider.ClosestPoint(origin) - origin).sqrMagnitude;

                // A candidate reached through several colliders keeps its smallest value. If the
                // first collider gives 9 and the second gives 4, the stored value becomes 4.
                if (_candidateDistances.TryGetValue(candidate, out float storedDistance))
                {
                    if (distanceSquared < storedDistance)
                    {
                        _candidateDistances[candidate] = distanceSquared;
                    }
                }
                else
                {
                    _candidateDistances.Add(candidate, distanceSquared);
                }
            }

            if (_candidateDistances.Count == 0)
            {
                return false;
            }

            float nearestDistance = float.PositiveInfinity;
            int nearestStableId = int.MaxValue;

            foreach (KeyValuePair<PlayerInteractable2D, float> pair
                in _candidateDistances)
            {
                PlayerInteractable2D candidate = pair.Key;
                float distance = pair.Value;

                int candidateStableId =
                    candidate.GetEntityId().GetHashCode();

                // On the first pair, any finite distance beats infinity. When two distances are
                // approximately equal, the lower stable id wins, so the result does not depend on
                // dictionary order. For example, two candidates at 4.0 with ids 7 and 3 always
                // resolve to 3.
                bool isNearer =
                    distance < nearestDistance ||
                    (Mathf.Approximately(distance, nearestDistance) &&
                     candidateStableId < nearestStableId);

                if (!isNearer)
                {
                    continue;
                }

                interactable = candidate;
                nearestDistance = distance;
                nearestStableId = candidateStableId;
            }

            return interactable != null;
        }

        private void SetInteractionFocus(PlayerInteractable2D interactable)
        {
            // Re-focusing the same target does nothing, so the cue plays only when the target
            // changes.
            if (ReferenceEquals(_focusedInteractable, interactable))
            {
                return;
            }

            if (_focusedInteractable != null)
            {
                _focusedInteractable.SetInteractionFocused(false);
            }

            _focusedInteractable = interactable;

            if (_focusedInteractable == null)
            {
                return;
            }

            // The cue plays only when the interactable reports that focusing it took effect.
            if (_focusedInteractable.SetInteractionFocused(true))
            {
                _audioCuePlayer.Play(AudioCueId.InteractionPromptShow);
            }
        }

        private void ClearInteractionFocus()
        {
            SetInteractionFocus(null);
        }

        private async Task ExecuteInteractionAsync(
            PlayerInteractable2D interactable)
        {
            // Cancellation caused by the scene ending is swallowed, and any other exception is
            // logged. The task therefore never faults, and Tick keeps working after a failed
            // interaction.
            try
            {
                await interactable.InteractAsync(
                    _playerRuntime,
                    _sceneLifetime.Token);
            }
            catch (OperationCanceledException)
                when (_sceneLifetime.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        private void EnsureNotDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(
                    nameof(PlayerInteractionSceneService));
            }
        }
    }
}
