// Stand-in for the game's Assembly-CSharp, shaped like build 1.28: the types and members the
// runtime calls, and none of what 1.28 removed. Like 1.28 it no longer compiles or runs C# mods
// itself (ModLoader.Compile has no compiler, ModificationManager.Invoke returns false); its
// manifest parsing, hash files, catalog and mod list are plain working code.
using Newtonsoft.Json;
using Steamworks.Ugc;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

public sealed class ModMetaData
{
    public string Name;
    public string Author;
    public string Description;
    public string ModVersion;
    public string GameVersion;
    public string ThumbnailPath;
    public string[] Tags;
    public string[] Scripts;
    public string EntryPoint;
    public string AssemblyName;
    public string UGCIdentity;
    public string CreatorUGCIdentity;

    [JsonIgnore] public string MetaLocation;
    [JsonIgnore] public string MetaPath;
    [JsonIgnore] public bool Active = true;
    [JsonIgnore] public bool HasErrors;
    [JsonIgnore] public string Errors;
    [JsonIgnore] public bool Suspicious;
    [JsonIgnore] public bool FromWorkshop;
    [JsonIgnore] public bool NeedsUpdateApproval;
}

public sealed class ModScript
{
    public byte[] AssemblyData;
    public Assembly LoadedAssembly;
    public string[] AbsoluteScriptPaths;
    public string RelativePath;
}

public sealed class ModCompilationResult
{
    public bool Success;
    public string Errors;
    public bool Suspicious;

    public ModCompilationResult() { }

    public ModCompilationResult(bool success, string errors, bool suspicious)
    {
        Success = success;
        Errors = errors;
        Suspicious = suspicious;
    }
}

public static class ModLoader
{
    public static readonly List<ModMetaData> LoadedMods = new List<ModMetaData>();
    public static readonly Dictionary<ModMetaData, ModScript> ModScripts = new Dictionary<ModMetaData, ModScript>();
    public static readonly HashSet<ModMetaData> alreadyInitialisedMods = new HashSet<ModMetaData>();
    // What a mod compiles against: every assembly the game has loaded from a file, and the rest
    // of the Managed folder, as Unity loads all of it.
    public static string[] assemblyLocations = AppDomain.CurrentDomain.GetAssemblies()
        .Where(a => !a.IsDynamic && !string.IsNullOrEmpty(a.Location)).Select(a => a.Location)
        .Concat(Directory.GetFiles(Path.GetDirectoryName(typeof(UnityEngine.Object).Assembly.Location), "*.dll"))
        .GroupBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToArray();

    public static event Action OnModListChange;

    public static ModMetaData LoadModAt(string path)
    {
        try
        {
            var meta = JsonConvert.DeserializeObject<ModMetaData>(File.ReadAllText(path));
            meta.MetaPath = Path.GetFullPath(path);
            meta.MetaLocation = Path.GetDirectoryName(meta.MetaPath);
            LoadedMods.Add(meta);
            return meta;
        }
        catch (Exception e)
        {
            Debug.LogError("Could not read " + path + ": " + e.Message);
            return null;
        }
    }

    // 1.28 has no mod compiler.
    public static (ModCompilationResult, ModScript) Compile(ModMetaData meta) =>
        (new ModCompilationResult(false, "This version of the game can't compile C# mods", false), null);

    private static string OutputName(ModMetaData meta) =>
        Path.GetFullPath(Path.Combine("CompiledMods", string.Concat((meta.Author + "." + meta.Name + "." + Path.GetFileName(meta.MetaLocation))
            .Select(c => char.IsLetterOrDigit(c) || c == '.' ? c : '_'))));

    public static string GetOutputAssemblyPath(ModMetaData meta) => OutputName(meta) + ".dll";

    public static string GetModHashPath(ModMetaData meta) => OutputName(meta) + ".hash";

    // A compiled assembly is reused while its hash file holds the sources' current hash.
    public static bool ShouldRecompile(ModMetaData meta)
    {
        try
        {
            return !File.Exists(GetOutputAssemblyPath(meta)) || !File.Exists(GetModHashPath(meta))
                || !File.ReadAllBytes(GetModHashPath(meta)).SequenceEqual(BitConverter.GetBytes(ModHasher.Compute(meta)));
        }
        catch
        {
            return true;
        }
    }

    public static Sprite GetThumbnail(ModMetaData meta) =>
        meta.ThumbnailPath != null && File.Exists(Path.Combine(meta.MetaLocation, meta.ThumbnailPath)) ? new Sprite { name = meta.Name } : null;

    public static void InvokeModListChange() => OnModListChange?.Invoke();

    public static void SetModActive(ModMetaData meta, bool active)
    {
        meta.Active = active;
        InvokeModListChange();
    }

    // Writes the manifest back as the game keeps it.
    public static void UpdateJSON(ModMetaData meta) =>
        File.WriteAllText(meta.MetaPath, JsonConvert.SerializeObject(meta, Formatting.Indented));
}

