/*
 * Main window bound to MainViewModel. Every six seconds a dispatcher timer reads the first DC
 * channel, appends its voltage and current to bounded histories, and redraws two canvas charts.
 * UpdateCharts uses `_refreshPending` so a tick that arrives while the Modbus read is still
 * awaited is skipped. DrawChart maps the last ten minutes onto the canvas width and a fixed value
 * range onto its height, dropping points that fall outside either. The click handlers close the
 * app, show version info, send a stage move, and open a device-manager window.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using ChipViewer.Core.Models;
using ChipViewer.UI.ViewModels;

namespace ChipViewer.UI;

public partial class MainWindow : Window
{
    public MainViewModel ViewModel { get; }

    private readonly System.Windows.Threading.DispatcherTimer _chartTimer;
    private readonly List<ChartDataPoint> _voltageHistory = new();
    private readonly List<ChartDataPoint> _currentHistory = new();
    /// <summary>
    /// One point every 6 s means 300 points cover 1800 s, or 30 minutes. That is longer than the
    /// chart's ten-minute window, so older points are kept but fall off the left edge.
    /// </summary>
    private const int MaxPoints = 300;

    public MainWindow(MainViewModel viewModel)
    {
        ViewModel = viewModel;
        InitializeComponent();
        DataContext = ViewModel;

        // 启动图表刷新定时器（6秒）
        _chartTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(6000)
        };
        // Ticks run on the UI thread, so the history lists and canvases are only touched there.
        _chartTimer.Tick += (s, e) => UpdateCharts();
        _chartTimer.Start();
    }

    private bool _refreshPending = false;
    private DateTime _lastRefresh = DateTime.MinValue;

    /// <summary>
    /// 更新图表数据
    /// </summary>
    private async void UpdateCharts()
    {
        // 防止并发刷新
        if (_refreshPending) return;
        // Set before the await; every return inside the try still reaches the finally that clears
        // it.
        _refreshPending = true;
        try
        {

        var dc = ViewModel.Dc;
        // When the supply is disconnected or has no channels, nothing is appended and the charts
        // keep their last drawing.
        if (!dc.IsConnected || dc.DcService.Channels.Count == 0) return;

        _lastRefresh = DateTime.Now;

        // 直接调用 Modbus 读取
        var ch = dc.DcService.Channels[0];
        try
        {
            // `ch` is captured before the await and read after it, so the plotted values are
            // whatever this call leaves on that channel object.
            await dc.DcService.ExecuteCommandAsync();
            System.Console.WriteLine($"[MainWindow] 图表刷新: V={ch.ActualVoltage:F3}V, A={ch.ActualCurrent:F3}A");
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[MainWindow] 图表刷新Modbus失败: {ex.Message}");
            // A failed read appends nothing, which leaves a gap in time between neighbouring
            // points.
            return;
        }

        // 添加到历史
        _voltageHistory.Add(new ChartDataPoint
        {
            Time = DateTime.Now,
            Value = ch.ActualVoltage
        });
        // Uses its own DateTime.Now, so the two timestamps can differ slightly.
        _currentHistory.Add(new ChartDataPoint
        {
            Time = DateTime.Now,
            Value = ch.ActualCurrent
        });

        // 限制长度
        while (_voltageHistory.Count > MaxPoints) _voltageHistory.RemoveAt(0);
        while (_currentHistory.Count > MaxPoints) _currentHistory.RemoveAt(0);

        // 更新Canvas
        var vCanvas = FindName("VoltageCanvas") as System.Windows.Controls.Canvas;
        // FindName returns null when no element has that name, and that chart is then skipped.
        var cCanvas = FindName("CurrentCanvas") as System.Windows.Controls.Canvas;

        // Voltage is fixed to 0–20 V and current to 0–15 A. Readings outside these ranges are
        // dropped, not clamped.
        if (vCanvas != null)
            DrawChart(vCanvas, _voltageHistory, 0, 20, "V");
        if (cCanvas != null)
            DrawChart(cCanvas, _currentHistory, 0, 15, "A");

        }
        finally
        {
            _refreshPending = false;
        }
    }

    /// <summary>
    /// 绘制图表（填充面积 + 趋势线 + 横纵轴 + 刻度）
    /// </summary>
    private void DrawChart(System.Windows.Controls.Canvas canvas, List<ChartDataPoint> data,
        double minVal, double maxVal, string unit)
    {
        // Returning here, before Clear, leaves the previous drawing on the canvas.
        if (canvas == null || data.Count < 2) return;

        canvas.Children.Clear();

        double width = canvas.ActualWidth;
        double height = canvas.ActualHeight;

        // ActualWidth and ActualHeight are 0 before layout, so nothing is drawn until the canvas
        // is measured.
        if (width < 1 || height < 1) return;

        // 绘图区域（左边留35px放Y轴标签，底部留18px放时间刻度）
        double chartLeft = 35;   // Y轴标签区
        // For a 400×200 canvas, chartWidth is 400−35−10 = 355 and chartHeight is 200−5−18 = 177,
        // so the plot spans y 5 to 182.
        double chartWidth = width - chartLeft - 10;   // 右边也留10
        double chartHeight = height - 5 - 18;         // 底部留18给时间刻度
        double chartTop = 5;

        // 网格线（水平）
        int gridLines = 5;
        for (int i = 0; i <= gridLines; i++)
        {
            // Labels run 0, 4, 8, 12, 16, 20 for voltage and 0, 3, 6, 9, 12, 15 for current. i = 0
            // is the bottom line.
            double value = minVal + (maxVal - minVal) * i / gridLines;
            double y = chartTop + chartHeight - (chartHeight * i / gridLines);
            // 网格线
            var gridLine = new System.Windows.Shapes.Line
            {
                X1 = chartLeft, Y1 = y, X2 = width - 10, Y2 = y,
                Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(50, 255, 255, 255)),
                StrokeThickness = 0.5
            };
            canvas.Children.Add(gridLine);
            // Y轴刻度标签
            var yLabel = new System.Windows.Controls.TextBlock
            {
                Text = value.ToString("F0"),
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(150, 255, 255, 255)),
                FontSize = 9,
                Height = 12,
                TextAlignment = System.Windows.TextAlignment.Right
            };
            System.Windows.Controls.Canvas.SetLeft(yLabel, 1);
            System.Windows.Controls.Canvas.SetTop(yLabel, y - 6);
            canvas.Children.Add(yLabel);
        }

        // 横轴时间刻度（底部）
        var now = DateTime.Now;
        var timeSpan = TimeSpan.FromMinutes(10);
        int xLines = 5;
        for (int i = 0; i <= xLines; i++)
        {
            // Ticks fall at now minus 10, 8, 6, 4, 2 and 0 minutes. The "mm" format shows only the
            // minute of the hour, so 14:37 prints "37".
            DateTime t = now - timeSpan * (1.0 - (double)i / xLines);
            double x = chartLeft + chartWidth * i / xLines;
            var xLabel = new System.Windows.Controls.TextBlock
            {
                Text = t.ToString("mm"),
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(150, 255, 255, 255)),
                FontSize = 9
            };
            System.Windows.Controls.Canvas.SetLeft(xLabel, x - 8);
            System.Windows.Controls.Canvas.SetTop(xLabel, height - 18 + 2);
            canvas.Children.Add(xLabel);
        }

        // 数据转像素坐标
        var px = new List<System.Windows.Point>();
        foreach (var pt in data)
        {
            double msAgo = (now - pt.Time).TotalMilliseconds;
            // A point 5 minutes old lands halfway across: 35 + 355/2 = 212.5 for a 355-pixel
            // chart. Anything older than 10 minutes lands left of chartLeft.
            double x = chartLeft + chartWidth - (msAgo / timeSpan.TotalMilliseconds) * chartWidth;
            // 10 V on the 0–20 scale with chartHeight 177 gives y = 5 + 177 − 88.5 = 93.5.
            double y = chartTop + chartHeight - ((pt.Value - minVal) / (maxVal - minVal)) * chartHeight;

            // Out-of-range points are skipped, so the line joins the remaining points straight
            // across any gap.
            if (x >= chartLeft && x <= width - 10 &&
                y >= chartTop && y <= chartTop + chartHeight)
            {
                px.Add(new System.Windows.Point(x, y));
            }
        }

        if (px.Count < 2) return;

        // 绘制填充面积
        var area = new System.Collections.Generic.List<System.Windows.Point>();
        // Drops the polygon to the baseline at the first and last x, which closes the shaded area
        // under the line.
        area.Add(new System.Windows.Point(px[0].X, chartTop + chartHeight));
        area.AddRange(px);
        area.Add(new System.Windows.Point(px[px.Count - 1].X, chartTop + chartHeight));

        var fill = new System.Windows.Shapes.Polygon();
        fill.Fill = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb(40, 100, 149, 237));
        foreach (var p in area) fill.Points.Add(p);
        canvas.Children.Add(fill);

        // 绘制趋势线
        var polyline = new System.Windows.Shapes.Polyline();
        polyline.Stroke = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Colors.CornflowerBlue);
        polyline.StrokeThickness = 2;
        foreach (var p in px) polyline.Points.Add(p);
        canvas.Children.Add(polyline);
    }

    private void OnExitClick(object sender, RoutedEventArgs e)
    {
        // Ends the application, closing any open device-manager windows as well.
        System.Windows.Application.Current.Shutdown();
    }

    private void OnAboutClick(object sender, RoutedEventArgs e)
    {
        System.Windows.MessageBox.Show(
            $"ChipViewer 光电集成测试系统\n版本: {ViewModel.Version}\n\n基于 .NET 10 + WPF + MVVM 构建",
            "关于",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// MoveTo takes an (x, y) tuple, which XAML cannot build, so the stage panel's two boxes are
    /// read here.
    /// </summary>
    private async void OnMoveClick(object sender, RoutedEventArgs e)
    {
        // Both boxes must parse as doubles under the current culture; otherwise the click does
        // nothing.
        if (double.TryParse(MoveXBox.Text, out var x) && double.TryParse(MoveYBox.Text, out var y))
            await ViewModel.Mechanical.MoveToCommand.ExecuteAsync((x, y));
    }

    private void OnDeviceManagementClick(object sender, RoutedEventArgs e)
    {
        // 从 App 获取服务
        var app = (App)System.Windows.Application.Current;

        // 创建设备管理窗口（容器注册的 ViewModel 带相机与 C-RED 服务）
        var deviceManagerVm = app.Services.GetRequiredService<ViewModels.DeviceManagerViewModel>();

        // Each click resolves a new transient view model and opens another non-modal window.
        // Setting Owner keeps that window above the main one and minimizes it with the main
        // window.
        var deviceManagerWindow = new DeviceManagerWindow(deviceManagerVm);
        deviceManagerWindow.Owner = this;
        deviceManagerWindow.Show();
    }
}
