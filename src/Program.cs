/*
 * A game updater. It reads a base URL from launcher.ini and fetches manifest.json from it, then
 * parses that into a Manifest of files, each with a path, a size and a SHA-256. Sync checks each
 * listed file under the game folder by existence, size and hash. It downloads any mismatch to a
 * .part file, verifies the download, then moves it into place and finally writes version.txt. Main
 * runs that cycle without a window and logs the result when started with --check; otherwise it
 * opens MainForm, whose colours the GreenButton and Bar controls use.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CyreTra
{
    // ---------------------------------------------------------------- Manifest
    class ManifestFile
    {
        /// <summary>
        /// Relative path with forward slashes; SafePath turns it into a location under GameDir.
        /// </summary>
        public string Path;
        public long   Size;
        /// <summary>
        /// Lowercase hex, so it compares directly with the output of Hash.
        /// </summary>
        public string Sha256;
    }

    class Manifest
    {
        public string Version = "";
        public string Exe     = "";
        public string Args    = "";
        public string News    = "";
        public List<ManifestFile> Files = new List<ManifestFile>();

        /// <summary>
        /// Any missing or null key becomes an empty string. Entries in files that are not JSON
        /// objects are skipped, and a size that does not parse leaves Size at 0.
        /// </summary>
        public static Manifest Parse(string json)
        {
            var js = new JavaScriptSerializer();
            // Raises the serializer's default length limit so a large manifest still parses.
            js.MaxJsonLength = int.MaxValue;
            var d = js.Deserialize<Dictionary<string, object>>(json);

            var m = new Manifest();
            m.Version = Str(d, "version");
            m.Exe     = Str(d, "exe");
            m.Args    = Str(d, "args");
            m.News    = Str(d, "news");
            object raw;
            // Without a files entry the list stays empty, and Sync then downloads nothing.
            if (d.TryGetValue("files", out raw) && raw is System.Collections.IEnumerable)
            {
                foreach (var o in (System.Collections.IEnumerable)raw)
                {
                    var fd = o as Dictionary<string, object>;
                    if (fd == null) continue;
                    var f = new ManifestFile();
                    f.Path   = Str(fd, "path");
                    // Lowercased because Hash emits lowercase hex, so an uppercase manifest value
                    // would otherwise never match.
                    f.Sha256 = Str(fd, "sha256").ToLowerInvariant();
                    long.TryParse(Str(fd, "size"), out f.Size);
                    m.Files.Add(f);
                }
            }
            return m;
        }

        static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : "";
        }
    }

    // -------------------------------------------------------------- Updater
    class Updater
    {
        public string BaseUrl;   // http://host/gw/
        public string GameDir;

        public Action<string> OnStatus = delegate { };
        public Action<double> OnProgress = delegate { };

        /// <summary>
        /// Prefers a Game folder beside the launcher and otherwise falls back to a per-user folder
        /// under local application data.
        /// </summary>
        public static string ResolveGameDir(string appDir)
        {
            string local = Path.Combine(appDir, "Game");
            if (Directory.Exists(local))
                return local;
            return Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
                "LanroRex", "Game");
        }

        public static string ReadBaseUrl(string appDir)
        {
            string url = "http://203.0.113.10:8090/gw/";
            string ini = Path.Combine(appDir, "launcher.ini");
            if (File.Exists(ini))
            {
                foreach (string line in File.ReadAllLines(ini))
                {
                    string l = line.Trim();
                    if (l.StartsWith("url=", StringComparison.OrdinalIgnoreCase))
                        url = l.Substring(4).Trim();
                }
            }
            if (!url.EndsWith("/")) url += "/";
            return url;
        }

        /// <summary>
        /// Rejects empty, rooted or colon-containing paths, then resolves ".." and requires the
        /// result to start with GameDir plus a separator. With GameDir C:\G, "../x" resolves to
        /// C:\x and throws, and the separator also keeps a sibling such as C:\G2 out.
        /// </summary>
        public string SafePath(string rel)
        {
            if (string.IsNullOrEmpty(rel) || Path.IsPathRooted(rel) || rel.Contains(":"))
                throw new InvalidDataException("Ungueltiger Pfad im Manifest: " + rel);
            string root = Path.GetFullPath(GameDir + Path.DirectorySeparatorChar);
            string p = Path.GetFullPath(Path.Combine(root,
                rel.Replace('/', Path.DirectorySeparatorChar)));
            if (!p.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Ungueltiger Pfad im Manifest: " + rel);
            return p;
        }

        /// <summary>
        /// Returns 64 lowercase hex characters for the file's SHA-256.
        /// </summary>
        public static string Hash(string file)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(file))
            {
                var sb = new StringBuilder();
                foreach (byte b in sha.ComputeHash(fs))
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        public async Task<Manifest> FetchManifest()
        {
            using (var wc = NewClient())
            {
                // Adds a tick-based query so each request uses a distinct URL, except when the
                // base URL is a file location.
                string cb = BaseUrl.StartsWith("file", StringComparison.OrdinalIgnoreCase)
                    ? "" : "?t=" + DateTime.UtcNow.Ticks;
                byte[] data = await wc.DownloadDataTaskAsync(
                    new Uri(BaseUrl + "manifest.json" + cb));
                // Strips a leading byte order mark, which would otherwise break JSON parsing.
                return Manifest.Parse(
                    Encoding.UTF8.GetString(data).TrimStart('\uFEFF'));
            }
        }

        /// <summary>Laedt alle fehlenden/geaenderten Dateien. Liefert Anzahl der geladenen Dateien.</summary>
        public async Task<int> Sync(Manifest m)
        {
            Directory.CreateDirectory(GameDir);
            var needed = new List<ManifestFile>();
            long total = 0;

            int checkedCount = 0;
            foreach (var f in m.Files)
            {
                checkedCount++;
                OnStatus("Pruefe Dateien " + checkedCount + " / " + m.Files.Count);
                OnProgress(m.Files.Count == 0 ? 1.0 : (double)checkedCount / m.Files.Count);
                string local = SafePath(f.Path);
                // The check runs off the calling thread and short-circuits: a missing file or
                // wrong size is rejected before any hashing.
                bool ok = await Task.Run(() =>
                    File.Exists(local) && new FileInfo(local).Length == f.Size
                    && Hash(local) == f.Sha256);
                // total sums the manifest sizes of the files that need downloading and scales the
                // progress bar.
                if (!ok) { needed.Add(f); total += f.Size; }
            }

            long done = 0;
            int i = 0;
            foreach (var f in needed)
            {
                i++;
                OnStatus("Lade " + i + " / " + needed.Count + "  ("
                         + Mb(total) + " MB gesamt)");
                string url = BaseUrl + "files/" + Uri.EscapeUriString(f.Path);
                string local = SafePath(f.Path);
                // Downloading into a .part file means an interrupted transfer never replaces the
                // existing file.
                string tmp = local + ".part";
                Directory.CreateDirectory(Path.GetDirectoryName(local));
                // Each handler captures the bytes finished before this file: with total 100,
                // baseDone 40 and 10 received, progress is 0.5.
                long baseDone = done;
                DownloadProgressChangedEventHandler prog = delegate (object s, DownloadProgressChangedEventArgs e)
                {
                    OnProgress(total == 0 ? 1.0 : (double)(baseDone + e.BytesReceived) / total);
                };
                using (var wc = NewClient())
                {
                    wc.DownloadProgressChanged += prog;
                    try
                    {
                        await wc.DownloadFileTaskAsync(new Uri(url), tmp);
                    }
                    catch
                    {
                        // Removes the partial file, then rethrows, which stops the whole sync.
                        if (File.Exists(tmp)) File.Delete(tmp);
                        throw;
                    }
                }
                string h = await Task.Run(() => Hash(tmp));
                // A hash mismatch deletes the download and throws. Files already replaced earlier
                // in the loop stay replaced.
                if (h != f.Sha256)
                {
                    File.Delete(tmp);
                    throw new InvalidDataException("Pruefsumme stimmt nicht: " + f.Path);
                }
                // File.Move does not overwrite, so the old file is deleted first.
                if (File.Exists(local)) File.Delete(local);
                File.Move(tmp, local);
                done += f.Size;
            }

            // Written only after every needed file has been verified and moved.
            File.WriteAllText(Path.Combine(GameDir, "version.txt"), m.Version);
            OnProgress(1.0);
            return needed.Count;
        }

        static string Mb(long bytes)
        {
            // Divides by 1024 × 1024, so 5242880 bytes gives "5.0".
            return (bytes / 1048576.0).ToString("0.0");
        }

        static WebClient NewClient()
        {
            var wc = new WebClient();
            wc.Headers[HttpRequestHeader.UserAgent] = "LanroRex/1.0";
            return wc;
        }
    }

    // Flacher Stil: Native Button-Farben ignorieren BackColor ohne Visual Styles.
    class GreenButton : Button
    {
        public GreenButton()
        {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            BackColor = MainForm.Green;
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 16f, FontStyle.Bold | FontStyle.Italic);
            Cursor = Cursors.Hand;
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            // Disabled buttons get a dark grey-green instead of the normal green.
            BackColor = Enabled ? MainForm.Green : Color.FromArgb(45, 60, 50);
        }
    }

    // Selbst gezeichneter Fortschrittsbalken
    class Bar : Control
    {
        double _value;
        public double Value
        {
            get { return _value; }
            // Clamps to the range 0 to 1, so 1.3 becomes 1 and -0.2 becomes 0, then repaints.
            set { _value = Math.Max(0, Math.Min(1, value)); Invalidate(); }
        }

        public Bar()
        {
            // Double buffering avoids flicker when frequent progress updates repaint the bar.
            DoubleBuffered = true;
            Height = 8;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Color.FromArgb(34, 44, 38));
            // The gradient rectangle is at least 1 wide because LinearGradientBrush rejects an
            // empty rectangle; the filled width is Width times the value.
            using (var b = new System.Drawing.Drawing2D.LinearGradientBrush(
                new Rectangle(0, 0, Math.Max(1, Width), Height),
                MainForm.GreenDark, MainForm.GreenBright, 0f))
                e.Graphics.FillRectangle(b, 0, 0, (int)(Width * _value), Height);
        }
    }

    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Forces TLS 1.2 for https base URLs.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // --check: nur pruefen/aktualisieren, kein Fenster
            if (args.Length > 0 && args[0] == "--check")
            {
                var dir = AppDomain.CurrentDomain.BaseDirectory;
                string log = Path.Combine(dir, "launcher_check.log");
                try
                {
                    var up = new Updater();
                    up.BaseUrl = Updater.ReadBaseUrl(dir);
                    up.GameDir = Updater.ResolveGameDir(dir);
                    // Task.Run(...).Result blocks until done and wraps failures in
                    // AggregateException, which is why the catch block unwraps inner exceptions.
                    var m = Task.Run(() => up.FetchManifest()).Result;
                    int changed = Task.Run(() => up.Sync(m)).Result;
                    File.WriteAllText(log, "OK version=" + m.Version +
                        " files=" + m.Files.Count + " changed=" + changed);
                    return 0;
                }
                catch (Exception ex)
                {
                    // Logs the innermost message, which holds the actual network, path or checksum
                    // error.
                    var e = ex;
                    while (e.InnerException != null) e = e.InnerException;
                    File.WriteAllText(log, "FEHLER " + e.Message);
                    // Exit code 1 signals failure to the calling process; 0 means the sync
                    // succeeded.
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
