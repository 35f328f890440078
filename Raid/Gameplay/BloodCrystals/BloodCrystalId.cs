/*
 * Wraps a nonzero unsigned number that names one crystal entity in the world, with zero reserved
 * for the default, uninitialized id. Value throws on the default, while equality, ordering,
 * hashing and ToString still work on it.
 */
using System;


namespace Raid.Gameplay.BloodCrystals;


/// <summary>
/// Идентификатор одной конкретной мировой сущности кристалла. Нулевое значение
/// означает неинициализированный идентификатор.
/// </summary>
public readonly struct BloodCrystalId : IEquatable<BloodCrystalId>, IComparable<BloodCrystalId>
{
    private readonly ulong _value;


    public BloodCrystalId(ulong value)
    {
        // Zero is rejected so a constructed id can never look like the default.
        if (value == 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(value),
                value,
                "Идентификатор кристалла должен быть положительным.");
        }

        _value = value;
    }


    public bool IsInitialized => _value != 0;


    public ulong Value
    {
        get
        {
            EnsureInitialized();
            return _value;
        }
    }


    /// <summary>
    /// Compares raw values, so a default id sorts before every valid one.
    /// </summary>
    public int CompareTo(BloodCrystalId other) => _value.CompareTo(other._value);


    public bool Equals(BloodCrystalId other) => _value == other._value;


    public override bool Equals(object obj) => obj is BloodCrystalId other && Equals(other);


    public override int GetHashCode() => _value.GetHashCode();


    /// <summary>
    /// Returns an empty string for the default instead of "0".
    /// </summary>
    public override string ToString() => IsInitialized ? _value.ToString() : string.Empty;


    private void EnsureInitialized()
    {
        if (!IsInitialized)
        {
            throw new InvalidOperationException("Идентификатор кристалла не был инициализирован.");
        }
    }


    public static bool operator ==(BloodCrystalId left, BloodCrystalId right) => left.Equals(right);

    public static bool operator !=(BloodCrystalId left, BloodCrystalId right) => !left.Equals(right);
}
