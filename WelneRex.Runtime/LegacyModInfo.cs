/*
 * Wraps a legacy mod's metadata as an IModInfo and builds a stable, lowercase identifier for it.
 * There is one wrapper per metadata object.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace WelneRex {

sealed class LegacyModInfo : IModInfo {
  internal readonly ModMetaData Meta;
  /// <summary>
  /// Weak keys let a wrapper go away with its metadata, while For keeps returning the same instance
  /// as long as the metadata lives.
  /// </summary>
  static readonly ConditionalWeakTable<ModMetaData, LegacyModInfo> Cache = new ConditionalWeakTable<ModMetaData, LegacyModInfo>();

  LegacyModInfo(ModMetaData meta) { Meta = meta; }

  internal static LegacyModInfo For(ModMetaData meta) =>
    meta == null ? null : Cache.GetValue(meta, m => new LegacyModInfo(m));

  // Keyed on the Workshop id when we have one, else author+name+folder.
  internal static string MakeIdentifier(ModMetaData meta) {
    var raw =
      !string.IsNullOrWhiteSpace(meta.UGCIdentity) ? "workshop." + meta.UGCIdentity :
      !string.IsNullOrWhiteSpace(meta.CreatorUGCIdentity) ? "workshop." + meta.CreatorUGCIdentity :
      meta.Author + "." + meta.Name + "." + Path.GetFileName(meta.MetaLocation ?? "");
    // The UGC id wins over the creator id. With neither, Author "Team X", Name "Big Gun!" and
    // folder "Mods/BigGun" give "legacy-csharp.team_x.big_gun_.biggun", since each run of other
    // characters becomes one underscore.
    return "legacy-csharp." + Regex.Replace(raw.ToLowerInvariant(), @"[^a-z0-9_.-]+", "_");
  }

  internal static IEnumerable<LegacyModInfo> All() {
    // Lazy: reflects ModLoader.LoadedMods at the time of enumeration.
    foreach (var meta in ModLoader.LoadedMods) yield return For(meta);
  }

  public string Name { get { return Meta.Name; } }
  public string Identifier { get { return MakeIdentifier(Meta); } }
  public string[] Authors { get { return new string[] { Meta.Author ?? "" }; } }
  public string Summary { get { return Meta.Description; } }
  public string Version { get { return Meta.ModVersion; } }
  public string GameVersion { get { return Meta.GameVersion; } }
  public string[] Tags { get { return Meta.Tags ?? new string[0]; } }
  /// <summary>
  /// Legacy mods declare no ordering, so these three lists are always empty.
  /// </summary>
  public string[] Dependencies { get { return new string[0]; } }
  public string[] LoadBefore { get { return new string[0]; } }
  public string[] LoadAfter { get { return new string[0]; } }
}

}
