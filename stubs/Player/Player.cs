// Stand-in for the game's player, People Playground.exe, started in the game folder. It does
// Unity Doorstop's part (doorstop_config.ini: when enabled, load target_assembly and call its
// Doorstop.Entrypoint.Start) and Unity's part: load the game assembly from Managed/ unless it is
// loaded already, open the menu scene (0: its canvas with the Information page, the notifications
// and the loader), run a frame (the loader's Start and loading coroutine), open the map scene (1:
// the catalog), spawn its items, run a frame, quit. Steam is up when steam_workshop.txt lists
// subscribed items, one a line: id, title, folder, tags and flags (installed, banned,
// unsubscribed, outdated), tab-separated.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

internal static class Player
{
    // An object, so that Player's fields need no UnityEngine before it resolves.
    private static object catalog;

    private static readonly string Managed = Path.Combine(Directory.GetCurrentDirectory(), "People Playground_Data", "Managed");

    private static void Main()
    {
        AppDomain.CurrentDomain.AssemblyResolve += FromManaged;
        Doorstop();
        Unity();
    }

    private static Assembly FromManaged(object sender, ResolveEventArgs args)
    {
        string path = Path.Combine(Managed, new AssemblyName(args.Name).Name + ".dll");
        return File.Exists(path) ? Assembly.LoadFrom(path) : null;
    }

    private static void Doorstop()
    {
        if (!File.Exists("doorstop_config.ini"))
            return;
        var ini = File.ReadAllLines("doorstop_config.ini").Select(l => l.Trim())
            .Where(l => !l.StartsWith("#") && !l.StartsWith(";") && l.IndexOf('=') > 0)
            .Select(l => l.Split(new[] { '=' }, 2))
            .GroupBy(p => p[0].Trim().ToLowerInvariant())
            .ToDictionary(g => g.Key, g => g.First()[1].Trim().Trim('"'));
        if (!ini.TryGetValue("enabled", out string enabled) || !enabled.Equals("true", StringComparison.OrdinalIgnoreCase))
            return;
        string target = Path.GetFullPath(ini["target_assembly"].Replace('\\', Path.DirectorySeparatorChar));
        Environment.SetEnvironmentVariable("DOORSTOP_INVOKE_DLL_PATH", target);
        Assembly.LoadFrom(target).GetType("Doorstop.Entrypoint", true)
            .GetMethod("Start", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
    }

    // Kept out of Main so that UnityEngine resolves only once the handler above is in place.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Unity()
    {
        Assembly game = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "Assembly-CSharp")
            ?? Assembly.LoadFrom(Path.Combine(Managed, "Assembly-CSharp.dll"));
        Steam(game);
        SceneManager.sceneLoaded += (scene, mode) => Open(game, scene.buildIndex);
        SceneManager.LoadScene(0);
        foreach (string type in new[] { "NotificationControllerBehaviour", "BackgroundItemLoader" })
            UnityEngine.Object.DontDestroyOnLoad(new GameObject(type, game.GetType(type)));
        MonoBehaviour.Frame();

        SceneManager.LoadScene(1);
        var items = ((IEnumerable)catalog.GetType().GetField("spawnableSet").GetValue(catalog)).Cast<UnityEngine.Object>().ToList();
        Console.WriteLine("catalog: " + string.Join(", ", items.Select(i => i.name)));
        foreach (UnityEngine.Object item in items)
        {
            Call((Component)catalog, "Spawn", item, false);
            Console.WriteLine("spawned " + item.name);
        }
        MonoBehaviour.Frame();
        Application.Quit();
    }

    // What the game's scenes hold, as far as the runtime reaches them: the menu's Information
    // page with its version lines, and the map's catalog and thumbnail maker.
    private static void Open(Assembly game, int scene)
    {
        if (scene == 1)
        {
            catalog = new GameObject("Catalog", game.GetType("CatalogBehaviour")).GetComponent(game.GetType("CatalogBehaviour"));
            new GameObject("Global", game.GetType("Global"));
            new GameObject("Thumbnails", game.GetType("ThumbnailCreator"));
            return;
        }
        var canvas = new GameObject("Canvas");
        var information = new GameObject("Information");
        information.transform.SetParent(canvas.transform);
        var page = new GameObject("Info");
        page.transform.SetParent(information.transform);
        foreach (string line in new[] { "version info", "version info (1)" })
        {
            var text = new GameObject(line, typeof(TMPro.TextMeshProUGUI));
            text.transform.SetParent(page.transform);
            text.GetComponent<TMPro.TextMeshProUGUI>().text = line == "version info" ? "Version 1.28.38" : "Made by the game's developers";
            if (line == "version info")
                text.AddComponent(game.GetType("VersionDisplay"));
        }
    }

    private static void Steam(Assembly game)
    {
        if (!File.Exists("steam_workshop.txt"))
            return;
        game.GetType("SteamworksInitialiser").GetProperty("IsInitialised").SetValue(null, true, null);
        var subscriptions = (System.Collections.Generic.List<Steamworks.Ugc.Item>)game.GetType("Workshop").GetField("Subscriptions").GetValue(null);
        foreach (string[] line in File.ReadAllLines("steam_workshop.txt").Select(l => l.Split('\t')).Where(l => l.Length == 5))
        {
            string[] flags = line[4].Split(',');
            subscriptions.Add(new Steamworks.Ugc.Item(ulong.Parse(line[0]))
            {
                Title = line[1],
                Directory = line[2].Length > 0 ? Path.GetFullPath(line[2]) : null,
                Tags = line[3].Split(','),
                IsInstalled = flags.Contains("installed"),
                IsBanned = flags.Contains("banned"),
                IsSubscribed = !flags.Contains("unsubscribed"),
                NeedsUpdate = flags.Contains("outdated"),
            });
        }
    }

    private static void Call(Component target, string method, params object[] arguments)
    {
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(target, arguments);
    }
}
