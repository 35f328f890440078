/*
 * Holds one room's inspector-editable route settings as strings and converts them into a
 * RunRouteRoomDefinition. ValidateConfiguration rejects non-canonical identifiers, negative
 * weights, self references, and repeated or conflicting exclusions, and its messages name the
 * location and room indices the caller passes in. ToDefinition then wraps the strings in SceneId
 * values. Both methods, and Unity deserialization, first fold the hidden single _excludedSceneId
 * into the _excludedSceneIds array, so after any of them the array is the only source of
 * exclusions.
 */
using System;
using System.Collections.Generic;
using Raid.Application.SceneFlow;
using UnityEngine;

namespace Raid.Unity.SceneFlow
{
    /// <summary>
    /// Сериализуемые данные одной комнаты локации для случайного построения маршрута.
    /// Идентификаторы комнат хранятся строками, чтобы пустой конфигурационный объект
    /// не требовал создания заведомо невалидной неизменяемой структуры SceneId.
    /// </summary>
    [Serializable]
    public sealed class RunRouteRoomConfig : ISerializationCallbackReceiver
    {
        [SerializeField] private string _sceneId = string.Empty;
        /// <summary>
        /// Zero is allowed by both the Min attribute and ValidateConfiguration, which rejects only
        /// values below zero.
        /// </summary>
        [SerializeField, Min(0)] private int _weight = 1;
        [SerializeField] private bool _guaranteed;
        [SerializeField] private string _requiredSceneId = string.Empty;
        /// <summary>
        /// This is a hidden single exclusion. MigrateLegacyExcludedSceneId moves a non-blank value
        /// from here into _excludedSceneIds and clears this field.
        /// </summary>
        [SerializeField, HideInInspector] private string _excludedSceneId = string.Empty;
        [SerializeField] private string[] _excludedSceneIds = Array.Empty<string>();

        /// <summary>
        /// These accessors turn null serialized strings into empty strings, and a null array into
        /// an empty one, so readers never receive null.
        /// </summary>
        public string SceneIdValue => _sceneId ?? string.Empty;
        public int Weight => _weight;
        public bool Guaranteed => _guaranteed;
        public string RequiredSceneIdValue => _requiredSceneId ?? string.Empty;

        public IReadOnlyList<string> ExcludedSceneIdValues =>
            _excludedSceneIds ?? Array.Empty<string>();

        public void ValidateConfiguration(int locationIndex, int roomIndex)
        {
            // Migration runs first so that an exclusion still held in the hidden field goes
            // through the loop below, including the duplicate and self checks.
            MigrateLegacyExcludedSceneId();

            if (!SceneIdFormat.IsCanonical(_sceneId))
            {
                throw new InvalidOperationException(
                    $"Комната Run Route с индексом {roomIndex} " +
                    $"локации с индексом {locationIndex} содержит " +
                    $"неканонический SceneId '{_sceneId}'.");
            }

            if (_weight < 0)
            {
                throw new InvalidOperationException(
                    $"Комната '{_sceneId}' содержит отрицательный вес.");
            }

            // A blank required id means there is no requirement, so the format check is skipped.
            // ToOptionalSceneId maps the same blank value to null.
            if (!string.IsNullOrWhiteSpace(_requiredSceneId) &&
                !SceneIdFormat.IsCanonical(_requiredSceneId))
            {
                throw new InvalidOperationException(
                    $"Комната '{_sceneId}' содержит неканонический обязательный SceneId '{_requiredSceneId}'.");
            }

            // The comparison is ordinal, so ids that differ only in letter case count as different
            // rooms.
            if (string.Equals(_sceneId, _requiredSceneId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    $"Комната '{_sceneId}' не может требовать саму себя.");
            }

            IReadOnlyList<string> excludedSceneIds = ExcludedSceneIdValues;
            // The ordinal set catches repeats exactly as written. For example, ["A", "B", "A"]
            // fails at index 2.
            HashSet<string> seenExcludedSceneIds = new HashSet<string>(
                StringComparer.Ordinal);
            for (int index = 0; index < excludedSceneIds.Count; index++)
            {
                string excludedSceneId = excludedSceneIds[index];
                if (string.IsNullOrWhiteSpace(excludedSceneId))
                {
                    throw new InvalidOperationException(
                        $"Комната '{_sceneId}' содержит пустой исключающий SceneId " +
                        $"с индексом {index}.");
                }

                if (!SceneIdFormat.IsCanonical(excludedSceneId))
                {
                    throw new InvalidOperationException(
                        $"Комната '{_sceneId}' содержит неканонический исключающий " +
                        $"SceneId '{excludedSceneId}'.");
                }

                if (!seenExcludedSceneIds.Add(excludedSceneId))
                {
                    throw new InvalidOperationException(
                        $"Комната '{_sceneId}' повторно исключает комнату " +
                        $"'{excludedSceneId}'.");
                }

                if (string.Equals(_sceneId, excludedSceneId, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        $"Комната '{_sceneId}' не может исключать саму себя.");
                }

                // This check runs only when a requirement is set, and it compares only this room's
                // own fields.
                if (!string.IsNullOrWhiteSpace(_requiredSceneId) &&
                    string.Equals(
                        _requiredSceneId,
                        excludedSceneId,
                        StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        $"Комната '{_sceneId}' не может одновременно требовать и " +
                        $"исключать комнату '{_requiredSceneId}'.");
                }
            }
        }

