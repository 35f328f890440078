/*
 * Kinds of main menu status: None, Info, Warning, Error. None is zero.
 */
namespace Raid.UI.MainMenu
{
    public enum MainMenuStatusKind
    {
        None = 0,
        Info = 1,
        Warning = 2,
        Error = 3
    }
}
