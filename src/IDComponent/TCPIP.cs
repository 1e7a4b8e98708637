using System;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;

namespace IDComponent
{
    /// <summary>
    /// Sends messages to the desktop app: each one as a line of JSON text over TCP to 127.0.0.1 on the
    /// port of the BRIMEREL_TCP_PORT setting (7700 when unset). An absent listener is traced, not fatal.
    /// </summary>
    public class TCPIP
    {
        public static TCPIP Instance { get; } = new TCPIP();

        public bool SendMessage(object message)
        {
            try
            {
                int port = int.TryParse(Environment.GetEnvironmentVariable("BRIMEREL_TCP_PORT"), out int p) ? p : 7700;
                using (TcpClient client = new TcpClient("127.0.0.1", port))
                {
                    byte[] data = Encoding.UTF8.GetBytes(message.GetType().Name + " " + JsonConvert.SerializeObject(message) + "\n");
                    client.GetStream().Write(data, 0, data.Length);
                }
                return true;
            }
            catch (Exception ex)
            {
                Utility.Util.Latest?.Write_Trace("TCPIP.SendMessage: desktop app not reached: " + ex.Message);
                return false;
            }
        }
    }
}
