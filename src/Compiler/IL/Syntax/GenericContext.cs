using System.Collections.Generic;
using Mono.Cecil;

namespace Burst.Compiler.IL.Syntax
{
    /// <summary>
    /// Maps the generic parameters of a type definition to the arguments of one of its instances,
    /// e.g. T of Producer`1 to MyJob for Producer`1&lt;MyJob&gt;.
    /// </summary>
    public class GenericContext
    {
        private readonly IList<TypeReference> _arguments;

        private GenericContext(IList<TypeReference> arguments)
        {
            _arguments = arguments;
        }

        /// <summary>
        /// The context of a generic instance, looking through pointers and by-refs. Any other type
        /// gives a context that changes nothing.
        /// </summary>
        public static GenericContext From(TypeReference type)
        {
            while (type is PointerType || type is ByReferenceType)
            {
                type = ((TypeSpecification) type).ElementType;
            }

            var instance = type as GenericInstanceType;
            return new GenericContext(instance != null ? (IList<TypeReference>) instance.GenericArguments : new List<TypeReference>());
        }

        public TypeReference Resolve(TypeReference type)
        {
            if (type is GenericParameter parameter && parameter.Type == GenericParameterType.Type && parameter.Position < _arguments.Count)
            {
                return _arguments[parameter.Position];
            }

            if (type is GenericInstanceType instance)
            {
                var resolved = new GenericInstanceType(instance.ElementType);
                foreach (var argument in instance.GenericArguments)
                {
                    resolved.GenericArguments.Add(Resolve(argument));
                }

                return resolved;
            }

            if (type is PointerType pointer)
            {
                return new PointerType(Resolve(pointer.ElementType));
            }

            if (type is ByReferenceType byReference)
            {
                return new ByReferenceType(Resolve(byReference.ElementType));
            }

            if (type is ArrayType array)
            {
                return new ArrayType(Resolve(array.ElementType), array.Rank);
            }

            return type;
        }
    }
}
