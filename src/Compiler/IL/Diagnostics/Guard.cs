/*
 * Turns a false condition into an InvalidOperationException, so work stops at the point where a
 * rule of the code breaks.
 */
using System;

namespace Burst.Compiler.IL.Diagnostics
{
    public static class Guard
    {
        public static void Assert(bool condition)
        {
            if (!condition)
            {
                throw new InvalidOperationException("Assertion failed");
            }
        }
    }
}
