/*
 * Keeps RE_PPG's mod runtime from starting while WelneRex loads mods. Watch checks the install
 * folders, then checks every loaded assembly and each one loaded later. When RE_PPG's runtime
 * assembly appears, Check patches its Start methods with StartPrefix. The prefix reads Runtime's
 * Active, Failed and StoodDown flags to decide whether to let the start run, or to skip it and
 * keep its method and arguments. Resume later replays that kept call.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace WelneRex
{
    /// <summary>
    /// RE_PPG can be installed alongside WelneRex. Both load C# mods, so
    /// without this every C# mod would load twice. WelneRex patches the
    /// start of RE_PPG's mod runtime and holds it while WelneRex loads the
    /// mods. If WelneRex doesn't start, the held runtime is started late.
    /// If the start method can't be found, WelneRex stands down this session.
    /// </summary>
    static class RePpg
    {
        private const string LoaderAssembly = "RE_PPG.Loader";
        private const string RuntimeAssembly = "RE_PPG.Runtime";
        private const string EntryType = "RePpg.Mods.RuntimeEntry";

        internal static bool Present { get; private set; }
        internal static bool Paused { get; private set; }
        private static bool watching;
        private static bool runtimeSeen;
        private static MethodBase heldStart;
        private static object[] heldArguments;
        private static Action heldShutdown;
        /// <summary>
        /// Set by Resume before it replays the held start, so the replay passes through the prefix
        /// instead of being held again; it is never cleared.
        /// </summary>
        private static bool resuming;

        internal const string PausedNotice =
            "RE_PPG is installed too. WelneRex is loading your C# mods, so RE_PPG's mod loader is off to stop mods loading twice. RE_PPG's updater (F10) still works.";

        internal const string ResumedNotice =
            "RE_PPG is installed too. WelneRex couldn't start on this game version, so RE_PPG is loading your mods instead.";

        internal const string StoodDownNotice =
            "RE_PPG is installed too, and this version of it couldn't be paused, so WelneRex is off this session and RE_PPG is loading your mods. Get the newest WelneRex Patcher to fix this.";

        internal static void Watch()
        {
            if (watching) return;
            watching = true;
            try
            {
                var root = Bootstrap.GameRoot;
                // Counts as present only when the loader DLL exists and neither flag file is
                // there; Check can still set Present later when RE_PPG's assemblies actually load.
                Present = File.Exists(Path.Combine(root, "BepInEx", "plugins", "RE_PPG", "RE_PPG.Loader.dll"))
                    && !File.Exists(Path.Combine(root, "RE_PPG", "disable-runtime.flag"))
                    && !File.Exists(Path.Combine(root, "RE_PPG", "installer-transaction.json"));
                if (Present) Log.Info("RE_PPG is installed in this game; WelneRex loads C# mods and keeps RE_PPG's mod runtime off");
            }
            catch (Exception ex) { Log.Warn("could not look for RE_PPG: " + ex.Message); }

            // Subscribing before scanning means an assembly loaded between the two steps is still
            // seen; runtimeSeen keeps one that shows up in both from being patched twice.
            AppDomain.CurrentDomain.AssemblyLoad += (sender, args) => Check(args.LoadedAssembly);
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                Check(assembly);
        }

        private static void Check(Assembly assembly)
        {
            string name;
            try { name = assembly.GetName().Name; }
            catch { return; }
            if (name == LoaderAssembly) Present = true;
            if (name != RuntimeAssembly || runtimeSeen) return;

            runtimeSeen = true;
            Present = true;
            try
            {
                // GetType with false returns null for a missing type, so the chain yields null;
                // every public static Start returning Action is patched, whatever its parameters.
                var starts = assembly.GetType(EntryType, false)?
                    .GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .Where(m => m.Name == "Start" && m.ReturnType == typeof(Action)).ToList();
                if (starts == null || starts.Count == 0)
                    throw new MissingMethodException(EntryType + ".Start returning Action");

                // A separate Harmony id keeps this patch apart from the main one, so
                // Runtime.StandDown's UnpatchSelf leaves it in place, and the prefix then lets
                // RE_PPG start because StoodDown is set.
                var harmony = new Harmony(Runtime.HarmonyId + ".reppg");
                var prefix = new HarmonyMethod(typeof(RePpg).GetMethod(nameof(StartPrefix), BindingFlags.NonPublic | BindingFlags.Static));
                foreach (var start in starts)
                    harmony.Patch(start, prefix);
            }
            catch (Exception ex)
            {
                Log.Error("RE_PPG's mod runtime can't be kept off (newer RE_PPG?); WelneRex stands down this session so mods don't load twice", ex);
                // If StandDown refuses because mods are already loading, no notice is shown and
                // WelneRex keeps running with RE_PPG's start unpatched.
                if (Runtime.StandDown()) Runtime.Notify(StoodDownNotice);
            }
        }

        /// <summary>Holds RE_PPG's runtime start unless WelneRex isn't
        /// going to load mods. The shutdown hook handed back in __result calls
        /// the held runtime's own shutdown once it has been started late.</summary>
        private static bool StartPrefix(MethodBase __originalMethod, object[] __args, ref Action __result)
        {
            if (resuming) return true;
            // Before Runtime.Apply runs, Failed is still false, so the start is held once game
            // calls are ready; a failed Apply leaves Failed set, so later starts go through.
            if (!Runtime.Active && (Runtime.StoodDown || Runtime.Failed || !Bootstrap.GameCallsReady))
            {
                Log.Info("WelneRex isn't going to load mods, so RE_PPG's mod runtime starts as usual");
                return true;
            }
            Paused = true;
            heldStart = __originalMethod;
            heldArguments = __args == null ? null : __args.ToArray();
            // The caller gets this wrapper as its shutdown hook; it does nothing until Resume
            // stores the real hook from the late start.
            __result = () => { heldShutdown?.Invoke(); };
            // The last Action argument is invoked as if the runtime had started; a throw from it
            // is only logged, and the start stays held.
            try { __args?.OfType<Action>().LastOrDefault()?.Invoke(); }
            catch (Exception ex) { Log.Warn("RE_PPG's start confirmation failed: " + ex.Message); }
            // When WelneRex isn't active yet, Runtime.Apply shows this notice once it succeeds.
            if (Runtime.Active) Runtime.Notify(PausedNotice);
            Log.Info("kept RE_PPG's mod runtime from starting (its plugin and updater still run)");
            return false;
        }

        /// <summary>
        /// Starts RE_PPG's held mod runtime late. From then on the prefix lets
        /// every start through.
        /// </summary>
        internal static void Resume()
        {
            if (!Paused || heldStart == null) return;
            Paused = false;
            resuming = true;
            try
            {
                // Invoking the patched method goes through StartPrefix, which lets it run because
                // resuming is set; a result that isn't an Action leaves heldShutdown null.
                heldShutdown = heldStart.Invoke(null, heldArguments) as Action;
                Runtime.Notify(ResumedNotice);
                Log.Warn("WelneRex didn't start, so RE_PPG's mod runtime was started after all");
            }
            catch (Exception ex) { Log.Error("starting RE_PPG's mod runtime late failed", ex); }
        }
    }
}
