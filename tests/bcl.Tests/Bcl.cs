using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Burst.Bcl.Tests
{
    /// <summary>
    /// Runs `mono bcl.exe` in a new temporary folder, as a user would.
    /// </summary>
    public class Bcl
    {
        // The build output, not xunit's shadow copies, which lack the files beside the assemblies.
        public static readonly string FixturesFolder = AppDomain.CurrentDomain.BaseDirectory;

        public static readonly string FixturesPath = Path.Combine(FixturesFolder, "Fixtures.dll");

        public readonly string Folder = Path.Combine(Path.GetTempPath(), "bcl-" + Guid.NewGuid().ToString("N"));

        public Bcl()
        {
            Directory.CreateDirectory(Folder);
        }

        public int ExitCode { get; private set; }

        public string Output { get; private set; }

        public string Error { get; private set; }

        /// <summary>
        /// Starts bcl for Linux with the given target, writing its library as lib in the folder.
        /// </summary>
        public Bcl Compile(string target, params string[] args)
        {
            return Run(new[] { "--platform=Linux", "--target=" + target, "--output=" + Path.Combine(Folder, "lib") }.Concat(args).ToArray());
        }

        public Bcl Run(params string[] args)
        {
            var start = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(FixturesFolder, "bcl.exe") }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                Output = process.StandardOutput.ReadToEnd();
                Error = error.Result;
                process.WaitForExit();
                ExitCode = process.ExitCode;
            }

            return this;
        }

        public string Read(string name)
        {
            return File.ReadAllText(Path.Combine(Folder, name));
        }
    }
}
