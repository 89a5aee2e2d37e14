// The attributes that bcl matches by full name in the assemblies it searches.
using System;

namespace Unity.Burst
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
    /// The float settings can be given either through the two-argument constructor or through the
    /// settable properties.
    /// </summary>
    public class BurstCompileAttribute : Attribute
    {
        public BurstCompileAttribute()
        {
        }

        public BurstCompileAttribute(FloatPrecision floatPrecision, FloatMode floatMode)
        {
            FloatPrecision = floatPrecision;
            FloatMode = floatMode;
        }

        public FloatPrecision FloatPrecision { get; set; }

        public FloatMode FloatMode { get; set; }

        /// <summary>
        /// Extra options in command-line syntax, such as --float-precision=High, as
        /// CompiledMethods.WithOptions uses them.
        /// </summary>
        public string[] Options { get; set; }
    }
}

namespace Unity.Jobs.LowLevel.Unsafe
{
    /// <summary>
    /// ProducerType holds an open generic type, such as JobProducer&lt;&gt; in the fixtures.
    /// </summary>
    public class JobProducerTypeAttribute : Attribute
    {
        public JobProducerTypeAttribute(Type producerType)
        {
            ProducerType = producerType;
        }

        public Type ProducerType { get; }
    }
}

namespace Burst.Compiler.IL.Tests
{
    /// <summary>
    /// The ExpectCompilerException property is set on the fixture method ExpectsError.
    /// </summary>
    public class TestCompilerAttribute : Attribute
    {
        public bool ExpectCompilerException { get; set; }
    }
}

namespace NUnit.Framework
{
    /// <summary>
    /// In the fixtures this attribute is combined with TestCompiler on TestMethods.Ignored.
    /// </summary>
    public class IgnoreAttribute : Attribute
    {
    }
}
