using System;
using System.Diagnostics;
using System.IO;

namespace WelneRex.Tests
{
    // A stand-in game folder laid out by the README's command, with the runtime installed, and
    // the player run in it as a process.
    internal sealed class GameFolder : IDisposable
    {
        internal static readonly string Top = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
        internal readonly string Root = Path.Combine(Path.GetTempPath(), "welnerex-game-" + Guid.NewGuid().ToString("N"));

        // install: --runtime (Doorstop starts the runtime) or --bepinex (Doorstop starts BepInEx).
        internal GameFolder(string install = "--runtime")
        {
            Run("bash", "\"" + Path.Combine(Top, "stubs", "make-game-folder.sh") + "\" \"" + Root + "\" " + install, Top);
        }

        public void Dispose() => Directory.Delete(Root, true);

        internal string PathOf(string relative) => Path.Combine(Root, relative);

        internal string Log => File.ReadAllText(PathOf("WelneRex/logs/runtime.log"));

        internal void Write(string relative, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf(relative)));
            File.WriteAllText(PathOf(relative), text);
        }

        // A legacy mod: mod.json with its script, and the script.
        internal void Mod(string name, string script)
        {
            Write("Mods/" + name + "/mod.json", "{ \"Name\": \"" + name + "\", \"Author\": \"Tester\", \"Scripts\": [\"" + name + ".cs\"], \"EntryPoint\": \"" + name + "\" }");
            Write("Mods/" + name + "/" + name + ".cs", script);
        }

        // Starts the player in the folder, with NAME=VALUE environment settings, and returns what
        // it printed.
        internal string Play(params string[] environment) => Run("mono", "\"People Playground.exe\"", Root, environment);

        private static string Run(string program, string arguments, string folder, params string[] environment)
        {
            var info = new ProcessStartInfo(program, arguments)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (string setting in environment)
                info.EnvironmentVariables[setting.Substring(0, setting.IndexOf('='))] = setting.Substring(setting.IndexOf('=') + 1);
            using (var process = Process.Start(info))
            {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(180000))
                {
                    process.Kill();
                    throw new TimeoutException(program + " " + arguments + " did not end");
                }
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(program + " " + arguments + " exited with " + process.ExitCode + ":\n" + output + error.Result);
                return output + error.Result;
            }
        }
    }
}
