/*
 * Drives the patcher's Installer and BuildCheck, which the extern alias patcher keeps apart from
 * the types of the test project's other references. Each test builds a GameFolder and lays out
 * what another loader would have left behind: a Doorstop config with its winhttp.dll, BepInEx's
 * preloader, or a PPGUnlock chain. Check then produces a BuildCheck for the game's
 * Assembly-CSharp.dll, which is handed to Patch, Verify or Restore. The test finally reads
 * install.ini, doorstop_config.ini, the shared log and what game.Play prints to see what the
 * patcher did.
 */
extern alias patcher;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using BuildCheck = patcher::WelneRex.Patcher.BuildCheck;
using Installer = patcher::WelneRex.Patcher.Installer;

namespace WelneRex.Tests
{
    // The patcher's jobs, through Installer and BuildCheck as its window calls them, on stand-in
    // game folders; the player then starts what was installed.
    public sealed class PatcherTests
    {
        /// <summary>
        /// Every Installer that Patcher() makes appends to this one list, so a test sees the lines
        /// of all its Patch, Verify and Restore calls together. xUnit makes a new PatcherTests for
        /// each test, so the list starts empty every time.
        /// </summary>
        private readonly List<string> log = new List<string>();

        private Installer Patcher() => new Installer(log.Add);

        /// <summary>
        /// Goes from the folder to its game root with FindGameRoot, then to the game assembly with
        /// GameAssembly, and runs the build check on that; the result is the build argument Patch
        /// and Verify take.
        /// </summary>
        private static BuildCheck Check(GameFolder game) => BuildCheck.Run(Installer.GameAssembly(Installer.FindGameRoot(game.Root)));

        /// <summary>
        /// Leaves the folder as another Doorstop install would: a config that is enabled and points
        /// at target, plus a winhttp.dll (or dll) with known text, so later asserts can show the
        /// file was left or put back untouched.
        /// </summary>
        private static void DoorstopStarts(GameFolder game, string target, string dll = "winhttp.dll")
        {
            game.Write("doorstop_config.ini", "[General]\r\nenabled=true\r\ntarget_assembly=" + target + "\r\n");
            game.Write(dll, "someone else's Doorstop");
        }

        // Another Doorstop target, which prints when it starts.
        internal static void OtherTarget(GameFolder game)
        {
            // Compiles an assembly whose Doorstop.Entrypoint.Start prints a known line, so the
            // output shows whether a chained target really ran.
            Directory.CreateDirectory(game.PathOf("Other"));
            File.WriteAllBytes(game.PathOf("Other/Other.dll"), CompilerServerTests.Build("Other",
                "namespace Doorstop { public static class Entrypoint { public static void Start() { System.Console.WriteLine(\"other target started\"); } } }",
                typeof(object).Assembly.Location));
        }

        private static void BepInEx(GameFolder game)
        {
            Directory.CreateDirectory(game.PathOf("BepInEx/core"));
            // Copies the built preloader DLLs from the repository's out folder into BepInEx/core
            // and points Doorstop at the preloader, so BepInEx is what starts first.
            foreach (string file in Directory.GetFiles(Path.Combine(GameFolder.Top, "out", "BepInEx.Preloader"), "*.dll"))
                File.Copy(file, game.PathOf("BepInEx/core/" + Path.GetFileName(file)));
            DoorstopStarts(game, "BepInEx\\core\\BepInEx.Preloader.dll");
        }

        [Fact]
        public void CheckReportsAnUntestedBuildWithEveryHookAndFindGameRootTakesOnlyTheGame()
        {
            using (var game = new GameFolder(""))
            {
                var build = Check(game);

                // Known is null because this build is in no tested list, yet AllOk holds because
                // every hook target was found.
                Assert.Null(build.Known);
                Assert.True(build.AllOk);
                Assert.Equal(HookTargets.All.Length, build.Hooks.Count(h => h.found));
                Assert.Contains("NOT in this patcher's tested list", build.Describe());
                Assert.Contains("ok      every game type and member the runtime uses is present", build.Describe());
                // A quoted path to the DLL under the game's _Data/Managed folder, as a user might
                // paste it, still resolves to the folder root; the temp directory holds no game
                // and gives null.
                Assert.Equal(game.Root, Installer.FindGameRoot("\"" + game.PathOf("People Playground_Data/Managed/Assembly-CSharp.dll") + "\""));
                Assert.Null(Installer.FindGameRoot(Path.GetTempPath()));
            }
        }

