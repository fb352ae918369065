using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;

namespace CyreTra.Tests
{
    // Serves a temporary folder as the update server does: manifest.json and files/<path> on 127.0.0.1.
    sealed class TestServer : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "cyretra-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        readonly HttpListener _listener = new HttpListener();

        public TestServer()
        {
            // A free port that nothing listens on until Start.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the OS choose the port. Stopping the probe at once leaves connections to
            // Url refused until Start, which the error tests need.
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            Directory.CreateDirectory(Path.Combine(Root, "files"));
        }

        public string AddFile(string path, string text)
        {
            string file = Path.Combine(Root, "files", path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
            return file;
        }

        // Writes manifest.json with path, size and sha256 of every file under files/.
        public void Publish(string version, string exe, string args, string news)
        {
            string files = Path.Combine(Root, "files");
            var list = new List<object>();
            foreach (string f in Directory.GetFiles(files, "*", SearchOption.AllDirectories))
            {
                list.Add(new Dictionary<string, object>
                {
                    { "path", f.Substring(files.Length + 1).Replace('\\', '/') },
                    { "size", new FileInfo(f).Length },
                    { "sha256", Updater.Hash(f) }
                });
            }
            var manifest = new Dictionary<string, object>
            {
                { "version", version }, { "exe", exe }, { "args", args }, { "news", news }, { "files", list }
            };
            File.WriteAllText(Path.Combine(Root, "manifest.json"), new JavaScriptSerializer().Serialize(manifest));
        }

        public void Start()
        {
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = _listener.GetContext(); }
                catch (Exception) { return; }
                // For /files/data/level1.txt, the unescaped path loses its leading slash and
                // resolves to Root/files/data/level1.txt. Anything that is not an existing file,
                // directories included, gets an empty 404.
                string file = Path.Combine(Root, Uri.UnescapeDataString(c.Request.Url.AbsolutePath).TrimStart('/'));
                if (File.Exists(file))
                {
                    byte[] data = File.ReadAllBytes(file);
                    c.Response.ContentLength64 = data.Length;
                    c.Response.OutputStream.Write(data, 0, data.Length);
                }
                else
                {
                    c.Response.StatusCode = 404;
                }
                c.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
            Directory.Delete(Root, true);
        }
    }
}
