namespace WelneRex.Compiler
{
    // Sent back inside a compile reply; the runtime reads it by field name as CompileResponse.
    internal sealed class CompileReply
    {
        public int ID;
        public int State;
        public string Message;
        public bool Suspicious;
    }
}
