using Microsoft.CodeAnalysis;
using Mono.Cecil;
using Mono.Cecil.Cil;
using System;
using System.IO;
using System.Linq;

namespace WelneRex.Compiler
{
    // The mods still reference Assembly-CSharp, and a facade assembly is handed to Roslyn
    // in its place. The facade is the game assembly plus the old names of renamed types,
    // stubs for methods a type has lost or that moved to another type, and a marker type
    // for each namespace that has been removed. Stub bodies are never run; the rewriter
    // then retargets the compiled mod onto the modded assembly.
    internal static class LegacyFacade
    {
        /// <summary>
        /// Returns the facade as an assembly image. The game definition passed in is never
        /// modified: every addition goes to a second module read back from the game's written
        /// bytes.
        /// </summary>
        internal static byte[] Build(AssemblyDefinition game)
        {
            var buffer = new MemoryStream();
            game.Write(buffer);
            // Rewind, or ReadModule would start reading at the end of the written image.
            buffer.Position = 0;

            // Reusing the game's resolver lets types from the game's referenced assemblies resolve
            // for the copy as they do for the game.
            using var module = ModuleDefinition.ReadModule(buffer, new ReaderParameters
            {
                AssemblyResolver = game.MainModule.AssemblyResolver,
                InMemory = true,
            });

            // The old name as a public type deriving from the new one, with a public
            // constructor, so a mod keeps the name it already uses. Only where the new
            // name is there and the old one is not.
            foreach (var rename in LegacyAbi.RenamedTypes)
            {
                // A name that is already present is left alone, so an entry never produces a
                // duplicate type.
                if (module.GetType(rename.Key) is not null)
                    continue;
                var renamed = module.GetType(rename.Value);
                if (renamed is null)
                    continue;
                // The key becomes the type's name in the global namespace. Deriving from the new
                // type makes its inherited members reachable through the old name.
                var t = new TypeDefinition("", rename.Key,
                    TypeAttributes.Public | TypeAttributes.BeforeFieldInit, renamed);
                var ctor = new MethodDefinition(".ctor",
                    Mono.Cecil.MethodAttributes.Public | Mono.Cecil.MethodAttributes.HideBySig
                    | Mono.Cecil.MethodAttributes.SpecialName | Mono.Cecil.MethodAttributes.RTSpecialName,
                    module.TypeSystem.Void);
                StubBody(ctor);
                t.Methods.Add(ctor);
                module.Types.Add(t);
            }

            // A type that keeps its name but has lost a method: the facade restates the
            // member the vanilla assembly had, as a stub. Only where every type named by
            // the entry resolves, and only where the type has no method of that name,
            // instance-ness and parameters already, so a member the type has kept is
            // never shadowed.
            foreach (var restore in LegacyAbi.Redirects)
            {
                var type = module.GetType(restore.Type);
                if (type is null)
                    continue;
                // If the return type or any parameter type cannot be found, the entry is skipped
                // rather than restated with a partial signature.
                var ret = Find(module, restore.Return);
                var parameters = restore.Parameters.Select(p => Find(module, p)).ToArray();
                if (ret is null || parameters.Any(p => p is null))
                    continue;
                var present = type.Methods.Any(m =>
                    m.Name == restore.Name && m.HasThis == restore.Instance
                    && m.ReturnType.FullName == ret.FullName
                    && m.Parameters.Select(p => p.ParameterType.FullName)
                        .SequenceEqual(parameters.Select(p => p.FullName)));
                // A method with the same parameters but another return type counts as
                // present too, so the restatement never adds a second candidate.
                var declared = type.Methods.Any(m =>
                    m.Name == restore.Name && m.HasThis == restore.Instance
                    && m.Parameters.Select(p => p.ParameterType.FullName)
                        .SequenceEqual(parameters.Select(p => p.FullName)));
                // Property accessors are never restated.
                if ((present || declared)
                    || restore.Name.StartsWith("get_") || restore.Name.StartsWith("set_"))
                    continue;
                var method = new MethodDefinition(restore.Name,
                    Mono.Cecil.MethodAttributes.Public
                    | Mono.Cecil.MethodAttributes.HideBySig
                    | (restore.Instance ? 0 : Mono.Cecil.MethodAttributes.Static),
                    ret);
                // Only the types are known, so parameters are named by position: two parameters
                // give arg0 and arg1. A mod passing arguments by their vanilla names would not
                // bind.
                for (var i = 0; i < parameters.Length; i++)
                    method.Parameters.Add(new ParameterDefinition("arg" + i,
                        ParameterAttributes.None, parameters[i]));
                StubBody(method);
                type.Methods.Add(method);
            }

            // Public static methods that have moved to another type: each one is restated
            // as a stub on the type that used to hold it, with its parameters and their
            // defaults, unless that type already has a method of the same name and
            // parameters.
            foreach (var move in LegacyAbi.MovedStatics)
            {
                var holder = module.GetType(move.Key);
                var legacy = module.GetType(move.Value);
                if (holder is null || legacy is null)
                    continue;
                // Generic methods are left out because their type parameters are not copied. The
                // ToList snapshot means adding to holder never changes the sequence being walked,
                // even if both entries name the same type.
                foreach (var method in legacy.Methods.Where(m =>
                        m.IsStatic && m.IsPublic && !m.IsConstructor && !m.HasGenericParameters).ToList())
                {
                    // Only name and parameter types are compared, so an existing method with
                    // another return type or instance-ness still blocks the stub.
                    if (holder.Methods.Any(m => m.Name == method.Name
                        && m.Parameters.Select(p => p.ParameterType.FullName)
                            .SequenceEqual(method.Parameters.Select(p => p.ParameterType.FullName))))
                        continue;
                    var moved = new MethodDefinition(method.Name,
                        Mono.Cecil.MethodAttributes.Public
                        | Mono.Cecil.MethodAttributes.HideBySig
                        | Mono.Cecil.MethodAttributes.Static,
                        method.ReturnType);
                    foreach (var p in method.Parameters)
                    {
                        // Copying the attributes and the constant keeps optional parameters
                        // optional, so a mod call that omits them still compiles against the stub.
                        var parameter = new ParameterDefinition(p.Name, p.Attributes, p.ParameterType);
                        if (p.HasConstant)
                            parameter.Constant = p.Constant;
                        moved.Parameters.Add(parameter);
                    }
                    StubBody(moved);
                    holder.Methods.Add(moved);
                }
            }

            // Namespaces the game no longer has: a lone marker type keeps each one in
            // existence, so a mod's using directive for it still binds. A namespace that
            // still holds a type is never given a marker.
            foreach (var ns in LegacyAbi.RemovedNamespaces)
            {
                if (module.Types.Any(t => t.Namespace == ns))
                    continue;
                // Abstract together with Sealed is how a static class is emitted, so the marker
                // can be neither instantiated nor derived from.
                module.Types.Add(new TypeDefinition(ns, "LegacyNamespaceMarker",
                    TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed,
                    module.TypeSystem.Object));
            }

            var output = new MemoryStream();
            module.Write(output);
            return output.ToArray();
        }

