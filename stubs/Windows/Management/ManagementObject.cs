// Stand-in for System.Management.ManagementObject (Windows' WMI): one row of a query, a set of
// named properties and the methods of its class. See README.md.
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementObject : IDisposable
    {
        private readonly IDictionary<string, object> properties;
        private readonly Func<string, object[], object> invoke;

        internal ManagementObject(IDictionary<string, object> properties, Func<string, object[], object> invoke = null)
        {
            // WMI names are case-insensitive: "ProcessID" reads ProcessId.
            this.properties = new Dictionary<string, object>(properties, StringComparer.OrdinalIgnoreCase);
            this.invoke = invoke;
        }

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
        }

        /// <summary>
        /// Calls a method of the row's class. Out parameters are written back into args.
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            if (invoke == null) throw new NotSupportedException(methodName);
            return invoke(methodName, args);
        }

        /// <summary>
        /// Nothing to release: the stand-in holds no WMI handles.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
