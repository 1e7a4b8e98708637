using System;
using System.Linq;

namespace IDComponent.Connect
{
    /// <summary>
    /// HTTP calls of the agent to its servers. The BRIMEREL_HOSTS setting ("name=127.0.0.1:port;...") points a
    /// server name of the code at this machine; other names are reached over https as they are.
    /// </summary>
    public partial class HttpConnect
    {
        protected readonly string appDataPath, exePath;

        public HttpConnect(string appDataPath, string exePath)
        {
            this.appDataPath = appDataPath;
            this.exePath = exePath;
        }

        /// <summary>Scheme, host and port to use for the host name the code names.</summary>
        protected static string BaseUrl(string host)
        {
            string mapped = (Environment.GetEnvironmentVariable("BRIMEREL_HOSTS") ?? "").Split(';')
                .Select(p => p.Split('=')).Where(p => p.Length == 2 && p[0].Trim().Equals(host, StringComparison.OrdinalIgnoreCase))
                .Select(p => p[1].Trim()).FirstOrDefault();
            return mapped != null ? "http://" + mapped : "https://" + host;
        }
    }
}
