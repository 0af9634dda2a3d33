// Stand-in for what the launcher reaches that can't be had here, so that it runs on one machine:
// - `LauncherStub.exe PROGRAMS_DIR` is the launcher's server (program info and the programs'
//   packages, zipped from PROGRAMS_DIR/{ID}/files with key.txt as password), the public IP services
//   (the caller's own address) and the geo service (a range lookup in geo.csv), on port 80;
// - with no arguments it stands in for a program that the launcher starts (share tool, updater,
//   patch tool): it records its start in started.txt in its working folder and exits.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;

namespace LauncherStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                string name = Path.GetFileName(typeof(Program).Assembly.Location);
                File.AppendAllText("started.txt", name + " started in " + Environment.CurrentDirectory + "\n");
                return;
            }
            Start(args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        // Serves on port 80 from a background thread until the listener is stopped.
        public static HttpListener Start(string programsDir)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://*:80/");
            listener.Start();
            Thread thread = new Thread(delegate()
            {
                while (listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext context = listener.GetContext();
                        ThreadPool.QueueUserWorkItem(delegate { Serve(context, programsDir); });
                    }
                    catch (Exception)
                    {
                    }
                }
            });
            thread.IsBackground = true;
            thread.Start();
            return listener;
        }

        private static void Serve(HttpListenerContext context, string programsDir)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            string last = path.Substring(path.LastIndexOf('/') + 1);
            byte[] body;
            try
            {
                if (path.StartsWith("/api/anonymous/program/"))
                {
                    string version = File.ReadAllText(Path.Combine(programsDir, last, "version.txt")).Trim();
                    body = Encoding.UTF8.GetBytes("{\"idProgram\":\"" + last + "\",\"programVersion\":\"" + version
                        + "\",\"downloadUrl\":\"http://" + request.Url.Authority + "/download/" + last + "\"}");
                }
                else if (path.StartsWith("/download/"))
                    body = Zip(Path.Combine(programsDir, last));
                else if (path.StartsWith("/json/"))
                    body = Encoding.UTF8.GetBytes(Locate(last));
                else if (path == "/" || path == "/ip")
                    body = Encoding.UTF8.GetBytes(request.RemoteEndPoint.Address.MapToIPv4() + "\n");
                else
                    throw new FileNotFoundException(path);
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 404;
                body = Encoding.UTF8.GetBytes(ex.Message);
            }
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        // The program's files/ as a zip, locked with key.txt where the program has one.
        private static byte[] Zip(string programDir)
        {
            string keyFile = Path.Combine(programDir, "key.txt");
            FastZip fastZip = new FastZip();
            fastZip.Password = File.Exists(keyFile) ? File.ReadAllText(keyFile).Trim() : null;
            MemoryStream zip = new MemoryStream();
            fastZip.CreateZip(zip, Path.Combine(programDir, "files"), true, null, null);
            return zip.ToArray();
        }

        // An ip-api style answer from the first range in geo.csv (start,end,country,region,city)
        // that holds ip.
        private static string Locate(string ip)
        {
            IPAddress address;
            if (IPAddress.TryParse(ip, out address))
            {
                string csv = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "geo.csv");
                foreach (string line in File.ReadAllLines(csv))
                {
                    string[] f = line.Split(',');
                    IPAddress from, to;
                    if (f.Length == 5 && IPAddress.TryParse(f[0], out from) && IPAddress.TryParse(f[1], out to)
                        && Number(from) <= Number(address) && Number(address) <= Number(to))
                        return "{\"status\":\"success\",\"country\":\"" + f[2] + "\",\"regionName\":\"" + f[3]
                            + "\",\"city\":\"" + f[4] + "\",\"query\":\"" + ip + "\"}";
                }
            }
            return "{\"status\":\"fail\",\"message\":\"reserved range\",\"query\":\"" + ip + "\"}";
        }

        private static uint Number(IPAddress address)
        {
            byte[] b = address.MapToIPv4().GetAddressBytes();
            return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
        }
    }
}
