// Stand-in for the game's Assembly-CSharp (see Mods.cs): the loader, the catalog, contraptions,
// maps and the menu, as far as the runtime and the player reach them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;
using Object = UnityEngine.Object;

public class BackgroundItemLoader : MonoBehaviour
{
    public static BackgroundItemLoader Instance;

    private void Awake()
    {
        Instance = this;
    }

    private void Start()
    {
        StartCoroutine(LoadingCoroutine());
    }

    private IEnumerator LoadingCoroutine()
    {
        BackgroundItemLoaderStatusBehaviour.SetDisplayState("Loading maps");
        MapLoadStep.Load();
        yield return null;
        BackgroundItemLoaderStatusBehaviour.Hide();
    }

    // Runs a task off the main thread and waits for it a frame at a time.
    public static IEnumerator DoAsyncTask(Func<Task> task, string title, string state, Sprite thumbnail)
    {
        BackgroundItemLoaderStatusBehaviour.SetDisplayState(title + ": " + state);
        Task running = Task.Run(task);
        while (!running.IsCompleted)
            yield return null;
        if (running.Exception != null)
            Debug.LogError(title + " failed: " + running.Exception.InnerException);
    }
}

public static class BackgroundItemLoaderStatusBehaviour
{
    public static string DisplayState { get; private set; }

    public static void SetDisplayState(string state) => DisplayState = state;

    public static void Hide() => DisplayState = null;
}

public class NotificationControllerBehaviour : MonoBehaviour
{
    public static void Show(string message) => Debug.Log("[notification] " + message);
}

public sealed class DialogButton
{
    public readonly string Label;
    public readonly bool Closes;
    public readonly UnityAction[] Actions;

    public DialogButton(string label, bool closes, params UnityAction[] actions)
    {
        Label = label;
        Closes = closes;
        Actions = actions;
    }
}

// A dialog waits in Open until the player presses one of its buttons.
public sealed class DialogBox
{
    public static readonly List<DialogBox> Open = new List<DialogBox>();
    public readonly string Text;
    public readonly DialogButton[] Buttons;

    internal DialogBox(string text, DialogButton[] buttons)
    {
        Text = text;
        Buttons = buttons;
    }

    public static bool IsAnyDialogboxOpen => Open.Count > 0;

    public void Press(string label)
    {
        DialogButton button = Buttons.First(b => b.Label == label);
        if (button.Closes)
            Open.Remove(this);
        foreach (UnityAction action in button.Actions)
            action?.Invoke();
    }
}

public static class DialogBoxManager
{
    public static DialogBox Dialog(string text, params DialogButton[] buttons)
    {
        var box = new DialogBox(text, buttons);
        DialogBox.Open.Add(box);
        Debug.Log("[dialog] " + text + " [" + string.Join("] [", buttons.Select(b => b.Label)) + "]");
        return box;
    }

    public static DialogBox Notification(string text) => Dialog(text, new DialogButton("Ok", true));
}

public static class Utils
{
    public static string EscapeRichText(string text) => "<noparse>" + text?.Replace("</noparse>", "") + "</noparse>";
}

public static class GameVersion
{
    public const string Version = "1.28.38";
}

// Where 1.28 put GameVersion's helpers.
public static class LegacyGameVersionUtils
{
    public static int Compare(string a, string b) => new Version(a).CompareTo(new Version(b));
}

public class VersionDisplay : MonoBehaviour
{
}

public static class MenuController
{
    // Shows one page of the menu canvas and hides the others.
    public static void SetPage(string page)
    {
        GameObject canvas = UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects().FirstOrDefault(g => g.name == "Canvas");
        if (canvas == null)
            return;
        foreach (Transform child in canvas.transform)
            child.gameObject.SetActive(child.gameObject.name == page);
    }
}

public class Global : MonoBehaviour
{
    public static Global main;

    private void Awake() => main = this;
}

public class SpawnableAsset : ScriptableObject
{
    public GameObject Prefab;
    public string Description;
    public IModInfo RelevantModMetadata;
}

public class RemoveWhenModded : MonoBehaviour
{
}

public class CatalogBehaviour : MonoBehaviour
{
    public static CatalogBehaviour Main;
    public static bool ShouldRemoveToRemoveWhenModded = true;
    public static readonly List<GameObject> SpawnedGameObjects = new List<GameObject>();

    public readonly List<SpawnableAsset> spawnableSet = new List<SpawnableAsset>();
    public readonly Dictionary<SpawnableAsset, IModInfo> spawnableByMod = new Dictionary<SpawnableAsset, IModInfo>();
    public readonly Dictionary<SpawnableAsset, Action<GameObject>> beforeSpawnByAsset = new Dictionary<SpawnableAsset, Action<GameObject>>();
    public readonly Dictionary<SpawnableAsset, Action<GameObject>> afterSpawnByAsset = new Dictionary<SpawnableAsset, Action<GameObject>>();
    public readonly Dictionary<string, List<SpawnableAsset>> ModdedCatalog = new Dictionary<string, List<SpawnableAsset>>();
    public bool backgroundScriptsInstantiated;
    public SpawnableAsset SelectedItem;

    private void Awake()
    {
        Main = this;
        Populate();
    }

