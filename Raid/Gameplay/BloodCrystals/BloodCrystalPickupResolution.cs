/*
 * Holds the validated outcome of one blood crystal pickup: which crystal, which entity tried to
 * pick it up, how the attempt ended, and how much healing was actually applied. The constructor
 * rejects uninitialized ids, undefined kinds, and healing that is negative or not finite. It also
 * rejects any healing on a result that was not accepted. Because every constructed value passes
 * these checks, readers can trust the getters without re-validating.
 */
using System;
using Raid.Gameplay.Entities;

namespace Raid.Gameplay.BloodCrystals;

public readonly struct BloodCrystalPickupResolution
{
    /// <summary>
    /// Set to true only by the constructor, so default(BloodCrystalPickupResolution) stays false
    /// and fails IsInitialized.
    /// </summary>
    private readonly bool _isInitialized;

    public BloodCrystalPickupResolution(
        BloodCrystalId crystalId,
        EntityId pickerEntityId,
        BloodCrystalPickupResolutionKind kind,
        float appliedHealing)
    {
        if (!crystalId.IsInitialized)
            throw new ArgumentException(
                "Идентификатор кристалла должен быть инициализирован.",
                nameof(crystalId));

        if (!pickerEntityId.IsInitialized)
            throw new ArgumentException(
                "Идентификатор получателя должен быть инициализирован.",
                nameof(pickerEntityId));

        if (!IsDefinedKind(kind))
            throw new ArgumentOutOfRangeException(
                nameof(kind),
                kind,
                "Результат подбора кристалла не поддерживается.");

        if (!IsNonNegativeFinite(appliedHealing))
            throw new ArgumentOutOfRangeException(
                nameof(appliedHealing),
                appliedHealing,
                "Фактически применённое лечение должно быть конечным и неотрицательным.");

        // A rejection must carry exactly zero healing. For example, RejectedExpired with 5f
        // throws, while Accepted with 0f is allowed.
        if (kind != BloodCrystalPickupResolutionKind.Accepted &&
            appliedHealing != 0f)
        {
            throw new ArgumentException(
                "Отклонённый pickup не может применять лечение.",
                nameof(appliedHealing));
        }

        CrystalId = crystalId;
        PickerEntityId = pickerEntityId;
        Kind = kind;
        AppliedHealing = appliedHealing;
        _isInitialized = true;
    }

    public BloodCrystalId CrystalId { get; }

    public EntityId PickerEntityId { get; }

    public BloodCrystalPickupResolutionKind Kind { get; }

    public float AppliedHealing { get; }

    public bool WasAccepted =>
        Kind == BloodCrystalPickupResolutionKind.Accepted;

    /// <summary>
    /// An accepted pickup that healed 0f yields false here, so callers can tell acceptance apart
    /// from an actual heal.
    /// </summary>
    public bool HasAppliedHealing =>
        WasAccepted &&
        AppliedHealing > 0f;

    /// <summary>
    /// Re-checks every constructor invariant, so a default struct fails here: its _isInitialized is
    /// false and its Kind is None.
    /// </summary>
    public bool IsInitialized =>
        _isInitialized &&
        CrystalId.IsInitialized &&
        PickerEntityId.IsInitialized &&
        IsDefinedKind(Kind) &&
        IsNonNegativeFinite(AppliedHealing) &&
        (WasAccepted || AppliedHealing == 0f);

    private static bool IsDefinedKind(
        BloodCrystalPickupResolutionKind kind)
    {
        // Relies on the kinds being contiguous from Accepted (1) to RejectedPickupPolicy (7). None
        // (0) is excluded, and any kind added after the upper bound falls outside the range.
        return kind >= BloodCrystalPickupResolutionKind.Accepted &&
               kind <= BloodCrystalPickupResolutionKind.RejectedPickupPolicy;
    }

    private static bool IsNonNegativeFinite(float value)
    {
        // A NaN value fails because it is not >= 0f. Negative zero passes, because -0f >= 0f is
        // true.
        return !float.IsNaN(value) &&
               !float.IsInfinity(value) &&
               value >= 0f;
    }
}
