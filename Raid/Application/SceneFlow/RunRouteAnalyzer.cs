/*
 * Estimates whether a route definition can produce at least the target number of distinct routes,
 * by counting for each location the distinct room sets its rules allow. Each location's rooms
 * become bits of a ulong: a requirement chain becomes a closure mask, exclusions become symmetric
 * conflict masks, and the closures of guaranteed rooms form the starting mask. A depth-first
 * search adds closures until the wanted number of regular rooms is reached and collects distinct
 * masks, stopping once it has enough. Analyze multiplies the counts of successive locations and
 * stops as soon as the product reaches the target.
 */
using System.Collections.Generic;

namespace Raid.Application.SceneFlow
{
    /// <summary>Проверяет, что все детерминированные selector'ы сохраняют остаток маршрута.</summary>
    public static class RunRouteAnalyzer
    {
        /// <summary>
        /// Room sets are ulong bitmasks with one bit per room index, so a location can hold at most
        /// 64 rooms.
        /// </summary>
        private const int MaximumRoomCount = 64;

        public static RunRouteAnalysis Analyze(RunRouteDefinition definition)
        {
            if (definition == null)
                throw new System.ArgumentNullException(nameof(definition));

            int target = definition.ValidationTargetRouteCount;
            // Every location passes RunRouteLocationSelector.ValidateConfiguration before any
            // counting starts, so a bad location throws before a partial analysis is built.
            for (var index = 0; index < definition.Locations.Count; index++)
                RunRouteLocationSelector.ValidateConfiguration(definition.Locations[index]);

            var locations = new List<RunRouteLocationAnalysis>(definition.Locations.Count);
            // Product of the exact selection counts of the locations handled so far; it starts at
            // 1 so the first location is measured against the whole target.
            var cumulativeRouteCount = 1;

            for (var index = 0; index < definition.Locations.Count; index++)
            {
                RunRouteLocationDefinition location = definition.Locations[index];
                // A location only has to supply enough distinct selections to lift the running
                // product to the target. Example: with target 10 and product 3, DivideRoundUp(10,
                // 3) = 4, because 3 × 4 = 12 ≥ 10 while 3 × 3 = 9 falls short.
                int requiredSelectionCount = DivideRoundUp(target, cumulativeRouteCount);
                var context = new LocationSearchContext(location);
                LocationSearchResult search = context.FindUniqueSelectionsUpTo(requiredSelectionCount);
                locations.Add(new RunRouteLocationAnalysis(
                    location.Location,
                    requiredSelectionCount,
                    search.SelectionCount,
                    search.IsExact));

                // A non-exact result means the search stopped after finding requiredSelectionCount
                // sets, so the product including this location already meets the target, and the
                // target itself is reported as confirmed.
                if (!search.IsExact)
                    return new RunRouteAnalysis(target, target, true, locations);

                // The product is computed in long so it cannot wrap before the comparison; the
                // checked cast below runs only when nextCount is below an int target, so it always
                // fits.
                long nextCount = (long)cumulativeRouteCount * search.SelectionCount;
                if (nextCount >= target)
                    return new RunRouteAnalysis(target, target, true, locations);

                cumulativeRouteCount = checked((int)nextCount);
            }

            // Every location was searched in full and the product stayed below the target, so the
            // count is exact and the target is not reached.
            return new RunRouteAnalysis(target, cumulativeRouteCount, false, locations);
        }

        private static int DivideRoundUp(int value, int divisor)
        {
            if (value <= 0)
                throw new System.ArgumentOutOfRangeException(nameof(value));
            if (divisor <= 0)
                throw new System.ArgumentOutOfRangeException(nameof(divisor));

            // Ceiling division for positive values, e.g. (10 + 3 − 1) / 3 = 12 / 3 = 4.
            return (value + divisor - 1) / divisor;
        }

