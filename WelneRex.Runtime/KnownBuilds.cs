/*
 * Holds the game builds the patcher recognises, each identified by a label, a file hash and a
 * module ID. The lookups scan linearly and return the first match or null. FindByMvid and
 * FindBySha search the supported builds, and FindLegacyNative searches the builds that need no
 * patch.
 */
using System;

namespace WelneRex;

// The game builds the patcher knows how to hook.
internal static class KnownBuilds
{
	internal sealed class Build
	{
		internal readonly string Label;
		internal readonly string Sha256;
		internal readonly Guid Mvid;

		/// <summary>
		/// new Guid throws on a malformed string; since the arrays are static, that happens when
		/// the class is first used.
		/// </summary>
		internal Build(string label, string sha256, string mvid)
		{
			this.Label = label;
			this.Sha256 = sha256;
			this.Mvid = new Guid(mvid);
		}
	}

	internal static readonly Build[] Supported = new Build[]
	{
		new Build("1.28.38 (Steam build 26361820, November 1 2026)", "387cc7b4b3d2a0ebd018f6dc13f4abb370baa32a1878d99cc03e9adb8fce80e1", "ce6f6fc7-c5e4-4830-a1fd-4d72adafa59b"),
		new Build("1.28 (Steam build 26352594, October 31 2026)", "5becb65ee11c1ac253df3e8b79d1078594e55e47403ee73b4c64a83f628e7693", "0b6d73ae-3afc-4371-9dbe-308d3e1c9c3c"),
		new Build("1.28 (Steam build 26303765, October 29 2026)", "24f132f659df604e2a8a47e4c4539546a31c24b532cf01ef632ed3e07a0614ca", "b1ebb97c-1133-4652-958a-6612273fb19a"),
		new Build("1.28 (Steam build 26280892, October 28 2026)", "", "cff2c4bf-da05-423f-b67c-a3305fe7f902"),
		new Build("1.28 (Steam, October 27 2026)", "4cc81ef02875a898d3e1129d43d9ff03da6eb0e753d5f36f2b9af76d1a7e7be4", "1625168e-0cf7-4b25-952a-1b45a543a722"),
	};

	// Builds that still run C# mods by themselves, so there is nothing for the patcher to do.
	internal static readonly Build[] LegacyNative = new Build[]
	{
		new Build("1.27.17", "ef50c54c1924bab086874b79d98fc9055b14be0f6c8618f88b78da5aed61948c", "6ee6b24c-8015-4037-88e0-e73960903487"),
	};

	/// <summary>
	/// BuildCheck uses this lookup, so a supported file is recognised even when its hash differs
	/// from the listed one.
	/// </summary>
	internal static Build FindByMvid(Guid mvid)
	{
		foreach(Build build in Supported)
		{
			if(build.Mvid == mvid)
				return build;
		}

		return null;
	}

	internal static Build FindBySha(string sha256)
	{
		foreach(Build build in Supported)
		{
			// The comparison ignores case, so upper- and lowercase hex match alike.
			if(string.Equals(build.Sha256, sha256, StringComparison.OrdinalIgnoreCase))
				return build;
		}

		return null;
	}

	internal static Build FindLegacyNative(string sha256)
	{
		foreach(Build build in LegacyNative)
		{
			if(string.Equals(build.Sha256, sha256, StringComparison.OrdinalIgnoreCase))
				return build;
		}

		return null;
	}
}
