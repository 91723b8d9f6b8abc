/*
 * Plays the game with RE_PPG installed next to WelneRex and checks three outcomes: WelneRex holds
 * RE_PPG's runtime back, starts it late when WelneRex itself can't run, or stands down when RE_PPG
 * can't be held. Other tests register mods in an assembly RE_PPG already altered, remove stray
 * bundle files, add the menu credit line, run the self-test report and keep the previous session's
 * log. RePpg lays out RE_PPG's loader and runtime and chains the runtime through install.ini, so
 * Doorstop starts it after WelneRex.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace WelneRex.Tests
{
    // RE_PPG side by side, the bundle clean-up, the menu credit, the self-test, the notices and the
    // log, run in the stand-in game.
    public sealed class SideBySideTests
    {
        /// <summary>
        /// The start of the dialog WelneRex shows while it keeps RE_PPG paused; tests count it
        /// among the [dialog] lines.
        /// </summary>
        private const string PausedNotice = "RE_PPG is installed too. WelneRex is loading your C# mods";

        // RE_PPG installed, its runtime started through Doorstop's chain as its plugin would.
        private static void RePpg(GameFolder game, byte[] runtime = null, string settings = "")
        {
            game.Write("BepInEx/plugins/RE_PPG/RE_PPG.Loader.dll", "");
            Directory.CreateDirectory(game.PathOf("RE_PPG"));
            string path = game.PathOf("RE_PPG/RE_PPG.Runtime.dll");
            if (runtime == null)
                File.Copy(Path.Combine(GameFolder.Top, "out", "RE_PPG.Runtime", "RE_PPG.Runtime.dll"), path);
            else
                File.WriteAllBytes(path, runtime);
            game.Write("WelneRex/install.ini", "chain=RE_PPG\\RE_PPG.Runtime.dll\r\n" + settings);
        }

        // An RE_PPG whose runtime start can't be found.
        private static byte[] NewerRePpg() => CompilerServerTests.Build("RE_PPG.Runtime",
            "namespace RePpg.Mods { public static class RuntimeEntry { public static void Begin() { } } } namespace Doorstop { public static class Entrypoint { public static void Start() { } } }",
            typeof(object).Assembly.Location);

        [Fact]
        public void RePpgIsHeldWithOneNoticeWhileWelneRexRunsAndStartedLateWhenItCannot()
        {
            using (var game = new GameFolder())
            using (var strict = new GameFolder())
            {
                RePpg(game);
                // RE_PPG asks again while the first notice still waits to be shown.
                game.Mod("Again", @"public static class Again { public static void OnLoad() {
    System.Reflection.Assembly.LoadFrom(""RE_PPG/RE_PPG.Runtime.dll"").GetType(""RePpg.Mods.RuntimeEntry"").GetMethod(""Start"").Invoke(null, new object[] { null });
    UnityEngine.Debug.Log(""Again: OnLoad""); } }");
                // In strict, the strict build check keeps WelneRex from starting on this build,
                // which is the case where RE_PPG must be started after all.
                RePpg(strict, settings: "strictBuildCheck=true\r\n");

                string held = game.Play();
                string late = strict.Play();

                Assert.Contains("kept RE_PPG's mod runtime from starting", game.Log);
                Assert.DoesNotContain("RE_PPG: mod runtime started", held);
                Assert.Contains("RE_PPG: start confirmed", held);
                Assert.Contains("Again: OnLoad", held);
                // The notice appears once, even though RE_PPG asked to start a second time while
                // it was still waiting.
                Assert.Equal(1, Regex.Matches(held, Regex.Escape("[dialog] " + PausedNotice)).Count);
                Assert.Contains("RE_PPG: mod runtime started", late);
                Assert.Contains("[dialog] RE_PPG is installed too. WelneRex couldn't start on this game version", late);
                Assert.Contains("WelneRex didn't start, so RE_PPG's mod runtime was started after all", strict.Log);
            }
        }

        [Fact]
        public void ARePpgThatCannotBeHeldMakesWelneRexStandDownOnlyBeforeModsLoad()
        {
            using (var before = new GameFolder())
            using (var during = new GameFolder())
            {
                // before chains the newer RE_PPG at start, so WelneRex stands down before mods
                // load and Alpha never runs. during loads the same assembly from Alpha's OnLoad,
                // after loading began, so WelneRex stays on and shows no dialog.
                RePpg(before, NewerRePpg());
                before.Mod("Alpha", "public static class Alpha { public static void OnLoad() { UnityEngine.Debug.Log(\"Alpha: OnLoad\"); } }");
                File.WriteAllBytes(during.PathOf("newer.dll"), NewerRePpg());
                during.Mod("Alpha", "public static class Alpha { public static void OnLoad() { System.Reflection.Assembly.LoadFrom(\"newer.dll\"); UnityEngine.Debug.Log(\"Alpha: OnLoad\"); } }");

                string stoodDown = before.Play();
                string stayed = during.Play();

                Assert.Contains("[dialog] RE_PPG is installed too, and this version of it couldn't be paused", stoodDown);
                Assert.Contains("not starting: another mod loader has the mods this session", before.Log);
                Assert.DoesNotContain("Alpha: OnLoad", stoodDown);
                Assert.Contains("asked to stand down after C# mods started loading; staying on", during.Log);
                Assert.Contains("Alpha: OnLoad", stayed);
                Assert.DoesNotContain("couldn't be paused", stayed);
            }
        }

        [Fact]
        public void AGameRePpgPatchedWithASizedCopyOfModificationsStillRegistersMods()
        {
            using (var game = new GameFolder())
            {
                // RE_PPG's Modification, and its copy of ModificationManager.Modifications made
                // with a capacity in the static constructor.
                string path = game.PathOf("People Playground_Data/Managed/Assembly-CSharp.dll");
                // Reading from a byte copy leaves the path free for module.Write to replace the
                // file.
                using (var module = ModuleDefinition.ReadModule(new MemoryStream(File.ReadAllBytes(path))))
                {
                    // Modification is added as a public subclass of SpawnableModification in the
                    // global namespace.
                    var modification = new TypeDefinition("", "Modification", TypeAttributes.Public, module.GetType("SpawnableModification"));
                    module.Types.Add(modification);
                    var manager = module.GetType("ModificationManager");
                    // A static Dictionary of Modification to ModMetaData named Modifications is
                    // added to ModificationManager.
                    var copy = new FieldDefinition("Modifications", FieldAttributes.Public | FieldAttributes.Static,
                        new GenericInstanceType(module.ImportReference(typeof(Dictionary<,>))) { GenericArguments = { modification, module.GetType("ModMetaData") } });
                    manager.Fields.Add(copy);
                    var sized = new MethodReference(".ctor", module.TypeSystem.Void, copy.FieldType) { HasThis = true };
                    sized.Parameters.Add(new ParameterDefinition(module.TypeSystem.Int32));
                    var il = manager.Methods.Single(m => m.IsConstructor && m.IsStatic).Body.GetILProcessor();
                    // The three instructions go before the static constructor's final instruction,
                    // so type initialization sets the field to a dictionary built with capacity
                    // 16.
                    il.InsertBefore(il.Body.Instructions.Last(), il.Create(OpCodes.Ldc_I4, 16));
                    il.InsertBefore(il.Body.Instructions.Last(), il.Create(OpCodes.Newobj, sized));
                    il.InsertBefore(il.Body.Instructions.Last(), il.Create(OpCodes.Stsfld, copy));
                    module.Write(path);
                }
                // Alpha registers a SpawnableModification; its AfterSpawn running shows
                // registration still works with the sized copy in place.
                game.Mod("Alpha", @"public static class Alpha { public static void Main() {
    ModAPI.Register(new SpawnableModification { OriginalItem = ModAPI.FindSpawnable(""Brick""), NameOverride = ""Alpha brick"", AfterSpawn = g => UnityEngine.Debug.Log(""Alpha: AfterSpawn"") }); } }");

                string output = game.Play();

                Assert.Contains("Alpha: AfterSpawn", output);
            }
        }

        [Fact]
        public void BundleFoldersKeepTheReleaseFilesAndTheLogKeepsOneEarlierSession()
        {
            using (var game = new GameFolder())
            {
                // Only DBR has ReduxCore.dat together with a unionbundle.mark; Other has a
                // ReduxCore.dat and a stray file of its own.
                foreach (string file in new[] { "DBR/ReduxCore.dat", "DBR/Union/Bundles/dbr_chars", "DBR/Union/Bundles/dbr_all_assets", "DBR/Union/Bundles/extra.bundle",
                    "DBR/Union/Bundles/sub/dbr_chars", "DBR/Union/Bundles/old/deep/y", "Other/ReduxCore.dat", "Other/Union/Bundles/stray" })
                    game.Write("Mods/" + file, "");
                game.Write("Mods/DBR/mod.json", "{ \"Name\": \"Dragon Ball Redux\" }");
                game.Write("Mods/Other/mod.json", "{ \"Name\": \"Other\" }");
                game.Write("Mods/DBR/Union/Bundles/unionbundle.mark", "dbr_chars\n# a comment\nsub/dbr_chars\n");

                // Afterwards only dbr_all_assets, dbr_chars and the mark file remain in DBR's
                // Bundles, while extra.bundle and the sub and old folders are gone; Other's stray
                // file is kept. The second run finds nothing to delete.
                string first = game.Play();
                string firstLog = game.Log;
                string second = game.Play();

                Assert.Equal(new[] { "dbr_all_assets", "dbr_chars", "unionbundle.mark" },
                    Directory.GetFileSystemEntries(game.PathOf("Mods/DBR/Union/Bundles")).Select(Path.GetFileName).OrderBy(n => n));
                Assert.True(File.Exists(game.PathOf("Mods/Other/Union/Bundles/stray")));
                Assert.Contains("extra.bundle from DBR (not part of the release)", firstLog);
                // The second run moves the first run's log to runtime.prev.log unchanged, so one
                // earlier session is kept.
                Assert.Equal(firstLog, File.ReadAllText(game.PathOf("WelneRex/logs/runtime.prev.log")));
                Assert.DoesNotContain("deleted", game.Log);
                Assert.Contains("[WelneRex] loading legacy C# mods", second);
                Assert.DoesNotContain("[WelneRex] WelneRex runtime", second);
            }
        }

        [Fact]
        public void TheInformationPageGetsTheCreditLineOnceInEverySceneLoad()
        {
            using (var game = new GameFolder())
            {
                // Credit lists every TextMeshProUGUI whose text starts with "Patched by", with its
                // parent's name, its own name and its sibling index. OnUnload loads scene 0 twice,
                // so the credit must be added on each load without doubling.
                game.Mod("Menu", @"using System.Linq;
using UnityEngine;
public static class Menu
{
    static string Credit() => string.Join("", "", Object.FindObjectsOfType<TMPro.TextMeshProUGUI>()
        .Where(t => t.text.StartsWith(""Patched by"")).Select(t => t.transform.parent.name + ""/"" + t.name + "" #"" + t.transform.GetSiblingIndex() + "": "" + t.text));
    public static void OnLoad() { Debug.Log(""credit: "" + Credit()); }
    public static void OnUnload()
    {
        UnityEngine.SceneManagement.SceneManager.LoadScene(0);
        UnityEngine.SceneManagement.SceneManager.LoadScene(0);
        Debug.Log(""credit again: "" + Credit());
    }
}");

                string output = game.Play();

                // Exactly one match is expected, patch credit under Info at sibling index 2, both
                // before and after the reloads; a second copy would add another entry joined by a
                // comma.
                string line = "Info/patch credit #2: " + MenuCredit.Text;
                Assert.Contains("credit: " + line + "\n", output.Replace("\r", ""));
                Assert.Contains("credit again: " + line + "\n", output.Replace("\r", ""));
            }
        }

        [Fact]
        public void TheSelfTestRunsThroughTheScenesAndWritesItsReport()
        {
            using (var game = new GameFolder())
            {
                game.Mod("Alpha", @"public static class Alpha { public static void Main() {
    ModAPI.Register(new Modification { OriginalItem = ModAPI.FindSpawnable(""Brick""), NameOverride = ""Alpha brick"", AfterSpawn = g => { } }); } }");
                string report = game.PathOf("report.json");

                // WELNEREX_SELFTEST names the report file; the script separates steps with ; and
                // their fields with |.
                game.Play("WELNEREX_SELFTEST=" + report, "WELNEREX_SELFTEST_SCRIPT=spawn|Alpha brick|1|2;waitwhile|No.Such|Flag|1;mod|Alpha");

                var results = JObject.Parse(File.ReadAllText(report));
                Assert.True((bool)results["loaded"]);
                Assert.Equal("Info/patch credit (sibling 2)", (string)results["creditLine"]);
                Assert.Equal(1, (int)results["catalogItemsFromLegacyMods"]);
                Assert.True((bool)results["spawned"][0]["afterSpawnRan"]);
                Assert.Equal("spawn|Alpha brick|1|2 -> Alpha brick", (string)results["script"][0]);
                // A waitwhile on a type that doesn't exist is recorded as an error, and the run
                // goes on, since the mod step after it still has its result.
                Assert.Equal("waitwhile|No.Such|Flag|1 -> error: InvalidOperationException: no type No.Such", (string)results["script"][1]);
                Assert.StartsWith("mod|Alpha -> active=True", (string)results["script"][2]);
                // The failed script step doesn't count among the problems, so the list stays
                // empty.
                Assert.Empty(results["problems"]);
                Assert.True(File.Exists(game.PathOf("report.information.png")));
            }
        }
    }
}
