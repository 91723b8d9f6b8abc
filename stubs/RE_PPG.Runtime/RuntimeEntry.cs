// Stand-in for RE_PPG's mod runtime, the other loader of C# mods that WelneRex holds back: its
// start takes the call that confirms it and hands back its shutdown. Here Doorstop's chain starts
// it, as RE_PPG's BepInEx plugin would.
using System;

namespace RePpg.Mods
{
    public static class RuntimeEntry
    {
        public static Action Start(Action started)
        {
            Console.WriteLine("RE_PPG: mod runtime started");
            started?.Invoke();
            return () => Console.WriteLine("RE_PPG: mod runtime shut down");
        }
    }
}

namespace Doorstop
{
    public static class Entrypoint
    {
        public static void Start() => RePpg.Mods.RuntimeEntry.Start(() => Console.WriteLine("RE_PPG: start confirmed"));
    }
}
