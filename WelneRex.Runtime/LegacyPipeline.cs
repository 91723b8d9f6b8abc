/*
 * Finds legacy C# mods among subscribed Steam Workshop items and under the local Mods folder. It
 * compiles each one, or reuses a cached assembly, loads the assembly, and then raises the game's
 * mod-loaded events. LoadAll drives LoadSteps as a coroutine. Each mod goes through
 * ModLoader.LoadModAt, then CompileMod inside a BackgroundItemLoader task, then
 * ProcessModCompilationResult, which records the loaded script in ModLoader.ModScripts. LoadSteps
 * clears the ModLoader collections at the start of a run. Invoke, ApplyModifications,
 * InstantiateBackgroundScripts, UnloadAll and Recompile then work on that state. WorkshopActives
 * keeps the active Workshop ids in a plain file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Steamworks.Ugc;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace WelneRex
{
    /// <summary>
    /// Finds, verifies, compiles and activates every legacy C# mod, then tells the game they are
    /// loaded. Nothing here touches the native assets.
    /// </summary>
    internal static class LegacyPipeline
    {
        /// <summary>Set once the pipeline has finished compiling and signalling legacy mods this run.</summary>
        internal static bool LoadedThisSession { get; private set; }

        /// <summary>True while the background loader is still working on legacy mods.</summary>
        internal static bool IsLoading => loadingOwner;

        /// <summary>
        /// Holds the MonoBehaviour that LoadAll was given, and is cleared when the run ends.
        /// IsLoading reads it through Unity's object-to-bool conversion, so a destroyed owner also
        /// reads as not loading.
        /// </summary>
        private static MonoBehaviour loadingOwner;

        /// <summary>A manifest with a <c>Scripts</c> array is legacy C#; manifests without one belong to native assets.</summary>
        internal static bool IsLegacyManifest(string path)
        {
            try
            {
                // A missing file, an unreadable file or malformed JSON lands in the catch below
                // and counts as not legacy.
                JObject json = JObject.Parse(File.ReadAllText(path));

                // All three checks must pass. For example, {"Scripts":[],"EntryPoint":"A.B"} gives
                // false because the array is empty, and a Scripts value that is a string rather
                // than an array also gives false.
                return json["Scripts"] is JArray scripts && scripts.Count > 0 && json["EntryPoint"] != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Unity runs this as a coroutine and waits on each value yielded from LoadSteps. The
        /// completion signals below run whether LoadSteps finishes or throws.
        /// </summary>
        internal static IEnumerator LoadAll(MonoBehaviour owner)
        {
            // A second call does nothing if a run already finished this session, if one is still
            // in progress, or if Runtime is inactive.
            if (LoadedThisSession || loadingOwner || !Runtime.Active)
            {
                yield break;
            }

            loadingOwner = owner;

            var watch = Stopwatch.StartNew();

            Log.Info("loading legacy C# mods");

            // The steps are advanced by hand because C# does not allow a yield return inside a try
            // block that has a catch clause. MoveNext sits inside the try and the yield sits
            // outside it.
            IEnumerator steps = LoadSteps();

            while (true)
            {
                object current;

                try
                {
                    if (!steps.MoveNext())
                    {
                        break;
                    }

                    current = steps.Current;
                }
                catch (Exception e)
                {
                    // One mod must never take the whole pipeline out; continue with what we have.
                    Log.Error("loading legacy mods stopped early", e);

                    // The step that threw may have left the status overlay visible.
                    BackgroundItemLoaderStatusBehaviour.Hide();

                    break;
                }

                yield return current;
            }

            // This is set after an early stop too, so a partial load still counts as this
            // session's load and LoadAll will not run again.
            LoadedThisSession = true;
            loadingOwner = null;

            // LoadedMods counts the mods found and ModScripts counts those whose assembly actually
            // loaded, so the two numbers can differ.
            Log.Info($"{ModLoader.LoadedMods.Count} legacy mods found, " +
                     $"{ModLoader.ModScripts.Count} loaded, in {watch.Elapsed.TotalSeconds:0.0}s");

            ModLoader.InvokeModListChange();
            ModificationManager.InvokeOnLoad();
            ModLoaderRegistry.OnModLoaded.Invoke();

            // The notice is shown only when a notification controller exists in the current scene.
            if (UnityEngine.Object.FindObjectOfType<NotificationControllerBehaviour>())
            {
                NotificationControllerBehaviour.Show(
                    "Mod compilation complete, make sure to restart the map to apply activated mods!");
            }

            Runtime.ShowNotices();

            if (Bootstrap.StartedByBepInEx)
            {
                Runtime.LogBepInEx();
            }

            Warnings.ShowFirstRunNotice();
        }

        /// <summary>
        /// Workshop mods are handled first and local mods second. Every yielded value is a
        /// background task that the caller's coroutine waits on before the next step.
        /// </summary>
        private static IEnumerator LoadSteps()
        {
            // These are cleared so that a later run does not keep entries from an earlier one.
            ModLoader.alreadyInitialisedMods.Clear();
            ModLoader.LoadedMods.Clear();
            ModLoader.ModScripts.Clear();

            // This must come before any compile, because TryCompileMod asks TrustCache.IsTrusted
            // when it builds the request.
            TrustCache.Load();

            if (SteamworksInitialiser.IsInitialised)
            {
                var subscriptions = new List<Item>();

                // The lambda replaces the captured list, and the assignment below reads it only
                // after the coroutine has waited on this task.
                yield return BackgroundItemLoader.DoAsyncTask(async () =>
                {
                    subscriptions = await Workshop.LoadSubscriptionList();
                }, "Steam Workshop", "Retrieving list", null);

                LoadedWorkshopSubscriptions.Mods = subscriptions;

                // The same list is also written by reflection into a type of that name in the
                // game's assembly. If the type or its field is missing, the null-conditional calls
                // skip the write without an error.
                typeof(CatalogBehaviour).Assembly.GetType("LoadedWorkshopSubscriptions", false)
                    ?.GetField("Mods")?.SetValue(null, subscriptions);

                // The active ids are read once, before the loop, and used for every Workshop item
                // below.
                HashSet<string> activeWorkshopIds = WorkshopActives.Read();

                foreach (Item item in subscriptions)
                {
                    // Failed lookups, unsubscribed items, banned items and items without the
                    // "Mods" tag are ignored.
                    if (item.Result != Steamworks.Result.OK || !item.IsSubscribed || item.IsBanned ||
                        !item.HasTag("Mods"))
                    {
                        continue;
                    }

                    // If the download cannot be started, an item that is already installed goes on
                    // with its current files. Only an item that is not installed at all is
                    // skipped.
                    if (!item.IsInstalled || item.NeedsUpdate)
                    {
                        if (!item.Download(false))
                        {
                            Debug.LogWarning($"Could not start downloading {item.Title}");

                            if (!item.IsInstalled)
                            {
                                continue;
                            }
                        }
                        else
                        {
                            yield return Workshop.DownloadWorkshopItem(item);
                        }
                    }
                    else if (item.IsDownloading || item.IsDownloadPending)
                    {
                        // If a download is already running, the coroutine waits for it instead of
                        // starting another.
                        yield return Workshop.DownloadWorkshopItem(item);
                    }

                    // A null directory becomes "", so the path is just "mod.json", relative to the
                    // working directory.
                    string manifest = Path.Combine(item.Directory ?? "", "mod.json");

                    if (!File.Exists(manifest))
                    {
                        Debug.LogWarning($"Meta file for {item.Title} does not exist");

                        continue;
                    }

                    // Native assets do not need the loader; the game reads them itself.

                    if (!IsLegacyManifest(manifest))
                    {
                        continue;
                    }

                    ModMetaData meta = null;

                    // The metadata is parsed inside a background task, and the coroutine waits for
                    // it to finish before meta is read.
                    yield return BackgroundItemLoader.DoAsyncTask(async () =>
                    {
                        meta = ModLoader.LoadModAt(manifest);

                        await Task.Delay(16);
                    }, item.Title, "Parsing metadata", null);

                    // No metadata means the mod is skipped entirely and is never compiled.
                    if (meta == null)
                    {
                        continue;
                    }

                    meta.FromWorkshop = true;
                    // The item id is stored as a string, and that is the form compared against the
                    // lines of the externalactives file below.
                    meta.UGCIdentity = item.Id.ToString();

                    (ModCompilationResult result, ModScript script) compiled = default;

                    // The compile runs inside the task and its tuple is captured here. Loading the
                    // assembly is left to ProcessModCompilationResult, which runs after the
                    // coroutine resumes.
                    yield return BackgroundItemLoader.DoAsyncTask(async () =>
                    {
                        await Task.Yield();

                        compiled = CompileMod(meta);
                    }, item.Title, "Processing", ModLoader.GetThumbnail(meta));

                    ProcessModCompilationResult(compiled, meta);

                    // A Workshop mod is active only when its id is listed in externalactives and
                    // it compiled and loaded.
                    meta.Active = !meta.HasErrors && activeWorkshopIds.Contains(meta.UGCIdentity);
                }
            }

            // Local mods are every manifest found under the Mods folder.
            if (!Directory.Exists("Mods"))
            {
                // A freshly created folder is empty, so no local mods are looked for in this
                // branch.
                Directory.CreateDirectory("Mods");
            }
            else
            {
                // Local manifests are parsed synchronously. Unlike Workshop mods, their Active
                // flag is not decided here.
                foreach (string manifest in LocalManifests())
                {
                    if (!IsLegacyManifest(manifest))
                    {
                        continue;
                    }

                    ModMetaData meta = ModLoader.LoadModAt(manifest);

                    if (meta == null)
                    {
                        continue;
                    }

                    meta.FromWorkshop = false;

                    (ModCompilationResult result, ModScript script) compiled = default;

                    yield return BackgroundItemLoader.DoAsyncTask(async () =>
                    {
                        await Task.Yield();

                        compiled = CompileMod(meta);
                    }, meta.Name, "Processing", ModLoader.GetThumbnail(meta));

                    ProcessModCompilationResult(compiled, meta);
                }
            }
        }

        /// <summary>
        /// Walks the Mods tree depth-first with an explicit stack and collects a mod.json at every
        /// depth. That includes Mods/mod.json itself and manifests nested inside another mod's
        /// folder.
        /// </summary>
        private static List<string> LocalManifests()
        {
            var found = new List<string>();
            var stack = new Stack<string>();

            stack.Push("Mods");

            while (stack.Count > 0)
            {
                string folder = stack.Pop();

                try
                {
                    string manifest = Path.Combine(folder, "mod.json");

                    if (File.Exists(manifest))
                    {
                        found.Add(manifest);
                    }

                    // Subfolders are searched even after a manifest is found in their parent.
                    foreach (string sub in Directory.GetDirectories(folder))
                    {
                        stack.Push(sub);
                    }
                }
                catch (Exception e)
                {
                    // A single unreadable folder must not hide every mod under it.
                    Log.Warn($"skipped {folder}: {e.Message}");
                }
            }

            // A stable order makes the run reproducible; Directory enumeration is not guaranteed any.

            found.Sort(StringComparer.OrdinalIgnoreCase);

            return found;
        }

        // ----- compiling -----

        /// <summary>Produce a runnable assembly for a single mod.</summary>
        internal static (ModCompilationResult result, ModScript script) CompileMod(ModMetaData mod)
        {
            // A null mod yields a failed result with a null script, and
            // ProcessModCompilationResult takes its failure branch for it.
            if (mod == null)
            {
                return (new ModCompilationResult { Errors = "Mod not installed", Success = false }, null);
            }

            return ModLoader.Compile(mod);
        }

        /// <summary>
        /// Each Scripts entry is resolved against MetaLocation into an absolute path; for example
        /// MetaLocation "Mods/Foo" with "a.cs" gives the full path of Mods/Foo/a.cs. If Scripts is
        /// null, the result is an empty array.
        /// </summary>
        private static string[] SourcePaths(ModMetaData mod)
        {
            return (mod.Scripts ?? new string[0])
                .Select(p => Path.GetFullPath(Path.Combine(mod.MetaLocation, p)))
                .ToArray();
        }

        /// <summary>Main-thread half: display the already-compiled result and load the assembly.</summary>
        internal static void ProcessModCompilationResult(
            (ModCompilationResult result, ModScript script) tuple, ModMetaData mod)
        {
            (ModCompilationResult result, ModScript modScript) = tuple;

            if (result.Success)
            {
                try
                {
                    BackgroundItemLoaderStatusBehaviour.SetDisplayState("Loading");

                    // The assembly is loaded from the bytes in memory. The byte array is then
                    // released from ModScript once the assembly exists.
                    modScript.LoadedAssembly = Assembly.Load(modScript.AssemblyData);
                    modScript.AssemblyData = null;

                    // Removing first lets a recompiled mod replace its earlier entry rather than
                    // colliding with the existing key.
                    ModLoader.ModScripts.Remove(mod);
                    ModLoader.ModScripts.Add(mod, modScript);

                    // On success only the error flag is cleared; Active is left as it was.
                    mod.HasErrors = false;
                }
                catch (Exception e)
                {
                    // An assembly that compiled but would not load is treated like a failed
                    // compile: the mod is deactivated and the exception message is kept.
                    mod.Active = false;
                    mod.HasErrors = true;
                    mod.Errors = e.Message;
                    mod.Suspicious = result.Suspicious;

                    Debug.LogWarning($"Could not load mod assembly {mod.Name}:\n{e.Message}\n{e.StackTrace}");
                }
            }
            else
            {
                mod.Active = false;
                mod.HasErrors = true;
                mod.Errors = result.Errors;
                mod.Suspicious = result.Suspicious;

                Debug.LogWarning($"Could not compile mod {mod.Name}:\n{result.Errors}");
            }

            // The overlay is hidden on both branches.
            BackgroundItemLoaderStatusBehaviour.Hide();
        }

        /// <summary>Compile or load a cached assembly.</summary>
        internal static (ModCompilationResult result, ModScript script) Compile(ModMetaData mod)
        {
            // When no recompile is needed, the cached assembly is read back and reported as a
            // successful, non-suspicious result. If that read throws, the error is logged and the
            // code falls through to a full compile.
            if (!ModLoader.ShouldRecompile(mod))
            {
                BackgroundItemLoaderStatusBehaviour.SetDisplayState("Reading");

                try
                {
                    return (new ModCompilationResult(true, null, false),
                        new ModScript
                        {
                            AssemblyData = File.ReadAllBytes(ModLoader.GetOutputAssemblyPath(mod)),
                            AbsoluteScriptPaths = SourcePaths(mod),
                            RelativePath = mod.MetaPath
                        });
                }
                catch (Exception e)
                {
                    Debug.LogError("Failed to read mod assembly meta file: " + e.Message);
                }
            }

            // The error flag is also set here, so a mod compiled through this path carries its
            // outcome before ProcessModCompilationResult runs.
            ModCompilationResult result = TryCompileMod(mod, out ModScript script);

            mod.HasErrors = !result.Success;

            return (result, script);
        }

        internal static ModCompilationResult TryCompileMod(ModMetaData modmeta, out ModScript modScript)
        {
            BackgroundItemLoaderStatusBehaviour.SetDisplayState("Preparing");

            modScript = new ModScript();
            // The hash path is taken outside the try so that each failure path can delete it.
            var modHashPath = ModLoader.GetModHashPath(modmeta);

            try
            {
                // A mod waiting for update approval fails with no error text and is not compiled.
                if (modmeta.NeedsUpdateApproval)
                {
                    return new ModCompilationResult(false, null, false);
                }

                modScript.AbsoluteScriptPaths = SourcePaths(modmeta);
                modScript.RelativePath = modmeta.MetaLocation;

                // For Workshop mods, any bin and obj folders in the mod's directory are deleted,
                // with their contents, before compiling.
                if (modmeta.FromWorkshop)
                {
                    foreach (string folder in new[] { "/bin/", "/obj/" })
                    {
                        string path = modmeta.MetaLocation + folder;

                        if (Directory.Exists(path))
                        {
                            Directory.Delete(path, true);
                        }
                    }
                }

                // RejectShadyCode is false for a trusted mod. For an untrusted mod it follows the
                // user preference, and it is true when no preferences exist.
                var compileRequest = new CompileRequest
                {
                    MainClass = modmeta.EntryPoint,
                    Paths = modScript.AbsoluteScriptPaths,
                    FromWorkshop = modmeta.FromWorkshop,
                    OutputFileName = ModLoader.GetOutputAssemblyPath(modmeta),
                    RejectShadyCode = !TrustCache.IsTrusted(modmeta) &&
                                      (UserPreferenceManager.Current?.RejectShadyCode ?? true),
                    Trusted = TrustCache.IsTrusted(modmeta),
                    AssemblyReferenceLocations = CompileReferences(),
                    Directory = new DirectoryInfo(modmeta.MetaLocation).FullName,
                    AssemblyName = modmeta.AssemblyName
                };

                if (!Directory.Exists("CompiledMods"))
                {
                    Directory.CreateDirectory("CompiledMods");
                }

                // The old output is deleted so that the read after a Compiled reply can only find
                // a file written by this compile.
                if (File.Exists(compileRequest.OutputFileName))
                {
                    File.Delete(compileRequest.OutputFileName);
                }

                BackgroundItemLoaderStatusBehaviour.SetDisplayState("Compiling");

                // The timeout is the preference in seconds, with a floor of 5. A preference of 2
                // gives 5 seconds, and no preferences give 120.
                TimeSpan timeout = TimeSpan.FromSeconds(Mathf.Max(5,
                    UserPreferenceManager.Current?.MaxModCompilationTime ?? 120));

                CompileResponse reply = CompilerBridge.Compile(compileRequest, timeout);

                BackgroundItemLoaderStatusBehaviour.SetDisplayState("Reading");

                switch (reply.State)
                {
                    case CompileState.Compiled:
                    {
                        try
                        {
                            modScript.AssemblyData = File.ReadAllBytes(compileRequest.OutputFileName);
                            // The hash is written only after the assembly bytes were read
                            // successfully.
                            File.WriteAllBytes(modHashPath, BitConverter.GetBytes(ModHasher.Compute(modmeta)));
                        }
                        catch (Exception e)
                        {
                            // If the read or the write fails, any hash file is removed and the
                            // failure is returned with the compiler's suspicious flag.
                            if (File.Exists(modHashPath))
                            {
                                File.Delete(modHashPath);
                            }

                            return new ModCompilationResult(false, e.ToString(), reply.Suspicious);
                        }

                        // The mod's JSON is updated only after a successful compile.
                        ModLoader.UpdateJSON(modmeta);

                        return new ModCompilationResult(true, null, false);
                    }
                    case CompileState.Failed:
                    {
                        if (File.Exists(modHashPath))
                        {
                            File.Delete(modHashPath);
                        }

                        return new ModCompilationResult(false, reply.Message, reply.Suspicious);
                    }
                    // Any reply state other than Compiled or Failed counts as a failure.
                    default:
                        return new ModCompilationResult(false, "Invalid reply from compiler",
                            reply.Suspicious);
                }
            }
            catch (Exception e)
            {
                // The same cleanup applies to any exception thrown while preparing or running the
                // compile.
                if (File.Exists(modHashPath))
                {
                    File.Delete(modHashPath);
                }

                return new ModCompilationResult(false, e.ToString(), false);
            }
        }

        /// <summary>
        /// Builds the reference list from the existing, non-empty paths in
        /// ModLoader.assemblyLocations. The game's own Assembly-CSharp.dll is added from the game
        /// root.
        /// </summary>
        private static string[] CompileReferences()
        {
            // Assembly-CSharp is excluded by name; the game's own copy is supplied below.
            var locations = (ModLoader.assemblyLocations ?? new string[0])
                .Where(p => !string.IsNullOrEmpty(p) && File.Exists(p) &&
                            !string.Equals(Path.GetFileName(p), "Assembly-CSharp.dll",
                                StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Reference the game's Assembly-CSharp directly.
            locations.Add(Path.Combine(Bootstrap.GameRoot, "People Playground_Data", "Managed",
                "Assembly-CSharp.dll"));

            // Duplicates are removed case-insensitively, so the same file listed twice with
            // different casing is referenced only once.
            return locations.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        // ----- mod method calls -----

        /// <summary>Invoke <c>Main</c> (or the named static method) of a loaded mod, safely.</summary>
        internal static bool Invoke(string methodName, ModMetaData metaData)
        {
            // Returns false without calling anything when the mod is null, inactive, or has no
            // loaded script.
            if (metaData == null || !metaData.Active || !ModLoader.ModScripts.TryGetValue(metaData, out ModScript modScript) || modScript == null)
            {
                return false;
            }

            try
            {
                // ModAPI.Metadata points at this mod during the call, and metaDataIsValid is reset
                // to false on every return path below.
                ModAPI.Metadata = metaData;
                ModAPI.metaDataIsValid = true;

                // If the entry point type is missing, GetType returns null and the next line
                // throws. That exception is caught below, and the method returns false.
                Type type = modScript.LoadedAssembly.GetType(metaData.EntryPoint);

                // Only public methods are found. They are invoked with a null target, so an
                // instance method throws, and the catch below handles it.
                if (type.GetMethod(methodName) is MethodInfo method)
                {
                    method.Invoke(null, new object[0]);
                }
                else
                {
                    Debug.LogWarning($"No static \"{methodName}\" method found in mod " +
                                     $"{metaData.Author}.{metaData.Name}");

                    ModAPI.metaDataIsValid = false;

                    return false;
                }

                ModAPI.metaDataIsValid = false;

                return true;
            }
            catch (Exception e)
            {
                Debug.LogError($"Error invoking ${methodName}: {metaData.Name}\n{e}");

                ModAPI.metaDataIsValid = false;

                return false;
            }
        }

        // ----- modifications and background scripts -----

        internal static void ApplyModifications(CatalogBehaviour catalog)
        {
            // The per-mod spawnables are cleared first, so calling this again rebuilds the list
            // instead of adding to it.
            catalog.spawnableByMod.Clear();

            foreach (KeyValuePair<SpawnableModification, ModMetaData> entry in ModificationManager.Modifications)
            {
                SpawnableModification modification = entry.Key;
                ModMetaData info = entry.Value;

                if (modification == null || info == null)
                {
                    continue;
                }

                string name = modification.NameOverride ?? "Unknown custom item";

                // An entry needs at least one of InstantiateOverride, AfterSpawn or BeforeSpawn,
                // and also a non-blank name.
                if (modification.InstantiateOverride == null && modification.AfterSpawn == null &&
                    modification.BeforeSpawn == null)
                {
                    Debug.LogWarning($"{name} must have either AfterSpawn, BeforeSpawn, or InstantiateOverride set");

                    continue;
                }

                if (string.IsNullOrWhiteSpace(modification.NameOverride))
                {
                    Debug.LogWarning($"{name} has no name set");

                    continue;
                }

                SpawnableAsset originalItem = modification.OriginalItem;

                // A missing original item is accepted when either an instantiation override or a
                // thumbnail override is set.
                if (!originalItem && modification.InstantiateOverride == null && modification.ThumbnailOverride == null)
                {
                    Debug.LogWarning($"{name} has no original item set. " +
                                     "Either set one, or provide an instantiation override.");

                    continue;
                }

                try
                {
                    // A failure while applying one modification is logged, and the loop continues
                    // with the next entry.
                    catalog.ApplyModification(modification, LegacyModInfo.For(info), originalItem);
                }
                catch (Exception e)
                {
                    Debug.LogError($"Error applying mod {info.Name}\n{e}");
                }
            }
        }

        internal static void InstantiateBackgroundScripts(CatalogBehaviour catalog)
        {
            // The catalog's flag makes this run once per catalog.
            if (catalog.backgroundScriptsInstantiated)
            {
                return;
            }

            foreach (Type type in ModificationManager.BackgroundScripts)
            {
                try
                {
                    // The GameObject constructor adds a component of the given type. A type that
                    // cannot be added is logged and skipped.
                    new GameObject("Background script container for " + type.Name, type);
                }
                catch (Exception e)
                {
                    Debug.LogError($"Failed to create background script {type.FullName}\n{e}");
                }
            }

            // The flag is set even if some scripts failed, so failed ones are not retried.
            catalog.backgroundScriptsInstantiated = true;
        }

        /// <summary>Tell OnModUnloaded for every active mod.</summary>
        internal static void UnloadAll()
        {
            // Persist what was trusted this run.
            try
            {
                // A failure to save is logged and does not stop the mods from being unloaded.
                TrustCache.Save();
            }
            catch (Exception e)
            {
                Log.Error("could not save the trust cache", e);
            }

            TimeSpan elapsed = TimeSpan.Zero;

            // The loop runs over a snapshot copy, so unload handlers can change LoadedMods without
            // breaking it.
            foreach (ModMetaData mod in ModLoader.LoadedMods.ToList())
            {
                if (mod.Active)
                {
                    // Only active mods are unloaded, and the time each takes is added to the total
                    // logged below.
                    elapsed += ModificationManager.InvokeOnUnload(mod);
                }
            }

            Debug.Log($"Unloading mods took {elapsed.TotalMilliseconds} ms");
        }

        /// <summary>Compile a single mod again, then call <paramref name="done"/>.</summary>
        internal static IEnumerator Recompile(ModMetaData meta, Action done)
        {
            // Runs the same compile and load steps as LoadSteps for a single mod, with a 0.1
            // second wait before and after, and then calls done if one was given.
            TrustCache.VerifyOrigin(false);

            yield return new WaitForSeconds(0.1f);

            (ModCompilationResult result, ModScript script) compiled = default;

            yield return BackgroundItemLoader.DoAsyncTask(async () =>
            {
                await Task.Yield();

                compiled = CompileMod(meta);
            }, meta.Name, "Processing", ModLoader.GetThumbnail(meta));

            ProcessModCompilationResult(compiled, meta);

            yield return new WaitForSeconds(0.1f);

            done?.Invoke();
        }
    }

    /// <summary>The game's per-mod external-active list, used only to decide Workshop activation.</summary>
    internal static class WorkshopActives
    {
        /// <summary>
        /// The file name has no folder, so the file lives in the working directory.
        /// </summary>
        private const string FileName = "externalactives";

        internal static HashSet<string> Read()
        {
            try
            {
                if (!File.Exists(FileName))
                {
                    // First run: create it from the mods loaded so far.
                    Store();
                }

                // Each line is one Workshop id, and duplicate lines collapse into a single entry
                // in the set.
                return new HashSet<string>(File.ReadAllLines(FileName));
            }
            catch (Exception e)
            {
                Log.Warn("could not read externalactives: " + e.Message);

                // An empty set means no Workshop mod is marked active in this run.
                return new HashSet<string>();
            }
        }

        /// <summary>
        /// Writes the ids of active mods that have a non-blank Workshop identity, joined by "\n".
        /// An empty selection writes an empty file.
        /// </summary>
        internal static void Store()
        {
            try
            {
                File.WriteAllText(FileName, string.Join("\n",
                    ModLoader.LoadedMods.Where(m => !string.IsNullOrWhiteSpace(m.UGCIdentity) && m.Active)
                        .Select(m => m.UGCIdentity)));
            }
            catch (Exception e)
            {
                Debug.LogError("Failed to sync extra meta data: " + e);
            }
        }
    }
}
