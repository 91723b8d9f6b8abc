using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WelneRex.Patcher
{
    /// <summary>
    /// The files the patcher installs: the payload folder beside the exe, and its manifest.txt with
    /// each file's relative path ('/'-separated) and SHA-256, one "path&lt;TAB&gt;hash" a line, as the
    /// build wrote them.
    /// </summary>
    sealed class PatcherFiles
    {
        internal const string FolderName = "payload";
        internal const string ManifestName = "manifest.txt";

        readonly string folder;

        internal readonly List<(string Path, string Hash)> Manifest;

        PatcherFiles(string folder, List<(string Path, string Hash)> manifest)
        {
            this.folder = folder;
            Manifest = manifest;
        }

        internal static PatcherFiles Open()
        {
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FolderName);
            var manifest = Path.Combine(folder, ManifestName);
            if (!File.Exists(manifest))
                throw new InvalidOperationException("The patcher's files are missing (" + manifest + "). Unpack the whole patcher download and run it from there.");
            return new PatcherFiles(folder, File.ReadAllLines(manifest)
                .Select(l => l.Split('\t'))
                .Where(p => p.Length == 2)
                .Select(p => (p[0], p[1]))
                .ToList());
        }

        string Source(string rel) => Path.Combine(folder, rel.Replace('/', Path.DirectorySeparatorChar));

        /// <summary>
        /// Refuses a payload whose files don't match the manifest, so nothing from a stale or
        /// foreign folder gets installed.
        /// </summary>
        internal void CheckFolder()
        {
            foreach (var (rel, hash) in Manifest)
            {
                var path = Source(rel);
                if (!File.Exists(path) || Installer.Sha256(path) != hash)
                    throw new InvalidOperationException("The patcher's own files don't match its manifest (" + rel + "), so nothing was installed. Download the patcher again and run it from a fresh folder.");
            }
        }

        internal byte[] ReadFile(string rel) => File.ReadAllBytes(Source(rel));

        internal void CopyFile(string rel, string destination) => File.Copy(Source(rel), destination, true);

        /// <summary>
        /// Copies every manifest file under prefix (such as "WelneRex/") into destination, keeping
        /// the folders below the prefix.
        /// </summary>
        internal void CopyFolder(string prefix, string destination)
        {
            foreach (var (rel, _) in Under(prefix))
            {
                var target = Target(prefix, rel, destination);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(Source(rel), target, true);
            }
        }

        /// <summary>
        /// Throws when a file under prefix is missing from folder or differs from the manifest.
        /// </summary>
        internal void VerifyFolder(string prefix, string destination)
        {
            foreach (var (rel, hash) in Under(prefix))
            {
                var target = Target(prefix, rel, destination);
                if (!File.Exists(target) || Installer.Sha256(target) != hash)
                    throw new IOException("The copy of " + rel + " doesn't match the patcher's file; nothing was changed in the game.");
            }
        }

        IEnumerable<(string Path, string Hash)> Under(string prefix) =>
            Manifest.Where(m => m.Path.StartsWith(prefix, StringComparison.Ordinal));

        static string Target(string prefix, string rel, string destination) =>
            Path.Combine(destination, rel.Substring(prefix.Length).Replace('/', Path.DirectorySeparatorChar));
    }
}
