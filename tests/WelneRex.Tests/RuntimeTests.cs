/*
 * Runs the player in a GameFolder and reads what it prints and the runtime log, to check the
 * runtime end to end. The tests cover the Doorstop start that patches the game's assembly once and
 * then starts a chained target, and the BepInEx start. They also cover hooking with the strict
 * build check, compiling local mods and reusing them from the cache, and unloading and shutting
 * down on quit. ModWithItem is the common test mod, and ModNamed renames it so several mods can
 * load side by side.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace WelneRex.Tests
{
    // The runtime's jobs, run as the game runs them: the player started in a stand-in game folder.
    public sealed class RuntimeTests
    {
        /// <summary>
        /// NAME appears in the class name, every log line and the NameOverride, so each copy made
        /// by ModNamed has its own output and adds its own catalog item built on Brick, such as
        /// Alpha brick.
        /// </summary>
        private const string ModWithItem = @"using UnityEngine;
public static class NAME
{
    public static void OnLoad() { Debug.Log(""NAME: OnLoad""); }
    public static void Main()
    {
        Debug.Log(""NAME: Main"");
        ModAPI.Register(new Modification { OriginalItem = ModAPI.FindSpawnable(""Brick""), NameOverride = ""NAME brick"", AfterSpawn = g => Debug.Log(""NAME: AfterSpawn "" + g.name) });
    }
    public static void OnUnload() { Debug.Log(""NAME: OnUnload""); }
}";

        private static string ModNamed(string name) => ModWithItem.Replace("NAME", name);

        [Fact]
        public void DoorstopStartBuildsThePatchedGameOnceAndStartsTheChainedTarget()
        {
            using (var game = new GameFolder())
            {
                PatcherTests.OtherTarget(game);
                game.Write("WelneRex/install.ini", "chain=Other\\Other.dll\r\n");

                // The first run adds members to the game's Assembly-CSharp and starts the chain;
                // the second run's log lacks the "added" line but still loads the game assembly,
                // which shows the patched copy was reused.
                string first = game.Play();
                string firstLog = game.Log;
                game.Play();

                Assert.Contains("(started by Doorstop)", firstLog);
                Assert.Contains("added to the game's Assembly-CSharp", firstLog);
                Assert.Contains("Modification, ModAPI.Register", firstLog);
                Assert.Contains("game assembly loaded with the members old mods need", firstLog);
                Assert.Contains("starting chained Doorstop target Other\\Other.dll", firstLog);
                Assert.Contains("other target started", first);
                Assert.DoesNotContain("added to the game's Assembly-CSharp", game.Log);
                Assert.Contains("game assembly loaded with the members old mods need", game.Log);
            }
        }

        [Fact]
        public void BepInExStartsTheRuntimeThroughThePreloaderWithoutACopyOrAChain()
        {
            // The --bepinex argument makes the start come from BepInEx; install.ini names a chain
            // anyway, to show this start ignores it and makes no WelneRex/game copy.
            using (var game = new GameFolder("--bepinex"))
            {
                game.Mod("Alpha", ModNamed("Alpha"));
                game.Write("WelneRex/install.ini", "chain=Other\\Other.dll\r\n");

                string output = game.Play();

                Assert.Contains("(started by BepInEx)", game.Log);
                Assert.Contains("BepInEx chainloader: not loaded", game.Log);
                Assert.Contains("legacy C# modding restored", game.Log);
                Assert.DoesNotContain("chained Doorstop target", game.Log);
                Assert.False(Directory.Exists(game.PathOf("WelneRex/game")));
                Assert.Contains("Alpha: OnLoad", output);
                Assert.Contains("Alpha: AfterSpawn Alpha brick", output);
            }
        }

        [Fact]
        public void ApplyHooksEveryTargetAndTheStrictCheckStopsOnAnUnknownBuild()
        {
            using (var game = new GameFolder())
            {
                game.Mod("Alpha", ModNamed("Alpha"));

                // The first run hooks and writes the compatibility report; then
                // strictBuildCheck=true in install.ini makes the second run stop on the untested
                // build before any mod loads, and the report's verdict changes.
                game.Play();
                string log = game.Log;
                string report = File.ReadAllText(game.PathOf("WelneRex/compatibility-report.txt"));
                game.Write("WelneRex/install.ini", "strictBuildCheck=true\r\n");
                string strict = game.Play();

                // Every hook target must appear in the first run's log as hooked Type.Method (Id).
                foreach (var target in HookTargets.All)
                    Assert.Contains("hooked " + target.Type + "." + target.Method + " (" + target.Id + ")", log);
                Assert.Contains("legacy C# modding restored", log);
                Assert.Contains("Verdict: running on an untested game build; every hook resolved", report);
                Assert.Contains("WelneRex didn't start: People Playground updated.", strict);
                Assert.DoesNotContain("loading legacy C# mods", game.Log);
                Assert.DoesNotContain("Alpha: OnLoad", strict);
                Assert.Contains("Verdict: not started: unknown game build (strict build check is on)", File.ReadAllText(game.PathOf("WelneRex/compatibility-report.txt")));
            }
        }

        [Fact]
        public void LocalModsCompileRunAndComeFromTheCacheNextTimeWhileABrokenOneStaysOff()
        {
            using (var game = new GameFolder())
            {
                game.Mod("Alpha", ModNamed("Alpha"));
                game.Mod("Beta", ModNamed("Beta"));
                // A syntax error keeps Broken off, with a compile message naming its file, while
                // the other two load.
                game.Mod("Broken", "public static class Broken { public static void Main() { int x = } }");

                string first = game.Play();
                // Records each compiled DLL's write time after the first run; the same times after
                // the second run show that those mods came from the cache and weren't compiled
                // again.
                var compiled = Directory.GetFiles(game.PathOf("CompiledMods"), "*.dll").ToDictionary(f => f, File.GetLastWriteTimeUtc);
                string second = game.Play();

                Assert.Contains("3 legacy mods found, 2 loaded", game.Log);
                foreach (string output in new[] { first, second })
                {
                    Assert.Contains("Alpha: OnLoad", output);
                    Assert.Contains("Beta: OnLoad", output);
                    Assert.Contains("Alpha: Main", output);
                    Assert.Contains("catalog: Brick, Alpha brick, Beta brick", output);
                    Assert.Contains("Alpha: AfterSpawn Alpha brick", output);
                    Assert.Matches(@"Could not compile mod Broken:\s+in .*Broken\.cs, ", output);
                    Assert.DoesNotContain("Broken: ", output);
                }
                // Only Alpha and Beta produce a DLL; Broken leaves none.
                Assert.Equal(2, compiled.Count);
                Assert.All(compiled, c => Assert.Equal(c.Value, File.GetLastWriteTimeUtc(c.Key)));
            }
        }

        [Fact]
        public void QuitUnloadsTheModsSavesTheTrustCacheAndEndsTheCompiler()
        {
            using (var game = new GameFolder())
            {
                game.Mod("Alpha", ModNamed("Alpha"));

                string output = game.Play();

                Assert.Contains("Alpha: OnUnload", output);
                Assert.True(File.Exists(game.PathOf("trustcache")));
                // Takes the compiler's process id from the line the runtime logged when it started
                // it.
                int pid = int.Parse(Regex.Match(game.Log, @"started mod compiler, pid (\d+)").Groups[1].Value);
                // A killed process may linger a moment until it is reaped.
                bool gone = false;
                for (int i = 0; i < 100 && !gone; i++, System.Threading.Thread.Sleep(100))
                    gone = !File.Exists("/proc/" + pid + "/stat") || File.ReadAllText("/proc/" + pid + "/stat").Split(' ')[2] == "Z";
                Assert.True(gone, "the compiler still runs");
            }
        }
    }
}
