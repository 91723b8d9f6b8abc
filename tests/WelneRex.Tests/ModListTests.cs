/*
 * Plays the game with mods and Workshop subscriptions written into its folder, then checks what
 * the player meets. That covers the mod list's entries, what its buttons and dialogs do, which
 * Workshop items load and run, and the first-run notice. WorkshopMod writes one Workshop item's
 * files and returns its subscription line. A Driver mod then works the mod loader from inside the
 * game and logs each result, which the asserts match against the game's output and files.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace WelneRex.Tests
{
    // The mod list's entries and Workshop mods, as the player meets them in the stand-in game.
    public sealed class ModListTests
    {
        // A Workshop item's mod folder, and the stand-in Steam's subscription line for it.
        private static string WorkshopMod(GameFolder game, string folder, string id, string flags = "installed", string tags = "Mods")
        {
            // Each item's mod is named W plus its folder, so folder one becomes the mod Wone. Its
            // entry point is class Wone, whose OnLoad logs a line.
            game.Write("ws/" + folder + "/mod.json", "{ \"Name\": \"W" + folder + "\", \"Author\": \"Maker\", \"Scripts\": [\"W.cs\"], \"EntryPoint\": \"W" + folder + "\" }");
            game.Write("ws/" + folder + "/W.cs", "public static class W" + folder + " { public static void OnLoad() { UnityEngine.Debug.Log(\"W" + folder + ": OnLoad\"); } }");
            // The fields are tab-separated: id, title, path, tags and comma-separated flags. An
            // empty flags argument gives an item without installed.
            return id + "\tItem " + folder + "\tws/" + folder + "\t" + tags + "\t" + flags;
        }

        [Fact]
        public void TheModListShowsEachModAndItsButtonsSwitchRecompileAndTrust()
        {
            using (var game = new GameFolder())
            {
                game.Write("steam_workshop.txt", WorkshopMod(game, "one", "1001") + "\n");
                // The author contains markup, which the entry's subtitle must show literally
                // inside noparse, and the game version appears after for.
                game.Write("Mods/Alpha/mod.json", "{ \"Name\": \"Alpha\", \"Author\": \"<b>Evil</b>\", \"GameVersion\": \"1.27\", \"ThumbnailPath\": \"thumb.png\", \"Scripts\": [\"Alpha.cs\"], \"EntryPoint\": \"Alpha\" }");
                game.Write("Mods/Alpha/Alpha.cs", "public static class Alpha { }");
                game.Write("Mods/Alpha/thumb.png", "png");
                game.Mod("Broken", "public static class Broken { int x = }");
                // The File.Exists call marks this mod suspicious; once the risk is accepted, the
                // next Play shows it running and logging shady: False.
                game.Mod("Shady", "public static class Shady { public static void Main() { UnityEngine.Debug.Log(\"shady: \" + System.IO.File.Exists(\"x\")); } }");
                // Driver first presses Ok on every dialog open at start. It then marks itself as
                // needing update approval, so its entry reads This mod has updated. Next it logs
                // each entry's subtitle, status, first description line, colour and buttons, with
                // hidden buttons marked. Finally it disables, enables, recompiles and trusts mods
                // in turn, logging the status after each step.
                game.Mod("Driver", @"using System.Linq;
using UnityEngine;
public static class Driver
{
    static IModLoader loader;
    static Mod Find(string name) => loader.GetMods().First(m => m.Info.Name == name);
    static void Status(string name) => Debug.Log(""status "" + name + "": "" + Find(name).Status);
    static void Press(ModEntryUiBehaviour ui, string label) => ui.ButtonContainer.Cast<Transform>().First(t => t.name == label).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
    static void Answer(string label) => DialogBox.Open.Last().Press(label);
    public static void Main()
    {
        loader = ModLoaderRegistry.Registry.First(l => l.GetType().Name == ""LegacyModLoader"");
        ModLoaderRegistry.OnModLoaded += () => Debug.Log(""registry heard"");
        foreach (var box in DialogBox.Open.ToList()) box.Press(""Ok"");
        ModLoader.LoadedMods.First(m => m.Name == ""Driver"").NeedsUpdateApproval = true;
        foreach (var mod in loader.GetMods())
        {
            var ui = ModEntryUiBehaviour.Create(mod);
            Debug.Log(""entry "" + mod.Info.Name + "": "" + ui.SubtitleText.text + "" | "" + ui.StatusText.text + "" | "" + ui.DescriptionText.text.Split('\n')[0] + "" | ""
                + (ui.DescriptionText.color.Equals(Color.red) ? ""red"" : ui.DescriptionText.color.Equals(Color.yellow) ? ""yellow"" : ""white"") + "" | ""
                + string.Join("", "", ui.ButtonContainer.Cast<Transform>().Select(t => t.name + (t.gameObject.activeSelf ? """" : "" (hidden)""))));
        }
        Mod found;
        Debug.Log(""by id: "" + loader.TryGetModById(""legacy-csharp._b_evil_b_.alpha.alpha"", out found) + "" "" + found.Info.Name + "", "" + loader.HasModWithId(""legacy-csharp.workshop.1001"") + "", "" + loader.HasModWithId(""legacy-csharp.nope""));
        Debug.Log(""thumbnail: "" + loader.GetThumbnail(Find(""Alpha"")));
        loader.Disable(Find(""Alpha"")); Status(""Alpha"");
        loader.Enable(Find(""Alpha"")); Status(""Alpha"");
        loader.Enable(Find(""Broken"")); Status(""Broken"");
        loader.Enable(Find(""Wone"")); Status(""Wone"");
        Answer(""Turn it on""); Status(""Wone"");
        Press(ModEntryUiBehaviour.Create(Find(""Broken"")), ""Recompile""); Status(""Broken"");
        Press(ModEntryUiBehaviour.Create(Find(""Shady"")), ""Accept risk""); Answer(""Continue""); Status(""Shady"");
    }
}");

                string output = game.Play();

                Assert.Contains("entry Alpha: <noparse>by <b>Evil</b> for 1.27</noparse> · C# | Active | Description | white | Disable", output);
                Assert.Contains("entry Driver: <noparse>by Tester for </noparse> · C# | Active | This mod has updated. | white | Disable", output);
                // A broken or suspicious mod keeps Enable hidden and adds Recompile, and the
                // suspicious one also gets Accept risk, while an active mod shows only Disable.
                Assert.Matches(@"entry Broken: .* \| ERROR \| in .*Broken\.cs, .* \| red \| Enable \(hidden\), Recompile", output);
                Assert.Contains("| SUSPICIOUS | This mod contains potentially harmful code. You may accept this risk, but you might regret it. | yellow | Enable (hidden), Recompile, Accept risk", output);
                Assert.Contains("entry Wone: <noparse>by Maker for </noparse> · C# | Inactive | Description | white | Enable, Workshop", output);
                Assert.Contains("by id: True Alpha, True, False", output);
                Assert.Contains("thumbnail: Alpha", output);
                Assert.Contains("status Alpha: Inactive\nstatus Alpha: Active\nstatus Broken: Error\n", output.Replace("\r", ""));
                // Enabling a Workshop mod first asks through a dialog. Only after Turn it on does
                // the registry event fire and the status become Active, and the item number is
                // then written to externalactives and the confirmed list.
                Assert.Contains("status Wone: Inactive\nregistry heard\nstatus Wone: Active\n", output.Replace("\r", ""));
                Assert.Equal("1001", File.ReadAllText(game.PathOf("externalactives")));
                Assert.Equal("1001", File.ReadAllText(game.PathOf("WelneRex/confirmed-workshop-mods.txt")).Trim());
                // Recompile fires the registry event, but the unchanged broken source leaves the
                // mod in Error.
                Assert.Matches(@"registry heard\s+status Broken: Error", output);
                // Accepting the risk records the mod in trustcache under its author and name, yet
                // leaves it Inactive for the rest of this play.
                Assert.Matches(@"registry heard\s+status Shady: Inactive", output);
                Assert.StartsWith("Tester/Shady/", File.ReadAllText(game.PathOf("trustcache")));
                Assert.Contains("shady: False", game.Play());
            }
        }

        [Fact]
        public void WorkshopModsLoadFromTheSubscriptionsThatQualifyAndRunWhenExternalActivesSaySo()
        {
            using (var game = new GameFolder())
            {
                // Seven lines: one installed item, one with no flags, one with no path, a banned
                // one, an unsubscribed one, one tagged Maps rather than Mods, and one holding a
                // native binary.
                game.Write("steam_workshop.txt", string.Join("\n",
                    WorkshopMod(game, "one", "1001"),
                    WorkshopMod(game, "two", "1002", ""),
                    "1003\tNever there\t\tMods\t",
                    WorkshopMod(game, "banned", "1004", "installed,banned"),
                    WorkshopMod(game, "gone", "1005", "installed,unsubscribed"),
                    WorkshopMod(game, "map", "1006", "installed", "Maps"),
                    WorkshopMod(game, "native", "1007")) + "\n");
                // Leftover bin and obj folders in an item's folder must be gone after the play.
                game.Write("ws/one/bin/old.dll", "old build");
                game.Write("ws/one/obj/old.cache", "old build");
                var native = Mono.Cecil.AssemblyDefinition.CreateAssembly(new Mono.Cecil.AssemblyNameDefinition("native", new System.Version(1, 0)), "native", Mono.Cecil.ModuleKind.Dll);
                native.MainModule.ModuleReferences.Add(new Mono.Cecil.ModuleReference("kernel32.dll"));
                native.Write(game.PathOf("ws/native/native.dll"));
                // Counts both LoadedWorkshopSubscriptions.Mods as mods see it and the list of the
                // same name in the game's own assembly, reached by reflection through
                // CatalogBehaviour's assembly; both must hold all seven lines.
                game.Mod("Counter", @"public static class Counter { public static void Main() {
    UnityEngine.Debug.Log(""subscriptions: "" + LoadedWorkshopSubscriptions.Mods.Count + "", game's "" + ((System.Collections.IList)typeof(CatalogBehaviour).Assembly.GetType(""LoadedWorkshopSubscriptions"").GetField(""Mods"").GetValue(null)).Count); } }");

                string first = game.Play();
                // externalactives lists the item numbers to run. Only item 1002 runs in the second
                // play, and none runs in the first, before the file was written.
                game.Write("externalactives", "1002");
                string second = game.Play();

                Assert.Contains("subscriptions: 7, game's 7", first);
                // The item with no path gets a download failure message instead of loading.
                Assert.Contains("Could not start downloading Never there", first);
                Assert.Contains("Illegal binary: " + game.PathOf("ws/native/native.dll"), first);
                Assert.Contains("4 legacy mods found, 3 loaded", game.Log);
                Assert.False(Directory.Exists(game.PathOf("ws/one/bin")));
                Assert.False(Directory.Exists(game.PathOf("ws/one/obj")));
                Assert.DoesNotContain(": OnLoad", first);
                // Item two runs even though its line has no installed flag.
                Assert.Contains("Wtwo: OnLoad", second);
                Assert.DoesNotContain("Wone: OnLoad", second);
            }
        }

        [Fact]
        public void TheFirstRunNoticeShowsOnce()
        {
            using (var game = new GameFolder())
            {
                string first = game.Play();
                string second = game.Play();

                // The notice appears exactly once in the first play and never in the second.
                Assert.Equal(1, Regex.Matches(first, "WelneRex runs C# mods").Count);
                Assert.DoesNotContain("WelneRex runs C# mods", second);
            }
        }
    }
}
