namespace Burst.Backend
{
    /// <summary>
    /// The CPU that code is generated for. Auto is the default and must be replaced by a real target.
    /// </summary>
    public enum TargetCpu
    {
        Auto,
        X86_SSE2,
        X86_SSE4,
        X64_SSE2,
        X64_SSE4,
        AVX,
        AVX2,
        AVX512,
    }

    /// <summary>
    /// The platform that the native library is built for.
    /// </summary>
    public enum TargetPlatform
    {
        Windows,
        macOS,
        Linux,
    }
}
