// Stand-in for System.Management.ManagementObjectCollection (Windows' WMI): the rows a query
// returned. See README.md.
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        /// <summary>
        /// Nothing to release: the stand-in holds no WMI handles.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
