using System;

namespace CalbeVio
{
    /// Gets the updater (6154AUpd.exe) from the server into Globals.BASE_DIR.
    public class Worker6154
    {
        private readonly string apiUrl;
        private readonly WorkerReport report;

        public Worker6154(string apiUrl, WorkerReport report)
        {
            this.apiUrl = apiUrl;
            this.report = report;
        }

        public void Run()
        {
            try
            {
                report(WorkerEventKind.Phase, new WorkerEvent { Text = "Checking updater…", Indeterminate = true });
                string version, url;
                // Throws when the server gives no version or URL, which ends in Fatal below.
                WorkerShareTool.GetProgramInfo(apiUrl, out version, out url);
                // No password, and no version check, so every run downloads and overwrites files
                // in the launcher's own folder.
                WorkerShareTool.DownloadAndExtract(url, null, Globals.BASE_DIR, report);
                report(WorkerEventKind.Ready, new WorkerEvent());
            }
            catch (Exception ex)
            {
                report(WorkerEventKind.Fatal, new WorkerEvent { Message = ex.Message });
            }
        }
    }
}
