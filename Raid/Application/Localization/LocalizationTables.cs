/*
 * Holds the table names passed as the table argument to localization lookups.
 */
namespace Raid.Application.Localization
{
    public static class LocalizationTables
    {
        public const string Ui = "UI";
        public const string Content = "Content";
        public const string Dialogue = "Dialogue";
    }
}
