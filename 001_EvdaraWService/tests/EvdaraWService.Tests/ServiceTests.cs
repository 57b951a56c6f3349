using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using EvdaraWService;
using Xunit;

/// <summary>
/// The service's jobs through its own code, under Mono. The build lays the stand-in
/// evdaraHealth.exe beside these tests, so this folder is the install folder; the log is Mono's
/// local event log. One class, so tests that start and end processes never overlap.
/// </summary>
public class ServiceTests : IDisposable
{
    static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
    static readonly string LogFolder = Path.Combine(Path.GetTempPath(), "evdara-tests-log");
    readonly EvdaraService service = new EvdaraService();

    public ServiceTests()
    {
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + LogFolder);
        // The shipped catalog, with entries that only the Logger's rules use.
        File.WriteAllText(LogFolder + ".yaml", File.ReadAllText(Path.Combine(Folder, "LogEntries.yaml")) + @"
9001: { source: T, message: '{0}-{1}' }
9002: { message: m }
9003: { source: T }
9004: { source: T-Debug, message: d }
9005: { source: T, message: e, severity: error }");
        Logger.ReadYAMLFile(LogFolder + ".yaml");
        if (Directory.Exists(LogFolder)) Directory.Delete(LogFolder, true);
    }

    public void Dispose()
    {
        Call("OnStop");
        foreach (var p in Process.GetProcessesByName("evdaraHealth")) p.Kill();
    }

