/*
 * Finds a colour texture for an OBJ material whose authored path does not exist. It gathers PNG
 * and JPEG files around the OBJ and matches their filename tokens against the material, component
 * and OBJ names. The candidate list is built on the first call that needs it and cached for every
 * later Resolve on the same instance. FindCandidates walks up to three folder levels upward,
 * collecting images and texture subfolders, and marks each file as a colour candidate unless a
 * token names another map type. Resolve first tries a unique filename match, then scores colour
 * candidates and returns null on any tie.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Stencil
{
    /// <summary>
    /// Finds a missing OBJ material texture from the material name and the model
    /// folder tree. It never chooses between equally named colour maps.
    /// </summary>
    internal sealed class ObjTextureResolver
    {
        /// <summary>
        /// Stored as a full path so the parent walk and the boundary comparison work when a
        /// relative path is given.
        /// </summary>
        private readonly string _objPath;
        /// <summary>
        /// Null until the first Resolve call whose authored path does not exist.
        /// </summary>
        private List<Candidate> _candidates;

        public ObjTextureResolver(string objPath) { _objPath = Path.GetFullPath(objPath); }

        public string Resolve(string authoredPath, string materialName, string componentName, bool singleMaterial)
        {
            // An existing authored path is returned unchanged and triggers no folder scan.
            if (!string.IsNullOrWhiteSpace(authoredPath) && File.Exists(authoredPath)) return authoredPath;
            if (_candidates == null) _candidates = FindCandidates();
            // A missing authored path is matched by file name only, case-insensitively. Two or
            // more same-named files return null instead of falling through to scoring.
            if (!string.IsNullOrWhiteSpace(authoredPath))
            {
                var sameName = new List<Candidate>();
                foreach (var candidate in _candidates)
                    if (string.Equals(Path.GetFileName(candidate.Path), Path.GetFileName(authoredPath), StringComparison.OrdinalIgnoreCase))
                        sameName.Add(candidate);
                if (sameName.Count == 1) return sameName[0].Path;
                if (sameName.Count > 1) return null;
            }

            var materialTokens = GetNameTokens(materialName);
            var componentTokens = GetNameTokens(componentName);
            // The OBJ file's own name only counts when the model has a single material.
            var singleMaterialTokens = GetNameTokens(Path.GetFileNameWithoutExtension(_objPath));
            string best = null;
            int bestScore = 0;
            bool tie = false;
            int colourCount = 0;
            string onlyColour = null;
            foreach (var candidate in _candidates)
            {
                if (!candidate.IsColor) continue;
                colourCount++;
                onlyColour = candidate.Path;
                // Best of the material and component scores: 100 for identical token sets, 80 when
                // one set contains the other, else 0.
                int score = Math.Max(Score(materialTokens, candidate.Tokens), Score(componentTokens, candidate.Tokens));
                if (singleMaterial) score = Math.Max(score, Score(singleMaterialTokens, candidate.Tokens));
                if (score == 0) continue;
                // A colour word in the file name breaks ties. For material "Hull",
                // "hull_diffuse.png" scores 100 + 5 = 105 and beats "hull.png" at 100.
                if (candidate.HasColorSuffix) score += 5;
                // A new best clears the tie flag; a later equal score sets it again.
                if (score > bestScore) { best = candidate.Path; bestScore = score; tie = false; }
                else if (score == bestScore) tie = true;
            }
            // Any tie at the top score returns null, even though the candidates are ranked.
            if (best != null) return tie ? null : best;
            // With a single material and exactly one colour candidate anywhere in the tree, that
            // file is used even when it scored 0.
            return singleMaterial && colourCount == 1 ? onlyColour : null;
        }

        private List<Candidate> FindCandidates()
        {
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var directory = new DirectoryInfo(Path.GetDirectoryName(_objPath));
            // The upward walk ends once it has searched this directory.
            string source = ReferenceAssetStorage.ModelLibraryBoundary(_objPath);
            // Level 0 is the OBJ's folder, then its parent and grandparent at most.
            for (int level = 0; directory != null && level < 3; level++, directory = directory.Parent)
            {
                // Keep the normal model-local textures reachable, but never search
                // adjacent objects of a bulk model-library import.
                AddImages(directory, paths);
                // A "source" or texture-named subfolder at this level marks it as the model's
                // root, so the walk does not climb further.
                bool stop = false;
                try
                {
                    foreach (var child in directory.GetDirectories())
                    {
                        if (string.Equals(child.Name, "source", StringComparison.OrdinalIgnoreCase)) stop = true;
                        if (IsTextureFolder(child.Name))
                        {
                            stop = true;
                            // Reparse points such as links and junctions are not followed.
                            if ((child.Attributes & FileAttributes.ReparsePoint) == 0) AddTextureFolder(child, paths, 0);
                        }
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                if (stop || string.Equals(directory.FullName, source, StringComparison.OrdinalIgnoreCase)) break;
            }
            var candidates = new List<Candidate>();
            foreach (var path in paths)
            {
                var tokens = Tokenize(Path.GetFileNameWithoutExtension(path));
                // The name otherMap holds true while no token names another map type; that value
                // becomes IsColor.
                bool otherMap = true, color = false;
                foreach (var token in tokens)
                {
                    if (OtherMaps.Contains(token)) otherMap = false;
                    if (ColorMaps.Contains(token)) color = true;
                }
                // Tokens have map words removed, so "hull_normal" and "hull" get the same tokens;
                // only IsColor keeps the normal map out of scoring.
                candidates.Add(new Candidate { Path = path, Tokens = GetNameTokens(Path.GetFileNameWithoutExtension(path)), IsColor = otherMap, HasColorSuffix = color });
            }
            return candidates;
        }

        private static bool IsTextureFolder(string name)
        {
            return string.Equals(name, "textures", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "texture", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "images", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "maps", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds a texture folder's images plus those of its direct subfolders, one level deep.
        /// </summary>
        private static void AddTextureFolder(DirectoryInfo directory, ISet<string> paths, int depth)
        {
            AddImages(directory, paths);
            if (depth >= 1) return;
            try
            {
                foreach (var child in directory.GetDirectories())
                    if ((child.Attributes & FileAttributes.ReparsePoint) == 0) AddTextureFolder(child, paths, depth + 1);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Only files directly in the folder; a listing error keeps whatever was already added.
        /// </summary>
        private static void AddImages(DirectoryInfo directory, ISet<string> paths)
        {
            try
            {
                foreach (var file in directory.GetFiles())
                {
                    string extension = file.Extension;
                    if (string.Equals(extension, ".png", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(extension, ".jpg", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(extension, ".jpeg", StringComparison.OrdinalIgnoreCase)) paths.Add(file.FullName);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private static HashSet<string> Tokenize(string name)
        {
            // Splits camelCase before lowercasing: "HullPlateDiffuse" becomes the tokens hull,
            // plate and diffuse. Split can also yield an empty token at the edges.
            name = Regex.Replace(name ?? string.Empty, "([a-z0-9])([A-Z])", "$1 $2");
            return new HashSet<string>(Regex.Split(name.ToLowerInvariant(), "[^\\p{L}\\p{Nd}]+"), StringComparer.OrdinalIgnoreCase);
        }

        private static HashSet<string> GetNameTokens(string name)
        {
            var tokens = Tokenize(name);
            // Drops tokens shorter than three characters, generic words, map words, and pure
            // numbers or resolution tags such as "2k" or "4096".
            tokens.RemoveWhere(token => token.Length < 3 || GenericWords.Contains(token) ||
                ColorMaps.Contains(token) || OtherMaps.Contains(token) ||
                Regex.IsMatch(token, "^[0-9]+k?$"));
            return tokens;
        }

        private static int Score(HashSet<string> name, HashSet<string> texture)
        {
            // An empty set, for example a name made only of generic words, never matches.
            if (name.Count == 0 || texture.Count == 0) return 0;
            if (name.SetEquals(texture)) return 100;
            return name.IsSubsetOf(texture) || texture.IsSubsetOf(name) ? 80 : 0;
        }

        /// <summary>
        /// A file name containing any of these tokens is not treated as a colour texture.
        /// </summary>
        private static readonly HashSet<string> OtherMaps = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "normal", "normals", "nrm", "nor", "n", "bump", "spec", "specular", "metal", "metallic", "metalness",
            "rough", "roughness", "gloss", "glossiness", "ao", "occlusion", "height", "displacement", "disp",
            "emissive", "emission", "opacity", "alpha", "mask", "orm", "arm", "rma"
        };
        /// <summary>
        /// These tokens earn the colour bonus and are removed before names are compared.
        /// </summary>
        private static readonly HashSet<string> ColorMaps = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "diffuse", "diff", "defuse", "def", "albedo", "basecolor", "basecolour", "color", "colour"
        };
        /// <summary>
        /// Words too common in asset names to identify a material.
        /// </summary>
        private static readonly HashSet<string> GenericWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "material", "mat", "texture", "textures", "mesh", "object", "obj", "map", "base"
        };

        private sealed class Candidate { public string Path; public HashSet<string> Tokens; public bool IsColor, HasColorSuffix; }
    }
}
