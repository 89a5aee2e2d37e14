/*
 * Runs bcl end to end against the Fixtures assembly and checks its exit code and console output,
 * the lib.txt record and the lib.so library it writes. The tests cover selecting methods by type
 * or by encoded name, the link names given to methods, replaying a record line, per-group options
 * and failing runs. Each test creates its own Bcl folder, and later runs within one test reuse
 * that folder.
 */
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Text;
using Xunit;

namespace Burst.Bcl.Tests
{
    public class CompileTests
    {
        /// <summary>
        /// These are encoded names in the CecilInterop format, and Twice uses '/' for its nested
        /// class.
        /// </summary>
        private const string Add = "[Fixtures]Fixtures.StaticMethods::Add([mscorlib]System.Int32,[mscorlib]System.Int32)";
        private const string Twice = "[Fixtures]Fixtures.StaticMethods/Nested::Twice([mscorlib]System.Int32)";

        [Fact]
        public void TypeCompilesItsPublicStaticMethodsForEveryCpuLevel()
        {
            // With target AVX2, Twice is compiled once for each CPU level from AVX2 down to
            // X64_SSE2. That is four groups, so the single method is linked as 4 methods.
            var bcl = new Bcl().Compile("AVX2", "--assembly=" + Bcl.FixturesPath, "--type=Fixtures.StaticMethods+Nested");
            Assert.Equal(0, bcl.ExitCode);
            Assert.Contains($"Link 4 methods successful: {Path.Combine(bcl.Folder, "lib.so")}", bcl.Output);
            var record = bcl.Read("lib.txt").Split('\n');
            // The record lists the targets from highest to lowest.
            Assert.Equal(new[] { "--target=AVX2", "--target=AVX", "--target=X64_SSE4", "--target=X64_SSE2" }, record.Where(l => l.StartsWith("--target=")).Select(l => l.Trim()));
            Assert.Equal(4, record.Count(l => l.StartsWith($"--method={Twice}--")));
            // The library holds one line for Twice per CPU group.
            Assert.Equal(4, bcl.Read("lib.so").Split('\n').Count(l => l.Contains(Twice)));

            bcl.Compile("X64_SSE2", "--assembly=" + Bcl.FixturesPath, "--type=Fixtures.Missing");
            Assert.Equal(1, bcl.ExitCode);
            Assert.Contains("The type `Fixtures.Missing` was not find", bcl.Output);

            bcl.Compile("X64_SSE2", "--assembly=" + Bcl.FixturesPath, "--type=Fixtures.NoStaticMethods");
            Assert.Contains("does not contain any static methods", bcl.Output);
        }

        [Fact]
        public void MethodsAreDecodedUnderTheirLinkNames()
        {
            // --assembly-folder lets encoded names find their assemblies. A ';' separates methods,
            // and a --name suffix sets a method's link name.
            var bcl = new Bcl().Compile("X64_SSE2", "--assembly-folder=" + Bcl.FixturesFolder, $"--method={Add};{Twice}--twice", "--verbose");
            Assert.Equal(0, bcl.ExitCode);
            // A method without a suffix is linked under the xxHash64 of its encoded name, written
            // as 16 uppercase hex digits.
            var hash = XxHash64.HashToUInt64(Encoding.UTF8.GetBytes(Add)).ToString("X16");
            Assert.Contains($"--method={Add}--{hash}", bcl.Read("lib.txt"));
            Assert.Contains($"--method={Twice}--twice", bcl.Read("lib.txt"));
            Assert.Contains($"Fullname: {Twice}--twice", bcl.Output);
        }

        [Fact]
        public void RecordLineCompilesTheSameMethodAgain()
        {
            var bcl = new Bcl().Compile("X64_SSE2", "--assembly=" + Bcl.FixturesPath, "--type=Fixtures.StaticMethods");
            // Copy's record line holds the pointer, by-ref and array suffixes. Passing that line
            // back as an argument must reproduce the same record line.
            var line = bcl.Read("lib.txt").Split('\n').Single(l => l.Contains("::Copy(")).Trim();
            Assert.Contains("::Copy([mscorlib]System.Int32*,[mscorlib]System.Int32&,[mscorlib]System.Int32[])--", line);

            bcl.Compile("X64_SSE2", "--assembly-folder=" + Bcl.FixturesFolder, line);
            Assert.Equal(0, bcl.ExitCode);
            Assert.Contains(line, bcl.Read("lib.txt"));
        }

        [Fact]
        public void EachGroupKeepsItsOwnOptions()
        {
            // --group starts a new group. Options given before it apply only to the first group,
            // so the second group shows the default float mode.
            var bcl = new Bcl().Compile("X64_SSE2", "--assembly-folder=" + Bcl.FixturesFolder, "--method=" + Add, "--float-mode=Deterministic", "--group", "--method=" + Twice);
            Assert.Equal(0, bcl.ExitCode);
            var groups = bcl.Read("lib.txt").Split(new[] { "--group" }, System.StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2, groups.Length);
            Assert.Contains("--float-mode=Deterministic", groups[0]);
            Assert.Contains("--method=" + Add + "--", groups[0]);
            Assert.Contains("--float-mode=Default", groups[1]);
            Assert.Contains("--method=" + Twice + "--", groups[1]);
            Assert.DoesNotContain("::Add(", groups[1]);
        }

        [Fact]
        public void MethodWithoutBodyOrNothingToCompileFails()
        {
            // A method without an IL body fails the whole run, and the error goes to standard
            // error.
            var bcl = new Bcl().Compile("X64_SSE2", "--assembly=" + Bcl.FixturesPath, "--type=Fixtures.NoBody");
            Assert.Equal(1, bcl.ExitCode);
            Assert.Contains("Fixtures.NoBody::External()", bcl.Error);

            bcl.Compile("X64_SSE2", "--assembly-folder=" + Bcl.FixturesFolder, "--method=[Fixtures]Fixtures.NoBody::External()");
            Assert.Equal(1, bcl.ExitCode);
            Assert.Contains("Fixtures.NoBody::External()", bcl.Error);
            Assert.False(File.Exists(Path.Combine(bcl.Folder, "lib.so")));

            // With no assembly or method given, bcl reports that nothing was compiled and exits
            // with 1.
            bcl.Compile("X64_SSE2");
            Assert.Equal(1, bcl.ExitCode);
            Assert.Contains("No method compiled.", bcl.Output);
        }
    }
}
