/*
 * Checks how old mod DLLs, built against the game's earlier type and method names, are handled
 * when a mod loads them at run time by bytes or by path. Dlls compiles these DLLs with Roslyn into
 * the game folder. Call writes the line of mod source that loads one and runs its Run method. Each
 * test plays the game through GameFolder and reads its output and log. The first test plays twice
 * to tell the updating run from the cached one, and the second feeds in an assembly the compiler
 * cannot read.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace WelneRex.Tests
{
    // Old DLLs that mods load themselves, updated for this game version as the player loads them.
    public sealed class AssemblyRewriteTests
    {
        private static readonly string Mscorlib = typeof(object).Assembly.Location;

        // A DLL built against the game's 0.2 names, and one that needs nothing.
        private static (byte[] Old, byte[] Plain) Dlls(GameFolder game, string name)
        {
            // old-game.dll declares Modification and CatalogBehaviour.PerformMod, so the old DLL
            // compiled against it carries references to those names. The plain DLL compiles
            // against the current Assembly-CSharp and uses SpawnableAsset, so it needs no change.
            string managed = game.PathOf("People Playground_Data/Managed/");
            string oldGame = game.PathOf("old-game.dll");
            File.WriteAllBytes(oldGame, CompilerServerTests.Build("Assembly-CSharp",
                "public class Modification { } public static class CatalogBehaviour { public static void PerformMod(string name, UnityEngine.GameObject g) { } }",
                Mscorlib, managed + "UnityEngine.CoreModule.dll"));
            byte[] old = CompilerServerTests.Build(name, "public static class " + name + @" { public static string Run(UnityEngine.GameObject g) {
    var m = new Modification(); CatalogBehaviour.PerformMod(""Brick"", g); return ""made "" + m.GetType().Name; } }",
                Mscorlib, managed + "UnityEngine.CoreModule.dll", oldGame);
            byte[] plain = CompilerServerTests.Build(name + "Plain", "public static class " + name + "Plain { public static SpawnableAsset PerformMod() => null; }",
                Mscorlib, managed + "Assembly-CSharp.dll", managed + "UnityEngine.CoreModule.dll");
            return (old, plain);
        }

        /// <summary>
        /// Produces one statement that logs the type name, a colon and what Run returns for a new
        /// GameObject; load is a source expression, pasted as it stands, that yields the Assembly.
        /// </summary>
        private static string Call(string load, string type) =>
            "Debug.Log(\"" + type + ": \" + " + load + ".GetType(\"" + type + "\").GetMethod(\"Run\").Invoke(null, new object[] { new GameObject(\"g\") }));";

        [Fact]
        public void OldDllsLoadedByBytesAndByPathAreUpdatedOnceAndComeFromTheCacheNextTime()
        {
            using (var game = new GameFolder())
            {
                var (bytes, plain) = Dlls(game, "ByBytes");
                var (path, _) = Dlls(game, "ByPath");
                game.Mod("Loader", @"using UnityEngine;
using System.Reflection;
public static class Loader { public static void Main() {
    " + Call("Assembly.Load(System.Convert.FromBase64String(\"" + Convert.ToBase64String(bytes) + "\"))", "ByBytes") + @"
    " + Call("Assembly.LoadFrom(ModAPI.Metadata.MetaLocation + \"/ByPath.dll\")", "ByPath") + @"
    Debug.Log(""plain: "" + Assembly.Load(System.Convert.FromBase64String(""" + Convert.ToBase64String(plain) + @""")).GetName().Name);
} }");
                // The ByPath DLL goes into the Loader mod's folder, which the Loader source
                // reaches through ModAPI.Metadata.MetaLocation.
                File.WriteAllBytes(game.PathOf("Mods/Loader/ByPath.dll"), path);
                // A cache folder under another version name, with a file in it, which the first
                // run must delete.
                string stale = game.PathOf("WelneRex/cache/rewritten/0.0.1.0");
                Directory.CreateDirectory(stale);
                File.WriteAllText(Path.Combine(stale, "old.same"), "");

                string first = game.Play();
                string firstLog = game.Log;
                // firstLog is taken before the second Play, so game.Log in the checks below holds
                // only the second run's log.
                string second = game.Play();

                foreach (string output in new[] { first, second })
                {
                    Assert.Contains("ByBytes: made SpawnableModification", output);
                    Assert.Contains("ByPath: made SpawnableModification", output);
                    Assert.Contains("plain: ByBytesPlain", output);
                }
                Assert.Contains("updated ByPath.dll for this game version", firstLog);
                Assert.Contains("call CatalogBehaviour.PerformMod -> LegacyApi.CatalogBehaviour_PerformMod", firstLog);
                Assert.False(Directory.Exists(stale));
                // Single() fails unless exactly one version folder remains, and that folder must
                // hold two updated DLLs and one .same file.
                string cache = Directory.GetDirectories(game.PathOf("WelneRex/cache/rewritten")).Single();
                Assert.Equal(2, Directory.GetFiles(cache, "*.dll").Length);
                Assert.Single(Directory.GetFiles(cache, "*.same"));
                // The second run neither starts the compiler nor updates anything, so both DLLs
                // come from the cache.
                Assert.DoesNotContain("started mod compiler", game.Log);
                Assert.DoesNotContain("updated", game.Log);
            }
        }

        [Fact]
        public void ADllTheCompilerCannotReadLoadsUnchangedWithAWarning()
        {
            using (var game = new GameFolder())
            {
                byte[] broken = Dlls(game, "Broken").Old;
                // Run's body header is made invalid: the compiler's reader fails on it, while Mono
                // reads a body only when it runs one. Roslyn puts .text at RVA 0x2000, file offset 0x200.
                using (var module = Mono.Cecil.ModuleDefinition.ReadModule(new MemoryStream(broken)))
                    broken[module.GetType("Broken").Methods.Single(m => m.Name == "Run").RVA - 0x2000 + 0x200] = 0;
                // The load is wrapped in try/catch so that a throwing load prints load failed
                // instead of ending Main; the test expects the loaded line.
                game.Mod("Loader", @"public static class Loader { public static void Main() {
    try { UnityEngine.Debug.Log(""loaded "" + System.Reflection.Assembly.Load(System.Convert.FromBase64String(""" + Convert.ToBase64String(broken) + @""")).GetType(""Broken"")); }
    catch (System.Exception e) { UnityEngine.Debug.Log(""load failed: "" + e.GetType().Name); } } }");

                string output = game.Play();

                // The warning goes to the log, while the unchanged assembly still loads and Broken
                // is found in it.
                Assert.Contains("WARN  could not update an assembly loaded from memory: ", game.Log);
                Assert.Contains("loaded Broken", output);
            }
        }
    }
}
