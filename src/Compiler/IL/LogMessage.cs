using System;

namespace Burst.Compiler.IL
{
    public enum LogMessageType
    {
        Error,
    }

    /// <summary>
    /// A diagnostic reported by the compiler through <see cref="NativeCompilerOptions.DynamicDiagnostic"/>.
    /// </summary>
    public class LogMessage
    {
        public LogMessage(LogMessageType type, string message)
        {
            Type = type;
            Message = message;
        }

        public LogMessageType Type { get; }

        public string Message { get; }

        public override string ToString()
        {
            return $"{Type}: {Message}";
        }
    }

    /// <summary>
    /// Thrown once a compilation has reported errors through the diagnostics.
    /// </summary>
    public class CompilerAbortException : Exception
    {
        public CompilerAbortException(string message) : base(message)
        {
        }
    }
}
