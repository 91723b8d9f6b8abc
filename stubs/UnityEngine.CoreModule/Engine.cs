// Stand-in for Unity's UnityEngine.CoreModule (see Objects.cs): the console, the application,
// time, coroutines, scenes, events and plain values, with only the members the project calls.
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) => Write(message, LogType.Log);

        public static void LogWarning(object message) => Write(message, LogType.Warning);

        public static void LogError(object message) => Write(message, LogType.Error);

        public static void LogException(Exception exception) => Write(exception, LogType.Exception);

        private static void Write(object message, LogType type)
        {
            string text = message?.ToString() ?? "Null";
            Console.WriteLine(type == LogType.Log ? text : type + ": " + text);
            // Only exceptions pass a stack trace to logMessageReceived here, while Unity by
            // default passes one for other log types as well.
            Application.Raise(text, type == LogType.Exception ? (message as Exception)?.StackTrace ?? "" : "", type);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        public static event Action quitting;

        internal static void Raise(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);

        /// <summary>
        /// Only prints the address, while Unity's OpenURL hands it to the system to open.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("OpenURL " + url);

        // Tells the game it is closing, then ends the process.
        public static void Quit()
        {
            quitting?.Invoke();
            Console.Out.Flush();
            // The process ends inside this call, while Unity's Quit returns and closes the player
            // later, after the current frame.
            Environment.Exit(0);
        }
    }

    public static class Time
    {
        /// <summary>
        /// The clock starts when Time is first used, not when the process starts as Unity's counter
        /// does.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;

        public static int Max(int a, int b) => a > b ? a : b;
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        // Steps a routine to its end: a nested routine runs in place, a wait sleeps, and a frame
        // (yield return null) is a millisecond.
        internal static void Run(IEnumerator routine)
        {
            // Runs on the caller's thread and blocks it until the routine finishes, while Unity's
            // StartCoroutine returns at once and steps the routine once per frame.
            while (routine.MoveNext())
            {
                switch (routine.Current)
                {
                    case IEnumerator nested: Run(nested); break;
                    case WaitForSeconds wait: Thread.Sleep(TimeSpan.FromSeconds(wait.seconds)); break;
                    default: Thread.Sleep(1); break;
                }
            }
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public void Reset() { }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float until;

        public WaitForSecondsRealtime(float time) => until = Time.realtimeSinceStartup + time;

        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }

    public static class ScreenCapture
    {
        // Nothing is drawn here, so the screenshot is a blank placeholder image.
        public static void CaptureScreenshot(string filename) => File.WriteAllBytes(filename, Png.Blank(16, 9));
    }

    // Writes a blank RGBA PNG, the stand-in's only image.
    internal static class Png
    {
        internal static byte[] Blank(int width, int height)
        {
            var raw = new byte[(width * 4 + 1) * height];
            var data = new MemoryStream();
            data.WriteByte(0x78);
            data.WriteByte(0x9C);
            using (var deflate = new DeflateStream(data, CompressionMode.Compress, true))
                deflate.Write(raw, 0, raw.Length);
            uint a = 1, b = 0;
            foreach (byte x in raw) { a = (a + x) % 65521; b = (b + a) % 65521; }
            Big(data, (b << 16) | a);

            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            var header = new MemoryStream();
            Big(header, (uint)width);
            Big(header, (uint)height);
            header.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
            Chunk(png, "IHDR", header.ToArray());
            Chunk(png, "IDAT", data.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void Chunk(Stream png, string type, byte[] data)
        {
            Big(png, (uint)data.Length);
            byte[] body = type.Select(c => (byte)c).Concat(data).ToArray();
            png.Write(body, 0, body.Length);
            uint crc = 0xFFFFFFFF;
            foreach (byte x in body)
            {
                crc ^= x;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            Big(png, ~crc);
        }

        private static void Big(Stream s, uint v)
        {
            s.WriteByte((byte)(v >> 24));
            s.WriteByte((byte)(v >> 16));
            s.WriteByte((byte)(v >> 8));
            s.WriteByte((byte)v);
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);

        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);

        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0, 0, 0);

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1, 1, 1);

        public static Color yellow => new Color(1, 0.92f, 0.016f);

        public static Color red => new Color(1, 0, 0);
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public int buildIndex { get; internal set; }

        /// <summary>
        /// Unity gives the scene's asset name, but here the name is built from the build index.
        /// </summary>
        public string name => "Scene " + buildIndex;

        public GameObject[] GetRootGameObjects()
        {
            int index = buildIndex;
            return GameObject.Live().Where(g => g.transform.parent == null && !g.keepOnLoad && g.scene.buildIndex == index).ToArray();
        }
    }

    // Scenes hold no content of their own here: loading one destroys the last one's objects
    // (but those kept with DontDestroyOnLoad) and tells sceneLoaded, whose handlers fill it.
    public static class SceneManager
    {
        private static Scene active;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => active;

        /// <summary>
        /// The old scene's objects are destroyed and sceneLoaded is raised before this call
        /// returns, while Unity's LoadScene finishes on the next frame.
        /// </summary>
        public static void LoadScene(int buildIndex)
        {
            foreach (GameObject root in active.GetRootGameObjects())
                Object.Destroy(root);
            active = new Scene { buildIndex = buildIndex };
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public class UnityEvent
    {
        private event UnityAction listeners;

        public void AddListener(UnityAction call) => listeners += call;

        public void RemoveListener(UnityAction call) => listeners -= call;

        public void Invoke() => listeners?.Invoke();
    }
}

namespace UnityEngine.UI
{
    public class Button : Behaviour
    {
        public UnityEvent onClick { get; } = new UnityEvent();
    }
}