        /// <summary>
        /// Search state for one location, built once from its definition. The constructor resolves
        /// references, then closures, then conflicts, then the guaranteed mask, because each step
        /// reads the results of the ones before it.
        /// </summary>
        private sealed class LocationSearchContext
        {
            private readonly RunRouteLocationDefinition _definition;
            private readonly RoomNode[] _nodes;
            private readonly Dictionary<SceneId, int> _indexBySceneId;
            /// <summary>
            /// Bits of the rooms that are not Guaranteed; only these count toward the regular room
            /// count.
            /// </summary>
            private readonly ulong _regularRoomMask;
            /// <summary>
            /// Union of the required closures of all guaranteed rooms; every search starts from
            /// this mask.
            /// </summary>
            private readonly ulong _guaranteedSelectionMask;

            public LocationSearchContext(RunRouteLocationDefinition definition)
            {
                _definition = definition ?? throw new System.ArgumentNullException(nameof(definition));
                if (definition.Rooms.Count > MaximumRoomCount)
                {
                    throw new System.InvalidOperationException(
                        $"Локация '{definition.Location}' содержит больше {MaximumRoomCount} комнат.");
                }

                _nodes = new RoomNode[definition.Rooms.Count];
                _indexBySceneId = new Dictionary<SceneId, int>(definition.Rooms.Count);
                ulong regularRooms = 0UL;

                for (var index = 0; index < definition.Rooms.Count; index++)
                {
                    RunRouteRoomDefinition room = definition.Rooms[index];
                    // Scene ids must be unique within a location because requirements and
                    // exclusions are looked up by id to a single index.
                    if (!_indexBySceneId.TryAdd(room.SceneId, index))
                    {
                        throw new System.InvalidOperationException(
                            $"Локация '{definition.Location}' содержит повторную " +
                            $"комнату '{room.SceneId}'.");
                    }

                    _nodes[index] = new RoomNode(room);
                    if (!room.Guaranteed)
                        regularRooms |= Bit(index);
                }

                _regularRoomMask = regularRooms;
                // Closures follow the RequiredIndex links set by the first step, and the
                // guaranteed mask needs both closures and conflict masks, so this order must be
                // kept.
                ResolveRequiredReferences();
                ResolveRequiredClosures();
                ResolveConflictMasks();
                _guaranteedSelectionMask = ResolveGuaranteedSelectionMask();
            }

            /// <summary>
            /// Tries each allowed regular room count in turn and shares one set of found masks
            /// across them. It returns early with IsExact false once the target is met; otherwise
            /// the total it returns is exact.
            /// </summary>
            public LocationSearchResult FindUniqueSelectionsUpTo(int targetSelectionCount)
            {
                if (targetSelectionCount <= 0)
                    throw new System.ArgumentOutOfRangeException(nameof(targetSelectionCount));

                var uniqueSelections = new HashSet<ulong>();

                for (int regularRoomCount = _definition.MinRegularRoomCount;
                    regularRoomCount <= _definition.MaxRegularRoomCount;
                    regularRoomCount++)
                {
                    // Visited masks are reset for each room count, because a partial mask already
                    // expanded for a smaller count must be expanded again to reach selections of a
                    // larger one.
                    var visitedMasks = new HashSet<ulong>();
                    EnumerateSelections(
                        _guaranteedSelectionMask,
                        regularRoomCount,
                        targetSelectionCount,
                        uniqueSelections,
                        visitedMasks);

                    // Здесь имеет значение только существование достаточного доказательства.
                    if (uniqueSelections.Count >= targetSelectionCount)
                        return new LocationSearchResult(targetSelectionCount, false);
                }

                // If no allowed room count yields any valid combination, the location can never be
                // routed, and this throws as a configuration error instead of returning zero.
                if (uniqueSelections.Count == 0)
                {
                    throw new System.InvalidOperationException(
                        $"Локация '{_definition.Location}' не содержит ни одного допустимого маршрута.");
                }

                return new LocationSearchResult(uniqueSelections.Count, true);
            }

