using System.Reflection;
using ChipViewer.Infrastructure.Mock;
using ChipViewer.Infrastructure.Modbus;
using ChipViewer.Infrastructure.Services;
using ChipViewer.UI.Adapters;
using ChipViewer.UI.Services;
using ChipViewer.UI.ViewModels;
using OpenCvSharp;

namespace ChipViewer.Tests;

// The camera panel as App wires it: CameraViewModel over MockCredCameraService. No test draws a frame:
// WPF's WriteableBitmap can't load here, so the pipeline's last step fails and is caught inside ProcessFrame.
public class CameraTests
{
    static (CameraViewModel vm, MockCredCameraService cam) Panel()
    {
        var cam = new MockCredCameraService();
        return (new CameraViewModel(cam), cam);
    }

    // The virtual camera keeps its pipeline and frame count private; these are the only traces of
    // background capture and of a running grab loop.
    static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;
    static bool BackgroundCaptured(MockCredCameraService cam) =>
        Field<bool>(Field<ImageProcessingPipeline>(cam, "_pipeline"), "_isBackgroundCaptured");
    static int Frames(MockCredCameraService cam) => Field<int>(cam, "_frameCount");

    [Fact]
    public async Task CameraPanel_ConnectThenExposureAndPatternIntegrationReachTheCamera()
    {
        var (vm, cam) = Panel();
        await vm.Connect();
        Assert.True(vm.IsConnected);
        Assert.True(cam.IsConnected);

        cam.State.ExposureValue = 20;
        await vm.SetExposure();
        Assert.Equal(50, cam.State.FrameRate);

        int changes = 0;
        cam.OnStateChanged += () => changes++;
        cam.State.PatternInteg = 8;
        await vm.SetPatternInteg();
        Assert.Equal(8, cam.State.PatternInteg);
        Assert.Equal(1, changes);
    }

    [Fact]
    public async Task CameraPanel_LiveStartRunsTheGrabLoopAndStopEndsIt()
    {
        var (vm, cam) = Panel();
        await vm.Connect();
        await vm.StartLive();
        Assert.True(cam.State.IsLive);
        await Poll.Until(() => Frames(cam) > 0);
        await vm.StartLive(); // a second click while the loop runs must not leave it beyond stop's reach

        await vm.StopLive();
        Assert.False(cam.State.IsLive);
        await Task.Delay(300); // let a frame already in hand finish
        int frames = Frames(cam);
        await Task.Delay(500);
        Assert.Equal(frames, Frames(cam));
    }

    [Fact]
    public async Task CameraPanel_EmissionStartStopAndBackgroundCaptureReset()
    {
        var (vm, cam) = Panel();
        await vm.Connect();
        await vm.StartEmission();
        Assert.True(cam.State.EmissionRunning);
        await vm.StopEmission();
        Assert.False(cam.State.EmissionRunning);

        vm.CaptureBackground();
        Assert.True(BackgroundCaptured(cam));
        vm.ResetBackground();
        Assert.False(BackgroundCaptured(cam));
    }

    [Fact]
    public async Task CameraPanel_CommandsBeforeConnectDoNothing()
    {
        var (vm, cam) = Panel();
        await vm.StartLive();
        cam.State.ExposureValue = 20;
        await vm.SetExposure();
        vm.CaptureBackground();
        Assert.False(cam.State.IsLive);
        Assert.Equal(30, cam.State.FrameRate);
        Assert.False(BackgroundCaptured(cam));
    }

    [Fact]
    public async Task CameraPanel_AddSelectRemoveCamerasAndReadCred2ValuesOnSelection()
    {
        var (vm, _) = Panel();
        var usb = new UsbCameraServiceAdapter(new UsbCameraService());
        var cred = new MockCredCameraService(); // added connected, as the device manager adds the virtual C-RED
        await cred.ConnectAsync(0);
        cred.SetTint(42);

        vm.AddCamera("USB", "CAM_INDEX_0", usb);
        vm.AddCamera("C-RED 2", "CRED_VIRTUAL_001", cred); // the second camera is selected at once
        Assert.Same(cred, vm.ActiveCameraService);
        Assert.True(vm.IsConnected);
        Assert.True(vm.IsCred2Camera);
        Assert.Equal(42, vm.TintValue);
        Assert.Equal("C-RED2-1.7-32", vm.CameraModel);

        vm.SelectCameraById("CAM_INDEX_0");
        Assert.Same(usb, vm.ActiveCameraService);
        Assert.False(vm.IsConnected);
        Assert.False(vm.IsCred2Camera);

        vm.SelectCameraById("CRED_VIRTUAL_001");
        vm.RemoveCamera("CRED_VIRTUAL_001");
        Assert.Equal("CAM_INDEX_0", vm.SelectedCamera!.DeviceId);
        Assert.Same(usb, vm.ActiveCameraService);
    }

    [Fact]
    public void Pipeline_FindsTheBrightSpotAtItsPositionAndNoneOnAFlatFrame()
    {
        var pipeline = new ImageProcessingPipeline();
        using var frame = new Mat(240, 320, MatType.CV_16UC1, Scalar.All(1000));
        Cv2.Circle(frame, new OpenCvSharp.Point(100, 80), 20, Scalar.All(60000), -1);
        pipeline.ProcessFrame(frame);
        Assert.True(pipeline.HasHotspot);
        Assert.Equal((100, 80), (pipeline.HotspotX, pipeline.HotspotY));

        using var flat = new Mat(240, 320, MatType.CV_16UC1, Scalar.All(1000));
        pipeline.ProcessFrame(flat);
        Assert.False(pipeline.HasHotspot);
    }

    [Fact]
    public async Task MainWindow_ConnectAllFollowsEachPanelThenDisconnectAll()
    {
        var dc = new ModbusDcService();
        dc.Configure("/tmp/no-such-port", slaveAddress: 1, baudRate: 9600);
        // DevicePersistenceService takes no path: it creates ~/.config/ChipViewer. Nothing is read from
        // it here, as LoadPersistedDevices names WPF's Application and can't run in this host.
        var main = new MainViewModel(new DcViewModel(dc), new SmuViewModel(new MockSmuService()),
            new CameraViewModel(new MockCredCameraService()), new MechanicalViewModel(new MockMechanicalService()),
            new DevicePersistenceService(), new DeviceManagerService());

        await main.ConnectAll();
        Assert.Equal((false, true, true, true),
            (main.IsDcConnected, main.IsSmuConnected, main.IsCameraConnected, main.IsMechanicalConnected));
        Assert.True(main.Dc.ConnectionError);

        await main.DisconnectAll();
        Assert.Equal((false, false, false, false),
            (main.IsDcConnected, main.IsSmuConnected, main.IsCameraConnected, main.IsMechanicalConnected));
        Assert.False(main.Smu.IsConnected || main.Camera.IsConnected || main.Mechanical.IsConnected);
    }
}
