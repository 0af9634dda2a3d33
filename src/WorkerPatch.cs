using System.IO;

namespace CalbeVio
{
    /// The patch tool ships beside the launcher; this only makes sure it is there.
    public class WorkerPatch
    {
        private readonly WorkerReport report;

        public WorkerPatch(WorkerReport report)
        {
            this.report = report;
        }

        public void Run()
        {
            if (File.Exists(Globals.PATCH_EXE))
                report(WorkerEventKind.Ready, new WorkerEvent());
            else
                report(WorkerEventKind.Fatal, new WorkerEvent { Message = "DORNEZA_Patch.exe not found." });
        }
    }
}
