// Stand-in for UnityEngine.Application: persistentDataPath is read from the RAID_PERSISTENT_DATA_PATH
// environment variable (else a "Raid" folder under the user's local application data), so runs and
// tests can each use a folder of their own; Quit is recorded for the host (Engine.IsQuitRequested).
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public const string PersistentDataPathVariable = "RAID_PERSISTENT_DATA_PATH";

        public static string persistentDataPath
        {
            get
            {
                string configured = Environment.GetEnvironmentVariable(PersistentDataPathVariable);
                return string.IsNullOrWhiteSpace(configured)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Raid")
                    : configured;
            }
        }

        public static bool isPlaying => true;

        public static bool runInBackground { get; }

        public static void Quit()
        {
            StandIn.Engine.IsQuitRequested = true;
        }
    }
}
