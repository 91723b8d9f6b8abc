/*
 * Carries one script compile job to the compiler process; CompilerBridge.Compile wraps it in a
 * request and serialises it as JSON.
 */
namespace WelneRex
{
    internal sealed class CompileRequest
    {
        public int ID;
        public string OutputFileName;
        public string[] Paths;
        public string[] AssemblyReferenceLocations;
        public string MainClass;
        public string Directory;
        public bool RejectShadyCode;
        public bool FromWorkshop;
        public string InsertSourceB64;
        public string AssemblyName;
        public bool Trusted;
    }
}
