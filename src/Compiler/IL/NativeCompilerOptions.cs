using System;
using System.IO;
using Burst.Backend;
using Mono.Options;

namespace Burst.Compiler.IL
{
    public enum FloatPrecision
    {
        Standard,
        High,
    }

    public enum FloatMode
    {
        Default,
        Deterministic,
    }

    /// <summary>
    /// The options of the native code generation, settable from the command line.
    /// </summary>
    public class NativeCompilerOptions
    {
        public TargetCpu Target { get; set; }

        public FloatPrecision FloatPrecision { get; set; }

        public FloatMode FloatMode { get; set; }

        public Action<LogMessage> DynamicDiagnostic { get; set; }

        /// <summary>
        /// Receives the kind of a dump and its text.
        /// </summary>
        public Action<string, string> DynamicDump { get; set; }

        public virtual NativeCompilerOptions Clone()
        {
            return (NativeCompilerOptions) MemberwiseClone();
        }

        /// <summary>
        /// Enum values are parsed ignoring case; a bad value throws an OptionException naming the option.
        /// </summary>
        public virtual void ConfigureOption(OptionSet options)
        {
            options.Add<TargetCpu>("target=", $"Target CPU: {string.Join(", ", Enum.GetNames(typeof(TargetCpu)))}", v => Target = v);
            options.Add<FloatPrecision>("float-precision=", "Float precision: Standard or High. Default: Standard", v => FloatPrecision = v);
            options.Add<FloatMode>("float-mode=", "Float mode: Default or Deterministic. Default: Default", v => FloatMode = v);
        }

        public void Configure(string[] args)
        {
            var options = new OptionSet();
            ConfigureOption(options);
            options.Parse(args);
        }

        public virtual void DumpTo(TextWriter writer)
        {
            writer.WriteLine($"--target={Target}");
            writer.WriteLine($"--float-precision={FloatPrecision}");
            writer.WriteLine($"--float-mode={FloatMode}");
        }

        public void ResetOptimizations()
        {
            FloatPrecision = FloatPrecision.Standard;
            FloatMode = FloatMode.Default;
        }
    }
}
