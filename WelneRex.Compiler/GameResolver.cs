using System.IO;
using Mono.Cecil;

namespace WelneRex.Compiler {
    /// <summary>
    /// Resolves assemblies from the game's managed folder and hands out the one loaded
    /// Assembly-CSharp.
    /// </summary>
    internal sealed class GameResolver : DefaultAssemblyResolver {
        /// <summary>
        /// Loaded on first use and then reused, so every reference to Assembly-CSharp resolves to
        /// the same definitions.
        /// </summary>
        private AssemblyDefinition game;
        private readonly string managed;

        internal GameResolver(string managedFolder) {
            managed = managedFolder;
            AddSearchDirectory(managedFolder);
        }

        internal AssemblyDefinition Game {
            get {
                if (game == null) {
                    ReaderParameters parameters = new ReaderParameters();
                    parameters.AssemblyResolver = this;
                    parameters.InMemory = true;
                    // The path is fixed. Reading throws if Assembly-CSharp.dll is not in the
                    // managed folder.
                    game = AssemblyDefinition.ReadAssembly(Path.Combine(managed, "Assembly-CSharp.dll"), parameters);
                }
                return game;
            }
        }

        public override AssemblyDefinition Resolve(AssemblyNameReference name) {
            // Assembly-CSharp is always the one already loaded.
            if (name.Name == "Assembly-CSharp") return Game;
            return base.Resolve(name);
        }
    }
}
