using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace Burst.Compiler.IL.Helpers
{
    /// <summary>
    /// Loads assemblies and resolves their references in the search folders, keeping one
    /// definition per assembly name.
    /// </summary>
    public class AssemblyLoader : DefaultAssemblyResolver
    {
        private readonly Dictionary<string, AssemblyDefinition> _assemblies = new Dictionary<string, AssemblyDefinition>();

        public bool LoadDebugSymbols { get; set; }

        /// <summary>
        /// Called with a message and the failure when the symbols of an assembly can't be read.
        /// The assembly is then read without them.
        /// </summary>
        public Action<string, Exception> OnLoadSymbolsException { get; set; }

        public AssemblyDefinition LoadFromFile(string path)
        {
            AssemblyDefinition assembly;
            try
            {
                assembly = AssemblyDefinition.ReadAssembly(path, new ReaderParameters { AssemblyResolver = this, ReadSymbols = LoadDebugSymbols });
            }
            catch (Exception exception) when (LoadDebugSymbols)
            {
                OnLoadSymbolsException?.Invoke($"Unable to load the debug symbols of `{path}`", exception);
                assembly = AssemblyDefinition.ReadAssembly(path, new ReaderParameters { AssemblyResolver = this });
            }

            _assemblies[assembly.Name.Name] = assembly;
            return assembly;
        }

        /// <summary>
        /// Returns the loaded assembly of that name, else the one found in the search folders.
        /// </summary>
        public override AssemblyDefinition Resolve(AssemblyNameReference name)
        {
            if (!_assemblies.TryGetValue(name.Name, out var assembly))
            {
                assembly = base.Resolve(name);
                _assemblies.Add(name.Name, assembly);
            }

            return assembly;
        }

        /// <summary>
        /// Binds a method decoded by <see cref="CecilInterop.DecodeMethodFromString"/> to the
        /// loaded modules: a method of a generic instance stays a reference on that instance.
        /// </summary>
        public MethodReference Resolve(MethodReference method)
        {
            var encoded = CecilInterop.EncodeMethodToString(method);
            var declaringType = Resolve(method.DeclaringType);
            foreach (var definition in declaringType.Resolve().Methods.Where(m => m.Name == method.Name && m.Parameters.Count == method.Parameters.Count))
            {
                MethodReference candidate = definition;
                if (declaringType is GenericInstanceType)
                {
                    candidate = new MethodReference(definition.Name, definition.ReturnType, declaringType);
                    foreach (var parameter in definition.Parameters)
                    {
                        candidate.Parameters.Add(new ParameterDefinition(parameter.Name, parameter.Attributes, parameter.ParameterType));
                    }
                }

                if (CecilInterop.EncodeMethodToString(candidate) == encoded)
                {
                    return candidate;
                }
            }

            throw new InvalidOperationException($"The method `{encoded}` was not found");
        }

        private TypeReference Resolve(TypeReference type)
        {
            if (type is GenericInstanceType instance)
            {
                var resolved = new GenericInstanceType(Resolve(instance.ElementType));
                foreach (var argument in instance.GenericArguments)
                {
                    resolved.GenericArguments.Add(Resolve(argument));
                }

                return resolved;
            }

            var assembly = Resolve((AssemblyNameReference) type.Scope);
            return assembly.MainModule.GetType(type.FullName) ?? throw new InvalidOperationException($"The type `{type.FullName}` was not found in `{assembly.FullName}`");
        }
    }
}
