// The input assemblies that the tests and the README example compile.
using System.Runtime.InteropServices;
using Burst.Compiler.IL.Tests;
using NUnit.Framework;
using Unity.Burst;
using Unity.Jobs.LowLevel.Unsafe;

namespace Fixtures
{
    /// <summary>
    /// Public static methods selected with --type: Add and Copy at the top level and Twice in a
    /// nested class. The nested class is written with '+' on the command line and with '/' in the
    /// encoded form.
    /// </summary>
    public static class StaticMethods
    {
        public static int Add(int a, int b) => a + b;

        /// <summary>
        /// Its parameters exercise the pointer, by-ref and array suffixes of the encoded method
        /// format.
        /// </summary>
        public static unsafe void Copy(int* source, ref int destination, int[] values) => destination = *source + values[0];

        public static class Nested
        {
            public static int Twice(int value) => value * 2;
        }
    }

    /// <summary>
    /// Has only an instance method, for the case of a type without static methods.
    /// </summary>
    public class NoStaticMethods
    {
        public int Instance() => 0;
    }

    /// <summary>
    /// External has no IL body, so compiling it reports an error and no library is written.
    /// </summary>
    public static class NoBody
    {
        [DllImport("missing")]
        public static extern int External();
    }

    [BurstCompile]
    public static class CompiledMethods
    {
        [BurstCompile]
        public static int Add(int a, int b) => a + b;

        [BurstCompile(FloatPrecision.High, FloatMode.Deterministic)]
        public static float Precise(float value) => value * 2;

        [BurstCompile(Options = new[] { "--float-precision=High", "--float-mode=Deterministic" })]
        public static float WithOptions(float value) => value * 3;

        /// <summary>
        /// Unlike the other methods of this class, this one has no BurstCompile attribute.
        /// </summary>
        public static int NotCompiled() => 0;
    }

    /// <summary>
    /// The interface names its producer, and JobProducer&lt;T&gt; supplies a static Execute that
    /// takes the job by reference.
    /// </summary>
    [JobProducerType(typeof(JobProducer<>))]
    public interface IJob
    {
        void Execute();
    }

    public struct JobProducer<T> where T : struct, IJob
    {
        public static void Execute(ref T job) => job.Execute();
    }

    [JobProducerType(typeof(JobWithArgumentProducer<,>))]
    public interface IJobWithArgument<TArgument>
    {
        void Execute(TArgument argument);
    }

    /// <summary>
    /// Takes two type parameters: the job and the argument type of the job's interface.
    /// </summary>
    public struct JobWithArgumentProducer<T, TArgument> where T : struct, IJobWithArgument<TArgument>
    {
        public static void Execute(ref T job, TArgument argument) => job.Execute(argument);
    }

    [BurstCompile]
    public struct CompiledJob : IJob
    {
        public int Value;

        public void Execute() => Value++;
    }

    /// <summary>
    /// Implements IJob without the BurstCompile attribute, unlike CompiledJob.
    /// </summary>
    public struct SkippedJob : IJob
    {
        public void Execute()
        {
        }
    }

    /// <summary>
    /// Sets the float mode through a named property instead of the constructor.
    /// </summary>
    [BurstCompile(FloatMode = FloatMode.Deterministic)]
    public struct CompiledJobWithArgument : IJobWithArgument<int>
    {
        public void Execute(int argument)
        {
        }
    }
}

namespace Burst.Compiler.IL.Tests
{
    public static class TestMethods
    {
        [TestCompiler]
        public static int Tested() => 1;

        /// <summary>
        /// Marked with both TestCompiler and Ignore.
        /// </summary>
        [TestCompiler, Ignore]
        public static int Ignored() => 2;

        [TestCompiler(ExpectCompilerException = true)]
        public static int ExpectsError() => 3;

        public static int NoAttribute() => 4;
    }
}
