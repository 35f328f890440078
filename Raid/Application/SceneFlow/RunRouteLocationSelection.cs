/*
 * Picks a deterministic subset of a location's regular rooms from a 32-bit random state, honouring
 * guaranteed rooms, Required chains, mutual exclusions and weights. Select builds a
 * SelectionContext that sorts the rooms by SceneId, gives each one a bit in a 64-bit mask, and
 * precomputes required closures and conflict masks. It then draws a target count, starts from the
 * guaranteed mask, and keeps making weighted picks among rooms whose addition still lets the
 * target be reached. The same definition and state always give the same rooms, returned in
 * authored order together with the generator state after the draws.
 */
using System;
using System.Collections.Generic;

namespace Raid.Application.SceneFlow
{
    /// <summary>
    /// Результат выбора обычных комнат для одной локации.
    /// Возвращённый порядок уже равен порядку объявления в авторской конфигурации.
    /// </summary>
    public sealed class RunRouteLocationSelection
    {
        /// <summary>
        /// Own read-only copy of the chosen scenes, kept in the order the caller passed; Select
        /// passes them in authored order.
        /// </summary>
        private readonly IReadOnlyList<SceneId> _sceneIds;

        public RunRouteLocationSelection(
            IReadOnlyList<SceneId> sceneIds,
            int regularRoomCount,
            uint randomState
        )
        {
            if (sceneIds == null)
            {
                throw new ArgumentNullException(nameof(sceneIds));
            }

            if (regularRoomCount < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(regularRoomCount));
            }

            var copy = new SceneId[sceneIds.Count];
            for (var index = 0; index < sceneIds.Count; index++)
            {
                var sceneId = sceneIds[index];
                if (!sceneId.IsInitialized)
                {
                    throw new ArgumentException(
                        "Результат выбора содержит неинициализированный SceneId " +
                        $"с индексом {index}.",
                        nameof(sceneIds)
                    );
                }

                copy[index] = sceneId;
            }

            _sceneIds = Array.AsReadOnly(copy);
            RegularRoomCount = regularRoomCount;
            // Generator state after all draws for this selection. Passing it into another Select
            // continues the same pseudo-random sequence instead of repeating it.
            RandomState = randomState;
        }

