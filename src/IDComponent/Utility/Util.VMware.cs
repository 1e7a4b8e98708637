using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace IDComponent.Utility
{
    public partial class Util
    {
        /// <summary>One VM of a VMware backup set, with the host (ESXi or vCenter) it is reached through.</summary>
        public class VMListDetails
        {
            public string vm_datacentre = "", vm_ip = "", vm_name = "", vm_vmxpath = "", vm_size = "";
            public VMServerDetails vmSrvDetails = new VMServerDetails();
        }

        public class VMServerDetails
        {
            public string VMVersion = "", LoginType = "", Server = "", Port = "", Username = "", Password = "";
        }

        /// <summary>
        /// The VMs of the user's VMware backup set, from the file the desktop app saves:
        /// &lt;data&gt;\&lt;IBCOMMON&gt;\&lt;user&gt;\VMware\&lt;set name&gt;.json, a JSON array of VMListDetails.
        /// A missing or unreadable file gives an empty list.
        /// </summary>
        public List<VMListDetails> GetVMwareBackupsetContent(string userName, string setName)
        {
            string path = APPDATA_PATH + IBCOMMON + "\\" + userName + "\\VMware\\" + setName + ".json";
            try
            {
                return JsonConvert.DeserializeObject<List<VMListDetails>>(File.ReadAllText(path)) ?? new List<VMListDetails>();
            }
            catch (Exception ex)
            {
                Write_Trace("Util.GetVMwareBackupsetContent: backup set " + path + " not read: " + ex.Message);
                return new List<VMListDetails>();
            }
        }

        /// <summary>Bytes of the VM disk files (*.vmdk) already backed up in the VM's backup folder; 0 when there is none.</summary>
        public long GetVMBackupLocalSize(string vmFolder)
        {
            return Directory.Exists(vmFolder) ? new DirectoryInfo(vmFolder).GetFiles("*.vmdk").Sum(f => f.Length) : 0;
        }

        /// <summary>"40 GB", "1,5 GB" (current culture), "512KB" or plain bytes to bytes; 0 when it does not parse.</summary>
        public static long ConvertSizeToBytes(string size)
        {
            Match m = Regex.Match(size ?? "", @"^\s*([\d.,]+)\s*([KMGTP]?)B?\s*$", RegexOptions.IgnoreCase);
            if (!m.Success || !(double.TryParse(m.Groups[1].Value, NumberStyles.Number, CultureInfo.CurrentCulture, out double n)
                || double.TryParse(m.Groups[1].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out n)))
                return 0;
            string unit = m.Groups[2].Value.ToUpperInvariant();
            return (long)(n * Math.Pow(1024, unit == "" ? 0 : "KMGTP".IndexOf(unit) + 1));
        }

        /// <summary>Bytes as "1.5 GB" in the current culture.</summary>
        public static string FormatSizeWithCulture(long bytes)
        {
            return FormatBytes(bytes, "0.##");
        }

        /// <summary>A one-way token of a password for traces: equal passwords give equal tokens, the password is not shown.</summary>
        public static string EncryptPwd(string password)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(password ?? ""))).Replace("-", "").Substring(0, 12);
        }

        /// <summary>Appends text to folder+file, with time and level in front (as the session log) and a line end when asked.</summary>
        public void File_WriteAppend(string folder, string file, string text, bool addTime, bool addNewLine, int level, Encoding encoding)
        {
            try
            {
                File.AppendAllText(folder + file, (addTime ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + level + "\t" : "") + text + (addNewLine ? Environment.NewLine : ""), encoding);
            }
            catch (Exception ex)
            {
                Write_Trace("Util.File_WriteAppend: " + ex.Message);
            }
        }

        /// <summary>Removes a net use connection and forgets it (every caller passes no drive letter).</summary>
        public bool CheckNetUse_Delete(string connection, ref string driveName, string driveLetter)
        {
            driveName = connection;
            if (string.IsNullOrEmpty(driveName))
                return false;
            nUncPaths.Remove(connection);
            try
            {
                using (Process p = Process.Start(new ProcessStartInfo("net", "use " + driveName + " /delete /y") { UseShellExecute = false, CreateNoWindow = true }))
                {
                    p.WaitForExit();
                    return p.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                Write_Trace("Util.CheckNetUse_Delete: net use " + driveName + " /delete failed: " + ex.Message);
                return false;
            }
        }
    }
}
