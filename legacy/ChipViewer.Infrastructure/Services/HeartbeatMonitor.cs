using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using ChipViewer.Core.Enums;
using ChipViewer.Core.Services;

namespace ChipViewer.Infrastructure.Services;

/// <summary>
/// Device online/offline heartbeat monitor (poll every 5 seconds).
/// Detects device online-disabled event, automatically marks device offline.
/// </summary>
public class HeartbeatMonitor : IDisposable
{
    private readonly ConcurrentDictionary<string, IHardwareDevice> _trackedDevices = new();
    private readonly System.Threading.Timer _heartbeatTimer;
    private bool _disposed;
    private bool _running;
    private int _checking;

    public event Action<string, DeviceStatus>? OnDeviceStatusChanged;

    public HeartbeatMonitor()
    {
        // The timer is created stopped; it only fires after Start.
        _heartbeatTimer = new System.Threading.Timer(OnHeartbeatTick, null, Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>Start heartbeat monitoring (interval 5 seconds)</summary>
    public void Start()
    {
        if (_running) return;
        _running = true;

        // First trigger immediately
        _ = Task.Run(CheckAllDevicesAsync);
        // The first check is started by hand, so the first timer tick comes 5 s later instead of
        // checking twice at once.
        _heartbeatTimer.Change(5000, 5000);
    }

    /// <summary>Stop heartbeat monitoring</summary>
    public void Stop()
    {
        _running = false;
        // A check that is already running finishes; only new ticks are blocked.
        _heartbeatTimer.Change(Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>Register device for heartbeat monitoring</summary>
    public void RegisterDevice(IHardwareDevice device)
    {
        // Registering the same DeviceId again replaces the earlier device.
        _trackedDevices[device.DeviceId] = device;
    }

    /// <summary>Unregister device</summary>
    public void UnregisterDevice(string deviceId)
    {
        _trackedDevices.TryRemove(deviceId, out _);
    }

    private void OnHeartbeatTick(object? state)
    {
        // This guards against a tick that was queued before Stop changed the timer.
        if (!_running) return;
        _ = Task.Run(CheckAllDevicesAsync);
    }

    private async Task CheckAllDevicesAsync()
    {
        // A pass that starts while the last one still runs is skipped, so no device is probed
        // twice at once.
        if (Interlocked.Exchange(ref _checking, 1) == 1) return;
        try
        {
            // A snapshot is taken so devices registered or removed during a pass do not disturb
            // the loop.
            var snapshot = new System.Collections.Generic.List<IHardwareDevice>(_trackedDevices.Values);
            foreach (var device in snapshot)
            {
                // Devices are pinged one after another, so one slow Ping delays all the rest. A
                // pass longer than 5 s makes the next tick skip its pass.
                await Task.Run(() => CheckSingle(device)).ConfigureAwait(false);
            }
        }
        finally { Interlocked.Exchange(ref _checking, 0); }
    }

    private void CheckSingle(IHardwareDevice device)
    {
        try
        {
            var newStatus = device.Ping() ? DeviceStatus.Online : DeviceStatus.Offline;
            // The event is raised only on a change, so a device that stays offline is reported
            // once.
            if (newStatus != device.Status)
            {
                device.Status = newStatus;
                OnDeviceStatusChanged?.Invoke(device.DeviceId, newStatus);
            }
        }
        catch (Exception ex)
        {
            device.Status = DeviceStatus.Error;
            System.Diagnostics.Debug.WriteLine($"[Heartbeat] Device {device.DeviceId} probe failed: {ex.Message}");
            // Error is raised on every failed probe, not only on a change, because this path skips
            // the status comparison.
            OnDeviceStatusChanged?.Invoke(device.DeviceId, DeviceStatus.Error);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _running = false;
        _heartbeatTimer.Dispose();
        GC.SuppressFinalize(this);
    }
}
