using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CyreTra
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Set before any request, because .NET Framework 4.5 does not enable TLS 1.2 by
            // default.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // --check: nur pruefen/aktualisieren, kein Fenster
            if (args.Length > 0 && args[0] == "--check")
            {
                var dir = AppDomain.CurrentDomain.BaseDirectory;
                // Overwritten on each run. Exit code 0 means success, 1 means failure.
                string log = Path.Combine(dir, "launcher_check.log");
                try
                {
                    var up = new Updater();
                    up.BaseUrl = Updater.ReadBaseUrl(dir);
                    up.GameDir = Updater.ResolveGameDir(dir);
                    // Blocks until the task finishes. Failures arrive wrapped in
                    // AggregateException.
                    var m = Task.Run(() => up.FetchManifest()).Result;
                    int changed = Task.Run(() => up.Sync(m)).Result;
                    File.WriteAllText(log, "OK version=" + m.Version +
                        " files=" + m.Files.Count + " changed=" + changed);
                    return 0;
                }
                catch (Exception ex)
                {
                    // Walks to the innermost exception so the log holds the root message.
                    var e = ex;
                    while (e.InnerException != null) e = e.InnerException;
                    File.WriteAllText(log, "FEHLER " + e.Message);
                    return 1;
                }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
            return 0;
        }
    }
}
