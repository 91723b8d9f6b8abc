/*
 * Rewrites a compiled mod module so that its references into the game assembly point at what this
 * game version has, where they changed since the 0.2 API. Rewrite reads the bytes with Mono.Cecil
 * through a GameResolver. It first repoints top-level type references, either to the shim assembly
 * or to a renamed type. It then walks every call, callvirt and ldftn in every method body and
 * sends a matched call either to a moved static or to a static on the shim's LegacyApi type.
 * LegacyAbi's tables drive every change, and a redirect is applied only when Resolves shows the
 * game no longer has the member. A changed module is written back to bytes and reread,
 * StillMissing adds a note for each reference that still fails to resolve, and the notes are then
 * deduplicated and sorted.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace WelneRex.Compiler {
    /// <summary>
    /// Rewrites a compiled mod assembly built against the 0.2 API so its references
    /// resolve against this game version.
    ///
    /// The rewrite operates on the compiled metadata and method bodies, never on source strings.
    /// </summary>
    internal sealed class AbiRewriter {
        /// <summary>
        /// Kept alongside the resolver, which is built from the same path and searches it for every
        /// referenced assembly.
        /// </summary>
        private readonly string managedFolder;
        private readonly GameResolver resolver;

        internal AbiRewriter(string managedFolder) {
            this.managedFolder = managedFolder;
            // One resolver serves every module this instance reads, so the game assembly is loaded
            // once and every Resolve call compares against the same definition.
            this.resolver = new GameResolver(managedFolder);
        }

        /// <summary>
        /// The resolver loads the game assembly lazily on first access; Rewrite and StillMissing
        /// take the game's assembly name from it.
        /// </summary>
        internal AssemblyDefinition Game {
            get { return this.resolver.Game; }
        }

        /// <summary>
        /// Takes the bytes of a compiled pack and returns bytes that reference the types and
        /// members this game version has. The notes say what was changed and what is still missing.
        /// </summary>
        internal Result Rewrite(byte[] input) {
            // Data starts as the untouched input, so every early return hands the caller back the
            // original bytes with Changed false.
            var result = new Result { Data = input };

            ModuleDefinition module;
            byte[] bytes = input;
            try {
                var parameters = new ReaderParameters {
                    AssemblyResolver = resolver,
                    ReadSymbols = false,
                    InMemory = true
                };
                // InMemory reads the whole stream up front, so the module does not depend on the
                // stream afterwards; symbols are not read.
                module = ModuleDefinition.ReadModule(new MemoryStream(input), parameters);
            } catch (BadImageFormatException) {
                // Retry once with the PE signature restored.
                bytes = WithPeSignature(input);
                // Not a repairable image either: the caller gets the original bytes and no notes.
                if (bytes == null) return result;

                try {
                    module = ModuleDefinition.ReadModule(new MemoryStream(bytes), new ReaderParameters {
                        AssemblyResolver = resolver,
                        ReadSymbols = false,
                        InMemory = true
                    });
                } catch (BadImageFormatException) {
                    return result; // genuinely not a loadable pack
                }
            }

            // Disposing the module after it is written releases it before the recheck reads the
            // result back.
            using (module) {
                string gameName = Game.Name.Name;

                // The game's own assembly is never rewritten here.
                if (module.Assembly != null && module.Assembly.Name.Name == gameName) return result;
                // A pack that never references the game has nothing to rewrite; both early returns
                // skip the missing-reference check and leave Notes empty.
                if (!module.AssemblyReferences.Any(r => r.Name == gameName)) return result;

                ModuleDefinition gameModule = Game.MainModule;

                // References to moved types
                foreach (TypeReference reference in module.GetTypeReferences()) {
                    // Nested type references are skipped because their scope comes from the
                    // outermost declaring type, which this loop handles on its own.
                    if (reference.DeclaringType != null) continue;
                    if (ScopeName(reference) != gameName) continue;

                    string full = Join(reference.Namespace, reference.Name);

                    // A type only the shim provides takes the shim's assembly reference.
                    if (LegacyAbi.ProvidedTypes.Contains(full) && gameModule.GetType(full) == null) {
                        // Only the scope changes; namespace and name stay, so the reference now
                        // names the same type in the shim assembly.
                        reference.Scope = ShimAssemblyReference(module);
                        result.Changed = true;
                        result.Notes.Add("type " + full + " -> WelneRex.Runtime");
                        continue;
                    }

                    string newName;
                    // A rename needs three things: a table entry, the old name absent from the
                    // game and the new name present, so a game version that still carries the old
                    // type keeps using it.
                    if (!LegacyAbi.RenamedTypes.TryGetValue(full, out newName)) continue;
                    if (gameModule.GetType(full) != null) continue;
                    if (gameModule.GetType(newName) == null) continue;

                    // Splits at the last dot; with the table's entry Modification ->
                    // SpawnableModification there is no dot, so the namespace becomes empty and
                    // the name is the whole new name.
                    int dot = newName.LastIndexOf('.');
                    reference.Namespace = dot < 0 ? "" : newName.Substring(0, dot);
                    reference.Name = dot < 0 ? newName : newName.Substring(dot + 1);
                    result.Changed = true;
                    result.Notes.Add("type " + full + " -> " + newName);
                }

                // Redirected calls go to LegacyApi in the shim's runtime assembly.
                TypeReference shimType = new TypeReference(
                    LegacyAbi.ShimNamespace, LegacyAbi.ShimType, module, ShimAssemblyReference(module)
                );

                // Calls onto moved methods
                foreach (TypeDefinition type in AllTypes(module)) {
                    foreach (MethodDefinition method in type.Methods) {
                        if (!method.HasBody) continue;

                        foreach (Instruction ins in method.Body.Instructions) {
                            MethodReference called = ins.Operand as MethodReference;
                            if (called == null) continue;
                            // Only direct calls, virtual calls and function-pointer loads are
                            // considered; other instructions with a method operand, such as
                            // newobj, are left alone.
                            if (ins.OpCode != OpCodes.Call && ins.OpCode != OpCodes.Callvirt && ins.OpCode != OpCodes.Ldftn) continue;

                            TypeReference calledOn = called.DeclaringType;
                            // Methods on generic instantiations are skipped, since their declaring
                            // type is a generic instance rather than a plain game type.
                            if (calledOn == null || calledOn.IsGenericInstance) continue;
                            if (ScopeName(calledOn) != gameName) continue;

                            // Redirects take precedence; the moved-static lookup runs only when no
                            // redirect signature matches.
                            LegacyAbi.Redirect hit = Match(called);
                            if (hit == null) {
                                // No redirect: a static may have moved to another type.
                                MethodReference moved = MovedStatic(module, called, gameModule);
                                if (moved != null) {
                                    // The new reference keeps the game's assembly scope but names
                                    // the type the static now lives on.
                                    ins.Operand = moved;
                                    result.Changed = true;
                                    result.Notes.Add("call " + calledOn.Name + "." + called.Name
                                        + " -> " + moved.DeclaringType.Name + "." + called.Name);
                                }
                                continue;
                            }

                            // Already resolves? Leave it alone. A game version that does
                            // carry the member keeps calling the real thing.
                            if (Resolves(called)) continue;

                            // Every shim target is static, and callvirt cannot call a static
                            // method, so callvirt becomes call; an ldftn keeps its opcode and now
                            // loads the shim method.
                            ins.Operand = ShimReference(module, shimType, called, hit);
                            if (ins.OpCode == OpCodes.Callvirt) ins.OpCode = OpCodes.Call;
                            result.Changed = true;
                            result.Notes.Add("call " + calledOn.Name + "." + called.Name + " -> LegacyApi." + hit.Shim);
                        }
                    }
                }

                // Only a changed module is written; otherwise Data stays the input bytes.
                if (result.Changed) {
                    var output = new MemoryStream();
                    module.Write(output);
                    result.Data = output.ToArray();
                }
            }

            // Anything still missing is worth naming before the build runs.
            using (ModuleDefinition recheck = ModuleDefinition.ReadModule(new MemoryStream(result.Changed ? result.Data : bytes), new ReaderParameters {
                AssemblyResolver = resolver, InMemory = true })) {
                // The recheck reads the rewritten bytes, or the possibly repaired bytes when
                // nothing changed, so missing references are reported either way.
                result.Notes.AddRange(StillMissing(recheck));
            }

            // Report each note once, in ordinal order.
            var sortedNotes = result.Notes.Distinct().OrderBy(n => n, System.StringComparer.Ordinal).ToList();
            // The list is cleared and refilled because Notes is a readonly field and cannot be
            // replaced.
            result.Notes.Clear();
            result.Notes.AddRange(sortedNotes);

            return result;
        }

        // Restores a missing PE signature where the headers around it look like a PE image;
        // null otherwise.
        private static byte[] WithPeSignature(byte[] input) {
            // Needs at least the 64-byte DOS header and its two leading signature bytes before the
            // header offset stored at 0x3C can be read.
            if (input.Length < 64 || input[0] != 0x4D || input[1] != 0x5A) return null;

            int offset = System.BitConverter.ToInt32(input, 0x3C);
            // The offset must point past the DOS header and leave room for the fields read below.
            if (offset < 64 || offset > input.Length - 256) return null;
            // If the signature is already present, the load failed for another reason, so no
            // repair is offered.
            if (System.BitConverter.ToUInt32(input, offset) == 0x00004550u) return null;

            // Only where something claiming to be PE is actually there.
            ushort machine = System.BitConverter.ToUInt16(input, offset + 4);
            ushort magic = System.BitConverter.ToUInt16(input, offset + 24);
            // The machine field and the optional-header magic must each hold one of two accepted
            // values; anything else is not treated as a damaged PE image.
            if (machine != 0x14c && machine != 0x8664) return null;
            if (magic != 0x10b && magic != 0x20b) return null;

            // Works on a copy, so the caller's input array stays as given and Rewrite can still
            // return it.
            byte[] repaired = (byte[])input.Clone();
            repaired[offset] = (byte)'P';
            repaired[offset + 1] = (byte)'E';
            repaired[offset + 2] = 0;
            repaired[offset + 3] = 0;
            return repaired;
        }

        /// <summary>
        /// The references into the game that still don't resolve in this game version.
        /// </summary>
        internal IEnumerable<string> StillMissing(ModuleDefinition module) {
            string gameName = Game.Name.Name;

            // Lazily yields one note for each top-level type reference into the game that fails to
            // resolve, then one for each such member reference.
            foreach (TypeReference reference in module.GetTypeReferences()) {
                if (reference.DeclaringType != null) continue;
                if (ScopeName(reference) != gameName) continue;
                if (!Resolves(reference)) yield return "still missing in this game version: type " + reference.FullName;
            }

            foreach (MemberReference member in module.GetMemberReferences()) {
                TypeReference declaring = member.DeclaringType;
                if (declaring == null) continue;
                // GetElementType strips arrays and generic instantiations, so a member declared on
                // an array or generic instance of a game type is still checked.
                if (declaring.GetElementType() == null) continue;
                if (ScopeName(declaring.GetElementType()) != gameName) continue;

                if (!Resolves(member)) yield return "still missing in this game version: " + member.FullName;
            }
        }

        // ----------------------------------------------------------------- matching

        private static LegacyAbi.Redirect Match(MethodReference called) {
            // Types are compared by namespace-qualified name, so table entries written without a
            // namespace match only types in the global namespace.
            string declaring = Join(called.DeclaringType.Namespace, called.DeclaringType.Name);

            foreach (LegacyAbi.Redirect redirect in LegacyAbi.Redirects) {
                if (redirect.Type != declaring) continue;
                if (redirect.Name != called.Name) continue;
                // An instance redirect needs an instance call and a static one needs a static
                // call, so an overload differing only in that is not picked.
                if (redirect.Instance != called.HasThis) continue;
                // Return and parameter types are spelled by OldName, so a call already compiled
                // against a renamed type still matches its 0.2 entry; a parameter of type
                // SpawnableModification compares as Modification.
                if (OldName(called.ReturnType) != redirect.Return) continue;
                if (called.Parameters.Count != redirect.Parameters.Length) continue;

                bool same = true;
                for (int i = 0; i < redirect.Parameters.Length && same; i++) {
                    same = OldName(called.Parameters[i].ParameterType) == redirect.Parameters[i];
                }
                // The first matching entry wins, so table order decides between duplicates.
                if (same) return redirect;
            }
            return null;
        }

        // Hand the member the type's new home.
        private static MethodReference MovedStatic(ModuleDefinition module, MethodReference called, ModuleDefinition gameModule) {
            // Only static calls are moved, and generic method instantiations are excluded.
            if (called.HasThis) return null;
            if (called is GenericInstanceMethod) return null;

            TypeReference old = called.DeclaringType;
            string owned;
            if (!LegacyAbi.MovedStatics.TryGetValue(Join(old.Namespace, old.Name), out owned)) return null;
            // This check runs after the table lookup, so resolution is attempted only for types
            // the table lists.
            if (Resolves(called)) return null; // this game version still has the old one

            TypeDefinition target = gameModule.GetType(owned);
            if (target == null) return null;

            // The target must have a public static method with the same name, the same return type
            // and the same parameter type full names, in the same order.
            bool mirrors = target.Methods.Any(delegate (MethodDefinition m) {
                return m.IsStatic && m.IsPublic && m.Name == called.Name
                    && m.ReturnType.FullName == called.ReturnType.FullName
                    && m.Parameters.Select(delegate (ParameterDefinition p) { return p.ParameterType.FullName; })
                        .SequenceEqual(called.Parameters.Select(delegate (ParameterDefinition p) { return p.ParameterType.FullName; }));
            });
            if (!mirrors) return null; // a different method, moved under the old name

            int dot = owned.LastIndexOf('.');
            // The new type keeps the old reference's scope, the game assembly, where the target
            // was found; for GameVersion -> LegacyGameVersionUtils there is no dot, so the
            // namespace is empty.
            TypeReference reference = new TypeReference(dot < 0 ? "" : owned.Substring(0, dot), dot < 0 ? owned : owned.Substring(dot + 1), module, old.Scope);
            var redirected = new MethodReference(called.Name, called.ReturnType, reference) { HasThis = false };
            foreach (ParameterDefinition parameter in called.Parameters) {
                // Parameter types are reused from the original call, which the mirror check showed
                // match the target's.
                redirected.Parameters.Add(new ParameterDefinition(parameter.ParameterType));
            }
            return redirected;
        }

        // Spells a type by its 0.2 name so it can be matched against the redirect table.
        private static string OldName(TypeReference t) {
            string full = t.FullName;
            foreach (KeyValuePair<string, string> rename in LegacyAbi.RenamedTypes) {
                // Only a full name that is exactly a renamed type or its single array is mapped
                // back; SpawnableModification[] becomes Modification[], while generic arguments
                // stay as they are.
                if (full == rename.Value || full == rename.Value + "[]") {
                    full = full.Replace(rename.Value, rename.Key);
                }
            }
            return full;
        }

        private static MethodReference ShimReference(ModuleDefinition module, TypeReference shimType, MethodReference called, LegacyAbi.Redirect redirect) {
            // The return type is imported into the module, and the shim method takes the
            // redirect's Shim name.
            var reference = new MethodReference(redirect.Shim, module.ImportReference(called.ReturnType), shimType) {
                HasThis = false
            };

            // For ClipboardControllerBehaviour.get_ObjectStateInClipboard this yields a static
            // shim that takes the ClipboardControllerBehaviour as its only parameter.
            if (redirect.Instance) {
                // An instance member becomes a static that receives the instance.
                reference.Parameters.Add(new ParameterDefinition(called.DeclaringType));
            }
            foreach (ParameterDefinition parameter in called.Parameters) {
                reference.Parameters.Add(new ParameterDefinition(parameter.ParameterType));
            }
            return reference;
        }

        private static AssemblyNameReference ShimAssemblyReference(ModuleDefinition module) {
            // Reuses an existing reference by simple name, so the module never carries two
            // references to the shim assembly.
            AssemblyNameReference existing = module.AssemblyReferences.FirstOrDefault(delegate (AssemblyNameReference r) { return r.Name == LegacyAbi.ShimAssembly; });
            if (existing != null) return existing;

            // Any version resolves.
            var added = new AssemblyNameReference(LegacyAbi.ShimAssembly, new System.Version(0, 0, 0, 0));
            module.AssemblyReferences.Add(added);
            return added;
        }

        private static bool Resolves(MemberReference member) {
            try {
                if (member is MethodReference method) return method.Resolve() != null;
                if (member is FieldReference field)   return field.Resolve() != null;
                if (member is TypeReference type)     return type.Resolve() != null;
                // Members of any other kind count as resolving, so they never produce a missing
                // note.
                return true;
            } catch {
                // A resolver or metadata exception counts as not resolving, which lets a missing
                // game member be redirected.
                return false;
            }
        }

        /// <summary>
        /// Names the assembly a type comes from by walking to its outermost declaring type, since
        /// nested types take their scope from it.
        /// </summary>
        internal static string ScopeName(TypeReference t) {
            while (t.DeclaringType != null) t = t.DeclaringType;
            IMetadataScope scope = t.Scope;

            if (scope is AssemblyNameReference ar) return ar.Name;
            // A type defined in the module itself has the module as its scope; its assembly's name
            // is used, or null for a module without an assembly.
            if (scope is ModuleDefinition m) return m.Assembly?.Name.Name;
            // Other scopes, such as module references, report their own name; a null scope gives
            // null, which never equals the game name.
            return scope?.Name;
        }

        private static string Join(string ns, string name) {
            return string.IsNullOrEmpty(ns) ? name : ns + "." + name;
        }

        // Every type in the module, nested ones too.
        internal static IEnumerable<TypeDefinition> AllTypes(ModuleDefinition module) {
            // Depth-first with an explicit stack, so nesting depth costs no recursion; the visit
            // order is not declaration order, which the later note sorting hides.
            var stack = new Stack<TypeDefinition>(module.Types);
            while (stack.Count > 0) {
                TypeDefinition t = stack.Pop();
                yield return t;
                foreach (TypeDefinition nested in t.NestedTypes) stack.Push(nested);
            }
        }

        /// <summary>
        /// Carries Rewrite's output: Data is the bytes to use, Changed tells whether any rewrite
        /// happened, and Notes holds the distinct, sorted messages.
        /// </summary>
        internal sealed class Result {
            internal bool     Changed = false;
            internal byte[]   Data    = null;
            internal readonly List<string> Notes = new List<string>();
        }
    }
}
