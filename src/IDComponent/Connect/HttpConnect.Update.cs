using System.IO;
using System.Net;
using System.Text;

namespace IDComponent.Connect
{
    public partial class HttpConnect
    {
        /// <summary>
        /// Sends data as a form body to the host's path and gives the answer's text. Without proxy the call goes
        /// direct. A failed call throws.
        /// </summary>
        public void ExecutePost(string host, string path, string data, bool proxy, string method, out string response)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(BaseUrl(host) + path);
            request.Method = method;
            if (!proxy)
                request.Proxy = null;
            byte[] body = Encoding.UTF8.GetBytes(data);
            request.ContentType = "application/x-www-form-urlencoded";
            using (Stream stream = request.GetRequestStream())
                stream.Write(body, 0, body.Length);
            using (WebResponse answer = request.GetResponse())
            using (StreamReader reader = new StreamReader(answer.GetResponseStream()))
                response = reader.ReadToEnd();
        }

        /// <summary>Saves the host's file at path into file. A failed call throws.</summary>
        public void DownloadFile(string host, string path, string file, bool proxy)
        {
            using (WebClient client = new WebClient())
            {
                if (!proxy)
                    client.Proxy = null;
                client.DownloadFile(BaseUrl(host) + path, file);
            }
        }
    }
}
