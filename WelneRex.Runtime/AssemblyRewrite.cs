using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace WelneRex
{
    /// <summary>
    /// Updates an assembly a mod is about to load so it matches this game.
    ///
    /// The work happens in WelneRex.Compiler.exe, started and spoken to
    /// by CompilerBridge. Results are cached on disk by content hash, so each
    /// mod is rewritten once per runtime version.
    /// </summary>
    internal static class AssemblyRewrite
    {
        /// <summary>
        /// Per-thread reentrancy flag. Any assembly load made on this thread while Process runs
        /// comes back unchanged instead of starting a second rewrite. Other threads are not held
        /// back by it.
        /// </summary>
        [ThreadStatic]
        private static bool busy;

        private static string CacheFolder
        {
            // The folder is keyed by this runtime's assembly version, so a new version starts with
            // an empty folder.
            get { return Path.Combine(Bootstrap.OwnFolder, "cache", "rewritten", typeof(AssemblyRewrite).Assembly.GetName().Version.ToString()); }
        }

        /// <summary>
        /// True if the bytes look like a managed assembly that references the
        /// game assembly and carries mod lifecycle methods. Cheap string scan;
        /// false positives only cost one trip to the compiler, whose verdict
        /// is cached.
        /// </summary>
        internal static bool MightNeedRewrite(byte[] data)
        {
            // Too short, or no "MZ" DOS header: not a PE file, so it is never sent to the
            // compiler.
            if (data == null || data.Length < 128 || data[0] != (byte)'M' || data[1] != (byte)'Z')
            {
                return false;
            }
            if (IndexOf(data, GameAssemblyName) < 0)
            {
                return false;
            }
            foreach (byte[] marker in Markers)
            {
                if (IndexOf(data, marker) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the bytes to load: the rewritten assembly, or the original
        /// if nothing changed, no compiler is available, or anything goes
        /// wrong. Never throws.
        /// </summary>
        internal static byte[] Process(byte[] data, string origin)
        {
            // busy means this thread is already inside Process; see the field.
            if (busy || !MightNeedRewrite(data))
            {
                return data;
            }
            busy = true;
            try
            {
                // The cache key is the content hash, so identical bytes loaded from different
                // paths share one entry.
                string hash = Sha256(data);
                lock (MemoryCache)
                {
                    if (MemoryCache.TryGetValue(hash, out byte[] cached))
                    {
                        // A null entry means "checked, nothing changed".
                        return cached ?? data;
                    }
                }
                // Locked, so a second thread can't drop the folder another has just made.
                lock (MemoryCache)
                {
                    if (!Directory.Exists(CacheFolder))
                    {
                        // a new runtime version (or a first install) is the only
                        // reason entries disappear; drop all the old ones
                        DropOldCaches();
                        Directory.CreateDirectory(CacheFolder);
                    }
                }
                // The .dll file holds the rewritten bytes. An empty .same file records that
                // rewriting changed nothing.
                string done = Path.Combine(CacheFolder, hash + ".dll");
                string same = Path.Combine(CacheFolder, hash + ".same");
                byte[] changed;
                if (File.Exists(done))
                {
                    changed = File.ReadAllBytes(done);
                }
                else if (File.Exists(same))
                {
                    // verdict already known: nothing changes for this content
                    // and this runtime version. No source write, no compiler
                    // round trip.
                    changed = null;
                }
                else
                {
                    // stage the source where the compiler can open it; go
                    // through the path so the request over stdin stays short
                    string input = Path.Combine(CacheFolder, hash + ".in");
                    File.WriteAllBytes(input, data);
                    try
                    {
                        // Throws TimeoutException when there is no answer within 60 seconds; the
                        // outer catch then loads the original.
                        CompilerBridge.RewriteReply reply = CompilerBridge.Rewrite(input, done);
                        if (!string.IsNullOrEmpty(reply.Error))
                        {
                            Log.Warn("could not update " + origin + ": " + reply.Error);
                            // Errors are neither cached in memory nor marked on disk, so the next
                            // load of this content asks the compiler again.
                            return data;
                        }
                        if (reply.Notes != null)
                        {
                            foreach (string note in reply.Notes)
                            {
                                Log.Info(origin + ": " + note);
                            }
                        }
                        if (reply.Changed)
                        {
                            // The compiler wrote the rewritten assembly to the path in done.
                            changed = File.ReadAllBytes(done);
                            Log.Info("updated " + origin + " for this game version");
                        }
                        else
                        {
                            // Only the file's existence is ever checked, so it stays empty.
                            File.WriteAllText(same, "");
                            changed = null;
                        }
                    }
                    finally
                    {
                        // The staged copy goes whether the compiler succeeded or not; only results
                        // stay in the cache.
                        TryDelete(input);
                    }
                }
                lock (MemoryCache)
                {
                    // Null is stored as well, so later calls for this hash skip the disk checks.
                    MemoryCache[hash] = changed;
                }
                return changed ?? data;
            }
            catch (Exception e)
            {
                Log.Error("assembly update failed for " + origin + "; loading it unchanged", e);
                return data;
            }
            finally
            {
                busy = false;
            }
        }

        /// <summary>
        /// Same, for a Load(string path) call: returns a path to load from,
        /// or null to load the original.
        /// </summary>
        internal static string ProcessFile(string path)
        {
            // Every no-change and failure path returns null, so the caller loads the original
            // path.
            if (busy || string.IsNullOrEmpty(path))
            {
                return null;
            }
            try
            {
                string full = Path.GetFullPath(path);
                if (!File.Exists(full))
                {
                    return null;
                }
                byte[] data = File.ReadAllBytes(full);
                byte[] rewritten = Process(data, Path.GetFileName(full));
                // Reference comparison: Process hands back the very same array when nothing
                // changed or anything failed.
                if (rewritten == data)
                {
                    return null;
                }
                // Load from the cache file for this hash, and fall back to the original if it is
                // gone.
                string cached = Path.Combine(CacheFolder, Sha256(data) + ".dll");
                return File.Exists(cached) ? cached : null;
            }
            catch (Exception e)
            {
                Log.Warn("could not check " + path + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Lowercase hex with no dashes: 64 characters for the 32-byte digest. It is used as a file
        /// name.
        /// </summary>
        private static string Sha256(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Returns the first offset of needle in haystack, or -1. needle must not be empty. A
        /// haystack shorter than needle gives last &lt; 0, so the result is -1.
        /// </summary>
        private static int IndexOf(byte[] haystack, byte[] needle)
        {
            int last = haystack.Length - needle.Length;
            byte first = needle[0];
            for (int i = 0; i <= last; i++)
            {
                if (haystack[i] != first)
                {
                    continue;
                }
                int j = 1;
                while (j < needle.Length && haystack[i + j] == needle[j])
                {
                    j++;
                }
                if (j == needle.Length)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// A new runtime version orphans every cache entry; remove them all.
        /// </summary>
        private static void DropOldCaches()
        {
            try
            {
                // Clears everything under cache/rewritten, including other versions' folders. It
                // only runs while the current version's folder does not exist yet, so it never
                // deletes that folder.
                string parent = Path.GetDirectoryName(CacheFolder);
                if (!Directory.Exists(parent))
                {
                    return;
                }
                foreach (string file in Directory.GetFiles(parent))
                {
                    TryDelete(file);
                }
                foreach (string dir in Directory.GetDirectories(parent))
                {
                    // A folder that cannot be deleted is left behind rather than failing the load.
                    try
                    {
                        Directory.Delete(dir, true);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch
            {
            }
        }

        /// <summary>
        /// With a null DeclaringType the result is ".Name", since null concatenates as an empty
        /// string.
        /// </summary>
        internal static string Describe(MethodBase m)
        {
            return (m.DeclaringType?.FullName + "." + m.Name);
        }

        /// <summary>Bytes whose appearance suggests the assembly holds mod lifecycle methods.</summary>
        private static readonly byte[][] Markers =
        {
            Encoding.ASCII.GetBytes("Modification\0"),
            Encoding.ASCII.GetBytes("PerformMod\0"),
            Encoding.ASCII.GetBytes("PerformAfterSpawn\0"),
            Encoding.ASCII.GetBytes("PerformBeforeSpawn\0"),
            Encoding.ASCII.GetBytes("ObjectStateInClipboard\0"),
            Encoding.ASCII.GetBytes("SaveContraption\0"),
            Encoding.ASCII.GetBytes("SaveThumbnail\0"),
        };

        /// <summary>
        /// The trailing NUL matches the exact name as stored NUL-terminated in the metadata string
        /// heap. A longer name such as Assembly-CSharp-firstpass therefore does not match; the
        /// Markers carry a NUL for the same reason.
        /// </summary>
        private static readonly byte[] GameAssemblyName = Encoding.ASCII.GetBytes("Assembly-CSharp\0");

        /// <summary>
        /// Lives for the whole process and is guarded by locking on itself. A null value means
        /// unchanged.
        /// </summary>
        private static readonly Dictionary<string, byte[]> MemoryCache = new Dictionary<string, byte[]>();
    }
}
