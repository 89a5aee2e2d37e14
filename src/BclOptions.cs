/*
 * Holds the tool's command-line settings on top of the base AOT compiler options, filled in by the
 * handlers registered in ConfigureOption. Methods and types collect on the current instance until
 * a group option arrives. PushGroup then stores a clone holding them as a group and clears them,
 * so later options build the next group. DumpTo writes the settings back out in command-line form:
 * the top-level instance writes its own lists and then each group.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Burst.Compiler.IL;
using Burst.Compiler.IL.Aot;
using Burst.Backend;
using Burst.Compiler.IL.Helpers;
using Burst.Options;
using Mono.Options;

namespace Burst.Bcl
{
    public class BclOptions : AotCompilerOptions
    {
        public BclOptions()
        {
            // All lists start empty, so the option handlers can append to them without null
            // checks.
            Methods = new List<string>();
            AssemblyFolders = new List<string>();
            RootAssemblies = new List<string>();
            Assemblies = new List<string>();
            Types = new List<string>();
            Groups = new List<BclOptions>();
        }

        public List<string> Methods { get; private set; }

        public List<string> AssemblyFolders { get; private set; }

        public List<string> RootAssemblies { get; }

        public List<string> Types { get; private set; }

        public List<string> Assemblies { get; private set; }

        public List<BclOptions> Groups { get; private set; }

        public string PatchedAssembliesOutputFolder { get; private set; }

        public string PinvokeNameToPatch { get; private set; }

        public bool OnlyStaticMethods { get; private set; }

        /// <summary>
        /// True to display methods being compiled.
        /// </summary>
        public bool Verbose { get; set; }

        public bool ValidateExternalToolChain { get; set; }

        /// <summary>
        /// The clone gets its own copies of the method, folder, type and assembly lists, so
        /// clearing or appending on one instance leaves the other unchanged. Groups starts empty,
        /// so a clone never carries nested groups.
        /// </summary>
        public override NativeCompilerOptions Clone()
        {
            var clone = (BclOptions) base.Clone();
            clone.Methods = new List<string>(Methods);
            clone.AssemblyFolders = new List<string>(AssemblyFolders);
            clone.Types = new List<string>(Types);
            clone.Assemblies = new List<string>(Assemblies);
            clone.Groups = new List<BclOptions>();
            return clone;
        }

        /// <summary>
        /// Each handler updates this instance as the parser meets its option. List values go
        /// through OptionUtil.ParseSeparated with ; as the separator, so --method=A;B adds two
        /// entries, and a repeated option keeps appending.
        /// </summary>
        public override void ConfigureOption(OptionSet options)
        {
            base.ConfigureOption(options);
            options.Add("assembly-folder=", "Assembly folders (separated by ; or multiple options)", s => AssemblyFolders.AddRange(OptionUtil.ParseSeparated("assembly-folder=", s, ";")));
            options.Add("method=", "Full methodname with optional hash (separated by --)", s => Methods.AddRange(OptionUtil.ParseSeparated("method=", s, ";")));
            options.Add("type=", "A type to decompile all static public methods from. A hash will be generated for each method", s => Types.AddRange(OptionUtil.ParseSeparated("type=", s, ";")));
            options.Add("assembly=", "An assembly path to look for the type", s => Assemblies.AddRange(OptionUtil.ParseSeparated("assembly=", s, ";")));
            // Handlers run in argument order, so --group closes the group built from the methods
            // and types seen before it.
            options.Add("group", "Start a new group of methods", s => PushGroup());
            options.Add("verbose", "Display methods being compiled. Default: false", s => Verbose = true);
            options.Add("root-assembly=", "Root assembly for finding compile target methods", s => RootAssemblies.AddRange(OptionUtil.ParseSeparated("root-assembly=", s, ";")));
            options.Add("validate-external-tool-chain", "Don't attempt to build anything, just check that the current target and host are correctly configured for linking", s => ValidateExternalToolChain = true);
            options.Add("patch-assemblies-into=", "Produce patched managed assemblies and put them in this folder", s => PatchedAssembliesOutputFolder = s);
            options.Add("pinvoke-name=", "Patch assemblies with pinvokes to this name", s => PinvokeNameToPatch = s);
            options.Add("only-static-methods", "Compile only static methods and not Execute methods of job producer interfaces", s => OnlyStaticMethods = true);
        }

        /// <summary>
        /// Turns the pending methods and types into a group. For --method=A --group --method=B, the
        /// group option stores a clone holding A and empties Methods, leaving B for a later call.
        /// Does nothing when both lists are empty, so a repeated group option adds no empty group.
        /// </summary>
        public void PushGroup()
        {
            if (Methods.Count == 0 && Types.Count == 0) return;
            var groupClone = (BclOptions) Clone();
            groupClone.isGroup = true;
            Groups.Add(groupClone);
            // Clearing after the clone leaves the group's entries intact, because Clone gave the
            // group new lists.
            Methods.Clear();
            Types.Clear();
            ResetOptimizations();
        }

        /// <summary>
        /// Set only on clones made by PushGroup, and it changes what DumpTo writes.
        /// </summary>
        private bool isGroup = false;

        /// <summary>
        /// A group writes a --group marker, the base settings and its methods only. Folders, types,
        /// assemblies and the groups are written by the top-level instance.
        /// </summary>
        public override void DumpTo(TextWriter debugWriter)
        {
            if (isGroup)
            {
                debugWriter.WriteLine("--group");
            }
            base.DumpTo(debugWriter);
            foreach (var method in Methods)
            {
                debugWriter.WriteLine($"--method={method}");
            }

            if (!isGroup)
            {
                foreach (var assemblypath in AssemblyFolders)
                {
                    debugWriter.WriteLine($"--assembly-folder={assemblypath}");
                }

                foreach (var type in Types)
                {
                    debugWriter.WriteLine($"--type={type}");
                }

                foreach (var assembly in Assemblies)
                {
                    debugWriter.WriteLine($"--assembly={assembly}");
                }

                // The groups live on the top-level instance; a group's own Groups is always empty.
                foreach (var bclOptions in Groups)
                {
                    bclOptions.DumpTo(debugWriter);
                }
            }
        }
    }
}
