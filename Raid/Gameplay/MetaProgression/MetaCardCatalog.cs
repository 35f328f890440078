/*
 * Holds the fixed set of Meta Card definitions and answers lookups by list index, by card id, or
 * by branch and tier position. The constructor copies the input into an array kept in input order
 * and into two dictionaries, rejecting nulls, duplicate ids and duplicate positions as it goes. It
 * then runs the topology, cost and prerequisite-cycle checks in that order. Any failure throws, so
 * a catalog object exists only once every check has passed, and nothing changes the collections
 * afterwards, so the lookups only read them.
 */
using System;
using System.Collections.Generic;
using Raid.Core.MetaProgression;

namespace Raid.Gameplay.MetaProgression
{
    /// <summary>
    /// Immutable canonical source of Meta Card definitions and catalog topology.
    /// </summary>
    public sealed class MetaCardCatalog
    {
        /// <summary>
        /// Branches the catalog must cover; ValidateTopology requires exactly four tiers for each,
        /// so the length of this array sets the required card count.
        /// </summary>
        private static readonly MetaCardBranch[] SupportedBranches =
        {
            MetaCardBranch.Health,
            MetaCardBranch.Ranged,
            MetaCardBranch.Laser,
            MetaCardBranch.SkillCapacity,
            MetaCardBranch.Utility
        };

        /// <summary>
        /// Definitions in the order given to the constructor; Count and GetAt index this array, so
        /// indexes follow that input order.
        /// </summary>
        private readonly MetaCardDefinition[] _definitions;
        /// <summary>
        /// Lookup by card id, also used during validation to resolve prerequisite ids.
        /// </summary>
        private readonly Dictionary<MetaCardId, MetaCardDefinition> _definitionsById;
        /// <summary>
        /// Lookup by grid position; because the key must be unique, two cards can never occupy the
        /// same branch and tier slot.
        /// </summary>
        private readonly Dictionary<(MetaCardBranch Branch, int Tier), MetaCardDefinition> _definitionsByPosition;

        /// <summary>
        /// Creates an immutable catalog and validates authored node topology at construction time.
        /// </summary>
        public MetaCardCatalog(IReadOnlyList<MetaCardDefinition> definitions)
        {
            if (definitions == null)
                throw new ArgumentNullException(nameof(definitions));

            // The collections are sized to the input count because each accepted definition adds
            // exactly one entry to each of them.
            _definitions = new MetaCardDefinition[definitions.Count];
            _definitionsById = new Dictionary<MetaCardId, MetaCardDefinition>(definitions.Count);
            _definitionsByPosition = new Dictionary<(MetaCardBranch Branch, int Tier), MetaCardDefinition>(definitions.Count);

            for (int i = 0; i < definitions.Count; i++)
            {
                MetaCardDefinition definition = definitions[i];
                if (definition == null)
                    throw new ArgumentException(
                        "Каталог содержит null-определение Meta-карточки.",
                        nameof(definitions));

                // Duplicate checks run before any Add, so the Add calls below never hit an
                // existing key; the first conflicting entry raises ArgumentException instead.
                if (_definitionsById.ContainsKey(definition.Id))
                    throw new ArgumentException(
                        $"Каталог содержит повторяющийся " +
                        $"Meta Card Id '{definition.Id}'.",
                        nameof(definitions));

                (MetaCardBranch Branch, int Tier) position =
                    (definition.Branch, definition.Tier);

                if (_definitionsByPosition.ContainsKey(position))
                    throw new ArgumentException(
                        $"Каталог содержит несколько Meta-карточек в позиции " +
                        $"'{definition.Branch} " +
                        $"T{definition.Tier}'.",
                        nameof(definitions));

                _definitions[i] = definition;
                _definitionsById.Add(definition.Id, definition);
                _definitionsByPosition.Add(position, definition);
            }

            // Topology must run first, because it confirms every prerequisite id resolves to a
            // card in the catalog; Visit relies on that with an indexer lookup that would
            // otherwise throw KeyNotFoundException rather than ArgumentException.
            ValidateTopology();
            ValidateCosts();
            ValidatePrerequisiteCycles();
        }

        public int Count => _definitions.Length;

        public MetaCardDefinition GetAt(int index)
        {
            // Casting to uint turns a negative index into a very large value, so one comparison
            // rejects both negative and too-large indexes.
            if ((uint)index >= (uint)_definitions.Length)
                throw new ArgumentOutOfRangeException(
                    nameof(index),
                    index,
                    "Индекс Meta-карточки находится за пределами каталога.");

            return _definitions[index];
        }

        public bool TryGet(MetaCardId id, out MetaCardDefinition definition)
        {
            // An uninitialized id is reported as absent without a dictionary lookup.
            if (!id.IsInitialized)
            {
                definition = null;
                return false;
            }

            return _definitionsById.TryGetValue(id, out definition);
        }

        public MetaCardDefinition Get(MetaCardId id)
        {
            // Unlike TryGet, this throws KeyNotFoundException for both unknown and uninitialized
            // ids instead of returning null.
            if (!TryGet(id, out MetaCardDefinition definition))
                throw new KeyNotFoundException(
                    $"Meta-карточка '{id}' отсутствует " +
                    $"в каталоге.");

            return definition;
        }