        /// <summary>
        /// ToDefinition performs no checks of its own beyond migration; the strings are passed to
        /// SceneId unchanged.
        /// </summary>
        internal RunRouteRoomDefinition ToDefinition()
        {
            MigrateLegacyExcludedSceneId();

            return new RunRouteRoomDefinition(
                new SceneId(SceneIdValue),
                Weight,
                Guaranteed,
                ToOptionalSceneId(RequiredSceneIdValue),
                ToExcludedSceneIds(ExcludedSceneIdValues));
        }

        void ISerializationCallbackReceiver.OnBeforeSerialize()
        {
            // Устаревшее поле используется только как входной invariant по данным,
            // созданным до поддержки нескольких исключений.
        }

        void ISerializationCallbackReceiver.OnAfterDeserialize()
        {
            // Running migration after every load means the array already holds the hidden value
            // before any other member reads it.
            MigrateLegacyExcludedSceneId();
        }

        /// <summary>
        /// There are three outcomes. A blank field does nothing; a null or empty array becomes a
        /// one-element array; otherwise the value is appended unless it is already present. For
        /// example, field "C" with array ["A", "B"] gives ["A", "B", "C"], while ["A", "C"] stays
        /// as it is. In every non-blank case the field is cleared, so repeated calls are no-ops.
        /// </summary>
        private void MigrateLegacyExcludedSceneId()
        {
            if (string.IsNullOrWhiteSpace(_excludedSceneId))
                return;

            string legacyExcludedSceneId = _excludedSceneId;
            if (_excludedSceneIds == null || _excludedSceneIds.Length == 0)
            {
                _excludedSceneIds = new[] { legacyExcludedSceneId };
                _excludedSceneId = string.Empty;
                return;
            }

            for (int index = 0; index < _excludedSceneIds.Length; index++)
            {
                if (string.Equals(
                    _excludedSceneIds[index],
                    legacyExcludedSceneId,
                    StringComparison.Ordinal))
                {
                    _excludedSceneId = string.Empty;
                    return;
                }
            }

            // C# arrays cannot grow, so a new array one element longer is built; the existing
            // entries keep their order and the migrated id goes last.
            string[] migratedSceneIds = new string[_excludedSceneIds.Length + 1];
            Array.Copy(_excludedSceneIds, migratedSceneIds, _excludedSceneIds.Length);
            migratedSceneIds[migratedSceneIds.Length - 1] = legacyExcludedSceneId;
            _excludedSceneIds = migratedSceneIds;
            _excludedSceneId = string.Empty;
        }

        private static SceneId? ToOptionalSceneId(string sceneIdValue)
        {
            if (string.IsNullOrWhiteSpace(sceneIdValue))
                return null;

            return new SceneId(sceneIdValue);
        }

        /// <summary>
        /// With no exclusions this returns the shared empty array; otherwise it wraps each string
        /// in order, so indices match the serialized list.
        /// </summary>
        private static SceneId[] ToExcludedSceneIds(IReadOnlyList<string> sceneIdValues)
        {
            if (sceneIdValues == null || sceneIdValues.Count == 0)
                return Array.Empty<SceneId>();

            SceneId[] sceneIds = new SceneId[sceneIdValues.Count];
            for (int index = 0; index < sceneIdValues.Count; index++)
            {
                sceneIds[index] = new SceneId(sceneIdValues[index]);
            }

            return sceneIds;
        }
    }
}
