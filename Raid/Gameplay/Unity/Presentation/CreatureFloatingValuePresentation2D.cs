/*
 * Shows floating damage and heal numbers for one creature using a fixed pool of TextMeshPro
 * objects set up in the prefab. Initialize validates the setup and wraps each pool entry in a
 * slot. ApplySimulationFrame turns each damaging impact, plus the frame's periodic damage, into a
 * damage value, and PresentHealing adds heal values. During a short aggregation window after a
 * slot is rented, further values of the same kind are added to that slot's number instead of
 * taking a new slot. Tick counts down the windows, ages the slots, fades them and releases them;
 * LateTick reapplies world positions after the root has moved; ResetForReuse returns the component
 * to the uninitialized state so Initialize can run again.
 */
using System;
using Raid.Gameplay.Combat;
using Raid.Gameplay.Creatures;
using Raid.Gameplay.Entities;
using Raid.Gameplay.Unity.Runtime;
using TMPro;
using UnityEngine;
using EntityId = Raid.Gameplay.Entities.EntityId;

namespace Raid.Gameplay.Unity.Presentation
{
    /// <summary>
    /// Потребляет frame стабильного симулятора и отображает плавающие числа урона и лечения.
    /// Компонент не владеет боевым состоянием и не читает внутреннюю память симулятора.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CreatureFloatingValuePresentation2D : MonoBehaviour
    {
        /// <summary>
        /// Serves as the threshold below which damage is not shown, and as the tolerance for
        /// deciding whether an amount prints without a decimal.
        /// </summary>
        private const float ValueEpsilon = 0.0001f;

        private enum FloatingValueKind
        {
            Damage = 1,
            Heal = 2
        }

        /// <summary>
        /// Holds the runtime state of one pooled text. Position is recomputed each time as
        /// StartWorldPosition + Velocity * Elapsed, so motion is linear from the spawn point and
        /// ignores later movement of the anchor.
        /// </summary>
        private sealed class SlotRuntime
        {
            public SlotRuntime(TextMeshPro text)
            {
                Text = text ?? throw new ArgumentNullException(nameof(text));
            }

            public TextMeshPro Text { get; }
            public FloatingValueKind Kind;
            public Vector3 StartWorldPosition;
            public Vector2 Velocity;
            public Color BaseColor;
            public float Amount;
            public float Elapsed;
            public bool IsActive;
        }

        [Header("Placement")]
        [SerializeField] private Transform _spawnAnchor;

        [Header("Damage")]
        [SerializeField] private Color _damageColor = new Color(0.90f, 0.15f, 0.15f, 1.0f);
        [SerializeField] private Vector2 _damageVelocity = new Vector2(0.65f, 0.80f);

        [Header("Heal")]
        [SerializeField] private Color _healColor = new Color(0.25f, 0.90f, 0.35f, 1.0f);
        [SerializeField] private Vector2 _healVelocity = new Vector2(-0.65f, 0.80f);

        [Header("Timing")]
        [SerializeField, Min(0.0f)] private float _aggregationWindow = 0.1f;
        [SerializeField, Min(0.001f)] private float _lifetime = 0.75f;
        /// <summary>
        /// Must be below _lifetime; ValidateConfiguration enforces this so that CalculateAlpha
        /// never divides by zero or by a negative duration.
        /// </summary>
        [SerializeField, Min(0.0f)] private float _fadeStart = 0.35f;

        [Header("Pool")]
        [SerializeField] private TextMeshPro[] _pool;

        private SlotRuntime[] _slots;
        private EntityId _ownerEntityId;
        /// <summary>
        /// Index into _slots of the slot that currently receives merged values of that kind, or -1
        /// when there is none; the matching remaining time counts down in TickAggregationWindows.
        /// </summary>
        private int _damageAggregationSlotIndex = -1;
        private int _healAggregationSlotIndex = -1;
        private float _damageAggregationRemaining;
        private float _healAggregationRemaining;
        private bool _isInitialized;

        public bool IsInitialized => _isInitialized;

        public void ValidateConfiguration(PhysicsEntityRuntime ownerRuntime, Transform presentationRoot)
        {
            if (ownerRuntime == null) throw new ArgumentNullException(nameof(ownerRuntime));
            if (presentationRoot == null) throw new ArgumentNullException(nameof(presentationRoot));

            // The component must be a strict descendant of the presentation root; being the root
            // itself is rejected.
            if (transform == presentationRoot || !transform.IsChildOf(presentationRoot))
                throw new InvalidOperationException(
                    $"{nameof(CreatureFloatingValuePresentation2D)} должен находиться внутри EntityPresentationRoot.");
            // This check only runs when the owner has anchors and a FacingRoot assigned.
            if (ownerRuntime.Anchors != null && ownerRuntime.Anchors.FacingRoot != null &&
                transform.IsChildOf(ownerRuntime.Anchors.FacingRoot))
                throw new InvalidOperationException(
                    "Floating values не должны находиться внутри FacingRoot.");
            if (_spawnAnchor == null)
                throw new InvalidOperationException("Floating values не содержат Spawn Anchor.");
            // The spawn anchor may be this transform itself or any descendant of it.
            if (_spawnAnchor != transform && !_spawnAnchor.IsChildOf(transform))
                throw new InvalidOperationException(
                    "Spawn Anchor должен находиться внутри Floating Values.");
            if (_pool == null || _pool.Length == 0)
                throw new InvalidOperationException(
                    "Floating values должны содержать хотя бы один TextMeshPro slot.");

            for (int slotIndex = 0; slotIndex < _pool.Length; slotIndex++)
            {
                TextMeshPro text = _pool[slotIndex];
                if (text == null)
                    throw new InvalidOperationException(
                        $"Floating value slot {slotIndex} не назначен.");
                if (text.transform == transform || !text.transform.IsChildOf(transform))
                    throw new InvalidOperationException(
                        $"Floating value slot {slotIndex} должен находиться " +
                        "внутри Floating Values.");
                // Compares each entry with all earlier ones. Two slots sharing one text would both
                // write to it, so releasing one slot would hide a value still shown by the other.
                for (int previous = 0; previous < slotIndex; previous++)
                {
                    if (_pool[previous] == text)
                        throw new InvalidOperationException(
                            "Floating values pool содержит повтор одной TextMeshPro ссылки.");
                }
            }

            EnsureFiniteVector(_damageVelocity, nameof(_damageVelocity));
            EnsureFiniteVector(_healVelocity, nameof(_healVelocity));
            EnsureNonNegativeFinite(_aggregationWindow, nameof(_aggregationWindow));
            EnsurePositiveFinite(_lifetime, nameof(_lifetime));
            EnsureNonNegativeFinite(_fadeStart, nameof(_fadeStart));
            // Example with the defaults: lifetime 0.75 and fade start 0.35 pass; a fade start of
            // 0.75 would be rejected.
            if (_fadeStart >= _lifetime)
                throw new InvalidOperationException("Fade Start должен быть меньше Lifetime.");
        }

        public void Initialize(PhysicsEntityRuntime ownerRuntime, Transform presentationRoot)
        {
            if (_isInitialized)
                throw new InvalidOperationException(
                    $"{nameof(CreatureFloatingValuePresentation2D)} уже инициализирован.");

            // Initialize repeats the full validation, so configuration errors surface here as
            // well. The owner must already be initialized because its EntityId is captured next
            // and checked against every frame.
            ValidateConfiguration(ownerRuntime, presentationRoot);
            if (!ownerRuntime.IsInitialized)
                throw new InvalidOperationException(
                    "Owner Runtime должен быть инициализирован до floating values.");

            _ownerEntityId = ownerRuntime.EntityId;
            _slots = new SlotRuntime[_pool.Length];
            for (int slotIndex = 0; slotIndex < _pool.Length; slotIndex++)
            {
                TextMeshPro text = _pool[slotIndex];
                // Every text starts hidden and empty; ActivateSlot is the only place that enables
                // a text again.
                text.enabled = false;
                text.SetText(string.Empty);
                _slots[slotIndex] = new SlotRuntime(text);
            }

            // Clears any aggregation candidates so that a fresh start never merges into a slot
            // from an earlier use.
            ClearAggregation();
            _isInitialized = true;
        }

        public void ApplySimulationFrame(CreatureSimulationFrame frame)
        {
            EnsureInitialized();
            if (!frame.IsInitialized)
                throw new ArgumentException("Simulation frame должен быть инициализирован.", nameof(frame));
            // Both the frame and each of its impacts must belong to the captured owner; a mismatch
            // throws instead of being skipped.
            if (frame.EntityId != _ownerEntityId)
                throw new InvalidOperationException(
                    "Floating values получили frame другой сущности.");

            CreatureImpactFrame impactFrame = frame.ImpactFrame;
            for (int impactIndex = 0; impactIndex < impactFrame.Count; impactIndex++)
            {
                CreatureImpactEvent impact = impactFrame.GetAt(impactIndex);
                if (impact.TargetEntityId != _ownerEntityId)
                    throw new InvalidOperationException(
                        "Impact event относится к другой сущности.");

                float damage = impact.AppliedDamage;
                if (!IsFinite(damage) || damage < 0.0f)
                    throw new InvalidOperationException(
                        "Applied damage должен быть конечным и неотрицательным.");
                // Impacts with damage at or below 0.0001 produce no number, but they still pass
                // the checks above.
                if (damage <= ValueEpsilon)
                    continue;

                PresentValue(FloatingValueKind.Damage, damage);
            }

            // Periodic damage is shown as one extra damage value after the impacts. If the damage
            // window is still open, it merges into the same number. Example with a 0.1 window:
            // impacts 5 and 3 and periodic 2 in one frame give "-5", then "-8", then "-10" on a
            // single slot.
            float periodicDamage = impactFrame.PeriodicDamage;
            if (!IsFinite(periodicDamage) || periodicDamage < 0.0f)
                throw new InvalidOperationException(
                    "Periodic damage должен быть конечным и неотрицательным.");
            if (periodicDamage > ValueEpsilon)
                PresentValue(FloatingValueKind.Damage, periodicDamage);
        }

        /// <summary>
        /// Zero or negative heals throw instead of being skipped. Heals use their own aggregation
        /// window and slot, separate from damage.
        /// </summary>
        public void PresentHealing(float amount)
        {
            EnsureInitialized();
            EnsurePositiveFinite(amount, nameof(amount));
            PresentValue(FloatingValueKind.Heal, amount);
        }

        public void Tick(float deltaTime)
        {
            EnsureInitialized();
            EnsureNonNegativeFinite(deltaTime, nameof(deltaTime));

            // A zero delta changes nothing: windows do not count down and slots do not age or
            // fade.
            if (deltaTime <= 0.0f)
                return;

            // Windows count down before the slots age. A slot that reaches its lifetime here also
            // clears any window pointing at it, through ReleaseSlot.
            TickAggregationWindows(deltaTime);
            for (int slotIndex = 0; slotIndex < _slots.Length; slotIndex++)
            {
                SlotRuntime slot = _slots[slotIndex];
                if (!slot.IsActive)
                    continue;

                slot.Elapsed += deltaTime;
                // An expired slot is released without a final visual update, so it disappears
                // rather than being drawn with zero alpha.
                if (slot.Elapsed >= _lifetime)
                {
                    ReleaseSlot(slotIndex);
                    continue;
                }

                ApplySlotVisual(slot);
            }
        }

        /// <summary>
        /// Hides every slot and drops the slot array and the owner id. Initialize must run again
        /// before any other public method, or EnsureInitialized throws.
        /// </summary>
        public void ResetForReuse()
        {
            EnsureInitialized();
            for (int slotIndex = 0; slotIndex < _slots.Length; slotIndex++)
                ReleaseSlot(slotIndex);

            _slots = null;
            _ownerEntityId = default;
            ClearAggregation();
            _isInitialized = false;
        }

        /// <summary>
        /// Вызывается после финальной интерполяции root. Смещает floating values строго в мировом X/Y,
        /// не меняя их Z и не наследуя поворот/scale слота.
        /// </summary>
        public void LateTick()
        {
            EnsureInitialized();
            for (int slotIndex = 0; slotIndex < _slots.Length; slotIndex++)
            {
                SlotRuntime slot = _slots[slotIndex];
                if (!slot.IsActive)
                    continue;
                // Only the position is reapplied here; alpha stays as Tick last set it. Because
                // the position comes from the stored start point and elapsed time, this overrides
                // any offset inherited from moved parents since Tick.
                ApplySlotWorldPosition(slot);
            }
        }

        /// <summary>
        /// Merges the value when the window for this kind is still open and its candidate slot is
        /// still active with the same kind. Otherwise it rents a new slot and makes it the
        /// candidate, which restarts the window. Merging does not reset the slot's elapsed time, so
        /// a merged number keeps its age, position and fade.
        /// </summary>
        private void PresentValue(FloatingValueKind kind, float amount)
        {
            EnsurePositiveFinite(amount, nameof(amount));

            int aggregationSlotIndex = GetAggregationSlotIndex(kind);
            if (GetAggregationRemaining(kind) > 0.0f &&
                IsActiveAggregationSlot(aggregationSlotIndex, kind))
            {
                SlotRuntime existingSlot = _slots[aggregationSlotIndex];
                existingSlot.Amount += amount;
                ApplySlotText(existingSlot);
                return;
            }

            int slotIndex = RentSlot(kind, amount);
            SetAggregationCandidate(kind, slotIndex);
        }

        /// <summary>
        /// Takes the first inactive slot by index. When every slot is active, it evicts the one
        /// with the largest elapsed time, and ties keep the lower index because only strictly
        /// larger values win. Example: elapsed values [0.5, 0.7, 0.7] evict index 1.
        /// </summary>
        private int RentSlot(FloatingValueKind kind, float amount)
        {
            for (int slotIndex = 0; slotIndex < _slots.Length; slotIndex++)
            {
                if (_slots[slotIndex].IsActive)
                    continue;

                ActivateSlot(slotIndex, kind, amount);
                return slotIndex;
            }

            // При исчерпании фиксированного пула переиспользуем самый "старый" визуал.
            int oldestSlotIndex = 0;
            float largestElapsed = _slots[0].Elapsed;
            for (int slotIndex = 1; slotIndex < _slots.Length; slotIndex++)
            {
                if (_slots[slotIndex].Elapsed <= largestElapsed)
                    continue;
                largestElapsed = _slots[slotIndex].Elapsed;
                oldestSlotIndex = slotIndex;
            }

            // Releasing first clears any aggregation candidate pointing at this slot, so the
            // evicted number stops receiving merges before the slot is reused.
            ReleaseSlot(oldestSlotIndex);
            ActivateSlot(oldestSlotIndex, kind, amount);
            return oldestSlotIndex;
        }

        private void ActivateSlot(int slotIndex, FloatingValueKind kind, float amount)
        {
            SlotRuntime slot = _slots[slotIndex];
            slot.Kind = kind;
            // The spawn position is captured once, at this moment.
            slot.StartWorldPosition = _spawnAnchor.position;
            slot.Velocity = kind == FloatingValueKind.Damage ? _damageVelocity : _healVelocity;
            slot.BaseColor = kind == FloatingValueKind.Damage ? _damageColor : _healColor;
            slot.Amount = amount;
            slot.Elapsed = 0.0f;
            slot.IsActive = true;
            slot.Text.color = slot.BaseColor;
            slot.Text.enabled = true;
            ApplySlotText(slot);
            // At zero elapsed time this places the text exactly at the anchor with full alpha.
            ApplySlotVisual(slot);
        }

        private void ReleaseSlot(int slotIndex)
        {
            SlotRuntime slot = _slots[slotIndex];
            // Releasing a slot drops any aggregation window that points at it, so later values of
            // that kind rent a fresh slot.
            if (_damageAggregationSlotIndex == slotIndex)
            {
                _damageAggregationSlotIndex = -1;
                _damageAggregationRemaining = 0.0f;
            }
            if (_healAggregationSlotIndex == slotIndex)
            {
                _healAggregationSlotIndex = -1;
                _healAggregationRemaining = 0.0f;
            }

            slot.IsActive = false;
            slot.Amount = 0.0f;
            slot.Elapsed = 0.0f;
            slot.Text.enabled = false;
            slot.Text.SetText(string.Empty);
        }

        private void ApplySlotVisual(SlotRuntime slot)
        {
            ApplySlotWorldPosition(slot);

            float alpha = CalculateAlpha(slot.Elapsed);
            Color color = slot.BaseColor;
            // The fade multiplies the configured alpha of the base color instead of replacing it.
            color.a *= alpha;
            slot.Text.color = color;
        }

        private void ApplySlotWorldPosition(SlotRuntime slot)
        {
            // Z stays at the start Z and only X/Y move. Example: velocity (0.65, 0.80) after 0.5 s
            // moves the text by (0.325, 0.4) from its spawn point.
            Vector3 position = slot.StartWorldPosition;
            position.x += slot.Velocity.x * slot.Elapsed;
            position.y += slot.Velocity.y * slot.Elapsed;
            slot.Text.transform.position = position;
        }

        private static void ApplySlotText(SlotRuntime slot)
        {
            // An amount counts as whole when it lies within epsilon of its rounded value. For
            // example, 12.00005 prints as "-12" and 12.3 prints as "-12.3"; non-whole amounts
            // always show one decimal.
            bool isInteger = Mathf.Abs(slot.Amount - Mathf.Round(slot.Amount)) <= ValueEpsilon;
            switch (slot.Kind)
            {
                case FloatingValueKind.Damage:
                    if (isInteger)
                        slot.Text.SetText("-{0:0}", slot.Amount);
                    else
                        slot.Text.SetText("-{0:0.0}", slot.Amount);
                    break;
                case FloatingValueKind.Heal:
                    if (isInteger)
                        slot.Text.SetText("+{0:0}", slot.Amount);
                    else
                        slot.Text.SetText("+{0:0.0}", slot.Amount);
                    break;
                default:
                    throw new InvalidOperationException(
                        $"Unsupported floating value kind: {slot.Kind}.");
            }
        }

        /// <summary>
        /// Alpha stays 1 until the fade start, then falls linearly to 0 at the end of the lifetime.
        /// Example with the defaults: fade duration 0.75 - 0.35 = 0.4, so at elapsed 0.55 alpha is
        /// 1 - 0.2 / 0.4 = 0.5.
        /// </summary>
        private float CalculateAlpha(float elapsed)
        {
            if (elapsed <= _fadeStart)
                return 1.0f;

            float fadeDuration = _lifetime - _fadeStart;
            return 1.0f - Mathf.Clamp01((elapsed - _fadeStart) / fadeDuration);
        }

        /// <summary>
        /// When a window reaches zero its candidate is dropped, so the next value of that kind
        /// rents a new slot even if the old number is still visible.
        /// </summary>
        private void TickAggregationWindows(float deltaTime)
        {
            if (_damageAggregationRemaining > 0.0f)
            {
                _damageAggregationRemaining = Mathf.Max(
                    0.0f,
                    _damageAggregationRemaining - deltaTime);
                if (_damageAggregationRemaining <= 0.0f)
                    _damageAggregationSlotIndex = -1;
            }

            if (_healAggregationRemaining > 0.0f)
            {
                _healAggregationRemaining = Mathf.Max(
                    0.0f,
                    _healAggregationRemaining - deltaTime);
                if (_healAggregationRemaining <= 0.0f)
                    _healAggregationSlotIndex = -1;
            }
        }

        private int GetAggregationSlotIndex(FloatingValueKind kind)
        {
            return kind == FloatingValueKind.Damage
                ? _damageAggregationSlotIndex
                : _healAggregationSlotIndex;
        }

        private float GetAggregationRemaining(FloatingValueKind kind)
        {
            return kind == FloatingValueKind.Damage
                ? _damageAggregationRemaining
                : _healAggregationRemaining;
        }

        private bool IsActiveAggregationSlot(int slotIndex, FloatingValueKind kind)
        {
            // The unsigned cast rejects both -1 and indexes past the end in one comparison.
            if ((uint)slotIndex >= (uint)_slots.Length)
                return false;
            SlotRuntime slot = _slots[slotIndex];
            return slot.IsActive && slot.Kind == kind;
        }

        /// <summary>
        /// Each new candidate restarts its window at the full configured length.
        /// </summary>
        private void SetAggregationCandidate(FloatingValueKind kind, int slotIndex)
        {
            if (kind == FloatingValueKind.Damage)
            {
                _damageAggregationSlotIndex = slotIndex;
                _damageAggregationRemaining = _aggregationWindow;
                return;
            }

            _healAggregationSlotIndex = slotIndex;
            _healAggregationRemaining = _aggregationWindow;
        }

        private void ClearAggregation()
        {
            _damageAggregationSlotIndex = -1;
            _damageAggregationRemaining = 0.0f;
            _healAggregationSlotIndex = -1;
            _healAggregationRemaining = 0.0f;
        }

        private void EnsureInitialized()
        {
            if (!_isInitialized)
                throw new InvalidOperationException(
                    $"{nameof(CreatureFloatingValuePresentation2D)} не был инициализирован.");
        }

        private static void EnsureFiniteVector(Vector2 value, string parameterName)
        {
            if (!IsFinite(value.x) || !IsFinite(value.y))
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Vector должен содержать конечные значения.");
        }

        private static void EnsureNonNegativeFinite(float value, string parameterName)
        {
            if (!IsFinite(value) || value < 0.0f)
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно быть конечным и неотрицательным.");
        }

        private static void EnsurePositiveFinite(float value, string parameterName)
        {
            if (!IsFinite(value) || value <= 0.0f)
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    value,
                    "Значение должно быть конечным и положительным.");
        }

        /// <summary>
        /// Rejects NaN as well as positive and negative infinity.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
