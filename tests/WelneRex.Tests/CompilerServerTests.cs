/*
 * Drives the mod compiler's request loop directly. Each test writes mod sources into a temporary
 * folder, builds request objects and passes them as JSON lines through Program.Serve, reading back
 * one JSON reply per line. Compile shapes a compile request from CompileInstructions plus the
 * operation name, Id and Managed folder; rewrite requests are written inline as anonymous objects.
 * A compile reply carries a Reply with State, Message and Suspicious, and a rewrite reply carries
 * Changed, Notes and Error; in these tests State 1 is success and 2 a rejection. The last test
 * instead starts the compiler executable as its own process.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Mono.Cecil;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using WelneRex.Compiler;
using Xunit;

namespace WelneRex.Tests
{
    // The compiler's jobs, asked through its own request loop as CompilerBridge asks them.
    public sealed class CompilerServerTests : IDisposable
    {
        /// <summary>
        /// Every test class instance gets a uniquely named folder. Because xUnit builds one
        /// instance per test, each test has its own root, and Dispose deletes it.
        /// </summary>
        private readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "welnerex-" + Guid.NewGuid().ToString("N"))).FullName;
        private readonly string managed;

        public CompilerServerTests()
        {
            // The stand-in game's Managed/ folder, from the stand-ins this project builds.
            managed = Directory.CreateDirectory(Path.Combine(root, "Managed")).FullName;
            // Copies each assembly that defines one of these types into Managed/ under its own
            // file name, since compile requests name UnityEngine.CoreModule.dll and
            // Assembly-CSharp.dll there.
            foreach (var type in new[] { typeof(ModLoader), typeof(UnityEngine.GameObject), typeof(TMPro.TMP_Text), typeof(Steamworks.Ugc.Item) })
                File.Copy(type.Assembly.Location, Path.Combine(managed, Path.GetFileName(type.Assembly.Location)));
        }

        public void Dispose() => Directory.Delete(root, true);

        /// <summary>
        /// Written against the old names Modification and CatalogBehaviour.PerformMod; the first
        /// test checks that its compiled output refers to SpawnableModification and LegacyApi
        /// instead.
        /// </summary>
        private const string LegacyMod = @"using UnityEngine;
public class Mod
{
    public static void Main()
    {
        ModAPI.Register(new Modification
        {
            OriginalItem = ModAPI.FindSpawnable(""Brick""),
            NameOverride = ""Old brick"",
            AfterSpawn = (instance) => CatalogBehaviour.PerformMod(""Brick"", instance),
        });
    }
}";

        private string[] References => new[]
        {
            typeof(object).Assembly.Location,
            Path.Combine(managed, "UnityEngine.CoreModule.dll"),
            Path.Combine(managed, "Assembly-CSharp.dll"),
        };

        private string Mod(string name, params (string File, string Source)[] files)
        {
            string folder = Directory.CreateDirectory(Path.Combine(root, "Mods", name)).FullName;
            foreach (var (file, source) in files)
                File.WriteAllText(Path.Combine(folder, file), source);
            return folder;
        }

        /// <summary>
        /// Id is given both on the request and in the instructions, and the output goes to out plus
        /// the id plus .dll under root, where the first test opens it with Cecil. InsertSourceB64
        /// carries the extra source as base64 of its UTF-8 bytes, or null when none is given.
        /// </summary>
        private object Compile(int id, string folder, bool rejectShady = false, bool workshop = false, bool allowHighRisk = false, string insert = null) => new
        {
            Op = "compile",
            Id = id,
            ManagedFolder = managed,
            AllowHighRisk = allowHighRisk,
            Instructions = new CompileInstructions
            {
                ID = id,
                OutputFileName = Path.Combine(root, "out" + id + ".dll"),
                Paths = Directory.GetFiles(folder),
                AssemblyReferenceLocations = References,
                MainClass = "Mod",
                Directory = folder,
                RejectShadyCode = rejectShady,
                FromWorkshop = workshop,
                InsertSourceB64 = insert == null ? null : Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(insert)),
            },
        };

        private static List<JObject> Serve(params object[] requests)
        {
            var output = new StringWriter();
            // Requests that are already strings are sent as they stand, and all others are
            // serialized with Json.NET; they are joined one per line, and the whole output is read
            // once Serve returns.
            Program.Serve(new StringReader(string.Join("\n", requests.Select(r => r as string ?? JsonConvert.SerializeObject(r)))), output);
            // Empty lines are dropped, so each entry is one reply parsed from one line.
            return output.ToString().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(JObject.Parse).ToList();
        }

        internal static byte[] Build(string name, string source, params string[] references)
        {
            var compilation = CSharpCompilation.Create(name, new[] { CSharpSyntaxTree.ParseText(source) },
                references.Select(r => MetadataReference.CreateFromFile(r)), new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
            var stream = new MemoryStream();
            var result = compilation.Emit(stream);
            // A failed build fails the calling test here, with the diagnostics as the message,
            // instead of handing back bytes.
            Assert.True(result.Success, string.Join("\n", result.Diagnostics));
            return stream.ToArray();
        }

        [Fact]
        public void CompileTurnsALegacyModOntoThisGameAndServesTheNextModToo()
        {
            string first = Mod("first", ("Mod.cs", LegacyMod));
            string second = Mod("second", ("Mod.cs", "public class Mod { public static void Main() { UnityEngine.Debug.Log(GameVersion.Version); } }"));

            // Both requests go through a single Serve call, so the second reply shows the loop
            // goes on to serve another request after the first.
            var replies = Serve(Compile(1, first), Compile(2, second, insert: "public static class Greeting { public const string Text = \"Café crème\"; }"));

            Assert.Equal(new[] { 1, 2 }, replies.Select(r => (int)r["Id"]));
            Assert.All(replies, r => Assert.Equal(1, (int)r["Reply"]["State"]));
            using (var module = ModuleDefinition.ReadModule(Path.Combine(root, "out1.dll")))
            {
                var types = module.GetTypeReferences().Select(t => t.FullName).ToList();
                Assert.Contains("SpawnableModification", types);
                // The list holds full names, so this checks that no type reference to the old name
                // Modification remains.
                Assert.DoesNotContain("Modification", types);
                Assert.Contains(module.GetMemberReferences(), m => m.DeclaringType.FullName == "WelneRex.LegacyApi" && m.Name == "CatalogBehaviour_PerformMod");
                Assert.Contains(module.AssemblyReferences, r => r.Name == "WelneRex.Runtime");
            }
            using (var module = ModuleDefinition.ReadModule(Path.Combine(root, "out2.dll")))
                Assert.Equal("Café crème", module.GetType("Greeting").Fields.Single(f => f.Name == "Text").Constant);
        }

        [Fact]
        public void CompileRejectsBrokenShadyAndMissingCodeWithItsReason()
        {
            string broken = Mod("broken", ("Mod.cs", "public class Mod { void Main() { int x = } }"));
            string reader = Mod("reader", ("Mod.cs", "public class Mod { public static string Main() => System.IO.File.ReadAllText(\"secret.txt\"); }"));
            string native = Mod("native", ("Mod.cs", LegacyMod));
            // A DLL made with Cecil that holds only a module reference to kernel32.dll. It sits
            // beside valid legacy source, so this request's rejection comes from the binary alone.
            var assembly = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition("native", new Version(1, 0)), "native", ModuleKind.Dll);
            assembly.MainModule.ModuleReferences.Add(new ModuleReference("kernel32.dll"));
            assembly.Write(Path.Combine(native, "native.dll"));
            string empty = Mod("empty", ("readme.txt", "no code here"));

            // Each request fails for one reason: a syntax error, a file read with RejectShadyCode
            // set, a native binary in a Workshop mod, and a folder with no .cs files.
            var replies = Serve(Compile(1, broken), Compile(2, reader, rejectShady: true), Compile(3, native, workshop: true), Compile(4, empty))
                .Select(r => r["Reply"]).ToList();

            Assert.All(replies, r => Assert.Equal(2, (int)r["State"]));
            // The syntax error message starts with in, then the file path, then the error text,
            // and ends with two comma-separated numbers.
            Assert.Matches(@"^in .*Mod\.cs, .+ at \d+,\d+", (string)replies[0]["Message"]);
            Assert.True((bool)replies[1]["Suspicious"]);
            Assert.Contains("System.IO.File.ReadAllText", (string)replies[1]["Message"]);
            Assert.Equal("Illegal binary: " + Path.Combine(native, "native.dll"), (string)replies[2]["Message"]);
            // The illegal binary is rejected but is not marked suspicious, unlike the file read.
            Assert.False((bool)replies[2]["Suspicious"]);
            Assert.Equal("No source files could be succesfully parsed", (string)replies[3]["Message"]);
        }

        [Fact]
        public void HighRiskCodeCompilesOnlyWhenTheInstallAllowsIt()
        {
            string mod = Mod("domain", ("Mod.cs", "public class Mod { public static void Main() { System.AppDomain.CurrentDomain.GetAssemblies(); } }"));

            // RejectShadyCode stays false in both requests, so the AppDomain call is refused by
            // the high-risk check alone, and AllowHighRisk lifts that check.
            var replies = Serve(Compile(1, mod), Compile(2, mod, allowHighRisk: true)).Select(r => r["Reply"]).ToList();

            Assert.Equal(2, (int)replies[0]["State"]);
            Assert.True((bool)replies[0]["Suspicious"]);
            Assert.Contains("System.AppDomain", (string)replies[0]["Message"]);
            Assert.Equal(1, (int)replies[1]["State"]);
        }

        [Fact]
        public void RewriteUpdatesADllBuiltAgainstTheOldNamesAndLeavesOthersAlone()
        {
            // A game assembly with 0.2's names, for a DLL built against it.
            string old = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "old")).FullName, "Assembly-CSharp.dll");
            File.WriteAllBytes(old, Build("Assembly-CSharp", @"
public class SpawnableAsset { }
public class Modification { }
public class ObjectState { }
public class ClipboardControllerBehaviour { public ObjectState[] ObjectStateInClipboard { get; set; } }
public static class CatalogBehaviour { public static void PerformMod(string name, UnityEngine.GameObject instance) { } }",
                typeof(object).Assembly.Location, Path.Combine(managed, "UnityEngine.CoreModule.dll")));
            string input = Path.Combine(root, "oldmod.dll");
            // Pack uses all three kinds of old name: a type, a property getter and a static
            // method, each of which is expected back as a note.
            File.WriteAllBytes(input, Build("oldmod", @"
public static class Pack
{
    public static object Make() => new Modification();
    public static ObjectState[] Copied(ClipboardControllerBehaviour c) => c.ObjectStateInClipboard;
    public static void Perform(UnityEngine.GameObject g) => CatalogBehaviour.PerformMod(""Brick"", g);
}", typeof(object).Assembly.Location, Path.Combine(managed, "UnityEngine.CoreModule.dll"), old));
            string plain = Path.Combine(root, "plain.dll");
            // References only mscorlib, so none of the old names can appear in it.
            File.WriteAllBytes(plain, Build("plain", "public static class Plain { }", typeof(object).Assembly.Location));

            var replies = Serve(
                new { Op = "rewrite", Id = 1, Input = input, Output = input + ".out", ManagedFolder = managed },
                new { Op = "rewrite", Id = 2, Input = plain, Output = plain + ".out", ManagedFolder = managed });

            Assert.True((bool)replies[0]["Changed"]);
            Assert.Null((string)replies[0]["Error"]);
            var notes = replies[0]["Notes"].Select(n => (string)n).ToList();
            Assert.Contains("type Modification -> SpawnableModification", notes);
            Assert.Contains("call CatalogBehaviour.PerformMod -> LegacyApi.CatalogBehaviour_PerformMod", notes);
            Assert.Contains("call ClipboardControllerBehaviour.get_ObjectStateInClipboard -> LegacyApi.ClipboardControllerBehaviour_get_ObjectStateInClipboard", notes);
            Assert.True(File.Exists(input + ".out"));
            Assert.False((bool)replies[1]["Changed"]);
            // An input with nothing to change gets Changed false and no output file at all.
            Assert.False(File.Exists(plain + ".out"));
        }

        [Fact]
        public void AFailedRequestGetsAnErrorReplyAndTheServerGoesOn()
        {
            string mod = Mod("ok", ("Mod.cs", LegacyMod));

            // Request 1 names a missing file, and request 2 gives a Managed folder that does not
            // exist, with no output name or main class. The valid third request checks that
            // neither failure stopped the loop.
            var replies = Serve(
                new { Op = "rewrite", Id = 1, Input = Path.Combine(root, "missing.dll"), Output = Path.Combine(root, "x.dll"), ManagedFolder = managed },
                new { Op = "compile", Id = 2, ManagedFolder = Path.Combine(root, "no game here"), Instructions = new CompileInstructions { ID = 2, Paths = Directory.GetFiles(mod), AssemblyReferenceLocations = new[] { Path.Combine(managed, "Assembly-CSharp.dll") } } },
                Compile(3, mod));

            Assert.Contains("missing.dll", (string)replies[0]["Error"]);
            Assert.Equal(2, (int)replies[1]["Reply"]["State"]);
            Assert.Equal(1, (int)replies[2]["Reply"]["State"]);
        }

        [Fact]
        public void TheServerEndsWhenItsParentProcessEnds()
        {
            // sleep 600 gives a parent process that stays alive until it is killed; both sleep and
            // mono must be on the PATH for this test.
            var parent = Process.Start(new ProcessStartInfo("sleep", "600") { UseShellExecute = false });
            var server = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WelneRex.Compiler.exe") + "\" --server --parent " + parent.Id)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            // Standard input stays open after this request, so the server cannot end by reaching
            // the end of its input; its exit has to come from watching the parent.
            server.StandardInput.WriteLine(JsonConvert.SerializeObject(Compile(1, Mod("first", ("Mod.cs", LegacyMod)))));
            server.StandardInput.Flush();

            Assert.Equal(1, (int)JObject.Parse(server.StandardOutput.ReadLine())["Reply"]["State"]);
            Assert.False(server.HasExited, "the compiler ended while its parent ran");
            parent.Kill();
            parent.WaitForExit();
            // Allows up to 30 seconds for the exit, and the exit code must then be 0.
            Assert.True(server.WaitForExit(30000), "the compiler still runs after its parent ended");
            Assert.Equal(0, server.ExitCode);
        }
    }
}
