/*
 * Raw route state for a save: a seed, a current index and an entry list, none of which is
 * validated here. The entry array is copied, and null stays null so that HasEntryCollection can
 * tell a missing list from an empty one. GetEntryAt throws InvalidOperationException when the list
 * is absent and ArgumentOutOfRangeException outside its range.
 */
using System;

namespace Raid.Application.Save
{
    /// <summary>
    /// DTO одного элемента маршрута сохранения.
    /// SceneId хранится строкой для отделения DTO от VO.
    /// </summary>
    public sealed class RunRouteEntrySaveData
    {
        /// <summary>
        /// Scene id, location and kind are stored as given, with no checks.
        /// </summary>
        public RunRouteEntrySaveData(string sceneId, int location, int kind)
        {
            SceneId = sceneId;
            Location = location;
            Kind = kind;
        }

        public string SceneId { get; }

        public int Location { get; }

        public int Kind { get; }
    }

    /// <summary>
    /// DTO секции маршрута внутри сохранения Run.
    /// </summary>
    public sealed class RunRouteSaveData
    {
        private readonly RunRouteEntrySaveData[] _entries;

        public RunRouteSaveData(
            uint seed,
            int currentIndex,
            RunRouteEntrySaveData[] entries)
        {
            Seed = seed;
            CurrentIndex = currentIndex;
            // Clone copies the array, not the entries: both arrays refer to the same entry
            // objects, which expose only getters.
            _entries = entries == null
                ? null
                : (RunRouteEntrySaveData[])entries.Clone();
        }

        public uint Seed { get; }

        public int CurrentIndex { get; }

        public bool HasEntryCollection => _entries != null;

        public int EntryCount => _entries?.Length ?? 0;

        public RunRouteEntrySaveData GetEntryAt(int index)
        {
            if (_entries == null)
            {
                throw new InvalidOperationException(
                    "Коллекция элементов маршрута отсутствует.");
            }

            if ((uint)index >= (uint)_entries.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            return _entries[index];
        }
    }
}
