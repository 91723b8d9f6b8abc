/*
 * Lists the game methods the patch hooks. Each entry gives the signature the method must have and,
 * for some, instructions that must appear in its body. BuildCheck checks every entry against a
 * game build, and the entries marked critical decide whether that build can be patched at all. The
 * order of All is the order of the report.
 */
using System;

namespace WelneRex;

// What the game's Assembly-CSharp.dll has to look like for each hook.
internal static class HookTargets
{
	/// <summary>
	/// An empty list, not null, so targets using it only match an overload with no parameters.
	/// </summary>
	private static readonly string[] None = new string[0];

	/// <summary>
	/// Parameter strings are full type names as Cecil reports them, e.g. System.Boolean&amp; for a
	/// by-ref bool and UnityEngine.Vector3 for an engine struct.
	/// </summary>
	internal static readonly Target[] All = new Target[]
	{
		new Target("loader.steps", "BackgroundItemLoader", "LoadingCoroutine", None, critical: true,
			purpose: "adds the legacy C# mod load step to the game's startup loader"),
		new Target("loader.start", "BackgroundItemLoader", "Start", None, critical: false,
			purpose: "runs the ZeroOne bootstrapper that 1.28 removed (loads Core.01)"),
		new Target("mods.invoke", "ModificationManager", "Invoke", new[] { "System.String", "ModMetaData" }, critical: true,
			purpose: "calls a mod's Main/OnLoad/OnUnload (1.28 made it return false)"),
		new Target("mods.compile", "ModLoader", "Compile", new[] { "ModMetaData" }, critical: true,
			purpose: "compiles a mod with the bundled compiler (1.28 deleted PPGModCompiler.exe)"),
		new Target("mods.setactive", "ModLoader", "SetModActive", new[] { "ModMetaData", "System.Boolean" }, critical: false,
			purpose: "remembers which Workshop C# mods are switched on"),
		new Target("catalog.populate", "CatalogBehaviour", "Populate", None, critical: true,
			purpose: "runs mods' Main and adds their items, categories and background scripts to the catalog"),

		new Target("catalog.instantiate", "CatalogBehaviour", "PerformInstantiation",
			new[] { "SpawnableAsset", "UnityEngine.Vector3", "System.Boolean&", "System.Single" }, critical: false,
			purpose: "BeforeSpawn for items spawned from the catalog"),
		new Target("catalog.spawn", "CatalogBehaviour", "Spawn", new[] { "SpawnableAsset", "System.Boolean" }, critical: false,
			purpose: "AfterSpawn and OnItemSpawned for items spawned from the catalog"),
		new Target("objectstate.create", "ObjectState", "CreateNew", new[] { "UnityEngine.Vector2", "System.Boolean" }, critical: false,
			purpose: "BeforeSpawn/AfterSpawn for pasted and loaded contraptions",
			anchors: new[] { "call:UnityEngine.Object::Instantiate", "ldfld:SpawnableAsset::Prefab" }),
		new Target("projectile.launch", "ProjectileLauncherBehaviour", "LaunchRoutine", None, critical: false,
			purpose: "BeforeSpawn/AfterSpawn for spawnables fired by launchers",
			anchors: new[] { "call:UnityEngine.Object::Instantiate", "ldfld:SpawnableAsset::Prefab", "callvirt:UnityEngine.Object::set_name" }, isIterator: true),

		new Target("maps.register", "MapRegistry", "Register", new[] { "Map" }, critical: false,
			purpose: "remembers maps that mods register (World Tournament in Dragon Ball Redux, for one)"),
		new Target("maps.step", "MapLoadStep", "Load", None, critical: false,
			purpose: "puts mod maps back after 1.28 rebuilds the map list (it does on every scene; 1.27.17 did once)"),

		new Target("trust.origin", "TrustCache", "VerifyOrigin", new[] { "System.Boolean" }, critical: true,
			purpose: "lets the restored pipeline (and Harmony) pass the game's call-stack check for trust changes"),
	};

	/// <summary>
	/// Describes one hook: where the method is, what its signature must be, whether a build without
	/// it is rejected, and the text the report shows when it is found.
	/// </summary>
	internal sealed class Target
	{
		internal readonly string Id;
		internal readonly string Type;
		internal readonly string Method;
		/// <summary>
		/// Null accepts the first method with this name whatever its parameters; a non-null array
		/// must match exactly and in order.
		/// </summary>
		internal readonly string[] Parameters;
		internal readonly bool Critical;
		/// <summary>
		/// Each entry has the form opcode:Type::Name and must occur in the body, or in the state
		/// machine's MoveNext when IsIterator is set.
		/// </summary>
		internal readonly string[] Anchors;
		internal readonly bool IsIterator;
		internal readonly string Purpose;

		internal Target(string id, string type, string method, string[] parameters, bool critical, string purpose, string[] anchors = null, bool isIterator = false)
		{
			this.Id = id;
			this.Type = type;
			this.Method = method;
			this.Parameters = parameters;
			this.Critical = critical;
			this.Purpose = purpose;
			// Kept non-null so callers can test Length directly; no anchors means only the
			// signature is checked.
			this.Anchors = anchors ?? new string[0];
			this.IsIterator = isIterator;
		}
	}
}
