using System;
using System.IO;

namespace Raid.Host
{
    /// <summary>
    /// The program's start: "dotnet run --project host -- --data FOLDER" opens the app scene and reads
    /// typed commands until "quit", the end of the input or the game's own exit.
    /// --data sets the folder of Application.persistentDataPath (RAID_PERSISTENT_DATA_PATH).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int dataIndex = Array.IndexOf(args, "--data");
            if (dataIndex >= 0 && dataIndex + 1 < args.Length)
            {
                Environment.SetEnvironmentVariable(
                    UnityEngine.Application.PersistentDataPathVariable, Path.GetFullPath(args[dataIndex + 1]));
            }

            // The host prints the log lines itself, in order with the screen.
            Console.SetError(TextWriter.Null);
            using var host = new AppHost(FindProjectRoot(), Console.Out);
            host.Start();
            while (!host.IsQuitRequested && host.Execute(Console.ReadLine()))
            {
            }

            return 0;
        }

        /// <summary>The folder holding Raid.sln and Assets/, found upwards from the program's own folder.</summary>
        public static string FindProjectRoot()
        {
            for (string directory = AppContext.BaseDirectory; directory != null; directory = Path.GetDirectoryName(directory))
            {
                if (File.Exists(Path.Combine(directory, "Raid.sln")))
                {
                    return directory;
                }
            }

            throw new DirectoryNotFoundException("Папка проекта с Raid.sln не найдена.");
        }
    }
}
