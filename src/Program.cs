/*
 * Runs the command-line tool. It registers the options on a Mono.Options parser, parses the
 * arguments, and then prints usage, validates the external toolchain, or compiles. To compile, it
 * closes any pending group and asks BclApp for the methods. It then compiles and links them,
 * produces patched assemblies, and writes a text listing of the options and each exported method
 * with its link name. Diagnostics go to the error stream in color, and each failure path ends the
 * process with a nonzero exit code.
 */
using System;
using System.IO;
using System.Linq;
using Burst.Compiler.IL;
using Burst.Backend;
using Burst.Compiler.IL.Aot;
using Burst.Compiler.IL.Helpers;
using Burst.Options;
using Mono.Options;

namespace Burst.Bcl
{
    class Program
    {
        private static void PrintUsage(OptionSet optionSet)
        {
            Console.WriteLine("Usage: bcl.exe [options]");
            Console.WriteLine("       bcl.exe --platform=<platform> --assembly=<PathToAssembly.dll_or_exe> --type=<TypeName>");
            Console.WriteLine("       bcl.exe --platform=<platform> --assembly-folder=<path1;path2> --method=<FullMethodName[--MethodHash];method2>");
            Console.WriteLine("       bcl.exe --validate-external-tool-chain --platform=<platform>");
            optionSet.WriteOptionDescriptions(Console.Out);
        }

        static void Main(string[] args)
        {
            // Target starts as Auto so the check after parsing can reject a run that never set it.
            // Diagnostics go to the error stream, red for errors and yellow for every other type.
            var options = new BclOptions()
            {
                Target = TargetCpu.Auto,
                FloatPrecision = FloatPrecision.Standard,
                DynamicDiagnostic = (message) =>
                {
                    if (message.Type == LogMessageType.Error)
                    {
                        WriteColor(ConsoleColor.Red, () => Console.Error.WriteLine(message));
                    }
                    else
                    {
                        WriteColor(ConsoleColor.Yellow, () => Console.Error.WriteLine(message));
                    }
                },
                DynamicDump = (flags, s) =>
                {
                    Console.WriteLine($"------- {flags}\n{s}");
                },
            };

            var showHelp = false;
            var optionSet = new OptionSet();
            options.ConfigureOption(optionSet);
            // Mono.Options passes a non-null value when --help is present, which sets showHelp.
            optionSet.Add("help", "Show Help", help => showHelp = help != null);

            try
            {
                // A parse error or a missing target exits with -1 after printing usage. This runs
                // before the help check, so --help without a target also ends here.
                optionSet.Parse(args);
                if (options.Target == TargetCpu.Auto)
                {
                    throw new OptionException("Default --target=auto is not supported. You must specify a valid CPU target", "--target");
                }
            }
            catch (Exception exception)
            {
                WriteColor(ConsoleColor.Red, () => Console.WriteLine(exception.Message));

                // output the set of options available.
                PrintUsage(optionSet);
                Environment.Exit(-1);
            }

            if (showHelp)
            {
                PrintUsage(optionSet);
                Environment.Exit(0);
            }

            // Validation replaces compilation and always ends the process: 0 when the check
            // passes, or 1 with the message when it throws.
            if (options.ValidateExternalToolChain)
            {
                var appValidateExternalToolChain = new BclApp(options);
                try
                {
                    appValidateExternalToolChain.ValidateExternalToolChain();
                }
                catch (Exception ex)
                {
                    WriteColor(ConsoleColor.Red, () => Console.WriteLine(ex.Message));
                    Environment.Exit(1);
                }

                Environment.Exit(0);
            }

            // When at least one --group was given, the methods and types after the last one are
            // still on the top-level instance, and this stores them as a final group. Without
            // groups, the top-level lists are used as they are.
            if (options.Groups.Count > 0)
            {
                options.PushGroup();
            }

            try
            {
                var app = new BclApp(options);
                var methods = app.GetMethodsToCompile();
                var libraryNames = app.CompileAndLink(methods);
                app.ProducePatchedAssemblies(methods);

                // No libraries means nothing was selected, so the run is reported as a usage error
                // with exit code 1.
                if (libraryNames.Count == 0)
                {
                    WriteColor(ConsoleColor.Red, () => Console.WriteLine("No method compiled. Missing options [--assembly and --type] or [--assembly-folder and --method] or [--root-assembly]"));
                    Environment.Exit(1);
                }
                else
                {
                    // Counts methods across all entries, so two entries with 3 and 4 methods
                    // report 7.
                    var numberOfMethodCompiled = methods.Sum(x => x.Methods.Count);
                    WriteColor(ConsoleColor.Green, () => Console.WriteLine($"Link {numberOfMethodCompiled} methods successful: {string.Join(",", libraryNames)}"));
                    // The listing uses the object output path with its extension replaced, so a
                    // path ending in lib.o gives lib.txt in the same folder.
                    using (var writer = new StreamWriter(Path.ChangeExtension(options.GetObjectOutputPath(), ".txt")))
                    {
                        foreach (var method in methods)
                        {
                            method.Options.DumpTo(writer);
                            foreach (var functionExport in method.ExportedFunctions)
                            {
                                // Each line pairs the encoded method, with its generics resolved,
                                // with its link name after --, in the shape the --method option
                                // describes.
                                var methodWithGenericsResolved = BclApp.FullyResolve(functionExport.Method);
                                writer.WriteLine($"--method={CecilInterop.EncodeMethodToString(methodWithGenericsResolved)}--{functionExport.LinkName}");

                                if (options.Verbose)
                                {
                                    Console.Write("Method: ");
                                    WriteColor(ConsoleColor.Yellow, () => Console.Write($"{methodWithGenericsResolved}"));
                                    Console.Write(" Fullname: ");
                                    WriteColor(ConsoleColor.Blue, () => Console.Write($"{CecilInterop.EncodeMethodToString(methodWithGenericsResolved)}"));

                                    Console.Write("--");
                                    WriteColor(ConsoleColor.Cyan, () => Console.Write($"{functionExport.LinkName}"));
                                    Console.WriteLine();
                                }
                            }
                        }
                    }
                }
            }
            catch (AotLinkerException aotLinkerError)
            {
                WriteColor(ConsoleColor.Red, () => Console.WriteLine(aotLinkerError.Message));
                Environment.Exit(1);
            }
            catch (CompilerAbortException)
            {
                Environment.Exit(1);
            }
            catch (Exception exception)
            {
                string message;
                string description;
                // For the tool's own exception, the message is shown, followed by the inner
                // exception's details or by nothing when there is none. Any other exception is
                // shown in full.
                if (exception is BclAppException)
                {
                    message = exception.Message;
                    description = exception.InnerException?.ToString();
                }
                else
                {
                    message = "An unexpected exception occurred: ";
                    description = exception.ToString();
                }

                WriteColor(ConsoleColor.Red, () => Console.WriteLine(message));

                if (description != null)
                {
                    Console.Error.WriteLine(description);
                }

                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Restores the previous color in finally, so a write that throws does not leave the
        /// console recolored.
        /// </summary>
        private static void WriteColor(ConsoleColor color, Action write)
        {
            var oldColor = Console.ForegroundColor;
            Console.ForegroundColor = color;
            try
            {
                write();
            }
            finally
            {
                Console.ForegroundColor = oldColor;
            }
        }
    }
}
