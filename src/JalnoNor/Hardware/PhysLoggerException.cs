/*
 * Exception type with a private constructor, so only the class itself can create instances.
 */
using System;

namespace JalnoNor.Hardware;

public class PhysLoggerException : Exception
{
    private PhysLoggerException(string str) : base(str) { }
    public static void Throw(string str, bool critical)
    {
        if (critical)
        {
        }
    }
}
