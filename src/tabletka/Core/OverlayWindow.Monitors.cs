using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using tabletka.Services;

namespace tabletka.Core
{
    public partial class OverlayWindow : Window
    {
        /// <summary>
        /// Every connected display in enumeration order, numbered from 1, with its rectangles in
        /// pixels and its effective DPI scale.
        /// </summary>
        private static List<ConnectedMonitorInfo> EnumerateConnectedMonitors()
        {
            var result = new List<ConnectedMonitorInfo>();
            try
            {
                var state = new MonitorEnumState { raw = new List<(nint, MONITORINFOEX)>() };
                EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, state.OnMonitorEnumerated, IntPtr.Zero);

                foreach (var (handle, info) in state.raw)
                {
                    double scaleX = 1.0;
                    double scaleY = 1.0;
                    if (GetDpiForMonitor(handle, MDT_EFFECTIVE_DPI, out uint dpiX, out uint dpiY) == 0 && dpiX > 0 && dpiY > 0)
                    {
                        scaleX = dpiX / 96.0;
                        scaleY = dpiY / 96.0;
                    }

                    result.Add(new ConnectedMonitorInfo(
                        handle,
                        info.szDevice ?? string.Empty,
                        result.Count + 1,
                        (info.dwFlags & MONITORINFOF_PRIMARY) != 0,
                        info.rcMonitor.Right - info.rcMonitor.Left,
                        info.rcMonitor.Bottom - info.rcMonitor.Top,
                        info.rcMonitor,
                        info.rcWork,
                        scaleX,
                        scaleY));
                }
            }
            catch
            {
                // Without the native calls the caller falls back to the primary screen.
            }

            return result;
        }

        /// <summary>
        /// The display the island belongs on: the one under the cursor when following the cursor,
        /// the saved display when one is selected, and in manual mode the display it is already
        /// on. Falls back to the primary display; null when no display could be read.
        /// </summary>
        private ConnectedMonitorInfo? ResolveTargetMonitor()
        {
            var monitors = EnumerateConnectedMonitors();
            if (monitors.Count == 0)
            {
                return null;
            }

            IntPtr wanted = IntPtr.Zero;
            switch (ConfigService.Current.MonitorMode)
            {
                case MonitorMode.FollowCursorDisplay:
                    // An expanded island stays on its display until it collapses.
                    wanted = _isExpanded && _activeMonitorHandle != IntPtr.Zero ? _activeMonitorHandle : GetCursorMonitorHandle();
                    break;

                case MonitorMode.SelectedDisplay:
                    foreach (var m in monitors)
                    {
                        if (string.Equals(m.DeviceName, ConfigService.Current.TargetMonitorDeviceName, StringComparison.OrdinalIgnoreCase))
                        {
                            return m;
                        }
                    }
                    break;

                default:
                    wanted = _activeMonitorHandle;
                    if (wanted == IntPtr.Zero)
                    {
                        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                        if (hwnd != IntPtr.Zero)
                        {
                            wanted = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
                        }
                    }
                    break;
            }

            ConnectedMonitorInfo? primary = null;
            foreach (var m in monitors)
            {
                if (wanted != IntPtr.Zero && m.Handle == wanted)
                {
                    return m;
                }
                if (m.IsPrimary)
                {
                    primary ??= m;
                }
            }

            return primary ?? monitors[0];
        }

        private static IntPtr GetCursorMonitorHandle()
        {
            return GetCursorPos(out var point) ? MonitorFromPoint(point, MONITOR_DEFAULTTOPRIMARY) : IntPtr.Zero;
        }

        /// <summary>
        /// Work area and full area of the island's display in DIPs, both relative to the
        /// display's top-left corner.
        /// </summary>
        private (Rect Work, Rect Monitor) GetCurrentMonitorRectsInDip()
        {
            var m = ResolveTargetMonitor();
            if (m == null)
            {
                return (SystemParameters.WorkArea, new Rect(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight));
            }

            var monitor = new Rect(0, 0, m.WidthPx / m.ScaleX, m.HeightPx / m.ScaleY);
            var work = new Rect(
                (m.WorkRect.Left - m.MonitorRect.Left) / m.ScaleX,
                (m.WorkRect.Top - m.MonitorRect.Top) / m.ScaleY,
                (m.WorkRect.Right - m.WorkRect.Left) / m.ScaleX,
                (m.WorkRect.Bottom - m.WorkRect.Top) / m.ScaleY);
            return (work, monitor);
        }

        /// <summary>
        /// Runs the cursor-follow check while the monitor mode follows the cursor. Each tick moves
        /// the compact, visible island to the display under the cursor when that display changed.
        /// </summary>
        internal void UpdateCursorFollowTimerState()
        {
            if (ConfigService.Current.MonitorMode != MonitorMode.FollowCursorDisplay)
            {
                _cursorFollowTimer?.Stop();
                return;
            }

            if (_cursorFollowTimer == null)
            {
                _cursorFollowTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(450) };
                _cursorFollowTimer.Tick += (_, _) =>
                {
                    if (ConfigService.Current.MonitorMode != MonitorMode.FollowCursorDisplay)
                    {
                        _cursorFollowTimer.Stop();
                        return;
                    }

                    // An expanded island or one under the pointer stays where it is.
                    if (!IsVisible || _isExpanded || _isHiddenByFullscreen || IslandContainer.IsMouseOver || SubPillContainer.IsMouseOver)
                    {
                        return;
                    }

                    IntPtr cursorMonitor = GetCursorMonitorHandle();
                    if (cursorMonitor != IntPtr.Zero && cursorMonitor != _activeMonitorHandle)
                    {
                        HopToMonitorSmoothly();
                    }
                };
            }

            if (!_cursorFollowTimer.IsEnabled)
            {
                _cursorFollowTimer.Start();
            }
        }

        /// <summary>
        /// Moves the island to its target display behind a short fade, so it does not jump
        /// visibly; a hidden or ghosted window is placed directly.
        /// </summary>
        internal void HopToMonitorSmoothly()
        {
            if (!IsVisible || _isHiddenByFullscreen || _isGhostMode)
            {
                ApplyAnchorPosition(false);
                return;
            }

            var fadeOut = new DoubleAnimation(0.0, TimeSpan.FromMilliseconds(90));
            fadeOut.Completed += (_, _) =>
            {
                ApplyAnchorPosition(false);
                if (_isHiddenByFullscreen || _isGhostMode)
                {
                    return;
                }
                BeginAnimation(OpacityProperty, new DoubleAnimation(1.0, TimeSpan.FromMilliseconds(140)) { EasingFunction = EaseOutCubic });
            };
            BeginAnimation(OpacityProperty, fadeOut);
        }

        /// <summary>
        /// A DPI change (the window crossed onto a display with another scale) refreshes the
        /// cached scale and hit-test bounds and anchors the island again, unless the move came
        /// from the island's own placement. The display-follow check starts with the window.
        /// </summary>
        private void InitializeDpiAwareness()
        {
            Loaded += (_, _) => UpdateCursorFollowTimerState();
            DpiChanged += (_, _) =>
            {
                RefreshCachedDpi();
                RefreshHitTestBounds();
                if (!_suppressDpiReanchor)
                {
                    ApplyAnchorPosition(false);
                }
            };
        }
    }
}
