using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

namespace WelneRex
{
    /// <summary>
    /// A plain log file, easy to read without knowing anything about this game.
    /// </summary>
    internal static class Log
    {
        /// <summary>
        /// These values are only compared, to choose the Unity console method.
        /// </summary>
        private const int InfoSeverity = 0;
        private const int WarnSeverity = 1;
        private const int ErrorSeverity = 2;

        private static readonly object Gate = new object();
        private static StreamWriter writer;
        internal static bool UnityReady;

        internal static void Init(string folder)
        {
            try
            {
                Directory.CreateDirectory(folder);

                string path = Path.Combine(folder, "runtime.log");
                string previous = Path.Combine(folder, "runtime.prev.log");

                // Keep exactly one earlier session: enough to diagnose a crash, not a disk leak.
                if (File.Exists(path))
                {
                    // File.Move fails when the target exists, so the older copy is deleted first.
                    if (File.Exists(previous))
                    {
                        File.Delete(previous);
                    }

                    File.Move(path, previous);
                }

                // AutoFlush puts each line on disk at once, so a crash loses nothing already
                // written. FileShare.ReadWrite lets the file be opened while the game runs.
                // Written as UTF-8 without a BOM.
                writer = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write,
                    FileShare.ReadWrite), new UTF8Encoding(false)) { AutoFlush = true };
            }
            catch
            {
                // No log file must never take the game down with it.
                writer = null;
            }
        }

        internal static void Info(string message) => Write("INFO ", message, InfoSeverity);
        internal static void Warn(string message) => Write("WARN ", message, WarnSeverity);

        internal static void Error(string message) => Write("ERROR", message, ErrorSeverity);

        internal static void Error(string message, Exception e) =>
            Write("ERROR", message + ": " + e, ErrorSeverity);

        private static void Write(string level, string message, int severity)
        {
            string line = $"[{DateTime.Now:HH:mm:ss.fff}] {level} {message}";

            // Serialises writes from background tasks and the main thread.
            lock (Gate)
            {
                try
                {
                    writer?.WriteLine(line);
                }
                catch
                {
                    // The disk being full must not stop the game loading mods.
                }
            }

            // The file line is always written. Forwarding to the Unity console waits until
            // UnityReady is set.
            if (!UnityReady)
            {
                return;
            }

            try
            {
                // After one rejected message, forwarding stays off for the rest of the session.
                ToUnity("[WelneRex] " + message, severity);
            }
            catch
            {
                // If Unity rejects a message, the file copy above remains.
                UnityReady = false;
            }
        }

        // Touches Unity's console, so it is kept out of any method that might run before the engine
        // is initialised. The JIT resolves it only when this is called, which is from Unity.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ToUnity(string text, int severity)
        {
            if (severity == ErrorSeverity)
            {
                Debug.LogError(text);
            }
            else if (severity == WarnSeverity)
            {
                Debug.LogWarning(text);
            }
            else
            {
                Debug.Log(text);
            }
        }
    }
}
