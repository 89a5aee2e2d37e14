using System;
using System.Collections.Generic;
using Burst.Backend;
using Mono.Cecil;

namespace Burst.Compiler.IL.Aot
{
    /// <summary>
    /// A method to compile and the name of the symbol it is exported under.
    /// </summary>
    public class MethodReferenceWithLinkName
    {
        public MethodReferenceWithLinkName(MethodReference methodReference, string linkName)
        {
            MethodReference = methodReference;
            LinkName = linkName;
        }

        public MethodReference MethodReference { get; }

        public string LinkName { get; }
    }

    /// <summary>
    /// A compiled method as the native library exports it.
    /// </summary>
    public class FunctionExport
    {
        public FunctionExport(MethodReference method, string linkName)
        {
            Method = method;
            LinkName = linkName;
        }

        public MethodReference Method { get; }

        public string LinkName { get; }
    }

    /// <summary>
    /// The compiled modules for one target CPU, linked together.
    /// </summary>
    public class AotModuleGroup
    {
        public AotModuleGroup(TargetCpu targetCpu)
        {
            TargetCpu = targetCpu;
            Methods = new List<MethodReferenceWithLinkName>();
            AotModules = new List<AotModule>();
        }

        public TargetCpu TargetCpu { get; }

        public List<MethodReferenceWithLinkName> Methods { get; }

        public List<AotModule> AotModules { get; }
    }

    /// <summary>
    /// A failure to link the native library or to find what linking needs.
    /// </summary>
    public class AotLinkerException : Exception
    {
        public AotLinkerException(string message) : base(message)
        {
        }
    }
}
