/*
 * Keeps a set of companion executables running from a Windows service. OnStart ends any running
 * copies of the agent and engine names, including two older names, then arms a 15-second timer.
 * Each tick runs startActions, which ends health and wifi agent copies owned by an ordinary user,
 * then starts each agent if none is running or ends all copies if more than one is. startActions
 * and OnStop share the lock on timer, and the stopped flag keeps a late tick from restarting
 * agents. Every step reports through Logger.LogByID, so Program must load the log catalog before
 * the service starts.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.ServiceProcess;
using System.Timers;



namespace EvdaraWService
{
    public partial class EvdaraService : ServiceBase
    {
        /// <summary>
        /// Drives the supervision passes and is also the object locked by startActions and OnStop,
        /// so it must stay the same instance while the service runs.
        /// </summary>
        private System.Timers.Timer timer = new System.Timers.Timer();
        /// <summary>
        /// Folder the agent executables are started from, also used as their working directory; it
        /// stays empty until OnStart sets it.
        /// </summary>
        private string exePath = "";
        /// <summary>
        /// Names are given without the .exe extension, as Process.GetProcessesByName expects;
        /// runProcess appends .exe to build the file path.
        /// </summary>
        private string brokerProcessName = "evdaraBroker";
        private string healthProcessName = "evdaraHealth";
        private string observationsEngineProcessName = "evdaraObservationsEngine";
        private string platformEngineProcessName = "evdaraPlatformEngine";
        private string wifiAgentProcessName = "evdaraWifiAgent";
        /// <summary>
        /// These two older names are only ever ended, in OnStart and OnStop, and are never started.
        /// </summary>
        private string evdaraOldProcessName = "evdara";
        private string evdaraOld2ProcessName = "ttr_cloud_windows";
        /// <summary>
        /// Set under the timer lock by OnStop; once it is true, any later tick returns without
        /// touching processes.
        /// </summary>
        private bool stopped = false;

        public EvdaraService()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Runs the start sequence outside the service host; passing null args is harmless because
        /// OnStart never reads them.
        /// </summary>
        public void OnDebug()
        {
            this.OnStart(null);
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                string directoryBase = AppDomain.CurrentDomain.BaseDirectory;
                // runProcess joins paths with Path.Combine, so BaseDirectory may end with or without
                // a separator.
                exePath = directoryBase;

                Logger.LogByID(1001, new string[] { directoryBase });

                // Clears every instance left from an earlier run before supervision begins, so the
                // first pass starts from a known state.
                killAllProcess(brokerProcessName);
                killAllProcess(healthProcessName);
                killAllProcess(observationsEngineProcessName);
                killAllProcess(platformEngineProcessName);
                killAllProcess(wifiAgentProcessName);

                killAllProcess(evdaraOldProcessName);
                killAllProcess(evdaraOld2ProcessName);

                // The first pass comes 15000 ms (15 s) after enabling, not at once.
                timer.Elapsed += new ElapsedEventHandler(startActions);
                timer.Interval = 15000;
                timer.Enabled = true;
            }
            catch (Exception e)
            {
                Logger.LogByID(1401, new string[] { e.ToString() });
            }
        }

        private void startActions(object sender, ElapsedEventArgs e)
        {
            // Pauses the timer while a pass runs so ticks cannot pile up if a pass takes longer
            // than 15 s; the finally block turns it back on.
            timer.Enabled = false;

            // OnStop takes the same lock, so it waits for a running pass, and no pass runs after it.
            lock (timer)
            {
                // A tick that fired before OnStop but got the lock after it ends here, and the
                // timer stays off because the finally block is never reached.
                if (stopped) return;
                try
                {
                    Logger.LogByID(1002);

                    // User-owned copies are ended first, so the counts below see only copies owned
                    // by SYSTEM or with no readable owner.
                    killUserProcess(healthProcessName);
                    killUserProcess(wifiAgentProcessName);


                    CheckIfProcessRunningThenStart(healthProcessName, 1801);
                    CheckIfProcessRunningThenStart(wifiAgentProcessName, 1802);
                }
                catch (Exception error)
                {
                    Logger.LogByID(1402, new string[] { error.ToString() });
                }
                finally
                {
                    // Runs even after an error so supervision continues; because this happens
                    // inside the lock, an OnStop waiting on the lock still disables the timer
                    // afterwards.
                    timer.Enabled = true;
                }

                Logger.LogByID(1003);
            }
        }

        /// <summary>
        /// Aims for one instance of processName. With none it logs eventId and starts one. With
        /// more than one it ends them all, so the next tick 15 s later starts a single fresh copy.
        /// With exactly one it only logs the PID. Errors are logged and not rethrown, so the other
        /// agent's check still runs.
        /// </summary>
        private void CheckIfProcessRunningThenStart(string processName, int eventId)
        {
            try
            {
                Logger.LogByID(1004, new string[] { processName });

                var processes = Process.GetProcessesByName(processName);

                if (processes.Length == 0)
                {
                    Logger.LogByID(eventId);
                    runProcess(processName);
                }
                else if (processes.Length > 1)
                {
                    Logger.LogByID(1005, new string[] { processName, processes.Length.ToString() });
                    killAllProcess(processName);
                }
                else
                {
                    Logger.LogByID(1006, new string[] { processName });
                    if (processes.Length == 1)
                    {
                        Logger.LogByID(1007, new string[] { processName, processes[0].Id.ToString() });
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogByID(1403, new string[] { processName, e.ToString() });
            }
        }

        /// <summary>
        /// Ends every process with this name; a failure on one is logged and the loop moves on to
        /// the rest.
        /// </summary>
        private void killAllProcess(string processName)
        {
            Logger.LogByID(1008, new string[] { processName });

            foreach (var p in Process.GetProcessesByName(processName))
            {
                try
                {
                    Logger.LogByID(1009, new string[] { processName, p.Id.ToString() });
                    p.Kill();
                    Logger.LogByID(1010, new string[] { processName });
                }
                catch (Exception e)
                {
                    Logger.LogByID(1404, new string[] { processName, p.Id.ToString(), e.Message });
                }
            }
        }

        /// <summary>
        /// Spares instances owned by SYSTEM, the account the installer gives this service, and
        /// those whose owner cannot be read (NOOWNER). Owner names are compared case-insensitively
        /// through ToLower.
        /// </summary>
        private void killUserProcess(string processName)
        {
            foreach (var process in Process.GetProcessesByName(processName))
            {
                try
                {
                    var processOwner = GetProcessOwner(process.Id);

                    if ((processOwner.ToLower() != "system" && processOwner.ToLower() != "noowner"))
                    {
                        Logger.LogByID(1011, new string[] { processName });
                        Logger.LogByID(1012, new string[] { processName, processOwner, process.Id.ToString() });
                        process.Kill();
                        Logger.LogByID(1013, new string[] { processName });
                    }
                }
                catch (Exception e)
                {
                    Logger.LogByID(1405, new string[] { processName, process.Id.ToString(), e.Message });
                }
            }
        }

        /// <summary>
        /// Takes instances that share one name and ends each one with no child processes, counting
        /// those that have children. If more than two have children, every instance of the name is
        /// ended; for example 4 instances with 3 parents gives 3 &gt; 2, so all go. It reads
        /// element 0, so the array must not be empty.
        /// </summary>
        private void killChildlessProcess(Process[] runningProcessByName)
        {
            Logger.LogByID(1014, new string[] { runningProcessByName[0].ProcessName });
            int processesWithChildProcessCount = 0;

            string processName = runningProcessByName[0].ProcessName;

            foreach (var p in runningProcessByName)
            {
                try
                {
                    Logger.LogByID(1015, new string[] { p.Id.ToString() });
                    var children = p.GetChildProcesses();

                    if (children.Count == 0)
                    {
                        Logger.LogByID(1016, new string[] { p.Id.ToString() });
                        p.Kill();
                        Logger.LogByID(1017);
                    }
                    else if (children.Count > 0)
                    {
                        processesWithChildProcessCount++;
                        Logger.LogByID(1018, new string[] { p.Id.ToString(), processesWithChildProcessCount.ToString() });
                    }
                }
                catch (Exception e)
                {
                    Logger.LogByID(1406, new string[] { p.Id.ToString(), e.Message });
                }
            }

            if (processesWithChildProcessCount > 2)
            {
                killAllProcess(processName);
            }
        }

        /// <summary>
        /// Asks WMI for the Win32_Process row with this PID and calls its GetOwner method, which
        /// returns the user name in argList[0] and the domain in argList[1]. A nonzero return code,
        /// or no matching row because the process has exited, yields NOOWNER.
        /// </summary>
        public string GetProcessOwner(int processId)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * From Win32_Process Where ProcessID = " + processId))
            using (ManagementObjectCollection processList = searcher.Get())
            {
                foreach (ManagementObject obj in processList)
                {
                    using (obj)
                    {
                        string[] argList = new string[] { string.Empty, string.Empty };
                        int returnVal = Convert.ToInt32(obj.InvokeMethod("GetOwner", argList));

                        if (returnVal == 0)
                        {
                            return argList[0];
                        }
                    }
                }
            }

            return "NOOWNER";
        }

        /// <summary>
        /// Starts exePath\processName.exe hidden with the runas verb, which requires
        /// UseShellExecute. It then checks by name whether any instance exists: it logs 1019 when
        /// none is found, otherwise 1020 with the started PID.
        /// </summary>
        private void runProcess(string processName)
        {
            try
            {
                System.Diagnostics.ProcessStartInfo pStart = new System.Diagnostics.ProcessStartInfo();
                pStart.FileName = System.IO.Path.Combine(exePath, processName + ".exe");
                pStart.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                pStart.WorkingDirectory = exePath;
                pStart.UseShellExecute = true;
                pStart.Verb = "runas";

                Process p = System.Diagnostics.Process.Start(pStart);
                Process[] runningProcessByName = Process.GetProcessesByName(processName);

                if (runningProcessByName.Length == 0)
                {
                    Logger.LogByID(1019, new string[] { processName });
                }
                else
                {
                    Logger.LogByID(1020, new string[] { processName, p.Id.ToString() });
                }
            }
            catch (Exception e)
            {
                Logger.LogByID(1407, new string[] { processName, e.Message });
            }
        }

        /// <summary>
        /// Marks the service stopped and disables the timer under the lock, then ends all seven
        /// names, so no pass can restart an agent after this.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                Logger.LogByID(1021);

                // Waits for a running pass and stops new ones before ending agents, so that no
                // pass restarts them.
                lock (timer)
                {
                    stopped = true;
                    timer.Enabled = false;
                }

                killAllProcess(brokerProcessName);
                killAllProcess(healthProcessName);
                killAllProcess(observationsEngineProcessName);
                killAllProcess(platformEngineProcessName);
                killAllProcess(wifiAgentProcessName);
                killAllProcess(evdaraOldProcessName);
                killAllProcess(evdaraOld2ProcessName);
            }
            catch (Exception e)
            {
                Logger.LogByID(1408, new string[] { e.Message });
            }
        }
    }
}
