/*
 * Drives the mechanical-stage and SMU view models against mock services through full
 * connect-to-disconnect sequences, checking results on the mock's State rather than on the view
 * model, so each step's effect on the device model is verified in call order.
 */
using ChipViewer.Infrastructure.Mock;
using ChipViewer.UI.ViewModels;

namespace ChipViewer.Tests;

public class PanelTests
{
    [Fact]
    public async Task StagePanel_ConnectInitialiseMoveHomeAndStop()
    {
        var service = new MockMechanicalService();
        var vm = new MechanicalViewModel(service);

        await vm.Connect();
        // Connect alone does not permit motion: MoveTo must throw until Initialize has run.
        await Assert.ThrowsAsync<InvalidOperationException>(() => vm.MoveTo((1, 2)));

        await vm.Initialize();
        await vm.MoveTo((12.5, -3));
        Assert.Equal((12.5, -3.0), (service.State.PositionX, service.State.PositionY));

        await vm.Home();
        Assert.Equal("Home", service.State.Status);
        Assert.Equal(0, service.State.PositionX);

        await vm.EmergencyStop();
        Assert.Equal("Emergency Stop!", service.State.Status);

        await vm.Disconnect();
        Assert.False(vm.IsConnected);
        // Disconnect is expected to clear the initialised flag as well as the connection.
        Assert.False(service.State.IsInitialized);
    }

    [Fact]
    public async Task SmuPanel_ConnectModeStartRefreshStopDisconnect()
    {
        var service = new MockSmuService();
        var vm = new SmuViewModel(service);

        // Refresh before Connect must complete without throwing and leave voltage at 0.
        await vm.Refresh();
        Assert.Equal(0, service.State.Voltage);

        await vm.Connect();
        Assert.True(vm.IsConnected);
        await vm.SetMode("Current Bias");
        Assert.Equal("Current Bias", service.State.Mode);

        // The source is set on the service, bypassing the view model; the checked ranges allow
        // ±0.01 V around 1.5 V and ±0.00001 A around 0.001 A.
        await service.SetSourceAsync(1.5, 0.001);
        await vm.Start();
        Assert.True(service.IsRunning);
        await vm.Refresh();
        Assert.InRange(service.State.Voltage, 1.49, 1.51);
        Assert.InRange(service.State.Current, 0.00099, 0.00101);

        await vm.Stop();
        Assert.False(service.State.IsRunning);
        await vm.Disconnect();
        Assert.False(vm.IsConnected);
        Assert.False(service.State.IsConnected);
    }
}
