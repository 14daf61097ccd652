using System;
using System.IO;

namespace NorveNix.Helpers
{
    public static class SharedPaths
    {
        private static string AppDataFolder
        {
            get
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorveNix");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        public static string LogFilePath => Path.Combine(AppDataFolder, "log.txt");
        public static string WebView2CachePath => Path.Combine(AppDataFolder, "WebView2");
        public static string WireGuardConfigPath => Path.Combine(AppDataFolder, "NorveNix.conf");
    }
}
