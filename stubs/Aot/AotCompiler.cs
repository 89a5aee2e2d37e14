// Stand-in for the AOT backend, which turns IL into machine code and links it; it is not rebuilt
// here. Compile checks that each method has an IL body and exports it under its link name. Link
// writes the "library" as plain text: per target CPU, the link name and encoded method of each method.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Burst.Backend;
using Burst.Compiler.IL.Helpers;

namespace Burst.Compiler.IL.Aot
{
    public class AotModule
    {
        public AotModule(List<MethodReferenceWithLinkName> methods)
        {
            Methods = methods;
        }

        public List<MethodReferenceWithLinkName> Methods { get; }
    }

    public class AotCompiler
    {
        public AotModule Compile(List<MethodReferenceWithLinkName> methods, AotCompilerOptions options, List<FunctionExport> exports)
        {
            var failed = false;
            foreach (var method in methods)
            {
                var definition = method.MethodReference.Resolve();
                if (definition == null || !definition.HasBody)
                {
                    options.DynamicDiagnostic?.Invoke(new LogMessage(LogMessageType.Error, $"The method `{method.MethodReference.FullName}` has no IL body to compile"));
                    failed = true;
                }
            }

            if (failed)
            {
                throw new CompilerAbortException("Compilation failed");
            }

            exports.AddRange(methods.Select(method => new FunctionExport(method.MethodReference, method.LinkName)));
            return new AotModule(methods);
        }

        public List<string> Link(List<AotModuleGroup> groups, AotCompilerOptions options)
        {
            if (groups.All(group => group.Methods.Count == 0))
            {
                return new List<string>();
            }

            ValidateExternalToolChain(options);
            var extension = options.Platform == TargetPlatform.Windows ? ".dll" : options.Platform == TargetPlatform.macOS ? ".dylib" : ".so";
            var path = options.OutputPath + extension;
            using (var writer = new StreamWriter(path))
            {
                foreach (var group in groups)
                {
                    writer.WriteLine(group.TargetCpu);
                    foreach (var method in group.Methods)
                    {
                        writer.WriteLine($"{method.LinkName} {CecilInterop.EncodeMethodToString(method.MethodReference)}");
                    }
                }
            }

            return new List<string> { path };
        }

        public void ValidateExternalToolChain(AotCompilerOptions options)
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(options.OutputPath));
            if (!Directory.Exists(folder))
            {
                throw new AotLinkerException($"The output folder `{folder}` does not exist");
            }
        }
    }
}
