using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace IDComponent.Utility
{
    public partial class Util
    {
        /// <summary>
        /// The string value of a top-level attribute of a JSON object; empty when the text is not
        /// a JSON object or has no such attribute.
        /// </summary>
        public static string GetJsonAttribValue(string attrib, string json)
        {
            try
            {
                JToken value = JObject.Parse(json)[attrib];
                return value == null || value.Type == JTokenType.Null ? string.Empty : value.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// True when the Microsoft 365 library (which carries the identity client that signs in to
        /// the tenant) is in the exe folder; a missing one is traced.
        /// </summary>
        public bool CheckIdentityClientDLLExist()
        {
            string dll = EXEPATH + Path.GetFileName(typeof(office365lib.office365bkp).Assembly.Location);
            if (File.Exists(dll))
                return true;
            Write_Trace("CheckIdentityClientDLLExist: not found: " + dll);
            return false;
        }
    }
}
