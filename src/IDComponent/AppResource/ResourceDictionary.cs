using System;
using System.Collections.Generic;
using System.IO;

namespace IDComponent.AppResource
{
    /// <summary>
    /// The agent's named resources (file and folder names), read once from Data/Resources.txt in the program folder
    /// as key=value lines.
    /// </summary>
    public class ResourceDictionary
    {
        public static readonly ResourceDictionary Resources = new ResourceDictionary("Resources.txt");

        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        internal ResourceDictionary(string fileName)
        {
            string file = Path.Combine(Path.GetDirectoryName(typeof(ResourceDictionary).Assembly.Location), "Data", fileName);
            foreach (string line in File.ReadAllLines(file))
            {
                int eq = line.IndexOf('=');
                if (eq > 0 && !line.StartsWith("#"))
                    values[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
        }

        /// <summary>Value of the key; an unknown key gives an empty string.</summary>
        public string GetResource(string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : string.Empty;
        }
    }
}
