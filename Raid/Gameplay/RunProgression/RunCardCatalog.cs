/*
 * Builds a card catalog from a list of definitions. It keeps them in input order for GetAt and in
 * a dictionary by id for TryGet and Get. Construction copies the list into its own array, rejects
 * null entries and duplicate ids, and then checks the offer settings against the cards. When
 * EnsureLaserAndRangedWhileEmpty is on, the catalog must hold at least one Laser card and one
 * Ranged card with a positive SelectionWeight, or construction throws. Lookups with an
 * uninitialized id return false without consulting the dictionary.
 */
using System;
using System.Collections.Generic;

namespace Raid.Gameplay.RunProgression
{
    /// <summary>
    /// Неизменяемый runtime-снимок каталога Run-карточек.
    /// </summary>
    public sealed class RunCardCatalog
    {
        /// <summary>
        /// Same definitions as the dictionary, kept in input order so that GetAt index i returns
        /// the caller's i-th entry.
        /// </summary>
        private readonly RunCardDefinition[] _definitions;
        private readonly Dictionary<RunCardId, RunCardDefinition>
            _definitionsById;

        /// <summary>
        /// Создаёт каталог со стандартной текущей конфигурацией выдачи
        /// карточек.
        /// </summary>
        public RunCardCatalog(IReadOnlyList<RunCardDefinition> definitions)
            : this(definitions, RunCardOfferSettings.Default)
        {
        }

        public RunCardCatalog(
            IReadOnlyList<RunCardDefinition> definitions,
            RunCardOfferSettings offerSettings)
        {
            if (definitions == null)
            {
                throw new ArgumentNullException(
                    nameof(definitions));
            }

            // Offer settings are required. The single-argument constructor supplies
            // RunCardOfferSettings.Default.
            OfferSettings = offerSettings
                            ?? throw new ArgumentNullException(
                                nameof(offerSettings));

            _definitions =
                new RunCardDefinition[definitions.Count];
            _definitionsById =
                new Dictionary<RunCardId, RunCardDefinition>(
                    definitions.Count);

            // Copies the caller's list, so later changes to that list do not change the catalog.
            for (int index = 0; index < definitions.Count; index++)
            {
                RunCardDefinition definition = definitions[index];
                if (definition == null)
                {
                    throw new ArgumentException(
                        "Каталог содержит null-определение карточки.",
                        nameof(definitions));
                }

                // The first repeated id throws. For example, ids A, B, A fail at index 2.
                if (_definitionsById.ContainsKey(definition.Id))
                {
                    throw new ArgumentException(
                        "Каталог содержит повторяющийся " +
                        $"Card Id '{definition.Id}'.",
                        nameof(definitions));
                }

                _definitions[index] = definition;
                _definitionsById.Add(definition.Id, definition);
            }

            // Runs after the loop because it scans the filled _definitions array.
            ValidateOfferConfiguration();
        }

        public int Count => _definitions.Length;

        /// <summary>
        /// Возвращает настройки выдачи Run-карточек.
        /// </summary>
        public RunCardOfferSettings OfferSettings { get; }

        public RunCardDefinition GetAt(int index)
        {
            // The unsigned cast turns a negative index into a huge value, so one comparison
            // rejects both -1 and Count.
            if ((uint)index >= (uint)_definitions.Length)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(index),
                    index,
                    "Индекс карточки находится за " +
                    "пределами каталога.");
            }

            return _definitions[index];
        }

        public bool TryGet(
            RunCardId id,
            out RunCardDefinition definition)
        {
            // Uninitialized ids are answered before the dictionary lookup and always report not
            // found.
            if (!id.IsInitialized)
            {
                definition = null;
                return false;
            }

            return _definitionsById.TryGetValue(
                id,
                out definition);
        }

        /// <summary>
        /// Throwing counterpart of TryGet, so an uninitialized id also throws KeyNotFoundException.
        /// </summary>
        public RunCardDefinition Get(RunCardId id)
        {
            if (!TryGet(id, out RunCardDefinition definition))
            {
                throw new KeyNotFoundException(
                    $"Run-карточка '{id}' отсутствует " +
                    "в каталоге.");
            }

            return definition;
        }

        private void ValidateOfferConfiguration()
        {
            // With the guarantee turned off, the catalog may lack Laser or Ranged cards entirely.
            if (!OfferSettings
                    .EnsureLaserAndRangedWhileEmpty)
            {
                return;
            }

            if (!ContainsSelectableType(RunCardType.Laser))
            {
                throw new ArgumentException(
                    "Run Card Catalog требует гарантированную " +
                    "Laser-карточку, но не содержит Laser-карточек " +
                    "с положительным Selection Weight.");
            }

            if (!ContainsSelectableType(RunCardType.Ranged))
            {
                throw new ArgumentException(
                    "Run Card Catalog требует гарантированную " +
                    "Ranged-карточку, но не содержит Ranged-карточек " +
                    "с положительным Selection Weight.");
            }
        }

        /// <summary>
        /// Only cards with a weight above zero count. A catalog whose only Laser card has weight 0
        /// fails the Laser check.
        /// </summary>
        private bool ContainsSelectableType(RunCardType type)
        {
            for (int index = 0; index < _definitions.Length; index++)
            {
                RunCardDefinition definition =
                    _definitions[index];
                if (
                    definition.Type == type &&
                    definition.SelectionWeight > 0f)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
