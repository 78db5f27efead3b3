/*
 * Exercises DeviceManagerService with the mock and USB camera services: scanning, adding and
 * refusing devices, the heartbeat that tracks a camera's connection, and saving the managed list
 * through DevicePersistenceService. Device ids are built from the device kind and its connection
 * info, and the persistence test reads them back from the saved file. Each test builds its own
 * manager; the mock camera adapter and mock DC service are also checked on their own.
 */
using System.Collections.Concurrent;
using ChipViewer.Core.Enums;
using ChipViewer.Core.Models;
using ChipViewer.Core.Services;
using ChipViewer.Infrastructure.Mock;
using ChipViewer.Infrastructure.Services;
using ChipViewer.UI.Adapters;

namespace ChipViewer.Tests;

/// <summary>
/// Tests in one xUnit collection never run in parallel, and this class and LanguageTests both
/// change XDG_CONFIG_HOME, which is process-wide.
/// </summary>
[Collection("XDG_CONFIG_HOME")]
public class DeviceManagerTests
{
    // As App registers it: IDeviceManagerService -> DeviceManagerService, whose heartbeat beats every second.
    private static IDeviceManagerService NewManager() => new DeviceManagerService();

    [Fact]
    public async Task Scan_WithoutWmiOrCamera_ListsNothingAndDoesNotThrow()
    {
        var dm = NewManager();
        await dm.ScanDevicesAsync();
        // No device is found in this host, so both lists come back empty rather than the scan
        // failing.
        Assert.Empty(dm.DiscoveredDevices);
        Assert.Empty(dm.UsbDevices);
    }

    [Fact]
    public async Task CameraScan_ReplacesWhatAnEarlierScanListed()
    {
        var dm = NewManager();
        // Listed by an earlier camera scan; this camera is gone now.
        dm.DiscoveredDevices.Add(new DeviceInfo { DeviceName = "USB Cam", DeviceType = DeviceType.Camera, ConnectionInfo = "Index 0", Protocol = "OpenCvSharp/DSHOW", VideoCaptureIndex = 0 });
        // The camera scan replaces the list, so the stale entry disappears when no camera is
        // found.
        await dm.ScanUsbCamerasAsync();
        Assert.Empty(dm.DiscoveredDevices);
    }

    [Fact]
    public async Task AddDevice_ConnectsAndListsMockDevices_IgnoresSecondAdd_RefusesOthers()
    {
        var dm = NewManager();
        var dc = new DeviceInfo { DeviceName = "DC", DeviceType = DeviceType.DcPower, ConnectionInfo = "COM7", VendorInfo = "PSU" };
        await dm.AddDeviceAsync(dc);
        await dm.AddDeviceAsync(new DeviceInfo { DeviceType = DeviceType.Smu, ConnectionInfo = "HID#1", VendorInfo = "B2901" });
        await dm.AddDeviceAsync(new DeviceInfo { DeviceType = DeviceType.Camera, ConnectionInfo = "CRED#1", VendorInfo = "C-RED2" });

        Assert.True(dc.IsAdded);
        // Ids join a kind prefix to ConnectionInfo: DcPower with COM7 gives DC_COM7, Smu with
        // HID#1 gives SMU_HID#1, Camera with CRED#1 gives CAM_CRED#1.
        Assert.Equal(new[] { "DC_COM7", "SMU_HID#1", "CAM_CRED#1" }, dm.ManagedDevices.Select(m => m.DeviceId));
        Assert.All(dm.ManagedDevices, m => Assert.Equal(DeviceStatus.Online, m.Status));
        Assert.True(dm.AreAllRequiredDevicesOnline());

        var again = new DeviceInfo { DeviceType = DeviceType.DcPower, ConnectionInfo = "COM7" };
        // Same type and connection give the same id, DC_COM7: the entry is marked added but not
        // listed twice.
        await dm.AddDeviceAsync(again);
        Assert.True(again.IsAdded);
        Assert.Equal(3, dm.ManagedDevices.Count);

        // A mechanical device and a camera given by index are refused here, leaving the three
        // already managed.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            dm.AddDeviceAsync(new DeviceInfo { DeviceType = DeviceType.Mechanical, ConnectionInfo = "COM9" }));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            dm.AddDeviceAsync(new DeviceInfo { DeviceType = DeviceType.Camera, ConnectionInfo = "Index 0" }));
        Assert.Equal(3, dm.ManagedDevices.Count);
    }

    [Fact]
    public async Task UsbCamera_HeartbeatFollowsUnplugAndReplug_RefreshAndRemove()
    {
        var dm = NewManager();
        var camera = new MockCameraService();
        // Read by Poll.Until while the status handler may still be adding to it.
        var events = new ConcurrentQueue<(string Id, DeviceStatus Status)>();
        dm.OnDeviceStatusChanged += (id, status) => events.Enqueue((id, status));

        await dm.AddUsbCameraAsync(0, "USB Cam", camera);
        var row = Assert.Single(dm.ManagedDevices);
        Assert.Equal(("CAM_INDEX_0", DeviceStatus.Online), (row.DeviceId, row.Status));

        // Unplugged: the heartbeat's ping fails.
        await camera.DisconnectAsync();
        // The event comes on a later beat, so the test polls for it instead of waiting a fixed
        // time.
        await Poll.Until(() => events.Contains(("CAM_INDEX_0", DeviceStatus.Offline)));
        Assert.Equal(DeviceStatus.Offline, row.Status);
        Assert.False(dm.AreAllRequiredDevicesOnline());

        // Plugged back: the heartbeat brings it back.
        await camera.ConnectAsync(0);
        // Last, not Contains: the latest event must be Online, following the Offline one.
        await Poll.Until(() => events.Last() == ("CAM_INDEX_0", DeviceStatus.Online));
        Assert.Equal(DeviceStatus.Online, row.Status);
        Assert.True(dm.AreAllRequiredDevicesOnline());

        // Refresh reports at once, without waiting for a beat.
        await camera.DisconnectAsync();
        await dm.RefreshDeviceStatusAsync("CAM_INDEX_0");
        Assert.Equal(DeviceStatus.Offline, row.Status);

        // Reconnected first, so the check below shows the removal itself disconnecting the camera.
        await camera.ConnectAsync(0);
        await dm.RemoveDeviceAsync("CAM_INDEX_0");
        Assert.Empty(dm.ManagedDevices);
        Assert.False(camera.State.IsConnected);
    }

