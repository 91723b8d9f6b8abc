/*
 * Runs a line-based JSON server: Main checks its arguments, starts a background thread that ends
 * the process when the parent does, and hands stdin and stdout to Serve. Serve reads each
 * non-blank line, and Answer deserializes it into a Request, dispatches on Op and returns an
 * anonymous reply that Serve writes back as one JSON line. Answer gets the AbiRewriter and
 * ModCompiler for the request's managed folder through For, which builds them on first use and
 * keeps them in Served, so later requests for that folder reuse them. Any exception becomes an
 * error reply rather than ending the loop.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace WelneRex.Compiler
{
    // Serves the runtime's CompilerBridge: one JSON request a line on stdin, one reply a line on
    // stdout. Started as "--server --parent PID" and gone once that process is.
    internal static class Program
    {
        /// <summary>
        /// Each input line is deserialized into this. Compile uses Instructions, ManagedFolder and
        /// AllowHighRisk, rewrite uses Input, Output and ManagedFolder, and Id is echoed in every
        /// reply.
        /// </summary>
        internal sealed class Request
        {
            public string Op;
            public int Id;
            public CompileInstructions Instructions;
            public string Input;
            public string Output;
            public string ManagedFolder;
            public bool AllowHighRisk;
        }

        private static int Main(string[] args)
        {
            int server = Array.IndexOf(args, "--server");
            int parent = Array.IndexOf(args, "--parent");
            // Both flags must be present and --parent must be followed by an integer. For example
            // "--parent 1234 --server" passes, while "--server --parent" with nothing after it
            // fails the bounds check and exits with 2.
            if (server < 0 || parent < 0 || parent + 1 >= args.Length || !int.TryParse(args[parent + 1], out int pid))
            {
                Console.Error.WriteLine("usage: WelneRex.Compiler.exe --server --parent PID");
                return 2;
            }
            // A background thread never keeps the process alive on its own, and its
            // Environment.Exit also ends a Serve that is blocked on ReadLine.
            new Thread(() => WatchParent(pid)) { IsBackground = true }.Start();
            var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            // No byte-order mark on either stream. AutoFlush sends each reply line to the parent
            // as soon as it is written instead of leaving it in the buffer.
            var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
            Serve(input, output);
            return 0;
        }

        private static void WatchParent(int pid)
        {
            while (true)
            {
                try
                {
                    // GetProcessById throws ArgumentException when no process has that id, which
                    // is treated the same as an exited parent.
                    if (Process.GetProcessById(pid).HasExited)
                        break;
                }
                catch (ArgumentException)
                {
                    break;
                }
                Thread.Sleep(500);
            }
            Environment.Exit(0);
        }

        // The rewriter, and the compiler over it, are kept per managed folder for later requests.
        private static readonly Dictionary<string, (AbiRewriter Rewriter, ModCompiler Compiler)> Served =
            new Dictionary<string, (AbiRewriter, ModCompiler)>();

        internal static void Serve(TextReader input, TextWriter output)
        {
            string line;
            // ReadLine returns null at end of stream, so closing stdin ends the loop and Main
            // returns 0.
            while ((line = input.ReadLine()) != null)
            {
                // Blank lines get no reply at all, so replies are matched to requests by Id and
                // not by count.
                if (line.Trim().Length == 0)
                    continue;
                output.WriteLine(JsonConvert.SerializeObject(Answer(line)));
            }
        }

        internal static object Answer(string line)
        {
            Request request = null;
            try
            {
                // A line holding JSON null deserializes to null. The Op access then throws into
                // the catch with request still null.
                request = JsonConvert.DeserializeObject<Request>(line);
                if (request.Op == "compile")
                {
                    var reply = For(request.ManagedFolder).Compiler.Compile(request.Instructions, request.AllowHighRisk);
                    return new { request.Id, Reply = reply };
                }
                if (request.Op == "rewrite")
                {
                    // When the rewriter reports no change, no file is written and the reply
                    // carries Changed false.
                    var result = For(request.ManagedFolder).Rewriter.Rewrite(File.ReadAllBytes(request.Input));
                    if (result.Changed)
                        File.WriteAllBytes(request.Output, result.Data);
                    // On success Error is null, and the catch fills it instead, so a rewrite reply
                    // always has the same four fields.
                    return new { request.Id, result.Changed, Error = (string)null, Notes = result.Notes };
                }
                throw new InvalidOperationException("unknown operation " + request.Op);
            }
            catch (Exception e)
            {
                // Id falls back to 0 when the line could not be parsed.
                int id = request?.Id ?? 0;
                // A failed compile still answers with a CompileReply of State 2 and the message.
                // Every other failure, including unparseable lines and unknown ops, uses the
                // rewrite reply's shape.
                if (request?.Op == "compile")
                    return new { Id = id, Reply = new CompileReply { ID = request.Instructions?.ID ?? 0, State = 2, Message = "The mod compiler failed: " + e.Message } };
                return new { Id = id, Changed = false, Error = e.Message, Notes = new string[0] };
            }
        }

        /// <summary>
        /// Served has no lock, and Serve calls this one line at a time. A null folder makes the
        /// dictionary throw, which Answer turns into an error reply.
        /// </summary>
        private static (AbiRewriter Rewriter, ModCompiler Compiler) For(string managedFolder)
        {
            if (!Served.TryGetValue(managedFolder, out var served))
            {
                var rewriter = new AbiRewriter(managedFolder);
                Served[managedFolder] = served = (rewriter, new ModCompiler(rewriter));
            }
            return served;
        }
    }
}
