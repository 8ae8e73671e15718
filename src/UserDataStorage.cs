/*
 * Moves saved .cfg settings from the older GameData location into the root-level data folder.
 * Migrate copies only files missing at the destination, keeps their subfolder layout, never
 * overwrites a file, and returns the number it copied.
 */
using System;
using System.IO;

namespace Stencil
{
    public static class UserDataStorage
    {
        public static string Folder(string gameRoot)
        {
            return Path.Combine(gameRoot, "Stencil", ".plugindata");
        }

        public static string LegacyFolder(string gameRoot)
        {
            return Path.Combine(gameRoot, "GameData", "Stencil", "PluginData", "Stencil");
        }

        public static int Migrate(string gameRoot)
        {
            var source = Path.GetFullPath(LegacyFolder(gameRoot));
            var destination = Path.GetFullPath(Folder(gameRoot));
            if (!Directory.Exists(source)) return 0;
            var copied = 0;
            foreach (var file in Directory.GetFiles(source, "*.cfg", SearchOption.AllDirectories))
            {
                // The path after the source folder and its separator, e.g. source/sub/a.cfg gives
                // sub/a.cfg.
                var relative = file.Substring(source.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Length + 1);
                var target = Path.Combine(destination, relative);
                if (File.Exists(target)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Copying to a unique temporary file and then renaming it means the target appears
                // only with complete content; the temporary is deleted if either step throws.
                var temporary = target + "." + Guid.NewGuid().ToString("N") + ".migrating";
                try
                {
                    File.Copy(file, temporary);
                    File.Move(temporary, target);
                    copied++;
                }
                finally
                {
                    if (File.Exists(temporary)) File.Delete(temporary);
                }
            }
            return copied;
        }
    }
}