        [Fact]
        public void PatchRefusesAnUntestedBuildUnlessAllowedAndADoorstopInstallEndsInItsOwnCheck()
        {
            using (var game = new GameFolder(""))
            {
                game.Mod("Alpha", "public static class Alpha { public static void OnLoad() { UnityEngine.Debug.Log(\"Alpha: OnLoad\"); } }");
                var build = Check(game);

                var refused = Assert.Throws<InvalidOperationException>(() => Patcher().Patch(game.Root, build, false));
                Assert.Contains("isn't one this patcher was tested with", refused.Message);
                // Refusing an untested build happens before anything is written, so no WelneRex
                // folder exists.
                Assert.False(Directory.Exists(game.PathOf("WelneRex")));

                // With untested builds allowed the files are installed, but the check after
                // installing finds problems, so Patch throws only after writing; that is why the
                // files asserted below exist.
                var unchecked_ = Assert.Throws<InvalidOperationException>(() => Patcher().Patch(game.Root, build, true));
                Assert.Equal("The install didn't check out afterwards; run Verify for details.", unchecked_.Message);
                Assert.True(File.Exists(game.PathOf("WelneRex/WelneRex.Runtime.dll")));
                Assert.True(File.Exists(game.PathOf("WelneRex/compiler/WelneRex.Compiler.exe")));
                Assert.True(File.Exists(game.PathOf("BepInEx/patchers/WelneRex/WelneRex.Preloader.dll")));
                Assert.Contains("mode=doorstop", File.ReadAllText(game.PathOf("WelneRex/install.ini")));
                Assert.Contains("target_assembly=WelneRex\\WelneRex.Runtime.dll", File.ReadAllText(game.PathOf("doorstop_config.ini")));
                // Verify lists the installed winhttp.dll as no longer the official Doorstop build,
                // one of the problems behind the failed check.
                Assert.Contains("winhttp.dll isn't the official Doorstop 4.3.0 build any more.", Patcher().Verify(game.Root, build));

                // The failed check doesn't stop play: Doorstop starts the runtime and the mod's
                // OnLoad runs.
                string output = game.Play();
                Assert.Contains("(started by Doorstop)", game.Log);
                Assert.Contains("Alpha: OnLoad", output);
            }
        }

        [Fact]
        public void PatchUnderBepInExCompletesAndThePlayerStartsWelneRexThroughIt()
        {
            using (var game = new GameFolder(""))
            {
                BepInEx(game);
                game.Mod("Alpha", "public static class Alpha { public static void OnLoad() { UnityEngine.Debug.Log(\"Alpha: OnLoad\"); } }");

                // Under BepInEx the install goes in as a preloader patcher and its check passes,
                // so this Patch doesn't throw, and winhttp.dll keeps the other loader's text.
                Patcher().Patch(game.Root, Check(game), true);
                string output = game.Play();

                Assert.Contains("mode=bepinex", File.ReadAllText(game.PathOf("WelneRex/install.ini")));
                Assert.Equal("someone else's Doorstop", File.ReadAllText(game.PathOf("winhttp.dll")));
                Assert.Contains("(started by BepInEx)", game.Log);
                Assert.Contains("Alpha: OnLoad", output);
            }
        }

        [Fact]
        public void PatchKeepsStartingWhatDoorstopOrPpgUnlockStartedBefore()
        {
            using (var game = new GameFolder(""))
            using (var unlocked = new GameFolder(""))
            {
                OtherTarget(game);
                // Here Doorstop already starts Other.dll directly; in unlocked it starts
                // PPGUnlock, whose chain.txt names the real target.
                DoorstopStarts(game, "Other\\Other.dll");
                OtherTarget(unlocked);
                DoorstopStarts(unlocked, "PPGUnlock\\PPGUnlock.dll");
                unlocked.Write("PPGUnlock/chain.txt", "Other\\Other.dll");

                // Both calls throw at the final check, but install.ini has already been written
                // with the chain, which the asserts below rely on; in unlocked the chain is taken
                // from PPGUnlock's chain.txt and the replacement is recorded.
                Assert.Throws<InvalidOperationException>(() => Patcher().Patch(game.Root, Check(game), true));
                Assert.Throws<InvalidOperationException>(() => Patcher().Patch(unlocked.Root, Check(unlocked), true));
                string output = game.Play();

                Assert.Contains("chain=Other\\Other.dll", File.ReadAllText(game.PathOf("WelneRex/install.ini")));
                Assert.Contains("chain=Other\\Other.dll", File.ReadAllText(unlocked.PathOf("WelneRex/install.ini")));
                Assert.Contains("replacedPpgUnlock=true", File.ReadAllText(unlocked.PathOf("WelneRex/install.ini")));
                Assert.Contains("starting chained Doorstop target Other\\Other.dll", game.Log);
                Assert.Contains("other target started", output);
                Assert.Contains("(started by Doorstop)", game.Log);
            }
        }

