/// <summary>
/// Lists why a decoded run save fails validation, one member per checked part. It is declared in
/// the global namespace, and its values start at 1, so 0 names no member.
/// </summary>
public enum RunSaveValidationFailure
{
    MissingData = 1,
    UnsupportedFormatVersion = 2,
    InvalidSceneId = 3,
    InvalidRunId = 4,
    InvalidCheckpointSequence = 5,
    InvalidSavedAtUtcTicks = 6,
    UnregisteredSceneId = 7,
    InvalidResumeState = 8,
    InvalidPlayerState = 9,
    InvalidPlayerModifier = 10,
    InvalidRouteState = 11,
    InvalidPlayerEffect = 12,
    InvalidPlayerCard = 13,
    InvalidMetaProgressionState = 14,
    InvalidCombatStatistics = 15
}
