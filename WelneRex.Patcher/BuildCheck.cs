/*
 * Checks a game Assembly-CSharp.dll before patching. Run hashes the file, opens the same bytes
 * with Mono.Cecil and rejects anything that isn't the expected game assembly. It then matches the
 * file against the known build lists, checks each hook target in order, and checks every game
 * reference the bundled runtime makes. Missing hooks and missing references are recorded rather
 * than thrown; only an unreadable or wrong assembly throws InvalidDataException. CriticalOk and
 * AllOk summarise the results, and Describe turns them into a text report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace WelneRex.Patcher;

internal sealed class BuildCheck
{
	internal string Path;
	internal string Sha256;
	internal Guid Mvid;
	internal string GameVersion;
	/// <summary>
	/// Matched by module ID rather than by hash, so a file whose bytes differ from the listed hash
	/// can still match; Describe compares Sha256 with Known.Sha256 to tell those cases apart.
	/// </summary>
	internal KnownBuilds.Build Known;
	internal bool IsLegacyNative;
	internal bool HasZeroOneBootstrapper;
	internal readonly List<string> RuntimeReferencesMissing = new List<string>();
	/// <summary>
	/// Holds one entry per HookTargets.All target, in that order; detail is "ok" or the reason
	/// CheckTarget gave for failing.
	/// </summary>
	internal readonly List<(HookTargets.Target target, bool found, string detail)> Hooks = new List<(HookTargets.Target, bool, string)>();
	internal readonly List<string> Warnings = new List<string>();

	// ModModels.dll as the known game versions ship it. WelneRex doesn't load this file, so an unknown hash is only a warning.
	private static readonly string[] KnownModModels = new string[]
	{
		"0b23eab5c21fa151e1272b19a6c14334050ece835ba49e02895084d096709635",
		"7e49b3dc89d0345724d13d0b0bb8c119fca56979d7bc0f99bddcda04b174cefa",
	};

	/// <summary>
	/// Non-critical hooks may be missing; every critical hook and every runtime reference must be
	/// present.
	/// </summary>
	internal bool CriticalOk { get { return this.Hooks.Where(h => h.target.Critical).All(h => h.found) && this.RuntimeReferencesMissing.Count == 0; } }
	/// <summary>
	/// Stricter than CriticalOk: every hook, critical or not, has to be found.
	/// </summary>
	internal bool AllOk { get { return this.Hooks.All(h => h.found) && this.RuntimeReferencesMissing.Count == 0; } }

	internal static BuildCheck Run(string assemblyPath)
	{
		BuildCheck result = new BuildCheck();
		result.Path = System.IO.Path.GetFullPath(assemblyPath);

		byte[] bytes = File.ReadAllBytes(result.Path);
		// Produces lowercase hex without dashes, 64 characters long, which is the form the
		// KnownBuilds lists use.
		using(SHA256 sha = SHA256.Create())
			result.Sha256 = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
		// The legacy list is matched by hash only, and the flag is set before the file is parsed.
		result.IsLegacyNative = KnownBuilds.FindLegacyNative(result.Sha256) != null;

		ModuleDefinition module;
		try
		{
			// Cecil keeps the data reader open, so the bytes that were hashed have to be the bytes that are read.
			module = ModuleDefinition.ReadModule(new MemoryStream(bytes), new ReaderParameters { InMemory = true });
		}
		catch(Exception e)
		{
			// Any Cecil read failure, such as a native or non-PE file, ends up as this one
			// message.
			throw new InvalidDataException("This is not a .NET assembly, so it can't be the game's Assembly-CSharp.dll (" + e.Message + ").");
		}

		using(module)
		{
			// Checking the name first gives any other managed DLL a message that names it; a
			// module with no assembly also fails here.
			if(module.Assembly?.Name.Name != "Assembly-CSharp")
				throw new InvalidDataException("This .NET assembly is \"" + module.Assembly?.Name.Name + "\", not Assembly-CSharp.");
			// The name check alone would accept any assembly called Assembly-CSharp, so two game
			// types must also exist.
			if(module.GetType("BackgroundItemLoader") == null || module.GetType("ModAPI") == null)
				throw new InvalidDataException("This Assembly-CSharp.dll isn't from People Playground.");

			result.Mvid = module.Mvid;
			result.Known = KnownBuilds.FindByMvid(module.Mvid);

			// ZeroOne Core's bootstrapper.
			result.HasZeroOneBootstrapper = module.GetType("ZeroOneBootstrapperLogic") != null;
			// Only a const field has a Constant; if the type or field is missing, or the constant
			// isn't a string, GameVersion stays null and Describe prints unknown.
			FieldDefinition version = module.GetType("GameVersion")?.Fields.FirstOrDefault(f => f.Name == "Version" && f.HasConstant);
			result.GameVersion = version?.Constant as string;

			foreach(HookTargets.Target target in HookTargets.All)
				result.Hooks.Add(CheckTarget(module, target));

			// Runs inside the using because GameResolver hands this open module's assembly to the
			// runtime's references.
			result.CheckRuntimeReferences(module);
		}

		// Looked up beside the checked file; if it isn't there, no warning is added.
		string modModels = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(result.Path), "ModModels.dll");
		if(File.Exists(modModels))
		{
			string hash;
			using(SHA256 sha = SHA256.Create())
			using(FileStream stream = File.OpenRead(modModels))
				hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
			if(!KnownModModels.Contains(hash))
				result.Warnings.Add("ModModels.dll in this game folder isn't the one any known game version ships. WelneRex doesn't use it, but it means some game files are from another version: verify the game files in Steam (right-click People Playground > Properties > Installed Files > Verify integrity of game files).");
		}

		return result;
	}

	// Every game reference the runtime makes has to resolve against this build.
	private void CheckRuntimeReferences(ModuleDefinition game)
	{
		byte[] data;
		// If the runtime can't be read, RuntimeReferencesMissing stays empty, so CriticalOk isn't
		// failed by this check.
		try { data = PatcherFiles.Open().ReadFile("WelneRex/WelneRex.Runtime.dll"); }
		catch { return; } // no runtime in this build

		// Other assemblies the runtime references are looked up in the game's folder; the ones
		// it opened there are closed with it.
		using(GameResolver resolver = new GameResolver(game, System.IO.Path.GetDirectoryName(this.Path)))
		using(ModuleDefinition runtime = ModuleDefinition.ReadModule(new MemoryStream(data), new ReaderParameters { AssemblyResolver = resolver, InMemory = true }))
		{
			// A sorted set drops a reference that appears more than once and keeps the report in
			// alphabetical order.
			SortedSet<string> missing = new SortedSet<string>();

			foreach(TypeReference type in runtime.GetTypeReferences())
			{
				// Nested types are covered by their declaring type's reference.
				if(type.DeclaringType != null || Scope(type) != "Assembly-CSharp")
					continue;
				// Resolve goes through GameResolver into the checked module; null means this build
				// lacks the type.
				if(SafeResolve(type) == null)
					missing.Add("type " + type.FullName);
			}

			foreach(MemberReference member in runtime.GetMemberReferences())
			{
				// GetElementType strips generic instantiation, so a member used on a generic
				// instance of a game type is checked against the game's own type.
				TypeReference declaring = member.DeclaringType?.GetElementType();
				if(declaring == null || Scope(declaring) != "Assembly-CSharp")
					continue;
				// Member references can be generic instantiations, which don't reference an assembly, so a resolver can't map them.
				if(SafeResolve(member) == null)
					missing.Add(member.FullName);
			}

			RuntimeReferencesMissing.AddRange(missing);
		}
	}

	/// <summary>
	/// Nested references carry their scope on the outermost type, hence the walk outward. An
	/// assembly reference yields its assembly name; any other scope yields its own name, so only
	/// references into Assembly-CSharp pass the callers' filter.
	/// </summary>
	private static string Scope(TypeReference t)
	{
		while(t.DeclaringType != null)
			t = t.DeclaringType;
		return (t.Scope as AssemblyNameReference)?.Name ?? t.Scope?.Name;
	}

	/// <summary>
	/// Cecil resolve exceptions become null, so one bad reference is counted as missing instead of
	/// aborting the whole check. Other member kinds are returned as themselves and never count as
	/// missing.
	/// </summary>
	private static object SafeResolve(MemberReference r)
	{
		try { return r is TypeReference type ? type.Resolve() : r is FieldReference field ? field.Resolve() : r is MethodReference method ? method.Resolve() : (object)r; }
		catch { return null; }
	}

	// Lets the runtime's MethodRefs point at types the game declares.
	private sealed class GameResolver : DefaultAssemblyResolver
	{
		private readonly AssemblyDefinition game;

		internal GameResolver(ModuleDefinition game, string managed)
		{
			this.game = game.Assembly;
			this.AddSearchDirectory(managed);
		}

		/// <summary>
		/// Every Assembly-CSharp request gets the module being checked, not a copy loaded from
		/// disk; other names fall back to the search directory.
		/// </summary>
		public override AssemblyDefinition Resolve(AssemblyNameReference name)
		{
			return name.Name == "Assembly-CSharp" ? this.game : base.Resolve(name);
		}
	}

	/// <summary>
	/// Stages run in order: type, method name, parameter list, then the anchors in the body; the
	/// first stage that fails returns false with its reason. With null Parameters the first method
	/// of that name is taken; otherwise full type names must match in order, e.g.
	/// System.Boolean&amp; for a ref bool.
	/// </summary>
	private static (HookTargets.Target, bool, string) CheckTarget(ModuleDefinition module, HookTargets.Target target)
	{
		TypeDefinition type = module.GetType(target.Type);
		if(type == null)
			return (target, false, "type " + target.Type + " is gone");

		List<MethodDefinition> methods = type.Methods.Where(m => m.Name == target.Method).ToList();
		if(methods.Count == 0)
			return (target, false, target.Type + "." + target.Method + " is gone");

		MethodDefinition method = target.Parameters == null
			? methods[0]
			: methods.FirstOrDefault(m => m.Parameters.Select(p => p.ParameterType.FullName).SequenceEqual(target.Parameters));
		if(method == null)
		{
			string found = string.Join("; ", methods.Select(m => "(" + string.Join(", ", m.Parameters.Select(p => p.ParameterType.FullName)) + ")"));
			return (target, false, "parameters changed: expected (" + string.Join(", ", target.Parameters) + "), found " + found);
		}

		// Without anchors a matching signature is enough and the body isn't inspected.
		if(target.Anchors.Length == 0)
			return (target, true, "ok");

		MethodDefinition body = method;
		if(target.IsIterator)
		{
			// An iterator's code lives in the MoveNext of its state machine type.
			CustomAttribute attribute = method.CustomAttributes.FirstOrDefault(a => a.AttributeType.Name == "IteratorStateMachineAttribute");
			// The attribute's first argument is the state machine type; if the attribute is absent
			// or that type doesn't resolve, the target fails.
			if(attribute?.ConstructorArguments[0].Value is not TypeReference state || state.Resolve() is not TypeDefinition declaring)
				return (target, false, "iterator body not found");
			body = declaring.Methods.FirstOrDefault(m => m.Name == "MoveNext");
			if(body == null)
				return (target, false, "iterator body not found");
		}

		if(!body.HasBody)
			return (target, false, "no method body");

		foreach(string anchor in target.Anchors)
		{
			// Each anchor must contain ':' and '::'. For example,
			// "call:UnityEngine.Object::Instantiate" splits into opcode "call", type
			// "UnityEngine.Object" and name "Instantiate".
			int colon = anchor.IndexOf(':');
			string opcode = anchor.Substring(0, colon);
			string member = anchor.Substring(colon + 1);
			int separator = member.IndexOf("::", StringComparison.Ordinal);
			string memberType = member.Substring(0, separator);
			string memberName = member.Substring(separator + 2);

			// The opcode is a prefix match, so "call" also matches callvirt. Only the name and
			// declaring type are compared, so any overload satisfies the anchor.
			bool found = body.Body.Instructions.Any(i => i.OpCode.Name.StartsWith(opcode, StringComparison.Ordinal)
				&& i.Operand is MemberReference r
				&& r.Name == memberName
				&& r.DeclaringType?.GetElementType().FullName == memberType);

			if(!found)
				return (target, false, "code changed: no " + anchor + " in the method");
		}

		return (target, true, "ok");
	}

	internal string Describe()
	{
		StringBuilder sb = new StringBuilder();
		sb.AppendLine("File:     " + this.Path);
		sb.AppendLine("SHA-256:  " + this.Sha256);
		sb.AppendLine("MVID:     " + this.Mvid);
		sb.AppendLine("Version:  " + (this.GameVersion ?? "unknown"));
		if(this.IsLegacyNative)
			sb.AppendLine("Build:    1.27.17 or older: this build still runs C# mods itself, nothing to patch.");
		else if(this.Known != null)
			sb.AppendLine("Build:    " + this.Known.Label + " (tested with this patcher)" + (this.Known.Sha256 != this.Sha256 && (this.Known.Sha256.Length > 0 || this.HasZeroOneBootstrapper) ? this.HasZeroOneBootstrapper ? "; modified by ZeroOne Core (its bootstrapper is in it, that's fine)" : "; the file was modified by something else" : ""));
		else
			sb.AppendLine("Build:    NOT in this patcher's tested list");
		sb.AppendLine();

		// Found hooks print their purpose, missing ones the reason from CheckTarget.
		foreach((HookTargets.Target target, bool found, string detail) in Hooks)
			sb.AppendLine((found ? "ok     " : "PROBLEM") + " " + target.Type + "." + target.Method + (target.Critical ? " [required]" : "") + ": " + (found ? target.Purpose : detail));
		if(RuntimeReferencesMissing.Count == 0)
			sb.AppendLine("ok      every game type and member the runtime uses is present");
		foreach(string missing in RuntimeReferencesMissing)
			sb.AppendLine("PROBLEM runtime uses " + missing + ", which this build doesn't have [required]");
		foreach(string warning in Warnings)
			sb.AppendLine("NOTE    " + warning);

		return sb.ToString();
	}
}