    [Fact]
    public async Task UsbCameraService_WithoutCamera_FailsCleanlyAndLeavesNothingManaged()
    {
        var dm = NewManager();
        using var usb = new UsbCameraService();

        // No camera is attached here, so the add fails and nothing is left managed.
        await Assert.ThrowsAsync<InvalidOperationException>(() => dm.AddUsbCameraAsync(0, "USB Cam", usb));
        Assert.Empty(dm.ManagedDevices);
        Assert.False(usb.State.IsConnected);

        // Without a connection live start does nothing instead of throwing.
        await usb.StartLiveAsync();
        Assert.False(usb.State.IsLive);
    }

    [Fact]
    public async Task Persistence_SavesManagedDevicesAndLoadsThemBack_MissingOrBrokenFileGivesEmpty()
    {
        var dir = Directory.CreateTempSubdirectory("chipviewer-").FullName;
        // Kept to be restored, since the variable is process-wide.
        var saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        DevicePersistenceService persistence;
        try
        {
            // On Linux, ApplicationData is $XDG_CONFIG_HOME; the service fixes its path when built.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            persistence = new DevicePersistenceService();
        }
        finally
        {
            // Restored at once so no other code sees the temporary directory.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
        }
        var file = Path.Combine(dir, "ChipViewer", "devices.json");

        try
        {
            // No file exists yet, so loading gives an empty list.
            Assert.Empty(persistence.Load().Devices);

            var dm = NewManager();
            await dm.AddUsbCameraAsync(2, "USB Cam", new MockCameraService());
            await dm.AddDeviceAsync(new DeviceInfo { DeviceType = DeviceType.DcPower, ConnectionInfo = "COM7" });
            // CAM_INDEX_2 is passed as the selected camera, so only that entry is saved as last
            // selected.
            persistence.Save(persistence.BuildFromManagedDevices(dm.ManagedDevices, "CAM_INDEX_2"));
            Assert.True(File.Exists(file));

            var loaded = persistence.Load();
            Assert.Equal("CAM_INDEX_2", loaded.LastSelectedCameraId);
            // The DC entry has no capture index and is saved with -1.
            Assert.Equal(
                new[] { ("CAM_INDEX_2", DeviceType.Camera, 2, true), ("DC_COM7", DeviceType.DcPower, -1, false) },
                loaded.Devices.Select(d => (d.DeviceId, d.DeviceType, d.VideoCaptureIndex, d.WasLastSelected)));

            // A file that isn't valid JSON loads as an empty list rather than throwing.
            File.WriteAllText(file, "{ broken");
            Assert.Empty(persistence.Load().Devices);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task MockCameraService_ConnectLiveAndSettings_ReachTheAdapterListeners()
    {
        var camera = new MockCameraService();
        var adapter = new MockCameraServiceAdapter(camera);
        var changes = 0;
        adapter.OnStateChanged += () => changes++;

        // The adapter refuses live start before a connect.
        await Assert.ThrowsAsync<InvalidOperationException>(() => adapter.StartLiveAsync());

        await adapter.ConnectAsync(0);
        Assert.True(camera.State.IsConnected);
        // changes counts adapter state events: connect gives 1, live start 2, the three settings
        // none, disconnect 3.
        Assert.Equal(1, changes);
        await adapter.StartLiveAsync();
        Assert.True(camera.State.IsLive);
        Assert.Equal(2, changes);

        await adapter.SetExposureAsync(25);
        await adapter.SetPatternIntegAsync(4);
        await adapter.StartEmissionAsync();
        Assert.Equal((25.0, 4, true), (camera.State.ExposureValue, camera.State.PatternInteg, camera.State.EmissionRunning));

        await adapter.DisconnectAsync();
        Assert.False(camera.State.IsConnected);
        // Disconnecting also ends live capture.
        Assert.False(camera.State.IsLive);
        Assert.Equal(3, changes);
    }

    [Fact]
    public async Task MockDcService_ConnectSetAndPower_ReflectedInState()
    {
        var dc = new MockDcService();
        await dc.ConnectAsync();
        Assert.True(dc.IsConnected);

        // DC2 is the second channel, Channels[1].
        await dc.SetChannelAsync("DC2", 5, 0.2);
        Assert.Equal((5.0, 0.2), (dc.Channels[1].Voltage, dc.Channels[1].Current));

        await dc.TogglePowerAsync(true);
        Assert.True(dc.PowerOn);
        // Power on sets every channel running.
        Assert.All(dc.Channels, ch => Assert.True(ch.IsRunning));

        await dc.TogglePowerAsync(false);
        Assert.All(dc.Channels, ch => Assert.False(ch.IsRunning));
        await dc.DisconnectAsync();
        Assert.False(dc.IsConnected);
    }
}
