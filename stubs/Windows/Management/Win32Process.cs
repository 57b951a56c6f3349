// Stand-in for WMI's Win32_Process class: one row a process, read from Linux's /proc. See README.md.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    internal static class Win32Process
    {
        internal static IEnumerable<ManagementObject> All()
        {
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                int processId;
                if (!int.TryParse(Path.GetFileName(dir), out processId)) continue;

                string[] status;
                try { status = File.ReadAllLines(Path.Combine(dir, "status")); }
                catch (IOException) { continue; } // Gone since the listing.
                if (Field(status, "State:").StartsWith("Z")) continue; // Ended, and not yet reaped.

                string userId = Field(status, "Uid:").Split('\t')[0];
                var properties = new Dictionary<string, object>
                {
                    ["ProcessId"] = (uint)processId,
                    ["ParentProcessId"] = uint.Parse(Field(status, "PPid:")),
                };
                yield return new ManagementObject(properties, (method, args) => Invoke(method, args, userId));
            }
        }

        private static string Field(string[] status, string name)
        {
            return status.First(line => line.StartsWith(name)).Substring(name.Length).Trim();
        }

        /// <summary>
        /// GetOwner fills args with the user and the domain and returns 0, or 8 (unknown failure)
        /// for a user that /etc/passwd does not name. Root is Windows' LocalSystem, "SYSTEM".
        /// </summary>
        private static object Invoke(string method, object[] args, string userId)
        {
            if (method != "GetOwner") throw new NotSupportedException(method);
            string user = userId == "0" ? "SYSTEM" : File.ReadAllLines("/etc/passwd")
                .Select(line => line.Split(':'))
                .Where(fields => fields.Length > 2 && fields[2] == userId)
                .Select(fields => fields[0]).FirstOrDefault();
            if (user == null) return 8u;
            args[0] = user;
            args[1] = userId == "0" ? "NT AUTHORITY" : Environment.MachineName;
            return 0u;
        }
    }
}
