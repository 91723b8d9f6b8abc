// Stand-in for BepInEx 5's preloader, BepInEx/core/BepInEx.Preloader.dll, started by Doorstop. It
// does BepInEx's part for preloader patchers and no more: it finds the patchers in
// BepInEx/patchers, calls their Initialize, hands each the game assemblies its TargetDLLs name to
// Patch(AssemblyDefinition), loads the patched assemblies and calls their Finish. It has no
// chainloader and loads no plugins.
using Mono.Cecil;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Doorstop
{
    public static class Entrypoint
    {
        public static void Start() => BepInEx.Preloader.Preloader.Run();
    }
}

namespace BepInEx.Preloader
{
    internal static class Preloader
    {
        private const BindingFlags Static = BindingFlags.Public | BindingFlags.Static;

        internal static void Run()
        {
            // This file is BepInEx/core/BepInEx.Preloader.dll, two folders below the game root.
            string core = Path.GetDirectoryName(typeof(Preloader).Assembly.Location);
            string root = Path.GetFullPath(Path.Combine(core, "..", ".."));
            // The data folder's name is fixed here, whereas BepInEx works it out from the name of
            // the game's executable.
            string managed = Path.Combine(root, "People Playground_Data", "Managed");
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                string name = new AssemblyName(args.Name).Name + ".dll";
                string path = new[] { core, managed }.Select(f => Path.Combine(f, name)).FirstOrDefault(File.Exists);
                return path != null ? Assembly.LoadFrom(path) : null;
            };

            string folder = Path.Combine(root, "BepInEx", "patchers");
            List<Type> patchers = (Directory.Exists(folder) ? Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories) : new string[0])
                .SelectMany(f => Assembly.LoadFrom(f).GetTypes())
                .Where(t => t.GetProperty("TargetDLLs", Static) != null && t.GetMethod("Patch", Static, null, new[] { typeof(AssemblyDefinition) }, null) != null)
                .ToList();
            foreach (Type patcher in patchers)
                patcher.GetMethod("Initialize", Static, null, Type.EmptyTypes, null)?.Invoke(null, null);

            var resolver = new DefaultAssemblyResolver();
            resolver.AddSearchDirectory(managed);
            var patched = new List<AssemblyDefinition>();
            foreach (string dll in patchers.SelectMany(TargetsOf).Distinct())
            {
                string path = Path.Combine(managed, dll);
                if (!File.Exists(path))
                    continue;
                AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(path, new ReaderParameters { AssemblyResolver = resolver, InMemory = true });
                foreach (Type patcher in patchers.Where(p => TargetsOf(p).Contains(dll)))
                    patcher.GetMethod("Patch", Static, null, new[] { typeof(AssemblyDefinition) }, null).Invoke(null, new object[] { assembly });
                patched.Add(assembly);
            }
            foreach (AssemblyDefinition assembly in patched)
            {
                var image = new MemoryStream();
                assembly.Write(image);
                Assembly.Load(image.ToArray());
            }

            foreach (Type patcher in patchers)
                patcher.GetMethod("Finish", Static, null, Type.EmptyTypes, null)?.Invoke(null, null);
        }

        private static IEnumerable<string> TargetsOf(Type patcher) => (IEnumerable<string>)patcher.GetProperty("TargetDLLs", Static).GetValue(null, null);
    }
}
