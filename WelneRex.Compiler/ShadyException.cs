using System;

namespace WelneRex.Compiler
{
    // A mod uses an API it may not use; the message names the symbol and where it is used.
    internal sealed class ShadyException : Exception
    {
        internal ShadyException(string message) : base(message) { }
    }
}
