// Stand-in for BepInEx's Paths: the game folder and the BepInEx folders under it.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string GameRootPath { get; private set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        // Set by the start before the plug-in is created.
        public static void SetRoot(string gameFolder)
        {
            GameRootPath = Path.GetFullPath(gameFolder);
            Logging.ManualLogSource.CloseLogFile();
        }
    }
}
