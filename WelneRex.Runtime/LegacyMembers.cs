/*
 * Adds compatibility members to a game module with Mono.Cecil and reports what it changed. Add
 * binds one Patch to the module and a shared list, runs its steps in a fixed order and returns the
 * list, whose entries each name one added or rewritten member. The steps look for the member or
 * call they would add and skip when it is already there, so a module patched once comes through a
 * second run unchanged. Forwarders are small methods that push their arguments and call either an
 * existing method of the module or a static method of WelneRex.LegacyApi in WelneRex.Runtime,
 * whose assembly reference is added on first use. TakeOverRePpgMembers runs before
 * ClipboardForwarders and CatalogForwarders, so members rewritten in place are then found by Has
 * and not added a second time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace WelneRex
{
    internal static class LegacyMembers
    {
        /// <summary>
        /// Used both as the name of the assembly reference to add and as the scope name that marks
        /// a call as already going to the runtime.
        /// </summary>
        internal const string ShimAssembly = "WelneRex.Runtime";
        /// <summary>
        /// The text StartRuntime appends to the result list when it inserts the call to
        /// GameEntry.Ready.
        /// </summary>
        internal const string ReadyCall = "BackgroundItemLoader.Awake: WelneRex start";

        /// <summary>
        /// Static forwarders added to module types; with HideBySig they hide by signature, so an
        /// added overload doesn't hide a same-named method.
        /// </summary>
        private const MethodAttributes PublicStatic = MethodAttributes.Public | MethodAttributes.Static
            | MethodAttributes.HideBySig;
        /// <summary>
        /// Instance accessors: no Static flag, and SpecialName as property accessors carry. No
        /// property definition is added, only the get_ or set_ methods.
        /// </summary>
        private const MethodAttributes PublicAccessor = MethodAttributes.Public
            | MethodAttributes.HideBySig | MethodAttributes.SpecialName;

        /// <summary>
        /// Steps run in this order and share one list, so the result lists changes in the order
        /// they were made; an empty list means every step found its member already present or its
        /// preconditions unmet.
        /// </summary>
        internal static List<string> Add(ModuleDefinition module)
        {
            var added = new List<string>();
            var patch = new Patch(module, added);
            patch.TakeOverRePpgMembers();
            patch.ModificationClass();
            patch.CatalogForwarders();
            patch.ContraptionForwarders();
            patch.ClipboardForwarders();
            patch.GameVersionForwarders();
            patch.WorkshopSubscriptions();
            patch.TrustCacheAssertCaller();
            patch.CollisionStayBuffer();
            patch.StartRuntime();
            return added;
        }

        /// <summary>
        /// False when BackgroundItemLoader or a parameterless Awake with a body is missing.
        /// Otherwise it looks for a plain call to a method named Ready on WelneRex.GameEntry,
        /// matching by names only, not by assembly or signature.
        /// </summary>
        internal static bool CallsRuntime(ModuleDefinition module) =>
            module.GetType("BackgroundItemLoader")?.Methods
                .FirstOrDefault(m => m.Name == "Awake" && m.Parameters.Count == 0 && m.HasBody) is { } awake
            && awake.Body.Instructions.Any(i =>
                i.OpCode == OpCodes.Call
                && i.Operand is MethodReference call
                && call.Name == "Ready"
                && call.DeclaringType.FullName == "WelneRex.GameEntry");

        /// <summary>
        /// Carries the module, the result list and the cached LegacyApi type reference across every
        /// step Add calls.
        /// </summary>
        private sealed class Patch
        {
            private readonly ModuleDefinition module;
            private readonly List<string> added;
            /// <summary>
            /// Built on the first Shim call and reused, so every shim reference points at one
            /// LegacyApi type reference.
            /// </summary>
            private TypeReference? shim;

            internal Patch(ModuleDefinition module, List<string> added)
            {
                this.module = module;
                this.added = added;
            }

            private TypeReference Void => module.TypeSystem.Void;
            private TypeReference String => module.TypeSystem.String;

            /// <summary>
            /// Scopes the type reference to the module's existing UnityEngine.CoreModule reference.
            /// When that reference is missing the exception leaves Add, and steps that already ran
            /// have changed the module.
            /// </summary>
            private TypeReference Unity(string ns, string name)
            {
                var unity = module.AssemblyReferences.FirstOrDefault(r => r.Name == "UnityEngine.CoreModule")
                    ?? throw new InvalidOperationException("Assembly-CSharp doesn't reference UnityEngine.CoreModule");
                return new TypeReference(ns, name, module, unity);
            }

            private AssemblyNameReference Runtime()
            {
                var reference = module.AssemblyReferences.FirstOrDefault(r => r.Name == ShimAssembly);
                if (reference == null)
                {
                    reference = new AssemblyNameReference(ShimAssembly, new System.Version(0, 0, 0, 0));
                    module.AssemblyReferences.Add(reference);
                }
                return reference;
            }

            /// <summary>
            /// The reference is static because HasThis stays false; a shim standing in for an
            /// instance member therefore takes the instance as its first parameter. Parameters are
            /// unnamed, as only their types form the call signature.
            /// </summary>
            private MethodReference Shim(string name, TypeReference returns, params TypeReference[] parameters)
            {
                shim ??= new TypeReference("WelneRex", "LegacyApi", module, Runtime());
                var reference = new MethodReference(name, returns, shim);
                foreach (var parameter in parameters)
                    reference.Parameters.Add(new ParameterDefinition(parameter));
                return reference;
            }

            /// <summary>
            /// A null return type matches any return. Parameters must match one for one by full
            /// name, so Has(catalog, "PerformMod", null, ["SpawnableAsset",
            /// "UnityEngine.GameObject"]) fails when only a string overload exists.
            /// </summary>
            private static bool Has(TypeDefinition type, string name, string? returns, params string[] parameters) =>
                type.Methods.Any(m => m.Name == name
                    && (returns == null || m.ReturnType.FullName == returns)
                    && m.Parameters.Select(x => x.ParameterType.FullName).SequenceEqual(parameters));

            /// <summary>
            /// Builds a method that pushes every argument in order, calls target, and returns
            /// whatever target left on the stack, then adds it to the type and records it.
            /// </summary>
            private void Forward(TypeDefinition type, string name, MethodAttributes attributes,
                TypeReference returns, (string, TypeReference)[] parameters, MethodReference target)
            {
                var method = new MethodDefinition(name, attributes, returns);
                foreach (var (paramName, paramType) in parameters)
                    method.Parameters.Add(new ParameterDefinition(paramName, ParameterAttributes.None, paramType));
                var il = method.Body.GetILProcessor();
                // Instance methods have this as argument 0. For a setter with one parameter count
                // is 2, giving ldarg.0 for this and ldarg.1 for the value.
                var count = parameters.Length + (method.IsStatic ? 0 : 1);
                for (var i = 0; i < count; i++)
                    switch (i)
                    {
                        case 0: il.Emit(OpCodes.Ldarg_0); break;
                        case 1: il.Emit(OpCodes.Ldarg_1); break;
                        case 2: il.Emit(OpCodes.Ldarg_2); break;
                        case 3: il.Emit(OpCodes.Ldarg_3); break;
                        // From the fifth argument on, ldarg.s needs the parameter itself. A static
                        // method's argument i is parameter i; an instance method's is parameter i
                        // - 1, because argument 0 is this.
                        default: il.Emit(OpCodes.Ldarg_S, method.Parameters[method.IsStatic ? i : i - 1]); break;
                    }
                // A plain call, not callvirt: targets are static shims or static methods of the
                // module.
                il.Emit(OpCodes.Call, target);
                // Nothing reads the returned object here, but the stack still has to end a
                // frame empty
                if (returns.FullName == "System.Void" && target.ReturnType.FullName != "System.Void")
                    il.Emit(OpCodes.Pop);
                il.Emit(OpCodes.Ret);
                type.Methods.Add(method);
                added.Add($"{type.Name}.{name}");
            }

            /// <summary>
            /// Rewrites members that an earlier RE_PPG patch put into the module, so later steps
            /// find them and point them at WelneRex.Runtime.
            /// </summary>
            internal void TakeOverRePpgMembers()
            {
                // RE_PPG's copy of ModificationManager.Modifications is removed where possible;
                // the remaining public one becomes internal.
                var modificationManager = module.GetType("ModificationManager");
                // IL allows two static fields with the same name when their types differ, which is
                // how two Modifications fields can sit on one type.
                var modifications = modificationManager?.Fields
                    .Where(f => f.Name == "Modifications" && f.IsStatic).ToList();
                // With one field or none there is no second copy to remove.
                if (modifications != null && modifications.Count > 1)
                {
                    // Picks fields whose type is a generic instance with Modification as its first
                    // argument. ToList snapshots the matches, because removal changes the Fields
                    // collection.
                    foreach (var field in modifications
                        .Where(f => f.FieldType.FullName.Contains("<Modification,")).ToList())
                    {
                        // Narrowing happens only after a removal succeeded; when the field stays,
                        // both copies keep their access.
                        if (RemoveStaticField(modificationManager!, field))
                        {
                            added.Add("ModificationManager.Modifications: RE_PPG's second copy removed");
                            foreach (var left in modificationManager!.Fields.Where(f =>
                                f.Name == "Modifications" && f.IsStatic && f.IsPublic))
                                left.Attributes = (left.Attributes & ~FieldAttributes.FieldAccessMask)
                                    | FieldAttributes.Assembly;
                        }
                    }
                }

                // Clipboard accessors that don't already call the runtime are turned into its
                // forwarders.
                var clipboard = module.GetType("ClipboardControllerBehaviour");
                var objectState = module.GetType("ObjectState");
                if (clipboard != null && objectState != null)
                {
                    var arrayType = new ArrayType(objectState);
                    // Instance get_ and set_ methods with a body and an ObjectState[] type,
                    // matched by full name.
                    foreach (var method in clipboard.Methods.Where(m => !m.IsStatic && m.HasBody
                        && (m.Name == "get_ObjectStateInClipboard" && m.Parameters.Count == 0
                            && m.ReturnType.FullName == "ObjectState[]"
                            || m.Name == "set_ObjectStateInClipboard" && m.Parameters.Count == 1
                            && m.Parameters[0].ParameterType.FullName == "ObjectState[]")).ToList())
                    {
                        // A body that already calls anything in WelneRex.Runtime is left alone, so
                        // a second run doesn't rewrite it again.
                        if (method.Body.Instructions.Any(i =>
                            i.Operand is MethodReference m && m.DeclaringType.Scope.Name == ShimAssembly))
                            continue;
                        var getter = method.Name.StartsWith("get_");
                        // The shims are static, so the getter shim takes the clipboard instance
                        // and returns ObjectState[], and the setter shim takes the instance and
                        // the new array.
                        var forwarder = getter
                            ? Shim("ClipboardControllerBehaviour_get_ObjectStateInClipboard", arrayType, clipboard)
                            : Shim("ClipboardControllerBehaviour_set_ObjectStateInClipboard", Void, clipboard, arrayType);

                        // Handlers and locals go with the old instructions; handlers would
                        // otherwise point at instructions no longer in the body.
                        method.Body.Instructions.Clear();
                        method.Body.ExceptionHandlers.Clear();
                        method.Body.Variables.Clear();
                        var il = method.Body.GetILProcessor();
                        il.Emit(OpCodes.Ldarg_0);
                        // The setter also passes its value, argument 1; the getter passes only
                        // this.
                        if (!getter)
                            il.Emit(OpCodes.Ldarg_1);
                        il.Emit(OpCodes.Call, forwarder);
                        il.Emit(OpCodes.Ret);
                        added.Add($"ClipboardControllerBehaviour.{method.Name}: WelneRex's forwarder instead of RE_PPG's");
                    }
                }

                // Catalog entry points that call into RE_PPG.Compat128 are rewritten to call the
                // runtime; the others keep their bodies.
                var catalog = module.GetType("CatalogBehaviour");
                var asset = module.GetType("SpawnableAsset");
                if (catalog == null || asset == null)
                    return;
                // Static two-parameter Perform methods; the parameter types decide below which
                // shim overload is called.
                foreach (var method in catalog.Methods.Where(m => m.IsStatic && m.HasBody
                    && m.Parameters.Count == 2
                    && (m.Name == "PerformMod" || m.Name == "PerformAfterSpawn" || m.Name == "PerformBeforeSpawn")).ToList())
                {
                    // Methods that make no call into RE_PPG.Compat128 keep their bodies.
                    if (!method.Body.Instructions.Any(i =>
                        i.Operand is MethodReference c && c.DeclaringType.Scope.Name == "RE_PPG.Compat128"))
                        continue;
                    // A string first parameter selects the overload keyed by asset name; any other
                    // first type is treated as SpawnableAsset.
                    var hasStringId = method.Parameters[0].ParameterType.FullName == "System.String";
                    var replacement = Shim($"CatalogBehaviour_{method.Name}", Void,
                        hasStringId ? String : asset, Unity("UnityEngine", "GameObject"));

                    method.Body.Instructions.Clear();
                    method.Body.ExceptionHandlers.Clear();
                    method.Body.Variables.Clear();
                    var il = method.Body.GetILProcessor();
                    il.Emit(OpCodes.Ldarg_0);
                    il.Emit(OpCodes.Ldarg_1);
                    il.Emit(OpCodes.Call, replacement);
                    il.Emit(OpCodes.Ret);
                    added.Add($"CatalogBehaviour.{method.Name}: calls WelneRex instead of RE_PPG.Compat128");
                }
            }

            /// <summary>
            /// Returns false and leaves the type unchanged when the field can't be removed without
            /// leaving dangling code.
            /// </summary>
            private static bool RemoveStaticField(TypeDefinition type, FieldDefinition field)
            {
                var cctor = type.Methods.FirstOrDefault(m => m.IsConstructor && m.IsStatic && m.HasBody);
                // Any use outside the static constructor blocks removal. Matching needs both name
                // and type, so uses of the other same-named field don't count.
                if (type.Methods.Any(m => m != cctor && m.HasBody
                    && m.Body.Instructions.Any(i => i.Operand is FieldReference f
                        && f.Name == field.Name && f.FieldType.FullName == field.FieldType.FullName)))
                    return false;
                if (cctor != null)
                {
                    var il = cctor.Body.Instructions;
                    // Starting at 1 guarantees il[i - 1] exists; Math.Max keeps the range empty
                    // for an empty body.
                    var stores = Enumerable.Range(1, Math.Max(0, il.Count - 1))
                        .Where(i => il[i].Operand is FieldReference f
                            && f.Name == field.Name && f.FieldType.FullName == field.FieldType.FullName)
                        .ToList();
                    // The field goes only if every store in the static constructor is a stsfld fed
                    // directly by a newobj of a parameterless constructor, so removing the pair
                    // leaves no argument behind; any other shape keeps the field and reports false.
                    if (stores.Any(i =>
                        il[i].OpCode != OpCodes.Stsfld || il[i - 1].OpCode != OpCodes.Newobj
                        || ((MethodReference)il[i - 1].Operand).Parameters.Count != 0))
                        return false;
                    // Pairs are removed from the highest index down so earlier indices stay valid.
                    // With stores at 5 and 12, 12 and 11 go before 5 and 4; in ascending order,
                    // removing 5 and 4 would move the store at 12 to 10.
                    var rewrite = cctor.Body.GetILProcessor();
                    foreach (var store in stores.OrderByDescending(x => x))
                    {
                        var instruction = il[store];
                        var allocation = il[store - 1];
                        rewrite.Remove(instruction);
                        rewrite.Remove(allocation);
                    }
                }
                // Reached with no cctor at all too, since the check above found no other use of
                // the field.
                type.Fields.Remove(field);
                return true;
            }

            internal void ModificationClass()
            {
                // Modification has no namespace and derives from SpawnableModification.
                var spawnableModification = module.GetType("SpawnableModification");
                var modAPI = module.GetType("ModAPI");
                if (spawnableModification == null || modAPI == null)
                    return;
                var modification = module.GetType("Modification");
                if (modification == null)
                {
                    var sourceCtor = spawnableModification.Methods
                        .FirstOrDefault(m => m.IsConstructor && !m.IsStatic && m.Parameters.Count == 0);
                    // The new type needs the base's parameterless instance constructor to chain
                    // to, and can't derive from a sealed type.
                    if (sourceCtor == null || spawnableModification.IsSealed)
                        return;
                    modification = new TypeDefinition("", "Modification",
                        TypeAttributes.Public | TypeAttributes.BeforeFieldInit, spawnableModification);
                    // Instance constructor that only calls the base constructor, so Modification
                    // adds no state of its own.
                    var ctor = new MethodDefinition(".ctor",
                        MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName
                        | MethodAttributes.RTSpecialName, Void);
                    var il = ctor.Body.GetILProcessor();
                    il.Emit(OpCodes.Ldarg_0);
                    il.Emit(OpCodes.Call, sourceCtor);
                    il.Emit(OpCodes.Ret);
                    modification.Methods.Add(ctor);
                    module.Types.Add(modification);
                    added.Add("Modification");
                }

                // Static, non-generic Register taking exactly one SpawnableModification.
                var source = modAPI.Methods.FirstOrDefault(m => m.Name == "Register" && m.IsStatic
                    && !m.HasGenericParameters && m.Parameters.Count == 1
                    && m.Parameters[0].ParameterType.FullName == "SpawnableModification");
                // A type in the empty namespace has just its name as full name, hence
                // "Modification". The forwarder passes its Modification argument where
                // SpawnableModification is expected, which holds because Modification derives from
                // it.
                if (source != null && !Has(modAPI, "Register", null, ["Modification"]))
                    Forward(modAPI, "Register", PublicStatic, Void,
                        [("modification", modification)], source);
            }

            /// <summary>
            /// Adds static Perform forwarders keyed by SpawnableAsset, plus string-keyed ones for
            /// PerformMod and PerformAfterSpawn, giving up to five, and an empty
            /// ApplyModifications.
            /// </summary>
            internal void CatalogForwarders()
            {
                var catalog = module.GetType("CatalogBehaviour");
                var asset = module.GetType("SpawnableAsset");
                if (catalog == null || asset == null)
                    return;
                var gameObject = Unity("UnityEngine", "GameObject");

                foreach (var name in new[] { "PerformMod", "PerformAfterSpawn", "PerformBeforeSpawn" })
                {
                    // PerformBeforeSpawn gets only the asset overload; the other two names get
                    // both.
                    foreach (var key in name == "PerformBeforeSpawn" ? [asset] : new[] { asset, String })
                    {
                        if (Has(catalog, name, null, [key.FullName, "UnityEngine.GameObject"]))
                            continue;
                        // Both overloads of a name call the same shim name; the parameter types
                        // select which LegacyApi method is bound.
                        var shimName = $"CatalogBehaviour_{name}";
                        Forward(catalog, name, PublicStatic, Void, [(key == String ? "assetName" : "asset", key), ("instance", gameObject)],
                            Shim(shimName, Void, key, gameObject));
                    }
                }
                // A private, parameterless method whose body is just ret, added only when no
                // parameterless ApplyModifications exists.
                if (!Has(catalog, "ApplyModifications", null, []))
                {
                    var apply = new MethodDefinition("ApplyModifications",
                        MethodAttributes.Private | MethodAttributes.HideBySig, Void);
                    apply.Body.GetILProcessor().Emit(OpCodes.Ret);
                    catalog.Methods.Add(apply);
                    added.Add("CatalogBehaviour.ApplyModifications");
                }
            }

            internal void ContraptionForwarders()
            {
                var serialiser = module.GetType("ContraptionSerialiser");
                var objectState = module.GetType("ObjectState");
                if (serialiser == null || objectState == null)
                    return;
                var arrayType = new ArrayType(objectState);

                // SaveContraption counts as present only with a void return, while any return type
                // counts for SaveThumbnail; the parameter orders differ between the two.
                if (!Has(serialiser, "SaveContraption", "System.Void", ["System.String", "ObjectState[]"]))
                    Forward(serialiser, "SaveContraption", PublicStatic, Void, [("name", String), ("states", arrayType)],
                        Shim("ContraptionSerialiser_SaveContraption", Void, String, arrayType));
                if (!Has(serialiser, "SaveThumbnail", null, ["ObjectState[]", "System.String"]))
                    Forward(serialiser, "SaveThumbnail", PublicStatic, Void, [("states", arrayType), ("name", String)],
                        Shim("ContraptionSerialiser_SaveThumbnail", Void, arrayType, String));
            }

            /// <summary>
            /// Adds the clipboard accessors only when missing; ones TakeOverRePpgMembers rewrote
            /// are found here and kept.
            /// </summary>
            internal void ClipboardForwarders()
            {
                var clipboard = module.GetType("ClipboardControllerBehaviour");
                var objectState = module.GetType("ObjectState");
                if (clipboard == null || objectState == null)
                    return;
                var arrayType = new ArrayType(objectState);

                // The getter must return ObjectState[] to count as present; for the setter any
                // return type counts.
                if (!Has(clipboard, "get_ObjectStateInClipboard", "ObjectState[]", []))
                    Forward(clipboard, "get_ObjectStateInClipboard", PublicAccessor, arrayType, [],
                        Shim("ClipboardControllerBehaviour_get_ObjectStateInClipboard", arrayType, clipboard));
                if (!Has(clipboard, "set_ObjectStateInClipboard", null, ["ObjectState[]"]))
                    Forward(clipboard, "set_ObjectStateInClipboard", PublicAccessor, Void,
                        [("value", arrayType)], Shim("ClipboardControllerBehaviour_set_ObjectStateInClipboard", Void, clipboard, arrayType));
            }

            /// <summary>
            /// Gives GameVersion a forwarder for each public static non-constructor method of
            /// LegacyGameVersionUtils, copying its name, return type and parameters.
            /// </summary>
            internal void GameVersionForwarders()
            {
                var gameVersion = module.GetType("GameVersion");
                var helpers = module.GetType("LegacyGameVersionUtils");
                if (gameVersion == null || helpers == null)
                    return;
                foreach (var source in helpers.Methods.Where(m => m.IsStatic && m.IsPublic && !m.IsConstructor).ToList())
                {
                    // Skipping goes by name only, so an existing overload blocks all helpers of
                    // that name; of two helper overloads sharing a name, only the first is
                    // forwarded, as the second then finds the name taken.
                    if (gameVersion.Methods.Any(m => m.Name == source.Name))
                        continue;
                    Forward(gameVersion, source.Name, PublicStatic, source.ReturnType,
                        source.Parameters.Select(x => (x.Name, x.ParameterType)).ToArray(), source);
                }
            }

            /// <summary>
            /// Adds an internal static AssertCaller(string action) whose body is only ret, unless a
            /// method of that name exists with any signature.
            /// </summary>
            internal void TrustCacheAssertCaller()
            {
                // An empty AssertCaller lets every caller through.
                var trustCache = module.GetType("TrustCache");
                if (trustCache == null || trustCache.Methods.Any(m => m.Name == "AssertCaller"))
                    return;
                var method = new MethodDefinition("AssertCaller",
                    MethodAttributes.Assembly | MethodAttributes.Static | MethodAttributes.HideBySig, Void);
                method.Parameters.Add(new ParameterDefinition("action", ParameterAttributes.None, String));
                method.Body.GetILProcessor().Emit(OpCodes.Ret);
                trustCache.Methods.Add(method);
                added.Add("TrustCache.AssertCaller");
            }

            internal void CollisionStayBuffer()
            {
                // Assemblies without the buffer get one of eight pairs, allocated in every
                // instance constructor.
                var physical = module.GetType("PhysicalBehaviour");
                if (physical == null || physical.Fields.Any(f => f.Name == "onCollisionStayBuffer"))
                    return;

                // Reuses a nested ColliderBoolPair if present, else adds a private one whose
                // constructor only calls object's.
                var pair = physical.NestedTypes.FirstOrDefault(t => t.Name == "ColliderBoolPair");
                if (pair == null)
                {
                    pair = new TypeDefinition("", "ColliderBoolPair",
                        TypeAttributes.NestedPrivate | TypeAttributes.BeforeFieldInit, module.TypeSystem.Object);
                    // HasThis marks object's constructor as an instance method, as the call from
                    // the new constructor needs.
                    var objectCtor = new MethodReference(".ctor", Void, module.TypeSystem.Object) { HasThis = true };
                    var ctor = new MethodDefinition(".ctor",
                        MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName
                        | MethodAttributes.RTSpecialName, Void);
                    var il = ctor.Body.GetILProcessor();
                    il.Emit(OpCodes.Ldarg_0);
                    il.Emit(OpCodes.Call, objectCtor);
                    il.Emit(OpCodes.Ret);
                    pair.Methods.Add(ctor);
                    physical.NestedTypes.Add(pair);
                    added.Add("PhysicalBehaviour.ColliderBoolPair");
                }

                var field = new FieldDefinition("onCollisionStayBuffer",
                    FieldAttributes.Private, new ArrayType(pair));
                physical.Fields.Add(field);

                // Each instance constructor with a body gets the allocation as its first
                // instructions, ahead of its existing code, so the field is set before anything
                // else in that constructor runs.
                foreach (var ctor in physical.Methods.Where(m => m.IsConstructor && !m.IsStatic && m.HasBody))
                {
                    var il = ctor.Body.GetILProcessor();
                    var first = ctor.Body.Instructions[0];
                    il.InsertBefore(first, il.Create(OpCodes.Ldarg_0));
                    // ldc.i4.8 pushes the array length, 8.
                    il.InsertBefore(first, il.Create(OpCodes.Ldc_I4_8));
                    il.InsertBefore(first, il.Create(OpCodes.Newarr, pair));
                    il.InsertBefore(first, il.Create(OpCodes.Stfld, field));
                }
                added.Add("PhysicalBehaviour.onCollisionStayBuffer");
            }

            /// <summary>
            /// Inserts a call to the static, parameterless WelneRex.GameEntry.Ready as the first
            /// instruction of BackgroundItemLoader.Awake, unless CallsRuntime finds one already.
            /// </summary>
            internal void StartRuntime()
            {
                var loader = module.GetType("BackgroundItemLoader");
                var awake = loader?.Methods.FirstOrDefault(m => m.Name == "Awake"
                    && m.Parameters.Count == 0 && m.HasBody);
                // Depending on CallsRuntime keeps a second run from adding a second call.
                if (awake == null || CallsRuntime(module))
                    return;
                var entry = new TypeReference("WelneRex", "GameEntry", module, Runtime());
                var start = Instruction.Create(OpCodes.Call, new MethodReference("Ready", Void, entry));
                awake.Body.GetILProcessor().InsertBefore(awake.Body.Instructions[0], start);
                added.Add(ReadyCall);
            }

            internal void WorkshopSubscriptions()
            {
                // Only added when the assembly lacks the type and references Facepunch.Steamworks.
                if (module.GetType("LoadedWorkshopSubscriptions") != null)
                    return;
                var steam = module.AssemblyReferences.FirstOrDefault(r => r.Name == "Facepunch.Steamworks.Win64");
                if (steam == null)
                    return;

                // The last argument marks Steamworks.Ugc.Item as a value type, scoped to the
                // Facepunch.Steamworks.Win64 reference.
                var item = new TypeReference("Steamworks.Ugc", "Item", module, steam, true);
                // The field type is List<Item>; its constructor reference below is the
                // parameterless instance one on that generic instance.
                var list = new GenericInstanceType(module.ImportReference(typeof(List<>)));
                list.GenericArguments.Add(item);
                var listConstructor = new MethodReference(".ctor", Void, list) { HasThis = true };

                // Abstract plus sealed is how IL expresses a static class: it can't be
                // instantiated or derived from.
                var type = new TypeDefinition("", "LoadedWorkshopSubscriptions",
                    TypeAttributes.Public | TypeAttributes.AnsiClass | TypeAttributes.Abstract | TypeAttributes.Sealed
                    | TypeAttributes.BeforeFieldInit,
                    module.TypeSystem.Object);
                var cctor = new MethodDefinition(".cctor",
                    MethodAttributes.Private | MethodAttributes.Static | MethodAttributes.HideBySig
                    | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName, Void);
                var il = cctor.Body.GetILProcessor();
                // Each of the three public static fields gets its own new list in the static
                // constructor, so none starts out null.
                foreach (var name in new[] { "All", "Mods", "Contraptions" })
                {
                    var field = new FieldDefinition(name,
                        FieldAttributes.Public | FieldAttributes.Static, list);
                    type.Fields.Add(field);
                    il.Emit(OpCodes.Newobj, listConstructor);
                    il.Emit(OpCodes.Stsfld, field);
                }
                il.Emit(OpCodes.Ret);
                type.Methods.Add(cctor);
                module.Types.Add(type);
                added.Add("LoadedWorkshopSubscriptions");
            }
        }
    }
}
