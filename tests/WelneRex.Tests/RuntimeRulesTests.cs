/*
 * Checks three rules directly against the runtime's types, without starting the game: how hook
 * targets resolve to methods, how Warnings.Wrap breaks text, and which mod manifests count as
 * legacy.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace WelneRex.Tests
{
    // The rules the runtime's jobs rest on.
    public sealed class RuntimeRulesTests
    {
        /// <summary>
        /// The assembly that holds ModLoader is the game assembly the hooks are resolved in.
        /// </summary>
        private static readonly Assembly Game = typeof(ModLoader).Assembly;

        private static HookTargets.Target Target(string id) => HookTargets.All.Single(t => t.Id == id);

        [Fact]
        public void HooksResolveByParameterFullNamesAndIteratorBodies()
        {
            Assert.Equal("PerformInstantiation", Hooks.Resolve(Game, Target("catalog.instantiate")).Name);
            // projectile.launch resolves to MoveNext in a nested type whose name contains
            // LaunchRoutine, the body of the iterator rather than the method that returns it.
            var launch = Hooks.Resolve(Game, Target("projectile.launch"));
            Assert.Equal("MoveNext", launch.Name);
            Assert.Contains("LaunchRoutine", launch.DeclaringType.Name);
            // A parameter given by its short name doesn't match, because parameters compare by
            // full name; an unknown type gives null rather than throwing.
            Assert.Null(Hooks.Resolve(Game, new HookTargets.Target("x", "CatalogBehaviour", "Spawn", new[] { "SpawnableAsset" }, false, "")));
            Assert.Null(Hooks.Resolve(Game, new HookTargets.Target("x", "NoSuchType", "Spawn", new string[0], false, "")));
        }

        [Fact]
        public void WrapBreaksAtSpacesWithinTheWidthAndKeepsLineBreaks()
        {
            // With width 6: "aaa bb" fills the width exactly, "cc" can't take the next word,
            // "ddddddddd" is longer than the width and stays whole on its own line, and "e"
            // follows.
            Assert.Equal("aaa bb\ncc\nddddddddd\ne", Warnings.Wrap("aaa bb cc ddddddddd e", 6));
            Assert.Equal("one\ntwo three", Warnings.Wrap("one\ntwo three", 20));
        }

        [Fact]
        public void OnlyAManifestWithScriptsAndAnEntryPointIsLegacy()
        {
            string file = Path.GetTempFileName();
            try
            {
                // Legacy needs a non-empty Scripts list and an EntryPoint; JSON that won't parse
                // counts as not legacy instead of throwing.
                foreach (var (json, legacy) in new[]
                {
                    ("{\"Scripts\":[\"a.cs\"],\"EntryPoint\":\"A\"}", true),
                    ("{\"Scripts\":[],\"EntryPoint\":\"A\"}", false),
                    ("{\"Scripts\":[\"a.cs\"]}", false),
                    ("{not json", false),
                })
                {
                    File.WriteAllText(file, json);
                    Assert.Equal(legacy, LegacyPipeline.IsLegacyManifest(file));
                }
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