        public MetaCardDefinition Get(MetaCardBranch branch, int tier)
        {
            if (!_definitionsByPosition.TryGetValue((branch, tier), out MetaCardDefinition definition))
                throw new KeyNotFoundException(
                    $"Meta-карточка для позиции '{branch} " +
                    $"T{tier}' отсутствует " +
                    $"в каталоге.");

            return definition;
        }

        private void ValidateTopology()
        {
            // With the five supported branches this requires exactly 20 cards.
            int expectedCount = SupportedBranches.Length * 4;
            if (_definitions.Length != expectedCount)
                throw new ArgumentException(
                    $"Meta Card Catalog должен содержать " +
                    $"ровно {expectedCount} карточек: " +
                    "по одной T1..T4 для каждой ветки.");

            // Positions are unique and the count is exactly 20, so finding all 20 grid slots
            // proves no card sits outside T1..T4 of a supported branch; it also means every
            // definition passes through ValidatePrerequisite.
            foreach (MetaCardBranch branch in SupportedBranches)
            {
                for (int tier = 1; tier <= 4; tier++)
                {
                    if (!_definitionsByPosition.TryGetValue(
                            (branch, tier),
                            out MetaCardDefinition definition))
                        throw new ArgumentException(
                            $"Meta Card Catalog не содержит " +
                            $"карточку '{branch} T{tier}'.");

                    ValidatePrerequisite(definition);
                }
            }
        }

        private void ValidatePrerequisite(MetaCardDefinition definition)
        {
            // A T1 card starts its branch chain, so it must have no prerequisite.
            if (definition.Tier == 1)
            {
                if (definition.PrerequisiteCardId.HasValue)
                    throw new ArgumentException(
                        $"Meta-карточка '{definition.Id}' " +
                        $"уровня T1 не должна иметь prerequisite.");

                return;
            }

            if (!definition.PrerequisiteCardId.HasValue)
                throw new ArgumentException(
                    $"Meta-карточка '{definition.Id}' " +
                    $"уровня T{definition.Tier} должна " +
                    $"иметь prerequisite предыдущего tier.");

            // Example: a Laser T3 card must name the Laser T2 card; naming Laser T1 or Ranged T2
            // fails the branch-and-tier check below.
            MetaCardId prerequisiteId = definition.PrerequisiteCardId.Value;
            if (!_definitionsById.TryGetValue(prerequisiteId, out MetaCardDefinition prerequisite))
                throw new ArgumentException(
                    $"Prerequisite '{prerequisiteId}' " +
                    $"Meta-карточки '{definition.Id}' " +
                    $"отсутствует в каталоге.");

            if (prerequisite.Branch != definition.Branch ||
                prerequisite.Tier != definition.Tier - 1)
                throw new ArgumentException(
                    $"Meta-карточка '{definition.Id}' " +
                    $"должна ссылаться на карточку предыдущего " +
                    $"tier той же ветки.");
        }

        private void ValidateCosts()
        {
            for (int i = 0; i < _definitions.Length; i++)
            {
                MetaCardDefinition definition = _definitions[i];

                // Both costs must be zero or greater.
                if (definition.UnlockExperienceCost < 0 ||
                    definition.SkillPointCost < 0)
                    throw new ArgumentException(
                        $"Meta-карточка '{definition.Id}' " +
                        $"содержит отрицательную стоимость.");

                // Skill Capacity cards may cost experience but must cost zero Skill Points.
                if (definition.Branch == MetaCardBranch.SkillCapacity &&
                    definition.SkillPointCost != 0)
                    throw new ArgumentException(
                        $"Meta-карточка '{definition.Id}' " +
                        $"ветки Skill Capacity должна иметь " +
                        $"Skill Point Cost = 0.");
            }
        }

        /// <summary>
        /// Depth-first walk along prerequisite links; a card missing from the states map has not
        /// been reached yet.
        /// </summary>
        private void ValidatePrerequisiteCycles()
        {
            var states = new Dictionary<MetaCardId, VisitState>(_definitions.Length);
            for (int i = 0; i < _definitions.Length; i++)
                Visit(_definitions[i], states);
        }

        private void Visit(
            MetaCardDefinition definition,
            Dictionary<MetaCardId, VisitState> states)
        {
            if (states.TryGetValue(definition.Id, out VisitState state))
            {
                if (state == VisitState.Visiting)
                    throw new ArgumentException(
                        $"Meta Card Catalog содержит цикл " +
                        $"prerequisite у карточки " +
                        $"'{definition.Id}'.");

                if (state == VisitState.Visited)
                    return;
            }

            // Marking a card Visiting before following its link is what detects cycles: for A
            // needing B and B needing A, A is marked, then B, and reaching A again while it is
            // still Visiting throws.
            states[definition.Id] = VisitState.Visiting;

            if (definition.PrerequisiteCardId.HasValue)
            {
                // The indexer is used without a presence check because ValidateTopology has
                // already confirmed each prerequisite id is in the catalog.
                MetaCardDefinition prerequisite = _definitionsById[definition.PrerequisiteCardId.Value];
                Visit(prerequisite, states);
            }

            // Visited cards return immediately on later walks, so each prerequisite chain is
            // followed only once across the whole loop.
            states[definition.Id] = VisitState.Visited;
        }

        private enum VisitState
        {
            Visiting,
            Visited
        }
    }
}
