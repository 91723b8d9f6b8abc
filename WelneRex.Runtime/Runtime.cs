/*
 * Starts WelneRex's hooks for the loaded game assembly and records the outcome in the Active,
 * Failed and StoodDown flags that other code reads. Apply resolves every hook target and checks
 * the build by its MVID before it patches anything. It then registers the legacy mod loader and
 * marks itself active, or stops with a compatibility report and a notice. StandDown undoes that
 * work when another loader takes over. Notify queues in-game messages, and ShowNotices shows them
 * either at once or from a postfix on the background item loader's Start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;

namespace WelneRex
{
    /// <summary>
    /// Wires Harmony hooks into the game by name rather than by byte offset. The same binary therefore
    /// works on any build that still has the types and fields involved. If a required hook fails to
    /// resolve, the game has changed, and the runtime refuses to start instead of guessing.
    /// </summary>
    static class Runtime
    {
        internal const string HarmonyId = "redux.legacy.csharp";
        internal static bool Active { get; private set; }
        internal static bool Failed { get; private set; }
        internal static bool StoodDown { get; private set; }

        private static Harmony harmony;
        /// <summary>
        /// Messages waiting to be shown, guarded by a lock on the list itself because Notify and
        /// ShowNotices both change it.
        /// </summary>
        private static readonly List<string> pendingNotices = new List<string>();
        /// <summary>
        /// Keeps the BackgroundItemLoader.Start postfix from being added more than once.
        /// </summary>
        private static bool noticeHooked;

        internal static void Apply(Assembly game)
        {
            Failed = true; // until everything below succeeds
            // A stand-down before Apply leaves Failed true and Active false, which also makes
            // RePpg's prefix let RE_PPG start.
            if (StoodDown)
            {
                Log.Info("not starting: another mod loader has the mods this session");
                return;
            }

            // Remove files that don't belong to the release from Dragon Ball Redux's bundle folders.
            ReduxBundles.CleanAll();

            var mvid = game.ManifestModule.ModuleVersionId;
            // A null build means the MVID isn't in the known list; the run can still go on below.
            var build = KnownBuilds.FindByMvid(mvid);
            Log.Info(build != null
                ? string.Format("game build {0} (MVID {1})", build.Label, mvid)
                : string.Format("game build not in this release's list (MVID {0})", mvid));

            // Resolve everything first. A critical hook that can't be found stops the runtime before any patching.
            var resolved = new List<(HookTargets.Target target, MethodBase method)>();
            var missing = new List<HookTargets.Target>();
            foreach (var target in HookTargets.All)
            {
                MethodBase method = null;
                try { method = Hooks.Resolve(game, target); }
                catch (Exception ex) { Log.Warn("hook " + target.Id + ": " + ex.Message); }
                // A throw from Resolve is logged and the target counts as missing, the same as a
                // null result.
                if (method == null) { missing.Add(target); continue; }
                resolved.Add((target, method));
            }

            var criticalMissing = missing.Where(t => t.Critical).ToList();
            // For an unknown build, stop if strict checking is on or a required hook is missing.
            // With strict off and every required hook found, the run continues and a report is
            // written later.
            if (build == null)
            {
                if (Bootstrap.Config.StrictBuildCheck || criticalMissing.Count > 0)
                {
                    WriteReport(mvid, missing, "not started: unknown game build"
                        + (criticalMissing.Count > 0 ? " and required hooks are missing" : " (strict build check is on)"));
                    Notify("WelneRex didn't start: People Playground updated. Run WelneRexPatcher again (see WelneRex\\compatibility-report.txt).");
                    return;
                }
            }
            // Only a known build can reach this with required hooks missing, since the
            // unknown-build case has already returned above.
            if (criticalMissing.Count > 0)
            {
                WriteReport(mvid, missing, "not started: required hooks are missing");
                Notify("WelneRex didn't start: this game build is missing parts it needs. See WelneRex\\compatibility-report.txt.");
                return;
            }

            harmony = new Harmony(HarmonyId);
            Log.Info("Harmony " + typeof(Harmony).Assembly.GetName().Version + " from "
                + SafeLocation(typeof(Harmony).Assembly));

            if (Bootstrap.StartedByBepInEx) LogBepInEx();

            var failed = new List<string>();
            // A failing optional hook is recorded and the remaining hooks are still applied.
            foreach (var (target, method) in resolved)
            {
                try
                {
                    Hooks.Apply(harmony, target, method);
                    Log.Info("hooked " + target.Type + "." + target.Method + " (" + target.Id + ")");
                }
                catch (Exception ex)
                {
                    Log.Error("hook " + target.Id + " failed", ex);
                    failed.Add(target.Id);
                    if (target.Critical)
                    {
                        // Hooks applied earlier in this loop are removed, so a failed start leaves
                        // the game unpatched; Active stays false and Failed stays true.
                        harmony.UnpatchSelf();
                        WriteReport(mvid, missing, "not started: hook " + target.Id + " failed: " + ex.Message);
                        Notify("WelneRex didn't start (hook " + target.Id + " failed). See WelneRex\\logs\\runtime.log.");
                        return;
                    }
                }
            }

            try
            {
                // A failure here doesn't stop the start; it is only recorded as assembly.load.
                Hooks.ApplyAssemblyLoadHooks(harmony);
            }
            catch (Exception ex)
            {
                Log.Error("assembly load hooks failed; old DLLs that mods load themselves won't be updated", ex);
                failed.Add("assembly.load");
            }

            // The loader is registered before Active is set; StandDown removes it from the same
            // registry.
            ModLoaderRegistry.AddLoader(LegacyModLoader.Instance);

            Active = true;
            Failed = false;
            // RePpg's prefix only shows this notice when Active is already true, so a start held
            // before Apply finished gets its notice here.
            if (RePpg.Paused) Notify(RePpg.PausedNotice);
            // Missing optional hooks are added after the patching loop, so the verdict lists them
            // after the hooks that failed, e.g. "running with problems: a, b (missing)".
            foreach (var t in missing) failed.Add(t.Id + " (missing)");
            // A report is written for an unknown build even when every hook worked, and for any
            // problem on a known build.
            if (build == null || failed.Count > 0)
                WriteReport(mvid, missing, failed.Count == 0
                    ? "running on an untested game build; every hook resolved"
                    : "running with problems: " + string.Join(", ", failed));
            if (build == null)
                Notify("WelneRex is running on a game build it wasn't tested with. If mods misbehave, run WelneRexPatcher again.");
            Log.Info("legacy C# modding restored" + (failed.Count > 0
                ? " (with problems: " + string.Join(", ", failed) + ")" : ""));
        }

        private static void WriteReport(Guid mvid, List<HookTargets.Target> missing, string verdict)
        {
            try
            {
                var report = new StringBuilder();
                report.AppendLine("WelneRex compatibility report");
                report.AppendLine("Written: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                report.AppendLine("Game Assembly-CSharp MVID: " + mvid);
                report.AppendLine("Runtime: " + typeof(Runtime).Assembly.GetName().Version);
                report.AppendLine("Verdict: " + verdict);
                report.AppendLine();
                // Every target is listed: one in the missing list shows as MISSING and any other
                // as ok, so the report also shows what did resolve.
                foreach (var t in HookTargets.All)
                {
                    var gone = missing.Contains(t);
                    report.AppendLine((gone ? "MISSING" : "ok     ") + " " + t.Type + "." + t.Method
                        + (t.Critical ? " [required]" : "") + " - " + t.Purpose);
                }
                File.WriteAllText(Path.Combine(Bootstrap.OwnFolder, "compatibility-report.txt"), report.ToString());
                Log.Warn("compatibility report written: " + verdict);
            }
            catch (Exception ex) { Log.Error("could not write the compatibility report", ex); }
        }

        /// <summary>
        /// Turns WelneRex off for this session so another loader can load the
        /// mods. It removes WelneRex's hooks and its mod loader. The request is
        /// refused once C# mods have started loading.
        /// </summary>
        internal static bool StandDown()
        {
            // Once C# mods are loading the request is refused and false is returned, so callers
            // such as RePpg don't show the stood-down notice.
            if (LegacyPipeline.LoadedThisSession || LegacyPipeline.IsLoading)
            {
                Log.Error("asked to stand down after C# mods started loading; staying on");
                return false;
            }
            // Set even when WelneRex isn't active, so a later Apply returns at its first check.
            StoodDown = true;
            if (!Active)
            {
                Log.Warn("WelneRex won't start this session; C# mods are left to the other loader");
                return true;
            }
            try
            {
                // UnpatchSelf removes only patches under this Harmony id; the separate notice and
                // RE_PPG patches stay.
                harmony?.UnpatchSelf();
                ModLoaderRegistry.Registry.Remove(LegacyModLoader.Instance);
            }
            catch (Exception ex) { Log.Error("standing down didn't finish cleanly", ex); }
            Active = false;
            Log.Warn("WelneRex stood down for this session; C# mods are left to the other loader");
            return true;
        }

        internal static void LogBepInEx()
        {
            try
            {
                var chainloader = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType("BepInEx.Bootstrap.Chainloader", false))
                    .FirstOrDefault(t => t != null);
                // Both values are read by reflection from BepInEx's chainloader; a missing piece
                // is logged as null or "?" instead of throwing.
                var initialized = chainloader?.GetField("_initialized", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null);
                var infos = chainloader?.GetProperty("PluginInfos", BindingFlags.Static | BindingFlags.Public)?.GetValue(null, null) as System.Collections.IDictionary;
                Log.Info("BepInEx chainloader: " + (chainloader == null ? "not loaded"
                    : "initialised=" + (initialized != null ? initialized.ToString() : null)
                      + ", plugins=" + (infos == null ? "?" : string.Join(", ", infos.Keys.Cast<object>())))
                    + "; UnityEngine.CoreModule from " + SafeLocation(typeof(UnityEngine.Application).Assembly));
            }
            catch (Exception ex) { Log.Warn("could not read BepInEx's state: " + ex.Message); }
        }

        private static string SafeLocation(Assembly assembly)
        {
            // An assembly loaded from memory has an empty Location, which is reported as "memory".
            try { return string.IsNullOrEmpty(assembly.Location) ? "memory" : assembly.Location; }
            catch { return "?"; }
        }

        /// <summary>
        /// Logs a message and shows it in the game. If no notification controller
        /// exists yet, the message is held until the background item loader has
        /// started. A message that is already waiting is not queued twice.
        /// </summary>
        internal static void Notify(string message)
        {
            Log.Warn(message);
            // Duplicates are only dropped while the message is still pending; once ShowNotices has
            // cleared the queue, the same text can be queued again.
            lock (pendingNotices) { if (pendingNotices.Contains(message)) return; pendingNotices.Add(message); }
            if (Log.UnityReady && UnityEngine.Object.FindObjectOfType<NotificationControllerBehaviour>() != null)
            {
                ShowNotices();
                return;
            }
            if (noticeHooked) return;
            noticeHooked = true;
            try
            {
                // If Start can't be found the messages stay queued, and noticeHooked stops later
                // calls from trying again.
                var start = AccessTools.Method(typeof(BackgroundItemLoader), "Start");
                if (start != null)
                    new Harmony(HarmonyId + ".notice").Patch(start, postfix: new HarmonyMethod(
                        typeof(Runtime).GetMethod(nameof(ShowNotices), BindingFlags.NonPublic | BindingFlags.Static)));
            }
            catch (Exception ex) { Log.Warn("could not schedule the in-game notice: " + ex.Message); }
        }

        internal static void ShowNotices()
        {
            List<string> messages;
            // The queue is copied and cleared under the lock and the dialogs are shown outside it;
            // each is wrapped at 80 columns, and one that fails doesn't stop the rest.
            lock (pendingNotices) { messages = pendingNotices.ToList(); pendingNotices.Clear(); }
            foreach (var message in messages)
            {
                try { DialogBoxManager.Notification(Warnings.Wrap(message, 80)); }
                catch (Exception ex) { Log.Warn("could not show the in-game notice: " + ex.Message); }
            }
        }
    }
}
