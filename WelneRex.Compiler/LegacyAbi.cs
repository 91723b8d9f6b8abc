using System.Collections.Generic;

namespace WelneRex.Compiler {
    /// <summary>
    /// The one list of API breaks between this game version and the 0.2 API that this package knows about.
    ///
    /// Each entry maps an old name to this game's name; the rewrite consumes it.
    /// </summary>
    internal static class LegacyAbi {

        /// Where the shim lives: LegacyApi in the WelneRex.Runtime assembly.
        internal const string ShimAssembly = "WelneRex.Runtime";
        internal const string ShimNamespace = "WelneRex";
        internal const string ShimType = "LegacyApi";

        // Type names used in the redirect table.
        private const string Asset = "SpawnableAsset";
        private const string GameObject = "UnityEngine.GameObject";
        private const string String = "System.String";
        private const string Void = "System.Void";
        private const string States = "ObjectState[]";

        // Types renamed since 0.2, keyed by their 0.2 name.
        internal static readonly Dictionary<string, string> RenamedTypes = new Dictionary<string, string> {
            { "Modification", "SpawnableModification" }
        };

        // Types only the shim assembly provides: a reference to one is repointed there
        // when this game version doesn't have it.
        internal static readonly HashSet<string> ProvidedTypes = new HashSet<string> {
            "LoadedWorkshopSubscriptions"
        };

        // Statics that moved to a class this game already has (their methods kept their names),
        // keyed by the member's 0.2 home.
        internal static readonly Dictionary<string, string> MovedStatics = new Dictionary<string, string> {
            { "GameVersion", "LegacyGameVersionUtils" }
        };

        // Namespaces the build carries but this game version doesn't have.
        internal static readonly string[] RemovedNamespaces = new string[] {
            "UnityEngine.UI.Extensions",
            "UnityEngine.UI.Extensions.ColorPicker",
            "UnityEngine.UI.Extensions.EasingCore",
            "UnityEngine.UI.Extensions.Tweens",
            "Modding.Lua",
            "LegacyMods"
        };

        // Calls matched on their 0.2 signature that, where they no longer resolve,
        // go to a static on the shim instead.
        internal static readonly Redirect[] Redirects = new Redirect[] {
            new Redirect("CatalogBehaviour", "PerformMod", new string[] { Asset, GameObject }, Void, "CatalogBehaviour_PerformMod"),
            new Redirect("CatalogBehaviour", "PerformMod", new string[] { String, GameObject }, Void, "CatalogBehaviour_PerformMod"),
            new Redirect("CatalogBehaviour", "PerformAfterSpawn", new string[] { Asset, GameObject }, Void, "CatalogBehaviour_PerformAfterSpawn"),
            new Redirect("CatalogBehaviour", "PerformAfterSpawn", new string[] { String, GameObject }, Void, "CatalogBehaviour_PerformAfterSpawn"),
            new Redirect("CatalogBehaviour", "PerformBeforeSpawn", new string[] { Asset, GameObject }, Void, "CatalogBehaviour_PerformBeforeSpawn"),

            new Redirect("ContraptionSerialiser", "SaveContraption", new string[] { String, States }, Void, "ContraptionSerialiser_SaveContraption"),
            new Redirect("ContraptionSerialiser", "SaveThumbnail", new string[] { States, String }, Void, "ContraptionSerialiser_SaveThumbnail"),
            new Redirect("ClipboardControllerBehaviour", "get_ObjectStateInClipboard", new string[0], States, "ClipboardControllerBehaviour_get_ObjectStateInClipboard", true),
            new Redirect("ClipboardControllerBehaviour", "set_ObjectStateInClipboard", new string[] { States }, Void, "ClipboardControllerBehaviour_set_ObjectStateInClipboard", true)
        };

        /// <summary>
        /// One call signature to redirect. Names are full names as Cecil prints them; for example,
        /// "ObjectState[]" is the array type.
        /// </summary>
        internal sealed class Redirect {
            /// <summary>
            /// Compared with the call's declaring type, namespace and name joined by a dot.
            /// </summary>
            internal readonly string   Type;        // declaring type, by name
            internal readonly string   Name;        // method
            /// <summary>
            /// Compared with the call's parameter types after OldName. Entries must use the 0.2
            /// names, in order.
            /// </summary>
            internal readonly string[] Parameters;  // parameter types, by their 0.2 names
            internal readonly string   Return;      // return type, by its 0.2 name
            /// <summary>
            /// Must equal the call's HasThis. When true, the shim's first parameter is the
            /// declaring type.
            /// </summary>
            internal readonly bool     Instance;    // calling the shim passes the instance first
            /// <summary>
            /// Several entries may share a shim name. The reference carries the call's own
            /// parameter types, so LegacyApi needs an overload for each parameter list.
            /// </summary>
            internal readonly string   Shim;        // the shim method that takes the call
            /// <summary>
            /// Instance defaults to false, so an entry matches instance calls only when it passes
            /// true.
            /// </summary>
            internal Redirect(string type, string name, string[] parameters, string ret, string shim, bool instance = false) {
                Type = type;
                Name = name;
                Parameters = parameters;
                Return = ret;
                Shim = shim;
                Instance = instance;
            }
        }
    }
}
