using System;
using System.IO;
using System.Net;
using System.Text;
using IDComponent.Utility;

namespace IDComponent.Connect
{
    public partial class HttpConnect
    {
        /// <summary>
        /// Sends data with the method to the host's path (https, or the host's mapped address) and gives the
        /// answer's text in response, also for an error answer. True when the server answered with success;
        /// a failure is traced. Without proxy the call goes direct; tls12 asks for TLS 1.2.
        /// </summary>
        public bool HttpPost(string host, string path, string data, bool proxy, string protocol, string method, ref string response, string contentType, bool tls12)
        {
            try
            {
                if (tls12)
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(BaseUrl(host) + path);
                request.Method = method;
                request.ContentType = contentType;
                if (!proxy)
                    request.Proxy = null;
                byte[] body = Encoding.UTF8.GetBytes(data);
                using (Stream stream = request.GetRequestStream())
                    stream.Write(body, 0, body.Length);
                using (WebResponse answer = request.GetResponse())
                using (StreamReader reader = new StreamReader(answer.GetResponseStream()))
                    response = reader.ReadToEnd();
                return true;
            }
            catch (Exception ex)
            {
                if (ex is WebException we && we.Response != null)
                    using (StreamReader reader = new StreamReader(we.Response.GetResponseStream()))
                        response = reader.ReadToEnd();
                new Util(appDataPath, exePath).Write_Trace("HttpConnect.HttpPost " + host + path + ": " + ex.Message + " " + response);
                return false;
            }
        }
    }
}
