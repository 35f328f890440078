/*
 * Holds one location's validated room-selection settings: the location, the inclusive range of
 * regular rooms to pick, the candidate rooms and an optional boss scene. The constructor runs
 * every check, so a built instance has a defined non-None location, 0 <= min <= max, no null rooms
 * and no room sharing the boss scene.
 */
using System;
using System.Collections.Generic;

namespace Raid.Application.SceneFlow
{
    /// <summary>
    /// Внутренняя конфигурация выбора обычных комнат для одной игровой локации.
    /// </summary>
    public sealed class RunRouteLocationDefinition
    {
        /// <summary>
        /// Read-only wrapper over a private array copy, so later changes to the caller's list do
        /// not reach this definition.
        /// </summary>
        private readonly IReadOnlyList<RunRouteRoomDefinition> _rooms;

        public RunRouteLocationDefinition(
            SceneLocationId location,
            int minRegularRoomCount,
            int maxRegularRoomCount,
            IReadOnlyList<RunRouteRoomDefinition> rooms,
            SceneId? bossSceneId = null
        )
        {
            if (!Enum.IsDefined(typeof(SceneLocationId), location) || location == SceneLocationId.None)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(location),
                    location,
                    "Локация маршрута должна содержать известный gameplay-идентификатор."
                );
            }

            if (minRegularRoomCount < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(minRegularRoomCount));
            }

            // Equal bounds are allowed, including 0 and 0. Whether the rooms can actually supply
            // that many is checked later by RunRouteLocationSelector.ValidateConfiguration.
            if (maxRegularRoomCount < minRegularRoomCount)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(maxRegularRoomCount),
                    maxRegularRoomCount,
                    "Максимальное количество комнат не может быть меньше минимального."
                );
            }

            if (rooms == null)
            {
                throw new ArgumentNullException(nameof(rooms));
            }

            // A null boss is accepted; only a boss SceneId that is present but uninitialized is
            // rejected.
            if (bossSceneId.HasValue && !bossSceneId.Value.IsInitialized)
            {
                throw new ArgumentException(
                    "SceneId босса не был инициализирован.",
                    nameof(bossSceneId)
                );
            }

            var roomsCopy = new RunRouteRoomDefinition[rooms.Count];
            for (var index = 0; index < rooms.Count; index++)
            {
                var room = rooms[index];
                if (room == null)
                {
                    throw new ArgumentException(
                        $"Коллекция комнат содержит пустую запись с индексом {index}.",
                        nameof(rooms)
                    );
                }

                // The boss scene must stay out of the regular pool, otherwise the selector could
                // pick it as an ordinary room.
                if (bossSceneId.HasValue && room.SceneId == bossSceneId.Value)
                {
                    throw new ArgumentException(
                        $"Сцена босса '{bossSceneId.Value}' не может " +
                        "одновременно быть обычной комнатой локации.",
                        nameof(bossSceneId)
                    );
                }

                roomsCopy[index] = room;
            }

            _rooms = Array.AsReadOnly(roomsCopy);
            Location = location;
            MinRegularRoomCount = minRegularRoomCount;
            MaxRegularRoomCount = maxRegularRoomCount;
            BossSceneId = bossSceneId;
        }

        public SceneLocationId Location { get; }
        public int MinRegularRoomCount { get; }
        public int MaxRegularRoomCount { get; }
        public IReadOnlyList<RunRouteRoomDefinition> Rooms => _rooms;
        public SceneId? BossSceneId { get; }
    }
}
