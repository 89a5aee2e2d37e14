/*
 * Runs the compiler over a fixtures assembly and checks the method list it writes to lib.txt. The
 * tests check which methods are found, how they are grouped by float options, and that link names
 * are stable between runs. They also check that root-assembly discovery can't be combined with
 * explicit methods or types, and that a debug-log line can be passed back verbatim as a --method
 * argument.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Burst.Bcl.Tests
{
    public class DiscoveryTests
    {
        private static string[] Groups(Bcl bcl)
        {
            // The lookahead splits just before each "--target=" so every group keeps its own
            // options; Where drops the empty leading piece the split yields when the text starts
            // with "--target=".
            return Regex.Split(bcl.Read("lib.txt"), "(?=--target=)").Where(g => g.Length > 0).ToArray();
        }

        [Fact]
        public void RootAssemblyMethodsAreFoundAndGroupedByTheirOptions()
        {
            var bcl = new Bcl().Compile("X64_SSE2", "--root-assembly=" + Bcl.FixturesPath);
            Assert.Equal(0, bcl.ExitCode);
            var groups = Groups(bcl);
            Assert.Equal(3, groups.Length);
            // Single throws unless exactly one group contains the method, so each lookup also
            // asserts the method landed in exactly one group.
            string Group(string method) => groups.Single(g => g.Contains(method));

            var standard = Group("Fixtures.CompiledMethods::Add(");
            Assert.Contains("--float-precision=Standard", standard);
            Assert.Contains("--float-mode=Default", standard);
            // Entries end with "--" followed by the link name, so matching up to "--" pins the
            // full signature without fixing the name.
            Assert.Contains("[Fixtures]Burst.Compiler.IL.Tests.TestMethods::Tested()--", standard);
            Assert.Contains("[Fixtures]Fixtures.JobProducer`1<[Fixtures]Fixtures.CompiledJob>::Execute([Fixtures]Fixtures.CompiledJob&)--", standard);

            var high = Group("Fixtures.CompiledMethods::Precise(");
            Assert.Contains("--float-precision=High", high);
            Assert.Contains("--float-mode=Deterministic", high);
            Assert.Contains("Fixtures.CompiledMethods::WithOptions(", high);

            var deterministic = Group("[Fixtures]Fixtures.JobWithArgumentProducer`2<[Fixtures]Fixtures.CompiledJobWithArgument,[mscorlib]System.Int32>::Execute([Fixtures]Fixtures.CompiledJobWithArgument&,[mscorlib]System.Int32)--");
            Assert.Contains("--float-precision=Standard", deterministic);
            Assert.Contains("--float-mode=Deterministic", deterministic);

            // None of these names may appear anywhere in lib.txt, not just in one group.
            foreach (var skipped in new[] { "NotCompiled", "Ignored", "ExpectsError", "NoAttribute", "SkippedJob", "StaticMethods" })
            {
                Assert.DoesNotContain(skipped, bcl.Read("lib.txt"));
            }

            // Each entry is a signature ending in ")--" followed by its link name; six comes from
            // Add, Tested and JobProducer Execute (standard), Precise and WithOptions (high) and
            // JobWithArgumentProducer Execute (deterministic).
            var linkNames = Regex.Matches(bcl.Read("lib.txt"), "\\)--(.*)").Cast<Match>().Select(m => m.Groups[1].Value.Trim()).ToList();
            Assert.Equal(6, linkNames.Count);
            Assert.All(linkNames, name => Assert.Matches("^[0-9a-f]{32}$", name));
            // A second identical compile must reproduce lib.txt byte for byte, so link names are
            // stable across runs.
            var first = bcl.Read("lib.txt");
            bcl.Compile("X64_SSE2", "--root-assembly=" + Bcl.FixturesPath);
            Assert.Equal(first, bcl.Read("lib.txt"));

            // With --only-static-methods, job Execute entries disappear while the static Add
            // stays.
            bcl.Compile("X64_SSE2", "--root-assembly=" + Bcl.FixturesPath, "--only-static-methods");
            Assert.Equal(0, bcl.ExitCode);
            Assert.Contains("Fixtures.CompiledMethods::Add(", bcl.Read("lib.txt"));
            Assert.DoesNotContain("Execute", bcl.Read("lib.txt"));
        }

        [Fact]
        public void RootAssemblyExcludesExplicitMethods()
        {
            var bcl = new Bcl().Compile("X64_SSE2", "--root-assembly=" + Bcl.FixturesPath, "--assembly=" + Bcl.FixturesPath, "--type=Fixtures.StaticMethods");
            Assert.Equal(1, bcl.ExitCode);
            Assert.Contains("Specifying both assembly roots and explicit methods/types at the same time is not allowed.", bcl.Output);
        }

        [Fact]
        public void LoggedGenericExecuteCompilesUnderTheSameLinkName()
        {
            var bcl = new Bcl();
            // Environment variables are process-wide, so the finally block clears this one even if
            // Compile throws, keeping it out of later tests.
            Environment.SetEnvironmentVariable("UNITY_BURST_DEBUG", "1");
            try
            {
                bcl.Compile("X64_SSE2", "--root-assembly=" + Bcl.FixturesPath);
            }
            finally
            {
                Environment.SetEnvironmentVariable("UNITY_BURST_DEBUG", null);
            }

            // Single requires exactly one logged line for the generic job; that text is then fed
            // back unchanged as a --method value.
            var line = File.ReadAllLines(Path.Combine(bcl.Folder, "Logs", "burst_bcl.log")).Single(l => l.Contains("JobWithArgumentProducer`2<"));
            bcl.Compile("X64_SSE2", "--assembly-folder=" + Bcl.FixturesFolder, "--method=" + line);
            Assert.Equal(0, bcl.ExitCode);
            Assert.Contains("--method=" + line, bcl.Read("lib.txt"));
        }
    }
}
