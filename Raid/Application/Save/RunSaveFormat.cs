/*
 * Holds the current run save format version as a const, so its value is compiled into the code
 * that references it.
 */
namespace Raid.Application.Save
{
    public static class RunSaveFormat
    {
        public const int CurrentVersion = 10;
    }
}
