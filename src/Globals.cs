using System;
using System.IO;

namespace CalbeVio
{
    internal static class Globals
    {
        /// <summary>
        /// This is the launcher's own folder, not the working directory, so these paths hold
        /// wherever it is started from.
        /// </summary>
        public static readonly string BASE_DIR    = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string TARGET_DIR  = Path.Combine(BASE_DIR, "ShareTool");
        public static readonly string TARGET_EXE  = Path.Combine(TARGET_DIR, "ShareTool.exe");
        /// <summary>
        /// The updater lands beside the launcher, not in TARGET_DIR.
        /// </summary>
        public static readonly string UPD6154_EXE = Path.Combine(BASE_DIR, "6154AUpd.exe");
        public static readonly string PATCH_EXE   = Path.Combine(BASE_DIR, "DORNEZA_Patch.exe");

        // The launcher's server; the environment variable DORNEZA_API points it elsewhere.
        public static readonly string API_BASE =
            Environment.GetEnvironmentVariable("DORNEZA_API") ?? "https://user.launcher.example";
    }
}
