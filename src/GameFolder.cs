using System;
using System.IO;

namespace GarvoVio {
    /// <summary>
    /// The game folder chosen in Tools, kept in game-folder.txt beside the program; without a
    /// choice, the default Steam folder.
    /// </summary>
    internal static class GameFolder {
        internal const string DefaultFolder = @"C:\Program Files (x86)\Steam\steamapps\common\Fallout 4";
        internal static string SettingsPath { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game-folder.txt"); } }

        internal static string Resolve() {
            string chosen = File.Exists(SettingsPath) ? File.ReadAllText(SettingsPath).Trim() : "";
            return chosen.Length > 0 ? chosen : DefaultFolder;
        }

        internal static void Save(string folder) {
            File.WriteAllText(SettingsPath, Path.GetFullPath(folder));
        }
    }
}
