/*
 * Starts the app and checks for updates. Startup applies the dark theme if the INI setting asks
 * for it and creates one MainViewModel that the chosen window and the version logic share. If the
 * first command-line argument is an existing file, it starts loading that file in the background.
 * It then shows the window and, in background tasks, sets the screen resolution tier and runs the
 * version check. The version check reads the build's version code, clears the temp cache when that
 * code has changed, and asks the online service at most once per hour; otherwise it uses the
 * values saved in the INI file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Img.Helpers;
using Img.ViewModels;
using Img.Views;
using MagicView.Helpers;
using MagicView.Services;
using MagicView.Views;
using Version = MagicView.Services.Version;
namespace Img;

/// <summary>
/// App.xaml 的交互逻辑
/// </summary>
public partial class App : Application
{
    public IniFileHelper IniFile { get; } = new();
    /// <summary>
    /// These defaults hold until the background task in Application_Startup replaces them, so any
    /// code that reads them earlier sees the 1920 tier.
    /// </summary>
    public int ResolutionLevel { get; private set; } = 1920;
    public long ResolutionMaxPixels { get; private set; } = 1920L * 1080L;
    public string UpdateUrl { get; set; } = string.Empty;
    #region 更新
    public string VersionName { get; set; } = "1.0.0";
    public int VersionCode { get; set; } = 1;
    /// <summary>
    /// Taken once when App is built and used as "now" by the hourly online-check limit and by the
    /// timestamp saved after a successful check.
    /// </summary>
    public long UnixTimeSecond { get; } = UnixTimeStampHelper.GetUnixTimeSeconds();
    public long UnixTimeMilliseconds { get; } = UnixTimeStampHelper.GetUnixTimeMilliseconds();
    private MainViewModel vm { get; set; }
    private void Application_Startup(object sender, StartupEventArgs e)
    {
        var sw = Stopwatch.StartNew();
        if (IniFile.ReadBool("BasisConfig", "ThemeDark", false))
        {
            ThemeManager.SwitchTheme(ThemeManager.ThemeType.Dark);
        }
        vm = new MainViewModel();
        var path = e.Args.FirstOrDefault();
        var type = 0;
        // LoadImage is set before the task starts, so other code can tell that an image is on its
        // way. The returned task is not awaited, so a fault in it reaches the
        // UnobservedTaskException handler instead of this method.
        if (!string.IsNullOrEmpty(path) && File.Exists(path))
        {
            LoadImage = true;
            Task.Run(() =>
            {
                return vm.OnApplicationStartup(path);
            });
        }
        Window window = null;
        // The window is picked by type, which is 0 here, so the default branch shows MainWindow
        // bound to the same vm.
        switch (type)
        {
            case 1:
                window = new Ces();
                break;
            case 2:
                window = new Setting();
                break;
            case 3:
                window = new LcTest();
                break;

            case 4:
                window = new ModernMessageBox();
                break;

            case 5:
                window = new MagicView.Views.Base();
                break;
            case 6:
                window = new Rename(vm);
                break;
            default:
                window = new MainWindow(vm);
                break;
        }
        window.Show();
        Task.Run(() =>
        {
            // 初始化全局分辨率档位与最大像素数（启动时一次即可）
            ResolutionLevel = ScreenHelper.GetScreenResolutionLevel();
            // 2560 maps to 2560×1440 = 3,686,400 pixels. Any other level, including 1920, maps to
            // 1920×1080 = 2,073,600.
            ResolutionMaxPixels = ResolutionLevel switch
            {
                1920 => 1920L * 1080L,
                2560 => 2560L * 1440L,
                _ => 1920L * 1080L,
            };
        });
        Task.Run(() =>
        {
            InitVersion();
        });
    }

    /// <summary>
    /// ProcessRenderMode affects the whole process, so this changes rendering for every window.
    /// </summary>
    public static void SetProcessRenderModeSoftwareOnly()
    {
        System.Windows.Media.RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
    }

    public static void SetProcessRenderModeDefault()
    {
        System.Windows.Media.RenderOptions.ProcessRenderMode = RenderMode.Default;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // The handlers are registered before base.OnStartup raises the Startup event, so
        // exceptions thrown in startup handlers are already logged.
        RegisterGlobalExceptionHandlers();
        base.OnStartup(e);
    }

    private void RegisterGlobalExceptionHandlers()
    {

        DispatcherUnhandledException += (_, args) =>
        {
            try
            {
                LogHelper.AddLog("【崩溃】DispatcherUnhandledException（UI线程异常）");
                LogHelper.AddLog(args.Exception?.ToString() ?? "<null exception>");
            }
            catch
            {
                // 记录失败时不影响退出流程
            }

            // 保持不处理（让程序进入异常终止流程），这样便于获取崩溃信息
            args.Handled = false;
        };

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            try
            {
                LogHelper.AddLog("【崩溃】AppDomain.UnhandledException（非UI线程异常）");
                LogHelper.AddLog($"IsTerminating: {args.IsTerminating}");
                if (args.ExceptionObject is Exception ex)
                {
                    LogHelper.AddLog(ex.ToString());
                }
                else
                {
                    LogHelper.AddLog(args.ExceptionObject?.ToString() ?? "<null exception>");
                }
            }
            catch
            {
                // 记录失败时不影响退出流程
            }
        };

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            try
            {
                LogHelper.AddLog("【崩溃】TaskScheduler.UnobservedTaskException（未观察Task异常）");
                LogHelper.AddLog(args.Exception?.ToString() ?? "<null exception>");
            }
            catch
            {
                // 记录失败时不影响退出流程
            }

            // 避免终止进程
            args.SetObserved();
        };

        // 记录 Dispatcher 队列级异常过滤事件（某些渲染链路会走到这里）
        Dispatcher.UnhandledExceptionFilter += (_, __) =>
        {
            try
            {
                LogHelper.AddLog("【提示】Dispatcher.UnhandledExceptionFilter 触发（渲染/消息泵异常前置信号）");
            }
            catch
            {
                // 记录失败时不影响退出流程
            }
        };
    }

    /// <summary>
    /// Throws when Application.Current is not this App type, instead of returning null.
    /// </summary>
    public static App CurrentApp => Current as App ?? throw new InvalidOperationException("当前 Application 不是 App 类型");
    public bool LoadImage { get; set; } = false;
    public bool IsUpdate { get; set; } = false;
    private void InitVersion()
    {
        // LocalVersion must run first, because LastVersionCache and the update comparison below
        // both read VersionCode.
        LocalVersion();
        LastVersionCache();
        var online = false;
        // 读取上次联网检查的时间
        var onlineStart = IniFile.ReadInt("Version", "UnixTimeSecond", 0);
        // The online check runs when more than 3600 seconds have passed since the saved time; a
        // missing value (0) always qualifies. If the clock is earlier than the saved time, the
        // cached values are used instead.
        if (UnixTimeSecond > onlineStart && UnixTimeSecond - onlineStart > 1 * 60 * 60)
        {
            online = true;
        }
        if (online)
        {
            Task.Run(AppOnline);
        }
        else
        {
            // This is the latest code saved by the last successful online check.
            var upVersionCode = IniFile.ReadInt("Version", "VersionCode", 0);
            if (upVersionCode > VersionCode)
            {
                IsUpdate = true;
                vm.IsUpdate = true;
                UpdateUrl = IniFile.ReadString("Version", "UpdateUrl", string.Empty);
                vm.UpdateUrl = UpdateUrl;
            }
            else
            {
                IsUpdate = false;
                vm.IsUpdate = false;
            }
        }
    }

    private async Task AppOnline()
    {
        var version = new Version();
        var versionInfo = await version.OnlineVersionCode(VersionCode, VersionName);
        // Only a positive Version is saved, so a lookup that gives 0 leaves the timestamp
        // unchanged and the next start checks online again.
        if (versionInfo.Version > 0)
        {
            IniFile.WriteValue("Version", "UnixTimeSecond", UnixTimeSecond);
            IniFile.WriteValue("Version", "VersionCode", versionInfo.Version);
            IniFile.WriteValue("Version", "UpdateUrl", versionInfo.UpdateUrl);
        }
        if (versionInfo.Version > VersionCode)
        {
            IsUpdate = true;
            vm.IsUpdate = true;
            vm.UpdateUrl = versionInfo.UpdateUrl;
        }
        else
        {
            IsUpdate = false;
        }
        // UpdateUrl is assigned whatever the result, even when no update is flagged.
        UpdateUrl = versionInfo.UpdateUrl;
    }

    private void LocalVersion()
    {
        var asm = System.Reflection.Assembly.GetExecutingAssembly();

        var vc = asm.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
                    .FirstOrDefault(x => x.Key == "VersionCode");
        // If the VersionCode metadata is missing or not a number, VersionCode becomes 0.
        if (vc != null && int.TryParse(vc.Value, out var code))
        {
            VersionCode = code;
        }
        else
        {
            VersionCode = 0;
        }
        // If ProductVersion is null, "0.01" is used.
        VersionName = FileVersionInfo.GetVersionInfo(asm.Location).ProductVersion
               ?? "0.01";
    }

    private void LastVersionCache()
    {
        var v = IniFile.ReadInt("Version", "LastVersionCache", 0);
        // On the first run nothing is cleared; the current code is only recorded.
        if (v == 0)
        {
            IniFile.WriteValue("Version", "LastVersionCache", VersionCode);
            return;
        }
        if (v == VersionCode)
        {
            return;
        }
        // When the code changes, for example from 5 to 6, the temp cache is cleared and then 6 is
        // written, so the clear runs once per version change.
        TempFileService tempFileService = new TempFileService(null);
        tempFileService.ClearCache();
        IniFile.WriteValue("Version", "LastVersionCache", VersionCode);
    }

    #endregion
}
