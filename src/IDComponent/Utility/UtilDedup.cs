using System;
using System.Linq;

namespace IDComponent.Utility
{
    /// <summary>Users whose account stores on the dedup server (setting BRIMEREL_DEDUP_USERS: names separated by ';').</summary>
    public class UtilDedup
    {
        public static UtilDedup Instance { get; } = new UtilDedup();

        public bool IsDedupServerUser(string userName) => !string.IsNullOrEmpty(userName) &&
            (Environment.GetEnvironmentVariable("BRIMEREL_DEDUP_USERS") ?? "").Split(';').Contains(userName.Trim(), StringComparer.OrdinalIgnoreCase);
    }
}