            /// <summary>
            /// Depth-first search over masks. Each step adds one unselected room with positive
            /// weight together with its whole required closure, skips results that conflict or hold
            /// too many regular rooms, and records a mask once its regular count equals the target.
            /// </summary>
            private void EnumerateSelections(
                ulong selectedMask,
                int targetRegularRoomCount,
                int targetSelectionCount,
                HashSet<ulong> uniqueSelections,
                HashSet<ulong> visitedMasks)
            {
                if (uniqueSelections.Count >= targetSelectionCount)
                    return;

                // Guaranteed rooms are not counted, so the starting mask has a regular count of
                // zero unless some guaranteed room requires a regular one.
                int currentRegularCount = CountRegularRooms(selectedMask);
                if (currentRegularCount == targetRegularRoomCount)
                {
                    uniqueSelections.Add(selectedMask);
                    return;
                }

                // visitedMasks prunes masks already expanded by another order of additions; adding
                // room 1 then room 2, or room 2 then room 1, reaches one mask that is expanded
                // only once.
                if (currentRegularCount > targetRegularRoomCount || !visitedMasks.Add(selectedMask))
                    return;

                for (var index = 0; index < _nodes.Length; index++)
                {
                    RoomNode candidate = _nodes[index];
                    // Rooms already in the mask, and rooms with zero or negative weight, are never
                    // added directly, though a zero-weight room can still enter as part of another
                    // room's required closure.
                    if ((selectedMask & Bit(index)) != 0UL || candidate.Definition.Weight <= 0)
                        continue;

                    ulong nextMask = selectedMask | candidate.RequiredClosureMask;
                    if (HasConflict(nextMask))
                        continue;

                    if (CountRegularRooms(nextMask) > targetRegularRoomCount)
                        continue;

                    EnumerateSelections(
                        nextMask,
                        targetRegularRoomCount,
                        targetSelectionCount,
                        uniqueSelections,
                        visitedMasks);

                    if (uniqueSelections.Count >= targetSelectionCount)
                        return;
                }
            }

            private void ResolveRequiredReferences()
            {
                for (var index = 0; index < _nodes.Length; index++)
                {
                    SceneId? requiredSceneId = _nodes[index].Definition.RequiredSceneId;
                    if (requiredSceneId == null)
                    {
                        // -1 marks a room with no requirement, and ResolveRequiredClosure stops
                        // walking at a negative index.
                        _nodes[index].RequiredIndex = -1;
                        continue;
                    }

                    if (!_indexBySceneId.TryGetValue(requiredSceneId.Value, out int requiredIndex))
                    {
                        throw new System.InvalidOperationException(
                            $"Комната '{_nodes[index].Definition.SceneId}' требует неизвестную " +
                            $"комнату '{requiredSceneId.Value}'.");
                    }

                    _nodes[index].RequiredIndex = requiredIndex;
                }
            }

            private void ResolveRequiredClosures()
            {
                for (var index = 0; index < _nodes.Length; index++)
                    _nodes[index].RequiredClosureMask = ResolveRequiredClosure(index);
            }

            /// <summary>
            /// Follows the single RequiredIndex chain from the room and collects each bit; the
            /// check for an already collected bit ends the walk if the chain loops. Example: if
            /// room 0 requires 2, room 2 requires 5, and room 5 requires nothing, the closure of 0
            /// is bits 0, 2 and 5, which is mask 37.
            /// </summary>
            private ulong ResolveRequiredClosure(int roomIndex)
            {
                ulong closure = 0UL;
                int currentIndex = roomIndex;

                while (currentIndex >= 0)
                {
                    ulong currentBit = Bit(currentIndex);
                    if ((closure & currentBit) != 0UL)
                        break;

                    closure |= currentBit;
                    currentIndex = _nodes[currentIndex].RequiredIndex;
                }

                return closure;
            }

