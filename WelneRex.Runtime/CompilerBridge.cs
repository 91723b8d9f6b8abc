/*
 * Runs one compiler child process and talks to it in line-delimited JSON over redirected stdin and
 * stdout. Send holds Gate, starts the process if needed, stamps the request with a fresh id, the
 * Managed folder and the high-risk setting, writes one line, then polls Replies until a line with
 * that id shows up, the process exits, or the timeout passes. A background thread per process
 * reads stdout and files each line under its Id; another logs stderr. On a timeout the process is
 * killed, and the next Send starts a new one. Compile turns every failure into a failed response,
 * while Rewrite throws.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace WelneRex
{
    /// <summary>
    /// stdin/stdout channel to WelneRex.Compiler.exe. One process serves
    /// both compiling scripts and rewriting assemblies. Requests are
    /// serialised; the caller blocks until the reply arrives or times out.
    /// </summary>
    internal static class CompilerBridge
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// Written by the stdout reader thread and drained by Send. Ids keep growing across
        /// restarts, so a late line from a killed process can't match a later request.
        /// </summary>
        private static readonly ConcurrentDictionary<int, string> Replies = new ConcurrentDictionary<int, string>();
        private static Process process;
        private static StreamWriter input;
        /// <summary>
        /// Only ever incremented, so the first request gets id 1 and no id repeats within a run.
        /// </summary>
        private static int nextId;

        private static string CompilerPath
        {
            get { return Path.Combine(Bootstrap.OwnFolder, "compiler", "WelneRex.Compiler.exe"); }
        }

        /// <summary>
        /// Sent as a single JSON line. Op picks "compile" or "rewrite", and the fields that op
        /// doesn't use are still serialised, as null or false.
        /// </summary>
        private sealed class Request
        {
            public string Op;
            public int Id;
            public CompileRequest Instructions;
            public string Input;
            public string Output;
            public string ManagedFolder;
            public bool AllowHighRisk;
        }

        /// <summary>
        /// Deserialised straight from the reply line. AssemblyRewrite reads the output file only
        /// when Changed is true, and treats a non-empty Error as a failure.
        /// </summary>
        internal sealed class RewriteReply
        {
            public int Id;
            public bool Changed;
            public string Error;
            public string[] Notes;
        }

        /// <summary>
        /// Compile a script. Never throws: failures come back in the result.
        /// </summary>
        internal static CompileResponse Compile(CompileRequest instructions, TimeSpan timeout)
        {
            try
            {
                // Send returns null only on a timeout. A compiler exit or a missing compiler
                // throws instead, and lands in the catch below.
                string reply = Send(new Request { Op = "compile", Instructions = instructions }, timeout);
                if (reply == null)
                {
                    return new CompileResponse
                    {
                        State = CompileState.Failed,
                        Message = string.Format("Compilation timeout! Mod took over {0} seconds to compile and will be ignored.", (int)timeout.TotalSeconds),
                    };
                }
                // The reply line is the whole envelope; only its Reply part is returned.
                CompileResponse response = JsonConvert.DeserializeObject<CompileReplyEnvelope>(reply).Reply;
                if (response == null)
                {
                    // JSON for a missing Reply comes back as null, not as state 0
                    response = new CompileResponse { State = CompileState.Failed, Message = "Invalid reply from compiler" };
                }
                return response;
            }
            catch (Exception e)
            {
                Log.Error("compiler request failed", e);
                return new CompileResponse { State = CompileState.Failed, Message = "The mod compiler failed: " + e.Message };
            }
        }

        /// <summary>
        /// Unlike Compile, this lets timeouts, exits and a missing compiler escape as exceptions,
        /// which AssemblyRewrite.Process catches before loading the original bytes. The limit is
        /// fixed at 60 seconds.
        /// </summary>
        internal static RewriteReply Rewrite(string inputPath, string outputPath)
        {
            string reply = Send(new Request { Op = "rewrite", Input = inputPath, Output = outputPath }, TimeSpan.FromSeconds(60));
            if (reply == null)
            {
                throw new TimeoutException("the compiler did not answer a rewrite request in time");
            }
            return JsonConvert.DeserializeObject<RewriteReply>(reply);
        }

        internal static string ManagedFolder
        {
            get { return Path.Combine(Bootstrap.GameRoot, "People Playground_Data", "Managed"); }
        }

        private static string Send(Request request, TimeSpan timeout)
        {
            // Only one request is in flight at a time, and the shared writer is never used by two
            // threads. Other callers wait here, each for up to its own timeout on top of the wait.
            lock (Gate)
            {
                EnsureRunning();
                request.Id = Interlocked.Increment(ref nextId);
                request.ManagedFolder = ManagedFolder;
                // Relies on Bootstrap.Config, which Bootstrap.Start reads before anything can send
                // a request.
                request.AllowHighRisk = Bootstrap.Config.AllowHighRiskCode;
                input.WriteLine(JsonConvert.SerializeObject(request));
                input.Flush();

                Stopwatch watch = Stopwatch.StartNew();
                // Polls about every 5 ms. The reply is looked up before the exit check, so a reply
                // that was already filed still wins over the process having exited.
                while (watch.Elapsed < timeout)
                {
                    if (Replies.TryRemove(request.Id, out string reply))
                    {
                        return reply;
                    }
                    if (process.HasExited)
                    {
                        // Compile turns this into a failed response. Rewrite passes it on to its
                        // caller.
                        throw new IOException("the mod compiler exited with code " + process.ExitCode);
                    }
                    Thread.Sleep(5);
                }
                // a hung compile must not hang the game: drop the process and
                // let the next request start fresh
                Log.Warn("compiler request " + request.Op + " timed out; restarting the compiler");
                // Clears process and input, so the next EnsureRunning starts a new compiler
                // instead of reusing the hung one.
                Kill();
                return null;
            }
        }

        /// <summary>
        /// Reuses a live process. Otherwise Kill first releases what is left of an exited one, and
        /// a missing executable throws FileNotFoundException.
        /// </summary>
        private static void EnsureRunning()
        {
            if (process != null && !process.HasExited)
            {
                return;
            }
            Kill();
            if (!File.Exists(CompilerPath))
            {
                throw new FileNotFoundException("mod compiler not installed", CompilerPath);
            }
            ProcessStartInfo info = new ProcessStartInfo(CompilerPath)
            {
                // tells the compiler which process it serves
                Arguments = "--server --parent " + Process.GetCurrentProcess().Id,
                WorkingDirectory = Path.GetDirectoryName(CompilerPath),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            process = Process.Start(info);
            // Replaces the default stdin writer with UTF-8 without a byte-order mark, so no BOM
            // comes before the first JSON line.
            input = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true };
            // Each reader thread gets the process it was started for, so it keeps reading that
            // process even after the field is replaced or cleared.
            Process own = process;
            // Background threads don't keep the game process alive when it exits.
            new Thread(() => ReadReplies(own)) { IsBackground = true, Name = "WelneRex compiler stdout" }.Start();
            new Thread(() => ReadErrors(own)) { IsBackground = true, Name = "WelneRex compiler stderr" }.Start();
            Log.Info("started mod compiler, pid " + process.Id);
        }

        /// <summary>
        /// Files each reply line under its Id for Send to pick up.
        /// </summary>
        private static void ReadReplies(Process own)
        {
            try
            {
                string line;
                // ReadLine returns null once the process's stdout closes, which ends this thread.
                while ((line = own.StandardOutput.ReadLine()) != null)
                {
                    int id;
                    try
                    {
                        // Only Id is read here; the full parse happens in Compile or Rewrite.
                        // Valid JSON without an Id is filed under 0, which Send never asks for,
                        // because ids start at 1.
                        id = JsonConvert.DeserializeAnonymousType(line, new { Id = 0 }).Id;
                    }
                    catch
                    {
                        // a stray diagnostic printed to stdout has no id; never
                        // let it end this loop, or every later reply is lost
                        Log.Warn("compiler: " + line);
                        continue;
                    }
                    // The indexer overwrites an entry, so a second line with the same id replaces
                    // the first.
                    Replies[id] = line;
                }
            }
            catch (Exception e)
            {
                Log.Warn("compiler output closed: " + e.Message);
            }
        }

        /// <summary>
        /// Draining stderr keeps the child from blocking on a full pipe, and surfaces its messages
        /// in the log.
        /// </summary>
        private static void ReadErrors(Process own)
        {
            try
            {
                string line;
                while ((line = own.StandardError.ReadLine()) != null)
                {
                    Log.Warn("compiler: " + line);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Safe to call with no process running. Send calls it on a timeout, and EnsureRunning
        /// calls it before each start.
        /// </summary>
        internal static void Kill()
        {
            try
            {
                if (process != null && !process.HasExited)
                {
                    process.Kill();
                }
            }
            catch
            {
            }
            // The old process's handle and input pipe are released (a broken pipe may throw on
            // closing), and the fields are cleared even if Kill throws, so EnsureRunning always
            // starts fresh.
            try { input?.Dispose(); } catch { }
            // Releases the handle even when Kill above failed.
            process?.Dispose();
            process = null;
            input = null;
        }

        /// <summary>
        /// The shape of a compile reply line: the echoed request Id plus the CompileResponse.
        /// </summary>
        private sealed class CompileReplyEnvelope
        {
            public int Id;
            public CompileResponse Reply;
        }
    }
}
