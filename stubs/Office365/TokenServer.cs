// Stand-in for the Microsoft identity platform's token endpoint (login.microsoftonline.com,
// POST /<tenant>/oauth2/v2.0/token, client-credentials grant). Plain HTTP on 127.0.0.1; a tenant
// exists when its folder is in the tenants folder it is given. The access token is an unsigned
// JWT carrying the tenant in its "tid" claim.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Stubs.Office365 {
    public class TokenServer : IDisposable {
        readonly HttpListener listener = new HttpListener();
        readonly string tenants;
        public int Port { get; }

        public TokenServer(string tenantsFolder, int port = 0) {
            tenants = tenantsFolder;
            if (port == 0) { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); }
            Port = port;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve() {
            while (listener.IsListening) {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch { return; }
                try { Answer(ctx); } catch { }
            }
        }

        void Answer(HttpListenerContext ctx) {
            string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
            var form = body.Split('&').Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
                .GroupBy(p => Uri.UnescapeDataString(p[0])).ToDictionary(g => g.Key, g => Uri.UnescapeDataString(g.First()[1].Replace('+', ' ')));
            string[] seg = ctx.Request.Url.AbsolutePath.Trim('/').Split('/');
            int status = 200; object reply;
            if (ctx.Request.HttpMethod != "POST" || seg.Length != 4 || seg[1] != "oauth2" || seg[3] != "token")
                { status = 404; reply = new { error = "not_found" }; }
            else if (seg[0] == "" || !Directory.Exists(Path.Combine(tenants, seg[0])))
                { status = 400; reply = new { error = "invalid_request", error_description = "AADSTS90002: Tenant '" + seg[0] + "' not found." }; }
            else if (Get(form, "grant_type") != "client_credentials" || Get(form, "client_id") == "" || Get(form, "client_secret") == "" || Get(form, "scope") == "")
                { status = 401; reply = new { error = "invalid_client", error_description = "AADSTS7000215: Invalid client credentials." }; }
            else {
                // Any non-empty client_id, client_secret and scope get a token here, without the
                // check against a registered app that the real endpoint makes; the token carries
                // only the tid, appid and aud claims, with none of the exp, iat or iss claims of a
                // real access token.
                string jwt = B64(JsonConvert.SerializeObject(new { alg = "none", typ = "JWT" })) + "." + B64(JsonConvert.SerializeObject(new { tid = seg[0], appid = form["client_id"], aud = form["scope"] })) + ".";
                reply = new { token_type = "Bearer", expires_in = 3599, access_token = jwt };
            }
            byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
        }

        static string Get(Dictionary<string, string> f, string k) => f.TryGetValue(k, out string v) ? v : "";
        static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        public void Dispose() { try { listener.Close(); } catch { } }
    }
}