        static void StubBody(MethodDefinition method)
        {
            // The facade is only compiled against, so the body is never run. The throw
            // keeps the method well-formed for any tool inspecting the facade.
            var il = method.Body.GetILProcessor();
            // Throwing null raises a NullReferenceException if the stub ever runs. The throw ends
            // every path, so the same body serves void and non-void methods without a return
            // value.
            il.Emit(OpCodes.Ldnull);
            il.Emit(OpCodes.Throw);
        }

        static TypeReference Find(ModuleDefinition module, string fullName)
        {
            // Only one trailing "[]" is stripped: "System.String[]" gives an array of
            // System.String, while "System.String[][]" looks up "System.String[]", finds nothing
            // and yields null.
            var array = fullName.EndsWith("[]", StringComparison.Ordinal);
            var name = array ? fullName.Substring(0, fullName.Length - 2) : fullName;
            TypeReference type = module.GetType(name);
            // Predefined types live in the core library rather than the game module, so
            // they are taken from the module's TypeSystem.
            type ??= name switch
            {
                "System.Void" => module.TypeSystem.Void,
                "System.String" => module.TypeSystem.String,
                "System.Boolean" => module.TypeSystem.Boolean,
                _ => null
            };
            if (type is null)
            {
                // Anything else is looked up in the assemblies the game references,
                // resolved through the module's resolver and imported into the facade.
                foreach (var reference in module.AssemblyReferences)
                {
                    var definition = module.AssemblyResolver.Resolve(reference)
                        ?.MainModule.GetType(name);
                    if (definition is null)
                        continue;
                    type = module.ImportReference(definition);
                    break;
                }
            }
            // Null when nothing matched, which makes the caller skip the whole entry.
            return type is null ? null : array ? new ArrayType(type) : type;
        }
    }
}
