/*
 * Holds a fixed set of effect definitions that can be reached both by position and by id. The
 * constructor copies the input list into an array and a dictionary, so later changes to that list
 * do not change the catalog. It throws on null entries and on repeated ids.
 * CreatureEffectCollection calls TryGet to resolve restored snapshots back to their definitions.
 */
using System;
using System.Collections.Generic;

namespace Raid.Gameplay.Effects
{
    public sealed class CreatureEffectCatalog
    {
        private readonly CreatureEffectDefinition[] _definitions;
        private readonly Dictionary<CreatureEffectId, CreatureEffectDefinition> _definitionsById;

        public CreatureEffectCatalog(
            IReadOnlyList<CreatureEffectDefinition> definitions)
        {
            if (definitions == null)
            {
                throw new ArgumentNullException(nameof(definitions));
            }

            _definitions = new CreatureEffectDefinition[definitions.Count];
            _definitionsById = new Dictionary<CreatureEffectId,
                CreatureEffectDefinition>(definitions.Count);

            for (int i = 0; i < definitions.Count; i++)
            {
                CreatureEffectDefinition definition = definitions[i];
                if (definition == null)
                {
                    throw new ArgumentException(
                        "Каталог содержит null-определение эффекта.",
                        nameof(definitions));
                }

                // A repeated id throws instead of replacing the earlier definition, so each id
                // maps to exactly one definition and the array and the dictionary hold the same
                // entries.
                if (_definitionsById.ContainsKey(definition.Id))
                {
                    throw new ArgumentException(
                        "Каталог содержит повторяющийся "
                        + $"effect id '{definition.Id}'.",
                        nameof(definitions));
                }

                _definitions[i] = definition;
                _definitionsById.Add(definition.Id, definition);
            }
        }

        public int Count => _definitions.Length;

        public CreatureEffectDefinition GetAt(int index)
        {
            // Casting to uint turns a negative index into a very large value, so one comparison
            // rejects both negative indexes and those at or past Count.
            if ((uint)index >= (uint)_definitions.Length)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(index),
                    index,
                    "Индекс эффекта находится за пределами каталога.");
            }

            return _definitions[index];
        }

        public bool TryGet(
            CreatureEffectId id,
            out CreatureEffectDefinition definition)
        {
            // An uninitialized id never matches, so this returns false with a null definition and
            // skips the dictionary lookup.
            if (!id.IsInitialized)
            {
                definition = null;
                return false;
            }

            return _definitionsById.TryGetValue(id, out definition);
        }
    }
}
