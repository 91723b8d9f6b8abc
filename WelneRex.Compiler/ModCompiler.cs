/*
 * Compiles a mod's C# sources into a library and returns a reply for the request's ID. It gathers
 * the inline source and any existing .cs files, and may scan the mod directory for binaries. It
 * builds the references, putting the facade in place of Assembly-CSharp.dll, then parses the
 * sources and runs the risk scanners on each tree. It stops on the first error diagnostic;
 * otherwise it emits the assembly, passes it through AbiRewriter and writes the result. The facade
 * is built from rewriter.Game on first use and cached, so every later compile on the same
 * ModCompiler reuses that image.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace WelneRex.Compiler
{
    /// <summary>
    /// Request fields as filled in by the caller; Compile treats null Paths or
    /// AssemblyReferenceLocations as empty.
    /// </summary>
    public sealed class CompileInstructions
    {
        public int ID;
        public string OutputFileName;
        public string[] Paths;
        public string[] AssemblyReferenceLocations;
        public string MainClass;
        public string Directory;
        public bool RejectShadyCode;
        public bool FromWorkshop;
        public string InsertSourceB64;
        public string AssemblyName;
        public bool Trusted;                                    // as stated by the request; high-risk rejection is governed by the caller
    }

    // Compiles a mod against the legacy facade and retargets the output onto the modded
    // assembly. State 2 with a message is a rejection, state 1 is success.
    internal sealed class ModCompiler
    {
        private readonly AbiRewriter rewriter;

        internal ModCompiler(AbiRewriter rewriter) => this.rewriter = rewriter;

        /// <summary>
        /// Built lazily the first time a location named Assembly-CSharp.dll appears, then kept in
        /// the field below for every later compile.
        /// </summary>
        private MetadataReference Facade => facade ??= MetadataReference.CreateFromImage(
            LegacyFacade.Build(rewriter.Game), documentation: null, filePath: "Assembly-CSharp.dll");
        private MetadataReference facade;

        internal CompileReply Compile(CompileInstructions instructions, bool allowHighRisk)
        {
            // A rejection has State 2 and leaves Suspicious at its default; the scanner paths
            // build their own reply with Suspicious set.
            CompileReply Rejection(string message) => new CompileReply { ID = instructions.ID, State = 2, Message = message };

            var sources = new List<(string Source, string File)>();
            // Inline source is added first with an empty file path, so it wins the duplicate
            // filter below; invalid base64 throws from Convert and is not caught here.
            if (!string.IsNullOrWhiteSpace(instructions.InsertSourceB64))
                sources.Add((Encoding.UTF8.GetString(Convert.FromBase64String(instructions.InsertSourceB64)), ""));

            // The old output is deleted before any check, so a rejected compile leaves no stale
            // assembly at that path.
            if (System.IO.File.Exists(instructions.OutputFileName))
                System.IO.File.Delete(instructions.OutputFileName);

            // The binary scan runs only for workshop mods or when shady code is rejected, and only
            // if the directory exists; a workshop hit is a plain rejection, a local hit is marked
            // suspicious.
            if (instructions.FromWorkshop || instructions.RejectShadyCode)
            {
                if (System.IO.Directory.Exists(instructions.Directory))
                {
                    var illegal = BinaryScan.FindIllegalBinary(instructions.Directory);
                    if (illegal != null)
                        return instructions.FromWorkshop
                            ? Rejection("Illegal binary: " + illegal)
                            : new CompileReply { ID = instructions.ID, State = 2, Message = "Illegal binary: " + illegal, Suspicious = true };
                }
            }

            // Paths that do not end in .cs or do not exist are skipped silently.
            foreach (var path in instructions.Paths ?? new string[0])
            {
                if (path.EndsWith(".cs") && System.IO.File.Exists(path))
                    sources.Add((System.IO.File.ReadAllText(path), path));
            }

            var references = new List<MetadataReference>();
            // Distinct removes only identical location strings; the first reference that fails to
            // load aborts the whole compile.
            foreach (var location in (instructions.AssemblyReferenceLocations ?? new string[0]).Distinct())
            {
                try
                {
                    // Assembly-CSharp.dll is replaced by the facade; every other reference
                    // is taken from its file.
                    if (string.Equals(Path.GetFileName(location), "Assembly-CSharp.dll",
                        StringComparison.OrdinalIgnoreCase))
                        references.Add(Facade);
                    else
                        references.Add(MetadataReference.CreateFromFile(location));
                }
                catch (Exception ex)
                {
                    return Rejection("Assembly referencing error: " + ex.Message);
                }
            }

            var trees = new List<SyntaxTree>();
            // Sources with identical text are parsed once, keeping the first, so a file whose text
            // matches another source does not define the same types twice.
            foreach (var (source, file) in sources.GroupBy(s => s.Source).Select(g => g.First()))
            {
                try
                {
                    trees.Add(CSharpSyntaxTree.ParseText(source, ParseOptions, file, Encoding.UTF8));
                }
                catch (Exception ex)
                {
                    return Rejection("Error: " + ex.Message);
                }
            }

            // Every source either adds a tree or returns a rejection, so this is reached only when
            // there were no sources at all.
            if (trees.Count == 0)
                return Rejection("No source files could be succesfully parsed");

            // Without a requested name each compile gets a fresh GUID, so two unnamed mods never
            // share an assembly name.
            var assemblyName = !string.IsNullOrWhiteSpace(instructions.AssemblyName)
                ? instructions.AssemblyName
                : Guid.NewGuid().ToString();
            var compilation = CSharpCompilation.Create(assemblyName, trees, references, Options);

            foreach (var tree in trees)
            {
                // Scanning happens before errors are checked, so code that fails to compile is
                // still scanned; the first tree to fail a scan ends the compile.
                var model = compilation.GetSemanticModel(tree, ignoreAccessibility: true);

                // High-risk code is scanned for unless the caller allows it.
                if (!allowHighRisk)
                {
                    try { RiskScanner.ScanHighRisk(model); }
                    catch (ShadyException e) { return new CompileReply { ID = instructions.ID, State = 2, Message = e.Message, Suspicious = true }; }
                    catch (Exception e) { return Rejection(e.Message); }
                }

                if (instructions.RejectShadyCode)
                {
                    try { RiskScanner.ScanLowRisk(model); }
                    catch (ShadyException e) { return new CompileReply { ID = instructions.ID, State = 2, Message = e.Message, Suspicious = true }; }
                    catch (Exception e) { return Rejection("Error: " + e.Message); }
                }
            }

            var diagnostics = new StringBuilder();
            // Only errors are reported; warnings never block a compile.
            var errors = compilation.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error);
            foreach (var diag in errors)
                AppendDiagnostic(diagnostics, diag);
            if (diagnostics.Length > 0)
                return Rejection(diagnostics.ToString());

            using (var stream = new MemoryStream())
            {
                // Emit can still fail on errors the earlier diagnostics did not report; the
                // builder is empty here, so only those emit errors are returned.
                var result = compilation.Emit(stream);
                if (!result.Success)
                {
                    foreach (var diag in result.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error))
                        AppendDiagnostic(diagnostics, diag);
                    return Rejection(diagnostics.ToString());
                }

                // Retarget the output from the facade onto the modded game assembly.
                var rewritten = rewriter.Rewrite(stream.ToArray());
                // Only the rewritten bytes are written; the facade-bound output never reaches
                // disk.
                System.IO.File.WriteAllBytes(instructions.OutputFileName, rewritten.Data);

                // References the rewriter could not restate are named in the success
                // reply rather than loading silently.
                var instability = rewritten.Notes.Where(n => n.StartsWith("still missing", StringComparison.Ordinal)).ToList();
                // A success carries a null message unless some rewriter notes begin with "still
                // missing", which are joined one per line.
                return new CompileReply
                {
                    ID = instructions.ID,
                    State = 1,
                    Message = instability.Count == 0 ? null : string.Join("\n", instability),
                };
            }
        }

        private static void AppendDiagnostic(StringBuilder sb, Diagnostic diag)
        {
            var lines = diag.Location.GetMappedLineSpan();
            var filename = diag.Location.SourceTree?.FilePath ?? "UNKNOWN FILE";
            if (!string.IsNullOrWhiteSpace(filename))
            {
                sb.Append("in ");
                sb.Append(filename);
                sb.Append(", ");
            }
            sb.Append(diag.GetMessage());
            sb.Append(" at ");
            sb.Append(lines.StartLinePosition);
            sb.AppendLine();
        }

        /// <summary>
        /// Release build of a DLL with nullable annotations off, so mods written without nullable
        /// context compile unchanged.
        /// </summary>
        private static readonly CSharpCompilationOptions Options = new CSharpCompilationOptions(
            outputKind: OutputKind.DynamicallyLinkedLibrary,
            warningLevel: 4,
            optimizationLevel: OptimizationLevel.Release,
            nullableContextOptions: NullableContextOptions.Disable);

        /// <summary>
        /// Preview language version accepts the newest syntax; documentation comments are parsed
        /// but not reported on.
        /// </summary>
        private static readonly CSharpParseOptions ParseOptions = new CSharpParseOptions(
            languageVersion: LanguageVersion.Preview,
            documentationMode: DocumentationMode.Parse);
    }
}
