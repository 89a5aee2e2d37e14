/*
 * Checks argument validation in the command-line tool. A missing or invalid target or platform
 * gives exit code 255 with an error, and --help succeeds and lists the options. Tool-chain
 * validation writes nothing and fails when the output path's folder does not exist.
 */
using System.IO;
using Xunit;

namespace Burst.Bcl.Tests
{
    public class OptionsTests
    {
        [Fact]
        public void HelpTargetAndBadValues()
        {
            // With no arguments there is no target, so usage is printed with exit code 255.
            var bcl = new Bcl().Run();
            Assert.Equal(255, bcl.ExitCode);
            Assert.Contains("You must specify a valid CPU target", bcl.Output);
            Assert.Contains("Usage: bcl.exe", bcl.Output);

            bcl.Run("--help", "--platform=Linux", "--target=AVX2");
            Assert.Equal(0, bcl.ExitCode);
            Assert.Contains("--root-assembly=VALUE", bcl.Output);

            bcl.Run("--platform=Linux", "--target=foo");
            Assert.Equal(255, bcl.ExitCode);
            Assert.Contains("--target", bcl.Output);
            Assert.Contains("Usage: bcl.exe", bcl.Output);

            // An unknown platform is reported under --platform.
            bcl.Run("--platform=Amiga", "--target=avx2");
            Assert.Equal(255, bcl.ExitCode);
            Assert.Contains("--platform", bcl.Output);
        }

        [Fact]
        public void ToolChainCheckNeedsTheOutputFolder()
        {
            var bcl = new Bcl().Compile("AVX2", "--validate-external-tool-chain");
            Assert.Equal(0, bcl.ExitCode);
            // A successful validation run leaves the working folder empty.
            Assert.Empty(Directory.GetFileSystemEntries(bcl.Folder));

            // The output's parent folder "missing" is never created, which gives exit code 1.
            bcl.Run("--validate-external-tool-chain", "--platform=Linux", "--target=AVX2", "--output=" + Path.Combine(bcl.Folder, "missing", "lib"));
            Assert.Equal(1, bcl.ExitCode);
            Assert.Contains("does not exist", bcl.Output);
        }
    }
}
