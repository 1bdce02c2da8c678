/*
 * Drives the launcher window through one update pass: fetch the latest version, compare it with
 * the local record, reuse or download the package, extract it, record the install and start the
 * app. After its first await the pass may continue off the UI thread, so every text change goes
 * through Dispatcher.Invoke. Progress is only stored as a target, and a 16 ms timer eases the bar
 * toward it. A failure falls back to an install that is already usable, or else shows an error
 * with a retry button that reruns the pass.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Launcher;

/// <summary>
/// 启动器：检测更新 → 下载安装包 → 解包 → 启动主程序。
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Belongs to the current pass; starting a new pass or closing the window cancels it.
    /// </summary>
    private CancellationTokenSource? _cts;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(16) };
    private double _currentProgress; // 当前显示进度 (0-100)
    private double _targetProgress;  // 目标进度 (0-100)

    public MainWindow()
    {
        InitializeComponent();
        // ToString(3) gives major.minor.build; 1.0.0 is shown when the assembly has no version.
        VersionText.Text = "v" + (Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0");

        _timer.Tick += OnTimerTick;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        StartLoopingStoryboards();
        _timer.Start();
        // Started without awaiting; RunAsync catches its own failures.
        _ = RunAsync();
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        _timer.Stop();
        _cts?.Cancel();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void BtnRetry_Click(object sender, RoutedEventArgs e)
    {
        _ = RunAsync();
    }

    /// <summary>启动循环动画</summary>
    private void StartLoopingStoryboards()
    {
        ((System.Windows.Media.Animation.Storyboard)FindResource("LogoFloatStoryboard")).Begin();
        ((System.Windows.Media.Animation.Storyboard)FindResource("Dot1Storyboard")).Begin();
        ((System.Windows.Media.Animation.Storyboard)FindResource("Dot2Storyboard")).Begin();
        ((System.Windows.Media.Animation.Storyboard)FindResource("Dot3Storyboard")).Begin();
        ((System.Windows.Media.Animation.Storyboard)FindResource("ShimmerStoryboard")).Begin();
        ((System.Windows.Media.Animation.Storyboard)FindResource("SpinnerStoryboard")).Begin();
    }

    /// <summary>启动器主流程：检测更新、下载并解包安装包、启动应用程序。</summary>
    private async Task RunAsync()
    {
        // Cancels any earlier pass first, so that pass stops at its next cancellation check.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        try
        {
            BtnRetry.Visibility = Visibility.Collapsed;
            SetStatus("当前正在检测版本", "正在连接更新服务器...", "检测版本");
            SetProgress(6);
            LauncherLog.Write("开始检测最新版本，应用目录：" + LauncherConfig.AppDirectory);

            var latest = await UpdateService.Instance.GetLatestVersionAsync(ct).ConfigureAwait(false);
            var latestVersion = Version.Parse(latest.Version);
            SetProgress(12);
            LauncherLog.Write("服务端最新版本 v" + latest.Version + "，下载地址 " + latest.Url);

            var installed = LocalAppStore.Read();
            // A local version that does not parse becomes null and forces a reinstall.
            var installedValue = installed != null && Version.TryParse(installed.Version, out var installedVersion) ? installedVersion : null;
            LauncherLog.Write("本地已安装版本：" + (installed?.Version ?? "无"));

            // 版本一致时跳过，避免每次启动都重复下载、解包 PC 端应用。
            if (installedValue != null && installedValue >= latestVersion &&
                LocalAppStore.IsUsable(installed) && LocalAppStore.IsInAppDirectory(installed))
            {
                // Reached only when the local version is at least the server's, its exe exists,
                // and the exe lies under the current app directory. For example, local 2.5.1
                // against server 2.5.0 starts the local copy.
                SetStatus("正在启动", $"已是最新版本 v{latestVersion}", "启动中");
                SetProgress(100);
                LaunchApp(installed!.ExePath);
                return;
            }

            SetStatus("发现新版本，准备下载", $"新版本 v{latestVersion} 可用", "准备下载");
            // The package name depends only on the version, so a package left by an earlier
            // attempt can be reused below.
            var zipPath = Path.Combine(LauncherConfig.PackageDirectory, "v" + latestVersion + ".zip");
            var lastReport = DateTime.MinValue;
            var progress = new Progress<DownloadProgress>(snapshot =>
            {
                // Skips updates that arrive within 200 ms of the last one shown, except the one
                // that reaches 100%. The download maps onto 12 to 80, so a download half done
                // shows 46.
                if ((DateTime.Now - lastReport).TotalMilliseconds < 200 && snapshot.Percent < 1)
                {
                    return;
                }
                lastReport = DateTime.Now;
                SetProgress(12 + 68 * snapshot.Percent);
                SetStatus("正在下载新版本", snapshot.ToText(), "下载中");
            });

            if (UpdateService.IsPackageReady(zipPath))
            {
                LauncherLog.Write("复用本地已下载的安装包：" + zipPath);
                SetStatus("正在解包", "安装包已就绪...", "解包中");
                SetProgress(80);
            }
            else
            {
                LauncherLog.Write("开始下载：" + latest.Url + " → " + zipPath);
                await UpdateService.Instance.DownloadAsync(latest.Url, zipPath, progress, ct).ConfigureAwait(false);
                LauncherLog.Write("下载完成");
            }

            SetStatus("正在解包", "正在释放文件...", "解包中");
            SetProgress(82);
            var appDirectory = LauncherConfig.AppDirectory;
            // Extraction fills 82 to 96; 100 is set only right before the app is launched.
            await UpdateService.Instance.ExtractAsync(zipPath, appDirectory,
                new Progress<double>(ratio => SetProgress(82 + 14 * ratio)), ct).ConfigureAwait(false);
            LauncherLog.Write("解包完成：" + appDirectory);

            var exePath = LocalAppStore.FindExe(appDirectory) ?? throw new InvalidOperationException("解包后未找到 Application.exe");
            LocalAppStore.Write(new InstalledApp
            {
                Version = latestVersion.ToString(),
                ExePath = exePath,
                UpdateTime = DateTime.Now
            });
            LocalAppStore.Cleanup();
            // The package is deleted only after the record is written, so an install that throws
            // earlier keeps it for reuse.
            TryDelete(zipPath);

            SetStatus("启动完成", "欢迎使用示例家校协同数智平台", "已完成");
            SetProgress(100);
            LaunchApp(exePath);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // A cancellation from this pass's own token ends silently above; every other error,
            // including a cancellation from elsewhere, lands here.
            LauncherLog.Write("启动流程异常", ex);
            var installed = LocalAppStore.Read();
            // This fallback only requires the exe to exist, not to lie inside the app directory.
            if (LocalAppStore.IsUsable(installed))
            {
                SetStatus("正在启动", "更新检测失败，启动已安装版本 v" + installed!.Version + "：" + Trim(ex.Message), "启动中");
                SetProgress(100);
                // The short pause keeps the failure message on screen before the window closes.
                await Task.Delay(600).ConfigureAwait(false);
                LaunchApp(installed!.ExePath);
            }
            else
            {
                ShowError(ex.Message);
            }
        }
    }

    private void LaunchApp(string exePath)
    {
        LauncherLog.Write("启动应用程序：" + exePath);
        try
        {
            Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exePath) ?? string.Empty });
            // Closing is queued at Background priority, so pending UI work is processed first.
            Dispatcher.BeginInvoke(new Action(Close), DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
            ShowError($"启动失败：{ex.Message}");
        }
    }

    private void ShowError(string message)
    {
        Dispatcher.Invoke(() =>
        {
            StatusText.Text = "启动失败";
            StatusDetail.Text = Trim(message);
            ProgressLabel.Text = "已暂停";
            FooterText.Text = "启动失败";
            BtnRetry.Visibility = Visibility.Visible;
        });
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>截断过长文本，避免把冗余日志展示到界面。</summary>
    private static string Trim(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text!;
        }
        var single = text.Replace("\r", " ").Replace("\n", " ");
        // Example: a 200-character message becomes its first 160 characters plus three dots.
        return single.Length > 160 ? single[..160] + "..." : single;
    }

    private void SetStatus(string text, string detail, string label) => Dispatcher.Invoke(() =>
    {
        StatusText.Text = text;
        StatusDetail.Text = Trim(detail);
        ProgressLabel.Text = label;
        FooterText.Text = text + "...";
    });

    /// <summary>
    /// Only records the target, clamped to 0 to 100; the timer moves the bar.
    /// </summary>
    private void SetProgress(double value) => _targetProgress = Math.Max(0, Math.Min(100, value));

    /// <summary>定时器持续把显示进度平滑逼近真实进度，让滚动条连续而不跳步。</summary>
    private void OnTimerTick(object? sender, EventArgs e)
    {
        if (Math.Abs(_targetProgress - _currentProgress) < 0.2)
        {
            return;
        }
        // Each 16 ms tick closes a quarter of the gap. Going from 0 toward 12, the bar shows 3,
        // then 5.25, then about 6.94, and it stops moving once it is within 0.2 of the target.
        _currentProgress += (_targetProgress - _currentProgress) * 0.25;
        UpdateProgress();
    }

    private void UpdateProgress()
    {
        // The width follows the container's current width and is recomputed only on ticks that
        // change the progress.
        ProgressFill.Width = ProgressContainer.ActualWidth * _currentProgress / 100.0;
        ProgressPercent.Text = ((int)Math.Round(_currentProgress)) + "%";
    }
}
