using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace WelneRex
{
    /// <summary>Entry points used when BepInEx starts the runtime instead of Doorstop.</summary>
    public static class BepInExEntry
    {
        public static void Start()
        {
            // Set before starting, so Bootstrap.Start skips GamePreload and Chain.
            Bootstrap.StartedByBepInEx = true;
            Doorstop.Entrypoint.Start();
        }

        public static void GamePatched()
        {
            Bootstrap.GameCallsReady = true;
        }
    }

    public static class GameEntry
    {
        public static void Ready()
        {
            Bootstrap.GameReady();
        }
    }

    internal static class Bootstrap
    {
        internal static bool StartedByBepInEx;

        /// <summary>Set once a patched game assembly is in place.</summary>
        internal static bool GameCallsReady;

        /// <summary>
        /// started makes a second call to Start a no-op. applied makes the runtime go on once,
        /// whichever path sees the game assembly first.
        /// </summary>
        private static bool started;
        private static bool applied;

        internal static string GameRoot { get; private set; }
        internal static string OwnFolder { get; private set; }
        internal static InstallConfig Config { get; private set; }

        internal static void Start()
        {
            if (started)
            {
                return;
            }
            started = true;

            // Log.Init and FindGameRoot both use OwnFolder, so it must be set first.
            OwnFolder = Path.GetDirectoryName(typeof(Bootstrap).Assembly.Location);
            GameRoot = FindGameRoot();
            Log.Init(Path.Combine(OwnFolder, "logs"));
            Log.Info("WelneRex runtime " + typeof(Bootstrap).Assembly.GetName().Version
                + " starting in " + GameRoot + " (started by "
                + (StartedByBepInEx ? "BepInEx" : "Doorstop") + ")");

            // Read before Chain, and before any compiler request reads Config.AllowHighRiskCode.
            Config = InstallConfig.Read(Path.Combine(OwnFolder, InstallConfig.FileName));

            // Hooked before anything below loads, so shared libraries and DLLs beside the runtime
            // resolve.
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
            RePpg.Watch();

            // After a successful preload nothing is applied here. No load hook is added either;
            // the runtime waits for the game to call GameEntry.Ready.
            Assembly game = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(IsGameAssembly);
            if (game != null)
            {
                OnGameAssembly(game);
            }
            else if (!StartedByBepInEx)
            {
                // the game assembly is not loaded yet: load a patched copy of
                // it ourselves
                GamePreload.Run();
                if (!GameCallsReady)
                {
                    // no patched copy was loaded; apply the runtime once Unity
                    // loads the game assembly
                    AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
                }
            }

            // Chaining runs only when Doorstop started us, and only after the game assembly has
            // been handled above.
            if (!StartedByBepInEx)
            {
                Chain();
            }
        }

        /// <summary>
        /// Called by the game through GameEntry.Ready; applies the runtime if
        /// the game assembly is loaded and the runtime has not been applied yet.
        /// </summary>
        internal static void GameReady()
        {
            if (applied)
            {
                return;
            }
            Assembly game = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(IsGameAssembly);
            if (game != null)
            {
                OnGameAssembly(game);
            }
        }

        private static bool IsGameAssembly(Assembly a)
        {
            try
            {
                // An assembly whose name cannot be read never counts as the game.
                return a.GetName().Name == "Assembly-CSharp";
            }
            catch
            {
                return false;
            }
        }

        private static void OnAssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            if (!IsGameAssembly(args.LoadedAssembly))
            {
                return;
            }
            // Unhook first so a later Assembly-CSharp load does no further work here.
            AppDomain.CurrentDomain.AssemblyLoad -= OnAssemblyLoad;
            OnGameAssembly(args.LoadedAssembly);
        }

        private static void OnGameAssembly(Assembly game)
        {
            if (applied)
            {
                return;
            }
            // Set before trying, so a failed apply is never retried.
            applied = true;
            try
            {
                ApplyRuntime(game);
            }
            catch (Exception e)
            {
                Log.Error("could not start the legacy mod runtime; the game will run without C# mods", e);
            }
            // Also reached after a failed apply, since Runtime.Active decides, not the exception.
            if (!Runtime.Active)
            {
                RePpg.Resume();
            }
        }

        // Kept out of OnGameAssembly so a type that fails to load while this
        // method is JIT-compiled ends up in the catch there.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ApplyRuntime(Assembly game)
        {
            Runtime.Apply(game);
        }

        /// <summary>
        /// Libraries that resolve to an already loaded copy when there is one,
        /// so only one of each ends up in the domain.
        /// </summary>
        private static readonly string[] Shared =
        {
            "0Harmony",
            "MonoMod.Utils",
            "MonoMod.RuntimeDetour",
            "Mono.Cecil",
        };

        private static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            try
            {
                string name = new AssemblyName(args.Name).Name;
                // A request for this runtime's own name gets the copy already running, not a
                // second load from disk.
                if (name == typeof(Bootstrap).Assembly.GetName().Name)
                {
                    return typeof(Bootstrap).Assembly;
                }
                foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Only names listed in Shared reuse a loaded copy. Dynamic assemblies are
                    // skipped.
                    if (!loaded.IsDynamic && Array.IndexOf(Shared, name) >= 0 && loaded.GetName().Name == name)
                    {
                        return loaded;
                    }
                }
                string beside = Path.Combine(OwnFolder, name + ".dll");
                // Anything else is looked for only beside the runtime. Null lets the load fail as
                // it would without this handler.
                return File.Exists(beside) ? Assembly.LoadFrom(beside) : null;
            }
            catch
            {
                // Any error here means "not found".
                return null;
            }
        }

        /// <summary>
        /// Start the Doorstop target named in the install config by calling its
        /// Doorstop.Entrypoint.Start(), with DOORSTOP_INVOKE_DLL_PATH pointing
        /// at it for the duration of the call.
        /// </summary>
        private static void Chain()
        {
            string target = Config.Chain;
            if (string.IsNullOrWhiteSpace(target))
            {
                return;
            }
            try
            {
                // Path.Combine keeps an absolute config path as given; a relative one is taken
                // from the game root.
                string full = Path.GetFullPath(Path.Combine(GameRoot, target.Replace('\\', Path.DirectorySeparatorChar)));
                if (!File.Exists(full))
                {
                    Log.Warn("chained Doorstop target is missing: " + target);
                    return;
                }
                Assembly other = Assembly.LoadFrom(full);
                Type entry = other.GetType("Doorstop.Entrypoint", false);
                // Only a parameterless static Start counts, public or not.
                MethodInfo start = entry?.GetMethod("Start", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (start == null)
                {
                    Log.Warn("chained Doorstop target has no Doorstop.Entrypoint.Start(): " + target);
                    return;
                }
                Log.Info("starting chained Doorstop target " + target);
                // The variable points at the chained target only for this call. The previous value
                // is restored even if Start throws; restoring null removes the variable.
                string previous = Environment.GetEnvironmentVariable("DOORSTOP_INVOKE_DLL_PATH");
                Environment.SetEnvironmentVariable("DOORSTOP_INVOKE_DLL_PATH", full);
                try
                {
                    start.Invoke(null, null);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("DOORSTOP_INVOKE_DLL_PATH", previous);
                }
            }
            catch (Exception e)
            {
                Log.Error("chained Doorstop target " + target + " failed", e);
            }
        }

        /// <summary>
        /// The folder holding People Playground_Data: the current directory if
        /// it has one, else the nearest folder up from our own that does.
        /// </summary>
        private static string FindGameRoot()
        {
            try
            {
                string here = Directory.GetCurrentDirectory();
                if (Directory.Exists(Path.Combine(here, "People Playground_Data")))
                {
                    return here;
                }
            }
            catch
            {
            }
            // GetDirectoryName returns null at the root, which ends the walk.
            for (string folder = OwnFolder; !string.IsNullOrEmpty(folder); folder = Path.GetDirectoryName(folder))
            {
                if (Directory.Exists(Path.Combine(folder, "People Playground_Data")))
                {
                    return folder;
                }
            }
            // No game folder found anywhere: paths built from this root simply won't exist, and
            // the callers return early.
            return Directory.GetCurrentDirectory();
        }
    }
}
