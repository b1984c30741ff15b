/*
 * Holds launch and config settings for the game identified by InsurgencyService.AppId, keeps them
 * under a per-user registry key, and turns them into launch arguments and autoexec.cfg lines. Init
 * copies stored values straight into the backing fields, passing each field's current value to
 * GetValue. Reset and Auto instead assign through the property setters, so clamping and SetValue
 * apply, and they set ShowInfo false before their updates and true after. SaveFile merges a subset
 * of options into the game's cfg/autoexec.cfg, while Params yields the command-line switches
 * lazily from the current property values.
 */
using Microsoft.Win32;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Selveza.Service;

namespace Selveza.ViewModel.Insurgency;

/// <summary>
/// 叛乱 - 配置视图模型
/// </summary>
public class ConfigViewModel : BaseConfigViewModel
{
    protected override ulong AppId => InsurgencyService.AppId;
    /// <summary>
    /// Opened writable; if the subkey does not exist OpenSubKey returns null, which Init handles by
    /// creating it.
    /// </summary>
    protected override RegistryKey Key { get; set; } = Registry.CurrentUser.OpenSubKey("Software\\Selveza\\222880", true);

    private int _Refresh = 10;
    public int Refresh
    {
        get => _Refresh;
        set => SetValue(ref _Refresh, value);
    }

    private bool _FullScreen = false;
    public bool FullScreen
    {
        get => _FullScreen;
        set => SetValue(ref _FullScreen, value);
    }

    private bool _Windowed = false;
    public bool Windowed
    {
        get => _Windowed;
        set => SetValue(ref _Windowed, value);
    }

    private bool _NoBorder = false;
    public bool NoBorder
    {
        get => _NoBorder;
        set => SetValue(ref _NoBorder, value);
    }

    private int _Width = 0;
    /// <summary>
    /// 宽
    /// </summary>
    public int Width
    {
        get => _Width;
        // Negative input is clamped to 0, and 0 means Params emits no -w switch; Height and FpsMax
        // follow the same rule.
        set => SetValue(ref _Width, Math.Max(0, value));
    }

    private int _Height = 0;
    /// <summary>
    /// 高
    /// </summary>
    public int Height
    {
        get => _Height;
        set => SetValue(ref _Height, Math.Max(0, value));
    }

    private int _FpsMax = 0;
    /// <summary>
    /// 最大FPS
    /// </summary>
    public int FpsMax
    {
        get => _FpsMax;
        set => SetValue(ref _FpsMax, Math.Max(0, value));
    }

    private int _Threads = 0;
    /// <summary>
    /// 线程数
    /// </summary>
    public int Threads
    {
        get => _Threads;
        // Clamped to the range 0..MaxThreads, so setting 12 on an 8-core machine stores 8.
        set => SetValue(ref _Threads, Math.Max(0, Math.Min(MaxThreads, value)));
    }
    /// <summary>
    /// 最大线程数
    /// </summary>
    public int MaxThreads { get; } = Math.Min(16, Environment.ProcessorCount);

    private bool _High = true;
    /// <summary>
    /// 以高优先级启动游戏
    /// </summary>
    public bool High
    {
        get => _High;
        set => SetValue(ref _High, value);
    }

    private bool _NoPreload = true;
    /// <summary>
    /// 不预先加载材料和模型
    /// </summary>
    public bool NoPreload
    {
        get => _NoPreload;
        set => SetValue(ref _NoPreload, value);
    }

    private bool _ThreadedBoneSetup = true;
    /// <summary>
    /// 使用并行处理骨骼设置以获得更好的 CPU 性能
    /// </summary>
    public bool ThreadedBoneSetup
    {
        get => _ThreadedBoneSetup;
        set => SetValue(ref _ThreadedBoneSetup, value);
    }

    /// <summary>
    /// ShowPos and ShowNet reach the game only as cl_showpos and net_graph lines written by
    /// SaveFile, not as launch arguments.
    /// </summary>
    private bool _ShowPos;
    public bool ShowPos
    {
        get => _ShowPos;
        set => SetValue(ref _ShowPos, value);
    }

    private bool _ShowNet;
    public bool ShowNet
    {
        get => _ShowNet;
        set => SetValue(ref _ShowNet, value);
    }

    private int _MaxSize = 0;
    /// <summary>
    /// 当从 Steam 下载地图时，设置允许下载的最大文件大小。
    /// </summary>
    public int MaxSize
    {
        get => _MaxSize;
        // A value of 0 leaves -maxdownloadfilesizemb out of the launch arguments.
        set => SetValue(ref _MaxSize, Math.Max(0, value));
    }

    private bool _NoVid = true;
    /// <summary>
    /// 不播放视频
    /// </summary>
    public bool NoVid
    {
        get => _NoVid;
        set => SetValue(ref _NoVid, value);
    }

    private bool _NoJoy = true;
    /// <summary>
    /// 禁用操纵杆输入
    /// </summary>
    public bool NoJoy
    {
        get => _NoJoy;
        set => SetValue(ref _NoJoy, value);
    }

