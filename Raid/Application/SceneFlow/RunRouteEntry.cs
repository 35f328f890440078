/*
 * A single checked route step: a scene, the gameplay location it belongs to, and its kind. The
 * constructor rejects uninitialized scenes and undefined or None values, and ties location to
 * kind: Start and Tutorial must have no location, while Room and Boss must have one.
 */
namespace Raid.Application.SceneFlow
{
    /// <summary>Один элемент маршрута текущей попытки.</summary>
    public readonly struct RunRouteEntry
    {
        public RunRouteEntry(SceneId sceneId, SceneLocationId location, RunRouteEntryKind kind)
        {
            if (!sceneId.IsInitialized)
                throw new System.ArgumentException("SceneId элемента маршрута не был инициализирован.", nameof(sceneId));
            // Enum.IsDefined rejects any integer cast to SceneLocationId that is not a declared
            // member.
            if (!System.Enum.IsDefined(typeof(SceneLocationId), location))
                throw new System.ArgumentOutOfRangeException(nameof(location), location, "Неизвестная локация элемента маршрута.");
            // Accepting only these four kinds excludes both None and any undeclared value.
            if (kind != RunRouteEntryKind.Start &&
                kind != RunRouteEntryKind.Room &&
                kind != RunRouteEntryKind.Boss &&
                kind != RunRouteEntryKind.Tutorial)
            {
                throw new System.ArgumentOutOfRangeException(nameof(kind), kind, "Неизвестный тип элемента маршрута.");
            }

            bool requiresNoGameplayLocation =
                kind == RunRouteEntryKind.Start || kind == RunRouteEntryKind.Tutorial;
            if (requiresNoGameplayLocation && location != SceneLocationId.None)
            {
                throw new System.ArgumentException(
                    "Start/Tutorial сцена маршрута не должна принадлежать gameplay-локации.",
                    nameof(location));
            }
            if (!requiresNoGameplayLocation && location == SceneLocationId.None)
            {
                throw new System.ArgumentException(
                    "Room/Boss сцена должна принадлежать gameplay-локации.",
                    nameof(location));
            }

            SceneId = sceneId;
            Location = location;
            Kind = kind;
        }

        public SceneId SceneId { get; }
        public SceneLocationId Location { get; }
        public RunRouteEntryKind Kind { get; }
    }
}
