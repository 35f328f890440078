/*
 * Spawns short-lived tinted copies of the player's sprites while a dash is active, taking them
 * from a fixed pool of hidden slots built under this object. Initialize validates the setup,
 * records the owner's entity id and builds the pool. ApplySimulationFrame tracks the dash flag
 * from each frame, and Tick counts down and takes a free slot whenever the countdown reaches zero.
 * Each emitted slot is detached into world space, copies every source renderer and runs one
 * DOTween sequence that fades and rescales it, then returns the slot when it completes.
 * ResetForReuse puts every slot back and requires Initialize again.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Unity.Runtime;
using UnityEngine;
using EntityId = Raid.Gameplay.Entities.EntityId;

namespace Raid.Gameplay.Unity.Presentation
{
    /// <summary>
    /// Визуальный pooled afterimage-backend Player Motion Intent.
    /// Использует только локальный Dash request из <see cref="CreatureSimulationFrame" />,
    /// не вызывает Core simulation, не хранит gameplay-state и не меняет ownership
    /// между GameObject/Renderer/Material lifecycle, создаёт исключительно локальные
    /// GameObject/Renderer/Material/DOTween presentation-resources.
    /// 
    /// Визуальный слой должен находиться на корне Entity Presentation,
    /// потому что runtime afterimage является dynamic visual effect и не должен
    /// inherit-ить orientation characterContainer.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PlayerDashAfterimagePresentation2D : MonoBehaviour
    {
        /// <summary>
        /// Index i of this array maps to Renderers[i] of every slot, so each slot holds one ghost
        /// per source renderer, counted when the slot is built.
        /// </summary>
        [SerializeField]
        private SpriteRenderer[] _sourceRenderers = Array.Empty<SpriteRenderer>();

        [Header("Pool")]
        [SerializeField]
        [Min(1)]
        private int _poolCapacity = 6;

        [Header("Emission")]
        [SerializeField]
        [Min(0.01f)]
        private float _emissionInterval = 0.045f;

        [SerializeField]
        [Min(0.01f)]
        private float _lifetime = 0.16f;

        [Header("Visual")]
        [SerializeField]
        private Color _ghostTint = new Color(1f, 0.08f, 0.08f, 1f);

        [SerializeField]
        [Range(0f, 1f)]
        private float _startAlpha = 0.30f;

        [SerializeField]
        [Min(1f)]
        private float _horizontalSmearMultiplier = 1.16f;

        [SerializeField]
        [Min(0.01f)]
        private float _smearRecoveryDuration = 0.055f;

        [SerializeField]
        [Min(0.01f)]
        private float _endScaleMultiplier = 0.96f;

        [SerializeField]
        private int _sortingOrderOffset = -1;

        [Header("Sources")]
        [SerializeField]
        private Material _ghostMaterial;

        /// <summary>
        /// Empty until Initialize; rebuilt only when its length differs from _poolCapacity.
        /// </summary>
        private AfterimageSlot[] _slots = Array.Empty<AfterimageSlot>();
        /// <summary>
        /// Frames for any other entity are rejected; cleared by ResetForReuse.
        /// </summary>
        private EntityId _ownerEntityId;

        /// <summary>
        /// Countdown to the next emission; set to 0 when a dash starts so the next positive Tick
        /// emits at once.
        /// </summary>
        private float _timeUntilEmission;
        /// <summary>
        /// Last dash flag seen; Tick emits only while this is true.
        /// </summary>
        private bool _isDashActive;
        /// <summary>
        /// False until the first frame after initialization, so that frame is recorded even when it
        /// repeats the default false.
        /// </summary>
        private bool _hasDashState;
        private bool _isInitialized;

        /// <summary>
        /// Сообщает, был ли afterimage backend инициализирован.
        /// </summary>
        public bool IsInitialized => _isInitialized;

        /// <summary>
        /// Валидирует Scene/runtime-конфигурацию afterimage backend.
        /// </summary>
        public void ValidateConfiguration(
            PhysicsEntityRuntime ownerRuntime,
            Transform presentationRoot)
        {
            // Throws on the first broken rule and changes no fields, so it can run on its own as
            // well as from Initialize.
            if (ownerRuntime == null)
            {
                throw new ArgumentNullException(nameof(ownerRuntime));
            }

            if (!(ownerRuntime is PlayerRuntime))
            {
                throw new InvalidOperationException(
                    "PlayerDashAfterimagePresentation2D может использоваться только Player.");
            }

            if (presentationRoot == null)
            {
                throw new ArgumentNullException(nameof(presentationRoot));
            }

            // The component must sit on the presentation root itself, not on a child of it.
            if (transform != presentationRoot)
            {
                throw new InvalidOperationException(
                    "PlayerDashAfterimagePresentation2D должен находиться на корне Entity Presentation.");
            }

            if (_ghostMaterial == null)
            {
                throw new InvalidOperationException(
                    "Dash ghost material не назначен.");
            }

            if (_sourceRenderers == null || _sourceRenderers.Length == 0)
            {
                throw new InvalidOperationException(
                    "Dash afterimage не содержит source SpriteRenderer.");
            }

            if (_poolCapacity <= 0)
            {
                throw new InvalidOperationException(
                    "Размер afterimage pool должен быть положительным.");
            }

            EnsurePositiveFinite(_emissionInterval, nameof(_emissionInterval));
            EnsurePositiveFinite(_lifetime, nameof(_lifetime));
            EnsurePositiveFinite(_endScaleMultiplier, nameof(_endScaleMultiplier));
            EnsurePositiveFinite(_smearRecoveryDuration, nameof(_smearRecoveryDuration));

            if (!IsFinite(_horizontalSmearMultiplier) || _horizontalSmearMultiplier < 1f)
            {
                throw new InvalidOperationException(
                    "_horizontalSmearMultiplier должен быть конечным и не меньше 1.");
            }

            EnsureUnitInterval(_startAlpha, nameof(_startAlpha));
            EnsureColor(_ghostTint, nameof(_ghostTint));

            // Catches a renderer listed twice, which would make two ghosts per emission copy the
            // same source.
            HashSet<SpriteRenderer> sourceSet = new HashSet<SpriteRenderer>();

            for (int i = 0; i < _sourceRenderers.Length; i++)
            {
                SpriteRenderer source = _sourceRenderers[i];

                if (source == null)
                {
                    throw new InvalidOperationException(
                        "Dash source renderer не должен быть null.");
                }

                if (!sourceSet.Add(source))
                {
                    throw new InvalidOperationException(
                        $"SpriteRenderer '{source.name}' добавлен более одного раза.");
                }

                Transform sourceTransform = source.transform;

                // Each source must be the player object itself or one of its descendants.
                if (sourceTransform != ownerRuntime.transform &&
                    !sourceTransform.IsChildOf(ownerRuntime.transform))
                {
                    throw new InvalidOperationException(
                        $"SpriteRenderer '{source.name}' не принадлежит Player.");
                }
            }
        }

        /// <summary>
        /// Однократно создаёт pooled afterimages.
        /// Owner должен быть уже инициализирован.
        /// </summary>
        public void Initialize(
            PhysicsEntityRuntime ownerRuntime,
            Transform presentationRoot)
        {
            // ResetForReuse must clear the flag before the pool can be set up again.
            if (_isInitialized)
            {
                throw new InvalidOperationException(
                    "PlayerDashAfterimagePresentation2D уже инициализирован.");
            }

            // Configuration is checked before the owner's initialization, so configuration errors
            // are reported first.
            ValidateConfiguration(ownerRuntime, presentationRoot);

            if (!ownerRuntime.IsInitialized)
            {
                throw new InvalidOperationException(
                    "PlayerRuntime должен быть инициализирован до afterimages.");
            }

            _ownerEntityId = ownerRuntime.EntityId;

            // After ResetForReuse the pool size already matches and the existing objects are kept;
            // ResetSlots then returns every slot hidden under this object.
            EnsurePoolCreated();
            ResetSlots();

            _timeUntilEmission = 0f;
            _isDashActive = false;
            _hasDashState = false;
            _isInitialized = true;
        }

        /// <summary>
        /// Применяет локальный edge-change Dash request.
        /// </summary>
        public void ApplySimulationFrame(CreatureSimulationFrame frame)
        {
            EnsureInitialized();

            if (!frame.IsInitialized)
            {
                throw new ArgumentException(
                    "Simulation frame должен быть инициализирован.",
                    nameof(frame));
            }

            if (frame.EntityId != _ownerEntityId)
            {
                throw new InvalidOperationException(
                    "Afterimage presentation получил frame другой сущности.");
            }

            // Only changes of the dash flag matter; a repeated value returns early so a running
            // countdown is not restarted every frame.
            bool isDashActive = frame.MotionIntent.IsDashActive;

            if (_hasDashState && _isDashActive == isDashActive)
            {
                return;
            }

            _hasDashState = true;
            _isDashActive = isDashActive;

            // A new dash restarts the countdown at 0; ending a dash only stops further emission,
            // and ghosts already out finish their tweens.
            if (_isDashActive)
            {
                _timeUntilEmission = 0f;
            }
        }

        /// <summary>
        /// Выполняет бесконечный pooled emission во время активного DASH.
        /// </summary>
        public void Tick(float deltaTime)
        {
            EnsureInitialized();

            if (!IsFinite(deltaTime) || deltaTime < 0f)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(deltaTime),
                    deltaTime,
                    "Delta time должен быть конечным и неотрицательным.");
            }

            // A zero delta, such as a paused frame, neither counts down nor emits.
            if (!_isDashActive || deltaTime <= 0f)
            {
                return;
            }

            // With the default interval 0.045 and a delta of 0.016, the first Tick of a dash takes
            // the countdown from 0 to -0.016 and emits; the following ticks give 0.029, 0.013 and
            // -0.003, so the fourth emits again.
            _timeUntilEmission -= deltaTime;

            if (_timeUntilEmission > 0f)
            {
                return;
            }

            EmitAfterimage();

            // The overshoot is dropped rather than carried over, so one Tick emits at most one
            // ghost.
            _timeUntilEmission = _emissionInterval;
        }

        /// <summary>
        /// Освобождает pooled afterimages и возвращает компонент в состояние,
        /// пригодное для очистки pooled scene.
        /// </summary>
        public void ResetForReuse()
        {
            EnsureInitialized();

            // Kills running sequences and returns each slot under this object before the flags are
            // cleared.
            ResetSlots();

            // Clearing the owner and flags makes every call except Initialize throw until the
            // component is initialized again.
            _ownerEntityId = default;

            _timeUntilEmission = 0f;
            _isDashActive = false;
            _hasDashState = false;
            _isInitialized = false;
        }

        private void EmitAfterimage()
        {
            AfterimageSlot slot = FindFreeSlot();

            if (slot == null)
            {
                // Afterimage является декоративным visual-effect,
                // поэтому exhausted pool пропускает кадр без fallback-allocation.
                return;
            }

            // The slot stays busy until its sequence completes or ResetSlots returns it.
            slot.IsActive = true;

            Transform slotTransform = slot.Root.transform;
            // Detaching with worldPositionStays false and placing the root at this object's
            // position leaves the ghost fixed in the world as the player moves on; the root's
            // rotation and scale are reset so the world values copied into the ghosts below come
            // out unchanged.
            slotTransform.SetParent(null, false);
            slotTransform.position = transform.position;
            slotTransform.rotation = Quaternion.identity;
            slotTransform.localScale = Vector3.one;

            slot.Root.SetActive(true);

            // One sequence per emission holds every fade and the scale animation, and targets the
            // slot root.
            Sequence sequence = DOTween
                .Sequence()
                .SetTarget(slot.Root);

            bool hasVisibleGhost = false;

            for (int i = 0; i < _sourceRenderers.Length; i++)
            {
                SpriteRenderer source = _sourceRenderers[i];
                SpriteRenderer ghost = slot.Renderers[i];
                Transform ghostTransform = ghost.transform;

                // State is copied before the visibility check, so a ghost whose source is disabled
                // or has no sprite is left the same way instead of showing state from an earlier
                // emission.
                CopyRendererState(source, ghost);

                ghostTransform.position = source.transform.position;
                ghostTransform.rotation = source.transform.rotation;
                // lossyScale works as local scale here because the root has unit scale and no
                // rotation at this point.
                ghostTransform.localScale = source.transform.lossyScale;

                if (!ghost.enabled || ghost.sprite == null)
                {
                    continue;
                }

                hasVisibleGhost = true;

                Tween fade = ghost
                    .DOFade(0f, _lifetime)
                    .SetEase(Ease.InCubic);

                sequence.Join(fade);
            }

            // When no source was drawable, the empty sequence is killed and the slot is returned
            // at once.
            if (!hasVisibleGhost)
            {
                sequence.Kill();
                ReleaseSlot(slot);
                return;
            }

            // The stretch goes on the root only after the ghosts are placed, so it scales them
            // about the player's position.
            slotTransform.localScale = new Vector3(
                _horizontalSmearMultiplier,
                1f,
                1f);

            // With the defaults, min(0.055, 0.16 × 0.5 = 0.08) gives 0.055 s of recovery, leaving
            // 0.105 s to shrink from 1 to 0.96.
            float recoveryDuration = Mathf.Min(
                _smearRecoveryDuration,
                _lifetime * 0.5f);

            float shrinkDuration = _lifetime - recoveryDuration;

            Sequence scaleSequence = DOTween
                .Sequence()
                .Append(
                    slotTransform
                        .DOScale(Vector3.one, recoveryDuration)
                        .SetEase(Ease.OutCubic));

            // Guards against adding a zero-length shrink tween.
            if (shrinkDuration > 0f)
            {
                scaleSequence.Append(
                    slotTransform
                        .DOScale(Vector3.one * _endScaleMultiplier, shrinkDuration)
                        .SetEase(Ease.InOutCubic));
            }

            // Joined in parallel with the fades, so the whole sequence lasts one lifetime.
            sequence.Join(scaleSequence);

            sequence.OnComplete(() =>
            {
                // Ignores completion of a sequence that is no longer the slot's current one, so a
                // late callback cannot release a slot that has been reused.
                if (slot.Sequence != sequence)
                {
                    return;
                }

                slot.Sequence = null;
                ReleaseSlot(slot);
            });

            // Stored once setup is done so ResetSlots and DestroyPool can kill it.
            slot.Sequence = sequence;
        }

        private void CopyRendererState(
            SpriteRenderer source,
            SpriteRenderer ghost)
        {
            ghost.enabled = source.enabled;
            ghost.sprite = source.sprite;
            ghost.flipX = source.flipX;
            ghost.flipY = source.flipY;
            ghost.drawMode = source.drawMode;
            ghost.size = source.size;
            ghost.tileMode = source.tileMode;
            ghost.maskInteraction = source.maskInteraction;
            ghost.spriteSortPoint = source.spriteSortPoint;
            ghost.sortingLayerID = source.sortingLayerID;
            // The sorting layer follows the source; only the order is shifted.
            ghost.sortingOrder = source.sortingOrder + _sortingOrderOffset;
            ghost.sharedMaterial = _ghostMaterial;

            // The tint replaces the source's RGB; only the source alpha carries over, scaled by
            // _startAlpha.
            Color initialColor = _ghostTint;
            initialColor.a = _startAlpha * source.color.a;

            ghost.color = initialColor;
        }

        /// <summary>
        /// Linear scan that returns the first idle slot, or null when every slot is active.
        /// </summary>
        private AfterimageSlot FindFreeSlot()
        {
            for (int i = 0; i < _slots.Length; i++)
            {
                AfterimageSlot slot = _slots[i];

                if (!slot.IsActive)
                {
                    return slot;
                }
            }

            return null;
        }

        private void EnsurePoolCreated()
        {
            // A pool of the same size is kept with its objects; any other size is destroyed and
            // rebuilt.
            if (_slots.Length == _poolCapacity)
            {
                return;
            }

            DestroyPool();

            _slots = new AfterimageSlot[_poolCapacity];

            for (int i = 0; i < _slots.Length; i++)
            {
                _slots[i] = CreateSlot(i);
            }
        }

        private AfterimageSlot CreateSlot(int slotIndex)
        {
            // The slot root is a hidden child of this object with one ghost child per source
            // renderer, each starting disabled with the ghost material.
            GameObject slotObject = new GameObject($"Dash Afterimage {slotIndex}");
            slotObject.transform.SetParent(transform, false);

            SpriteRenderer[] ghostRenderers =
                new SpriteRenderer[_sourceRenderers.Length];

            for (int i = 0; i < ghostRenderers.Length; i++)
            {
                GameObject ghostObject = new GameObject($"Ghost {i}");
                ghostObject.transform.SetParent(slotObject.transform, false);

                SpriteRenderer ghost = ghostObject.AddComponent<SpriteRenderer>();
                ghost.sharedMaterial = _ghostMaterial;
                ghost.enabled = false;

                ghostRenderers[i] = ghost;
            }

            slotObject.SetActive(false);

            return new AfterimageSlot(slotObject, ghostRenderers);
        }

        /// <summary>
        /// Returns the slot hidden under this object with a neutral local transform, ready for the
        /// next emission; clearing Sequence is left to the caller.
        /// </summary>
        private void ReleaseSlot(AfterimageSlot slot)
        {
            slot.IsActive = false;

            slot.Root.SetActive(false);

            Transform slotTransform = slot.Root.transform;
            slotTransform.SetParent(transform, false);
            slotTransform.localPosition = Vector3.zero;
            slotTransform.localRotation = Quaternion.identity;
            slotTransform.localScale = Vector3.one;
        }

        private void ResetSlots()
        {
            for (int i = 0; i < _slots.Length; i++)
            {
                AfterimageSlot slot = _slots[i];

                // Killing first stops any fade or scale tween still running on the slot.
                if (slot.Sequence != null)
                {
                    slot.Sequence.Kill();
                    slot.Sequence = null;
                }

                ReleaseSlot(slot);
            }
        }

        /// <summary>
        /// Called from EnsurePoolCreated and OnDestroy; Destroy is deferred in play mode, while
        /// edit mode needs DestroyImmediate.
        /// </summary>
        private void DestroyPool()
        {
            for (int i = 0; i < _slots.Length; i++)
            {
                AfterimageSlot slot = _slots[i];

                if (slot == null)
                {
                    continue;
                }

                if (slot.Sequence != null)
                {
                    slot.Sequence.Kill();
                }

                // Unity's overloaded null check also reports a root that has already been
                // destroyed.
                if (slot.Root == null)
                {
                    continue;
                }

                if (UnityEngine.Application.isPlaying)
                {
                    Destroy(slot.Root);
                }
                else
                {
                    DestroyImmediate(slot.Root);
                }
            }

            _slots = Array.Empty<AfterimageSlot>();
        }

        private static void EnsurePositiveFinite(
            float value,
            string fieldName)
        {
            if (!IsFinite(value) || value <= 0f)
            {
                throw new InvalidOperationException(
                    $"{fieldName} должен быть конечным и положительным.");
            }
        }

        private static void EnsureUnitInterval(
            float value,
            string fieldName)
        {
            if (!IsFinite(value) || value < 0f || value > 1f)
            {
                throw new InvalidOperationException(
                    $"{fieldName} должен быть в диапазоне от 0 до 1.");
            }
        }

        private static void EnsureColor(
            Color color,
            string fieldName)
        {
            if (!IsFinite(color.r) ||
                !IsFinite(color.g) ||
                !IsFinite(color.b) ||
                !IsFinite(color.a))
            {
                throw new InvalidOperationException(
                    $"{fieldName} содержит некорректный цвет.");
            }
        }

        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private void EnsureInitialized()
        {
            if (!_isInitialized)
            {
                throw new InvalidOperationException(
                    "PlayerDashAfterimagePresentation2D не был инициализирован.");
            }
        }

        /// <summary>
        /// Detached slots are no longer children of this object, so they are destroyed here
        /// explicitly rather than with the hierarchy.
        /// </summary>
        private void OnDestroy()
        {
            DestroyPool();
        }

        /// <summary>
        /// Groups one slot root with its ghost renderers, its running sequence and a busy flag.
        /// </summary>
        private sealed class AfterimageSlot
        {
            public AfterimageSlot(
                GameObject root,
                SpriteRenderer[] renderers)
            {
                Root = root;
                Renderers = renderers;
            }

            public GameObject Root { get; }

            public SpriteRenderer[] Renderers { get; }

            public Sequence Sequence
            {
                get;
                set;
            }

            public bool IsActive
            {
                get;
                set;
            }
        }
    }
}