public static class ModHasher
{
    // FNV-1a over every script, in the manifest's order.
    public static long Compute(ModMetaData meta)
    {
        ulong hash = 14695981039346656037;
        foreach (string file in (meta.Scripts ?? new string[0]).Select(s => Path.Combine(meta.MetaLocation, s)))
        {
            byte[] data = File.Exists(file) ? File.ReadAllBytes(file) : Encoding.UTF8.GetBytes("missing " + file);
            foreach (byte b in data)
                hash = (hash ^ b) * 1099511628211;
        }
        return (long)hash;
    }
}

public static class ModificationManager
{
    public static readonly Dictionary<SpawnableModification, ModMetaData> Modifications = new Dictionary<SpawnableModification, ModMetaData>();
    public static readonly List<Type> BackgroundScripts = new List<Type>();

    // 1.28 runs no C# mod code.
    public static bool Invoke(string methodName, ModMetaData meta) => false;

    public static void InvokeOnLoad()
    {
        foreach (ModMetaData meta in ModLoader.LoadedMods.Where(m => m.Active).ToList())
            if (ModLoader.alreadyInitialisedMods.Add(meta))
                Invoke("OnLoad", meta);
    }

    public static TimeSpan InvokeOnUnload(ModMetaData meta)
    {
        var watch = Stopwatch.StartNew();
        Invoke("OnUnload", meta);
        return watch.Elapsed;
    }
}

public static class ModAPI
{
    public static ModMetaData Metadata;
    public static bool metaDataIsValid;

    public static event EventHandler<UserSpawnEventArgs> OnItemSpawned
    {
        add => ModdingApi.Events.OnItemSpawned.Handlers += value;
        remove => ModdingApi.Events.OnItemSpawned.Handlers -= value;
    }

    public static event EventHandler<UserSpawnEventArgs> OnBeforeItemSpawned;

    public static void Register(SpawnableModification modification) => ModificationManager.Modifications[modification] = Metadata;

    public static SpawnableAsset FindSpawnable(string name) => CatalogBehaviour.Main ? CatalogBehaviour.Main.GetSpawnable(name) : null;

    public static void InvokeItemSpawned(object sender, UserSpawnEventArgs args) => ModdingApi.Events.OnItemSpawned.Invoke(sender, args);

    public static void InvokeBeforeItemSpawned(object sender, UserSpawnEventArgs args) => OnBeforeItemSpawned?.Invoke(sender, args);
}

// 1.28's event hub; ModAPI's item events go through it.
public static class ModdingApi
{
    public sealed class ModEvents
    {
        public readonly ModEvent<UserSpawnEventArgs> OnItemSpawned = new ModEvent<UserSpawnEventArgs>();
    }

    public sealed class ModEvent<T>
    {
        internal EventHandler<T> Handlers;

        public void Invoke(object sender, T args) => Handlers?.Invoke(sender, args);
    }

    public static ModEvents Events { get; } = new ModEvents();
}

public sealed class UserSpawnEventArgs : EventArgs
{
    public readonly GameObject Instance;
    public readonly SpawnableAsset Asset;

    public UserSpawnEventArgs(GameObject instance, SpawnableAsset asset)
    {
        Instance = instance;
        Asset = asset;
    }
}

public class SpawnableModification
{
    public SpawnableAsset OriginalItem;
    public string NameOverride;
    public string DescriptionOverride;
    public string CategoryOverride;
    public Sprite ThumbnailOverride;
    public Action<GameObject> BeforeSpawn;
    public Action<GameObject> AfterSpawn;
    public Func<GameObject> InstantiateOverride;
}

// Which mods the player let run code they were warned about.
public static class TrustCache
{
    private const string FileName = "trustcache";
    private static readonly HashSet<string> Trusted = new HashSet<string>();

    private static string Key(ModMetaData meta) => meta.Author + "/" + meta.Name + "/" + ModHasher.Compute(meta);

    public static void Load()
    {
        Trusted.Clear();
        if (File.Exists(FileName))
            Trusted.UnionWith(File.ReadAllLines(FileName));
    }

    public static void Save()
    {
        VerifyOrigin(true);
        File.WriteAllLines(FileName, Trusted);
    }

    public static void Trust(ModMetaData meta)
    {
        VerifyOrigin(true);
        Trusted.Add(Key(meta));
    }

    public static bool IsTrusted(ModMetaData meta) => Trusted.Contains(Key(meta));

    // Trust may only change from the game's own code: the first caller outside TrustCache has to
    // be in this assembly.
    internal static bool VerifyOrigin(bool throwIfForeign)
    {
        MethodBase caller = new StackTrace().GetFrames().Select(f => f.GetMethod())
            .FirstOrDefault(m => m?.DeclaringType != null && m.DeclaringType != typeof(TrustCache));
        bool ours = caller?.DeclaringType?.Assembly == typeof(TrustCache).Assembly;
        if (!ours && throwIfForeign)
            throw new InvalidOperationException("Trust can't be changed from " + caller?.DeclaringType?.Assembly.GetName().Name);
        return ours;
    }
}

