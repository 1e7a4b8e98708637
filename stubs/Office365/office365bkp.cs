// Stand-in for office365lib (the Microsoft 365 / Exchange Online mailbox library). A tenant is a folder
// under STUB_O365_TENANTS (<tenants>/<tenant id>/<smtp address>/<message files>). The progress
// (Office365Progress.txt, "done,perMailbox") and error (office365Error.txt) files go to STUB_O365_PROGRESS_DIR.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace office365lib {
    public class office365bkp {
        static string Tenants => Environment.GetEnvironmentVariable("STUB_O365_TENANTS") ?? "";
        static string WorkDir => Environment.GetEnvironmentVariable("STUB_O365_PROGRESS_DIR") ?? "";

        // Lists the tenant's mailboxes; the tenant comes from the "tid" claim of the access token.
        public List<string> ListMailboxSMTP(string user, string admin, string accessToken, ref string errorlog, string credFile) {
            string tenant = null;
            try { tenant = (string)JObject.Parse(Encoding.UTF8.GetString(FromBase64Url(accessToken.Split('.')[1])))["tid"]; } catch { }
            if (string.IsNullOrEmpty(tenant) || !Directory.Exists(Path.Combine(Tenants, tenant))) {
                errorlog = "The remote server returned an error: (401) Unauthorized.";
                return new List<string>();
            }
            return Directory.GetDirectories(Path.Combine(Tenants, tenant)).Select(Path.GetFileName).OrderBy(s => s).ToList();
        }

        // Packs one mailbox's messages into the .ofl file, updating the progress file per message.
        public bool DobackupEWS(string user, string tenant, string mailbox, string oflFile) {
            string errFile = Path.Combine(WorkDir, "office365Error.txt");
            try {
                File.Delete(errFile);
                string box = Path.Combine(Tenants, tenant ?? "", mailbox);
                if (string.IsNullOrEmpty(tenant) || !Directory.Exists(Path.Combine(Tenants, tenant)))
                    throw new IOException("The remote server returned an error: (401) Unauthorized.");
                if (!Directory.Exists(box))
                    throw new IOException("The remote server returned an error: (404) Not Found. Mailbox " + mailbox + " does not exist.");
                string[] msgs = Directory.GetFiles(box).OrderBy(s => s).ToArray();
                using (FileStream ofl = File.Create(oflFile)) {
                    for (int i = 0; i < msgs.Length; i++) {
                        byte[] data = File.ReadAllBytes(msgs[i]);
                        byte[] head = Encoding.UTF8.GetBytes("X-Ofl-Item: " + Path.GetFileName(msgs[i]) + " " + data.Length + "\r\n");
                        ofl.Write(head, 0, head.Length);
                        ofl.Write(data, 0, data.Length);
                        File.WriteAllText(Path.Combine(WorkDir, "Office365Progress.txt"), (i + 1) + "," + msgs.Length);
                    }
                }
                return true;
            }
            catch (Exception ex) {
                try { File.WriteAllText(errFile, ex.Message); } catch { }
                return false;
            }
        }

        static byte[] FromBase64Url(string s) {
            s = s.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
        }
    }
}
