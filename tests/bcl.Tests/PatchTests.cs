/*
 * Checks that --patch-assemblies-into rewrites the fixture assembly into the "patched" folder,
 * read back here with Mono.Cecil. Compiled methods lose their IL bodies and become cdecl P/Invokes
 * whose entry point is the link name in lib.txt. The second test covers keeping or warning about
 * the PDB under --debug.
 */
using System.IO;
using System.Linq;
using Mono.Cecil;
using Xunit;

namespace Burst.Bcl.Tests
{
    public class PatchTests
    {
        /// <summary>
        /// Reloads the patched DLL from disk on every call, so it always reflects the latest
        /// compile.
        /// </summary>
        private static MethodDefinition Method(Bcl bcl, string name)
        {
            var module = ModuleDefinition.ReadModule(Path.Combine(bcl.Folder, "patched", "Fixtures.dll"));
            return module.GetType("Fixtures.CompiledMethods").Methods.Single(m => m.Name == name);
        }

        [Fact]
        public void CompiledMethodsBecomePInvokesIntoTheLibrary()
        {
            var bcl = new Bcl();
            // The folder is created up front so the empty check shows that a compile without patch
            // options writes nothing into it.
            Directory.CreateDirectory(Path.Combine(bcl.Folder, "patched"));
            bcl.Compile("X64_SSE2", "--root-assembly=" + Bcl.FixturesPath);
            Assert.Empty(Directory.GetFiles(Path.Combine(bcl.Folder, "patched")));

            bcl.Compile("X64_SSE2", "--root-assembly=" + Bcl.FixturesPath, "--patch-assemblies-into=patched", "--pinvoke-name=lib_generated.so");
            Assert.Equal(0, bcl.ExitCode);
            Assert.Equal(new[] { "Fixtures.dll" }, Directory.GetFiles(Path.Combine(bcl.Folder, "patched")).Select(Path.GetFileName));
            var add = Method(bcl, "Add");
            Assert.False(add.HasBody);
            Assert.True(add.IsPInvokeImpl);
            Assert.True(add.PInvokeInfo.IsCallConvCdecl);
            Assert.Equal("lib_generated.so", add.PInvokeInfo.Module.Name);
            // The P/Invoke entry point must equal the link name written after "--" for Add in
            // lib.txt.
            Assert.Contains($"::Add([mscorlib]System.Int32,[mscorlib]System.Int32)--{add.PInvokeInfo.EntryPoint}", bcl.Read("lib.txt"));
            // Methods the compiler skips keep their managed bodies.
            Assert.True(Method(bcl, "NotCompiled").HasBody);

            bcl.Run("--platform=Windows", "--target=X64_SSE2", "--output=lib", "--root-assembly=" + Bcl.FixturesPath, "--patch-assemblies-into=patched", "--pinvoke-name=lib_generated.dll");
            // On Windows the ".dll" extension is stripped from the module name, whereas the ".so"
            // name above is kept whole.
            Assert.Equal("lib_generated", Method(bcl, "Add").PInvokeInfo.Module.Name);
        }

        [Fact]
        public void DebugSymbolsAreKeptOrWarnedAbout()
        {
            var bcl = new Bcl();
            Directory.CreateDirectory(Path.Combine(bcl.Folder, "patched"));
            bcl.Compile("X64_SSE2", "--debug", "--assembly=" + Bcl.FixturesPath, "--type=Fixtures.CompiledMethods", "--patch-assemblies-into=patched", "--pinvoke-name=lib_generated.so");
            Assert.Equal(0, bcl.ExitCode);
            // Patching with --debug from the fixture's own path also writes a patched PDB.
            Assert.True(File.Exists(Path.Combine(bcl.Folder, "patched", "Fixtures.pdb")));

            // Only the DLL is copied and the earlier patched PDB is deleted; the run must still
            // succeed and patch Add, but it warns and writes no new PDB.
            File.Copy(Bcl.FixturesPath, Path.Combine(bcl.Folder, "Fixtures.dll"));
            File.Delete(Path.Combine(bcl.Folder, "patched", "Fixtures.pdb"));
            bcl.Compile("X64_SSE2", "--debug", "--assembly=Fixtures.dll", "--type=Fixtures.CompiledMethods", "--patch-assemblies-into=patched", "--pinvoke-name=lib_generated.so");
            Assert.Equal(0, bcl.ExitCode);
            Assert.Contains("Warning: ", bcl.Output);
            Assert.Contains(". Reason: ", bcl.Output);
            Assert.False(Method(bcl, "Add").HasBody);
            Assert.False(File.Exists(Path.Combine(bcl.Folder, "patched", "Fixtures.pdb")));
        }
    }
}
