using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Mono.Cecil;

namespace WelneRex.Preloader
{
    /// <summary>
    /// Starts WelneRex from BepInEx 5's preloader and adds the members old mods need to the game's
    /// Assembly-CSharp. The work is the runtime's, in the game's WelneRex/ folder; this only hands
    /// BepInEx's calls on to it.
    /// </summary>
    public static class Patcher
    {
        private static Assembly runtime;

        public static IEnumerable<string> TargetDLLs { get; } = new[] { "Assembly-CSharp.dll" };

        public static void Initialize()
        {
            // This file is BepInEx/patchers/WelneRex/WelneRex.Preloader.dll, three folders below
            // the game root.
            string root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Patcher).Assembly.Location), "..", "..", ".."));
            runtime = Assembly.LoadFrom(Path.Combine(root, "WelneRex", "WelneRex.Runtime.dll"));
            Call("WelneRex.BepInExEntry", "Start");
        }

        public static void Patch(AssemblyDefinition assembly)
        {
            Call("WelneRex.LegacyMembers", "Add", assembly.MainModule);
        }

        public static void Finish()
        {
            Call("WelneRex.BepInExEntry", "GamePatched");
        }

        private static void Call(string type, string method, params object[] arguments)
        {
            runtime.GetType(type, true).GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);
        }
    }
}
