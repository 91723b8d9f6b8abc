/*
 * Connects the runtime to the game through Harmony. A caller resolves each HookTargets.Target to a
 * MethodBase with Resolve and then patches it with Apply, which picks a prefix, postfix or
 * transpiler from the target's Id. ApplyAssemblyLoadHooks patches Assembly's loaders separately.
 * The hooks hand their work to LegacyPipeline, LegacyApi, WorkshopActives and AssemblyRewrite.
 * Spawning code rewritten by the transpiler shares the thread-static spawningAsset and
 * spawningInstance with small helpers, and the map hooks share modMaps and rebuildingMaps between
 * registration and rebuild.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace WelneRex
{
    /// <summary>
    /// Finds each of HookTargets' methods in the game assembly and patches it for the purpose the
    /// target states, handing the work to what the runtime already has.
    /// </summary>
    internal static class Hooks
    {
        /// <summary>
        /// DeclaredOnly keeps inherited methods out, so Resolve finds only methods the named type
        /// declares itself.
        /// </summary>
        private const BindingFlags Declared = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static
            | BindingFlags.Instance | BindingFlags.DeclaredOnly;

        /// <summary>
        /// The asset and instance of the spawn that the anchored hooks are in the middle of.
        /// </summary>
        [ThreadStatic]
        private static SpawnableAsset spawningAsset;
        /// <summary>
        /// Each thread keeps its own asset and instance, so a spawn on another thread doesn't
        /// overwrite this one's.
        /// </summary>
        [ThreadStatic]
        private static GameObject spawningInstance;

        /// <summary>
        /// Maps registered outside a rebuild, kept so MapsRebuilt can put them back after the game
        /// clears its list.
        /// </summary>
        private static readonly List<Map> modMaps = new List<Map>();
        /// <summary>
        /// True between MapsRebuilding and MapsRebuilt, so the game's own registrations during a
        /// rebuild stay out of modMaps.
        /// </summary>
        private static bool rebuildingMaps;

        /// <summary>
        /// The target's method by type, name and parameter full names ("System.Boolean&amp;" for a
        /// ref bool); for an iterator, its state machine's MoveNext. Null when absent.
        /// </summary>
        internal static MethodBase Resolve(Assembly game, HookTargets.Target target)
        {
            // Takes the first declared method with that name whose parameter type full names match
            // in order. With Parameters null, any overload of that name may be taken. A missing
            // type gives null through the ?. operator.
            MethodInfo method = game.GetType(target.Type, false)?.GetMethods(Declared).FirstOrDefault(m => m.Name == target.Method
                && (target.Parameters == null || m.GetParameters().Select(p => p.ParameterType.FullName).SequenceEqual(target.Parameters)));
            if (method == null || !target.IsIterator)
            {
                return method;
            }
            // For an iterator, the method itself only builds the state machine, and the body that
            // actually runs is MoveNext on the type the attribute names. Null when the attribute
            // is absent.
            Type machine = method.GetCustomAttribute<IteratorStateMachineAttribute>()?.StateMachineType;
            return machine?.GetMethod("MoveNext", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }

        internal static void Apply(Harmony harmony, HookTargets.Target target, MethodBase method)
        {
            // Each Id fixes its patch kind. An Id not listed throws NotSupportedException, so the
            // target list and this switch must agree.
            switch (target.Id)
            {
                case "loader.steps": harmony.Patch(method, postfix: Hook(nameof(AddLoadStep))); break;
                case "loader.start": harmony.Patch(method, prefix: Hook(nameof(UnityIsUp))); break;
                case "mods.invoke": harmony.Patch(method, prefix: Hook(nameof(Invoke))); break;
                case "mods.compile": harmony.Patch(method, prefix: Hook(nameof(Compile))); break;
                case "mods.setactive": harmony.Patch(method, postfix: Hook(nameof(StoreActives))); break;
                case "catalog.populate": harmony.Patch(method, postfix: Hook(nameof(Populated))); break;
                case "catalog.instantiate": harmony.Patch(method, postfix: Hook(nameof(Instantiated))); break;
                // The prefix records SpawnedGameObjects' count and Harmony passes it to the
                // postfix through __state.
                case "catalog.spawn": harmony.Patch(method, prefix: Hook(nameof(CountSpawned)), postfix: Hook(nameof(Spawned))); break;
                // The transpiler wires the anchors inside creation, and the postfix then runs the
                // after-spawn work without an event, using the asset PrefabOf noted.
                case "objectstate.create": harmony.Patch(method, postfix: Hook(nameof(Created)), transpiler: Hook(nameof(AtSpawnAnchors))); break;
                case "projectile.launch": harmony.Patch(method, transpiler: Hook(nameof(AtLaunchAnchors))); break;
                case "maps.register": harmony.Patch(method, postfix: Hook(nameof(MapRegistered))); break;
                case "maps.step": harmony.Patch(method, prefix: Hook(nameof(MapsRebuilding)), postfix: Hook(nameof(MapsRebuilt))); break;
                case "trust.origin":
                    // Chosen by the method's return type. A bool method gets a prefix that can set
                    // its result, and any other method gets one that only decides whether the
                    // original runs.
                    harmony.Patch(method, prefix: Hook(((MethodInfo)method).ReturnType == typeof(bool) ? nameof(TrustCheckWithResult) : nameof(TrustCheck)));
                    break;
                default: throw new NotSupportedException("no hook for " + target.Id);
            }
        }

        /// <summary>
        /// Sends the game's assembly loads from bytes and from a path through AssemblyRewrite.
        /// </summary>
        internal static void ApplyAssemblyLoadHooks(Harmony harmony)
        {
            // Only the single-argument overloads are patched: Load(byte[]), LoadFrom(string) and
            // LoadFile(string).
            harmony.Patch(typeof(Assembly).GetMethod(nameof(Assembly.Load), new[] { typeof(byte[]) }), prefix: Hook(nameof(LoadingBytes)));
            harmony.Patch(typeof(Assembly).GetMethod(nameof(Assembly.LoadFrom), new[] { typeof(string) }), prefix: Hook(nameof(LoadingFile)));
            harmony.Patch(typeof(Assembly).GetMethod(nameof(Assembly.LoadFile), new[] { typeof(string) }), prefix: Hook(nameof(LoadingFile)));
        }

        private static HarmonyMethod Hook(string name)
        {
            // Looked up among this class's non-public static methods, which is why every hook
            // below is private static.
            return new HarmonyMethod(typeof(Hooks).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static));
        }

        // ----- loader -----

        private static void AddLoadStep(MonoBehaviour __instance, ref IEnumerator __result)
        {
            // A postfix can replace __result. The loader's enumerator is wrapped so legacy mods
            // load after all of its own steps.
            __result = ThenLegacyMods(__result, __instance);
        }

        private static IEnumerator ThenLegacyMods(IEnumerator steps, MonoBehaviour owner)
        {
            // Yielding an IEnumerator inside a Unity coroutine runs it to its end before the next
            // line.
            yield return steps;
            yield return LegacyPipeline.LoadAll(owner);
        }

        /// <summary>
        /// Keeps a second bootstrapper from being added when the loader's Start runs more than
        /// once.
        /// </summary>
        private static bool zeroOneStarted;

        /// <summary>
        /// The loader's Start is the first point where Unity is up.
        /// </summary>
        private static void UnityIsUp()
        {
            Log.UnityReady = true;
            // The lookup is by name and doesn't throw, so a game build without that type skips
            // this step.
            Type zeroOne = typeof(BackgroundItemLoader).Assembly.GetType("ZeroOneBootstrapperLogic", false);
            if (zeroOne != null && !zeroOneStarted)
            {
                zeroOneStarted = true;
                new GameObject("ZeroOne bootstrapper").AddComponent(zeroOne);
                Log.Info("started ZeroOne Core's bootstrapper");
            }
            MenuCredit.Install();
            SelfTest.StartIfRequested();
        }

        // ----- mods -----

        private static bool Invoke(string __0, ModMetaData __1, ref bool __result)
        {
            // Returning false from a Harmony prefix skips the original, so LegacyPipeline fully
            // replaces the game's invoke and supplies its result. Compile below does the same.
            __result = LegacyPipeline.Invoke(__0, __1);
            return false;
        }

        private static bool Compile(ModMetaData __0, ref (ModCompilationResult, ModScript) __result)
        {
            __result = LegacyPipeline.Compile(__0);
            return false;
        }

        private static void StoreActives()
        {
            WorkshopActives.Store();
        }

        /// <summary>
        /// Each active mod's Main registers its items again for this catalog.
        /// </summary>
        private static void Populated(CatalogBehaviour __instance)
        {
            // Emptied first so each Main registers into clean lists instead of adding to the
            // previous catalog's entries.
            ModificationManager.Modifications.Clear();
            ModificationManager.BackgroundScripts.Clear();
            // ToList takes a snapshot, so a Main that changes LoadedMods doesn't break the loop.
            foreach (ModMetaData mod in ModLoader.LoadedMods.Where(m => m.Active).ToList())
            {
                ModificationManager.Invoke("Main", mod);
            }
            // Modifications are applied and background scripts made only after every active mod's
            // Main has run.
            LegacyPipeline.ApplyModifications(__instance);
            LegacyPipeline.InstantiateBackgroundScripts(__instance);
        }

        // ----- spawning -----

        private static void Instantiated(SpawnableAsset __0, ref GameObject __result)
        {
            __result = LegacyApi.BeforeSpawnHook(__result, __0);
        }

        private static void CountSpawned(out int __state)
        {
            __state = CatalogBehaviour.SpawnedGameObjects.Count;
        }

        private static void Spawned(SpawnableAsset __0, int __state)
        {
            List<GameObject> spawned = CatalogBehaviour.SpawnedGameObjects;
            // Only when the list grew during the spawn is its last entry taken as the new object.
            // For example, a count of 5 before and 6 after runs AfterSpawnHook on index 5.
            if (spawned.Count > __state)
            {
                LegacyApi.AfterSpawnHook(spawned[spawned.Count - 1], __0);
            }
        }

        private static void Created(GameObject __result)
        {
            // The asset is whatever PrefabOf last noted on this thread, because the transpiler
            // routes the Prefab read through it.
            LegacyApi.AfterSpawnHookWithoutEvent(__result, spawningAsset);
        }

        private static IEnumerable<CodeInstruction> AtSpawnAnchors(IEnumerable<CodeInstruction> instructions)
        {
            return AtAnchors(instructions, false);
        }

        private static IEnumerable<CodeInstruction> AtLaunchAnchors(IEnumerable<CodeInstruction> instructions)
        {
            return AtAnchors(instructions, true);
        }

        /// <summary>
        /// Reading SpawnableAsset.Prefab notes the asset, the instance Instantiate makes goes
        /// through BeforeSpawn, and with afterName the first name set after it runs AfterSpawn.
        /// </summary>
        private static IEnumerable<CodeInstruction> AtAnchors(IEnumerable<CodeInstruction> instructions, bool afterName)
        {
            // Set at each Instantiate call and cleared at the first set_name after it, so only
            // that one name triggers AfterNamed.
            bool instantiated = false;
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Ldfld && instruction.operand is FieldInfo field
                    && field.Name == "Prefab" && field.DeclaringType == typeof(SpawnableAsset))
                {
                    // The field load becomes a call to PrefabOf. Both take the asset from the
                    // stack and leave the prefab, so the stack stays balanced while the asset is
                    // noted. Changing the instruction in place keeps its labels and exception
                    // blocks.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(Hooks), nameof(PrefabOf));
                    yield return instruction;
                    continue;
                }
                // The original instruction is yielded first, so an inserted call runs on what it
                // returns.
                yield return instruction;
                if (instruction.operand is MethodInfo called && called.DeclaringType == typeof(UnityEngine.Object))
                {
                    if (called.Name == "Instantiate" && (instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt))
                    {
                        instantiated = true;
                        // BeforeSpawn takes the Object that Instantiate returned and returns one,
                        // leaving the stack's shape as it was.
                        yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Hooks), nameof(BeforeSpawn)));
                    }
                    else if (afterName && instantiated && called.Name == "set_name")
                    {
                        instantiated = false;
                        // set_name leaves nothing on the stack, so AfterNamed takes no arguments
                        // and reads spawningInstance and spawningAsset instead.
                        yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Hooks), nameof(AfterNamed)));
                    }
                }
            }
        }

        private static GameObject PrefabOf(SpawnableAsset asset)
        {
            // Runs in place of the field load, with the asset that was on the stack.
            spawningAsset = asset;
            return asset.Prefab;
        }

        private static UnityEngine.Object BeforeSpawn(UnityEngine.Object instance)
        {
            // A spawn inside BeforeSpawn sets these too; the outer item's are put back after it.
            SpawnableAsset asset = spawningAsset;
            GameObject spawned = spawningInstance = instance as GameObject;
            if (spawned == null)
            {
                return instance;
            }
            GameObject result = LegacyApi.BeforeSpawnHook(spawned, asset);
            spawningAsset = asset;
            spawningInstance = spawned;
            return result;
        }

        private static void AfterNamed()
        {
            // Pairs the instance BeforeSpawn noted with the asset PrefabOf noted for the current
            // spawn.
            LegacyApi.AfterSpawnHook(spawningInstance, spawningAsset);
        }

        // ----- maps -----

        private static void MapRegistered(Map __0)
        {
            // Registrations during a rebuild are the game's own and are not kept, and null or
            // already-kept maps are skipped.
            if (!rebuildingMaps && __0 != null && !modMaps.Contains(__0))
            {
                modMaps.Add(__0);
            }
        }

        private static void MapsRebuilding()
        {
            rebuildingMaps = true;
        }

        /// <summary>
        /// The game builds its map list anew; the maps mods registered go back in.
        /// </summary>
        private static void MapsRebuilt()
        {
            rebuildingMaps = false;
            // ToList copies the list so Register can't disturb the loop. A Unity Object's bool
            // test skips destroyed maps, and the Contains check keeps a map that survived the
            // rebuild from being added twice.
            foreach (Map map in modMaps.ToList())
            {
                if (map && !MapRegistry.GetAllMaps().Contains(map))
                {
                    MapRegistry.Register(map);
                }
            }
        }

        // ----- trust -----

        private static bool TrustCheck()
        {
            // A prefix for a check with no bool result. False skips the game's check for the
            // runtime's calls, and true lets it run for anyone else.
            return !CalledByRuntime();
        }

        /// <summary>
        /// For a bool check, the runtime's calls get true without the game's code running.
        /// </summary>
        private static bool TrustCheckWithResult(ref bool __result)
        {
            if (!CalledByRuntime())
            {
                return true;
            }
            __result = true;
            return false;
        }

        /// <summary>
        /// The first caller outside TrustCache, this class and generated code decides: the runtime
        /// and Harmony pass, anyone else meets the game's own check.
        /// </summary>
        private static bool CalledByRuntime()
        {
            // Walks outward from this method. GetFrames can return null, which the empty array
            // covers. Frames with no declaring type, as dynamic methods have, are skipped along
            // with this class and TrustCache.
            foreach (StackFrame frame in new StackTrace().GetFrames() ?? new StackFrame[0])
            {
                Type type = frame.GetMethod()?.DeclaringType;
                if (type == null || type == typeof(Hooks) || type == typeof(TrustCache))
                {
                    continue;
                }
                // The first remaining frame decides alone. For example, a game method calling the
                // check makes this false even when the runtime is further up the stack.
                return type.Assembly == typeof(Hooks).Assembly || type.Assembly == typeof(Harmony).Assembly;
            }
            // A stack whose frames were all skipped counts as not the runtime.
            return false;
        }

        // ----- assembly loads -----

        private static void LoadingBytes(ref byte[] __0)
        {
            // The argument is replaced before the original Load sees it, so the game loads
            // whatever Process returns.
            __0 = AssemblyRewrite.Process(__0, "an assembly loaded from memory");
        }

        private static void LoadingFile(ref string __0)
        {
            string rewritten = AssemblyRewrite.ProcessFile(__0);
            // Null from ProcessFile means the original path is kept.
            if (rewritten != null)
            {
                __0 = rewritten;
            }
        }
    }

    internal static class HarmonyExtensions
    {
        /// <summary>
        /// Removes the patches made under this instance's id.
        /// </summary>
        internal static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
