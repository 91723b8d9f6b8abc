using System;
using WelneRex;

namespace Doorstop
{
    /// <summary>
    /// The entry point the Doorstop proxy calls early in Unity's boot.
    /// </summary>
    public static class Entrypoint
    {
        public static void Start()
        {
            try
            {
                Bootstrap.Start();
            }
            catch (Exception e)
            {
                // Bootstrap can fail before Log.Init runs, so logging may throw too; nothing may
                // escape into the proxy.
                try { Log.Error("bootstrap failed", e); } catch { }
            }
        }
    }
}
