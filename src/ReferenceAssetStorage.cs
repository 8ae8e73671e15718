/*
 * Finds and names reference files under the models and images folders of a root. Scan walks one
 * library and returns matching files in sorted order. DisplayPath and Filter turn those paths into
 * library-relative names and keep the files whose names match every search word.
 * ResolveSavedSource maps a saved path that no longer exists into the current libraries, and
 * RelativePath underlies these.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Stencil
{
    public static class ReferenceAssetStorage
    {
        public static string Models(string stencilRoot) { return Path.Combine(stencilRoot, "models"); }
        public static string Images(string stencilRoot) { return Path.Combine(stencilRoot, "images"); }
        public static string LibraryDisplayPath(bool images) { return images ? "Stencil/images" : "Stencil/models"; }

        public static void Initialize(string stencilRoot)
        {
            Directory.CreateDirectory(Models(stencilRoot));
            Directory.CreateDirectory(Images(stencilRoot));
        }

        public static string[] Scan(string stencilRoot, bool images, Action<string> diagnostic = null)
        {
            var folder = images ? Images(stencilRoot) : Models(stencilRoot);
            // Creating the folder first means a missing library scans as empty.
            Directory.CreateDirectory(folder);
            var files = new List<string>();
            // This is a depth-first walk with an explicit stack; a folder that throws is reported
            // through diagnostic and skipped without ending the scan.
            var pending = new Stack<string>();
            pending.Push(folder);
            while (pending.Count > 0)
            {
                var current = pending.Pop();
                try
                {
                    // Reparse points such as symlinks and junctions are neither listed nor
                    // entered.
                    if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) continue;
                    foreach (var file in Directory.GetFiles(current))
                    {
                        var extension = Path.GetExtension(file);
                        // Images defer to ImageReferenceImporter.Supports, and models accept .obj,
                        // .stl and .glb in any letter case.
                        if (images
                            ? ImageReferenceImporter.Supports(file)
                            : string.Equals(extension, ".obj", StringComparison.OrdinalIgnoreCase)
                              || string.Equals(extension, ".stl", StringComparison.OrdinalIgnoreCase)
                              || string.Equals(extension, ".glb", StringComparison.OrdinalIgnoreCase))
                            files.Add(file);
                    }
                    foreach (var directory in Directory.GetDirectories(current)) pending.Push(directory);
                }
                catch (Exception exception)
                {
                    if (diagnostic != null) diagnostic("Reference folder skipped: " + current + ". " + exception.Message);
                }
            }
            // Sorting makes the order independent of stack and file-system order.
            files.Sort(StringComparer.OrdinalIgnoreCase);
            return files.ToArray();
        }

        public static string DisplayPath(string stencilRoot, string path)
        {
            // A path inside a library shows relative to it, e.g. root/models/ships/a.obj shows as
            // ships/a.obj; any other path shows its file name.
            if (string.IsNullOrWhiteSpace(path)) return string.Empty;
            foreach (var folder in new[] { Models(stencilRoot), Images(stencilRoot) })
            {
                var relative = RelativePath(folder, path);
                if (relative != null) return relative;
            }
            return Path.GetFileName(path);
        }

        public static string[] Filter(string stencilRoot, string[] files, string query)
        {
            if (files == null) return new string[0];
            // A blank query returns the same array. Otherwise the query is split on whitespace,
            // and "ship obj" keeps ships/a.obj because every word appears, ignoring case.
            if (string.IsNullOrWhiteSpace(query)) return files;
            var terms = query.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            var result = new List<string>();
            foreach (var file in files)
            {
                var path = DisplayPath(stencilRoot, file);
                var match = true;
                foreach (var term in terms)
                {
                    if (path.IndexOf(term, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        match = false;
                        break;
                    }
                }
                if (match) result.Add(file);
            }
            return result.ToArray();
        }

        public static string ResolveSavedSource(string stencilRoot, string path)
        {
            // A missing path inside the root but outside both libraries is looked up again in the
            // library chosen by extension. Example: root/old/a.obj becomes root/models/old/a.obj
            // if that file exists.
            if (string.IsNullOrWhiteSpace(path)) return null;
            if (File.Exists(path)) return path;
            var portable = RelativePath(stencilRoot, path);
            if (portable == null || RelativePath(Models(stencilRoot), path) != null
                || RelativePath(Images(stencilRoot), path) != null) return null;
            var replacement = Path.Combine(
                ImageReferenceImporter.Supports(path) ? Images(stencilRoot) : Models(stencilRoot),
                portable);
            return File.Exists(replacement) ? replacement : null;
        }

        static string RelativePath(string folder, string path)
        {
            try
            {
                // The trailing separator stops a sibling folder such as models2 from matching
                // models; invalid paths give null.
                var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    + Path.DirectorySeparatorChar;
                var full = Path.GetFullPath(path);
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full.Substring(root.Length) : null;
            }
            catch (ArgumentException) { return null; }
            catch (NotSupportedException) { return null; }
            catch (PathTooLongException) { return null; }
        }

        internal static string ModelLibraryBoundary(string source)
        {
            // Returns the nearest enclosing folder named models whose parent is named Stencil,
            // ignoring case, or null.
            for (var directory = new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(source))); directory != null; directory = directory.Parent)
                if (string.Equals(directory.Name, "models", StringComparison.OrdinalIgnoreCase)
                    && directory.Parent != null
                    && string.Equals(directory.Parent.Name, "Stencil", StringComparison.OrdinalIgnoreCase)) return directory.FullName;
            return null;
        }
    }
}