    private bool _ForceNoVSync = false;
    /// <summary>
    /// 始终覆盖用户的垂直同步偏好，尽可能关闭垂直同步
    /// </summary>
    public bool ForceNoVSync
    {
        get => _ForceNoVSync;
        set => SetValue(ref _ForceNoVSync, value);
    }

    private bool _NoDynamicLight = false;
    /// <summary>
    /// 禁用游戏地图中光源和阴影的渲染
    /// </summary>
    public bool NoDynamicLight
    {
        get => _NoDynamicLight;
        set => SetValue(ref _NoDynamicLight, value);
    }

    private bool _SoftParticlesDefaultOff = true;
    /// <summary>
    /// 默认情况下关闭粒子系统中光晕的视觉效果
    /// </summary>
    public bool SoftParticlesDefaultOff
    {
        get => _SoftParticlesDefaultOff;
        set => SetValue(ref _SoftParticlesDefaultOff, value);
    }

    private bool _LimitVsConst = true;
    /// <summary>
    /// 限制常数
    /// </summary>
    public bool LimitVsConst
    {
        get => _LimitVsConst;
        set => SetValue(ref _LimitVsConst, value);
    }

    public ConfigViewModel()
    {
        // Loading happens during construction, so a new instance already reflects the registry.
        Init();
    }

    /// <summary>
    /// 初始化配置
    /// </summary>
    public override void Init()
    {
        // CreateSubKey opens the new key for writing, so later writes through Key can use it.
        if (Key == null)
            Key = Registry.CurrentUser.CreateSubKey("Software\\Selveza\\222880");

        // Backing fields are assigned directly, so no setter logic or SetValue runs during
        // loading; Refresh and MaxSize are taken without clamping.
        _Refresh = GetValue("refresh", _Refresh);
        _FullScreen = GetValue("fullscreen", _FullScreen);
        _Windowed = GetValue("windowed", _Windowed);
        _NoBorder = GetValue("noborder", _NoBorder);
        _Width = Math.Max(0, Math.Min(int.MaxValue, GetValue("width", _Width)));
        _Height = Math.Max(0, Math.Min(int.MaxValue, GetValue("height", _Height)));
        _FpsMax = Math.Max(0, Math.Min(int.MaxValue, GetValue("fpsmax", _FpsMax)));
        // Applies the same bound as the Threads setter, so a stored 32 on an 8-core machine loads
        // as 8.
        _Threads = Math.Max(0, Math.Min(MaxThreads, GetValue("threads", _Threads)));
        _High = GetValue("high", _High);
        _NoPreload = GetValue("nopreload", _NoPreload);
        _ThreadedBoneSetup = GetValue("threadedbonesetup", _ThreadedBoneSetup);
        _ShowPos = GetValue("showpos", _ShowPos);
        _ShowNet = GetValue("shownet", _ShowNet);
        _MaxSize = GetValue("maxsize", _MaxSize);
        _NoVid = GetValue("novid", _NoVid);
        _NoJoy = GetValue("nojoy", _NoJoy);
        _ForceNoVSync = GetValue("forcenovsync", _ForceNoVSync);
        _NoDynamicLight = GetValue("nodynamiclight", _NoDynamicLight);
        _SoftParticlesDefaultOff = GetValue("softparticlesdefaultoff", _SoftParticlesDefaultOff);
        _LimitVsConst = GetValue("limitvsconst", _LimitVsConst);
    }

    /// <summary>
    /// 恢复默认命令
    /// </summary>
    public AsyncRelayCommand ResetCommand
    {
        // The getter builds a new command object on every read.
        get => new AsyncRelayCommand(Reset);
    }

    /// <summary>
    /// 恢复默认
    /// </summary>
    public async Task Reset()
    {
        ShowInfo = false;
        FullScreen = false;
        Windowed = false;
        NoBorder = false;
        Threads = 0;
        Width = 0;
        Height = 0;
        FpsMax = 0;
        // The setter clamps this to MaxThreads, so the final value is min(16, processor count),
        // e.g. 24 processors give 16.
        Threads = Environment.ProcessorCount;
        High = true;
        NoPreload = true;
        ThreadedBoneSetup = true;
        ShowPos = false;
        ShowNet = false;
        // 1000 is passed by Params as -maxdownloadfilesizemb 1000.
        MaxSize = 1000;
        NoVid = true;
        NoJoy = true;
        ForceNoVSync = false;
        NoDynamicLight = false;
        SoftParticlesDefaultOff = true;
        LimitVsConst = true;
        ShowInfo = true;
    }

    /// <summary>
    /// 分辨率/线程智能命令
    /// </summary>
    public AsyncRelayCommand AutoCommand
    {
        get => new AsyncRelayCommand(Auto);
    }

