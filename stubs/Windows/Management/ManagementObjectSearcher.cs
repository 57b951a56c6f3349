// Stand-in for System.Management.ManagementObjectSearcher (Windows' WMI): answers the WQL form
// "Select * From <Class> [Where <Property> = <value>]" from this machine. See README.md.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex QueryForm = new Regex(
            @"^\s*select\s+\*\s+from\s+(\w+)(?:\s+where\s+(\w+)\s*=\s*'?([^']*?)'?)?\s*$", RegexOptions.IgnoreCase);

        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match query = QueryForm.Match(queryString);
            // Windows raises ManagementException for a bad query or class; this stub throws
            // ArgumentException.
            if (!query.Success) throw new ArgumentException("Invalid query: " + queryString);

            IEnumerable<ManagementObject> rows;
            switch (query.Groups[1].Value.ToLowerInvariant())
            {
                case "win32_process":
                    rows = Win32Process.All();
                    break;
                case "win32_pnpentity":
                    rows = global::Windows.Devices.SimulatedCard.PnPEntities();
                    break;
                case "win32_networkadapter":
                    rows = global::Windows.Devices.SimulatedCard.NetworkAdapters();
                    break;
                default:
                    throw new ArgumentException("Invalid class: " + query.Groups[1].Value);
            }

            if (query.Groups[2].Success)
            {
                rows = rows.Where(row => string.Equals(Convert.ToString(row[query.Groups[2].Value]), query.Groups[3].Value, StringComparison.OrdinalIgnoreCase));
            }
            return new ManagementObjectCollection(rows.ToList());
        }

        /// <summary>
        /// Nothing to release: the stand-in holds no WMI handles.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
