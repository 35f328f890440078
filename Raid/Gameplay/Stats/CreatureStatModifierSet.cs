/*
 * Keeps its own copy of a list of stat modifiers and writes them into a buffer one at a time.
 * Cloning the input array means later changes to the caller's array do not reach the set.
 */
using System;

namespace Raid.Gameplay.Stats
{
    /// <summary>
    /// Read-only набор модификаторов одного экземпляра, например устойчивой способности.
    /// </summary>
    public sealed class CreatureStatModifierSet
    {
        private readonly CreatureStatModifier[] _modifiers;

        public CreatureStatModifierSet(params CreatureStatModifier[] modifiers)
        {
            if (modifiers == null) throw new ArgumentNullException(nameof(modifiers));

            _modifiers = (CreatureStatModifier[])modifiers.Clone();
        }

        public static CreatureStatModifierSet Empty { get; } =
            new CreatureStatModifierSet(Array.Empty<CreatureStatModifier>());

        public int Count => _modifiers.Length;

        public CreatureStatModifier GetAt(int index)
        {
            // Casting to uint turns a negative index into a very large value, so one comparison
            // rejects both negative and too-large indexes.
            if ((uint)index >= (uint)_modifiers.Length)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(index),
                    index,
                    "Индекс модификатора находится за пределами набора.");
            }

            return _modifiers[index];
        }

        public void FillModifierBuffer(CreatureStatModifierBuffer buffer)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));

            // The buffer is not reset first, so these modifiers add to whatever it already holds.
            for (int i = 0; i < _modifiers.Length; i++)
            {
                buffer.Add(_modifiers[i]);
            }
        }
    }
}
