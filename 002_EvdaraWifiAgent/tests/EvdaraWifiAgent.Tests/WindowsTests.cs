using System.Net.NetworkInformation;
using Evdara.WifiAgent.Scan.Windows;
using Evdara.WifiAgent.Windows;
using Windows.Devices.Radios;
using Windows.Devices.WiFiDirect;
using Xunit;

namespace Evdara.WifiAgent.Tests;

/// <summary>
/// Each test gets its own simulated Wi-Fi card (EVDARA_WIFI_SIM). The collection keeps tests that
/// set the variable from running at once.
/// </summary>
[Collection("WifiSim")]
public class WindowsTests : IDisposable
{
    private readonly string sim = Directory.CreateTempSubdirectory("evdara-wifi-sim").FullName;

    public WindowsTests() => Environment.SetEnvironmentVariable("EVDARA_WIFI_SIM", sim);

    public void Dispose() => Directory.Delete(sim, true);

    private static WiFiDirectAdvertisementPublisher StartPublisher(string ssid)
    {
        var publisher = new WiFiDirectAdvertisementPublisher();
        publisher.Advertisement.LegacySettings.IsEnabled = true;
        publisher.Advertisement.LegacySettings.Ssid = ssid;
        publisher.Start();
        return publisher;
    }

    [Fact]
    public async Task NetworkSummaryReflectsRadioAndWifiDirectAdapter()
    {
        var idle = await NetworkSummary.GetSummary();
        var physical = Assert.Single(idle.PhysicalInterfaces);
        var wifiDirect = Assert.Single(idle.VirtualInterfaces);
        Assert.Equal(RadioState.On, physical.RadioState);
        Assert.Null(physical.ProblemCode);
        Assert.Equal(physical, wifiDirect.ParentSummary);
        Assert.Equal(OperationalStatus.Down, wifiDirect.OperationalStatus);
        // Unchanged adapters compare equal, so the abort handlers log only changes.
        Assert.False(idle.PhysicalInterfaces[0] != (await NetworkSummary.GetSummary()).PhysicalInterfaces[0]);

        var publisher = StartPublisher("EVDARA1");
        Assert.Equal(OperationalStatus.Up, (await NetworkSummary.GetSummary()).VirtualInterfaces[0].OperationalStatus);
        publisher.Stop();
        Assert.Equal(OperationalStatus.Down, (await NetworkSummary.GetSummary()).VirtualInterfaces[0].OperationalStatus);

        File.WriteAllText(Path.Combine(sim, "radio"), "Off");
        Assert.Equal(RadioState.Off, (await NetworkSummary.GetSummary()).PhysicalInterfaces[0].RadioState);
    }

    [Fact]
    public async Task DisablingAndEnablingADeviceClearsItsProblemCode()
    {
        var id = (await NetworkSummary.GetSummary()).VirtualInterfaces[0].Id;
        File.WriteAllText(Path.Combine(sim, "wfd.problem"), "43");
        var problem = DeviceTree.GetDeviceStatusAndProblemCode(id).ProblemCode;
        Assert.Equal(43, problem);
        Assert.Contains(problem!.Value, DeviceTree.NOTABLE_PROBLEM_CODES);

        Assert.True(DeviceTree.TryDisableDevice(id));
        Assert.Contains(DeviceTree.GetDeviceStatusAndProblemCode(id).ProblemCode!.Value, DeviceTree.IGNORABLE_DEVICE_PROBLEM_CODES);
        Assert.True(DeviceTree.TryEnableDevice(id));
        Assert.Null(DeviceTree.GetDeviceStatusAndProblemCode(id).ProblemCode);
        Assert.False(DeviceTree.TryEnableDevice("NO\\SUCH\\DEVICE"));
    }

    [Fact]
    public async Task ScanReturnsNetworksInRangeAndStartedBeacons()
    {
        File.WriteAllText(Path.Combine(sim, "networks"), "Office, 2nd floor,00:11:22:33:44:55,-61,5180000\n");
        var publisher = StartPublisher("EVDARA1");
        var scanInterface = await ScanInterface.Initialize();

        var networks = await scanInterface!.Scan();
        var office = Assert.Single(networks, x => x.Ssid == "Office, 2nd floor");
        Assert.Equal(PhysicalAddress.Parse("00-11-22-33-44-55"), office.Bssid);
        Assert.Equal(-61, office.RssiInDbm);
        Assert.Equal(5180000, office.ChannelCenterFrequencyInKhz);
        Assert.Contains(networks, x => x.Ssid == "EVDARA1");

        publisher.Stop();
        Assert.DoesNotContain(await scanInterface.Scan(), x => x.Ssid == "EVDARA1");

        File.WriteAllText(Path.Combine(sim, "radio"), "Off");
        await Assert.ThrowsAnyAsync<Exception>(() => scanInterface.Scan());
    }

    [Fact]
    public async Task NoScanInterfaceWhileTheAdapterIsDisabled()
    {
        DeviceTree.TryDisableDevice((await NetworkSummary.GetSummary()).PhysicalInterfaces[0].Id);
        Assert.Null(await ScanInterface.Initialize());
    }
}
