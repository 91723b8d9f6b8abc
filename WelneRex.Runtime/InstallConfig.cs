/*
 * Reads and writes the patcher's install settings as key=value lines. Read starts from the field
 * defaults and overrides only the keys it recognises, while Write emits every field. A missing
 * file yields the defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace WelneRex;

// WelneRex/install.ini, written by the patcher.
internal sealed class InstallConfig
{
	internal const string FolderName = "WelneRex";
	internal const string FileName = "install.ini";

	internal string Chain = "";
	internal string InstalledVersion = "";
	internal string Backup = "";
	internal string Mode = "doorstop";
	internal bool CreatedBepInExFolder;

	internal bool StrictBuildCheck;

	internal bool ReplacedPpgUnlock;

	// Lets mods that use AppDomain, InteropServices, Win32 or similar run without the Accept risk step.
	internal bool AllowHighRiskCode;

	/// <summary>
	/// Lines are trimmed, and blank lines, # comments and lines without a key before '=' are
	/// skipped. Unknown keys are ignored, and a later duplicate key overwrites an earlier one. The
	/// split is at the first '=', so a value may itself contain '='. A boolean is true only for
	/// "true" in any case, so "yes" reads as false.
	/// </summary>
	internal static InstallConfig Read(string path)
	{
		InstallConfig config = new InstallConfig();
		if(!File.Exists(path))
			return config;

		foreach(string line in File.ReadAllLines(path, Encoding.UTF8))
		{
			string entry = line.Trim();
			if(entry.Length == 0 || entry[0] == '#')
				continue;

			int equals = entry.IndexOf('=');
			if(equals <= 0)
				continue;

			string key = entry.Substring(0, equals).Trim();
			string value = entry.Substring(equals + 1).Trim();

			switch(key)
			{
				case "chain": config.Chain = value; break;
				case "installedVersion": config.InstalledVersion = value; break;
				case "backup": config.Backup = value; break;
				case "mode": config.Mode = value; break;
				case "createdBepInExFolder": config.CreatedBepInExFolder = value.Equals("true", StringComparison.OrdinalIgnoreCase); break;
				case "strictBuildCheck": config.StrictBuildCheck = value.Equals("true", StringComparison.OrdinalIgnoreCase); break;
				case "replacedPpgUnlock": config.ReplacedPpgUnlock = value.Equals("true", StringComparison.OrdinalIgnoreCase); break;
				case "allowHighRiskCode": config.AllowHighRiskCode = value.Equals("true", StringComparison.OrdinalIgnoreCase); break;
			}
		}

		return config;
	}

	internal void Write(string path)
	{
		List<string> lines = new List<string>
		{
			"# Written by WelneRexPatcher. Edit with the game closed.",
			"chain=" + this.Chain,
			"installedVersion=" + this.InstalledVersion,
			"backup=" + this.Backup,
			"mode=" + this.Mode,
			"createdBepInExFolder=" + (this.CreatedBepInExFolder ? "true" : "false"),
			"strictBuildCheck=" + (this.StrictBuildCheck ? "true" : "false"),
			"replacedPpgUnlock=" + (this.ReplacedPpgUnlock ? "true" : "false"),
			"# true runs mods that use AppDomain, InteropServices, Win32 and similar without the Accept risk step",
			"allowHighRiskCode=" + (this.AllowHighRiskCode ? "true" : "false"),
		};
		// Replaces the whole file in UTF-8 without a byte-order mark, dropping any comments or
		// unknown keys Read skipped.
		File.WriteAllLines(path, lines, new UTF8Encoding(false));
	}
}
