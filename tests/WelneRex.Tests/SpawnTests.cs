/*
 * Each test writes C# mod source into a fresh GameFolder, runs the game with Play, and asserts on
 * the captured log text. The mods log from their spawn hooks and the ModAPI events, so exact line
 * counts show how many times each hook ran and in what state the item was. The tests cover catalog
 * spawns, pasted and launched copies, older API calls made from a separately compiled assembly,
 * and the map registry. No state is shared between tests, and each test disposes its folder when
 * it finishes.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace WelneRex.Tests
{
    // Spawn hooks, the legacy API shims and mod maps, run by legacy mods in the stand-in game.
    public sealed class SpawnTests
    {
        /// <summary>
        /// The escaped text is anchored at both ends in Multiline mode, with an optional carriage
        /// return, so only whole lines count and "after: Pasted brick, 1 children" never matches a
        /// longer line that starts with it.
        /// </summary>
        private static int Count(string output, string line) => Regex.Matches(output, "^" + Regex.Escape(line) + "\r?$", RegexOptions.Multiline).Count;

        [Fact]
        public void CatalogSpawnsRunEachHookOnceStripRemoveWhenModdedAndSkipInactiveMods()
        {
            using (var game = new GameFolder())
            {
                // The Off mod registers hooks but is switched off by Spawner's Main, so its hooks
                // must never run.
                game.Mod("Off", @"public static class Off { public static void Main() {
    ModAPI.Register(new Modification { OriginalItem = ModAPI.FindSpawnable(""Brick""), NameOverride = ""Off brick"",
        BeforeSpawn = g => UnityEngine.Debug.Log(""off: BeforeSpawn""), AfterSpawn = g => UnityEngine.Debug.Log(""off: AfterSpawn"") }); } }");
                // Events are subscribed in OnLoad and items registered in Main, and the assertions
                // below rely on both having happened before the catalog spawns.
                game.Mod("Spawner", @"using System.Linq;
using UnityEngine;
public static class Spawner
{
    public static void OnLoad()
    {
        ModAPI.OnBeforeItemSpawned += (s, e) => Debug.Log(""event before: "" + e.Instance.name);
        ModAPI.OnItemSpawned += (s, e) => Debug.Log(""event after: "" + e.Instance.name + "", "" + e.Instance.transform.childCount + "" children"");
    }
    public static void Main()
    {
        ModAPI.Register(new Modification { OriginalItem = ModAPI.FindSpawnable(""Brick""), NameOverride = ""Hooked brick"",
            BeforeSpawn = g => Debug.Log(""before: "" + g.name), AfterSpawn = g => Debug.Log(""after: "" + g.name) });
        ModAPI.Register(new Modification { OriginalItem = ModAPI.FindSpawnable(""Brick""), NameOverride = ""Kept brick"",
            AfterSpawn = g => { CatalogBehaviour.ShouldRemoveToRemoveWhenModded = false; } });
        ModAPI.Register(new Modification { OriginalItem = ModAPI.FindSpawnable(""Brick""), NameOverride = ""Throwing brick"",
            AfterSpawn = g => { throw new System.InvalidOperationException(""boom""); } });
        ModLoader.SetModActive(ModLoader.LoadedMods.First(m => m.Name == ""Off""), false);
    }
}");

                string output = game.Play();

                // Exact counts of 1 catch a hook or event that fires twice for one spawn.
                Assert.Equal(1, Count(output, "before: Hooked brick"));
                Assert.Equal(1, Count(output, "after: Hooked brick"));
                Assert.Equal(1, Count(output, "event before: Hooked brick"));
                // The child counts differ only because Kept brick's AfterSpawn sets
                // ShouldRemoveToRemoveWhenModded to false, so its child survives while the other
                // modded bricks end with 0.
                Assert.Contains("event after: Hooked brick, 0 children", output);
                Assert.Contains("event after: Kept brick, 1 children", output);
                // A throwing AfterSpawn is logged as an error naming the mod, yet the
                // OnItemSpawned event still fires and the item still spawns.
                Assert.Matches(@"Spawner caused an error\s+System.InvalidOperationException: boom", output);
                Assert.Contains("event after: Throwing brick, 0 children", output);
                Assert.Contains("spawned Throwing brick", output);
                // The deactivated mod's hooks never log, but its item is still spawned.
                Assert.DoesNotContain("off: ", output);
                Assert.Contains("spawned Off brick", output);
            }
        }

        [Fact]
        public void PastedContraptionsAndLauncherProjectilesRunTheHooks()
        {
            using (var game = new GameFolder())
            {
                // The done flag makes the handler paste and launch only once, since both the
                // pasted copy and the projectile raise OnItemSpawned as "Pasted brick" again.
                game.Mod("Paster", @"using UnityEngine;
public static class Paster
{
    static bool done;
    public static void OnLoad()
    {
        ModAPI.OnItemSpawned += (s, e) =>
        {
            if (done || e.Instance.name != ""Pasted brick"") return;
            done = true;
            Debug.Log(""pasted "" + new ObjectState { Asset = e.Asset }.CreateNew(new Vector2(1, 1), false).name);
            var launcher = new GameObject(""launcher"").AddComponent<ProjectileLauncherBehaviour>();
            launcher.Projectile = e.Asset;
            launcher.Launch();
        };
    }
    public static void Main()
    {
        ModAPI.Register(new Modification { OriginalItem = ModAPI.FindSpawnable(""Brick""), NameOverride = ""Pasted brick"",
            BeforeSpawn = g => { Debug.Log(""before: "" + g.name); new ObjectState { Asset = ModAPI.FindSpawnable(""Inner brick"") }.CreateNew(new Vector2(0, 0), false); },
            AfterSpawn = g => Debug.Log(""after: "" + g.name + "", "" + g.transform.childCount + "" children"") });
        ModAPI.Register(new Modification { OriginalItem = ModAPI.FindSpawnable(""Brick""), NameOverride = ""Inner brick"",
            AfterSpawn = g => Debug.Log(""inner after: "" + g.name) });
    }
}");

                string output = game.Play();

                // The catalog spawn, the pasted copy and the projectile each run both hooks once,
                // and the item each one's BeforeSpawn pastes gets its own AfterSpawn.
                Assert.Equal(2, Count(output, "before: Brick(Clone)"));
                // Worked count: three spawns of Pasted brick run BeforeSpawn once each; the pasted
                // copy and the projectile show "Brick(Clone)" there, and only the catalog spawn
                // already has the overridden name, giving 2 and 1.
                Assert.Equal(1, Count(output, "before: Pasted brick"));
                // Each of the three AfterSpawns sees 1 child, the Inner brick its BeforeSpawn
                // pasted.
                Assert.Equal(3, Count(output, "after: Pasted brick, 1 children"));
                Assert.Equal(4, Count(output, "inner after: Inner brick"));
                Assert.Contains("pasted Pasted brick", output);
            }
        }

        [Fact]
        public void OldCallsReachTheCatalogContraptionFilesAndClipboard()
        {
            using (var game = new GameFolder())
            {
                // ClipboardUse is compiled against a small assembly named Assembly-CSharp that
                // declares ObjectState and an ObjectStateInClipboard property, so at run time its
                // references bind to the game's own types of those names.
                string mscorlib = typeof(object).Assembly.Location;
                string old = game.PathOf("old.dll");
                File.WriteAllBytes(old, CompilerServerTests.Build("Assembly-CSharp",
                    "public class ObjectState { } public class ClipboardControllerBehaviour { public ObjectState[] ObjectStateInClipboard { get; set; } }", mscorlib));
                // OnLoad loads ClipboardUse.dll from the mod's MetaLocation, so the file must sit
                // inside Mods/Old.
                game.Mod("Old", @"using UnityEngine;
public static class Old
{
    public static void OnLoad()
    {
        var use = System.Reflection.Assembly.LoadFrom(ModAPI.Metadata.MetaLocation + ""/ClipboardUse.dll"");
        var clipboard = new GameObject(""clipboard"").AddComponent<ClipboardControllerBehaviour>();
        Debug.Log(""clip: "" + use.GetType(""ClipboardUse"").GetMethod(""Run"").Invoke(null, new object[] { clipboard, new[] { new ObjectState(), new ObjectState() } }));
        ModAPI.OnItemSpawned += (s, e) =>
        {
            if (e.Instance.name != ""Old brick"") return;
            var target = new GameObject(""target"");
            CatalogBehaviour.PerformMod(e.Asset, target);
            CatalogBehaviour.PerformMod(""Old brick"", target);
            CatalogBehaviour.PerformAfterSpawn(e.Asset, target);
            CatalogBehaviour.PerformAfterSpawn(""Old brick"", target);
            CatalogBehaviour.PerformBeforeSpawn(e.Asset, target);
            CatalogBehaviour.PerformMod(""No such item"", target);
            var states = new[] { new ObjectState { Asset = e.Asset } };
            ContraptionSerialiser.SaveContraption(""Pile"", states);
            ContraptionSerialiser.SaveThumbnail(states, ""Pile"");
        };
    }
    public static void Main()
    {
        ModAPI.Register(new Modification { OriginalItem = ModAPI.FindSpawnable(""Brick""), NameOverride = ""Old brick"",
            BeforeSpawn = g => Debug.Log(""before: "" + g.name), AfterSpawn = g => Debug.Log(""after: "" + g.name) });
    }
}");
                File.WriteAllBytes(game.PathOf("Mods/Old/ClipboardUse.dll"), CompilerServerTests.Build("ClipboardUse", @"
public static class ClipboardUse
{
    public static string Run(ClipboardControllerBehaviour c, ObjectState[] states)
    {
        c.ObjectStateInClipboard = states;
        int held = c.ObjectStateInClipboard.Length;
        c.ObjectStateInClipboard = null;
        return ""held "" + held + "", then "" + (c.ObjectStateInClipboard == null ? ""empty"" : ""not empty"");
    }
}", mscorlib, old));

                string output = game.Play();

                // Setting the array and then null shows the property stores and clears the
                // clipboard contents.
                Assert.Contains("clip: held 2, then empty", output);
                // The two PerformMod and two PerformAfterSpawn calls, by asset and by name, each
                // run AfterSpawn once on the target for 4, PerformBeforeSpawn adds the single
                // "before: target", and the unknown name adds nothing.
                Assert.Equal(4, Count(output, "after: target"));
                Assert.Equal(1, Count(output, "before: target"));
                // SaveContraption and SaveThumbnail write into a folder named after the
                // contraption, under Contraptions.
                Assert.True(File.Exists(game.PathOf("Contraptions/Pile/Pile.jaap")));
                // Only the first four bytes of the thumbnail are compared, against the expected
                // header bytes.
                Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, File.ReadAllBytes(game.PathOf("Contraptions/Pile/Pile.png")).Take(4));
            }
        }

        [Fact]
        public void AModMapStaysWhenTheMapListIsRebuiltAndOnReturnToTheMenu()
        {
            using (var game = new GameFolder())
            {
                // The map is registered in OnLoad, and OnUnload rebuilds the map list and then
                // loads scene 0, logging the registry after each step.
                game.Mod("Maps", @"using System.Linq;
using UnityEngine;
public static class Maps
{
    static string All() => string.Join("", "", MapRegistry.GetAllMaps().Select(m => m.name));
    public static void OnLoad()
    {
        var map = ScriptableObject.CreateInstance<Map>();
        map.name = ""Mod map"";
        MapRegistry.Register(map);
    }
    public static void OnUnload()
    {
        MapLoadStep.Load();
        Debug.Log(""after rebuild: "" + All());
        UnityEngine.SceneManagement.SceneManager.LoadScene(0);
        Debug.Log(""after menu: "" + All());
    }
}");

                string output = game.Play();

                // Both lists must still contain "Mod map" after the built-in "Void", so neither
                // the rebuild nor the return to the menu may drop a registered map.
                Assert.Contains("after rebuild: Void, Mod map", output);
                Assert.Contains("after menu: Void, Mod map", output);
            }
        }
    }
}
