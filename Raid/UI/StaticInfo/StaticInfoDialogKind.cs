/*
 * Static info dialog kinds Controls and Credits. None is zero and is the default.
 */
namespace Raid.UI.StaticInfo
{
    public enum StaticInfoDialogKind
    {
        None = 0,
        Controls = 1,
        Credits = 2
    }
}
