using System.Management;

namespace Evdara.WifiAgent.Windows
{
    /// <summary>
    /// Devices of the Windows device tree, read and restarted through WMI's Win32_PnPEntity.
    /// </summary>
    public static class DeviceTree
    {
        /// <summary>
        /// CM_PROB_DISABLED (22) and CM_PROB_PHANTOM (45): a device turned off on purpose, or no
        /// longer present.
        /// </summary>
        public static readonly HashSet<int> IGNORABLE_DEVICE_PROBLEM_CODES = new() { 22, 45 };

        /// <summary>
        /// CM_PROB_FAILED_START (10), CM_PROB_FAILED_ADD (31) and CM_PROB_FAILED_POST_START (43): a
        /// driver that failed, which restarting the device may clear.
        /// </summary>
        public static readonly HashSet<int> NOTABLE_PROBLEM_CODES = new() { 10, 31, 43 };

        /// <summary>
        /// Status is WMI's text ("OK", "Error"). ProblemCode is null when the device has no problem
        /// or is not found.
        /// </summary>
        public record DeviceStatus(string? Status, int? ProblemCode);

        public static DeviceStatus GetDeviceStatusAndProblemCode(string id) => StatusOf(Find(id));

        /// <summary>
        /// Win32_PnPEntity and Win32_NetworkAdapter both carry Status and ConfigManagerErrorCode.
        /// </summary>
        internal static DeviceStatus StatusOf(ManagementObject? device)
        {
            var code = Convert.ToInt32(device?["ConfigManagerErrorCode"]);
            return new DeviceStatus(device?["Status"] as string, code == 0 ? null : code);
        }

        public static bool TryDisableDevice(string id) => TryInvoke(id, "Disable");

        public static bool TryEnableDevice(string id) => TryInvoke(id, "Enable");

        /// <summary>
        /// False when the device is not found or the method fails; WMI's methods return 0 on
        /// success.
        /// </summary>
        private static bool TryInvoke(string id, string method)
        {
            try
            {
                var device = Find(id);
                return device != null && Convert.ToUInt32(device.InvokeMethod(method, null)) == 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Every device is read and filtered here, so the id never enters the query text.
        private static ManagementObject? Find(string id) =>
            new ManagementObjectSearcher("Select * From Win32_PnPEntity").Get().Cast<ManagementObject>()
                .FirstOrDefault(x => string.Equals(x["DeviceID"] as string, id, StringComparison.OrdinalIgnoreCase));
    }
}
