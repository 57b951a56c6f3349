using System.Management;
using System.Net.NetworkInformation;
using Windows.Devices.Radios;

namespace Evdara.WifiAgent.Windows
{
    /// <summary>
    /// The Wi-Fi adapters as WMI's Win32_NetworkAdapter, with their device status, and the radios
    /// report them. Records, so that `!=` compares values.
    /// </summary>
    public record NetworkSummary(List<PhysicalInterfaceSummary> PhysicalInterfaces, List<VirtualInterfaceSummary> VirtualInterfaces)
    {
        private const string WIFI_DIRECT_ADAPTER_NAME = "Microsoft Wi-Fi Direct Virtual Adapter";

        public static async Task<NetworkSummary> GetSummary()
        {
            var radios = (await Radio.GetRadiosAsync()).Where(x => x.Kind == RadioKind.WiFi).ToList();
            var adapters = new ManagementObjectSearcher("Select * From Win32_NetworkAdapter").Get().Cast<ManagementObject>().ToList();

            // A Wi-Fi radio is named after its physical adapter's connection ("Wi-Fi", "Wi-Fi 2").
            var physicalInterfaces = (from adapter in adapters
                                      let radio = radios.FirstOrDefault(x => x.Name == adapter["NetConnectionID"] as string)
                                      where radio != null
                                      let x = Read(adapter)
                                      select new PhysicalInterfaceSummary(x.Id, x.Name, x.Guid, x.MacAddress, x.DeviceStatus, x.ProblemCode, x.OperationalStatus, radio.State)).ToList();

            // A Wi-Fi Direct adapter's address is its parent's with the locally administered bit
            // set in the first octet, so the other five octets find the parent.
            var virtualInterfaces = (from adapter in adapters
                                     where (adapter["Name"] as string ?? "").StartsWith(WIFI_DIRECT_ADAPTER_NAME)
                                     let x = Read(adapter)
                                     let parent = physicalInterfaces.FirstOrDefault(p => x.MacAddress.Length > 2 && p.MacAddress.EndsWith(x.MacAddress[2..], StringComparison.OrdinalIgnoreCase))
                                     select new VirtualInterfaceSummary(x.Id, x.Name, x.Guid, x.MacAddress, x.DeviceStatus, x.ProblemCode, x.OperationalStatus, parent)).ToList();

            return new NetworkSummary(physicalInterfaces, virtualInterfaces);
        }

        private static (string Id, string Name, Guid Guid, string MacAddress, string? DeviceStatus, int? ProblemCode, OperationalStatus OperationalStatus) Read(ManagementObject adapter)
        {
            var id = adapter["PNPDeviceID"] as string ?? "";
            var device = DeviceTree.StatusOf(adapter);
            // NetConnectionStatus 2 is Connected.
            var status = Convert.ToInt32(adapter["NetConnectionStatus"]) == 2 ? OperationalStatus.Up : OperationalStatus.Down;
            return (id, adapter["Name"] as string ?? "", adapter["GUID"] is string guid ? Guid.Parse(guid) : Guid.Empty,
                adapter["MACAddress"] as string ?? "", device.Status, device.ProblemCode, status);
        }
    }

    /// <summary>
    /// Id is the device instance id.
    /// </summary>
    public record PhysicalInterfaceSummary(string Id, string Name, Guid Guid, string MacAddress, string? DeviceStatus, int? ProblemCode, OperationalStatus OperationalStatus, RadioState RadioState);

    public record VirtualInterfaceSummary(string Id, string Name, Guid Guid, string MacAddress, string? DeviceStatus, int? ProblemCode, OperationalStatus OperationalStatus, PhysicalInterfaceSummary? ParentSummary);
}
