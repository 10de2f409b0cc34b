// Stand-in for AutoCAD's automation object (AutoCAD is not rebuilt): its active drawing is the path that the run
// gives; while Busy, calls are rejected as a busy AutoCAD rejects them.
using System.Runtime.InteropServices;

namespace StandIns.AutoCAD
{
    public class AcadApplication
    {
        private const int RPC_E_SERVERCALL_RETRYLATER = unchecked((int)0x8001010A);

        public string ActiveDrawing { get; set; }

        public bool Busy { get; set; }

        public AcadDocument ActiveDocument
            => Busy
                ? throw new COMException("Call was rejected by callee.", RPC_E_SERVERCALL_RETRYLATER)
                : new AcadDocument(ActiveDrawing);
    }

    public class AcadDocument
    {
        public AcadDocument(string fullName)
        {
            FullName = fullName;
        }

        public string FullName { get; }

        public string Name => Path.GetFileName(FullName);
    }
}
