/*
 * Extends the native code-generation options with the settings of an ahead-of-time build: the
 * platform of the library, its output path without extension, and whether the debug symbols of the
 * assemblies are read. ConfigureOption registers these after the base options. DumpTo writes them
 * back in the same --name=value syntax. GetObjectOutputPath derives the object file name from the
 * path and the platform.
 */
using System;
using System.IO;
using Burst.Backend;
using Mono.Options;

namespace Burst.Compiler.IL.Aot
{
    /// <summary>
    /// The options of an ahead-of-time compilation: the platform and where the library is written.
    /// </summary>
    public class AotCompilerOptions : NativeCompilerOptions
    {
        public TargetPlatform Platform { get; set; }

        /// <summary>
        /// The path of the native library, without its extension.
        /// </summary>
        public string OutputPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "lib_generated");

        public bool LoadDebugSymbols { get; set; }

        public override void ConfigureOption(OptionSet options)
        {
            base.ConfigureOption(options);
            options.Add<TargetPlatform>("platform=", $"Target platform: {string.Join(", ", Enum.GetNames(typeof(TargetPlatform)))}", v => Platform = v);
            options.Add("output=", "Path of the native library, without extension. Default: lib_generated", s => OutputPath = s);
            // The flag takes no value, so its presence alone sets LoadDebugSymbols, and DumpTo
            // writes it back only when it is set.
            options.Add("debug", "Load the debug symbols of the assemblies and write them with the patched ones", s => LoadDebugSymbols = true);
        }

        public override void DumpTo(TextWriter writer)
        {
            base.DumpTo(writer);
            writer.WriteLine($"--platform={Platform}");
            writer.WriteLine($"--output={OutputPath}");
            if (LoadDebugSymbols)
            {
                writer.WriteLine("--debug");
            }
        }

        public string GetObjectOutputPath()
        {
            // For example, an OutputPath of out/lib gives out/lib.obj on Windows and out/lib.o on
            // macOS or Linux.
            return OutputPath + (Platform == TargetPlatform.Windows ? ".obj" : ".o");
        }
    }
}
