namespace WelneRex
{
    /// <summary>
    /// The states a compile reply carries, as ModCompiler sends them.
    /// </summary>
    internal static class CompileState
    {
        internal const int Compiled = 1;
        internal const int Failed = 2;
    }
}
