/*
 * Makes a patched copy of the game's Assembly-CSharp and loads it before Unity loads the original.
 * Run hashes the original in Managed and builds a stamp from that hash, this runtime's version and
 * its module id. It reuses the copy in the runtime's game folder when made-from.txt holds that
 * stamp, and otherwise rebuilds it with Build, which uses Mono.Cecil and LegacyMembers. After
 * loading, Run sets Bootstrap.GameCallsReady, and Bootstrap skips waiting for Unity's own load.
 * Any failure is logged and leaves GameCallsReady false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Mono.Cecil;

namespace WelneRex
{
    /// <summary>
    /// Builds a copy of the game's Assembly-CSharp with the members old mods
    /// need added back, keeps it beside the runtime keyed by the original's
    /// hash and this runtime's build, and loads it before Unity loads the
    /// original.
    /// </summary>
    internal static class GamePreload
    {
        internal static void Run()
        {
            try
            {
                string managed = Path.Combine(Bootstrap.GameRoot, "People Playground_Data", "Managed");
                string original = Path.Combine(managed, "Assembly-CSharp.dll");
                // With no original there is nothing to patch, and Bootstrap falls back to watching
                // assembly loads.
                if (!File.Exists(original))
                {
                    return;
                }
                byte[] data = File.ReadAllBytes(original);
                string folder = Path.Combine(Bootstrap.OwnFolder, "game");
                string path = Path.Combine(folder, "Assembly-CSharp.dll");
                string marker = Path.Combine(folder, "made-from.txt");
                // The module version id is different for each build of the runtime, so a rebuild
                // that keeps the same version number still makes the copy stale.
                string stamp = Sha256(data) + " " + typeof(GamePreload).Assembly.GetName().Version + " " + typeof(GamePreload).Module.ModuleVersionId;
                // A missing copy, a missing marker or a different stamp all lead to a rebuild.
                if (!(File.Exists(path) && File.Exists(marker) && File.ReadAllText(marker).Trim() == stamp))
                {
                    if (Directory.Exists(folder))
                    {
                        // The old copy is removed before rebuilding, so a stale copy is never
                        // loaded if Build returns null or throws.
                        Directory.Delete(folder, true);
                    }
                    byte[] patched = Build(data, managed, out List<string> added);
                    // Null means nothing was added, or the module has no calls into the runtime.
                    // Nothing is written then, so every start repeats this check.
                    if (patched == null)
                    {
                        Log.Info("the game's Assembly-CSharp already has every member old mods need");
                        return;
                    }
                    Directory.CreateDirectory(folder);
                    File.WriteAllBytes(path, patched);
                    // The marker is written after the DLL, so a crash in between leaves no marker,
                    // and the next start rebuilds.
                    File.WriteAllText(marker, stamp);
                    Log.Info("added to the game's Assembly-CSharp (a copy in WelneRex\\game): " + string.Join(", ", added));
                }
                Assembly.LoadFrom(path);
                Bootstrap.GameCallsReady = true;
                Log.Info("game assembly loaded with the members old mods need");
            }
            catch (Exception e)
            {
                Log.Error("could not add the removed members to the game's code; mods that load their DLLs in ways the patcher can't update (Souls Playground) won't find them", e);
            }
        }

        // its own method so a failure to load Mono.Cecil while this is
        // JIT-compiled lands in the catch in Run
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static byte[] Build(byte[] original, string managed, out List<string> added)
        {
            using (DefaultAssemblyResolver resolver = new DefaultAssemblyResolver())
            {
                resolver.AddSearchDirectory(managed);
                // InMemory makes Cecil read the whole module up front instead of reading it lazily
                // from the stream.
                ReaderParameters readerParams = new ReaderParameters { AssemblyResolver = resolver, InMemory = true };
                using (ModuleDefinition module = ModuleDefinition.ReadModule(new MemoryStream(original), readerParams))
                {
                    added = LegacyMembers.Add(module);
                    // A copy is produced only when members were added and the module also calls
                    // into the runtime.
                    if (added.Count == 0 || !LegacyMembers.CallsRuntime(module))
                    {
                        return null;
                    }
                    MemoryStream result = new MemoryStream();
                    module.Write(result);
                    return result.ToArray();
                }
            }
        }

        /// <summary>
        /// Gives 64 lowercase hex characters, the same format AssemblyRewrite uses for its cache
        /// names.
        /// </summary>
        private static string Sha256(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
