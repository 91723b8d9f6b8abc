/*
 * Static entry points, each named after a type and member, that run the per-asset spawn hooks
 * stored on the current catalog, save contraption files and read or write the clipboard. Before
 * and after a spawn, the hook for the asset runs only when its mod is active; during the call,
 * that mod's metadata is published on ModAPI, and afterwards a spawn event is raised. The
 * after-spawn event is dispatched through a delegate to ModdingApi.Events.OnItemSpawned, found
 * once by reflection and cached. If it cannot be found, it falls back to ModAPI.InvokeItemSpawned.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace WelneRex {

public static class LegacyApi {
  /// <summary>
  /// Counts AfterSpawnHook and AfterSpawnHookWithoutEvent calls that got past their null checks;
  /// nothing here reads it.
  /// </summary>
  internal static int AfterSpawnCalls;
  /// <summary>
  /// Resolved on first use by FindItemSpawned and kept for every later spawn.
  /// </summary>
  private static Action<object, UserSpawnEventArgs> itemSpawned;

  // ---- catalog ----
  public static void CatalogBehaviour_PerformBeforeSpawn(SpawnableAsset asset, GameObject instance) {
    var catalog = CatalogBehaviour.Main;
    // The hook runs only with a catalog, a registered hook and an active or metadata-free mod, but
    // the before-spawn event at the end is raised in every case, even with a null catalog.
    if (catalog != null && asset != null && catalog.beforeSpawnByAsset.TryGetValue(asset, out var hook) && IsActive(asset)) {
      var meta = MetaOf(asset);
      // Metadata is only replaced when there is some, so a previous value may remain but is then
      // flagged invalid.
      if (meta != null) ModAPI.Metadata = meta;
      ModAPI.metaDataIsValid = meta != null;
      // A throwing hook is logged under the mod's name and swallowed, so the flag below is still
      // cleared and the event still fires.
      try { hook(instance); }
      catch (Exception e) { UnityEngine.Debug.LogError(NameOf(asset) + " caused an error\n" + e); }
      ModAPI.metaDataIsValid = false;
    }
    ModAPI.InvokeBeforeItemSpawned(catalog, new UserSpawnEventArgs(instance, asset));
  }

  // ---- spawn hooks ----
  public static void CatalogBehaviour_PerformAfterSpawn(SpawnableAsset asset, GameObject instance) {
    AfterSpawn(asset, instance, true);
  }

  private static void AfterSpawn(SpawnableAsset asset, GameObject instance, bool raiseEvent) {
    var catalog = CatalogBehaviour.Main;
    // Reset to true on every call, so a hook that sets it false keeps RemoveWhenModded children
    // for this spawn only; it is read after the hook at the check below.
    CatalogBehaviour.ShouldRemoveToRemoveWhenModded = true;
    if (catalog != null && asset != null && catalog.afterSpawnByAsset.TryGetValue(asset, out var hook) && IsActive(asset)) {
      var meta = MetaOf(asset);
      if (meta != null) ModAPI.Metadata = meta;
      ModAPI.metaDataIsValid = meta != null;
      try { hook(instance); }
      catch (Exception e) { UnityEngine.Debug.LogError(NameOf(asset) + " caused an error\n" + e); }
      ModAPI.metaDataIsValid = false;

      if (CatalogBehaviour.ShouldRemoveToRemoveWhenModded && instance) {
        foreach (var drop in instance.GetComponentsInChildren<RemoveWhenModded>())
          UnityEngine.Object.Destroy(drop.gameObject);
      }
    }
    if (raiseEvent) RaiseItemSpawned(catalog, new UserSpawnEventArgs(instance, asset));
  }

  private static void RaiseItemSpawned(object sender, UserSpawnEventArgs args) {
    // FindItemSpawned never returns null, so this lookup happens once, including when it settles
    // on the fallback.
    if (itemSpawned == null) itemSpawned = FindItemSpawned();
    itemSpawned(sender, args);
  }

  private static Action<object, UserSpawnEventArgs> FindItemSpawned() {
    try {
      object events = null;
      Type eventsType;
      // Events may be a static property holding an object or a nested type; the field is then read
      // as an instance or a static field to match.
      var prop = typeof(ModdingApi).GetProperty("Events", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
      if (prop != null) {
        events = prop.GetValue(null, null);
        eventsType = prop.PropertyType;
      } else {
        eventsType = typeof(ModdingApi).GetNestedType("Events", BindingFlags.Public | BindingFlags.NonPublic);
      }
      var field = eventsType?.GetField("OnItemSpawned", BindingFlags.Public | BindingFlags.NonPublic | (events != null ? BindingFlags.Instance : BindingFlags.Static));
      var target = field?.GetValue(events);
      if (target != null) {
        // Prefers a sender-and-args Invoke; a one-argument Invoke is wrapped so the sender is
        // dropped.
        var twoArg = target.GetType().GetMethod("Invoke", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(object), typeof(UserSpawnEventArgs) }, null);
        if (twoArg != null) return (Action<object, UserSpawnEventArgs>)Delegate.CreateDelegate(typeof(Action<object, UserSpawnEventArgs>), target, twoArg);
        var oneArg = target.GetType().GetMethod("Invoke", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(UserSpawnEventArgs) }, null);
        if (oneArg != null) {
          var invoke = (Action<UserSpawnEventArgs>)Delegate.CreateDelegate(typeof(Action<UserSpawnEventArgs>), target, oneArg);
          return (sender, args) => invoke(args);
        }
      }
    } catch (Exception e) { Log.Warn("ModdingApi.Events.OnItemSpawned: " + e.Message); }
    // Reached when the field or a matching Invoke is missing, its value is null, or reflection
    // threw.
    Log.Warn("ModdingApi.Events.OnItemSpawned not found; raising ModAPI.OnItemSpawned directly");
    return ModAPI.InvokeItemSpawned;
  }

  public static void CatalogBehaviour_PerformAfterSpawn(string assetName, GameObject instance) {
    // An unknown name or a missing catalog does nothing, not even raise the event.
    var asset = CatalogBehaviour.Main ? CatalogBehaviour.Main.GetSpawnable(assetName) : null;
    if (asset) CatalogBehaviour_PerformAfterSpawn(asset, instance);
  }

  public static void CatalogBehaviour_PerformMod(SpawnableAsset asset, GameObject instance) {
    CatalogBehaviour_PerformAfterSpawn(asset, instance);
  }

  public static void CatalogBehaviour_PerformMod(string assetName, GameObject instance) {
    CatalogBehaviour_PerformAfterSpawn(assetName, instance);
  }

  // ---- contraption files ----
  public static void ContraptionSerialiser_SaveContraption(string name, ObjectState[] states) {
    ContraptionSerialiser.SaveContraption(name, states);
  }

  public static void ContraptionSerialiser_SaveThumbnail(ObjectState[] states, string name) {
    var dir = "Contraptions/" + name + "/";
    Directory.CreateDirectory(dir);
    // The texture is encoded and then destroyed, so it is not kept after the PNG is written under
    // Contraptions/<name>/.
    var thumb = ThumbnailCreator.Main.CreateThumbnail(states, 512);
    File.WriteAllBytes(dir + name + ".png", thumb.EncodeToPNG());
    UnityEngine.Object.Destroy(thumb);
  }

  // ---- clipboard ----
  public static ObjectState[] ClipboardControllerBehaviour_get_ObjectStateInClipboard(ClipboardControllerBehaviour self)
    => self.ObjectStateInClipboard?.States;
  public static void ClipboardControllerBehaviour_set_ObjectStateInClipboard(ClipboardControllerBehaviour self, ObjectState[] states)
    => self.ObjectStateInClipboard = states == null ? null : new Clipboard(states, new ContraptionOutline());

  // ---- helpers ----
  private static bool IsActive(SpawnableAsset asset) {
    var meta = MetaOf(asset);
    // Assets whose metadata is not legacy count as active.
    return meta == null || meta.Active;
  }

  private static ModMetaData MetaOf(SpawnableAsset asset) =>
    (asset.RelevantModMetadata as LegacyModInfo)?.Meta;

  private static string NameOf(SpawnableAsset asset) =>
    asset.RelevantModMetadata?.Name ?? asset.name;

  internal static GameObject BeforeSpawnHook(GameObject instance, SpawnableAsset asset) {
    // Returns the instance unchanged so it can be used inside an expression; destroyed or null
    // arguments skip the hooks.
    if (instance && asset) CatalogBehaviour_PerformBeforeSpawn(asset, instance);
    return instance;
  }

  internal static void AfterSpawnHook(GameObject instance, SpawnableAsset asset) {
    if (!instance || !asset) return;
    AfterSpawnCalls++;
    AfterSpawn(asset, instance, true);
  }

  internal static void AfterSpawnHookWithoutEvent(GameObject instance, SpawnableAsset asset) {
    if (!instance || !asset) return;
    AfterSpawnCalls++;
    AfterSpawn(asset, instance, false);
  }
}

}
