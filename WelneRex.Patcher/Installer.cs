/*
 * Installs, checks and removes the WelneRex runtime in a People Playground game folder. Inspect
 * reads the folder into a State covering doorstop_config.ini, winhttp.dll, the runtime files,
 * BepInEx and install.ini, and Patch, Verify and Restore each start from that snapshot. Patch
 * backs up the two Doorstop files on the first install, stages the runtime from PatcherFiles and
 * swaps it in, and installs the BepInEx patcher entry. It then makes either Doorstop or BepInEx
 * start the runtime and inspects the folder again to confirm the result. Restore uses the backup
 * manifest written by CreateBackup to put the Doorstop files back, and all messages go out through
 * the constructor's log callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace WelneRex.Patcher
{
    /// <summary>
    /// Instance methods report through the log callback; the static helpers work only on paths and
    /// need no instance.
    /// </summary>
    sealed class Installer
    {
        /// <summary>
        /// Paths here are relative to the game root and use backslashes; NormalizeRel makes them
        /// comparable, and At makes them usable on this system.
        /// </summary>
        internal const string DoorstopConfig = "doorstop_config.ini";
        internal const string DoorstopDll = "winhttp.dll";
        /// <summary>
        /// Doorstop's target_assembly must equal this path after NormalizeRel for DoorstopIsOurs to
        /// hold.
        /// </summary>
        internal const string RuntimeTarget = @"WelneRex\WelneRex.Runtime.dll";
        internal const string BackupFolder = "WelneRex-backup";
        /// <summary>
        /// Serves both to detect BepInEx and as the Doorstop target meaning BepInEx starts first.
        /// </summary>
        internal const string BepInExPreloader = @"BepInEx\core\BepInEx.Preloader.dll";
        // 0.2: WelneRex rides BepInEx as a patcher.
        internal const string PreloaderEntryFolder = @"BepInEx\patchers\WelneRex";
        internal const string PreloaderEntry = @"BepInEx\patchers\WelneRex\WelneRex.Preloader.dll";
        /// <summary>
        /// Same file as PreloaderEntry, in the forward-slash form used as the key for PatcherFiles'
        /// manifest and CopyFile.
        /// </summary>
        const string PreloaderEntrySource = "BepInEx/patchers/WelneRex/WelneRex.Preloader.dll";
        internal const string RePpgLoader = @"BepInEx\plugins\RE_PPG\RE_PPG.Loader.dll";
        // Unity Doorstop 4.3.0 winhttp.dll.
        internal const string OfficialDoorstopSha = "d3b62f4c9c3e2196ef82603c52d6b98c043a0d6c125c081fd33d7ca3798b41b8";
        /// <summary>
        /// Logged at the start of every Patch run.
        /// </summary>
        internal const string SafetyWarning =
            "WARNING: C# mods are programs and they're strong as fuck. They can edit shit on your PC, grab files and download other stuff. This patcher is only for people who know what they're doing.\n" +
            "Only turn on mods from people you trust, and keep \"Reject shady code\" on in the game's settings.";

        /// <summary>
        /// Sink for progress and problem messages; Patch, Verify, Restore and
        /// GiveDoorstopBackToBepInEx write only through it.
        /// </summary>
        readonly Action<string> log;

        internal static string Version => typeof(Installer).Assembly.GetName().Version.ToString(3);

        internal Installer(Action<string> log)
        {
            this.log = log;
        }

        /// <summary>
        /// Accepts a folder or file path, with surrounding spaces or quotes, and walks up its
        /// parents until one holds both People Playground.exe and People Playground_Data. For
        /// example, ...\PPG\People Playground_Data\Managed yields ...\PPG. Returns null for blank
        /// input or when no ancestor matches.
        /// </summary>
        internal static string FindGameRoot(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return null;
            var path = Path.GetFullPath(input.Trim().Trim('"'));
            // A dropped exe or dll path starts the search at its folder.
            if (File.Exists(path)) path = Path.GetDirectoryName(path);
            while (!string.IsNullOrEmpty(path))
            {
                if (File.Exists(Path.Combine(path, "People Playground.exe")) &&
                    Directory.Exists(Path.Combine(path, "People Playground_Data")))
                    return path;
                // GetDirectoryName of a drive root returns null, which ends the loop.
                path = Path.GetDirectoryName(path);
            }
            return null;
        }

        internal static string GameAssembly(string root) =>
            Path.Combine(root, "People Playground_Data", "Managed", "Assembly-CSharp.dll");

        /// <summary>
        /// Looks only in the two default Steam locations and returns the first game folder that
        /// holds the exe, else null.
        /// </summary>
        internal static string SteamDefaultRoot()
        {
            foreach (var steam in new[] { @"C:\Program Files (x86)\Steam", @"C:\Program Files\Steam" })
            {
                var candidate = Path.Combine(steam, "steamapps", "common", "People Playground");
                if (File.Exists(Path.Combine(candidate, "People Playground.exe"))) return candidate;
            }
            return null;
        }

        /// <summary>
        /// Matches first by process name, then by folder. A process whose image path can't be read
        /// counts as running, so Patch and Restore stop when in doubt.
        /// </summary>
        internal static bool GameIsRunning(string root)
        {
            foreach (var p in Process.GetProcessesByName("People Playground"))
            {
                var path = ProcessPath(p);
                // Compares the exe's folder with the full root minus trailing backslashes,
                // ignoring case; for example, root C:\Games\PPG\ matches an exe at
                // C:\Games\PPG\People Playground.exe.
                if (path == null || string.Equals(
                        Path.GetDirectoryName(path),
                        Path.GetFullPath(root).TrimEnd('\\'),
                        StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Reads a process's full exe path through the Win32 API; any failure, including an exited
        /// or inaccessible process, yields null.
        /// </summary>
        static string ProcessPath(Process p)
        {
            var handle = IntPtr.Zero;
            try
            {
                // Limited query access is enough for QueryFullProcessImageName.
                handle = OpenProcess(0x1000 /*PROCESS_QUERY_LIMITED_INFORMATION*/, false, p.Id);
                if (handle == IntPtr.Zero) return null;
                var sb = new StringBuilder(1024);
                // size goes in as the buffer capacity and comes back as the number of characters
                // written, which bounds the ToString.
                var size = sb.Capacity;
                return QueryFullProcessImageName(handle, 0, sb, ref size) ? sb.ToString(0, size) : null;
            }
            catch { return null; }
            finally { if (handle != IntPtr.Zero) CloseHandle(handle); }
        }

        /// <summary>
        /// P/Invoke declarations for the three kernel32 calls that ProcessPath makes.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(int access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);
        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Snapshot of one game folder, filled by Inspect and not updated afterwards, which is why
        /// Patch calls Inspect again to verify.
        /// </summary>
        internal sealed class State
        {
            internal string Root;
            /// <summary>
            /// Raw target_assembly value from doorstop_config.ini, or null when the file or the key
            /// is missing.
            /// </summary>
            internal string DoorstopTarget;
            /// <summary>
            /// False when there is no ini; with an ini present, a missing enabled key counts as
            /// enabled.
            /// </summary>
            internal bool DoorstopEnabled;
            /// <summary>
            /// Lowercase hex SHA-256 of winhttp.dll, or null when that file is missing.
            /// </summary>
            internal string DoorstopDllSha;
            /// <summary>
            /// True when Doorstop targets the runtime, or when the runtime file, a BepInEx-first
            /// start and the patcher entry are all present.
            /// </summary>
            internal bool Installed;
            /// <summary>
            /// Set from the target alone; whether Doorstop is enabled doesn't matter for this flag.
            /// </summary>
            internal bool DoorstopIsOurs;
            internal bool FilesPresent;
            internal InstallConfig Config;
            internal bool PpgUnlockPresent;
            internal bool BepInExPresent;        // BepInEx folder exists
            internal bool BepInExRuns;           // BepInEx is in front of the game
            internal bool PreloaderEntryPresent; // BepInEx\patchers\WelneRex is installed (0.2 install)
            internal bool RePpgPresent;
            // How WelneRex starts the game: "doorstop", "bepinex" (under BepInEx, 0.2) or "none" (needs Patch).
            internal string Mode => DoorstopIsOurs ? "doorstop" : BepInExRuns && PreloaderEntryPresent ? "bepinex" : "none";
        }

        /// <summary>
        /// Only reads: builds a State from which files exist and what doorstop_config.ini says,
        /// without changing the folder. BepInExRuns depends on BepInExPresent and the ini values,
        /// and Installed depends on the flags set before it, so the order of assignments matters.
        /// </summary>
        internal static State Inspect(string root)
        {
            var s = new State { Root = root };
            var iniPath = Path.Combine(root, DoorstopConfig);
            if (File.Exists(iniPath))
            {
                s.DoorstopTarget = ReadIni(iniPath, "target_assembly");
                var enabled = ReadIni(iniPath, "enabled");
                // Only the word true, in any letter case, enables Doorstop here: enabled=TRUE
                // counts, but enabled=1 does not.
                s.DoorstopEnabled = enabled == null || enabled.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            var dll = Path.Combine(root, DoorstopDll);
            // The hash lets Patch and Verify tell the official Doorstop build apart from any other
            // winhttp.dll.
            if (File.Exists(dll)) s.DoorstopDllSha = Sha256(dll);
            s.DoorstopIsOurs = s.DoorstopTarget != null &&
                               NormalizeRel(s.DoorstopTarget) == NormalizeRel(RuntimeTarget);
            s.FilesPresent = File.Exists(At(root, RuntimeTarget));
            s.Config = InstallConfig.Read(Path.Combine(root, InstallConfig.FolderName, InstallConfig.FileName));
            s.PpgUnlockPresent = File.Exists(Path.Combine(root, "PPGUnlock", "PPGUnlock.dll"));
            s.BepInExPresent = File.Exists(At(root, BepInExPreloader));
            // BepInEx counts as running only when its preloader exists and Doorstop is enabled and
            // aimed at it; a BepInEx folder that Doorstop doesn't start gives false.
            s.BepInExRuns = s.BepInExPresent && s.DoorstopEnabled && s.DoorstopTarget != null &&
                            NormalizeRel(s.DoorstopTarget) == NormalizeRel(BepInExPreloader);
            s.PreloaderEntryPresent = File.Exists(At(root, PreloaderEntry));
            s.RePpgPresent = File.Exists(At(root, RePpgLoader));
            // For example, runtime files plus a BepInEx-started Doorstop plus the patcher entry
            // give Installed with DoorstopIsOurs false; runtime files alone, with Doorstop aimed
            // elsewhere, give false.
            s.Installed = s.DoorstopIsOurs || (s.FilesPresent && s.BepInExRuns && s.PreloaderEntryPresent);
            return s;
        }

        /// <summary>
        /// Lazily yields notes about other loaders recorded in the State. At most one of the first
        /// two notes appears, and the PpgUnlockPresent note is skipped once WelneRex is installed.
        /// </summary>
        internal static IEnumerable<string> DescribeNeighbours(State state)
        {
            if (state.RePpgPresent)
            {
                yield return "RE_PPG is installed (BepInEx). WelneRex runs next to it as a BepInEx patcher and leaves its files alone. " +
                             "Only WelneRex loads C# mods, so nothing loads twice; RE_PPG's updater keeps working.";
            }
            else if (state.BepInExRuns)
            {
                yield return "BepInEx is installed. WelneRex runs next to it as a BepInEx patcher and leaves BepInEx's files alone.";
            }
            if (state.PpgUnlockPresent && !state.Installed)
                yield return "PPG Unlock is installed. Patch takes over from it (both would load every mod twice); its files stay where they are.";
        }

        /// <summary>
        /// Checks the build from the caller's BuildCheck and whether the game is running before
        /// touching anything. It then works in order: backup, config, staged runtime, patcher
        /// entry, launcher, and finally a verify step. Each file swap goes through a .new or
        /// .staging copy, so the live file stays in place until the swap.
        /// </summary>
        internal void Patch(string root, BuildCheck build, bool allowUntested)
        {
            if (build.IsLegacyNative)
                throw new InvalidOperationException(
                    "This is game version 1.27.17 or older, which still runs C# mods by itself. There's nothing to patch.");
            if (!build.CriticalOk)
                throw new InvalidOperationException(
                    "This game build is missing parts the patch needs, so nothing was installed. The report above lists them; " +
                    "send it to whoever maintains the patcher.");
            if (build.Known == null && !allowUntested)
                throw new InvalidOperationException(
                    "This game build isn't one this patcher was tested with. Nothing was installed. " +
                    "(Every hook was found, so it will probably work: tick \"Install on an untested build\" to try anyway.)");
            if (GameIsRunning(root))
                throw new InvalidOperationException("People Playground is running. Close it and try again.");

            // PatcherFiles supplies every file Patch copies: the runtime folder, the patcher entry
            // and winhttp.dll.
            var files = PatcherFiles.Open();
            files.CheckFolder(); // stale/foreign source folder: bail out before touching the game
            // Snapshot taken before any change; the decisions below use it, not the folder as it
            // is being modified.
            var state = Inspect(root);
            log(SafetyWarning);
            log($"Installing WelneRex {Version} into {root}");

            foreach (var note in DescribeNeighbours(state)) log(note);

            // --- decide how the game gets started ---
            // Already patched: keep whatever it is.
            // Doorstop installs: Doorstop -> WelneRex. Unity Doorstop steps aside when BepInEx is already
            //   there (Doorstop can only start one program; BepInEx, RE_PPG and our runtime can all be in one folder).
            // BepInEx installs: we ride BepInEx as a patcher (BepInEx\patchers\WelneRex) and leave
            //   BepInEx's files alone. 0.1.x runs over them instead (Doorstop -> BepInEx -> runtime); 0.2 moves to
            //   BepInEx and gives Doorstop winhttp.dll back (its original when Patch made the backup).
            var inFrontOfBepInEx = state.DoorstopIsOurs && state.BepInExPresent &&
                                    NormalizeRel(state.Config.Chain) == NormalizeRel(BepInExPreloader);
            // Doorstop aimed at BepInEx's preloader gives BepInExRuns. Doorstop aimed at the
            // runtime, with install.ini's Chain naming that preloader, gives inFrontOfBepInEx.
            // Either way, BepInEx becomes the launcher.
            var withBepInEx = state.BepInExRuns || inFrontOfBepInEx;   // BepInEx starts first
            // An update reuses the recorded Backup, Chain and flags; a fresh install starts from a
            // new InstallConfig.
            var config = state.Installed ? state.Config : new InstallConfig();

            if (state.Installed)
            {
                log($"WelneRex {config.InstalledVersion ?? "?"} is already installed; updating it and keeping the original backup.");
                // A missing backup only produces a warning; Restore later falls back to
                // NewestBackup or to force.
                if (string.IsNullOrEmpty(config.Backup) || !Directory.Exists(Path.Combine(root, config.Backup)))
                    log($"Warning: the backup of the files from before the first install is missing; Restore will only be able to remove WelneRex.");
            }
            else
            {
                // A backup is made only on the first install, so an update never replaces the copy
                // of the Doorstop files from before WelneRex.
                var backup = CreateBackup(root, state);
                // Stored relative to root. For example, root C:\Games\PPG and backup
                // C:\Games\PPG\WelneRex-backup\<stamp> give WelneRex-backup\<stamp>; Restore
                // combines it with root again.
                config.Backup = backup.Substring(root.Length).TrimStart('\\', Path.DirectorySeparatorChar);
                log($"Backed up the original Doorstop files to {backup}");

                // A disabled Doorstop was starting nothing, so nothing gets chained.
                var chain = state.DoorstopEnabled ? state.DoorstopTarget : null; // whatever would run if we weren't here
                if (!withBepInEx)
                {
                    // NormalizeRel lowercases the path and turns slashes into backslashes, so this
                    // ordinal suffix match accepts any casing or slash style of
                    // PPGUnlock\PPGUnlock.dll.
                    if (chain != null && NormalizeRel(chain).EndsWith(@"ppgunlock\ppgunlock.dll", StringComparison.Ordinal))
                    {
                        // PPG Unlock's trick: take over from it so mods don't load twice.
                        config.ReplacedPpgUnlock = true;
                        var startedChain = Path.Combine(root, "PPGUnlock", "chain.txt");
                        // The trimmed contents of chain.txt become Chain; with no chain.txt, Chain
                        // is empty.
                        config.Chain = File.Exists(startedChain) ? File.ReadAllText(startedChain).Trim() : "";
                        log("PPG Unlock was installed; WelneRex takes over from it" +
                            (config.Chain.Length > 0 ? " and keeps starting " + config.Chain : "") +
                            ". PPG Unlock's files are left alone.");
                    }
                    else if (chain != null && NormalizeRel(chain) != NormalizeRel(RuntimeTarget))
                    {
                        // Any other target is kept in Chain; our own runtime is excluded so that
                        // it isn't chained to itself.
                        config.Chain = chain;
                        log($"Doorstop was already running {chain}; it will still be started, right after WelneRex.");
                    }
                }
            }

            // These fields are set on every run, whether it is a fresh install or an update.
            config.InstalledVersion = Version;
            config.Mode = withBepInEx ? "bepinex" : "doorstop";
            // Clearing Chain here also drops any Chain carried over from an earlier install.
            if (withBepInEx) config.Chain = ""; // BepInEx does the chaining now; don't also run what Doorstop would
            // Lets Restore remove the BepInEx and patchers folders again, and only when they are
            // empty.
            if (!Directory.Exists(Path.Combine(root, "BepInEx"))) config.CreatedBepInExFolder = true;

            // --- install the runtime files (atomically: stage, then swap; keep the old folder) ---
            var finalFolder = Path.Combine(root, "WelneRex");
            // Building the new runtime beside the live one means a copy or hash failure leaves the
            // live folder untouched.
            var stagingFolder = finalFolder + ".staging";
            // A staging folder left behind by an earlier failed run is discarded first.
            if (Directory.Exists(stagingFolder)) Directory.Delete(stagingFolder, true);
            files.CopyFolder("WelneRex/", stagingFolder);
            // The check runs on the copied files before install.ini is added to the staged folder.
            files.VerifyFolder("WelneRex/", stagingFolder);
            // Write this install's record straight into the staged folder, so there is never a moment
            // (mid-patch or a crash inside it) when install.ini describes a runtime that isn't complete.
            config.Write(Path.Combine(stagingFolder, InstallConfig.FileName));

            // Update path: move the live folder aside, move staging into its place, and on failure
            // move everything back.
            if (Directory.Exists(finalFolder))
            {
                // logs and cache belong to the game, not to this version: carry them over.
                foreach (var keep in new[] { "logs", "cache" })
                {
                    var kept = Path.Combine(finalFolder, keep);
                    // These folders are moved, not copied, so the catch below has to move them
                    // back if the swap fails.
                    if (Directory.Exists(kept)) Directory.Move(kept, Path.Combine(stagingFolder, keep));
                }
                // The per-second stamp gives the set-aside folder its own name, e.g.
                // WelneRex.old-<stamp>.
                var oldFolder = finalFolder + ".old-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                Directory.Move(finalFolder, oldFolder);
                try
                {
                    // If this move fails, no folder named WelneRex exists, and the catch below
                    // repairs that.
                    Directory.Move(stagingFolder, finalFolder);
                }
                catch
                {
                    // Couldn't put the new runtime in: put the old one back so the game still works.
                    foreach (var keep in new[] { "logs", "cache" })
                    {
                        var kept = Path.Combine(stagingFolder, keep);
                        if (Directory.Exists(kept)) Directory.Move(kept, Path.Combine(oldFolder, keep));
                    }
                    // Rethrown after the rollback, so Patch stops before the patcher entry or the
                    // launcher change.
                    Directory.Move(oldFolder, finalFolder);
                    throw;
                }
                // A failed delete leaves a WelneRex.old-<stamp> folder behind; the new runtime
                // is already in place.
                TryDeleteDirectory(oldFolder); // locked files: harmless leftovers
            }
            else
            {
                // First install: staging simply becomes the runtime folder.
                Directory.Move(stagingFolder, finalFolder);
            }
            log($"Installed {finalFolder}");

            // --- BepInEx patcher (next to BepInEx.Preloader.dll) ---
            var preloaderEntry = At(root, PreloaderEntry);
            // Also creates the BepInEx folder if it is absent, a case CreatedBepInExFolder has
            // already recorded.
            Directory.CreateDirectory(Path.GetDirectoryName(preloaderEntry)!);
            // Copied under a .new name and then swapped in, so a failed copy leaves any existing
            // entry alone.
            files.CopyFile(PreloaderEntrySource, preloaderEntry + ".new");
            // The entry is installed in Doorstop mode too, and the final check and Verify expect
            // it in either mode.
            ReplaceFile(preloaderEntry + ".new", preloaderEntry);
            log($@"Installed BepInEx\patchers\WelneRex\WelneRex.Preloader.dll");

            // --- which of them starts the game ---
            if (withBepInEx)
            {
                // Doorstop's files change only when the runtime stood in front of BepInEx; when
                // BepInEx already runs, they stay as they are.
                if (inFrontOfBepInEx) GiveDoorstopBackToBepInEx(root, config);
                log("BepInEx keeps Doorstop and starts WelneRex from BepInEx\\patchers\\WelneRex. BepInEx's files weren't changed.");
            }
            else
            {
                var doorstopDll = Path.Combine(root, DoorstopDll);
                // winhttp.dll is replaced only when its hash differs from the official one, which
                // includes a missing file (null).
                if (state.DoorstopDllSha != OfficialDoorstopSha)
                {
                    files.CopyFile(DoorstopDll, doorstopDll + ".new");
                    // On a first install, the previous winhttp.dll is already in the backup before
                    // this swap.
                    ReplaceFile(doorstopDll + ".new", doorstopDll);
                    log(state.DoorstopDllSha == null
                        ? "Installed Unity Doorstop 4.3.0 (winhttp.dll)"
                        : "Replaced winhttp.dll with the official Unity Doorstop 4.3.0 build (the old one is in the backup)");
                }
                var iniPath = Path.Combine(root, DoorstopConfig);
                File.WriteAllText(iniPath + ".new", DoorstopIni(), new UTF8Encoding(false));
                ReplaceFile(iniPath + ".new", iniPath);
                log($@"Doorstop now starts {RuntimeTarget}");
            }

            // --- verify ---
            var final = Inspect(root);
            // The launcher test depends on the mode: either Doorstop must start BepInEx, or
            // Doorstop must target the runtime using the official dll.
            var launcherOk = withBepInEx ? final.BepInExRuns
                                         : final.DoorstopIsOurs && final.DoorstopDllSha == OfficialDoorstopSha;
            // Everything has already been written when this throws; the message points to Verify,
            // and no rollback takes place.
            if (!final.Installed || !final.FilesPresent || !final.PreloaderEntryPresent || !launcherOk)
                throw new InvalidOperationException("The install didn't check out afterwards; run Verify for details.");
            log("Done. Start People Playground normally (from Steam). C# mods load from the Mods folder like before.");
        }

        /// <summary>Point doorstop_config.ini back at BepInEx (BepInEx's own loader) and give Doorstop
        /// winhttp.dll back. Uses what Patch backed up when it was installed; falls back to writing the
        /// same doorstop_config.ini Doorstop ships with.</summary>
        void GiveDoorstopBackToBepInEx(string root, InstallConfig config)
        {
            // install.ini stores Backup relative to root, so it is joined back to root here.
            var backup = string.IsNullOrEmpty(config.Backup) ? null : Path.Combine(root, config.Backup);
            var iniPath = Path.Combine(root, DoorstopConfig);
            // The backup is used only when its ini names BepInEx's preloader, meaning it captured
            // BepInEx's own Doorstop setup; any other backup would aim Doorstop elsewhere.
            if (backup != null && File.Exists(Path.Combine(backup, DoorstopConfig)) &&
                NormalizeRel(ReadIni(Path.Combine(backup, DoorstopConfig), "target_assembly")) == NormalizeRel(BepInExPreloader))
            {
                // Each backed-up file is copied to a .restore name and then swapped in; a file
                // missing from the backup is skipped, and the current one stays.
                foreach (var name in new[] { DoorstopConfig, DoorstopDll })
                {
                    var src = Path.Combine(backup, name);
                    if (!File.Exists(src)) continue;
                    File.Copy(src, Path.Combine(root, name + ".restore"), true);
                    ReplaceFile(Path.Combine(root, name + ".restore"), Path.Combine(root, name));
                }
                log($"Gave Doorstop back to BepInEx (its own winhttp.dll and doorstop_config.ini, from {backup})");
            }
            else
            {
                // RuntimeTarget appears only in the target_assembly line of DoorstopIni, so this
                // Replace changes just the target; winhttp.dll is left untouched in this branch.
                File.WriteAllText(iniPath + ".new", DoorstopIni().Replace(RuntimeTarget, BepInExPreloader), new UTF8Encoding(false));
                ReplaceFile(iniPath + ".new", iniPath);
                log($@"Pointed Doorstop back at BepInEx (BepInEx\core\BepInEx.Preloader.dll)");
            }
        }

        /// <summary>
        /// Only reads the folder. It returns one string per problem, each also logged with a
        /// PROBLEM prefix. An empty list means either that everything matched or that nothing is
        /// installed, and the log tells those apart.
        /// </summary>
        internal List<string> Verify(string root, BuildCheck build)
        {
            var problems = new List<string>();
            var state = Inspect(root);
            // A folder with neither runtime files nor a launcher is reported as not installed,
            // instead of as a list of missing files.
            if (!state.FilesPresent && !state.Installed)
            {
                log($"WelneRex is not installed in {root}");
                return problems;
            }
            foreach (var note in DescribeNeighbours(state)) log(note);
            if (state.DoorstopIsOurs)
            {
                log("Started by: Doorstop (winhttp.dll + doorstop_config.ini)");
                if (!state.DoorstopEnabled) problems.Add("Doorstop is disabled in doorstop_config.ini.");
                if (state.DoorstopDllSha == null) problems.Add("winhttp.dll (Unity Doorstop) is missing.");
                else if (state.DoorstopDllSha != OfficialDoorstopSha)
                    problems.Add("winhttp.dll isn't the official Doorstop 4.3.0 build any more.");
                // Detects the older in-front-of-BepInEx layout from install.ini's Chain.
                if (state.BepInExPresent && NormalizeRel(state.Config.Chain) == NormalizeRel(BepInExPreloader))
                    problems.Add("WelneRex sits in front of BepInEx the old way (0.1.x), which stops BepInEx and RE_PPG from starting. Patch again to fix it.");
            }
            else if (state.BepInExRuns && state.PreloaderEntryPresent)
            {
                log(@"Started by: BepInEx (BepInEx\patchers\WelneRex\WelneRex.Preloader.dll)");
            }
            else
            {
                // Reached when Doorstop doesn't target the runtime and BepInEx doesn't start it
                // through the patcher entry.
                problems.Add("Nothing starts WelneRex: doorstop_config.ini's target is " + (state.DoorstopTarget ?? "missing") +
                             (state.BepInExPresent ? " and BepInEx isn't started by it" : "") + ". Something else changed it; Patch again.");
            }

            // BepInEx patcher
            var files = PatcherFiles.Open();
            // When expectedEntry is null, only the presence of the entry is checked.
            var expectedEntry = files.Manifest.FirstOrDefault(m => m.Path == PreloaderEntrySource).Hash;
            var actualEntry = At(root, PreloaderEntry);
            if (!File.Exists(actualEntry)) problems.Add("missing: BepInEx/patchers/WelneRex/WelneRex.Preloader.dll");
            else if (expectedEntry != null && Sha256(actualEntry) != expectedEntry) problems.Add("changed: BepInEx/patchers/WelneRex/WelneRex.Preloader.dll");

            // Runtime files
            foreach (var (rel, hash) in files.Manifest.Where(m => m.Path.StartsWith("WelneRex/", StringComparison.Ordinal)))
            {
                // Manifest paths use forward slashes; they become backslashes here and then this
                // system's separator in At.
                var dest = At(root, rel.Replace('/', '\\'));
                if (!File.Exists(dest)) problems.Add("missing: " + rel);
                else if (Sha256(dest) != hash) problems.Add("changed: " + rel);
            }
            // build is optional; both build checks are skipped when it is null.
            if (build != null && !build.CriticalOk)
                problems.Add("The game's Assembly-CSharp.dll is missing hooks the runtime needs (game updated?).");
            if (build != null && build.Known == null)
                problems.Add("The game's Assembly-CSharp.dll isn't a tested build (game updated?). The runtime will still try if every hook is there.");

            // Runtime log: did the last game run get as far as loading mods?
            var runtimeLog = Path.Combine(root, "WelneRex", "logs", "runtime.log");
            if (File.Exists(runtimeLog))
            {
                // Read with read/write sharing, so the log can be read while the game still has it
                // open.
                var lines = ReadShared(runtimeLog);
                // The last line containing any of the three phrases wins, so the report reflects
                // the most recent outcome written to the log.
                var finished = lines.LastOrDefault(l => l.Contains("legacy C# modding restored") || l.Contains("didn't start") || l.Contains("legacy mods found"));
                log($@"Last game run: {lines.FirstOrDefault()?.Substring(1, 12) ?? "?"} {finished ?? "the runtime started but hasn't finished loading mods"}");
            }
            else log("The game hasn't been started since the install (no runtime log yet).");
            var compat = Path.Combine(root, "WelneRex", "compatibility-report.txt");
            if (File.Exists(compat)) log("Compatibility report from the game: " + compat);

            foreach (var problem in problems) log($"PROBLEM: {problem}");
            if (problems.Count == 0) log("Everything checks out.");
            return problems;
        }

        /// <summary>
        /// Validates the backup before changing anything, then removes the runtime folder and
        /// patcher entry and puts the Doorstop files back. With force and no backup, it removes
        /// only WelneRex's folders and an ini that points at the runtime.
        /// </summary>
        internal void Restore(string root, bool force)
        {
            if (GameIsRunning(root))
                throw new InvalidOperationException("People Playground is running. Close it and try again.");

            var state = Inspect(root);
            // The backup recorded in install.ini wins; only when it is unset or its folder is gone
            // does the newest folder under WelneRex-backup get used.
            var backup = state.Config.Backup is { Length: > 0 } cfgBackup && Directory.Exists(Path.Combine(root, cfgBackup))
                ? Path.Combine(root, cfgBackup)
                : NewestBackup(root);
            // Without force, a missing backup stops Restore before any change is made.
            if (backup == null && !force)
                throw new InvalidOperationException(@"No backup found in " + Path.Combine(root, BackupFolder) +
                    ", so the original Doorstop files can't be put back exactly. Nothing was changed.");

            // Stays null when there is no backup, which selects the ini-only cleanup below.
            List<(string Rel, string Sha)> manifest = null;
            if (backup != null)
            {
                manifest = ReadBackupManifest(backup);
                // Every hash is checked up front, so a damaged backup stops Restore before
                // anything is removed; absent rows have no file to check.
                foreach (var (rel, sha) in manifest.Where(e => e.Sha != "absent"))
                {
                    var path = Path.Combine(backup, rel);
                    if (!File.Exists(path) || Sha256(path) != sha)
                        throw new InvalidOperationException("The backup in " + backup + " is damaged (" + rel + " doesn't match its recorded hash). Nothing was changed.");
                }
            }

            log("Restoring " + root + (backup != null ? " from " + backup : " (no backup: removing WelneRex only)"));

            // Runtime folder.
            var runtime = Path.Combine(root, "WelneRex");
            if (Directory.Exists(runtime))
            {
                var stash = runtime + ".removed-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                // Renaming first frees the WelneRex name even when locked files make the delete
                // fail. At worst a WelneRex.removed-<stamp> folder stays.
                Directory.Move(runtime, stash);
                TryDeleteDirectory(stash);
                log("Removed " + runtime);
            }
            // BepInEx patcher.
            var patcher = At(root, PreloaderEntryFolder);
            if (Directory.Exists(patcher))
            {
                Directory.Delete(patcher, true);
                log(@"Removed BepInEx\patchers\WelneRex");
                // Only folders this install created are pruned, and only when they are empty, so
                // other patchers or a BepInEx added later remain.
                if (state.Config.CreatedBepInExFolder)
                {
                    var patchers = Path.Combine(root, "BepInEx", "patchers");
                    if (Directory.Exists(patchers) && !Directory.EnumerateFileSystemEntries(patchers).Any()) Directory.Delete(patchers);
                    if (Directory.Exists(Path.Combine(root, "BepInEx")) && !Directory.EnumerateFileSystemEntries(Path.Combine(root, "BepInEx")).Any())
                        Directory.Delete(Path.Combine(root, "BepInEx"));
                }
            }
            // Doorstop files.
            if (manifest != null && !state.DoorstopIsOurs)
            {
                // This branch also covers BepInEx mode, where Doorstop starts BepInEx and was
                // never aimed at the runtime.
                log("Doorstop's files aren't WelneRex's (doorstop_config.ini starts " + (state.DoorstopTarget ?? "nothing") + "), so they were left as they are.");
            }
            else if (manifest != null)
            {
                foreach (var (rel, sha) in manifest)
                {
                    var dest = Path.Combine(root, rel);
                    // absent marks a file the install created; deleting it brings back the state
                    // where the file didn't exist.
                    if (sha == "absent")
                    {
                        if (File.Exists(dest)) File.Delete(dest);
                        log($"Removed {rel} (it wasn't there before)");
                        continue;
                    }
                    // Staged to .restore and swapped in, then hashed again against the manifest.
                    File.Copy(Path.Combine(backup, rel), dest + ".restore", true);
                    ReplaceFile(dest + ".restore", dest);
                    // A mismatch stops the loop, so the files listed after it in the manifest stay
                    // as they are.
                    if (Sha256(dest) != sha) throw new InvalidOperationException($"{rel} didn't restore correctly.");
                    log($"Restored {rel}");
                }
            }
            else
            {
                // No backup (older install of it): only remove what points at us.
                var ini = Path.Combine(root, DoorstopConfig);
                // Only an ini still aimed at the runtime is deleted; winhttp.dll is left in place.
                if (File.Exists(ini) && NormalizeRel(ReadIni(ini, "target_assembly") ?? "") == NormalizeRel(RuntimeTarget))
                {
                    File.Delete(ini);
                    log("Removed doorstop_config.ini (it pointed at WelneRex)");
                }
            }
            log($"Restore finished. The backup is kept in {Path.Combine(root, BackupFolder)}; delete it whenever you like.");
        }

        /// <summary>
        /// Makes a folder named with a per-second stamp under WelneRex-backup. It holds copies of
        /// doorstop_config.ini and winhttp.dll plus manifest.txt, one tab-separated name and hash
        /// (or absent) per line. Returns the folder's full path, which Patch stores relative to
        /// root.
        /// </summary>
        string CreateBackup(string root, State state)
        {
            var dir = Path.Combine(root, BackupFolder, DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            // Two backups made in the same second would share a name; this throws instead of
            // mixing them.
            if (Directory.Exists(dir)) throw new IOException("backup folder already exists: " + dir);
            Directory.CreateDirectory(dir);
            var sb = new StringBuilder();
            sb.AppendLine($"# WelneRex backup, made by patcher {Version} on {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine("# name<TAB>sha256 (\"absent\" = the file didn't exist and Restore deletes it)");
            foreach (var name in new[] { DoorstopConfig, DoorstopDll })
            {
                var src = Path.Combine(root, name);
                if (File.Exists(src))
                {
                    File.Copy(src, Path.Combine(dir, name));
                    var sha = Sha256(Path.Combine(dir, name));
                    // Comparing the copy's hash with the source's catches a bad copy before
                    // Restore ever relies on it.
                    if (sha != Sha256(src)) throw new IOException("backup copy of " + name + " doesn't match the original");
                    sb.AppendLine(name + "\t" + sha);
                }
                else sb.AppendLine(name + "\tabsent");
            }
            File.WriteAllText(Path.Combine(dir, "manifest.txt"), sb.ToString(), new UTF8Encoding(false));
            return dir;
        }

        /// <summary>
        /// Skips blank lines, # lines and any line that doesn't split into exactly two tab fields;
        /// for example, winhttp.dll&lt;TAB&gt;absent gives (winhttp.dll, absent).
        /// </summary>
        static List<(string Rel, string Sha)> ReadBackupManifest(string dir) =>
            File.ReadAllLines(Path.Combine(dir, "manifest.txt"))
                .Where(l => l.Length > 0 && l[0] != '#')
                .Select(l => l.Split('\t'))
                .Where(p => p.Length == 2)
                .Select(p => (p[0], p[1]))
                .ToList();

        /// <summary>
        /// The yyyyMMdd-HHmmss stamp sorts chronologically as text, so ordinal descending order
        /// puts the newest backup first; folders without manifest.txt are ignored.
        /// </summary>
        static string NewestBackup(string root)
        {
            var backupRoot = Path.Combine(root, BackupFolder);
            if (!Directory.Exists(backupRoot)) return null;
            return Directory.GetDirectories(backupRoot)
                .Where(d => File.Exists(Path.Combine(d, "manifest.txt")))
                .OrderByDescending(d => d, StringComparer.Ordinal)
                .FirstOrDefault();
        }

        /// <summary>
        /// The ini Patch writes in Doorstop mode; GiveDoorstopBackToBepInEx reuses it with only the
        /// target swapped.
        /// </summary>
        internal static string DoorstopIni() =>
            "# Unity Doorstop 4.3.0 configuration, written by WelneRexPatcher.\r\n" +
            "# Restore with WelneRexPatcher (Restore) to put back what was here before.\r\n" +
            "[General]\r\n" +
            "enabled=true\r\n" +
            "target_assembly=" + RuntimeTarget + "\r\n" +
            "redirect_output_log=false\r\n" +
            "boot_config_override=\r\n" +
            "ignore_disable_switch=false\r\n" +
            "[UnityMono]\r\n" +
            "dll_search_path_override=\r\n" +
            "debug_enabled=false\r\n" +
            "debug_address=127.0.0.1:10000\r\n" +
            "debug_suspend=false\r\n" +
            "[Il2Cpp]\r\n" +
            "coreclr_path=\r\n" +
            "corlib_dir=\r\n";

        /// <summary>
        /// Returns the first key=value line whose key matches case-insensitively, with the value
        /// trimmed and unquoted. Section headers are ignored, so a key matches in any section, and
        /// the result is null when the key is absent. For example, target_assembly =
        /// "BepInEx\core\BepInEx.Preloader.dll" gives the path without its quotes.
        /// </summary>
        static string ReadIni(string path, string key)
        {
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("#") || line.StartsWith(";")) continue;
                var eq = line.IndexOf('=');
                // eq > 0 rejects lines without an equals sign and lines that start with one.
                if (eq > 0 && line.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(eq + 1).Trim().Trim('"');
            }
            return null;
        }

        /// <summary>
        /// "./WelneRex/WelneRex.Runtime.dll" and "WelneRex\WelneRex.Runtime.dll" both
        /// become "welnerex\welnerex.runtime.dll"; null becomes "".
        /// </summary>
        static string NormalizeRel(string p)
        {
            return (p ?? "").Trim().Trim('"').Replace('/', '\\').TrimStart('.', '\\').ToLowerInvariant();
        }


        /// <summary>
        /// File.Replace needs an existing destination, so a missing one gets a plain move instead;
        /// either way, the source name no longer exists afterwards.
        /// </summary>
        static void ReplaceFile(string source, string destination)
        {
            if (File.Exists(destination)) File.Replace(source, destination, null);
            else File.Move(source, destination);
        }

        /// <summary>
        /// Joins a Windows relative path to the game root with this system's separator.
        /// </summary>
        static string At(string root, string rel) => Path.Combine(root, rel.Replace('\\', Path.DirectorySeparatorChar));

        /// <summary>
        /// Swallows every failure; callers have already moved the folder off its working name, so a
        /// leftover doesn't block the next install.
        /// </summary>
        static void TryDeleteDirectory(string dir)
        {
            try { Directory.Delete(dir, true); } catch { }
        }

        /// <summary>
        /// Splitting drops empty lines, so the first element is the first non-empty line of the
        /// log.
        /// </summary>
        static string[] ReadShared(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(fs))
                return reader.ReadToEnd().Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Lowercase hex without dashes, the same form OfficialDoorstopSha and the backup manifest
        /// use, since comparisons are plain string equality.
        /// </summary>
        internal static string Sha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }
    }
}
