// Stand-in for the vendor's update server (www.vendor.example). Plain HTTP on 127.0.0.1, working from
// a folder of setups named "<appname>_<version>.exe": POST .../getAppVersionAndSetup? (appname=X)
// answers the newest one as {"version":..,"setupname":..}, GET .../download/<setupname> serves the file.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs.Update {
    public class UpdateServer : IDisposable {
        readonly HttpListener listener = new HttpListener();
        readonly string folder;
        public int Port { get; }

        public UpdateServer(string setupsFolder, int port = 0) {
            folder = setupsFolder;
            if (port == 0) { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); }
            Port = port;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() => { while (listener.IsListening) { try { Answer(listener.GetContext()); } catch { } } }) { IsBackground = true }.Start();
        }

        void Answer(HttpListenerContext ctx) {
            byte[] data;
            string path = ctx.Request.Url.AbsolutePath;
            if (path.Contains("/download/")) {
                string file = Path.Combine(folder, Path.GetFileName(path));
                if (!File.Exists(file)) ctx.Response.StatusCode = 404;
                data = File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
            } else {
                string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                string app = Uri.UnescapeDataString(body.Substring(body.IndexOf('=') + 1).Replace('+', ' '));
                string ver = app == "" ? null : Directory.GetFiles(folder, app + "_*.exe").Select(f => Path.GetFileNameWithoutExtension(f).Substring(app.Length + 1))
                    .OrderByDescending(v => Version.TryParse(v, out var x) ? x : new Version()).FirstOrDefault();
                data = Encoding.UTF8.GetBytes(app == "" ? "{\"version\":\"Enter application name\"}" : ver == null ? "{\"version\":\"No application with the given name\"}"
                    : "{\"version\":\"" + ver + "\",\"setupname\":\"" + app + "_" + ver + ".exe\"}");
            }
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
        }

        public void Dispose() { try { listener.Close(); } catch { } }
    }
}
