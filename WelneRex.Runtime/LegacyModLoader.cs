/*
 * Adapts the legacy mod list to IModLoader. Each loaded metadata object is cached as a Mod whose
 * status and errors are refreshed from the metadata on each lookup. Enabling, recompiling and
 * accepting a flagged mod all go back to the metadata and then notify ModLoaderRegistry. A shared
 * busy flag stops a recompile from starting while another is running. Loading from a source is
 * declined, and Dispose unloads everything before stopping the compiler bridge.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace WelneRex {

sealed class LegacyModLoader : IModLoader, IDisposable {
  internal static readonly LegacyModLoader Instance = new LegacyModLoader();
  readonly ConditionalWeakTable<ModMetaData, Mod> entries = new ConditionalWeakTable<ModMetaData, Mod>();
  /// <summary>
  /// Set while a recompile coroutine runs and cleared in its completion callback.
  /// </summary>
  bool busy;

  Mod EntryFor(ModMetaData meta) {
    var mod = entries.GetValue(meta, m =>
      new Mod(LegacyModInfo.For(m), this, null, new FileInfo(m.MetaPath ?? Path.Combine(m.MetaLocation ?? "", "mod.json"))));
    mod.Errors = meta.HasErrors && !string.IsNullOrWhiteSpace(meta.Errors) ? new[] { meta.Errors } : new string[0];
    // For example, HasErrors with Suspicious false gives "Error"; errors override Active.
    mod.Status = meta.HasErrors ? (meta.Suspicious ? "Suspicious" : "Error") : (meta.Active ? "Active" : "Inactive");
    return mod;
  }

  static ModMetaData MetaOf(Mod mod) => (mod?.Info as LegacyModInfo)?.Meta;

  // IModLoader

  public System.Collections.Generic.IEnumerable<Mod> GetMods() {
    ModMetaData[] loaded;
    // A failure to read the list yields no mods rather than an exception; ToList builds every
    // entry now.
    try { loaded = ModLoader.LoadedMods.ToArray(); } catch (Exception) { loaded = new ModMetaData[0]; }
    return loaded.Where(m => m != null).Select(EntryFor).ToList();
  }

  public Task<bool> TryLoadAsync(IModSource source, DirectoryInfo directory) => Task.FromResult(false);

  public bool HasModWithId(string id) => TryGetModById(id, out _);

  public bool TryGetModById(string id, out Mod mod) {
    // Scans all loaded mods, recomputing each identifier; a null or empty id finds nothing.
    var meta = string.IsNullOrEmpty(id) ? null : ModLoader.LoadedMods.FirstOrDefault(m => LegacyModInfo.MakeIdentifier(m) == id);
    mod = meta == null ? null : EntryFor(meta);
    return mod != null;
  }

  public Sprite GetThumbnail(Mod mod) {
    var meta = MetaOf(mod);
    return meta != null ? ModLoader.GetThumbnail(meta) : null;
  }

  public void Reload(Mod mod) {
    var meta = MetaOf(mod);
    // Does nothing when not a legacy mod, a recompile is already running, or no loader object
    // exists to run the coroutine.
    if (meta == null || busy || !BackgroundItemLoader.Instance) return;
    busy = true;
    BackgroundItemLoader.Instance.StartCoroutine(LegacyPipeline.Recompile(meta, () => {
      busy = false;
      ModLoaderRegistry.OnModLoaded();
    }));
  }

  public void Unload(Mod mod) {
  }

  public void Enable(Mod mod) { SetActive(mod, true); }
  public void Disable(Mod mod) { SetActive(mod, false); }

  static void SetActive(Mod mod, bool active) {
    var meta = MetaOf(mod);
    // A mod with errors can be disabled but not enabled.
    if (meta == null || (active && meta.HasErrors)) return;
    if (active && meta.FromWorkshop && !Warnings.WorkshopModConfirmed(meta)) {
      // Only turn it on if the player confirms.
      Warnings.ConfirmWorkshopMod(meta, () => { SetActive(mod, true); ModLoaderRegistry.OnModLoaded(); });
      return;
    }
    try { ModLoader.SetModActive(meta, active); }
    catch (Exception e) { Debug.LogError("Could not change " + meta.Name + ": " + e.Message); }
  }

  public bool IsEnabled(Mod mod) {
    var meta = MetaOf(mod);
    // Errors make a mod count as disabled even if its Active flag is set.
    return meta != null && meta.Active && !meta.HasErrors;
  }

  public void OnLoadMap(Map map) { }
  public void OnUpdate() { }

  public void OnCreateModEntryUi(Mod mod, ModEntryUiBehaviour ui) {
    var meta = MetaOf(mod);
    if (meta == null) return;
    ui.SubtitleText.text = Utils.EscapeRichText("by " + meta.Author + " for " + meta.GameVersion) + " · C#";
    // The update notice takes precedence, so errors are not shown while approval is pending.
    if (meta.NeedsUpdateApproval) {
      ui.DescriptionText.color = Color.white;
      ui.DescriptionText.text = "This mod has updated.";
    } else if (meta.HasErrors && !string.IsNullOrWhiteSpace(meta.Errors)) {
      ui.DescriptionText.color = meta.Suspicious ? Color.yellow : Color.red;
      ui.DescriptionText.text = (meta.Suspicious ? "This mod contains potentially harmful code. You may accept this risk, but you might regret it.\n" : "") + meta.Errors;
      ui.StatusText.text = meta.Suspicious ? "SUSPICIOUS" : "ERROR";
      ui.StatusText.color = meta.Suspicious ? Color.yellow : Color.red;
      // The first button is hidden and replaced by Recompile, plus Accept risk for suspicious
      // mods.
      if (ui.ButtonContainer.childCount > 0) ui.ButtonContainer.GetChild(0).gameObject.SetActive(false);
      ui.AddButton("Recompile", () => Reload(mod));
      if (meta.Suspicious) ui.AddButton("Accept risk", () => TrustMod(mod));
    }
    // The UGC id is used when set, otherwise the creator id; the button opens that id's page.
    var workshopId = !string.IsNullOrWhiteSpace(meta.UGCIdentity) ? meta.UGCIdentity : meta.CreatorUGCIdentity;
    if (!string.IsNullOrWhiteSpace(workshopId))
      ui.AddButton("Workshop", () => Application.OpenURL("steam://url/CommunityFilePage/" + workshopId));
  }

  void TrustMod(Mod mod) {
    var meta = MetaOf(mod);
    if (meta == null || busy || DialogBox.IsAnyDialogboxOpen) return;
    DialogBoxManager.Dialog(
      "<b>Are you sure?</b>\nThis mod could seriously harm your computer. It could also be fine.\nDo you want to continue? This cannot be undone.",
      new DialogButton("Cancel", true),
      new DialogButton("Continue", true, () => { TrustCache.Trust(meta); TrustCache.Save(); meta.HasErrors = true; Reload(mod); }));
  }

  public void Dispose() {
    try { LegacyPipeline.UnloadAll(); }
    finally { CompilerBridge.Kill(); }
  }
}

}
