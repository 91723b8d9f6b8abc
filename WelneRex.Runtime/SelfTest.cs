/*
 * Runs a one-time, scripted check of the mod loader inside the running game and writes the results
 * as an indented JSON report at the path taken from the environment. A coroutine drives everything
 * in a fixed order. It waits for legacy mods to load, records the menu state and takes
 * screenshots, then opens a map scene. There it takes the requested shots and runs the optional
 * script steps. Next it spawns one catalog item per legacy mod, returns to the menu, and finally
 * writes the report and quits. The script steps reach game types through reflection helpers, which
 * share the last spawned object through a static field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace WelneRex
{
    // Exercises the loader end to end from inside a game process and writes a
    // report.
    //
    //   WELNEREX_SELFTEST              path of the JSON report; starts the run
    //   WELNEREX_SELFTEST_MAP          name fragment of the map to open, default: first
    //   WELNEREX_SELFTEST_SHOTS        NAME:X,Y,SIZE per screenshot, separated by ;
    //   WELNEREX_SELFTEST_SCRIPT       steps behind them, separated by ;, fields by |
    internal sealed class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// Guards the whole process: once a run has started, later calls to StartIfRequested do
        /// nothing, so at most one test object exists.
        /// </summary>
        static bool started;

        /// <summary>
        /// Report path from WELNEREX_SELFTEST; screenshot files are derived from it by swapping its
        /// extension.
        /// </summary>
        string path;

        /// <summary>
        /// Does nothing unless WELNEREX_SELFTEST is set and non-empty; the object survives scene
        /// loads so the coroutine can follow the game from menu to map and back.
        /// </summary>
        internal static void StartIfRequested()
        {
            var target = Environment.GetEnvironmentVariable("WELNEREX_SELFTEST");
            if (started || string.IsNullOrEmpty(target)) return;
            started = true;
            var go = new GameObject("WelneRex self-test");
            DontDestroyOnLoad(go);
            go.AddComponent<SelfTest>().path = target;
            Log.Info("self-test started, results go to " + target);
        }

        /// <summary>
        /// Everything placed here becomes a top-level key of the JSON report written by Finish.
        /// </summary>
        readonly Dictionary<string, object> results = new Dictionary<string, object>();
        /// <summary>
        /// Failed checks; written under "problems" by Finish on every exit path.
        /// </summary>
        readonly List<string> problems = new List<string>();
        /// <summary>
        /// Log errors and exceptions seen while the map scene is active, capped at 40 entries by
        /// CaptureErrors.
        /// </summary>
        readonly List<string> errors = new List<string>();

        /// <summary>
        /// Subscribed to Application.logMessageReceived only between opening the map and returning
        /// to the menu; only exceptions carry their stack trace.
        /// </summary>
        void CaptureErrors(string message, string stack, LogType type)
        {
            if (type == LogType.Error || type == LogType.Exception)
                if (errors.Count < 40) errors.Add(message + (type == LogType.Exception ? "\n" + stack : ""));
        }

        /// <summary>
        /// Unity runs this as a coroutine; all waits use real time, so they are unaffected by the
        /// game's time scale.
        /// </summary>
        IEnumerator Start()
        {
            // Polls every half second for up to 900 seconds (15 minutes) and carries on with the
            // report even if loading never finishes.
            var deadline = Time.realtimeSinceStartup + 900;
            while (!LegacyPipeline.LoadedThisSession && Time.realtimeSinceStartup < deadline) yield return new WaitForSecondsRealtime(0.5f);

            results["loaded"] = LegacyPipeline.LoadedThisSession;
            results["runtimeActive"] = Runtime.Active;
            // One anonymous record per mod; error text is included only for mods that have errors,
            // and the two flags show whether an assembly was loaded and whether its load hook was
            // run.
            results["mods"] = ModLoader.LoadedMods.Select(m => new
            {
                m.Name, folder = Path.GetFileName(m.MetaLocation), m.Active, m.HasErrors, m.Suspicious,
                errors = m.HasErrors ? m.Errors : null, assemblyLoaded = ModLoader.ModScripts.ContainsKey(m), onLoadRan = ModLoader.alreadyInitialisedMods.Contains(m)
            }).ToList();
            // Counts how many entries in the registry's mod list belong to the legacy loader.
            results["modListEntries"] = ModLoaderRegistry.Mods.Count(m => m.Loader == LegacyModLoader.Instance);
            // Lists the version of every loaded Harmony assembly, so more than one loaded copy
            // shows up as more than one entry.
            results["harmonyLoaded"] = AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetName().Name == "0Harmony").Select(a => a.GetName().Version.ToString()).ToList();
            results["zeroOneLoaded"] = AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetName().Name.StartsWith("ZeroOne")).Select(a => a.GetName().Name).Distinct().ToList();

            if (!LegacyPipeline.LoadedThisSession) problems.Add("legacy mods did not finish loading in 15 minutes");

            // Finds the menu text whose content equals the credit string exactly and records its
            // parent name, own name and sibling index.
            var credit = FindObjectsOfType<TextMeshProUGUI>().FirstOrDefault(t => t.text == MenuCredit.Text);
            results["creditLine"] = credit == null ? null : credit.transform.parent.name + "/" + credit.name + " (sibling " + credit.transform.GetSiblingIndex() + ")";
            if (credit == null) problems.Add("credit line missing from the Information page");
            yield return new WaitForSecondsRealtime(1.5f);
            // For a report at out/run.json this writes out/run.menu.png; the wait above gives the
            // menu time to draw first.
            ScreenCapture.CaptureScreenshot(Path.ChangeExtension(path, ".menu.png"));

            yield return new WaitForSecondsRealtime(1f);
            // Switches the menu to the Information page before the second screenshot,
            // out/run.information.png in the same example.
            MenuController.SetPage("Information");
            yield return new WaitForSecondsRealtime(1.5f);
            ScreenCapture.CaptureScreenshot(Path.ChangeExtension(path, ".information.png"));

            yield return new WaitForSecondsRealtime(1f);

            var wanted = Environment.GetEnvironmentVariable("WELNEREX_SELFTEST_MAP");
            results["mapsInMenu"] = MapRegistry.GetAllMaps().Select(m => m.name).ToList();
            // Without WELNEREX_SELFTEST_MAP the first registered map is used; otherwise the first
            // whose name contains the fragment, ignoring case, so "arena" would match a map named
            // "Big Arena".
            var map = string.IsNullOrEmpty(wanted)
                ? MapRegistry.GetAllMaps().FirstOrDefault()
                : MapRegistry.GetAllMaps().FirstOrDefault(m => m.name.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0);
            if (map == null)
            {
                problems.Add("map not registered: " + (wanted ?? "(any)"));
                // With no map, the report is written and the game quits straight away.
                Finish();
                yield break;
            }

            results["map"] = map.name;
            // Error capture starts before the scene loads so that errors raised while the map
            // opens are recorded too.
            Application.logMessageReceived += CaptureErrors;
            // The map to open is handed over through this static before scene 1 is loaded.
            MapLoaderBehaviour.CurrentMap = map;
            SceneManager.LoadScene(1);

            // Waits up to 120 seconds for both the catalog and the global game object, then three
            // more seconds for the map to settle; a timeout is caught by the catalog check further
            // down.
            deadline = Time.realtimeSinceStartup + 120;
            while ((CatalogBehaviour.Main == null || Global.main == null) && Time.realtimeSinceStartup < deadline) yield return new WaitForSecondsRealtime(0.25f);
            yield return new WaitForSecondsRealtime(3f);

            {
                // Records the direct children of the map loader, marking the ones that are
                // switched off.
                var loaderBehaviour = FindObjectOfType<MapLoaderBehaviour>();
                results["mapObjects"] = loaderBehaviour == null ? null : loaderBehaviour.transform.Cast<Transform>().Select(t => t.name + (t.gameObject.activeSelf ? "" : " (inactive)")).ToList();
                results["mapsInMapScene"] = MapRegistry.GetAllMaps().Select(m => m.name).ToList();

                var shots = Environment.GetEnvironmentVariable("WELNEREX_SELFTEST_SHOTS");
                if (!string.IsNullOrEmpty(shots)) foreach (var spec in shots.Split(';'))
                    {
                        // Entries not of the form NAME:X,Y,SIZE, or whose X, Y or SIZE is not a
                        // number, are skipped. "menu:0,5,12" centres
                        // on (0, 5) with orthographic size 12 and writes the report path with
                        // ".menu.png".
                        var p = spec.Split(':');
                        if (p.Length != 2) continue;
                        var a = p[1].Split(',');
                        // Numbers are parsed with the invariant culture, so a decimal must be
                        // written as 0.5 and not 0,5.
                        if (a.Length != 3 || !a.All(v => float.TryParse(v.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out _))) continue;
                        // The shot's frames are yielded inline, so each screenshot is finished
                        // before the next entry is handled.
                        foreach (var f in Shot(p[0], a[0], a[1], a[2])) yield return f;
                    }

                var script = Environment.GetEnvironmentVariable("WELNEREX_SELFTEST_SCRIPT");
                if (!string.IsNullOrEmpty(script))
                {
                    // The log list is stored in the report at once, so lines added later still
                    // appear in the written JSON.
                    var log = new List<string>();
                    results["script"] = log;
                    var lastSpawned = default(GameObject);
                    foreach (var raw in script.Split(';'))
                    {
                        var step = raw.Split('|');
                        // Empty entries, such as the one after a trailing semicolon, are skipped.
                        // A step that is missing fields throws an index error, and the catch below
                        // records that error as the step's output.
                        if (step.Length == 0 || step[0].Trim().Length == 0) continue;
                        // Steps that return nothing, such as set or wait, keep this "ok".
                        var output = "ok";
                        // C# forbids yield inside a try with a catch, so steps that span frames
                        // only build an enumerable here, and it is run after the log line is
                        // added; an error while it runs ends the step and becomes its output.
                        IEnumerable wait = null;
                        try
                        {
                            switch (step[0].Trim())
                            {
                                case "call": output = Describe(InvokeStatic(step[1], step[2], step.Skip(3).ToArray())); break;
                                // Like call, but the last spawned object is passed as the first
                                // argument; when nothing has been spawned no extra argument is
                                // added.
                                case "apply": output = Describe(InvokeStatic(step[1], step[2], step.Skip(3).ToArray(), lastSpawned)); break;
                                // Both the local and the static copy are set, so Convert can
                                // resolve "@" arguments to the same object.
                                case "spawn": lastSpawned = lastSpawn = SpawnAt(step[1], Float(step[2]), Float(step[3])); output = lastSpawned == null ? "not found" : lastSpawned.name; break;
                                case "set": SetStatic(step[1], step[2], step[3]); break;
                                case "get": output = Describe(GetStatic(step[1], step[2])); break;
                                case "add": output = lastSpawned == null ? "nothing spawned yet" : lastSpawned.AddComponent(FindType(step[1])).GetType().FullName; break;
                                case "callon": output = Describe(InvokeOn(lastSpawned, step[1], step[2], step.Skip(3).ToArray())); break;
                                case "button": output = PressButton(lastSpawned, step[1]); break;
                                case "buttons":
                                    // Lists each distinct button identity from the context menus
                                    // of every physical part, including parts that are switched
                                    // off.
                                    output = string.Join(", ", (lastSpawned == null ? Array.Empty<PhysicalBehaviour>() : lastSpawned.GetComponentsInChildren<PhysicalBehaviour>(true)).SelectMany(p => p.ContextMenuOptions.Buttons).Select(b => b.Identity).Distinct());
                                    break;
                                // A one-item sequence whose only item is the wait object the
                                // runner below yields.
                                case "wait": wait = new object[] { new WaitForSecondsRealtime(Float(step[1])) }; break;
                                // WaitWhile and Shot are iterators, so their bodies only run when
                                // the runner below steps through them; lookups that fail inside
                                // them are caught there, not in the catch here.
                                case "waitwhile": wait = WaitWhile(step[1], step[2], Float(step[3])); break;
                                case "shot": wait = Shot(step[1], step[2], step[3], step[4]); break;
                                case "mod": output = ModStatus(step[1]); break;
                                case "trust": output = TrustMod(step[1]); break;
                                default: output = "unknown step"; break;
                            }
                        }
                        catch (Exception e)
                        {
                            // Reflection wraps exceptions thrown by the invoked code in
                            // TargetInvocationException, so the inner exception is reported when
                            // present.
                            output = "error: " + (e.InnerException ?? e).GetType().Name + ": " + (e.InnerException ?? e).Message;
                            Log.Warn("self-test step " + raw + ": " + (e.InnerException ?? e));
                        }
                        log.Add(raw + " -> " + output);
                        if (wait != null)
                        {
                            var frames = wait.GetEnumerator();
                            while (true)
                            {
                                try { if (!frames.MoveNext()) break; }
                                catch (Exception e)
                                {
                                    // Replaces the line already logged for this step, so an error
                                    // that happens mid-wait overwrites its "ok".
                                    log[log.Count - 1] = raw + " -> error: " + e.GetType().Name + ": " + e.Message;
                                    Log.Warn("self-test step " + raw + ": " + e);
                                    break;
                                }
                                yield return frames.Current;
                            }
                        }
                        // Leaves at least one frame between steps so their effects can run before
                        // the next step.
                        yield return null;
                    }
                }

                var catalog = CatalogBehaviour.Main;
                // Covers both a scene that never opened within the timeout and one whose catalog
                // has gone since.
                if (catalog == null) { problems.Add("the map scene did not open"); Finish(); yield break; }

                results["registeredModifications"] = ModificationManager.Modifications.Count;
                results["backgroundScripts"] = ModificationManager.BackgroundScripts.Select(t => t.FullName).ToList();

                // Keeps only catalog entries whose owning mod info comes from the legacy loader.
                var fromLegacy = catalog.spawnableByMod.Where(p => p.Value is LegacyModInfo).ToList();
                results["catalogItemsFromLegacyMods"] = fromLegacy.Count;
                results["moddedCategories"] = catalog.ModdedCatalog == null ? 0 : catalog.ModdedCatalog.Count;

                var spawned = new List<object>();
                // Grouping by mod name means only the first item of each mod is spawned.
                foreach (var group in fromLegacy.GroupBy(p => p.Value.Name))
                {
                    var item = group.First();
                    // The after-spawn hook counts as having run if the API's call counter rose
                    // across the spawn and the following frame.
                    var before = LegacyApi.AfterSpawnCalls;
                    string error = null;
                    // A failed spawn is recorded for its mod and the loop goes on to the next mod.
                    try { catalog.Spawn(item.Key, false); } catch (Exception e) { error = e.GetType().Name + ": " + e.Message; }
                    yield return null;
                    spawned.Add(new { mod = group.Key, item = item.Key.name, afterSpawnRan = LegacyApi.AfterSpawnCalls > before, error });
                }
                results["spawned"] = spawned;

                // Returns to the menu and waits eight seconds, then checks that the opened map is
                // still registered after the scene change.
                SceneManager.LoadScene(0);
                yield return new WaitForSecondsRealtime(8);
                results["mapsAfterReturnToMenu"] = MapRegistry.GetAllMaps().Select(m => m.name).ToList();
                if (!MapRegistry.GetAllMaps().Contains(map)) problems.Add("map " + map.name + " is gone after returning to the menu");

                // Error capture ends here, so only errors from the map stay in "errorsWhileInMap".
                Application.logMessageReceived -= CaptureErrors;
                results["errorsWhileInMap"] = errors;
            }
            // Written from every path through the coroutine that gets this far, then the game
            // quits.
            Finish();
        }

        // Moves the main camera to a point and zoom, with its other components
        // switched off so nothing moves it meanwhile, and writes one screenshot
        // beside the report.
        IEnumerable<object> Shot(string name, string x, string y, string size)
        {
            // Without a main camera nothing is captured and the step yields no frames.
            var cam = Camera.main;
            if (cam == null) yield break;
            var at = new Vector3(Float(x), Float(y), cam.transform.position.z);
            var ortho = Float(size);
            // Every enabled behaviour on the camera other than the camera itself is switched off,
            // so that scripts which steer the camera cannot move it during the shot.
            var paused = cam.GetComponents<Behaviour>().Where(b => b.enabled && !(b is Camera)).ToList();
            foreach (var b in paused) b.enabled = false;
            // Position and zoom are set again on three frames in a row, in case something else
            // moves the camera in the meantime.
            for (var frame = 0; frame < 3; frame++)
            {
                cam.transform.position = at;
                cam.orthographicSize = ortho;
                yield return null;
            }
            // A name of " menu " becomes out/run.menu.png next to a report at out/run.json.
            ScreenCapture.CaptureScreenshot(Path.ChangeExtension(path, "." + name.Trim() + ".png"));
            // The screenshot is taken at the end of the frame, so the camera is kept in place
            // until then and for one more frame.
            yield return new WaitForEndOfFrame();
            yield return null;
            // Turns back on only those behaviours this shot switched off that still exist.
            foreach (var b in paused) if (b != null) b.enabled = true;
        }

        /// <summary>
        /// Waits while a static bool property or field is true, checking once per second and giving
        /// up after maxSeconds; a member that is not a bool fails the cast when first checked.
        /// </summary>
        static IEnumerable<object> WaitWhile(string typeName, string member, float maxSeconds)
        {
            var type = FindType(typeName);
            var property = type.GetProperty(member.Trim(), BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            var field = property == null ? type.GetField(member.Trim(), BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) : null;
            if (property == null && field == null) throw new InvalidOperationException("no member " + type.Name + "." + member);
            var until = Time.realtimeSinceStartup + maxSeconds;
            yield return null;
            // At least one frame always passes, and the wait can run up to a second past the
            // limit.
            while (Time.realtimeSinceStartup < until && (bool)(property != null ? property.GetValue(null) : field.GetValue(null)))
                yield return new WaitForSecondsRealtime(1);
        }

        /// <summary>
        /// Needs the full type name including its namespace. Assemblies are searched in load order
        /// and the first match wins. An assembly that throws during the lookup is skipped.
        /// </summary>
        static Type FindType(string name)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t;
                try { t = assembly.GetType(name.Trim(), false); } catch { continue; }
                if (t != null) return t;
            }
            throw new InvalidOperationException("no type " + name);
        }

        /// <summary>
        /// A property of that name is preferred; a field is only looked up when there is none, and
        /// both may be private.
        /// </summary>
        static void SetStatic(string typeName, string member, string value)
        {
            var type = FindType(typeName);
            var property = type.GetProperty(member.Trim(), BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (property != null)
            {
                property.SetValue(null, Convert(value, property.PropertyType), null);
                return;
            }
            var field = type.GetField(member.Trim(), BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                ?? throw new InvalidOperationException("no member " + type.Name + "." + member);
            field.SetValue(null, Convert(value, field.FieldType));
        }

        static object GetStatic(string typeName, string member)
        {
            var type = FindType(typeName);
            var property = type.GetProperty(member.Trim(), BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            // A null value comes back as the text "null", so Describe shows it and not "ok".
            return property != null
                ? property.GetValue(null, null) ?? "null"
                : (type.GetField(member.Trim(), BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                    ?? throw new InvalidOperationException("no member " + type.Name + "." + member)).GetValue(null) ?? "null";
        }

        /// <summary>
        /// "@" stands for the last spawned object when the target type is GameObject or a component
        /// type; for a component, the first match in its children, including inactive ones, is
        /// used. For any other type "@" falls through to the normal parsing. Enum names are matched
        /// ignoring case.
        /// </summary>
        static object Convert(string value, Type type)
        {
            value = value.Trim();
            if (value == "@")
            {
                if (lastSpawn == null) throw new InvalidOperationException("nothing spawned yet");
                if (type == typeof(GameObject)) return lastSpawn;
                if (typeof(Component).IsAssignableFrom(type)) return lastSpawn.GetComponentInChildren(type, true);
            }
            if (type.IsEnum) return Enum.Parse(type, value, true);
            if (type == typeof(string)) return value;
            if (type == typeof(int)) return int.Parse(value, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return Float(value);
            if (type == typeof(double)) return double.Parse(value, CultureInfo.InvariantCulture);
            if (type == typeof(bool)) return bool.Parse(value);
            throw new InvalidOperationException("can't pass '" + value + "' as " + type.Name);
        }

        /// <summary>
        /// Picks the first method with the given name and the right number of parameters. Public,
        /// private, static or instance methods are searched, depending on whether there is a
        /// target. Among overloads with the same count, only the first one found is used.
        /// </summary>
        static object Invoke(Type type, object target, string method, string[] args, object first)
        {
            var count = args.Length + (first != null ? 1 : 0);
            var flags = BindingFlags.Public | BindingFlags.NonPublic | (target == null ? BindingFlags.Static : BindingFlags.Instance);
            var m = type.GetMethods(flags).FirstOrDefault(x => x.Name == method.Trim() && x.GetParameters().Length == count)
                ?? throw new InvalidOperationException("no method " + type.Name + "." + method + " with " + count + " arguments");
            var parameters = m.GetParameters();
            var given = new object[count];
            var n = 0;
            // The extra first argument is passed as is; the text arguments fill the remaining
            // parameters, each converted to that parameter's type.
            if (first != null) given[n++] = first;
            foreach (var a in args) { given[n] = Convert(a, parameters[n].ParameterType); n++; }
            return m.Invoke(target, given);
        }

        static object InvokeStatic(string typeName, string method, string[] args, GameObject first = null)
        {
            return Invoke(FindType(typeName), null, method, args, first);
        }

        static object InvokeOn(GameObject target, string component, string method, string[] args)
        {
            if (target == null) throw new InvalidOperationException("nothing spawned yet");
            // Matches the component by its short type name, searching the object and all of its
            // children, including inactive ones.
            var c = target.GetComponentsInChildren<Component>(true).FirstOrDefault(x => x != null && x.GetType().Name == component.Trim())
                ?? throw new InvalidOperationException("no " + component + " on " + target.name);
            return Invoke(c.GetType(), c, method, args, null);
        }

        // The context menu is what the game shows for a right click, so this is the
        // same path as the game, not a re-implementation of it. Condition is checked
        // first.
        static string PressButton(GameObject target, string identity)
        {
            // Goes through the buttons of every physical part in order and acts on the first whose
            // identity matches; its actions are run in order and null actions are skipped.
            if (target == null) throw new InvalidOperationException("nothing spawned yet");
            foreach (var physics in target.GetComponentsInChildren<PhysicalBehaviour>(true))
                foreach (var button in physics.ContextMenuOptions.Buttons)
                {
                    if (button.Identity != identity.Trim()) continue;
                    if (button.Condition != null && !button.Condition()) return "hidden (its condition is false)";
                    foreach (var action in button.Actions) action?.Invoke();
                    // Reports the button's current label when it has a label getter and the
                    // identity otherwise, together with the part it was found on.
                    return "pressed " + (button.LabelGetter?.Invoke() ?? identity) + " on " + physics.name;
                }
            throw new InvalidOperationException("no button " + identity + " on " + target.name);
        }

        /// <summary>
        /// Returns null both when no catalog asset has exactly this name and when the spawn adds no
        /// object to the spawned list.
        /// </summary>
        static GameObject SpawnAt(string item, float x, float y)
        {
            var catalog = CatalogBehaviour.Main;
            var asset = catalog.spawnableSet.FirstOrDefault(s => s != null && s.name == item.Trim());
            if (asset == null) return null;
            var before = CatalogBehaviour.SpawnedGameObjects.Count;
            var selected = catalog.SelectedItem;
            catalog.SelectedItem = asset;
            // The catalog's private spawn method is called through reflection with the asset
            // temporarily selected; the finally block puts the user's previous selection back even
            // when the spawn throws.
            try { typeof(CatalogBehaviour).GetMethod("Spawn", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(SpawnableAsset), typeof(bool) }, null).Invoke(catalog, new object[] { asset, false }); }
            finally { catalog.SelectedItem = selected; }
            if (CatalogBehaviour.SpawnedGameObjects.Count <= before) return null;
            // The newest object in the spawned list is taken as the result and moved to (x, y),
            // keeping its own depth.
            var obj = CatalogBehaviour.SpawnedGameObjects[CatalogBehaviour.SpawnedGameObjects.Count - 1];
            obj.transform.position = new Vector3(x, y, obj.transform.position.z);
            return obj;
        }

        // Prints what a value holds. Null prints as ok, strings and numbers as
        // themselves, lists with their first 60 items, and an object of the game or
        // of a mod with its public fields and properties, two levels deep.
        static string Describe(object value)
        {
            return value == null ? "ok" : Dump(value, 2);
        }

        /// <summary>
        /// Each nested object costs one level of depth, while lists keep the depth of their owner,
        /// so items inside a list are shown in the same detail as the list itself. Strings are
        /// handled before lists because a string is also enumerable.
        /// </summary>
        static string Dump(object value, int depth)
        {
            if (value == null) return "null";
            if (value is string text) return text;
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is decimal) return System.Convert.ToString(value, CultureInfo.InvariantCulture);
            if (value is IEnumerable enumerable) return "[" + string.Join(", ", enumerable.Cast<object>().Take(60).Select(x => Dump(x, depth))) + "]";
            var assembly = type.Assembly.GetName().Name;
            // Objects from the core library or from UnityEngine assemblies, and anything past the
            // depth limit, are shown through their own ToString.
            if (depth <= 0 || type.Assembly == typeof(object).Assembly || assembly.StartsWith("UnityEngine", StringComparison.Ordinal))
                return value.ToString();
            var members = type.GetFields(BindingFlags.Public | BindingFlags.Instance).Select(f => f.Name + "=" + Dump(f.GetValue(value), depth - 1))
                .Concat(type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetIndexParameters().Length == 0)
                        .Select(p => { try { return p.Name + "=" + Dump(p.GetValue(value, null), depth - 1); } catch { return p.Name + "=?"; } }));
            return "{" + string.Join(", ", members) + "}";
        }

        static string ModStatus(string name)
        {
            var mod = FindMod(name);
            return mod == null ? "no mod " + name
                : "active=" + mod.Active + " errors=" + mod.HasErrors + " suspicious=" + mod.Suspicious + " message=" + mod.Errors;
        }

        /// <summary>
        /// Marks the mod as trusted and saves the trust store straight away, so the change outlasts
        /// this run.
        /// </summary>
        static string TrustMod(string name)
        {
            var mod = FindMod(name);
            if (mod == null) return "no mod " + name;
            TrustCache.Trust(mod);
            TrustCache.Save();
            return "trusted";
        }

        /// <summary>
        /// Needs the exact, case-sensitive mod name and returns the first loaded mod that has it.
        /// </summary>
        static ModMetaData FindMod(string name)
        {
            return ModLoader.LoadedMods.FirstOrDefault(m => m != null && m.Name == name);
        }

        /// <summary>
        /// Parses with the invariant culture and throws on bad input; inside a script step that
        /// error becomes the step's output.
        /// </summary>
        static float Float(string s)
        {
            return float.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        void Finish()
        {
            results["problems"] = problems;
            try
            {
                // A failed write is logged and the game still quits.
                File.WriteAllText(path, JsonConvert.SerializeObject(results, Formatting.Indented));
                Log.Info("self-test finished");
            }
            catch (Exception e)
            {
                Log.Error("self-test could not write results", e);
            }
            Application.Quit();
        }

        /// <summary>
        /// Last object spawned by a script step; static so that Convert, which is static, can
        /// resolve "@" arguments.
        /// </summary>
        static GameObject lastSpawn;
    }
}
