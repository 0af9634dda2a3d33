using System;
using System.IO;
using System.Net;
using ICSharpCode.SharpZipLib.Zip;

namespace CalbeVio
{
    /// Gets the share tool from the server into Globals.TARGET_DIR, unless the copy there is current.
    public class WorkerShareTool
    {
        private readonly string apiUrl;
        private readonly string key;
        private readonly WorkerReport report;

        public WorkerShareTool(string apiUrl, string key, WorkerReport report)
        {
            this.apiUrl = apiUrl;
            this.key    = key;
            this.report = report;
        }

        public void Run()
        {
            try
            {
                report(WorkerEventKind.Phase, new WorkerEvent { Text = "Checking version…", Indeterminate = true });
                string version, url;
                GetProgramInfo(apiUrl, out version, out url);

                string versionFile = Path.Combine(Globals.TARGET_DIR, "version.txt");
                // Current only when both files exist and the trimmed version.txt equals the
                // server's version exactly.
                bool current = File.Exists(Globals.TARGET_EXE) && File.Exists(versionFile)
                               && File.ReadAllText(versionFile).Trim() == version;
                if (!current)
                {
                    DownloadAndExtract(url, key, Globals.TARGET_DIR, report);
                    // Written only after extraction succeeds, so a failed download is tried again
                    // on the next run.
                    File.WriteAllText(versionFile, version);
                }
                report(WorkerEventKind.Ready, new WorkerEvent());
            }
            catch (Exception ex)
            {
                report(WorkerEventKind.Fatal, new WorkerEvent { Message = ex.Message });
            }
        }

        // Reads programVersion and downloadUrl from the server's program info.
        internal static void GetProgramInfo(string apiUrl, out string version, out string url)
        {
            string json = Util.HttpGetString(apiUrl, 10);
            version = SimpleJson.GetString(json, "programVersion");
            url     = SimpleJson.GetString(json, "downloadUrl");
            // A null or unreadable reply leaves both values null and throws here.
            if (string.IsNullOrEmpty(version) || string.IsNullOrEmpty(url))
                throw new Exception("No program info from the server.");
        }

        // Downloads the zip at url, reporting its size and progress, and extracts it into dir,
        // overwriting; password is the zip's password, or null for none.
        internal static void DownloadAndExtract(string url, string password, string dir, WorkerReport report)
        {
            report(WorkerEventKind.Phase, new WorkerEvent { Text = "Downloading…" });
            // GetTempFileName already creates an empty file; File.Create truncates it, and the
            // finally removes it on every path.
            string zip = Path.GetTempFileName();
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                // No proxy: the request goes straight to the server, ignoring the system proxy.
                req.Proxy   = null;
                // Timeout covers getting the response, not reading the body.
                req.Timeout = 30000;
                using (WebResponse resp = req.GetResponse())
                using (Stream src = resp.GetResponseStream())
                using (FileStream dst = File.Create(zip))
                {
                    // ContentLength is -1 when the server sends no length.
                    report(WorkerEventKind.Total, new WorkerEvent { Total = resp.ContentLength });
                    byte[] buffer = new byte[65536];
                    long done = 0;
                    int n;
                    while ((n = src.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        dst.Write(buffer, 0, n);
                        done += n;
                        // One report per chunk of up to 64 KiB; a 10 MiB package gives at least
                        // 160.
                        report(WorkerEventKind.Progress, new WorkerEvent { Downloaded = done });
                    }
                }

                report(WorkerEventKind.Phase, new WorkerEvent { Text = "Extracting…" });
                FastZip fastZip = new FastZip();
                fastZip.Password = password;
                // No file or folder filter and no restored timestamps; a wrong password throws and
                // the caller reports Fatal.
                fastZip.ExtractZip(zip, dir, FastZip.Overwrite.Always, null, null, null, false);
            }
            finally
            {
                File.Delete(zip);
            }
        }
    }
}
