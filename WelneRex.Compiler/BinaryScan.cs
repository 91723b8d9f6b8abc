using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Text;

namespace WelneRex.Compiler {
    /// <summary>
    /// Looks inside binary files for references to things the game shouldn't need.
    /// This only reads file contents, no file is changed or opened for write here.
    /// </summary>
    internal static class BinaryScan {
        /// <summary>
        /// Matched as a case-insensitive substring. "KERNEL32.dll" matches "kernel", and so does
        /// any name that merely contains it.
        /// </summary>
        private static readonly string[] Illegal = new[] { "kernel", "steam", "System.Diagnostics", "galaxy", "ntdll" };

        /// For every binary in a pack folder, look for illegal dependencies. The first that matches is returned.
        internal static string FindIllegalBinary(string folder) {
            // All subfolders are searched. "First" follows the file system's enumeration order.
            foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)) {
                List<string> referenced;
                try {
                    referenced = ReferencedNames(file);
                } catch {
                    // Files that cannot be read or parsed are skipped, not reported.
                    continue;
                }
                if (referenced != null && referenced.Any(n => Illegal.Any(s => n.IndexOf(s, System.StringComparison.InvariantCultureIgnoreCase) >= 0))) {
                    return file;
                }
            }
            return null;
        }

        // Given a file, return a list of referenced names.
        private static List<string> ReferencedNames(string file) {
            using (FileStream stream = File.OpenRead(file)) {
                // A file under 64 bytes cannot hold a DOS header, and one not starting with "MZ"
                // is not a PE. Null here means skipped.
                if (stream.Length < 64) return null;
                byte[] bytes = new byte[2];
                if (stream.Read(bytes, 0, 2) != 2 || bytes[0] != 0x4D || bytes[1] != 0x5A) return null;
                // The stream is rewound so PEReader sees the headers from the start.
                stream.Position = 0;

                using (PEReader pe = new PEReader(stream)) {
                    PEHeaders headers = pe.PEHeaders;
                    // Native imports are collected for every PE, managed or not.
                    List<string> names = NativeImports(pe, headers);
                    if (pe.HasMetadata) {
                        MetadataReader md = pe.GetMetadataReader();
                        names.AddRange(md.AssemblyReferences.Select(h => md.GetString(md.GetAssemblyReference(h).Name)));
                        // ModuleRef rows are numbered from 1 and hold the library names of
                        // P/Invoke targets.
                        for (int rows = md.GetTableRowCount(TableIndex.ModuleRef), r = 1; r <= rows; r++) {
                            names.Add(md.GetString(md.GetModuleReference(MetadataTokens.ModuleReferenceHandle(r)).Name));
                        }
                        // These are the extra files of a multi-file assembly.
                        names.AddRange(md.AssemblyFiles.Select(h => md.GetString(md.GetAssemblyFile(h).Name)));
                    }
                    return names;
                }
            }
        }

        /// Besides .NET dependencies, a DLL can depend on native libraries through the PE import table.
        /// Returns the names of the DLLs listed there.
        private static List<string> NativeImports(PEReader pe, PEHeaders headers) {
            var names = new List<string>();

            // The loader directory for DLL dependencies (PE Header metadata)
            DirectoryEntry dir = headers.PEHeader?.ImportTableDirectory ?? default(DirectoryEntry);
            if (dir.RelativeVirtualAddress == 0 || dir.Size == 0) return names;

            // Get the whole file in memory
            PEMemoryBlock image = pe.GetEntireImage();

            // The import table is a run of 20-byte IMAGE_IMPORT_DESCRIPTOR entries:
            // OriginalFirstThunk, TimeDateStamp, ForwarderChain, Name (RVA of the DLL name), FirstThunk.
            // The run ends with an all-zero entry.

            for (int entry = 0; ; entry++) {
                // Each descriptor is 20 bytes, so entry 3 starts at the directory RVA plus 60.
                int baseRva = dir.RelativeVirtualAddress + entry * 20;
                int nameRva = ReadInt32(pe, headers, baseRva + 12, image); // Name, at offset 12
                // The walk stops at a zero name RVA. The entry cap keeps a table with no
                // terminator from looping indefinitely.
                if (nameRva == 0 || entry > 4096) break;

                string name = ReadString(pe, headers, nameRva, image); // the imported DLL's name
                if (name != null) names.Add(name);
            }
            return names;
        }

        private static int ReadInt32(PEReader pe, PEHeaders headers, int rva, PEMemoryBlock image) {
            int offset = ToOffset(headers, rva);
            // An address outside the image reads as 0, which ends the walk.
            if (offset < 0 || offset + 4 > image.Length) return 0;
            return System.BitConverter.ToInt32(image.GetContent(offset, 4).ToArray(), 0);
        }

        private static string ReadString(PEReader pe, PEHeaders headers, int rva, PEMemoryBlock image) {
            int offset = ToOffset(headers, rva);
            if (offset < 0) return null;

            StringBuilder builder = new StringBuilder();
            // Stops at the terminating zero or at 260 characters. Each byte becomes one char.
            for (int i = offset; i < image.Length && builder.Length < 260; i++) {
                byte b = image.GetContent(i, 1)[0];
                if (b == 0) break;
                builder.Append((char)b);
            }
            return builder.ToString();
        }

        // Convert a relative virtual address to a file offset, searching headers for the enclosing range.
        private static int ToOffset(PEHeaders headers, int rva) {
            foreach (SectionHeader header in headers.SectionHeaders) {
                // A section's span uses the larger of its virtual and raw sizes. With
                // VirtualAddress 0x2000 and PointerToRawData 0x400, RVA 0x2010 maps to offset
                // 0x410.
                if (rva >= header.VirtualAddress && rva < header.VirtualAddress + System.Math.Max(header.VirtualSize, header.SizeOfRawData)) {
                    return rva - header.VirtualAddress + header.PointerToRawData;
                }
            }
            // -1 means the RVA lies in no section, and callers treat it as unreadable.
            return -1;
        }
    }
}