    /// <summary>
    /// 分辨率/线程智能
    /// </summary>
    public async Task Auto()
    {
        ShowInfo = false;
        // Width and Height are filled from the primary screen only when they are 0, so a
        // resolution the user has set is kept; the screen's bounds are in pixels.
        if (Width == 0) Width = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width;
        if (Height == 0) Height = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height;
        Threads = Math.Min(16, Environment.ProcessorCount);
        High = true;
        NoPreload = true;
        ThreadedBoneSetup = true;
        ShowPos = true;
        ShowNet = true;
        MaxSize = 1000;
        NoVid = true;
        NoJoy = true;
        ShowInfo = true;
    }

    /// <summary>
    /// 保存配置文件
    /// </summary>
    /// <param name="alert"></param>
    public void SaveFile(bool alert = true)
    {
        var gameRoot = InsurgencyService.GamePath;
        // Nothing is written unless the game directory returned by InsurgencyService.GamePath
        // exists on disk.
        if (Directory.Exists(gameRoot))
        {
            var path = Path.Combine(gameRoot, "cfg/autoexec.cfg");
            var lines = new List<string>();
            var hadContent = false;
            if (File.Exists(path))
            {
                lines.AddRange(File.ReadAllLines(path));
                // Records whether the existing file had lines, so a file whose only lines are
                // removed below is still rewritten; e.g. a file holding just "fps_max 60" with
                // FpsMax 0 ends up empty instead of being left alone.
                hadContent = lines.Count > 0;
            }

            // fps_max lines are removed first; with FpsMax at 0 none is written.
            lines.RemoveAll(x => x.StartsWith("fps_max ", StringComparison.OrdinalIgnoreCase));
            if (FpsMax > 0)
            {
                lines.Add(string.Format("fps_max {0}", FpsMax));
            }

            // This prefix has no trailing space, so any line beginning with that text is removed;
            // the fps_max, cl_showpos, net_graph and r_dynamic prefixes include a space, so a bare
            // command with no argument survives.
            lines.RemoveAll(x => x.StartsWith("cl_threaded_bone_setup", StringComparison.OrdinalIgnoreCase));
            if (ThreadedBoneSetup) lines.Add("cl_threaded_bone_setup 1");

            // Each option is handled the same way: remove old lines for that command, then append
            // one line only when the option is on, so turning an option off deletes its line.
            lines.RemoveAll(x => x.StartsWith("cl_forcepreload", StringComparison.OrdinalIgnoreCase));
            if (NoPreload) lines.Add("cl_forcepreload 0");

            lines.RemoveAll(x => x.StartsWith("cl_showpos ", StringComparison.OrdinalIgnoreCase));
            if (ShowPos) lines.Add("cl_showpos 1");

            lines.RemoveAll(x => x.StartsWith("net_graph ", StringComparison.OrdinalIgnoreCase));
            if (ShowNet) lines.Add("net_graph 1");

            lines.RemoveAll(x => x.StartsWith("r_dynamic ", StringComparison.OrdinalIgnoreCase));
            if (NoDynamicLight) lines.Add("r_dynamic 0");

            // 不需要保存, 跳过
            if (lines.Count == 0 && !hadContent) return;

            // Lines kept from the user's own file keep their order; the options follow them.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // WriteAllLines replaces the whole file with the merged list.
            File.WriteAllLines(path, lines);
        }
        else
        {
            // Passing alert as false lets a caller save without an error message when the
            // directory is missing.
            if (alert) MainViewModel.Error("配置保存失败, 无法找到游戏目录");
        }
    }

    /// <summary>
    /// 获取游戏参数
    /// </summary>
    /// <param name="args"></param>
    /// <returns></returns>
    public IEnumerable<string> Params(string args = null)
    {
        // Only the first true flag among FullScreen, Windowed and NoBorder is emitted, in that
        // priority; with all three false no display-mode switch is added.
        if (FullScreen)
            yield return "-fullscreen";
        else if (Windowed)
            yield return "-windowed";
        else if (NoBorder)
            yield return "-noborder";

        if (Width > 0) yield return string.Format("-w {0}", Width);
        if (Height > 0) yield return string.Format("-h {0}", Height);
        if (High) yield return "-high";
        if (NoPreload) yield return "-nopreload";
        // The value is capped at 16 again here, in addition to the setter's MaxThreads clamp.
        if (Threads > 0) yield return string.Format("-threads {0}", Math.Min(16, Threads));
        if (MaxSize > 0) yield return string.Format("-maxdownloadfilesizemb {0}", MaxSize);
        if (NoVid) yield return "-novid";
        if (NoJoy) yield return "-nojoy";
        if (LimitVsConst) yield return "-limitvsconst";
        if (ForceNoVSync) yield return "-forcenovsync";
        if (SoftParticlesDefaultOff) yield return "-softparticlesdefaultoff";

        // Extra arguments are appended last as one unsplit item; null or whitespace input adds
        // nothing. Because this is an iterator, values are read when the sequence is enumerated,
        // not when Params is called.
        if (!string.IsNullOrWhiteSpace(args)) yield return args;
    }
}
