/*
 * Finds a process's direct children by querying WMI for Win32_Process rows whose ParentProcessID
 * equals its PID, and opens each one as a Process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Diagnostics;

namespace EvdaraWService
{
    public static class ProcessExtensions
    {
        public static IList<Process> GetChildProcesses(this Process process)
        {
            using (var searcher = new ManagementObjectSearcher(string.Format("Select * From Win32_Process Where ParentProcessID={0}", process.Id)))
            using (var processList = searcher.Get())
            {
                // Process.GetProcessById throws if a child exits between the query and this call,
                // and the whole call then fails.
                return processList
                  .Cast<ManagementObject>()
                  .Select(mo => { using (mo) { return Process.GetProcessById(Convert.ToInt32(mo["ProcessID"])); } })
                  .ToList();
            }
        }
    }
}