    object Call(string method, params object[] args) =>
        typeof(EvdaraService).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);

    // Through sh, so that the copy is no child of this process, as a leftover or a user's copy.
    // Mono keeps the name it first reads for a process id, so none is read before the exec.
    static Process StartCopy(string launcher = "", string folder = null)
    {
        folder = folder ?? Folder;
        var sh = Process.Start(new ProcessStartInfo("/bin/sh", $"-c \"{launcher}{folder}/evdaraHealth.exe >/dev/null & echo $!\"") { UseShellExecute = false, RedirectStandardOutput = true });
        int id = int.Parse(sh.StandardOutput.ReadLine());
        SpinWait.SpinUntil(() => File.ReadAllText($"/proc/{id}/cmdline").StartsWith(folder), 5000);
        return Process.GetProcessById(id);
    }

    // Ended: gone from /proc, or a zombie that init has yet to reap.
    static bool Ended(Process p, int wait = 5000) => SpinWait.SpinUntil(() =>
    {
        try { return File.ReadAllText($"/proc/{p.Id}/stat").Contains(") Z "); }
        catch (IOException) { return true; }
    }, wait);

    // One line an entry, in order: "ID EntryType Category Message".
    static List<string> Log() => Directory.GetFiles(Path.Combine(LogFolder, "Application"), "*.log")
        .OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f)))
        .Select(File.ReadAllLines)
        .Select(l => $"{l[0].Substring(12)} {l[1].Substring(11)} {l[3].Substring(10)} {string.Join("\n", l.Skip(6)).TrimEnd('\0')}")
        .ToList();

    [Fact]
    public void StartEndsLeftoverCopies()
    {
        var leftover = StartCopy();
        service.OnDebug();
        Assert.True(Ended(leftover));
        Assert.Contains("1001 4 1 Service starting in " + Folder, Log());
    }

    [Fact]
    public void PassStartsMissingAgentFromInstallFolder()
    {
        service.OnDebug();
        Call("startActions", null, null);
        var started = Process.GetProcessesByName("evdaraHealth").Single();
        Assert.Contains("1801 2 3 evdaraHealth is not running; starting it", Log());
        Assert.Contains("1020 4 3 Started evdaraHealth as process " + started.Id, Log());
    }

    [Fact]
    public void PassEndsAllCopiesWhereSeveral()
    {
        var copies = new[] { StartCopy(), StartCopy() };
        Call("startActions", null, null);
        Assert.All(copies, p => Assert.True(Ended(p)));
        Assert.DoesNotContain(Log(), e => e.StartsWith("1801"));
        Assert.Contains("1005 2 3 2 copies of evdaraHealth running; ending all", Log());
    }

    [Fact]
    public void PassEndsOnlyCopiesOwnedByAUser()
    {
        var system = StartCopy();
        // A copy of the stand-in that the user can reach wherever this folder lies.
        string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "evdara-tests-user")).FullName;
        foreach (var f in Directory.GetFiles(Folder, "evdaraHealth.*")) File.Copy(f, Path.Combine(folder, Path.GetFileName(f)), true);
        var user = StartCopy("setpriv --reuid=nobody --regid=nogroup --clear-groups ", folder);
        Call("startActions", null, null);
        Assert.True(Ended(user));
        Assert.False(Ended(system, 0));
        Assert.Contains($"1012 4 4 Ending evdaraHealth process {user.Id} owned by nobody", Log());
        // A copy that is gone has no owner, and is spared.
        Assert.Equal("NOOWNER", service.GetProcessOwner(user.Id));
    }

    [Fact]
    public void StopEndsSupervisionAndAllCopies()
    {
        service.OnDebug();
        var again = StartCopy();
        Call("OnStop");
        Assert.True(Ended(again));
        Assert.False(((System.Timers.Timer)typeof(EvdaraService).GetField("timer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(service)).Enabled);
        Assert.Contains("1021 4 1 Service stopping", Log());
    }

    [Fact]
    public void LogByIdAppliesTheCatalogRules()
    {
        Logger.LogByID(9001, new[] { "a", "b" });
        Logger.LogByID(9005, new[] { "x" });
        Logger.LogByID(1401, new[] { "x" });
        Logger.LogByID(1005, new[] { "n", "2" });
        Logger.LogByID(4242);
        Logger.LogByID(9002);
        Logger.LogByID(9003);
        Logger.LogByID(9001, new[] { "a" });
        var log = Log();
        Assert.Equal(new[] { "9001 4 99 a-b", "9005 4 99 e", "1401 1 1 Start failed: x", "1005 2 3 2 copies of n running; ending all",
            "2402 1 2 Unknown log ID 4242", "2401 1 2 Log entry 9002 has no source", "2401 1 2 Log entry 9003 has no message" }, log.Take(7));
        Assert.StartsWith("2403 1 2 Log entry 9001 has bad placeholders: ", log[7]);
        Assert.Equal("9001 4 99 ", log[8]);

        Logger.ReadYAMLFile("missing.yaml");
        Assert.Equal("2404 1 2 File not found: " + Path.Combine(Folder, "missing.yaml"), Log().Last());
    }

    [Fact]
    public void DebugEntriesOnlyWhenConfigSaysSo()
    {
        string config = Path.Combine(Folder, "config.json"), shipped = File.ReadAllText(config);
        Logger.LogByID(9004);
        Assert.DoesNotContain(Log(), e => e.StartsWith("9004"));
        try
        {
            File.WriteAllText(config, "{ \"debug\": true }");
            Logger.LogByID(9004);
        }
        finally { File.WriteAllText(config, shipped); }
        Assert.Contains("9004 4 99 VERBOSE - d", Log());
    }

    [Fact]
    public void InstallerRunsEvdaraServiceAsLocalSystemAutomatically()
    {
        // As installutil does: the service assembly's [RunInstaller(true)] type.
        var installerType = typeof(EvdaraService).Assembly.GetTypes().Single(t => t.GetCustomAttribute<RunInstallerAttribute>()?.RunInstaller == true);
        var installers = ((Installer)Activator.CreateInstance(installerType)).Installers;
        Assert.Equal(ServiceAccount.LocalSystem, installers.OfType<ServiceProcessInstaller>().Single().Account);
        var installer = installers.OfType<ServiceInstaller>().Single();
        Assert.Equal("EvdaraService", installer.ServiceName);
        Assert.Equal(ServiceStartMode.Automatic, installer.StartType);
    }
}