        public IReadOnlyList<SceneId> SceneIds => _sceneIds;
        public int RegularRoomCount { get; }
        public uint RandomState { get; }
    }

    /// <summary>
    /// Детерминированный weighted-выбор обычных комнат по состоянию авторского generator-а.
    /// </summary>
    public static class RunRouteLocationSelector
    {
        /// <summary>
        /// Substituted for a zero state, because the xorshift step in NextUInt maps zero to zero
        /// and would never leave it.
        /// </summary>
        private const uint DefaultRandomState = 0x6D2B79F5u;
        /// <summary>
        /// Selections are ulong bit masks with one bit per room, so a location can hold at most 64
        /// rooms.
        /// </summary>
        private const int MaximumRoomCount = 64;

        /// <summary>
        /// Runs the same checks that Select performs first, so a bad configuration can be rejected
        /// without drawing any room.
        /// </summary>
        public static void ValidateConfiguration(
            RunRouteLocationDefinition definition
        )
        {
            var context = new SelectionContext(definition);
            context.ValidateConfiguration();
        }

        public static RunRouteLocationSelection Select(
            RunRouteLocationDefinition definition,
            uint randomState
        )
        {
            var context = new SelectionContext(definition);
            context.ValidateConfiguration();

            // Zero is replaced here, so the returned state is never zero even when no draw
            // happens.
            var currentState = NormalizeRandomState(randomState);
            // NextIntInclusive draws nothing when min equals max, so in that case choosing the
            // count consumes no random numbers.
            var targetCount = NextIntInclusive(
                ref currentState,
                definition.MinRegularRoomCount,
                definition.MaxRegularRoomCount
            );
            // Guaranteed rooms and their Required chains are always in the result. Guaranteed
            // rooms do not count toward targetCount, but regular rooms pulled in by their chains
            // do.
            var selectedMask = context.GuaranteedSelectionMask;

            // Each pick adds at least the picked regular room, which cannot already be selected.
            // The regular count therefore rises on every pass, and the loop ends.
            while (context.CountRegularRooms(selectedMask) < targetCount)
            {
                var candidates = context.BuildViableCandidates(selectedMask, targetCount);
                // Validation proved the target reachable from the guaranteed mask, and every
                // adopted candidate was checked to still reach it. A definition that passed
                // validation therefore always has at least one candidate at this point.
                if (candidates.Count == 0)
                {
                    throw new InvalidOperationException(
                        $"Локация '{definition.Location}' " +
                        "не может сформировать " +
                        $"{targetCount} обычных " +
                        "комнат при текущих правилах."
                    );
                }

                var candidate = SelectWeightedCandidate(candidates, ref currentState);
                // The candidate's mask already includes the picked room's whole Required closure,
                // so several rooms may be added in one pass.
                selectedMask = candidate.SelectionMask;
            }

            return new RunRouteLocationSelection(
                context.BuildAuthoredOrder(selectedMask),
                targetCount,
                currentState
            );
        }

        /// <summary>
        /// Roulette-wheel pick: weights are summed as ulong, a ticket is drawn uniformly below the
        /// total, and the first candidate whose running sum exceeds the ticket wins. Example:
        /// weights 3 and 1 give a total of 4; tickets 0, 1 and 2 choose the first candidate and
        /// ticket 3 the second.
        /// </summary>
        private static ViableCandidate SelectWeightedCandidate(
            IReadOnlyList<ViableCandidate> candidates,
            ref uint randomState
        )
        {
            var totalWeight = 0UL;
            for (var index = 0; index < candidates.Count; index++)
            {
                // BuildViableCandidates skips zero weights, so every weight here is positive and a
                // non-empty list has a total of at least 1.
                totalWeight += (uint)candidates[index].Weight;
            }

            var ticket = NextUInt64Bounded(ref randomState, totalWeight);
            var interval = 0UL;
            for (var index = 0; index < candidates.Count; index++)
            {
                interval += (uint)candidates[index].Weight;
                if (ticket < interval)
                {
                    return candidates[index];
                }
            }

            throw new InvalidOperationException("Не удалось разрешить weighted выбор комнаты.");
        }

        /// <summary>
        /// Returns a uniform integer in [minimum, maximum]. Example: 2..4 gives a rangeSize of 3,
        /// an offset of 0, 1 or 2, and a result of 2, 3 or 4.
        /// </summary>
        private static int NextIntInclusive(
            ref uint randomState,
            int minimum,
            int maximum
        )
        {
            if (minimum == maximum)
            {
                return minimum;
            }

            var rangeSize = (uint)maximum - (uint)minimum + 1U;
            var offset = NextUInt64Bounded(ref randomState, rangeSize);
            return checked(minimum + (int)offset);
        }

        /// <summary>
        /// Builds an unbiased value in [0, exclusiveMaximum) from two 32-bit outputs, high word
        /// first, so each attempt advances the state twice. Samples below 2^64 mod exclusiveMaximum
        /// are redrawn. The number of accepted values is then an exact multiple of
        /// exclusiveMaximum, so the final modulo favours no result.
        /// </summary>
        private static ulong NextUInt64Bounded(ref uint randomState, ulong exclusiveMaximum)
        {
            if (exclusiveMaximum == 0UL)
            {
                throw new ArgumentOutOfRangeException(nameof(exclusiveMaximum));
            }

            // With only one possible result, no draw is made and the state is left untouched.
            if (exclusiveMaximum == 1UL)
            {
                return 0UL;
            }

            // Unsigned wraparound makes 0 - n equal to 2^64 - n, whose remainder by n equals 2^64
            // mod n. For n = 3 this is 1, so only sample 0 is rejected.
            var rejectionThreshold = (0UL - exclusiveMaximum) % exclusiveMaximum;
            ulong sample;
            do
            {
                var high = NextUInt(ref randomState);
                var low = NextUInt(ref randomState);
                sample = ((ulong)high << 32) | low;
            }
            while (sample < rejectionThreshold);

            return sample % exclusiveMaximum;
        }

        /// <summary>
        /// One xorshift32 step with shifts 13, 17 and 5. The new state is also the returned value,
        /// and a nonzero state never becomes zero.
        /// </summary>
        private static uint NextUInt(ref uint randomState)
        {
            var state = NormalizeRandomState(randomState);
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            randomState = state;
            return state;
        }

        private static uint NormalizeRandomState(uint randomState)
        {
            return randomState == 0U ? DefaultRandomState : randomState;
        }

        /// <summary>
        /// Per-call working data: rooms sorted by SceneId so that bit index i belongs to sorted
        /// room i, along with their resolved references, required closures and conflict masks. It
        /// is rebuilt on every ValidateConfiguration and Select call.
        /// </summary>
        private sealed class SelectionContext
        {
            private readonly RunRouteLocationDefinition _definition;
            private readonly RoomNode[] _nodes;
            /// <summary>
            /// Maps a SceneId to its sorted bit index; filling it is also how repeated SceneIds are
            /// detected.
            /// </summary>
            private readonly Dictionary<SceneId, int> _indexBySceneId;
            /// <summary>
            /// Position k holds the sorted index of the k-th room as authored, which is used to
            /// emit results in authored order.
            /// </summary>
            private readonly int[] _authoredOrderIndices;
            /// <summary>
            /// Bits of the non-guaranteed rooms; only these count toward a target.
            /// </summary>
            private readonly ulong _regularRoomMask;

            public SelectionContext(RunRouteLocationDefinition definition)
            {
                _definition = definition ?? throw new ArgumentNullException(nameof(definition));

                if (definition.Rooms.Count > MaximumRoomCount)
                {
                    throw new InvalidOperationException(
                        $"Локация '{definition.Location}' " +
                        $"содержит больше {MaximumRoomCount} комнат selector-а."
                    );
                }

                // Sorting fixes the bit indices, the candidate order and thus the weighted outcome
                // by SceneId rather than by list position. For a given state, reordering the
                // authored list changes only the order of the output.
                var canonicalRooms = CopyCanonicalRooms(definition.Rooms);
                _nodes = new RoomNode[canonicalRooms.Length];
                _indexBySceneId = new Dictionary<SceneId, int>(canonicalRooms.Length);

                var regularRoomMask = 0UL;
                for (var index = 0; index < canonicalRooms.Length; index++)
                {
                    var room = canonicalRooms[index];
                    if (!_indexBySceneId.TryAdd(room.SceneId, index))
                    {
                        throw new InvalidOperationException(
                            $"Локация '{definition.Location}' " +
                            "содержит повторную комнату " +
                            $"'{room.SceneId}'."
                        );
                    }

                    _nodes[index] = new RoomNode(room);
                    if (!room.Guaranteed)
                    {
                        regularRoomMask |= Bit(index);
                    }
                }

                _regularRoomMask = regularRoomMask;
                // Order matters here: closures follow the RequiredIndex values set by
                // ResolveReferences, conflict masks use the first exclusion index stored there,
                // and the guaranteed mask needs both closures and conflicts.
                ResolveReferences();
                ResolveRequiredClosures();
                ResolveConflictMasks();
                _authoredOrderIndices = ResolveAuthoredOrderIndices(definition.Rooms);
                GuaranteedSelectionMask = BuildGuaranteedSelectionMask();
            }

            public ulong GuaranteedSelectionMask { get; }

            /// <summary>
            /// Runs in three stages. Every Required closure must be free of mutual exclusions;
            /// then, for each count from min to max, the guaranteed mask must not already exceed
            /// that count, and a path to it must exist.
            /// </summary>
            public void ValidateConfiguration()
            {
                ValidateRequiredClosures();

                var guaranteedCount = CountRegularRooms(GuaranteedSelectionMask);
                for (
                    var targetCount = _definition.MinRegularRoomCount;
                    targetCount <= _definition.MaxRegularRoomCount;
                    targetCount++
                )
                {
                    // A fresh failure set is used per target, since a mask that cannot reach one
                    // count may still reach another.
                    var failedMasks = new HashSet<ulong>();
                    var hasPath = guaranteedCount <= targetCount &&
                        CanCompleteToTarget(GuaranteedSelectionMask, targetCount, failedMasks);
                    if (!hasPath)
                    {
                        throw new InvalidOperationException(
                            $"Локация '{_definition.Location}' " +
                            $"не может сформировать {targetCount} обычных комнат при " +
                            "текущих Guaranteed, Required, Excluded и Weight."
                        );
                    }
                }
            }

            public int CountRegularRooms(ulong selectedMask)
            {
                return CountBits(selectedMask & _regularRoomMask);
            }

            /// <summary>
            /// A candidate is an unselected room with positive weight whose closure merges without
            /// conflict, stays within the target, and leaves a state from which the target is still
            /// reachable. Each candidate stores its merged mask, so Select can adopt it without
            /// recomputing.
            /// </summary>
            public List<ViableCandidate> BuildViableCandidates(
                ulong selectedMask,
                int targetRegularRoomCount
            )
            {
                var candidates = new List<ViableCandidate>();
                for (var roomIndex = 0; roomIndex < _nodes.Length; roomIndex++)
                {
                    var node = _nodes[roomIndex];
                    var roomBit = Bit(roomIndex);
                    if ((selectedMask & roomBit) != 0UL || node.Definition.Weight <= 0)
                    {
                        continue;
                    }

                    if (!TryMergeClosure(selectedMask, roomIndex, out var nextSelectedMask))
                    {
                        continue;
                    }

                    var nextRegularCount = CountRegularRooms(nextSelectedMask);
                    if (nextRegularCount > targetRegularRoomCount)
                    {
                        continue;
                    }

                    var completed = CanCompleteToTarget(
                        nextSelectedMask,
                        targetRegularRoomCount,
                        new HashSet<ulong>()
                    );
                    if (completed)
                    {
                        candidates.Add(
                            new ViableCandidate(node.Definition.Weight, nextSelectedMask)
                        );
                    }
                }

                return candidates;
            }

            /// <summary>
            /// Walks the rooms in authored order and keeps those whose bit is set, so the output
            /// order ignores both the sorting and the pick order.
            /// </summary>
            public IReadOnlyList<SceneId> BuildAuthoredOrder(ulong selectedMask)
            {
                var orderedSceneIds = new List<SceneId>();
                for (var index = 0; index < _authoredOrderIndices.Length; index++)
                {
                    var roomIndex = _authoredOrderIndices[index];
                    if ((selectedMask & Bit(roomIndex)) != 0UL)
                    {
                        orderedSceneIds.Add(_nodes[roomIndex].Definition.SceneId);
                    }
                }

                return orderedSceneIds;
            }

            /// <summary>
            /// Unions the closure of each guaranteed room in sorted order. Any conflict throws,
            /// because all guaranteed rooms must be present together.
            /// </summary>
            private ulong BuildGuaranteedSelectionMask()
            {
                var selectedMask = 0UL;
                for (var index = 0; index < _nodes.Length; index++)
                {
                    if (!_nodes[index].Definition.Guaranteed)
                    {
                        continue;
                    }

                    if (!TryMergeClosure(selectedMask, index, out selectedMask))
                    {
                        throw new InvalidOperationException(
                            $"Guaranteed-комната '{_nodes[index].Definition.SceneId}' " +
                            $"локации '{_definition.Location}' " +
                            "конфликтует с обязательным набором."
                        );
                    }
                }

                return selectedMask;
            }

            /// <summary>
            /// Rejects any room whose own Required chain contains two mutually exclusive rooms,
            /// even a zero-weight room that is not guaranteed.
            /// </summary>
            private void ValidateRequiredClosures()
            {
                for (var index = 0; index < _nodes.Length; index++)
                {
                    var closure = _nodes[index].RequiredClosureMask;
                    if (HasConflict(closure))
                    {
                        throw new InvalidOperationException(
                            $"Required-цепочка комнаты '{_nodes[index].Definition.SceneId}' " +
                            $"локации '{_definition.Location}' содержит взаимоисключающие " +
                            "комнаты."
                        );
                    }
                }
            }

            /// <summary>
            /// Depth-first search over selections. It returns true once exactly the target number
            /// of regular rooms is selected; otherwise it tries adding each pickable room's closure
            /// in turn.
            /// </summary>
            private bool CanCompleteToTarget(
                ulong selectedMask,
                int targetRegularRoomCount,
                HashSet<ulong> failedMasks
            )
            {
                var currentRegularCount = CountRegularRooms(selectedMask);
                if (currentRegularCount == targetRegularRoomCount)
                {
                    return true;
                }

                // Подзадача зависит только от состояния выбора, поэтому уже проверенный
                // набор не нужно раскрывать повторно.
                if (currentRegularCount > targetRegularRoomCount || !failedMasks.Add(selectedMask))
                {
                    return false;
                }

                for (var roomIndex = 0; roomIndex < _nodes.Length; roomIndex++)
                {
                    var node = _nodes[roomIndex];
                    var roomBit = Bit(roomIndex);
                    // The same filters as BuildViableCandidates apply, so zero-weight rooms enter
                    // a selection only through closures or as guaranteed rooms.
                    if ((selectedMask & roomBit) != 0UL || node.Definition.Weight <= 0)
                    {
                        continue;
                    }

                    if (!TryMergeClosure(selectedMask, roomIndex, out var nextSelectedMask))
                    {
                        continue;
                    }

                    if (
                        CountRegularRooms(nextSelectedMask) <= targetRegularRoomCount &&
                        CanCompleteToTarget(
                            nextSelectedMask,
                            targetRegularRoomCount,
                            failedMasks
                        )
                    )
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// The room's closure contains the room itself, so the merged mask always includes it.
            /// The result is false when any two rooms of the union exclude each other.
            /// </summary>
            private bool TryMergeClosure(
                ulong selectedMask,
                int roomIndex,
                out ulong mergedMask
            )
            {
                mergedMask = selectedMask | _nodes[roomIndex].RequiredClosureMask;
                return !HasConflict(mergedMask);
            }

            /// <summary>
            /// Conflict masks are stored in both directions, so testing each selected room against
            /// the whole mask finds every excluded pair. Example: rooms 0 and 2 exclude each other;
            /// mask 0b101 has bit 0 set, and room 0's conflict mask 0b100 overlaps it, so the
            /// result is true.
            /// </summary>
            private bool HasConflict(ulong selectionMask)
            {
                for (var index = 0; index < _nodes.Length; index++)
                {
                    var roomBit = Bit(index);
                    if (
                        (selectionMask & roomBit) != 0UL &&
                        (_nodes[index].ConflictMask & selectionMask) != 0UL
                    )
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Converts SceneId references to sorted indices, throwing on any unknown one. Every
            /// exclusion is resolved so that it gets validated, but only the first is kept in
            /// ExcludedIndex; ResolveConflictMasks looks up the others in the dictionary again.
            /// </summary>
            private void ResolveReferences()
            {
                for (var index = 0; index < _nodes.Length; index++)
                {
                    var node = _nodes[index];
                    node.RequiredIndex = ResolveOptionalReference(
                        node.Definition.RequiredSceneId,
                        node.Definition.SceneId,
                        "требует"
                    );

                    node.ExcludedIndex = -1;
                    var exclusions = node.Definition.ExcludedSceneIds;
                    for (var exclusionIndex = 0; exclusionIndex < exclusions.Count; exclusionIndex++)
                    {
                        var resolvedIndex = ResolveOptionalReference(
                            exclusions[exclusionIndex],
                            node.Definition.SceneId,
                            "исключает"
                        );
                        if (exclusionIndex == 0)
                        {
                            node.ExcludedIndex = resolvedIndex;
                        }
                    }
                }
            }

            /// <summary>
            /// Returns -1 for an absent reference. An id that names no room of this location
            /// throws, with the relation word included in the message.
            /// </summary>
            private int ResolveOptionalReference(
                SceneId? referencedSceneId,
                SceneId ownerSceneId,
                string relation
            )
            {
                if (!referencedSceneId.HasValue)
                {
                    return -1;
                }

                if (_indexBySceneId.TryGetValue(referencedSceneId.Value, out var index))
                {
                    return index;
                }

                throw new InvalidOperationException(
                    $"Комната '{ownerSceneId}' {relation} неизвестную комнату " +
                    $"'{referencedSceneId.Value}' локации '{_definition.Location}'."
                );
            }

            private void ResolveRequiredClosures()
            {
                for (var index = 0; index < _nodes.Length; index++)
                {
                    ResolveRequiredClosure(index);
                }
            }

            /// <summary>
            /// Follows the RequiredIndex chain from the room, setting one bit per visited room. It
            /// stops at the end of the chain, at a room already in the closure (a cycle), or at a
            /// room whose closure is already known, which is merged whole. Example: if 2 requires 1
            /// and 1 requires 0, resolving in index order gives {0}, then {1} plus the known {0},
            /// then {2} plus the known {0,1}.
            /// </summary>
            private ulong ResolveRequiredClosure(int roomIndex)
            {
                var node = _nodes[roomIndex];
                if (node.HasRequiredClosure)
                {
                    return node.RequiredClosureMask;
                }

                var closure = 0UL;
                var currentIndex = roomIndex;
                while (currentIndex >= 0)
                {
                    var currentBit = Bit(currentIndex);
                    if ((closure & currentBit) != 0UL)
                    {
                        break;
                    }

                    var current = _nodes[currentIndex];
                    closure |= currentBit;
                    if (current.HasRequiredClosure)
                    {
                        closure |= current.RequiredClosureMask;
                        break;
                    }

                    currentIndex = current.RequiredIndex;
                }

                // Only the starting room is memoized; rooms passed on the way are resolved later
                // by their own call.
                node.RequiredClosureMask = closure;
                node.HasRequiredClosure = true;
                return closure;
            }

            /// <summary>
            /// Builds symmetric conflict masks: when A excludes B, A gets B's bit and B gets A's
            /// bit, so a one-sided declaration still blocks both directions.
            /// </summary>
            private void ResolveConflictMasks()
            {
                for (var roomIndex = 0; roomIndex < _nodes.Length; roomIndex++)
                {
                    var node = _nodes[roomIndex];
                    var exclusions = node.Definition.ExcludedSceneIds;
                    for (var exclusionIndex = 0; exclusionIndex < exclusions.Count; exclusionIndex++)
                    {
                        var excludedIndex = exclusionIndex == 0
                            ? node.ExcludedIndex
                            : _indexBySceneId[exclusions[exclusionIndex]];

                        if (excludedIndex < 0)
                        {
                            throw new InvalidOperationException(
                                $"Комната '{node.Definition.SceneId}' " +
                                "содержит неразрешённый исключающий SceneId."
                            );
                        }

                        if (excludedIndex == roomIndex)
                        {
                            throw new InvalidOperationException(
                                $"Комната '{node.Definition.SceneId}' " +
                                "не может исключать саму себя."
                            );
                        }

                        node.ConflictMask |= Bit(excludedIndex);
                        _nodes[excludedIndex].ConflictMask |= Bit(roomIndex);
                    }
                }
            }

            /// <summary>
            /// Nulls and repeated SceneIds were already rejected in the constructor, so every
            /// authored room has a sorted index here.
            /// </summary>
            private int[] ResolveAuthoredOrderIndices(
                IReadOnlyList<RunRouteRoomDefinition> rooms
            )
            {
                var orderedIndices = new int[rooms.Count];
                for (var index = 0; index < rooms.Count; index++)
                {
                    orderedIndices[index] = _indexBySceneId[rooms[index].SceneId];
                }

                return orderedIndices;
            }

            private static RunRouteRoomDefinition[] CopyCanonicalRooms(
                IReadOnlyList<RunRouteRoomDefinition> rooms
            )
            {
                var copy = new RunRouteRoomDefinition[rooms.Count];
                for (var index = 0; index < rooms.Count; index++)
                {
                    copy[index] = rooms[index] ?? throw new InvalidOperationException(
                        "Run Route содержит пустую " +
                        $"комнату с индексом {index}."
                    );
                }

                // Ordinal comparison of SceneId.Value keeps the order independent of culture.
                Array.Sort(
                    copy,
                    static (left, right) => string.CompareOrdinal(
                        left.SceneId.Value,
                        right.SceneId.Value
                    )
                );

                return copy;
            }

            /// <summary>
            /// Counts set bits by clearing the lowest one on each pass; 0b1011 takes three passes
            /// and returns 3.
            /// </summary>
            private static int CountBits(ulong value)
            {
                var count = 0;
                while (value != 0UL)
                {
                    value &= value - 1UL;
                    count++;
                }

                return count;
            }

            /// <summary>
            /// Valid for indices 0 to 63, which the 64-room limit guarantees.
            /// </summary>
            private static ulong Bit(int index)
            {
                return 1UL << index;
            }
        }

        /// <summary>
        /// Mutable per-context data for one room. RequiredIndex and ExcludedIndex use -1 for none,
        /// and ConflictMask collects bits from both sides of each exclusion.
        /// </summary>
        private sealed class RoomNode
        {
            public RoomNode(RunRouteRoomDefinition definition)
            {
                Definition = definition ?? throw new ArgumentNullException(nameof(definition));
                RequiredIndex = -1;
                ExcludedIndex = -1;
            }

            public RunRouteRoomDefinition Definition { get; }
            public int RequiredIndex { get; set; }
            public int ExcludedIndex { get; set; }
            public bool HasRequiredClosure { get; set; }
            public ulong RequiredClosureMask { get; set; }
            public ulong ConflictMask { get; set; }
        }

        /// <summary>
        /// A possible next step: the picked room's weight and the full selection mask after merging
        /// its closure.
        /// </summary>
        private readonly struct ViableCandidate
        {
            public ViableCandidate(int weight, ulong selectionMask)
            {
                Weight = weight;
                SelectionMask = selectionMask;
            }

            public int Weight { get; }
            public ulong SelectionMask { get; }
        }
    }
}
