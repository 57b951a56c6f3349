// Stand-in for the Wi-Fi card that Windows' Wi-Fi, Wi-Fi Direct, radio and device-tree APIs
// (and WMI's Win32_PnPEntity and Win32_NetworkAdapter) report on. One simulated card whose state
// is plain files in the folder that EVDARA_WIFI_SIM names (default: <temp>/evdara-wifi-sim),
// shared by every process:
//   radio            "Off" turns the radio off; anything else, or no file: On
//   networks         the other networks in range, one a line: SSID,BSSID,RSSI in dBm,centre frequency in kHz
//                    e.g. Office,00:11:22:33:44:55,-61,2437000
//   wifi.problem     a device problem code (a number) of the physical adapter; wfd.problem: of the
//                    Wi-Fi Direct adapter; deleted when that device is disabled
//   wifi.disabled    there while the device is disabled (wfd.disabled likewise)
//   beacon.PID.N     the SSID of a started Wi-Fi Direct publisher of process PID
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using Windows.Devices.Radios;
using Windows.Devices.WiFi;

namespace Windows.Devices
{
    internal static class SimulatedCard
    {
        // key, device instance id, name, connection name, GUID, MAC
        static readonly string[][] Devices =
        {
            new[] { "wifi", @"PCI\VEN_8086&DEV_2723&SUBSYS_00848086&REV_1A\4&EVDARASIM&0&00E0", "Simulated Wi-Fi 6 AX200 160MHz", "Wi-Fi", "{6B29FC40-CA47-1067-B31D-00DD010662DA}", "1C:1B:B5:4E:9A:20" },
            new[] { "wfd", @"{5D624F94-8850-40C3-A3FA-A4FD2080BAF3}\VWIFIMP_WFD\5&EVDARASIM&0&11", "Microsoft Wi-Fi Direct Virtual Adapter", "Local Area Connection* 2", "{6B29FC40-CA47-1067-B31D-00DD010662DB}", "1E:1B:B5:4E:9A:20" },
        };
        static int beacons;

        static string Folder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("EVDARA_WIFI_SIM");
                folder = string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "evdara-wifi-sim") : folder;
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        static string FilePath(string name) => Path.Combine(Folder, name);

        internal static bool Disabled(string key) => File.Exists(FilePath(key + ".disabled"));

        static int ProblemCode(string key)
        {
            if (Disabled(key)) return 22; // CM_PROB_DISABLED
            var file = FilePath(key + ".problem");
            return File.Exists(file) && int.TryParse(File.ReadAllText(file).Trim(), out var code) ? code : 0;
        }

        internal static RadioState RadioState =>
            Disabled("wifi") ? RadioState.Disabled
            : File.Exists(FilePath("radio")) && File.ReadAllText(FilePath("radio")).Trim().Equals("Off", StringComparison.OrdinalIgnoreCase) ? RadioState.Off
            : RadioState.On;

        /// <summary>A publisher can run only with the radio on and both devices working.</summary>
        internal static bool CanBeacon => RadioState == RadioState.On && ProblemCode("wifi") == 0 && ProblemCode("wfd") == 0;

        internal static string StartBeacon(string ssid)
        {
            var file = FilePath($"beacon.{Process.GetCurrentProcess().Id}.{Interlocked.Increment(ref beacons)}");
            File.WriteAllText(file, ssid ?? "");
            return file;
        }

        /// <summary>SSIDs of started publishers; those of ended processes are dropped.</summary>
        static List<string> Beacons()
        {
            var ssids = new List<string>();
            foreach (var file in Directory.GetFiles(Folder, "beacon.*"))
            {
                try
                {
                    using (var process = Process.GetProcessById(int.Parse(Path.GetFileName(file).Split('.')[1])))
                    {
                        if (process.HasExited) throw new ArgumentException();
                    }
                    ssids.Add(File.ReadAllText(file));
                }
                catch (ArgumentException)
                {
                    File.Delete(file);
                }
                catch (FileNotFoundException)
                {
                }
            }
            return ssids;
        }

        internal static List<WiFiAvailableNetwork> Networks()
        {
            var networks = (CanBeacon ? Beacons() : new List<string>()).Where(x => x.Length > 0)
                .Select(x => new WiFiAvailableNetwork(x, Devices[1][5].ToLowerInvariant(), -40, 2437000)).ToList();
            var file = FilePath("networks");
            if (!File.Exists(file)) return networks;
            foreach (var line in File.ReadAllLines(file))
            {
                var f = line.Split(',');
                if (f.Length < 4) continue;
                var n = f.Length;
                networks.Add(new WiFiAvailableNetwork(string.Join(",", f, 0, n - 3), f[n - 3].Trim(),
                    double.Parse(f[n - 2], CultureInfo.InvariantCulture), int.Parse(f[n - 1], CultureInfo.InvariantCulture)));
            }
            return networks;
        }

        internal static IEnumerable<ManagementObject> PnPEntities() => Devices.Select(d => new ManagementObject(
            new Dictionary<string, object>
            {
                ["DeviceID"] = d[1],
                ["Name"] = d[2],
                ["ConfigManagerErrorCode"] = (uint)ProblemCode(d[0]),
                ["Status"] = ProblemCode(d[0]) == 0 ? "OK" : "Error",
            },
            (method, args) =>
            {
                if (method == "Disable")
                {
                    File.WriteAllText(FilePath(d[0] + ".disabled"), "");
                    File.Delete(FilePath(d[0] + ".problem"));
                }
                else if (method == "Enable")
                {
                    File.Delete(FilePath(d[0] + ".disabled"));
                }
                else throw new NotSupportedException(method);
                return 0u;
            }));

        internal static IEnumerable<ManagementObject> NetworkAdapters() => Devices.Select(d => new ManagementObject(
            new Dictionary<string, object>
            {
                ["Name"] = d[2],
                ["PNPDeviceID"] = d[1],
                ["NetConnectionID"] = d[3],
                ["GUID"] = d[4],
                ["MACAddress"] = d[5],
                ["ConfigManagerErrorCode"] = (uint)ProblemCode(d[0]),
                ["Status"] = ProblemCode(d[0]) == 0 ? "OK" : "Error",
                // 2 connected, 7 media disconnected; the Wi-Fi Direct adapter is up while a publisher runs
                ["NetConnectionStatus"] = (ushort)(CanBeacon && (d[0] == "wifi" || Beacons().Count > 0) ? 2 : 7),
            }));
    }
}