        [Fact]
        public void VerifyNamesAChangedRuntimeFile()
        {
            using (var game = new GameFolder(""))
            {
                BepInEx(game);
                var build = Check(game);
                Patcher().Patch(game.Root, build, true);

                var good = Patcher().Verify(game.Root, build);
                // Appending bytes changes the runtime DLL's content, so Verify reports it by its
                // path relative to the game root.
                File.AppendAllText(game.PathOf("WelneRex/WelneRex.Runtime.dll"), "damage");
                var damaged = Patcher().Verify(game.Root, build);

                // The stand-in game is an untested build; that is the one problem of a good install.
                Assert.Equal(new[] { "The game's Assembly-CSharp.dll isn't a tested build (game updated?). The runtime will still try if every hook is there." }, good);
                Assert.Contains("changed: WelneRex/WelneRex.Runtime.dll", damaged);
                // The log holds the lines of Patch and both Verify calls, since they share one
                // list.
                Assert.Contains("Started by: BepInEx (BepInEx\\patchers\\WelneRex\\WelneRex.Preloader.dll)", log);
            }
        }

        [Fact]
        public void RestorePutsTheBackupBackRefusesWithoutOneAndForceRemovesWelneRexOnly()
        {
            using (var game = new GameFolder(""))
            using (var lost = new GameFolder(""))
            {
                DoorstopStarts(game, "Other\\Other.dll");
                // Saved before patching, so the config Restore puts back can be compared with it.
                string ini = File.ReadAllText(game.PathOf("doorstop_config.ini"));
                // The second Patch updates the install and keeps the first one's backup.
                Assert.Throws<InvalidOperationException>(() => Patcher().Patch(game.Root, Check(game), true));
                Assert.Throws<InvalidOperationException>(() => Patcher().Patch(game.Root, Check(game), true));
                Assert.DoesNotContain(log, line => line.Contains("backup of the files from before the first install is missing"));
                // lost gets an install whose backup is then deleted, to try Restore without one.
                Assert.Throws<InvalidOperationException>(() => Patcher().Patch(lost.Root, Check(lost), true));
                Directory.Delete(lost.PathOf("WelneRex-backup"), true);

                // Restore puts back the backed-up Doorstop files and removes WelneRex and the
                // BepInEx folder the patch created.
                Patcher().Restore(game.Root, false);
                // Without force a missing backup refuses and leaves the install as it was; with
                // force only WelneRex's own files go, so the config it wrote is deleted while
                // winhttp.dll stays.
                var refused = Assert.Throws<InvalidOperationException>(() => Patcher().Restore(lost.Root, false));
                bool keptAfterRefusal = Directory.Exists(lost.PathOf("WelneRex"));
                Patcher().Restore(lost.Root, true);

                Assert.Equal(ini, File.ReadAllText(game.PathOf("doorstop_config.ini")));
                Assert.Equal("someone else's Doorstop", File.ReadAllText(game.PathOf("winhttp.dll")));
                Assert.False(Directory.Exists(game.PathOf("WelneRex")));
                Assert.False(Directory.Exists(game.PathOf("BepInEx")));
                Assert.StartsWith("No backup found", refused.Message);
                Assert.True(keptAfterRefusal);
                Assert.False(Directory.Exists(lost.PathOf("WelneRex")));
                Assert.False(File.Exists(lost.PathOf("doorstop_config.ini")));
                Assert.True(File.Exists(lost.PathOf("winhttp.dll")));
            }
        }

        [Fact]
        public void PatchRefusesAPayloadThatDoesNotMatchItsManifest()
        {
            string placeholder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "payload", "winhttp.dll");
            byte[] original = File.ReadAllBytes(placeholder);
            using (var game = new GameFolder(""))
            {
                try
                {
                    // Appending text makes the payload's winhttp.dll next to the test binaries
                    // differ from its manifest, so Patch must refuse before writing anything.
                    File.AppendAllText(placeholder, "stale");
                    var refused = Assert.Throws<InvalidOperationException>(() => Patcher().Patch(game.Root, Check(game), true));
                    Assert.Contains("don't match its manifest (winhttp.dll)", refused.Message);
                    Assert.False(Directory.Exists(game.PathOf("WelneRex")));
                }
                finally
                {
                    // Writes the saved bytes back so later tests find the payload as it was.
                    File.WriteAllBytes(placeholder, original);
                }
            }
        }
    }
}
