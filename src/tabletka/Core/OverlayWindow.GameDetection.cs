/*
 * Tracks what owns the foreground and adjusts the overlay to it. A 2.2 s timer runs
 * EvaluateFullscreenState, which reads the foreground window and its cached process identity. It
 * then switches session-wide gaming mode (this process to BELOW_NORMAL, the game to ABOVE_NORMAL)
 * and the fullscreen-hidden state (faded, glow off, WS_EX_TRANSPARENT). _boostedGamePid links the
 * boost and restore paths, so at most one game is raised and teardown can undo it. The window also
 * places itself on its monitor in physical pixels, answers global hotkeys by replaying them on the
 * dispatcher, refuses non-explicit closes, and enters a 15 s ghost mode.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using App.Services;
using tabletka.Modules.Recorder;
using tabletka.Services;

namespace tabletka.Core;

public partial class OverlayWindow
{
    /// <summary>
    /// Places the window so the pill sits at the configured anchor on the resolved monitor, shifted
    /// sideways by the configured offset ratio. The optional overrides let a caller position for a
    /// size the pill is about to take, before IslandContainer reports it. Without them the
    /// container's own size is used, and failing that the expanded or compact constant.
    /// </summary>
    internal void ApplyMonitorAwarePosition(
        double? overridePillW = null,
        double? overridePillH = null,
        bool? subPillVisibleOverride = null)
    {
        var anchor = ConfigService.Current.AnchorPoint;
        SyncRootStackOrderForAnchor(anchor);

        double pillWidth = overridePillW
                           ?? ((IslandContainer != null && !double.IsNaN(IslandContainer.Width) && IslandContainer.Width > 0)
                                ? IslandContainer.Width
                                : (_isExpanded ? ExpandedWidth : CompactWidth));

        double pillHeight = overridePillH
                            ?? ((IslandContainer != null && !double.IsNaN(IslandContainer.Height) && IslandContainer.Height > 0)
                                 ? IslandContainer.Height
                                 : (_isExpanded ? ExpandedHeight : CompactHeight));

        var (targetVisualW, targetVisualH) = ComputeTargetWindowBox(
            pillWidth,
            pillHeight,
            subPillVisibleOverride);

        // The window extends past the pill by its stack margin on each side. The largest of the
        // four margins, or WindowGlowPad when the stack is absent, is therefore the offset between
        // the window position and the pill position.
        double pillMargin = RootPillStack != null
            ? Math.Max(RootPillStack.Margin.Left,
                Math.Max(RootPillStack.Margin.Top,
                    Math.Max(RootPillStack.Margin.Right, RootPillStack.Margin.Bottom)))
            : WindowGlowPad;

        // Equivalent to max(pillWidth, min(targetVisualW, pillWidth + 2·margin)): the box is never
        // narrower than the pill nor wider than the pill plus its margins. Example: pill 300,
        // margin 20 and visual 400 give 400 − 60 = 340; a visual width of 320 gives 320.
        double targetW = Math.Max(pillWidth, targetVisualW - Math.Max(0, targetVisualW - (pillWidth + pillMargin * 2)));
        double targetH = Math.Max(pillHeight, targetVisualH - Math.Max(0, targetVisualH - (pillHeight + pillMargin * 2)));

        var resolvedMonitor = ResolveTargetMonitor();

        // Without monitor data the primary screen in WPF units is used, and _activeMonitorHandle
        // keeps its previous value.
        if (resolvedMonitor == null)
        {
            // Fallback when no display could be read
            var monitorRect = new Rect(0.0, 0.0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);
            var workRect = SystemParameters.WorkArea;
            var fallbackPoint = AnchorLayout.ComputeMonitorAnchorPosition(anchor, targetW, targetH, monitorRect, workRect, 10);

            // ▸ Clear any Left/Top animation before the position is set directly
            BeginAnimation(Window.LeftProperty, null);
            BeginAnimation(Window.TopProperty, null);

            // The anchor point is where the pill goes, so the window is moved up and left by the
            // margin around it.
            Left = fallbackPoint.X - pillMargin;
            Top = fallbackPoint.Y - pillMargin;
            return;
        }
        else
        {
            _activeMonitorHandle = resolvedMonitor.Handle;
        }

        // Monitor and work area are turned into DIPs relative to the monitor's top-left corner by
        // dividing physical pixels by the monitor's scale; a monitor 2880 pixels wide at scale 1.5
        // is 1920 DIPs wide.
        var monitorDipRect = new Rect(
            0.0,
            0.0,
            (resolvedMonitor.MonitorRect.Right - resolvedMonitor.MonitorRect.Left) / resolvedMonitor.ScaleX,
            (resolvedMonitor.MonitorRect.Bottom - resolvedMonitor.MonitorRect.Top) / resolvedMonitor.ScaleY);

        // The work area keeps its offset within the monitor, so a taskbar on the left or top
        // pushes workDipRect.Left or Top above zero.
        var workDipRect = new Rect(
            (resolvedMonitor.WorkRect.Left - resolvedMonitor.MonitorRect.Left) / resolvedMonitor.ScaleX,
            (resolvedMonitor.WorkRect.Top - resolvedMonitor.MonitorRect.Top) / resolvedMonitor.ScaleY,
            (resolvedMonitor.WorkRect.Right - resolvedMonitor.WorkRect.Left) / resolvedMonitor.ScaleX,
            (resolvedMonitor.WorkRect.Bottom - resolvedMonitor.WorkRect.Top) / resolvedMonitor.ScaleY);

        var basePoint = AnchorLayout.ComputeMonitorAnchorPosition(anchor, targetW, targetH, monitorDipRect, workDipRect, 10);

        // The ratio moves the pill across half of the free width on either side of the anchor.
        // Example: work area 1920 DIPs, targetW 340 and side margin 10 give availableDrift = 1560.
        // A ratio of 0.5 then adds 390 and −1 subtracts 780, before the clamp to [10, 1570].
        double horizontalRatio = Math.Clamp(ConfigService.Current.HorizontalOffsetRatio, -1.0, 1.0);
        const double sideMargin = 10;

        double minCx = workDipRect.Left + sideMargin;
        // Math.Max keeps maxCx from dropping below minCx when the box is wider than the work area,
        // so the clamp below pins the pill to the left edge.
        double maxCx = Math.Max(minCx, workDipRect.Right - targetW - sideMargin);

        double availableDrift = Math.Max(0.0, workDipRect.Width - targetW - sideMargin * 2.0);
        double draggedCx = basePoint.X + horizontalRatio * (availableDrift / 2.0);

        if (draggedCx < minCx) draggedCx = minCx;
        if (draggedCx > maxCx) draggedCx = maxCx;

        double finalDipX = draggedCx - pillMargin;
        double finalDipY = basePoint.Y - pillMargin;

        // Converting back adds the monitor's physical origin: on a second monitor starting at x =
        // 1920 with scale 1.5, a DIP x of 100 lands at physical 2070.
        int physicalX = (int)Math.Round(resolvedMonitor.MonitorRect.Left + (finalDipX * resolvedMonitor.ScaleX));
        int physicalY = (int)Math.Round(resolvedMonitor.MonitorRect.Top + (finalDipY * resolvedMonitor.ScaleY));

        // ▸ Clear any Left/Top animation before the position is set directly
        BeginAnimation(Window.LeftProperty, null);
        BeginAnimation(Window.TopProperty, null);

        // ▸ PHYSICAL SYSTEM DPI-COMPENSATION
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // With a window handle, the position is set in physical pixels first. Left and Top are
        // then re-derived from the DPI WPF reports for the window after the move, falling back to
        // the monitor scale when that lookup gives zero.
        if (hwnd != IntPtr.Zero)
        {
            // _suppressDpiReanchor stays true only for the move and the readback; the finally
            // clears it even if SetWindowPos or GetDpi throws.
            _suppressDpiReanchor = true;
            try
            {
                SetWindowPos(hwnd, IntPtr.Zero, physicalX, physicalY, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);

                var dpi = VisualTreeHelper.GetDpi(this);
                double actualScaleX = dpi.DpiScaleX > 0 ? dpi.DpiScaleX : resolvedMonitor.ScaleX;
                double actualScaleY = dpi.DpiScaleY > 0 ? dpi.DpiScaleY : resolvedMonitor.ScaleY;

                Left = physicalX / actualScaleX;
                Top = physicalY / actualScaleY;
            }
            finally
            {
                _suppressDpiReanchor = false;
            }
        }
        else
        {
            // Before the handle exists only Left and Top can be set, using the window's current
            // DPI or the monitor scale.
            var dpi = VisualTreeHelper.GetDpi(this);
            double actualScaleX = dpi.DpiScaleX > 0 ? dpi.DpiScaleX : resolvedMonitor.ScaleX;
            double actualScaleY = dpi.DpiScaleY > 0 ? dpi.DpiScaleY : resolvedMonitor.ScaleY;

            Left = physicalX / actualScaleX;
            Top = physicalY / actualScaleY;
        }
    }

    /// <summary>
    /// AllowExplicitExit is set before shutdown so OnClosing lets the close through instead of
    /// cancelling it.
    /// </summary>
    public static void RequestExplicitExit()
    {
        AllowExplicitExit = true;
        App.ShutdownApplication();
    }

    /// <summary>
    /// Any exception during the walk is swallowed, leaving the header with whatever was collapsed
    /// before the exception.
    /// </summary>
    public void SanitizeHeaderButtons()
    {
        try
        {
            SanitizeVisualTree(Content as DependencyObject);
        }
        catch
        {
        }
    }

    /// <summary>Скрывает кнопки настроек, закрытия и сворачивания в визуальном дереве.</summary>
    private static void SanitizeVisualTree(DependencyObject? root)
    {
        // Depth-first walk: every child is visited recursively, including buttons that were just
        // collapsed, while a ProcessInspectorOverlay subtree is skipped entirely.
        if (root == null) return;

        // ProcessInspectorOverlay has legitimate internal Buttons
        if (root is ProcessInspectorOverlay) return;

        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is Button btn)
            {
                var text = btn.Content?.ToString()?.Trim() ?? string.Empty;
                var name = btn.Name ?? string.Empty;
                var toolTip = btn.ToolTip?.ToString() ?? string.Empty;

                // A button whose content contains the localized maindisplay text is never
                // collapsed. Its children are not walked either, because continue also skips the
                // recursive call at the end of the loop.
                if (text.Contains(LocalizationService.T("maindisplay"))) continue;

                // A button is collapsed when any one test matches: exact glyph text from this
                // list, a name containing Settings, Close or Minimize, or a tooltip containing one
                // of the localized settings, close or minimize strings. Name and tooltip tests
                // ignore case; the glyph test does not.
                bool isUnsafeText = text is "X" or "_" or "x" or "×" or "—" or "−" or "✕" or "✖";
                bool isUnsafeName = name.Contains("Settings", StringComparison.OrdinalIgnoreCase) ||
                                    name.Contains("Close", StringComparison.OrdinalIgnoreCase) ||
                                    name.Contains("Minimize", StringComparison.OrdinalIgnoreCase);
                bool isUnsafeTip = toolTip.Contains(LocalizationService.T("settings"), StringComparison.OrdinalIgnoreCase) ||
                                   toolTip.Contains(LocalizationService.T("closeoverlay"), StringComparison.OrdinalIgnoreCase) ||
                                   toolTip.Contains(LocalizationService.T("minimize"), StringComparison.OrdinalIgnoreCase);

                if (isUnsafeText || isUnsafeName || isUnsafeTip)
                {
                    btn.Visibility = Visibility.Collapsed;
                }
            }

            SanitizeVisualTree(child);
        }
    }

    /// <summary>
    /// Every close request that did not go through RequestExplicitExit is refused, and a minimized
    /// window is brought back to normal instead.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (!AllowExplicitExit)
        {
            e.Cancel = true;
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;
            return;
        }
        base.OnClosing(e);
    }

    // ▸ FULLSCREEN AND GAME DETECTION

    public static bool IsHiddenByFullscreen { get => _isHiddenByFullscreen; private set => _isHiddenByFullscreen = value; }

    /// <summary>
    /// True while a game is detected in the foreground — set for the
    /// <b>entire gaming session</b>, not only while this overlay is hidden.
    /// </summary>
    public static bool IsGamingModeActive { get => _isGamingModeActive; private set => _isGamingModeActive = value; }

    /// <summary>
    /// Raised from SetFullscreenHiddenState with true when the overlay hides for a fullscreen
    /// window and with false when it returns.
    /// </summary>
    public static event Action<bool>? FullscreenStateChanged;

    /// <summary>Raised by <see cref="EvaluateFullscreenState"/> on every transition of
    /// <see cref="IsGamingModeActive"/>. Payload = new state.</summary>
    public static event Action<bool>? GamingModeChanged;

    /// <summary>
    /// Polls every 2.2 s at ApplicationIdle priority, so checks run only when the dispatcher has no
    /// other work queued. Each call creates a new timer and attaches a new set of handlers.
    /// </summary>
    public void InitializeFullscreenDetector()
    {
        _fullscreenCheckTimer = new DispatcherTimer(DispatcherPriority.ApplicationIdle)
        {
            Interval = TimeSpan.FromMilliseconds(2200)
        };
        _fullscreenCheckTimer.Tick += (_, _) => EvaluateFullscreenState();
        _fullscreenCheckTimer.Start();

        IsVisibleChanged += (_, _) =>
        {
            if (_fullscreenCheckTimer == null) return;
            // A window hidden by other means stops polling. One hidden because of fullscreen keeps
            // polling, so the exit from fullscreen is still detected. Becoming visible restarts a
            // stopped timer.
            if (!IsVisible && !_isHiddenByFullscreen)
                _fullscreenCheckTimer.Stop();
            else if (!_fullscreenCheckTimer.IsEnabled)
                _fullscreenCheckTimer.Start();
        };

        Closed += (_, _) =>
        {
            // On close the timer stops and both priority changes are undone, the game's first and
            // then this process's.
            _fullscreenCheckTimer?.Stop();
            RestoreBoostedGamePriority();
            SetSelfProcessLowPriority(false);
        };

        // ProcessExit also covers exits that bypass Closed, so the self
        // BELOW_NORMAL class and the boosted game's ABOVE_NORMAL class are restored.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            RestoreBoostedGamePriority();
            SetSelfProcessLowPriority(false);
        };
    }

    public void EvaluateFullscreenState()
    {
        // Gaming mode is updated before the hide state, so SetFullscreenHiddenState sees the
        // current _isGamingModeActive when it decides whether to restore priorities.
        var fg = InspectForegroundWindowWin32();
        bool isFullscreenWindow = fg.exclusive;
        int fgPid = fg.pid;

        // Session-wide gaming mode.
        bool newGamingMode = fg.gaming;
        // Priority changes happen only on a transition; while the mode is unchanged, only the
        // boost target may move. Example: game A is boosted and the foreground switches to game B
        // in the same session, so A is restored and B is raised.
        if (newGamingMode != _isGamingModeActive)
        {
            _isGamingModeActive = newGamingMode;
            IsGamingModeActive = newGamingMode;
            if (newGamingMode)
            {
                // The whole process drops to BELOW_NORMAL for the entire gaming session
                // (not just while the overlay is hidden).
                SetSelfProcessLowPriority(true);
                BoostForegroundGamePriority(fgPid);
            }
            else
            {
                RestoreBoostedGamePriority();
                SetSelfProcessLowPriority(false);
            }
            GamingModeChanged?.Invoke(newGamingMode);
            OnGamingVisualStateChanged();
        }
        else if (newGamingMode && fgPid > 0 && fgPid != _boostedGamePid)
        {
            // Foreground moved between games within one session — keep the
            // boost on the game that actually has the screen.
            BoostForegroundGamePriority(fgPid);
        }

        // Hiding follows the broader exclusive test (shell latch, presentation or busy state, or a
        // window covering the monitor) together with the HideInFullscreen setting, independently
        // of gaming mode.
        bool shouldHide = ConfigService.Current.HideInFullscreen && isFullscreenWindow;

        if (shouldHide != _isHiddenByFullscreen)
            SetFullscreenHiddenState(shouldHide, fgPid);
    }

    // ▸ ABOVE_NORMAL priority for the active game itself (keyed off the Win32 foreground PID).
    private void BoostForegroundGamePriority(int pid)
    {
        // Skips PIDs 0–4 and the PID already boosted. A different PID first restores the previous
        // game, so at most one process holds the boost.
        if (pid <= 4 || pid == _boostedGamePid) return;

        RestoreBoostedGamePriority();

        // Reject known non-game processes unless the user listed them explicitly.
        var (procName, _) = ResolvePidIdentityFast(pid);
        // A process with no resolvable name is never boosted, and the custom list overrides
        // NonGameProcessBlacklist.
        if (string.IsNullOrEmpty(procName)) return;

        if (!IsInCustomGameList(procName) && NonGameProcessBlacklist.Contains(procName))
        {
            return;
        }

        var proc = OpenProcess(PROCESS_SET_INFORMATION | PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (proc == IntPtr.Zero) return;
        try
        {
            // Only promote a process sitting at NORMAL — never override anything the
            // user/system already put somewhere specific.
            if (GetPriorityClass(proc) == NORMAL_PRIORITY_CLASS &&
                SetPriorityClass(proc, ABOVE_NORMAL_PRIORITY_CLASS))
            {
                // _boostedGamePid is recorded only after a successful change, so
                // RestoreBoostedGamePriority reverts only what this code raised.
                _boostedGamePid = pid;
            }
        }
        catch
        {
            // Access may be denied; the boost is best-effort.
        }
        finally { CloseHandle(proc); }
    }

    private void RestoreBoostedGamePriority()
    {
        var pid = _boostedGamePid;
        // The field is cleared before the restore is attempted, so a failed restore is not retried
        // and a later boost starts clean.
        _boostedGamePid = 0;

        // PID 0/4 are the idle / System pseudo-processes and never boost targets.
        if (pid <= 4) return;

        var proc = OpenProcess(PROCESS_SET_INFORMATION | PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (proc == IntPtr.Zero) return;
        try
        {
            // Lowers the process only if its class is still ABOVE_NORMAL, leaving alone a class
            // changed by anything else since the boost.
            if (GetPriorityClass(proc) == ABOVE_NORMAL_PRIORITY_CLASS)
            {
                SetPriorityClass(proc, NORMAL_PRIORITY_CLASS);
            }
        }
        catch
        {
            // Process may have exited; restore is best-effort.
        }
        finally { CloseHandle(proc); }
    }

    /// <summary>
    /// Moves this process only between NORMAL and BELOW_NORMAL; any other class is left as found,
    /// and failures are ignored. It does not record who lowered the class, so any call with false
    /// returns a BELOW_NORMAL process to NORMAL.
    /// </summary>
    private static void SetSelfProcessLowPriority(bool low)
    {
        try
        {
            var self = GetCurrentProcess();
            var current = GetPriorityClass(self);
            if (low && current == NORMAL_PRIORITY_CLASS)
            {
                // 16384 = BELOW_NORMAL_PRIORITY_CLASS
                SetPriorityClass(self, 16384u);
            }
            else if (!low && current == 16384u)
            {
                SetPriorityClass(self, NORMAL_PRIORITY_CLASS);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Нормализует строку из настроек: обрезка, снятие кавычек, имя файла из пути,
    /// удаление суффикса ".exe".
    /// </summary>
    public static string NormalizeGameProcessEntry(string? raw)
    {
        // Null, empty or whitespace input gives an empty string. Example: the input "
        // "C:\Games\Game.EXE" " trims to C:\Games\Game.EXE, Path.GetFileName gives Game.EXE, and
        // dropping the suffix gives Game.
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;

        string name = raw.Trim().Trim('"');

        // Allow "Game.exe", "Game.EXE", or even paths like "C:\\Games\\Game.exe"
        // without punishing the user for pasting a full path.
        try
        {
            if (name.Contains('\\') || name.Contains('/'))
            {
                name = Path.GetFileName(name);
            }
        }
        catch
        {
            // Path can throw on weird inputs; ignore.
        }

        name = name.Trim();
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            // name[..^4] removes exactly the four characters of .exe, whatever their case.
            name = name[..^4].Trim();
        }

        return name;
    }

    /// <summary>
    /// Entries are normalized on every call, so the configured list may hold names, file names or
    /// full paths; matching ignores case.
    /// </summary>
    private static bool IsInCustomGameList(string procName)
    {
        if (string.IsNullOrWhiteSpace(procName)) return false;

        var list = ConfigService.Current.CustomGameProcesses;
        if (list is null || list.Count == 0) return false;

        foreach (var entry in list)
        {
            var norm = NormalizeGameProcessEntry(entry);
            if (!string.IsNullOrEmpty(norm) &&
                string.Equals(norm, procName, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Fast, low-allocation process identity resolver: caches BOTH the process name
    /// and the full image path per PID, with a 60 s TTL.
    /// </summary>
    private (string procName, string fullImagePath) ResolvePidIdentityFast(int pid)
    {
        // Results come from two layers: a single remembered PID checked first, then a dictionary
        // of up to 48 PIDs whose entries count for 60 s by Environment.TickCount64. Only a miss in
        // both opens the process.
        if (pid <= 4) return (string.Empty, string.Empty);

        long now = Environment.TickCount64;

        // Single-PID hot path: when the foreground PID hasn't moved, reuse both cached
        // values without touching the multi-entry dictionary.
        if (pid == _cachedImagePathPid && !string.IsNullOrEmpty(_cachedProcName))
            return (_cachedProcName!, _cachedImagePath!);

        if (_pidIdentityCache.TryGetValue(pid, out var hit) && now - hit.tsMs < 60000L)
        {
            _cachedImagePathPid = pid;
            _cachedImagePath = hit.fullPath;
            _cachedProcNamePid = pid;
            _cachedProcName = hit.name;
            return (hit.name, hit.fullPath);
        }

        var imagePath = string.Empty;

        IntPtr hProc = IntPtr.Zero;
        try
        {
            hProc = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (hProc != IntPtr.Zero)
            {
                var sb = new StringBuilder(512);
                int size = sb.Capacity;
                // size goes in as the buffer capacity of 512 and comes back as the written length;
                // a failed call or a zero length leaves the path empty.
                if (QueryFullProcessImageName(hProc, 0, sb, ref size) && size > 0)
                {
                    imagePath = sb.ToString();
                }
            }
            // else: protected/elevated PID → leave the image path empty.
        }
        catch
        {
            // Anti-cheat can refuse the handle even with LIMITED_INFORMATION; never leak.
        }
        finally
        {
            if (hProc != IntPtr.Zero) CloseHandle(hProc);
        }

        // The name is the file name without extension, for example Game from C:\Games\Game.exe. An
        // empty path gives an empty name, which callers treat as unknown.
        var procName = !string.IsNullOrEmpty(imagePath)
            ? Path.GetFileNameWithoutExtension(imagePath)
            : string.Empty;

        // Bounded memo: a flapping foreground hopping between N PIDs would let the
        // dictionary grow without bound over a long session if we never trimmed.
        if (_pidIdentityCache.Count >= 48)
            _pidIdentityCache.Clear();

        // Empty results are cached too, so a PID that refuses the handle is not reopened on every
        // poll for the next 60 s.
        _pidIdentityCache[pid] = (procName, imagePath, now);
        _cachedImagePathPid = pid;
        _cachedImagePath = imagePath;
        _cachedProcNamePid = pid;
        _cachedProcName = procName;
        return (procName, imagePath);
    }

    private string TryGetProcessImagePathCached(int pid) => ResolvePidIdentityFast(pid).fullImagePath;

    /// <summary>
    /// True when the path contains any entry of KnownGamePathMarkers as a substring, ignoring case.
    /// </summary>
    private static bool IsKnownGameExecutablePath(string fullPath)
    {
        if (string.IsNullOrWhiteSpace(fullPath)) return false;
        foreach (var marker in KnownGamePathMarkers)
        {
            if (fullPath.Contains(marker, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Returns (exclusive, gaming, pid). The result is (false, false, 0), which clears both modes
    /// in the caller, when there is no foreground window, when it is this overlay, the desktop or
    /// shell window, or a PID of 0–4, and on any exception.
    /// </summary>
    private (bool exclusive, bool gaming, int pid) InspectForegroundWindowWin32()
    {
        try
        {
            IntPtr hwnd = GetForegroundWindow();

            // The overlay's own handle is looked up once and kept in _cachedSelfHwnd; while the
            // window has no handle yet it stays zero and is looked up again.
            if (_cachedSelfHwnd == IntPtr.Zero)
                _cachedSelfHwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;

            IntPtr selfHwnd = _cachedSelfHwnd;
            IntPtr desktopH = GetDesktopWindow();
            IntPtr shellH   = GetShellWindow();

            if (hwnd == IntPtr.Zero || hwnd == selfHwnd || hwnd == desktopH || hwnd == shellH)
                return (false, false, 0);

            GetWindowThreadProcessId(hwnd, out uint rawPid);
            int pid = (int)rawPid;

            if (pid <= 4) return (false, false, 0);

            var (procName, procImagePath) = ResolvePidIdentityFast(pid);

            // An unnamed process counts as blacklisted, so without a custom-list match it can
            // never be a game.
            bool isSystemBlacklisted = string.IsNullOrWhiteSpace(procName) || NonGameProcessBlacklist.Contains(procName);
            bool isCustomList = IsInCustomGameList(procName);

            // 1. QUERY_USER_NOTIFICATION_STATE — authoritative shell "you're presenting
            //    something full-screen" latch.
            bool shellExclusive = false;
            bool shellPremium = false; // PRESENTATION_MODE / BUSY
            // A return value of 0 is S_OK; on any other result both shell flags stay false.
            if (SHQueryUserNotificationState(out var state) == 0)
            {
                shellExclusive = state == QUERY_USER_NOTIFICATION_STATE.QUNS_RUNNING_D3D_FULL_SCREEN;
                shellPremium = state == QUERY_USER_NOTIFICATION_STATE.QUNS_PRESENTATION_MODE
                               || state == QUERY_USER_NOTIFICATION_STATE.QUNS_BUSY;
            }

            // 2. Monitor fallback for "borderless fullscreen" windows that bypass D3D
            //    exclusive fullscreen but still cover the entire monitor.
            bool isPragmaticFullscreen = false;
            if (GetWindowRect(hwnd, out var rect))
            {
                var hMonitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
                var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
                if (hMonitor != IntPtr.Zero && GetMonitorInfo(hMonitor, ref mi))
                {
                    // A 2-pixel tolerance on each edge accepts windows sitting just inside the
                    // monitor bounds, and windows that overhang the monitor also qualify.
                    isPragmaticFullscreen =
                        rect.Left   <= mi.rcMonitor.Left   + 2 &&
                        rect.Top    <= mi.rcMonitor.Top    + 2 &&
                        rect.Right  >= mi.rcMonitor.Right  - 2 &&
                        rect.Bottom >= mi.rcMonitor.Bottom - 2;
                }
            }

            // 3. Name/path heuristic against the known game lists.
            bool isKnownGameProc = false;
            // Custom-list processes skip the heuristic because they already count as games below.
            if (!isSystemBlacklisted && !isCustomList)
            {
                if (KnownGameProcesses.Contains(procName) ||
                    procName.EndsWith("_x64", StringComparison.OrdinalIgnoreCase) ||
                    procName.EndsWith("_win64", StringComparison.OrdinalIgnoreCase) ||
                    IsKnownGameExecutablePath(procImagePath))
                {
                    isKnownGameProc = true;
                }
            }

            // Presentation mode, busy state and monitor-covering windows hide the overlay but do
            // not start gaming mode by themselves. Only the D3D fullscreen state, the known-game
            // heuristic or the custom list do that.
            bool exclusive = shellExclusive || shellPremium || isPragmaticFullscreen;

            // Session-wide "gaming": user-listed games, or non-blacklisted processes
            // that hold the D3D exclusive latch or match the known game heuristics.
            bool gaming = isCustomList || (!isSystemBlacklisted && (shellExclusive || isKnownGameProc));

            return (exclusive, gaming, pid);
        }
        catch
        {
            return (false, false, 0);
        }
    }

    /// <summary>
    /// Hiding fades opacity to 0 over 200 ms and adds WS_EX_TRANSPARENT. Showing removes that bit
    /// unless ghost mode still needs it, then fades back to 1.0, or to 0.1 in ghost mode, over 240
    /// ms.
    /// </summary>
    private void SetFullscreenHiddenState(bool hide, int fgPid = 0)
    {
        _isHiddenByFullscreen = hide;
        IsHiddenByFullscreen = hide;

        // The heavy producers gate on this single flag themselves.
        UpdateSystemMonitorVisibilityState();

        FullscreenStateChanged?.Invoke(hide);

        if (_cachedSelfHwnd == IntPtr.Zero)
            _cachedSelfHwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            
        IntPtr hwnd = _cachedSelfHwnd;

        if (hide)
        {
            // Hide the glow layers while the game has the screen
            SetGlowLayersVisible(false);

            SystemHelpers.TrimMemory(true);

            // The priority changes here also cover HideInFullscreen for a fullscreen window that
            // did not qualify as a game.
            SetSelfProcessLowPriority(true);
            BoostForegroundGamePriority(fgPid);
            
            if (hwnd != IntPtr.Zero)
            {
                long exStyle = GetExStyle(hwnd).ToInt64();
                SetExStyle(hwnd, new IntPtr(exStyle | WS_EX_TRANSPARENT));
            }
            BeginAnimation(OpacityProperty, new DoubleAnimation(0.0, TimeSpan.FromMilliseconds(200)));
        }
        else
        {
            // During an active gaming session the priorities stay changed after unhiding;
            // EvaluateFullscreenState undoes them when the session ends.
            if (!_isGamingModeActive)
            {
                RestoreBoostedGamePriority();
                SetSelfProcessLowPriority(false);
            }

            if (!_isGhostMode && hwnd != IntPtr.Zero)
            {
                long exStyle = GetExStyle(hwnd).ToInt64();
                SetExStyle(hwnd, new IntPtr(exStyle & ~WS_EX_TRANSPARENT));
            }
            double targetOpacity = _isGhostMode ? 0.1 : 1.0;
            BeginAnimation(OpacityProperty, new DoubleAnimation(targetOpacity, TimeSpan.FromMilliseconds(240)));
            OnGamingVisualStateChanged();
        }
    }

    // ▸ GLOBAL HOTKEYS AND GHOST MODE

    private void RegisterGlobalHotkeys()
    {
        const uint ModCtrlShiftNoRepeat = 0x4006;
        const uint ModAltShiftNoRepeat = 0x4005;
        const uint ModCtrlAltNoRepeat = 0x4003;

        var helper = new System.Windows.Interop.WindowInteropHelper(this);
        IntPtr handle = helper.Handle;
        // Nothing is registered, and no hook is added, before the window has a handle.
        if (handle == IntPtr.Zero) return;

        _hotkeyHwndSource = System.Windows.Interop.HwndSource.FromHwnd(handle);
        // The hook is added before the keys are registered, so WM_HOTKEY messages for these IDs
        // reach GlobalHotkeyWndProc.
        _hotkeyHwndSource?.AddHook(GlobalHotkeyWndProc);

        // ▸ 1. Screenshot hotkeys (Ctrl+Shift+S / Alt+Shift+S)
        RegisterHotKey(handle, HOTKEY_ID_SCREENSHOT_CTRL, ModCtrlShiftNoRepeat, VK_S);
        RegisterHotKey(handle, HOTKEY_ID_SCREENSHOT_ALT, ModAltShiftNoRepeat, VK_S);

        // ▸ 2. Video recording hotkeys (Ctrl+Shift+R / Alt+Shift+R)
        RegisterHotKey(handle, HOTKEY_ID_RECORD_CTRL, ModCtrlShiftNoRepeat, VK_R);
        RegisterHotKey(handle, HOTKEY_ID_RECORD_ALT, ModAltShiftNoRepeat, VK_R);

        RegisterHotKey(handle, HOTKEY_ID_VPN_TOGGLE, ModCtrlAltNoRepeat, VK_V);
        RegisterHotKey(handle, HOTKEY_ID_AUDIO_CYCLE, ModCtrlAltNoRepeat, VK_A);
        RegisterHotKey(handle, HOTKEY_ID_MIC_MUTE, ModCtrlAltNoRepeat, VK_M);
        RegisterHotKey(handle, HOTKEY_ID_VOICE_RECORD, ModCtrlAltNoRepeat, VK_D);
    }

    /// <summary>
    /// Unregisters the same eight IDs on the current handle, and removes the hook even when there
    /// is no handle.
    /// </summary>
    private void UnregisterGlobalHotkeys()
    {
        var helper = new System.Windows.Interop.WindowInteropHelper(this);
        if (helper.Handle != IntPtr.Zero)
        {
            UnregisterHotKey(helper.Handle, HOTKEY_ID_SCREENSHOT_CTRL);
            UnregisterHotKey(helper.Handle, HOTKEY_ID_SCREENSHOT_ALT);
            UnregisterHotKey(helper.Handle, HOTKEY_ID_RECORD_CTRL);
            UnregisterHotKey(helper.Handle, HOTKEY_ID_RECORD_ALT);
            UnregisterHotKey(helper.Handle, HOTKEY_ID_VPN_TOGGLE);
            UnregisterHotKey(helper.Handle, HOTKEY_ID_AUDIO_CYCLE);
            UnregisterHotKey(helper.Handle, HOTKEY_ID_MIC_MUTE);
            UnregisterHotKey(helper.Handle, HOTKEY_ID_VOICE_RECORD);
        }
        _hotkeyHwndSource?.RemoveHook(GlobalHotkeyWndProc);
        _hotkeyHwndSource = null;
    }

    /// <summary>
    /// Marks recognised IDs as handled and queues the work with Dispatcher.BeginInvoke so the hook
    /// returns at once. Unknown IDs and other messages pass through untouched, and the return value
    /// is always zero.
    /// </summary>
    private IntPtr GlobalHotkeyWndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY)
        {
            int id = (int)wParam.ToInt64();
            if (id == HOTKEY_ID_SCREENSHOT_CTRL || id == HOTKEY_ID_SCREENSHOT_ALT)
            {
                handled = true;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The recorder module is fetched or created when the key fires; a null result
                    // does nothing.
                    var rec = GetOrCreateRegisteredModule<RecorderModule>();
                    rec?.TriggerGlobalScreenshot();
                }));
            }
            else if (id == HOTKEY_ID_RECORD_CTRL || id == HOTKEY_ID_RECORD_ALT)
            {
                handled = true;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    var rec = GetOrCreateRegisteredModule<RecorderModule>();
                    rec?.TriggerGlobalRecording();
                }));
            }
            else if (id == HOTKEY_ID_VPN_TOGGLE)
            {
                handled = true;
                Dispatcher.BeginInvoke(new Action(HandleGlobalVpnToggleHotkey));
            }
            else if (id == HOTKEY_ID_AUDIO_CYCLE)
            {
                handled = true;
                Dispatcher.BeginInvoke(new Action(HandleGlobalAudioCycleHotkey));
            }
            else if (id == HOTKEY_ID_MIC_MUTE)
            {
                handled = true;
                Dispatcher.BeginInvoke(new Action(HandleGlobalMicMuteHotkey));
            }
            else if (id == HOTKEY_ID_VOICE_RECORD)
            {
                handled = true;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    var rec = GetOrCreateRegisteredModule<RecorderModule>();
                    rec?.TriggerGlobalVoiceRecording();
                }));
            }
        }
        return IntPtr.Zero;
    }

    private void HandleGlobalVpnToggleHotkey()
    {
        var vpnSvc = VpnManager.Instance;
        // With no active VPN node, the settings open on the vpn tab instead of a connection being
        // attempted.
        if (vpnSvc.GetActiveNode() == null)
        {
            OpenSettingsTab("vpn");
            TriggerLiveEvent("vpnnotconfigured" + LocalizationService.T("addvpnprofile"), LiveEventKind.Tertiary, 4);
            return;
        }

        // Either a connected or an active state counts as on, so the press turns the VPN off. The
        // banner is shown before the toggle starts.
        bool turningOff = vpnSvc.IsConnected || vpnSvc.IsActive;
        TriggerLiveEvent(turningOff ? "vpndisconnecting" + LocalizationService.T("tearingdown") : "vpnconnecting" + LocalizationService.T("establishingtunnel"), LiveEventKind.Tertiary, 3);

        // VpnToggleContext toggles and then reports the connect result in a banner.
        _ = System.Threading.Tasks.Task.Run(new VpnToggleContext { Vpn = vpnSvc, turningOff = turningOff, Owner = this }.ToggleAndReportAsync);
    }

    private void HandleGlobalAudioCycleHotkey()
    {
        try
        {
            // The volume watcher is repointed and the banner shown only when a device actually
            // changed and has a name; every exception is swallowed.
            var (switched, _, nextName, _) = AudioService.CycleDefaultOutputDevice();
            if (switched && !string.IsNullOrWhiteSpace(nextName))
            {
                RefreshVolumeWatcherEndpoint();
                TriggerLiveEvent("audiooutput" + nextName, LiveEventKind.Tertiary, 4);
            }
        }
        catch { }
    }

    private void HandleGlobalMicMuteHotkey()
    {
        try
        {
            using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
            // Acts on the default communications capture device and flips its current mute state;
            // both COM wrappers are disposed by the using declarations.
            using var device = enumerator.GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Capture, NAudio.CoreAudioApi.Role.Communications);
            bool newMute = !device.AudioEndpointVolume.Mute;
            device.AudioEndpointVolume.Mute = newMute;

            if (newMute)
            {
                TriggerLiveEvent("micmuted" + LocalizationService.T("sourcemuted"), LiveEventKind.Tertiary, 3);
            }
            else
            {
                TriggerLiveEvent("micunmuted" + LocalizationService.T("sourceactive"), LiveEventKind.Tertiary, 3);
            }
        }
        catch { }
    }

    // ▸ GHOST MODE

    private static IntPtr GetExStyle(IntPtr hwnd)
    {
        // IntPtr.Size picks the pointer-sized entry points in a 64-bit process and the 32-bit ones
        // otherwise.
        return IntPtr.Size == 8
            ? GetWindowLongPtr64(hwnd, GWL_EXSTYLE)
            : new IntPtr(GetWindowLong32(hwnd, GWL_EXSTYLE));
    }

    private static void SetExStyle(IntPtr hwnd, IntPtr value)
    {
        if (IntPtr.Size == 8)
            SetWindowLongPtr64(hwnd, GWL_EXSTYLE, value);
        else
            SetWindowLong32(hwnd, GWL_EXSTYLE, value.ToInt32());
    }

    /// <summary>
    /// Sets up the 15-second ghost timeout, re-anchoring on any size change, and right-click to
    /// enter ghost mode.
    /// </summary>
    public void InitializeClickAndGhostBehavior()
    {
        _ghostTimer = new DispatcherTimer() { Interval = TimeSpan.FromSeconds(15) };
        _ghostTimer.Tick += (_, _) => ExitGhostMode();

        SizeChanged += (_, e) =>
        {
            if (e.WidthChanged || e.HeightChanged)
            {
                ApplyAnchorPosition(false, null, null, null, 220);
            }
        };

        PreviewMouseRightButtonUp += OnPillPreviewRightClick;
    }

    private void OnPillPreviewMouteWheel(object sender, MouseWheelEventArgs e)
    {
        if (_isGhostMode || _isHiddenByFullscreen) return;

        // Wheel volume works only on the compact pill. A height over 65 DIPs, ghost mode or the
        // fullscreen-hidden state returns early and leaves the event unhandled.
        if ((ActualHeight > 0 ? ActualHeight : Height) > 65) return;

        // One notch of 120 becomes 1 and moves the volume by 2. Partial deltas such as 40 round to
        // zero and are forced to ±1, so every wheel event changes the volume.
        int delta = e.Delta / 120;
        if (delta == 0) delta = e.Delta > 0 ? 1 : -1;

        int newVol = AudioService.AdjustSystemVolume(delta * 2);
        if (newVol >= 0)
        {
            // A result below zero shows no banner. Otherwise 0 is muted, 1–34 low, 35–69 medium,
            // and 70 or more highspeaker.
            string state = newVol == 0 ? "muted" : newVol < 35 ? "low" : newVol < 70 ? "medium" : "highspeaker";
            TriggerLiveEvent(string.Format(LocalizationService.T("volume"), state, newVol), LiveEventKind.Tertiary, 2);
        }
        e.Handled = true;
    }

    private void OnPillPreviewRightClick(object sender, MouseButtonEventArgs e)
    {
        // Right-click enters ghost mode only from the collapsed, non-ghost pill; otherwise the
        // click is left for other handlers.
        if (_isGhostMode || _isExpanded) return;

        EnterGhostMode();
        e.Handled = true;
    }

    public void EnterGhostMode()
    {
        // Repeated calls while already ghosted do nothing, so they do not extend the timeout.
        if (_isGhostMode) return;
        _isGhostMode = true;

        var helper = new System.Windows.Interop.WindowInteropHelper(this);
        if (helper.Handle != IntPtr.Zero)
        {
            long exStyle = GetExStyle(helper.Handle).ToInt64();
            SetExStyle(helper.Handle, new IntPtr(exStyle | WS_EX_TRANSPARENT));
        }

        BeginAnimation(OpacityProperty, new DoubleAnimation(0.1, TimeSpan.FromMilliseconds(180)));

        // Stop followed by Start restarts the full 15-second countdown to ExitGhostMode.
        _ghostTimer?.Stop();
        _ghostTimer?.Start();
    }
}