    // The game's own items: a brick, which has a part a mod may strip.
    private void Populate()
    {
        if (spawnableSet.Count > 0)
            return;
        var prefab = new GameObject("Brick", typeof(PhysicalBehaviour));
        new GameObject("Brick detail", typeof(RemoveWhenModded)).transform.SetParent(prefab.transform);
        DontDestroyOnLoad(prefab);
        var brick = ScriptableObject.CreateInstance<SpawnableAsset>();
        brick.name = "Brick";
        brick.Prefab = prefab;
        spawnableSet.Add(brick);
    }

    public SpawnableAsset GetSpawnable(string name) => spawnableSet.FirstOrDefault(s => s != null && s.name == name);

    public void ApplyModification(SpawnableModification modification, IModInfo mod, SpawnableAsset original)
    {
        var asset = ScriptableObject.CreateInstance<SpawnableAsset>();
        asset.name = modification.NameOverride;
        asset.Description = modification.DescriptionOverride ?? original?.Description;
        asset.Prefab = original?.Prefab;
        asset.RelevantModMetadata = mod;
        if (modification.BeforeSpawn != null)
            beforeSpawnByAsset[asset] = modification.BeforeSpawn;
        if (modification.AfterSpawn != null)
            afterSpawnByAsset[asset] = modification.AfterSpawn;
        spawnableSet.Add(asset);
        spawnableByMod[asset] = mod;
        string category = modification.CategoryOverride ?? "Modded";
        if (!ModdedCatalog.TryGetValue(category, out var items))
            ModdedCatalog[category] = items = new List<SpawnableAsset>();
        items.Add(asset);
    }

    private GameObject PerformInstantiation(SpawnableAsset asset, Vector3 position, ref bool flipped, float rotation)
    {
        GameObject instance = Instantiate(asset.Prefab);
        instance.name = asset.name;
        instance.transform.position = position;
        return instance;
    }

    internal void Spawn(SpawnableAsset asset, bool flipped)
    {
        GameObject instance = PerformInstantiation(asset, Vector3.zero, ref flipped, 0);
        SpawnedGameObjects.Add(instance);
    }
}

public sealed class ObjectState
{
    public SpawnableAsset Asset;
    public Vector2 Position;

    // Makes the object this state describes, moved by offset.
    public GameObject CreateNew(Vector2 offset, bool select)
    {
        GameObject instance = Object.Instantiate(Asset.Prefab);
        instance.name = Asset.name;
        instance.transform.position = new Vector2(Position.x + offset.x, Position.y + offset.y);
        CatalogBehaviour.SpawnedGameObjects.Add(instance);
        return instance;
    }
}

public sealed class ContraptionOutline
{
}

public sealed class Clipboard
{
    public readonly ObjectState[] States;
    public readonly ContraptionOutline Outline;

    public Clipboard(ObjectState[] states, ContraptionOutline outline)
    {
        States = states;
        Outline = outline;
    }
}

public class ClipboardControllerBehaviour : MonoBehaviour
{
    public Clipboard ObjectStateInClipboard { get; set; }
}

public static class ContraptionSerialiser
{
    // Writes Contraptions/<name>/<name>.jaap, one object a line, and returns its path.
    public static string SaveContraption(string name, ObjectState[] states)
    {
        string folder = Path.Combine("Contraptions", name);
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, name + ".jaap");
        File.WriteAllLines(path, states.Select(s => s.Asset.name + " " + s.Position.x + " " + s.Position.y));
        return path;
    }
}

public class ThumbnailCreator : MonoBehaviour
{
    public static ThumbnailCreator Main;

    private void Awake() => Main = this;

    public Texture2D CreateThumbnail(ObjectState[] states, int size) => new Texture2D(size, size);
}

public class ProjectileLauncherBehaviour : MonoBehaviour
{
    public SpawnableAsset Projectile;

    public void Launch() => StartCoroutine(LaunchRoutine());

    private IEnumerator LaunchRoutine()
    {
        yield return null;
        GameObject projectile = Object.Instantiate(Projectile.Prefab);
        projectile.name = Projectile.name;
        projectile.transform.position = transform.position;
    }
}

public sealed class ContextMenuButton
{
    public string Identity;
    public Func<string> LabelGetter;
    public Func<bool> Condition;
    public readonly List<UnityAction> Actions = new List<UnityAction>();
}

public sealed class ContextMenuOptions
{
    public readonly List<ContextMenuButton> Buttons = new List<ContextMenuButton>();
}

public class PhysicalBehaviour : MonoBehaviour
{
    public ContextMenuOptions ContextMenuOptions = new ContextMenuOptions();
}

public class Map : ScriptableObject
{
}

public static class MapRegistry
{
    private static readonly List<Map> Maps = new List<Map>();

    public static void Register(Map map)
    {
        if (!Maps.Contains(map))
            Maps.Add(map);
    }

    public static IEnumerable<Map> GetAllMaps() => Maps.ToList();

    internal static void Clear() => Maps.Clear();
}

// As in 1.28, the map list is built anew in every scene, with the game's own maps only.
public static class MapLoadStep
{
    private static readonly Map Builtin = ScriptableObject.CreateInstance<Map>();

    static MapLoadStep()
    {
        UnityEngine.SceneManagement.SceneManager.sceneLoaded += (scene, mode) => Load();
    }

    public static void Load()
    {
        Builtin.name = "Void";
        MapRegistry.Clear();
        MapRegistry.Register(Builtin);
    }
}

public class MapLoaderBehaviour : MonoBehaviour
{
    public static Map CurrentMap;
}
