using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WelneRex
{
    /// <summary>
    /// Deletes files from Dragon Ball Redux's Union\Bundles folder that the
    /// release's inventory (unionbundle.mark) and the built-in keep list don't
    /// name. It does this in every copy of the release it finds: the game's
    /// Mods folder and the workshop folder. Folders left empty are removed
    /// afterwards.
    /// </summary>
    static class ReduxBundles
    {
        private const string Marker = "unionbundle.mark";

        private static readonly string[] Kept =
        {
            "unionbundle.mark",
            "dbr_all_assets",
            "AssetBundles",
            "combined",
            "Windows64",
        };

        /// <summary>
        /// Any failure that escapes Clean, such as a Bundles folder that can't be listed, ends the
        /// whole sweep with one warning.
        /// </summary>
        internal static void CleanAll()
        {
            try
            {
                foreach (string releaseFolder in ReduxReleases())
                    Clean(releaseFolder);
            }
            catch (Exception ex)
            {
                Log.Warn("could not check Dragon Ball Redux's bundle folders: " + ex.Message);
            }
        }

        /// <summary>
        /// Finds every release under the game's Mods folder and the workshop
        /// folder for item 1118200. It searches up to four folders deep.
        /// </summary>
        private static IEnumerable<string> ReduxReleases()
        {
            var candidates = new List<string> { Path.Combine(Bootstrap.GameRoot, "Mods") };
            try
            {
                // This is two levels above the game root. A malformed path throws, and then only
                // Mods is searched.
                var workshop = Path.GetFullPath(Path.Combine(
                    Bootstrap.GameRoot, "..", "..", "workshop", "content", "1118200"));
                if (Directory.Exists(workshop))
                    candidates.Add(workshop);
            }
            catch { /* fine */ }

            var found = new List<string>();
            foreach (var root in candidates)
            {
                if (!Directory.Exists(root)) continue;
                var stack = new Stack<(string dir, int depth)>();
                stack.Push((root, 0));
                while (stack.Count > 0)
                {
                    var (dir, depth) = stack.Pop();
                    try
                    {
                        // A release is not searched further. Depth counts from the root as 0, so a
                        // folder at depth 4 is checked but its subfolders aren't.
                        if (IsRelease(dir)) { found.Add(dir); continue; }
                        if (depth >= 4) continue;
                        foreach (var d in Directory.GetDirectories(dir))
                            stack.Push((d, depth + 1));
                    }
                    catch { /* fine */ }
                }
            }
            return found;
        }

        /// <summary>True only for an actual ReduxCore drop: its data file, its
        /// manifest and its bundle inventory.</summary>
        private static bool IsRelease(string dir)
        {
            return File.Exists(Path.Combine(dir, "ReduxCore.dat"))
                && File.Exists(Path.Combine(dir, "mod.json"))
                && File.Exists(Path.Combine(dir, "Union", "Bundles", Marker));
        }

        /// <summary>
        /// Deletes every file under Union\Bundles except top-level files named
        /// by the inventory or the keep list. It then removes the folders left
        /// empty, deepest first.
        /// </summary>
        internal static void Clean(string modFolder)
        {
            string content = Path.Combine(modFolder, "Union", "Bundles");
            var keep = new HashSet<string>(Kept, StringComparer.OrdinalIgnoreCase);
            try
            {
                // One file name per line; '#' starts a comment line.
                foreach (var raw in File.ReadAllLines(Path.Combine(content, Marker)))
                {
                    string name = raw.Trim();
                    // Names containing '/', '\' or ':' are skipped, so an inventory line can only
                    // keep a top-level file.
                    if (name.Length > 0 && name[0] != '#' && name.IndexOfAny(new[] { '/', '\\', ':' }) < 0)
                        keep.Add(name);
                }
            }
            catch { /* no readable inventory: only the keep list applies */ }

            foreach (var file in Directory.GetFiles(content, "*", SearchOption.AllDirectories))
            {
                // Only files directly in Bundles can be kept, so anything in a subfolder is
                // deleted whatever its name. The match relies on content having no trailing
                // separator, which is how Path.Combine builds it.
                var inTop = string.Equals(Path.GetDirectoryName(file), content, StringComparison.OrdinalIgnoreCase);
                var name = Path.GetFileName(file);
                if (inTop && keep.Contains(name)) continue;
                try
                {
                    // Clears read-only so Delete doesn't refuse the file.
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                    Log.Info("deleted " + file.Substring(modFolder.Length).TrimStart('\\')
                        + " from " + Path.GetFileName(modFolder) + " (not part of the release)");
                }
                catch (Exception ex) { Log.Warn("could not delete " + file + ": " + ex.Message); }
            }

            // Longest path first puts children before their parents, so a folder emptied by
            // removing its subfolders is removed in the same pass. Bundles itself is never
            // removed.
            foreach (var dir in Directory.GetDirectories(content, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
            {
                try { if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir); }
                catch { /* fine */ }
            }
        }
    }
}