public sealed class UserPreferences
{
    public bool RejectShadyCode = true;
    public int MaxModCompilationTime = 120;
}

public static class UserPreferenceManager
{
    public static UserPreferences Current = new UserPreferences();
}

public static class SteamworksInitialiser
{
    public static bool IsInitialised { get; set; }
}

public static class Workshop
{
    // The subscriptions this Workshop hands out.
    public static readonly List<Item> Subscriptions = new List<Item>();

    public static Task<List<Item>> LoadSubscriptionList() => Task.FromResult(Subscriptions.ToList());

    public static IEnumerator DownloadWorkshopItem(Item item)
    {
        while (item.IsDownloading || item.IsDownloadPending)
            yield return null;
    }
}

public interface IModInfo
{
    string Name { get; }
    string Identifier { get; }
    string[] Authors { get; }
    string Summary { get; }
    string Version { get; }
    string GameVersion { get; }
    string[] Tags { get; }
    string[] Dependencies { get; }
    string[] LoadBefore { get; }
    string[] LoadAfter { get; }
}

public interface IModSource
{
}

public interface IModLoader
{
    IEnumerable<Mod> GetMods();
    Task<bool> TryLoadAsync(IModSource source, DirectoryInfo directory);
    bool HasModWithId(string id);
    bool TryGetModById(string id, out Mod mod);
    Sprite GetThumbnail(Mod mod);
    void Reload(Mod mod);
    void Unload(Mod mod);
    void Enable(Mod mod);
    void Disable(Mod mod);
    bool IsEnabled(Mod mod);
    void OnLoadMap(Map map);
    void OnUpdate();
    void OnCreateModEntryUi(Mod mod, ModEntryUiBehaviour ui);
}

public sealed class Mod
{
    public readonly IModInfo Info;
    public readonly IModLoader Loader;
    public readonly IModSource Source;
    public readonly FileInfo File;
    public string[] Errors = new string[0];
    public string Status = "";

    public Mod(IModInfo info, IModLoader loader, IModSource source, FileInfo file)
    {
        Info = info;
        Loader = loader;
        Source = source;
        File = file;
    }
}

// The mod list's loaders; each is disposed when the game closes.
public static class ModLoaderRegistry
{
    public static readonly List<IModLoader> Registry = new List<IModLoader>();
    public static Action OnModLoaded = () => { };

    static ModLoaderRegistry()
    {
        Application.quitting += () =>
        {
            foreach (IDisposable loader in Registry.OfType<IDisposable>().ToList())
                loader.Dispose();
        };
    }

    public static IEnumerable<Mod> Mods => Registry.SelectMany(l => l.GetMods()).ToList();

    public static void AddLoader(IModLoader loader)
    {
        if (!Registry.Contains(loader))
            Registry.Add(loader);
    }
}

// One entry of the mod list: its texts, and its buttons, the first being the game's own switch.
public class ModEntryUiBehaviour : MonoBehaviour
{
    public static ModEntryUiBehaviour Create(Mod mod)
    {
        var entry = new GameObject(mod.Info.Name).AddComponent<ModEntryUiBehaviour>();
        entry.SubtitleText = Text(entry, "Subtitle");
        entry.DescriptionText = Text(entry, "Description");
        entry.StatusText = Text(entry, mod.Status);
        entry.ButtonContainer = new GameObject("Buttons").transform;
        entry.ButtonContainer.SetParent(entry.transform);
        entry.AddButton(mod.Loader.IsEnabled(mod) ? "Disable" : "Enable", () =>
        {
            if (mod.Loader.IsEnabled(mod)) mod.Loader.Disable(mod);
            else mod.Loader.Enable(mod);
        });
        mod.Loader.OnCreateModEntryUi(mod, entry);
        return entry;
    }

    private static TextMeshProUGUI Text(ModEntryUiBehaviour entry, string text)
    {
        var go = new GameObject(text, typeof(TextMeshProUGUI));
        go.transform.SetParent(entry.transform);
        var label = go.GetComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    public TextMeshProUGUI SubtitleText;
    public TextMeshProUGUI DescriptionText;
    public TextMeshProUGUI StatusText;
    public Transform ButtonContainer;

    public Button AddButton(string label, UnityAction action)
    {
        var go = new GameObject(label, typeof(Button), typeof(TextMeshProUGUI));
        go.transform.SetParent(ButtonContainer);
        go.GetComponent<TextMeshProUGUI>().text = label;
        var button = go.GetComponent<Button>();
        button.onClick.AddListener(action);
        return button;
    }
}
