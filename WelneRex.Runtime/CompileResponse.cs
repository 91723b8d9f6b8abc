/*
 * The compiler's answer to one compile job, unwrapped from the reply envelope.
 */
namespace WelneRex
{
    internal sealed class CompileResponse
    {
        public int ID;
        public int State;
        public string Message;
        public bool Suspicious;
    }
}
