/*
 * Drives ahead-of-time compilation of .NET assemblies: it loads assemblies through one shared
 * loader, chooses the methods to compile, compiles and links them, and can rewrite the compiled
 * methods as native stubs. Methods are chosen in one of two ways. Explicit mode takes method
 * strings and type names from the options and repeats them for each fallback CPU target. Root mode
 * scans root assemblies and everything they reference for BurstCompile static methods and for job
 * structs whose interfaces name a producer type. The expected order is: construct, call
 * GetMethodsToCompile, pass its groups to CompileAndLink, then optionally
 * ProducePatchedAssemblies, which strips the IL bodies of the methods it patches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Burst.Compiler.IL.Helpers;
using Mono.Cecil.Rocks;
using Burst.Backend;
using Burst.Compiler.IL.Aot;
using Smash;
using Burst.Compiler.IL;
using Burst.Compiler.IL.Diagnostics;
using Burst.Compiler.IL.Syntax;
using Mono.Cecil;
using Mono.Collections.Generic;

namespace Burst.Bcl
{
    /// <summary>
    /// Main class used to AOT compile a .NET/CLR dll/exe using the <see cref="BclOptions"/>
    /// </summary>
    public class BclApp
    {
        /// <summary>
        /// Compiler back end used by CompileAndLink, which compiles each group and then links them,
        /// and by ValidateExternalToolChain.
        /// </summary>
        private readonly AotCompiler _aotCompiler;
        /// <summary>
        /// One loader shared by every load and resolve in this class, so search directories added
        /// at any point stay in effect for all later resolutions.
        /// </summary>
        private readonly AssemblyLoader _assemblyLoader;
        /// <summary>
        /// Assemblies whose types are searched by FindMethods and written by
        /// ProducePatchedAssemblies. In explicit mode it holds Options.Assemblies;
        /// FindExecuteMethods clears it and refills it with the roots plus every assembly they
        /// reference, directly or indirectly.
        /// </summary>
        private readonly List<AssemblyDefinition> _loadedAssemblies;

        /// <summary>
        /// Search folders are registered before any assembly is loaded, so references of the listed
        /// assemblies can be resolved from those folders. A null options argument throws
        /// ArgumentNullException.
        /// </summary>
        public BclApp(BclOptions options)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            Options = options;
            _aotCompiler = new AotCompiler();
            _assemblyLoader = new AssemblyLoader();
            // Routes symbol-loading failures to OnLoadSymbolsException, which prints them as
            // console warnings.
            _assemblyLoader.OnLoadSymbolsException = OnLoadSymbolsException;
            _assemblyLoader.LoadDebugSymbols = options.LoadDebugSymbols;
            _loadedAssemblies = new List<AssemblyDefinition>();

            foreach (var assemblyFolder in Options.AssemblyFolders)
            {
                // Relative folders are taken relative to the current directory, e.g. "libs" with
                // current directory /work gives /work/libs. A rooted folder is kept as it is,
                // because Path.Combine returns the second path when it is rooted.
                var fullAssemblyPath = Path.GetFullPath(SafePathCombine(Environment.CurrentDirectory, assemblyFolder));
                _assemblyLoader.AddSearchDirectory(fullAssemblyPath);
            }

            foreach (var assembly in Options.Assemblies)
            {
                LoadAssembly(assembly, _loadedAssemblies);
            }
        }

        /// <summary>
        /// Adds the assembly's own directory to the search paths before loading, so sibling
        /// dependencies in that folder can be resolved later. Appends the loaded definition to
        /// destination and returns it.
        /// </summary>
        private AssemblyDefinition LoadAssembly(string assembly, List<AssemblyDefinition> destination)
        {
            var fullAssemblyPath = Path.GetFullPath(SafePathCombine(Environment.CurrentDirectory, assembly));
            var assemblyDirectory = Path.GetDirectoryName(fullAssemblyPath);
            _assemblyLoader.AddSearchDirectory(assemblyDirectory);
            var asmDef = _assemblyLoader.LoadFromFile(fullAssemblyPath);
            destination.Add(asmDef);
            return asmDef;
        }

        /// <summary>
        /// Depth-first walk over the references of every module, keyed by simple assembly name. The
        /// visited map stops repeated loads and endless recursion through cycles. When a name was
        /// already resolved, the reference's Version is overwritten with the loaded assembly's
        /// version, so every reference to that name agrees with the one definition in memory.
        /// </summary>
        private void LoadAllAssemblyReferences(AssemblyDefinition asmDef, Dictionary<string, AssemblyDefinition> visited)
        {
            foreach (var module in asmDef.Modules)
            {
                if (module.HasAssemblyReferences)
                {
                    foreach (var asmRef in module.AssemblyReferences)
                    {
                        AssemblyDefinition asmRefDef;
                        if (visited.TryGetValue(asmRef.Name, out asmRefDef))
                        {
                            asmRef.Version = asmRefDef.Name.Version;
                        }
                        else
                        {
                            asmRefDef = _assemblyLoader.Resolve(asmRef);
                            // The entry is recorded before recursing, so a reference cycle back to
                            // this assembly ends at the visited check.
                            visited.Add(asmRef.Name, asmRefDef);

                            LoadAllAssemblyReferences(asmRefDef, visited);
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Prints a warning with the exception message and lets loading continue.
        /// </summary>
        private static void OnLoadSymbolsException(string message, Exception exception)
        {
            Console.WriteLine($@"Warning: {message}. Reason: {exception.Message}");
        }

        /// <summary>
        /// A set of methods compiled together under a single options instance. Methods are unique
        /// by link name. Methods is a read-only view of the same list that AddMethod fills, so it
        /// shows every addition. ExportedFunctions is handed to the compiler with the group.
        /// </summary>
        public class MethodGroup
        {
            private readonly List<MethodReferenceWithLinkName> _methods;
            private readonly HashSet<string> _hashMethods;

            public readonly BclOptions Options;
            public readonly IReadOnlyList<MethodReferenceWithLinkName> Methods;
            public readonly List<FunctionExport> ExportedFunctions;

            public MethodGroup(BclOptions options)
            {
                Options = options;
                _methods = new List<MethodReferenceWithLinkName>();
                _hashMethods = new HashSet<string>();
                Methods = _methods;
                ExportedFunctions = new List<FunctionExport>();
            }

            /// <summary>
            /// The first method added with a given link name is kept and later ones with the same
            /// name are silently dropped. Because link names come from hashes of normalized
            /// signatures, two references to the same method collapse into one entry.
            /// </summary>
            public void AddMethod(MethodReferenceWithLinkName method)
            {
                Guard.Assert(method.LinkName != null);
                if (_hashMethods.Add(method.LinkName))
                {
                    _methods.Add(method);
                }
            }

            /// <summary>
            /// Adds each method in order through AddMethod, so duplicates inside the sequence are
            /// removed the same way.
            /// </summary>
            public void AddMethods(IEnumerable<MethodReferenceWithLinkName> methods)
            {
                foreach (var method in methods)
                {
                    AddMethod(method);
                }
            }
        }

        public BclOptions Options { get; }

        /// <summary>
        /// Root mode excludes every explicit setting and throws if groups, assemblies, methods or
        /// types are also given. In explicit mode each option group, or the top-level options when
        /// there are no groups, is searched once by FindMethods. One MethodGroup is then made per
        /// CPU from GetTargetCpus. Example: Windows with Target AVX2 gives four groups, AVX2, AVX,
        /// X64_SSE4 and X64_SSE2, each holding the same methods.
        /// </summary>
        public List<MethodGroup> GetMethodsToCompile()
        {
            // automatically find methods to compile from dll list
            if (Options.RootAssemblies.Count > 0)
            {
                if (Options.Groups.Count > 0 || Options.Assemblies.Count > 0 || Options.Methods.Count > 0 || Options.Types.Count > 0)
                {
                    throw new BclAppException("Specifying both assembly roots and explicit methods/types at the same time is not allowed.");
                }

                var groups = FindExecuteMethods(Options.RootAssemblies);

                try
                {
                    // When the debug environment variable is set, the options and a sorted list of
                    // "signature--linkname" lines are written to Logs/burst_bcl.log under the
                    // current directory. Any exception while writing is caught and discarded, so
                    // the returned groups do not depend on logging.
                    if (Environment.GetEnvironmentVariable("UNITY_BURST_DEBUG") != null)
                    {
                        var logs = Path.Combine(Environment.CurrentDirectory, "Logs");
                        var path = Path.Combine(logs, "burst_bcl.log");
                        if (!Directory.Exists(logs))
                        {
                            Directory.CreateDirectory(logs);
                        }
                        var writer = new StringWriter();
                        Options.DumpTo(writer);
                        writer.WriteLine();
                        writer.WriteLine("Resolved methods:");
                        // Each line uses the same "method--linkname" shape that DecodeMethod
                        // splits, so a logged line can be passed back as an explicit method.
                        foreach (var line in groups.SelectMany(g => g.Methods).Select(
                                     m => CecilInterop.EncodeMethodToString(FullyResolve(m.MethodReference)) + "--" + m.LinkName).OrderBy(x => x))
                        {
                            writer.WriteLine(line);
                        }

                        // Replaces any log written by an earlier run.
                        File.WriteAllText(path, writer.ToString());
                    }
                }
                catch (Exception)
                {
                    // ignored
                }
                
                return groups;
            }

            // otherwise use passed methods/types
            var groupList = new List<MethodGroup>();

            // Without groups the top-level options themselves form the only group.
            var optionGroups = Options.Groups.Count > 0 ? new List<BclOptions>(Options.Groups) : new List<BclOptions>() { Options };

            foreach (var options in optionGroups)
            {
                var methodReferences = FindMethods(options);
                // GetTargetCpus is an iterator, so an unsupported target such as Auto throws here,
                // during enumeration, after FindMethods has already run.
                foreach (var target in GetTargetCpus(options))
                {
                    // Each CPU gets its own clone, so setting Target does not change the shared
                    // options or the other groups.
                    var methodGroupOptions = (BclOptions) options.Clone();
                    methodGroupOptions.Target = target;
                    var methodGroup = new MethodGroup(methodGroupOptions);
                    methodGroup.AddMethods(methodReferences);
                    groupList.Add(methodGroup);
                }
            }

            return groupList;
        }

        /// <summary>
        /// On Windows, macOS and Linux the requested CPU expands into itself followed by every
        /// lower tier of the same family, highest first. The x64 chain ends at X64_SSE2 and the x86
        /// chain at X86_SSE2. Auto is rejected on these platforms. Any other platform, or a CPU not
        /// listed, yields just the requested target.
        /// </summary>
        private static IEnumerable<TargetCpu> GetTargetCpus(BclOptions options)
        {
            switch (options.Platform)
            {
                case TargetPlatform.Windows:
                case TargetPlatform.macOS:
                case TargetPlatform.Linux:
                    switch (options.Target)
                    {
                        case TargetCpu.Auto:
                            throw new InvalidOperationException("The CPU option --target=auto is not supported for Windows/MacOS/Linux platforms");
                        case TargetCpu.AVX512:
                            yield return TargetCpu.AVX512;
                            yield return TargetCpu.AVX2;
                            yield return TargetCpu.AVX;
                            yield return TargetCpu.X64_SSE4;
                            yield return TargetCpu.X64_SSE2;
                            break;
                        case TargetCpu.AVX2:
                            yield return TargetCpu.AVX2;
                            yield return TargetCpu.AVX;
                            yield return TargetCpu.X64_SSE4;
                            yield return TargetCpu.X64_SSE2;
                            break;
                        case TargetCpu.AVX:
                            yield return TargetCpu.AVX;
                            yield return TargetCpu.X64_SSE4;
                            yield return TargetCpu.X64_SSE2;
                            break;
                        case TargetCpu.X64_SSE4:
                            yield return TargetCpu.X64_SSE4;
                            yield return TargetCpu.X64_SSE2;
                            break;
                        case TargetCpu.X64_SSE2:
                            yield return TargetCpu.X64_SSE2;
                            break;
                        case TargetCpu.X86_SSE4:
                            yield return TargetCpu.X86_SSE4;
                            yield return TargetCpu.X86_SSE2;
                            break;
                        case TargetCpu.X86_SSE2:
                            yield return TargetCpu.X86_SSE2;
                            break;
                        default:
                            yield return options.Target;
                            break;
                    }
                    break;
                default:
                    yield return options.Target;
                    break;
            }
        }

        /// <summary>
        /// Explicit method strings are decoded by DecodeMethod. Each type name is looked up in the
        /// main module of each loaded assembly, in load order. Every public static method of the
        /// first matching type is added, with a link name from HashMethod. A type found in no
        /// assembly throws, and a type with no such methods only prints a warning.
        /// </summary>
        private List<MethodReferenceWithLinkName> FindMethods(BclOptions options)
        {
            var methodList = new List<MethodReferenceWithLinkName>();

            foreach (var method in options.Methods)
            {
                methodList.Add(DecodeMethod(method));
            }

            foreach (var type in options.Types)
            {
                var found = false;
                var foundAnyStaticMethods = false;
                foreach (var asm in _loadedAssemblies)
                {
                    // Reflection-style nested names use '+', while the lookup needs '/', e.g.
                    // "Outer+Inner" becomes "Outer/Inner".
                    var cecilType = asm.MainModule.GetType(type.Replace('+', '/'));
                    if (cecilType != null)
                    {
                        found = true;

                        foreach (var cecilMethod in cecilType.GetMethods().Where(m => m.IsStatic && m.IsPublic))
                        {
                            methodList.Add(new MethodReferenceWithLinkName(cecilMethod, HashMethod(cecilMethod)));
                            foundAnyStaticMethods = true;
                        }

                        // Later assemblies are not searched once a type matches, so the first
                        // assembly holding that full name wins.
                        break;
                    }
                }

                if (!found)
                {
                    throw new BclAppException($"The type `{type}` was not find in assemblies `{string.Join(", ", _loadedAssemblies.Select(x => "("+x.FullName+")"))}`");
                }

                if (!foundAnyStaticMethods)
                {
                    Console.WriteLine(@"Warning, The type `{0}` does not contain any static methods that can be compiled", type);
                }
            }

            return methodList;
        }

        /// <summary>
        /// Starts from a clone of the top-level options, so overrides never leak between methods.
        /// Only the BurstCompile attribute changes it; any other attribute, such as the test
        /// compiler attribute, returns the plain clone. Positional constructor arguments are read
        /// as precision at index 0 and mode at index 1. Named properties are applied afterwards, so
        /// they override the positional values.
        /// </summary>
        private BclOptions GetOptionsFromAttribute(CustomAttribute attr)
        {
            var localOptions = (BclOptions)Options.Clone();

            // [BurstCompile(FloatPrecision = FloatPrecision.High, FloatMode = FloatMode.Deterministic)]
            if (attr.AttributeType.FullName == "Unity.Burst.BurstCompileAttribute")
            {
                if (attr.HasConstructorArguments)
                {
                    localOptions.FloatPrecision = (FloatPrecision)attr.ConstructorArguments[0].Value;
                    localOptions.FloatMode = (FloatMode)attr.ConstructorArguments[1].Value;
                }

                foreach (var prop in attr.Properties)
                {
                    switch (prop.Name)
                    {
                        case nameof(localOptions.FloatMode):
                            localOptions.FloatMode = (FloatMode)prop.Argument.Value;
                            break;

                        case nameof(localOptions.FloatPrecision):
                            localOptions.FloatPrecision = (FloatPrecision)prop.Argument.Value;
                            break;

                        case "Options":
                            // The Options property holds an array of attribute arguments; each
                            // one's value is read as a string and the array is passed to
                            // Configure.
                            localOptions.Configure(((CustomAttributeArgument[])prop.Argument.Value).Select(a => (string)a.Value).ToArray());
                            break;
                    }
                }
            }

            return localOptions;
        }

        /// <summary>
        /// Groups are keyed by the text dump of the effective options. Methods whose attributes
        /// yield identical settings share a group and one compile, while a differing FloatMode or
        /// FloatPrecision starts a new group.
        /// </summary>
        private void AddMethodToGroup(Dictionary<string, MethodGroup> groups, MethodReferenceWithLinkName method, CustomAttribute attr)
        {
            var localOptions = GetOptionsFromAttribute(attr);

            using (var writer = new StringWriter())
            {
                localOptions.DumpTo(writer);
                var key = writer.ToString();

                MethodGroup group;
                if (!groups.TryGetValue(key, out group))
                {
                    group = new MethodGroup(localOptions);
                    groups.Add(key, group);
                }

                group.AddMethod(method);
            }
        }

        /// <summary>
        /// Works in three phases. First it loads the roots and their references. Next, for each
        /// module, it gathers types, nested types and closed generic instances, queues the
        /// candidates and records interfaces that name a job producer. Last it collects
        /// BurstCompile static methods and builds Execute references for job structs. If nothing is
        /// found, a single empty group with cloned options is returned, so callers always get at
        /// least one group.
        /// </summary>
        private List<MethodGroup> FindExecuteMethods(List<string> rootAssemblyPaths)
        {
            // load root assemblies and their references
            var methodGroups = new Dictionary<string, MethodGroup>();

            // In root mode GetMethodsToCompile has already rejected Options.Assemblies, so this
            // clear only drops entries left from an earlier scan.
            _loadedAssemblies.Clear();

            var typesToInspect = new List<TypeToVisit>();
            // Maps the full name of each interface carrying the job producer attribute to the
            // producer type given in that attribute.
            var producersByType = new Dictionary<string, TypeReference>();
            // Visited map for references. Roots are added to _loadedAssemblies directly, and their
            // resolved references are appended afterwards.
            var assemblies = new Dictionary<string, AssemblyDefinition>();
            foreach (var rootAssemblyPath in rootAssemblyPaths)
            {
                var asmDef = LoadAssembly(rootAssemblyPath, _loadedAssemblies);
                LoadAllAssemblyReferences(asmDef, assemblies);
            }

            _loadedAssemblies.AddRange(assemblies.Values);

            // then inspect all members of all referenced assemblies
            var expandedTypes = new HashSet<string>();
            // Both sets are keyed by full name and shared across all modules, so a type or generic
            // instance met again in a later module is neither expanded nor classified again.
            var visitedTypes = new HashSet<string>();
            foreach (var asm in _loadedAssemblies)
            {
                foreach (var module in asm.Modules)
                {
                    var typesList = new List<TypeReference>();
                    try
                    {
                        typesList.AddRange(module.GetTypes());
                        CollectGenericTypeInstances(asm, typesList);
                    }
                    catch (Exception ex)
                    {
                        throw new BclAppException($"Unexpected exception while collecting types in assembly `{asm.FullName}`", ex);
                    }

                    // go through all types looking for nested ones or generic instances (recursively)
                    for (int i = 0; i < typesList.Count; i++)
                    {
                        var typeRef = typesList[i];

                        if (expandedTypes.Add(typeRef.FullName))
                        {
                            var typeDef = typeRef.Resolve();
                            if (typeRef is GenericInstanceType genericTypeInst)
                            {
                                // Can happen in System.Private.CoreLib where System.Memory`1 contains Enumerator for value types which contains a public
                                // static method Create. Since System.Memory`1's GenericParameter is not resolved on the type, Enumerator doesn't have it
                                // either, the method Create is also generic (not instantiated) and can't be added to the method list!
                                // Therefore, we need to recursively grab all nested types of the generic type as well and instantiate them
                                foreach (var nestedType in typeDef.NestedTypes)
                                {   
                                    // Nested types of a generic type carry the outer type's
                                    // parameters, so they are instantiated with the same
                                    // arguments. Example: Outer<int> with a nested Enumerator of
                                    // one parameter gives Enumerator<int>. A nested type that
                                    // declares extra parameters of its own has a different count
                                    // and is skipped.
                                    if (nestedType.GenericParameters.Count != genericTypeInst.GenericArguments.Count)
                                    {
                                        continue;
                                    }

                                    var nestedGenericTypeInst = new GenericInstanceType(nestedType);
                                    foreach (var arg in genericTypeInst.GenericArguments)
                                    {
                                        nestedGenericTypeInst.GenericArguments.Add(arg);
                                    }

                                    typesList.Add(nestedGenericTypeInst);
                                }
                            }
                            else
                            {
                                typesList.AddRange(typeDef.NestedTypes);
                            }
                        }
                    }
                    // Second pass over the now complete list: decides which types are queued for
                    // phase three.
                    foreach (var typeRef in typesList)
                    {
                        var typeDef = typeRef.Resolve();

                        if (visitedTypes.Add(typeRef.FullName))
                        {
                            // Skip open generic types that are not interfaces
                            if (typeRef.HasGenericParameters && typeDef.IsInterface == false)
                            {
                                continue;
                            }

                            try
                            {
                                // We want to collect all static types of type indicated as part of BurstCompileAttribute
                                var isTypeWithBurstCompilable = typeDef.FullName.StartsWith("Burst.Compiler.IL.Tests")
                                    || typeDef.CustomAttributes.FirstOrDefault(a => a.AttributeType.FullName == "Unity.Burst.BurstCompileAttribute") != null;

                                // Check if we need to go through the Execute method
                                var pushWork = false;

                                // Type is a candidate for job producer search
                                if (typeDef.IsInterface && !Options.OnlyStaticMethods)
                                {
                                    // Find the producer type for the given IJobXXX interface
                                    var producerType = typeDef.CustomAttributes.FirstOrDefault(a => a.AttributeType.FullName == "Unity.Jobs.LowLevel.Unsafe.JobProducerTypeAttribute");

                                    // PERF: does it make sense to filter out by interface, because we will do it in the next method
                                    // It is actually more work to do this here because we'd need to walk down the hierarchy.
                                    if (producerType == null)
                                    {
                                        continue;
                                    }

                                    // The producer type is the first constructor argument of that
                                    // attribute.
                                    var producerJobType = (TypeReference)producerType.ConstructorArguments[0].Value;
                                    // PERF: This could likely be just a hash set because we check it first in the function
                                    producersByType.Add(typeRef.FullName, producerJobType);
                                }

                                // Only structs can possibly implement IJobXXX, classes do not
                                // While this is technically lossy in that its possible that we're not interested
                                // in every struct that there could be interesting burst jobs in an open generic
                                else if (typeRef.IsValueType && !typeRef.HasGenericParameters)
                                {
                                    // For now we only walk down structs as we need to 
                                    // scan them for interface implementations that match producers.
                                    pushWork = true;
                                }

                                if (pushWork || isTypeWithBurstCompilable)
                                {
                                    typesToInspect.Add(new TypeToVisit(typeRef, isTypeWithBurstCompilable));
                                }
                            }
                            catch (Exception ex)
                            {
                                throw new BclAppException(
                                    $"Unexpected exception while inspecting type `{typeRef.FullName}`", ex);
                            }
                        }
                    }
                }
            }

            // Phase three: every queued type is handled once, in discovery order.
            foreach (var typeToVisit in typesToInspect)
            {
                var typeRef = typeToVisit.Type;
                var typeDef = typeRef.Resolve();
                // Each static method whose attributes pass GetBurstCompileAttribute is added under
                // the options derived from that attribute.
                if (typeToVisit.CollectStaticMethods)
                {
                    try
                    {
                        foreach (var method in typeDef.Methods.Where(m => m.IsStatic))
                        {
                            var attr = GetBurstCompileAttribute(method.CustomAttributes);
                            if (attr != null)
                            {
                                var methodReference = new MethodReferenceWithLinkName(method, HashMethod(method));
                                AddMethodToGroup(methodGroups, methodReference, attr);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new BclAppException($"Unexpected exception while collection static methods for `{typeRef.FullName}`", ex);
                    }
                }

                // we only visit value types because for now we we are only inspecting job structs / types
                if (typeRef.IsValueType)
                {
                    // go through all interfaces on this type looking for job producer by interface reference
                    foreach (var interfaceImpl in typeDef.Interfaces)
                    {
                        // grab the interface, strip any generic parameters
                        var interfaceRef = interfaceImpl.InterfaceType;
                        // A generic interface instance is resolved to its definition, so its name,
                        // e.g. IJobX`1, matches the key registered for the open interface.
                        // Non-generic interfaces are used as they stand.
                        var interfaceResolved = interfaceRef;
                        if (interfaceRef.IsGenericInstance)
                        {
                            interfaceResolved = interfaceRef.Resolve();
                        }

                        // see if we've got the interface registered as a job producer
                        TypeReference producerTypeRef;
                        if (producersByType.TryGetValue(interfaceResolved.FullName, out producerTypeRef))
                        {
                            // The job struct is always the first producer argument, followed by
                            // the interface's own arguments. Example: struct MyJob implementing
                            // IJobX<float> with producer P gives P<MyJob, float>.
                            var producerTypeArgs = new List<TypeReference>() {typeRef};

                            // if the interface is generic, we need to construct a genericy producer type
                            if (interfaceRef is GenericInstanceType genericRef)
                            {
                                // insert the generic params of the job type as the first generic params of the interface type
                                producerTypeArgs.AddRange(genericRef.GenericArguments);
                            }

                            try
                            {
                                // instantiate the generic job producer
                                var producerGenericInst = new GenericInstanceType(producerTypeRef);
                                foreach (var arg in producerTypeArgs)
                                {
                                    producerGenericInst.GenericArguments.Add(arg);
                                }

                                // hunt for the Execute method
                                var executeMethodDef = producerTypeRef.Resolve().Methods
                                    .FirstOrDefault(m => m.Name == "Execute");

                                if (executeMethodDef == null)
                                {
                                    throw new BclAppException($"The type `{producerGenericInst}` does not contain an `Execute` method");
                                }

                                // A generic Execute cannot be bound by the instance built here, so
                                // it is rejected with an error.
                                if (executeMethodDef.HasGenericParameters)
                                {
                                    throw new BclAppException($"`Execute` method of type `{producerGenericInst}` has unresolved generic parameters: `{executeMethodDef.FullName}`");
                                }

                                // ok, we have exactly the method we want to instantiate, but we need to clone it and
                                // change the declaring type so we can generate code for the instantiated version
                                var executeMethod =
                                    new MethodReference(executeMethodDef.Name, executeMethodDef.ReturnType,
                                        producerGenericInst);
                                foreach (var p in executeMethodDef.Parameters)
                                {
                                    executeMethod.Parameters.Add(new ParameterDefinition(p.Name, p.Attributes,
                                        p.ParameterType));
                                }

                                // the job struct type that was passed in as the generic argument to fetch the producer.
                                // we found the Execute method by resolving and walking the methods, but use the instantiated
                                // type we constructed to fetch the producer (for generics).
                                var burstAttr = typeDef.CustomAttributes.FirstOrDefault(a => a.AttributeType.FullName == "Unity.Burst.BurstCompileAttribute");
                                if (burstAttr == null)
                                {
                                    continue;
                                }

                                // Options come from the struct's attribute, so jobs with different
                                // float settings land in different groups.
                                var methodReference = new MethodReferenceWithLinkName(executeMethod, HashMethod(executeMethod));
                                AddMethodToGroup(methodGroups, methodReference, burstAttr);
                            }
                            catch (Exception ex)
                            {
                                throw new BclAppException($"Unexpected exception while processing type `{typeRef.FullName}`", ex);
                            }
                        }
                    }

                }
            }

            var methodGroupList = methodGroups.Values.ToList();
            if (methodGroupList.Count == 0)
            {
                // Fallback so that compile and link always receive one group carrying the current
                // options.
                methodGroupList.Add(new MethodGroup((BclOptions)Options.Clone()));
            }
            return methodGroupList;
        }

        /// <summary>
        /// Scans the TypeSpec table of each module row by row and adds every fully closed generic
        /// instance, e.g. List&lt;int&gt;. Instances that still contain a generic parameter, such
        /// as List&lt;T&gt; inside a generic method, are excluded. Non-generic specs such as arrays
        /// or pointers are passed over without stopping the scan.
        /// </summary>
        private static void CollectGenericTypeInstances(AssemblyDefinition assembly, List<TypeReference> types)
        {
            if (assembly == null) throw new ArgumentNullException(nameof(assembly));
            foreach (var module in assembly.Modules)
            {
                // This enumerates all loaded tokens in a module
                for (int i = 1; i < (1 << 24); ++i)
                {
                    // Builds a metadata token from the TypeSpec table id in the top byte and the
                    // row index in the low 24 bits. For example, i = 3 gives 0x1B000003.
                    // Rows start at 1 because row 0 is not a valid row.
                    var entry = module.LookupToken(new MetadataToken(TokenType.TypeSpec, i));
                    // Only generic instances are kept; other non-null entries are ignored.
                    if (entry is GenericInstanceType genEntry)
                    {
                        // generic types can both be definitions where we are resolving generics on the 
                        // type or instantiations where there is not a ? T type
                        // Part.I, Section 7.1 of the CLI Spec says this of generic types:
                        //"generic instantiation: A generic type instantiated with specific type arguments."
                        if (genEntry.IsGenericInstance && !genEntry.ContainsGenericParameter)
                        {
                            types.Add(genEntry);
                        }
                    }
                    else if (entry == null)
                    {
                        // The first row that is missing ends the scan of this module.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Each group is compiled on its own with its own options. The results are then merged into
        /// one AotModuleGroup per target CPU, in the order CPUs are first seen, and all of them are
        /// linked with the top-level options. Example: groups AVX2/default, AVX2/deterministic and
        /// SSE2 give two merged groups, the first holding two modules. A null list throws.
        /// </summary>
        public List<string> CompileAndLink(List<MethodGroup> methodGroups)
        {
            if (methodGroups == null) throw new ArgumentNullException(nameof(methodGroups));

            var listOfModuleGroupResult = new List<AotModuleGroup>();
            foreach (var group in methodGroups)
            {
                var module = _aotCompiler.Compile(group.Methods.ToList(), group.Options, group.ExportedFunctions);

                // Group methods by same target cpu
                var moduleGroupResult = listOfModuleGroupResult.FirstOrDefault(m => m.TargetCpu == group.Options.Target);
                if (moduleGroupResult == null)
                {
                    moduleGroupResult = new AotModuleGroup(group.Options.Target);
                    listOfModuleGroupResult.Add(moduleGroupResult);
                }

                // Copy all methods to the merged module
                moduleGroupResult.Methods.AddRange(module.Methods);

                // Add the separated module
                moduleGroupResult.AotModules.Add(module);
            }

            return _aotCompiler.Link(listOfModuleGroupResult, Options);
        }

        /// <summary>
        /// Does nothing without an output folder. Every compiled method is turned into a cdecl
        /// P/Invoke stub: its body is removed and its entry point becomes its link name in the
        /// native library. Modules holding patched methods are written first, then every other
        /// loaded main module except the core library. The in-memory definitions are changed, so
        /// any later compile of these methods sees no IL body.
        /// </summary>
        public void ProducePatchedAssemblies(List<MethodGroup> listOfMethodGroups)
        {
            if (Options.PatchedAssembliesOutputFolder == null)
            {
                return;
            }

            // On Windows the extension is dropped, e.g. "native.dll" gives "native". Elsewhere the
            // whole file name is kept, e.g. "libnative.so".
            string expectedModuleName = null;
            if (this.Options.Platform == TargetPlatform.Windows)
            {
                expectedModuleName = Path.GetFileNameWithoutExtension(this.Options.PinvokeNameToPatch);
            }
            else
            {
                // Everything not windows we expect lib prefix, e.g .so/.a on Posix
                expectedModuleName = Path.GetFileName(this.Options.PinvokeNameToPatch);
            }

            // One module reference object is shared by every stub and added to each patched
            // module.
            var pInvokeModule = new ModuleReference(expectedModuleName);

            foreach (var method in listOfMethodGroups.SelectMany(group=> group.Methods))
            {
                // The patch applies to the resolved definition, so for Execute references built on
                // a producer instance it is the producer's own Execute definition that is
                // modified.
                var methodDef = method.MethodReference.Resolve();
                methodDef.Body = null;
                methodDef.Attributes |= Mono.Cecil.MethodAttributes.PInvokeImpl;
                methodDef.ImplAttributes |= Mono.Cecil.MethodImplAttributes.PreserveSig;
                methodDef.PInvokeInfo = new PInvokeInfo(Mono.Cecil.PInvokeAttributes.CallConvCdecl, method.LinkName, pInvokeModule);
            }

            var modules = new HashSet<ModuleReference>();

            var writerParameters = new WriterParameters();
            // Symbols are written only if debug symbols were loaded, and only for modules that
            // have them.
            writerParameters.WriteSymbols = _assemblyLoader.LoadDebugSymbols;

            // Write the types that we patched first
            foreach (var method in listOfMethodGroups.SelectMany(group=>group.Methods))
            {
                var containingModule = method.MethodReference.Module;

                // The set makes sure each module gets the native module reference once and is
                // written once. The same set later excludes these modules from the second loop.
                if (!modules.Contains(containingModule))
                {
                    modules.Add(containingModule);
                    containingModule.ModuleReferences.Add(pInvokeModule);
                    // The output path is the current directory, then the output folder, then the
                    // module's file name; a rooted folder replaces the current directory.
                    containingModule.Write(Path.Combine(Path.Combine(Environment.CurrentDirectory, Options.PatchedAssembliesOutputFolder), containingModule.Name), containingModule.HasSymbols ? writerParameters : new WriterParameters {WriteSymbols = false});
                }
            }


            // Next, move all the rest of our types over
            foreach (var asm in _loadedAssemblies)
            {
                var module = asm.MainModule;
                
                // The core runtime library module (named mscorlib.dll under Mono). Explicitly don't want to copy this.
                if (module.Name != "CommonLanguageRuntimeLibrary" && asm.Name.Name != "mscorlib" && !modules.Contains(module))
                {
                    // Only each assembly's main module is written in this second pass.
                    module.Write(Path.Combine(Path.Combine(Environment.CurrentDirectory, Options.PatchedAssembliesOutputFolder), module.Name), module.HasSymbols ? writerParameters : new WriterParameters { WriteSymbols = false });
                }
            }
        }

        /// <summary>
        /// Accepts "signature--linkname", split at the first "--": "A::M()--ABC" gives method
        /// "A::M()" and link name "ABC". Without the separator, or when it starts the string, the
        /// whole string is decoded as the method, and the link name is the xxHash of that whole
        /// string. These link names differ from the ones HashMethod gives for the same method.
        /// </summary>
        private MethodReferenceWithLinkName DecodeMethod(string methodAndHash)
        {
            string method = methodAndHash;
            string linkName = null;

            // If the method has a hash concatenated with it, use that instead
            var removeHashStartLocation = method.IndexOf("--", StringComparison.Ordinal);

            if (removeHashStartLocation > 0)
            {
                method = methodAndHash.Substring(0, removeHashStartLocation);
                linkName = methodAndHash.Substring(removeHashStartLocation + 2);
            }
            else
            {
                linkName = HashMethodName(method);
            }

            var methodRef = CecilInterop.DecodeMethodFromString(method);
            // Resolving through the shared loader turns the decoded reference into a definition
            // from the loaded assemblies.
            var cecilMethod = _assemblyLoader.Resolve(methodRef);
            return new MethodReferenceWithLinkName(cecilMethod, linkName);
        }

        /// <summary>
        /// Computes the 64-bit xxHash of the text and formats it as sixteen uppercase hex digits,
        /// zero-padded.
        /// </summary>
        private static string HashMethodName(string methodName)
        {
            xxHash.Hash64 h = xxHash.Create64();
            h.Write(methodName);
            return h.Compute().ToString("X16");
        }

        /// <summary>
        /// Builds a fresh reference whose declaring, return and parameter types are all rebuilt
        /// under a generic context taken from the declaring type, so its parameters are replaced by
        /// that type's arguments. The return type comes from the resolved definition and the
        /// parameter types from the reference. The encoded result therefore does not depend on
        /// which module the reference came from.
        /// </summary>
        public static MethodReference FullyResolve(MethodReference methodRef)
        {
            var genCtx = GenericContext.From(methodRef.DeclaringType);

            MethodDefinition resolvedMethDef = methodRef.Resolve();

            var declaringType = FullyResolve(methodRef.DeclaringType, genCtx);

            var returnType = FullyResolve(resolvedMethDef.ReturnType, genCtx);
            var methRef = new MethodReference(resolvedMethDef.Name, returnType, declaringType);

            foreach (var param in methodRef.Parameters)
            {
                var paramTy = FullyResolve(param.ParameterType, genCtx);
                methRef.Parameters.Add(new Mono.Cecil.ParameterDefinition(param.Name, param.Attributes, paramTy));
            }

            return methRef;
        }

        /// <summary>
        /// Substitutes generic parameters through ctx, resolves the result to its definition and
        /// rebuilds a plain reference from that definition's name, module, scope and declaring
        /// type. If the type is a generic instance, directly or under a type specification, its
        /// arguments are rebuilt recursively. Example: ctx maps T to List&lt;int&gt; and the input
        /// is T*: the result is List&lt;int&gt; rebuilt from its definition, with the pointer
        /// applied again.
        /// </summary>
        private static TypeReference FullyResolve(TypeReference tyRef, GenericContext ctx)
        {
            var resolvedTyRef = ctx.Resolve(tyRef);
            var ty = resolvedTyRef.Resolve();
            var resty = new TypeReference(ty.Namespace, ty.Name, ty.Module, ty.Scope);
            if (ty.IsNested)
            {
                resty.DeclaringType = ty.DeclaringType;
            }
            GenericInstanceType genArgsTy = null;
            if (resolvedTyRef is TypeSpecification s)
            {
                genArgsTy = s.ElementType as GenericInstanceType;
            }
            // Covers the case where the substituted type is itself the generic instance rather
            // than wrapped in a specification.
            genArgsTy = genArgsTy ?? resolvedTyRef as GenericInstanceType;
            if (genArgsTy != null)
            {
                // Arguments are resolved in the instance's own context, so nested parameters bind
                // to this instance's arguments.
                var reifiedCtx = GenericContext.From(resolvedTyRef);
                GenericInstanceType reifiedTy = new GenericInstanceType(resty);
                foreach (var arg in genArgsTy.GenericArguments)
                {
                    reifiedTy.GenericArguments.Add( FullyResolve(arg, reifiedCtx));
                }

                resty = reifiedTy;
            }

            // A pointer, by-ref or array on the input is reapplied on top of the rebuilt type.
            if (tyRef.IsPointer)
            {
                resty = resty.MakePointerType();
            }
            else if (tyRef.IsByReference)
            {
                resty = resty.MakeByReferenceType();
            }
            else if (tyRef.IsArray)
            {
                resty = resty.MakeArrayType();
            }

            return resty;
        }

        /// <summary>
        /// Because the hash is taken over the normalized signature, the same method reached through
        /// different references gets the same link name. That lets MethodGroup drop the duplicates.
        /// </summary>
        private string HashMethod(MethodReference methodRef)
        {
            // We need to normalize the IL to avoid hashing resolution
            // (e.g hash of Job<MyJob> compiled on its own module should be the same than a Job<MyJob> compiled from AotModule)
            // Code gen naturally handles this for regular instructions, but metadata generation references have no knowledge.
            return Hash128.Compute(CecilInterop.EncodeMethodToString(FullyResolve(methodRef))).ToString();
        }
        /// <summary>
        /// Wraps any Path.Combine failure, such as a null argument, in an InvalidOperationException
        /// whose message shows both inputs.
        /// </summary>
        private static string SafePathCombine(string path, string path2)
        {
            try
            {
                return Path.Combine(path, path2);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Unable to combine path `{path}` with `{path2}`. Reason: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Returns the BurstCompile attribute from the specified attributes (or from a Burst.Compiler.IL.Tests.TestCompilerAttribute attribute)
        /// </summary>
        /// <param name="attributes">The attributes of a method</param>
        /// <returns></returns>
        private static CustomAttribute GetBurstCompileAttribute(Mono.Collections.Generic.Collection<CustomAttribute> attributes)
        {
            // Attributes are checked in order and the first recognized one decides the result;
            // other attributes are passed over.
            foreach (var attr in attributes)
            {
                switch (attr.AttributeType.FullName)
                {
                    case "Unity.Burst.BurstCompileAttribute":
                        return attr;
                    // A test attribute counts unless the method also carries the NUnit ignore
                    // attribute or the test sets ExpectCompilerException to true.
                    case "Burst.Compiler.IL.Tests.TestCompilerAttribute":
                        // Explicitly disabled unit test
                        if (attributes.Any(x => x.AttributeType.FullName == "NUnit.Framework.IgnoreAttribute")) return null;
                        // if explicitly disabled, don't return this attribute
                        foreach (var prop in attr.Properties)
                        {
                            var name = prop.Name;
                            if (name == "ExpectCompilerException")
                            {
                                // The first ExpectCompilerException property decides: true
                                // excludes the method, false keeps the test attribute.
                                return ((bool)prop.Argument.Value == true) ? null : attr;
                            }
                        }

                        return attr;
                }
            }

            return null;
        }

        /// <summary>
        /// Checks the external toolchain against the top-level options.
        /// </summary>
        public void ValidateExternalToolChain()
        {
            _aotCompiler.ValidateExternalToolChain(Options);
        }

        /// <summary>
        /// Pairs a queued type with whether its static methods should be scanned. Structs queued
        /// only for the interface scan carry false.
        /// </summary>
        struct TypeToVisit
        {
            public readonly TypeReference Type;
            public readonly bool CollectStaticMethods;
            public TypeToVisit(TypeReference type, bool collectStaticMethods)
            {
                Type = type;
                CollectStaticMethods = collectStaticMethods;
            }
        }

    }
}
