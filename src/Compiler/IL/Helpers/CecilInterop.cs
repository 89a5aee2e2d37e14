/*
 * Converts a Cecil method reference into one line of text and back, so that methods can be named
 * on a command line or in a record file. Encoding walks the declaring type and each parameter type
 * recursively, and GenericContext replaces a generic type's parameters with the instance's
 * arguments. Decoding is a hand-written scanner that advances one shared position through the
 * text. DecodeType recurses for generic arguments, and Next checks each separator. Decoded
 * references carry only assembly names, so they are bound to loaded modules by the assembly loader
 * before use.
 */
using System;
using System.Linq;
using Burst.Compiler.IL.Syntax;
using Mono.Cecil;

namespace Burst.Compiler.IL.Helpers
{
    /// <summary>
    /// Writes a method as one line that names the assembly of every type, and reads it back:
    /// <c>[Assembly]Namespace.Type/Nested`1&lt;[Assembly]Arg&gt;::Method([Assembly]ParamType&amp;,...)</c>,
    /// with <c>*</c>, <c>&amp;</c> and <c>[]</c> after a type for pointer, by-ref and array.
    /// </summary>
    public static class CecilInterop
    {
        /// <summary>
        /// These characters end a type name. The '.' and '/' characters are absent because they
        /// separate namespace and nested names inside one name, and ':' ends the declaring type
        /// before the method name.
        /// </summary>
        private static readonly char[] NameEnd = { '<', ',', '>', '(', ')', '*', '&', '[', ':' };

        public static string EncodeMethodToString(MethodReference method)
        {
            // Parameters of a generic type's method are written with the instance's arguments.
            var context = GenericContext.From(method.DeclaringType);
            // Only type-level generic parameters are replaced. For example, Execute(ref T) on
            // JobProducer`1<CompiledJob> encodes its parameter as [Fixtures]Fixtures.CompiledJob&.
            var parameters = method.Parameters.Select(p => EncodeType(context.Resolve(p.ParameterType)));
            return $"{EncodeType(method.DeclaringType)}::{method.Name}({string.Join(",", parameters)})";
        }

        private static string EncodeType(TypeReference type)
        {
            switch (type)
            {
                case GenericInstanceType instance:
                    return $"{EncodeType(instance.ElementType)}<{string.Join(",", instance.GenericArguments.Select(EncodeType))}>";
                case PointerType pointer:
                    return EncodeType(pointer.ElementType) + "*";
                case ByReferenceType byReference:
                    return EncodeType(byReference.ElementType) + "&";
                case ArrayType array:
                    return EncodeType(array.ElementType) + "[]";
            }

            // A type defined in a loaded module is scoped by that module, so the name of its
            // assembly is taken. A type from a referenced assembly carries that assembly's name
            // directly in its scope.
            var assembly = type.Scope is ModuleDefinition module ? module.Assembly.Name.Name : type.Scope.Name;
            // FullName writes nested types with '/', as in Fixtures.StaticMethods/Nested, which
            // DecodeType splits back apart.
            return $"[{assembly}]{type.FullName}";
        }

        /// <summary>
        /// Reads a method written by <see cref="EncodeMethodToString"/>. Its types are scoped by
        /// assembly name only, to be bound with <see cref="AssemblyLoader.Resolve(MethodReference)"/>.
        /// </summary>
        public static MethodReference DecodeMethodFromString(string text)
        {
            var position = 0;
            // The declaring type stops at the first ':', and the two calls below consume both
            // characters of '::' before the method name.
            var declaringType = DecodeType(text, ref position);
            Next(text, ref position, ':', ':');
            Next(text, ref position, ':', ':');
            var nameEnd = text.IndexOf('(', position);
            if (nameEnd < 0)
            {
                throw new FormatException($"Missing `(` in the method `{text}`");
            }

            // The return type is not part of the text, so System.Void is set, and the encoded form
            // used for matching leaves it out as well.
            var voidType = new TypeReference("System", "Void", null, new AssemblyNameReference("mscorlib", null));
            var method = new MethodReference(text.Substring(position, nameEnd - position), voidType, declaringType);
            position = nameEnd + 1;
            // A ')' right after '(' means there are no parameters. Otherwise parameters are read
            // until Next finds ')' instead of ','.
            if (position < text.Length && text[position] == ')')
            {
                position++;
            }
            else
            {
                do
                {
                    method.Parameters.Add(new ParameterDefinition(DecodeType(text, ref position)));
                } while (Next(text, ref position, ',', ')') == ',');
            }

            // Anything after the closing parenthesis is a FormatException rather than being
            // ignored.
            if (position != text.Length)
            {
                throw new FormatException($"Unexpected `{text.Substring(position)}` after the method `{text}`");
            }

            return method;
        }

        private static TypeReference DecodeType(string text, ref int position)
        {
            // Every type must start with its bracketed assembly name, as in
            // [mscorlib]System.Int32.
            Next(text, ref position, '[', '[');
            var assemblyEnd = text.IndexOf(']', position);
            if (assemblyEnd < 0)
            {
                throw new FormatException($"Missing `]` in the method `{text}`");
            }

            var assembly = new AssemblyNameReference(text.Substring(position, assemblyEnd - position), null);
            position = assemblyEnd + 1;
            var nameEnd = text.IndexOfAny(NameEnd, position);
            if (nameEnd < 0)
            {
                nameEnd = text.Length;
            }

            TypeReference type = null;
            // The first segment splits at its last '.' into namespace and name, and each later
            // segment is a type nested in the previous one. For example,
            // Fixtures.StaticMethods/Nested gives namespace Fixtures and type StaticMethods, then
            // Nested declared inside StaticMethods.
            foreach (var name in text.Substring(position, nameEnd - position).Split('/'))
            {
                if (type == null)
                {
                    var dot = name.LastIndexOf('.');
                    type = new TypeReference(dot < 0 ? "" : name.Substring(0, dot), name.Substring(dot + 1), null, assembly);
                }
                else
                {
                    type = new TypeReference("", name, null, assembly) { DeclaringType = type };
                }
            }

            position = nameEnd;
            // Generic arguments are decoded recursively and separated by ','. Next consumes the
            // closing '>'.
            if (position < text.Length && text[position] == '<')
            {
                position++;
                var instance = new GenericInstanceType(type);
                do
                {
                    instance.GenericArguments.Add(DecodeType(text, ref position));
                } while (Next(text, ref position, ',', '>') == ',');

                type = instance;
            }

            // Suffixes apply left to right, so Int32*[] is an array of pointers to Int32.
            while (position < text.Length)
            {
                if (text[position] == '*')
                {
                    type = new PointerType(type);
                }
                else if (text[position] == '&')
                {
                    type = new ByReferenceType(type);
                }
                else if (string.CompareOrdinal(text, position, "[]", 0, 2) == 0)
                {
                    type = new ArrayType(type);
                    // The suffix [] is two characters long: this increment and the shared one
                    // below skip both.
                    position++;
                }
                else
                {
                    break;
                }

                position++;
            }

            return type;
        }

        /// <summary>
        /// Reads the next character, which must be one of the two given.
        /// </summary>
        private static char Next(string text, ref int position, char first, char second)
        {
            // Reading past the end yields '\0', which matches neither expected character, so
            // truncated text throws a FormatException rather than an index error.
            var next = position < text.Length ? text[position] : '\0';
            if (next != first && next != second)
            {
                throw new FormatException($"Unexpected character at position {position} in the method `{text}`");
            }

            position++;
            return next;
        }
    }
}