            private void ResolveConflictMasks()
            {
                for (var index = 0; index < _nodes.Length; index++)
                {
                    IReadOnlyList<SceneId> conflicts = _nodes[index].Definition.ExcludedSceneIds;
                    for (var conflictIndex = 0; conflictIndex < conflicts.Count; conflictIndex++)
                    {
                        SceneId conflictSceneId = conflicts[conflictIndex];
                        if (!_indexBySceneId.TryGetValue(conflictSceneId, out int otherIndex))
                        {
                            throw new System.InvalidOperationException(
                                $"Комната '{_nodes[index].Definition.SceneId}' исключает " +
                                $"неизвестную комнату '{conflictSceneId}'.");
                        }
                        if (otherIndex == index)
                        {
                            throw new System.InvalidOperationException(
                                $"Комната '{_nodes[index].Definition.SceneId}' не может исключать саму себя.");
                        }

                        // Exclusion is recorded on both rooms, so HasConflict finds the pair
                        // whichever of the two it reaches first.
                        _nodes[index].ConflictMask |= Bit(otherIndex);
                        _nodes[otherIndex].ConflictMask |= Bit(index);
                    }
                }
            }

            private ulong ResolveGuaranteedSelectionMask()
            {
                ulong mask = 0UL;
                for (var index = 0; index < _nodes.Length; index++)
                {
                    if (_nodes[index].Definition.Guaranteed)
                        mask |= _nodes[index].RequiredClosureMask;
                }

                // All guaranteed closures are merged before this check, so a conflict here means
                // some guaranteed rooms or their requirements exclude each other and no selection
                // could contain them all.
                if (HasConflict(mask))
                {
                    throw new System.InvalidOperationException(
                        $"Guaranteed-набор локации '{_definition.Location}' содержит конфликт.");
                }

                return mask;
            }

            /// <summary>
            /// A mask conflicts when any selected room's conflict mask overlaps the mask; because
            /// conflicts are stored on both rooms, either member of a pair is enough to report it.
            /// </summary>
            private bool HasConflict(ulong selectionMask)
            {
                for (var index = 0; index < _nodes.Length; index++)
                {
                    ulong bit = Bit(index);
                    if ((selectionMask & bit) != 0UL &&
                        (_nodes[index].ConflictMask & selectionMask) != 0UL)
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>Guaranteed-комнаты не входят в число обычных комнат локации.</summary>
            private int CountRegularRooms(ulong selectedMask)
            {
                return CountBits(selectedMask & _regularRoomMask);
            }

            private static int CountBits(ulong value)
            {
                var result = 0;
                while (value != 0UL)
                {
                    // Each pass clears the lowest set bit, so the loop runs once per set bit;
                    // 0b1011 becomes 0b1010, then 0b1000, then 0, for a count of 3.
                    value &= value - 1UL;
                    result++;
                }

                return result;
            }

            private static ulong Bit(int index)
            {
                // The constructor keeps room indices below 64, so each index maps to its own bit.
                return 1UL << index;
            }
        }

        /// <summary>
        /// Mutable data for one room, filled in by the context's resolve steps after construction;
        /// RequiredIndex starts at -1, meaning no requirement.
        /// </summary>
        private sealed class RoomNode
        {
            public RoomNode(RunRouteRoomDefinition definition)
            {
                Definition = definition ?? throw new System.ArgumentNullException(nameof(definition));
                RequiredIndex = -1;
            }

            public RunRouteRoomDefinition Definition { get; }
            public int RequiredIndex { get; set; }
            public ulong RequiredClosureMask { get; set; }
            public ulong ConflictMask { get; set; }
        }

        /// <summary>
        /// When IsExact is false, SelectionCount is only the requested amount that was reached, not
        /// the full count.
        /// </summary>
        private readonly struct LocationSearchResult
        {
            public LocationSearchResult(int selectionCount, bool isExact)
            {
                SelectionCount = selectionCount;
                IsExact = isExact;
            }

            public int SelectionCount { get; }
            public bool IsExact { get; }
        }
    }
}
