/*
 * Holds the launch options for app 730 as properties: Init loads them through the base class's
 * GetValue, and the setters pass changes to its SetValue. Params turns the options into
 * command-line switches. SaveFile rewrites the managed console commands in the game's
 * cfg/autoexec.cfg and keeps the player's other lines. Reset and Auto are presets that assign many
 * properties at once, wrapped between ShowInfo false and true. Resolutions above 1920x1080 are
 * split across both outputs: Params caps the launch size, and SaveFile adds a mode switch with the
 * full size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Selveza.Service;

namespace Selveza.ViewModel.Csgo
{
    /// <summary>
    /// Launch options for app 730, kept under HKCU\Software\Selveza\730 and turned into
    /// command-line parameters and autoexec.cfg lines.
    /// </summary>
    public class ConfigViewModel : BaseConfigViewModel
    {
        protected override ulong AppId => CsgoService.AppId;
        /// <summary>
        /// Opened for writing; null when the subkey does not exist yet, in which case Init creates
        /// it.
        /// </summary>
        private RegistryKey _Key = Registry.CurrentUser.OpenSubKey(@"Software\Selveza\730", true);
        protected override RegistryKey Key
        {
            get => _Key;
            set => _Key = value;
        }

        public ConfigViewModel()
        {
            Init();
        }

        public override void Init()
        {
            // The key must exist before the reads below; CreateSubKey also opens a key that
            // already exists.
            if (Key == null)
            {
                Key = Registry.CurrentUser.CreateSubKey(@"Software\Selveza\730");
            }
            // Each option is read by its lower-case name with the field's initial value as the
            // second argument, and stored in the field directly, bypassing the setters and their
            // clamping, so the numeric ones are clamped here instead.
            _Refresh = GetValue("refresh", _Refresh);
            _WorldWide = GetValue("worldwide", _WorldWide);
            _PerfectWorld = GetValue("perfectworld", _PerfectWorld);
            _FullScreen = GetValue("fullscreen", _FullScreen);
            _Windowed = GetValue("windowed", _Windowed);
            _NoBorder = GetValue("noborder", _NoBorder);
            // Width, Height and FpsMax are kept non-negative as their setters do; the int.MaxValue
            // bound never changes the value.
            _Width = Math.Max(0, Math.Min(int.MaxValue, GetValue("width", _Width)));
            _Height = Math.Max(0, Math.Min(int.MaxValue, GetValue("height", _Height)));
            _FpsMax = Math.Max(0, Math.Min(int.MaxValue, GetValue("fpsmax", _FpsMax)));
            // Threads is kept within 0..MaxThreads, so a stored 24 on an 8-core machine loads as
            // 8.
            _Threads = Math.Max(0, Math.Min(MaxThreads, GetValue("threads", _Threads)));
            _High = GetValue("high", _High);
            _NoPreload = GetValue("nopreload", _NoPreload);
            _ThreadedBoneSetup = GetValue("threadedbonesetup", _ThreadedBoneSetup);
            _ShowPos = GetValue("showpos", _ShowPos);
            _ShowNet = GetValue("shownet", _ShowNet);
            _MaxSize = GetValue("maxsize", _MaxSize);
            _NoVid = GetValue("novid", _NoVid);
            _NoJoy = GetValue("nojoy", _NoJoy);
            _NoBrowser = GetValue("nobrowser", _NoBrowser);
            _ForceNoVSync = GetValue("forcenovsync", _ForceNoVSync);
            _NoDynamicLight = GetValue("nodynamiclight", _NoDynamicLight);
            _SoftParticlesDefaultOff = GetValue("softparticlesdefaultoff", _SoftParticlesDefaultOff);
            _LimitVsConst = GetValue("limitvsconst", _LimitVsConst);
        }

        private int _Refresh = 10;
        public int Refresh
        {
            get => _Refresh;
            set => SetValue(ref _Refresh, value);
        }

        private bool _WorldWide;
        public bool WorldWide
        {
            get => _WorldWide;
            set => SetValue(ref _WorldWide, value);
        }

        private bool _PerfectWorld;
        public bool PerfectWorld
        {
            get => _PerfectWorld;
            set => SetValue(ref _PerfectWorld, value);
        }

        private bool _FullScreen;
        public bool FullScreen
        {
            get => _FullScreen;
            set => SetValue(ref _FullScreen, value);
        }

        private bool _Windowed;
        public bool Windowed
        {
            get => _Windowed;
            set => SetValue(ref _Windowed, value);
        }

        private bool _NoBorder;
        public bool NoBorder
        {
            get => _NoBorder;
            set => SetValue(ref _NoBorder, value);
        }

        private int _Width;
        public int Width
        {
            get => _Width;
            set => SetValue(ref _Width, Math.Max(0, value));
        }

        private int _Height;
        public int Height
        {
            get => _Height;
            set => SetValue(ref _Height, Math.Max(0, value));
        }

        private int _FpsMax;
        public int FpsMax
        {
            get => _FpsMax;
            set => SetValue(ref _FpsMax, Math.Max(0, value));
        }

        /// <summary>
        /// Upper bound for Threads: the processor count capped at 16, so 8 on 8 cores and 16 on 24.
        /// </summary>
        public int MaxThreads { get; } = Math.Min(16, Environment.ProcessorCount);

        private int _Threads;
        public int Threads
        {
            get => _Threads;
            // Out-of-range values are clamped rather than rejected: -1 becomes 0, and 32 becomes
            // MaxThreads.
            set => SetValue(ref _Threads, Math.Max(0, Math.Min(MaxThreads, value)));
        }

        private bool _High = true;
        public bool High
        {
            get => _High;
            set => SetValue(ref _High, value);
        }

        private bool _NoPreload = true;
        public bool NoPreload
        {
            get => _NoPreload;
            set => SetValue(ref _NoPreload, value);
        }

        private bool _ThreadedBoneSetup = true;
        public bool ThreadedBoneSetup
        {
            get => _ThreadedBoneSetup;
            set => SetValue(ref _ThreadedBoneSetup, value);
        }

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

        private int _MaxSize = 1000;
        public int MaxSize
        {
            get => _MaxSize;
            set => SetValue(ref _MaxSize, Math.Max(0, value));
        }

        private bool _NoVid = true;
        public bool NoVid
        {
            get => _NoVid;
            set => SetValue(ref _NoVid, value);
        }

        private bool _NoJoy = true;
        public bool NoJoy
        {
            get => _NoJoy;
            set => SetValue(ref _NoJoy, value);
        }

        private bool _NoBrowser = true;
        public bool NoBrowser
        {
            get => _NoBrowser;
            set => SetValue(ref _NoBrowser, value);
        }

        private bool _ForceNoVSync;
        public bool ForceNoVSync
        {
            get => _ForceNoVSync;
            set => SetValue(ref _ForceNoVSync, value);
        }

        private bool _NoDynamicLight;
        public bool NoDynamicLight
        {
            get => _NoDynamicLight;
            set => SetValue(ref _NoDynamicLight, value);
        }

        private bool _SoftParticlesDefaultOff = true;
        public bool SoftParticlesDefaultOff
        {
            get => _SoftParticlesDefaultOff;
            set => SetValue(ref _SoftParticlesDefaultOff, value);
        }

        private bool _LimitVsConst = true;
        public bool LimitVsConst
        {
            get => _LimitVsConst;
            set => SetValue(ref _LimitVsConst, value);
        }

        public AsyncRelayCommand ResetCommand => new AsyncRelayCommand(Reset);

        private async Task Reset()
        {
            // ShowInfo is switched off before the assignments and back on after them; Refresh is
            // not among the values reset.
            ShowInfo = false;
            WorldWide = false;
            PerfectWorld = false;
            FullScreen = false;
            Windowed = false;
            NoBorder = false;
            Threads = 0;
            Width = 0;
            Height = 0;
            FpsMax = 0;
            // This replaces the Threads = 0 above; the setter caps the processor count at
            // MaxThreads, so 24 cores give 16.
            Threads = Environment.ProcessorCount;
            High = true;
            NoPreload = true;
            ThreadedBoneSetup = true;
            ShowPos = false;
            ShowNet = false;
            MaxSize = 1000;
            NoVid = true;
            NoJoy = true;
            NoBrowser = true;
            ForceNoVSync = false;
            NoDynamicLight = false;
            SoftParticlesDefaultOff = true;
            LimitVsConst = true;
            ShowInfo = true;
        }

        public AsyncRelayCommand AutoCommand => new AsyncRelayCommand(Auto);

        private async Task Auto()
        {
            // Screen size is filled in only where none is set; region, window mode, FpsMax and the
            // remaining flags are left unchanged.
            ShowInfo = false;
            if (Width == 0)
            {
                // Primary screen bounds in pixels from Windows Forms; 2560x1440 here would count
                // as oversized in Params and SaveFile.
                Width = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width;
            }
            if (Height == 0)
            {
                Height = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height;
            }
            // Same cap as MaxThreads, so the Threads setter does not clamp it further.
            Threads = Math.Min(16, Environment.ProcessorCount);
            High = true;
            NoPreload = true;
            ThreadedBoneSetup = true;
            ShowPos = true;
            ShowNet = true;
            MaxSize = 1000;
            NoVid = true;
            NoJoy = true;
            NoBrowser = true;
            ShowInfo = true;
        }

        public void SaveFile(bool alert = true)
        {
            // With alert false, a missing game folder is skipped silently.
            if (!Directory.Exists(CsgoService.GamePath))
            {
                if (alert)
                {
                    MainViewModel.Error("配置保存失败, 无法找到游戏目录");
                }
                return;
            }
            // Each managed command is removed by its prefix and re-added only when its option is
            // set, so turning an option off deletes its line.
            var filePath = Path.Combine(CsgoService.GamePath, "cfg/autoexec.cfg");
            var lines = new List<string>();
            // True when the file had content before edits, so an emptied file is still rewritten.
            var hadContent = false;
            if (File.Exists(filePath))
            {
                lines.AddRange(File.ReadAllLines(filePath));
                hadContent = lines.Count > 0;
            }
            lines.RemoveAll(x => x.StartsWith("mat_setvideomode ", StringComparison.OrdinalIgnoreCase));
            // Only a size above 1920x1080 in either dimension gets a line. The first set flag of
            // FullScreen, NoBorder and Windowed picks the mode, so 2560x1440 borderless writes
            // "mat_setvideomode 2560 1440 1 1". With none of the three set, no line is written.
            if (Width > 1920 || Height > 1080)
            {
                if (FullScreen)
                {
                    lines.Add($"mat_setvideomode {Width} {Height} 0 0");
                }
                else if (NoBorder)
                {
                    lines.Add($"mat_setvideomode {Width} {Height} 1 1");
                }
                else if (Windowed)
                {
                    lines.Add($"mat_setvideomode {Width} {Height} 1 0");
                }
            }
            // Like the other options, an existing fps_max line is removed first, so FpsMax 0 leaves
            // none.
            lines.RemoveAll(x => x.StartsWith("fps_max ", StringComparison.OrdinalIgnoreCase));
            if (FpsMax > 0)
            {
                lines.Add($"fps_max {FpsMax}");
            }
            // This prefix has no trailing space, so any line starting with cl_threaded_bone_setup
            // is replaced, whatever follows it.
            lines.RemoveAll(x => x.StartsWith("cl_threaded_bone_setup", StringComparison.OrdinalIgnoreCase));
            if (ThreadedBoneSetup)
            {
                lines.Add("cl_threaded_bone_setup 1");
            }
            lines.RemoveAll(x => x.StartsWith("cl_showpos ", StringComparison.OrdinalIgnoreCase));
            if (ShowPos)
            {
                lines.Add("cl_showpos 1");
            }
            lines.RemoveAll(x => x.StartsWith("net_graph ", StringComparison.OrdinalIgnoreCase));
            if (ShowNet)
            {
                lines.Add("net_graph 1");
            }
            // Only the off state is written; with NoDynamicLight false, no r_dynamic line is kept.
            lines.RemoveAll(x => x.StartsWith("r_dynamic ", StringComparison.OrdinalIgnoreCase));
            if (NoDynamicLight)
            {
                lines.Add("r_dynamic 0");
            }
            // Nothing to write and the file was missing or empty, so no file is created.
            if (lines.Count == 0 && !hadContent)
            {
                return;
            }
            // The player's own lines keep their order; the options follow in a fixed order.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            File.WriteAllLines(filePath, lines);
        }

        /// <summary>
        /// Yields lazily in a fixed order; a non-blank args string always comes last.
        /// </summary>
        public IEnumerable<string> Params(string args = null)
        {
            // WorldWide takes precedence; PerfectWorld is emitted only when WorldWide is off.
            if (WorldWide)
            {
                yield return "-worldwide";
            }
            else if (PerfectWorld)
            {
                yield return "-perfectworld";
            }
            // Oversized resolutions launch at 1920x1080 and rely on the autoexec mode switch from
            // SaveFile, so -fullscreen is not emitted in that case; smaller ones are passed as set.
            if ((Width > 0 && Height > 0) || Width > 1920 || Height > 1080)
            {
                // 2560x1440 yields -w 1920 -h 1080, while 1600x900 passes through unchanged.
                yield return $"-w {Math.Min(1920, Width)}";
                yield return $"-h {Math.Min(1080, Height)}";
            }
            if (FullScreen && Width <= 1920 && Height <= 1080)
            {
                yield return "-fullscreen";
            }
            // NoBorder and Windowed can both be emitted here, unlike the single mode SaveFile
            // chooses.
            if (NoBorder)
            {
                yield return "-noborder";
            }
            if (Windowed)
            {
                yield return "-windowed";
            }
            if (High)
            {
                yield return "-high";
            }
            if (NoPreload)
            {
                yield return "-nopreload";
            }
            if (Threads > 0)
            {
                // Capped at 16 again, matching the upper bound of MaxThreads.
                yield return $"-threads {Math.Min(16, Threads)}";
            }
            if (MaxSize > 0)
            {
                yield return $"-maxdownloadfilesizemb {MaxSize}";
            }
            if (NoVid)
            {
                yield return "-novid";
            }
            if (NoJoy)
            {
                yield return "-nojoy";
            }
            if (NoBrowser)
            {
                yield return "-no-browser";
            }
            if (LimitVsConst)
            {
                yield return "-limitvsconst";
            }
            if (ForceNoVSync)
            {
                yield return "-forcenovsync";
            }
            if (SoftParticlesDefaultOff)
            {
                yield return "-softparticlesdefaultoff";
            }
            if (!string.IsNullOrWhiteSpace(args))
            {
                // args is yielded unsplit as one element.
                yield return args;
            }
        }
    }
}
