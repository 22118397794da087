/*
 * Builds the version footer around module cards, keeps the page badge and letter pager in step
 * with the active module, and handles hover, keyboard, middle-click, wheel and drag input on the
 * island and its sub-pill. Mouse-enter handlers stop the island's timers, and mouse-leave handlers
 * restart the hover-leave timer through ScheduleCollapseCheck. ExecuteCollapseIfEligible decides
 * whether CollapseIslandToCompact may run. CollapseIslandToCompact and HideToTray share one
 * teardown sequence; the second also snaps the layout, deactivates the module and hides the
 * window. The methods share _isExpanded, _currentIndex, _pinnedIndex and _enabledModules.
 */
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using App.Services;
using tabletka.Core;
using tabletka.Models;
using tabletka.Modules.FileShelf;
using tabletka.Modules.Media;
using tabletka.Services;
using UiStrings = Resources.UiStrings;

namespace tabletka.Core
{
    public partial class OverlayWindow : Window
    {
        /// <summary>
        /// Returns the content inside a two-row Grid: the card fills the star row and a clickable
        /// version footer sits in the auto row. Null content yields an empty Grid.
        /// </summary>
        UIElement WrapCardWithVersion(UIElement content)
        {
            if (content == null)
            {
                return new Grid();
            }

            // A Grid already tagged with the marker from UiStrings.hlx() is returned unchanged, so
            // wrapping twice never nests a second footer.
            if (content is Grid grid && grid.Tag?.ToString() == UiStrings.hlx())
            {
                return grid;
            }

            // A WPF element can have only one logical parent, so the content is detached from a
            // Panel, ContentControl or Border before being added to the wrapper. Adding it while
            // still attached would throw.
            if (content is FrameworkElement contentElement && contentElement.Parent is Panel parentPanel)
            {
                parentPanel.Children.Remove(contentElement);
            }
            else if (content is FrameworkElement contentElementForContentControl && contentElementForContentControl.Parent is ContentControl parentContentControl)
            {
                parentContentControl.Content = null;
            }
            else if (content is FrameworkElement contentElementForBorder && contentElementForBorder.Parent is Border border)
            {
                border.Child = null;
            }

            Grid wrapper = new Grid();
            wrapper.Tag = UiStrings.hlx();
            wrapper.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            wrapper.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            if (content != null)
            {
                Grid.SetRow(content, 0);
            }
            wrapper.Children.Add(content);

            // Evaluates to false when there is no current package as well as when HasUpdate is
            // false.
            bool updateAvailable = UpdateManager.CurrentPackage?.HasUpdate == true;

            StackPanel versionPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 10, 4),
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent
            };

            // The alert dot is added only when an update is available. Its tooltip formats the
            // localized text with the package version.
            if (updateAvailable)
            {
                Ellipse dot = new Ellipse
                {
                    Width = 7,
                    Height = 7,
                    Fill = UpdateAlertDotBrush,
                    Margin = new Thickness(0, 0, 5, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = string.Format(LocalizationService.T(UiStrings.hly()), UpdateManager.CurrentPackage?.Version)
                };
                versionPanel.Children.Add(dot);
            }

            // The tooltip shows the available version when an update exists; otherwise it shows
            // the current version text from UiStrings.gco().
            TextBlock version = new TextBlock
            {
                Text = UiStrings.gco(),
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                FontFamily = VersionTextFont,
                Foreground = CreateWindowsAccentGradient(184d),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = updateAvailable
                    ? string.Format(LocalizationService.T(UiStrings.hma()), UpdateManager.CurrentPackage?.Version)
                    : string.Format(LocalizationService.T(UiStrings.hlz()), UiStrings.gco())
            };
            versionPanel.Children.Add(version);

            // Marking the click handled keeps it from reaching the island's own mouse handlers
            // before the update dialog opens.
            versionPanel.MouseLeftButtonDown += (_, args) =>
            {
                args.Handled = true;
                UpdateHelper.ShowUpdateDialog(this);
            };
            // The high Z-index keeps the footer above any card content that reaches into the
            // bottom row.
            Panel.SetZIndex(versionPanel, 999);
            Grid.SetRow(versionPanel, 1);
            wrapper.Children.Add(versionPanel);

            return wrapper;
        }

        /// <summary>
        /// Refreshes the next-track button, the badge text and the letter pager from _currentIndex,
        /// _pinnedIndex and the enabled module count.
        /// </summary>
        void UpdateBadgeAndDots()
        {
            int totalModules = _enabledModules.Count;
            if (CompactNextTrackBtn != null)
            {
                // The next-track button is visible only while the media module is the active one.
                bool showNext = IsActiveModuleType<MediaModule>();
                CompactNextTrackBtn.Visibility = showNext
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            // With no enabled modules the pager is emptied and the badge shows fixed text.
            // Returning here also avoids the modulo by zero below.
            if (totalModules <= 0)
            {
                PageDotsPanel.Children.Clear();
                BadgeText.Text = UiStrings.hmb();
                return;
            }

            // Wraps any index into 0..total-1, including negatives. For example, _currentIndex -1
            // with 4 modules gives ((-1 % 4) + 4) % 4 = 3.
            int normalized = ((_currentIndex % totalModules) + totalModules) % totalModules;
            // A different prefix marks the badge when the pinned module is the one being shown.
            string prefix = _pinnedIndex >= 0 && _pinnedIndex == normalized
                ? UiStrings.hmc()
                : UiStrings.fxa();
            // Yields the prefix, then the one-based position, a separator and the total. Index 2
            // of 5 modules shows 3 and 5.
            BadgeText.Text = prefix + (normalized + 1) + UiStrings.glx() + totalModules;

            string pagerWord = BuildTabletkaPagerWord(totalModules);
            // Spreads modules over the pager word's letters. With 8 letters and 3 modules, module
            // 2 lights letter floor(2 × 8 / 3) = 5. The result is clamped into the word, and is -1
            // when the word is empty.
            int activeLetterIndex = pagerWord.Length > 0 ? Math.Clamp((int)Math.Floor(normalized * (pagerWord.Length / (double)totalModules)), 0, pagerWord.Length - 1) : -1;
            int pinnedLetterIndex = _pinnedIndex >= 0 && _pinnedIndex < totalModules && pagerWord.Length > 0
                ? Math.Clamp((int)Math.Floor(_pinnedIndex * (pagerWord.Length / (double)totalModules)), 0, pagerWord.Length - 1)
                : -1;
            LinearGradientBrush activeBrush = CreateWindowsAccentGradient(255d);
            string tabletkaPagerTooltipFormat = LocalizationService.T(UiStrings.hmd());
            // Existing letter Borders are reused: extras are removed from the end and missing ones
            // are appended. Each element's event handlers are therefore attached only once.
            while (PageDotsPanel.Children.Count > pagerWord.Length)
            {
                PageDotsPanel.Children.RemoveAt(PageDotsPanel.Children.Count - 1);
            }
            while (PageDotsPanel.Children.Count < pagerWord.Length)
            {
                // The same PagerDotState object is captured by the handlers below and stored in
                // Tag. The update loop then changes the state the handlers read without rewiring
                // them.
                PagerDotState dotState = new PagerDotState();
                TextBlock glyph = new TextBlock
                {
                    FontFamily = PagerDisplayFont,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };

                Border dot = new Border
                {
                    Child = glyph,
                    Tag = dotState,
                    Background = Brushes.Transparent,
                    Padding = new Thickness(2, 0, 2, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Cursor = Cursors.Hand
                };
                // Hover recolouring applies only to inactive letters. On leave, an inactive letter
                // returns to the pinned or idle brush.
                dot.MouseEnter += (_, _) =>
                {
                    if (!dotState.IsActive)
                    {
                        glyph.Foreground = PagerHoverBrush;
                    }
                };
                dot.MouseLeave += (_, _) =>
                {
                    if (!dotState.IsActive)
                    {
                        glyph.Foreground = dotState.IsPinned ? PagerPinnedBrush : PagerIdleBrush;
                    }
                };
                dot.MouseLeftButtonUp += (_, args) =>
                {
                    // Clicks are ignored while collapsed and during the first 220 ms after
                    // expanding. A click landing at the moment of expansion therefore does not
                    // also switch modules.
                    if (!_isExpanded || (DateTime.UtcNow - _expandedAtUtc).TotalMilliseconds < 220)
                    {
                        return;
                    }

                    args.Handled = true;
                    SwitchToModule(dotState.MappedModuleIndex, true);
                };
                PageDotsPanel.Children.Add(dot);
            }

            // Restyles every letter from the freshly computed active and pinned indices.
            for (int i = 0; i < pagerWord.Length; i++)
            {
                bool isActive = i == activeLetterIndex;
                // When the active and pinned letters coincide, the active styling wins.
                bool isPinnedLetter = !isActive && i == pinnedLetterIndex;
                // Maps a letter back to a module for clicks and tooltips. With 8 letters and 3
                // modules, letter 6 maps to floor(6 × 3 / 8) = 2, clamped to the last module.
                int mappedModuleIndex = Math.Clamp((int)Math.Floor(i * (totalModules / (double)pagerWord.Length)), 0, totalModules - 1);
                char letter = pagerWord[i];
                // Children that are not the expected Border, TextBlock and state triple are
                // skipped rather than rebuilt.
                if (PageDotsPanel.Children[i] is not Border dot || dot.Child is not TextBlock glyph || dot.Tag is not PagerDotState dotState)
                {
                    continue;
                }

                dotState.MappedModuleIndex = mappedModuleIndex;
                dotState.IsActive = isActive;
                dotState.IsPinned = isPinnedLetter;
                // The active letter is shown uppercase, larger and extra-bold; all other letters
                // are lowercase.
                glyph.Text = isActive ? char.ToUpperInvariant(letter).ToString() : char.ToLowerInvariant(letter).ToString();
                glyph.FontSize = isActive ? 14.0 : 11.0;
                glyph.FontWeight = isActive ? FontWeights.ExtraBold : isPinnedLetter ? FontWeights.Bold : FontWeights.SemiBold;
                glyph.Foreground = isActive ? activeBrush : isPinnedLetter ? PagerPinnedBrush : PagerIdleBrush;
                dot.ToolTip = string.Format(tabletkaPagerTooltipFormat, _enabledModules[mappedModuleIndex].GetDisplayName());
            }
        }

        /// <summary>
        /// While the pointer is over the island, every timer that could collapse it, return it to
        /// the pinned module or hide the volume HUD is stopped.
        /// </summary>
        void Island_MouseEnter(object sender, MouseEventArgs e)
        {
            _hoverLeaveCollapseTimer.Stop();
            _autoCollapseTimer.Stop();
            _pinnedReturnTimer.Stop();
            _volumeHudHideTimer.Stop();
            _trackTempReturnTimer.Stop();
        }

        /// <summary>
        /// Leaving the island restarts the delayed collapse check. In follow-cursor monitor mode,
        /// the cursor-follow timer update is queued at ApplicationIdle so it runs after pending
        /// input and layout work.
        /// </summary>
        void Island_MouseLeave(object sender, MouseEventArgs e)
        {
            ScheduleCollapseCheck();
            if (ConfigService.Current.MonitorMode == MonitorMode.FollowCursorDisplay)
            {
                Dispatcher.BeginInvoke(new Action(UpdateCursorFollowTimerState), DispatcherPriority.ApplicationIdle);
            }
        }

        /// <summary>
        /// Mirrors the island's enter handler. Moving from the island onto the sub-pill thus
        /// cancels the collapse timer that the island's leave just started.
        /// </summary>
        void SubPill_MouseEnter(object sender, MouseEventArgs e)
        {
            _hoverLeaveCollapseTimer.Stop();
            _autoCollapseTimer.Stop();
            _pinnedReturnTimer.Stop();
            _volumeHudHideTimer.Stop();
            _trackTempReturnTimer.Stop();
        }

        void SubPill_MouseLeave(object sender, MouseEventArgs e)
        {
            ScheduleCollapseCheck();
            if (ConfigService.Current.MonitorMode == MonitorMode.FollowCursorDisplay)
            {
                Dispatcher.BeginInvoke(new Action(UpdateCursorFollowTimerState), DispatcherPriority.ApplicationIdle);
            }
        }

        /// <summary>
        /// Collapses without checking eligibility. It clears focus and topmost (only once a window
        /// handle exists), closes the sub-pill, volume HUD and settings, and clears _isExpanded
        /// before animating to compact size.
        /// </summary>
        void CollapseIslandToCompact()
        {
            _hoverLeaveCollapseTimer.Stop();
            Keyboard.ClearFocus();
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd != IntPtr.Zero)
            {
                IdleDetector.SetTopmostNoActivate(hwnd, false);
            }
            HideSubPill();
            DetachVolumeHud();
            _volumeHudHideTimer.Stop();
            _isSettingsOpen = false;
            UpdateSettingsButtonVisual();
            _isExpanded = false;
            AnimateIsland(CompactWidth, CompactHeight, false);
            // Runs after the collapse so that a pinned module can be restored once the island is
            // compact.
            StartPinnedReturnIfNeeded();
        }

        /// <summary>
        /// Without forceClearFocus, stopping then starting the timer restarts its full countdown on
        /// every leave. With it, the eligibility check runs immediately and ignores text-box focus.
        /// </summary>
        void ScheduleCollapseCheck(bool forceClearFocus = false)
        {
            if (forceClearFocus)
            {
                _hoverLeaveCollapseTimer.Stop();
                ExecuteCollapseIfEligible(forceClearFocus: true);
                return;
            }

            _hoverLeaveCollapseTimer.Stop();
            _hoverLeaveCollapseTimer.Start();
        }

        /// <summary>
        /// Collapse is blocked when the island is not expanded or is kept expanded, when the
        /// pointer is over the island or sub-pill, when its context menu is open, or when a text
        /// box inside the island has focus. The focus condition is skipped when forced.
        /// </summary>
        void ExecuteCollapseIfEligible(bool forceClearFocus)
        {
            if (!_isExpanded || _keepExpanded)
            {
                return;
            }

            if (IslandContainer.IsMouseOver || SubPillContainer.IsMouseOver)
            {
                return;
            }

            if (IslandContainer.ContextMenu?.IsOpen == true)
            {
                return;
            }

            if (!forceClearFocus && Keyboard.FocusedElement is TextBoxBase && IslandContainer.IsKeyboardFocusWithin)
            {
                return;
            }

            CollapseIslandToCompact();
        }

        /// <summary>
        /// Keys are handled only while expanded. Escape closes one layer per press, in this order:
        /// text-box focus, sub-pill, settings, then the island itself.
        /// </summary>
        void OnOverlayPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!_isExpanded)
            {
                return;
            }

            bool keyboardFocusInTextBox = Keyboard.FocusedElement is TextBoxBase;
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                if (keyboardFocusInTextBox)
                {
                    Keyboard.ClearFocus();
                    EnableKeyboardInput(false);
                    return;
                }

                if (IsSubPillOpen)
                {
                    HideSubPill();
                    return;
                }

                if (_isSettingsOpen)
                {
                    RestoreCurrentModuleView();
                    return;
                }

                CollapseIslandToCompact();
                return;
            }

            // Arrow keys switch modules only with no modifiers, more than one module, and no text
            // box, settings page or volume overlay in use.
            if (!keyboardFocusInTextBox
                && !_isSettingsOpen
                && !_isVolumeOverlayActive
                && _enabledModules.Count > 1
                && Keyboard.Modifiers == ModifierKeys.None)
            {
                if (e.Key == Key.Left)
                {
                    e.Handled = true;
                    SwitchToModule(_currentIndex - 1, persist: true);
                    return;
                }
                if (e.Key == Key.Right)
                {
                    e.Handled = true;
                    SwitchToModule(_currentIndex + 1, persist: true);
                }
            }
        }

        /// <summary>
        /// Middle-click does nothing in ghost mode. It toggles the pin while expanded, and while
        /// compact it toggles media playback if the media module can be obtained.
        /// </summary>
        void OnIslandMiddleMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Middle || _isGhostMode)
            {
                return;
            }

            e.Handled = true;

            if (_isExpanded)
            {
                TogglePin_Click(this, new RoutedEventArgs());
                return;
            }

            if (GetOrCreateRegisteredModule<MediaModule>() is MediaModule media)
            {
                media.TriggerTogglePlayPause();
            }
        }

        /// <summary>
        /// The wheel switches modules unless the volume overlay or ghost mode is active, there is
        /// at most one module, or the delta is zero.
        /// </summary>
        void Island_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (_isVolumeOverlayActive || _isGhostMode)
            {
                return;
            }

            if (_enabledModules.Count <= 1 || e.Delta == 0)
            {
                return;
            }

            // Walks up from the wheel source. Any ancestor tagged with the marker from
            // UiStrings.hjn() opts the whole subtree out of module switching.
            if (e.OriginalSource is DependencyObject wheelSource)
            {
                for (DependencyObject cursor = wheelSource; cursor != null; cursor = VisualTreeHelper.GetParent(cursor))
                {
                    if (cursor is FrameworkElement candidateElement && Equals(candidateElement.Tag, UiStrings.hjn()))
                    {
                        return;
                    }

                    if (!_isExpanded)
                    {
                        continue;
                    }

                    // While expanded, a visible ScrollViewer with real scroll range keeps the
                    // wheel if it can still move in that direction, using a 0.5 tolerance. At
                    // VerticalOffset 0 with a positive delta there is no room upward, so the
                    // modules switch.
                    if (cursor is not ScrollViewer scrollViewer || !scrollViewer.IsVisible || scrollViewer.ScrollableHeight <= 0.5)
                    {
                        continue;
                    }

                    bool hasUpSpace = e.Delta > 0 && scrollViewer.VerticalOffset > 0.5;
                    bool hasDownSpace = e.Delta < 0 && scrollViewer.VerticalOffset < scrollViewer.ScrollableHeight - 0.5;
                    if (hasUpSpace || hasDownSpace)
                    {
                        return;
                    }
                }
            }

            // A negative delta (wheel down) moves to the previous index and a positive delta moves
            // to the next.
            int direction = e.Delta < 0 ? -1 : 1;
            SwitchToModule(_currentIndex + direction, persist: true);
            e.Handled = true;
        }

        /// <summary>
        /// Drag enter and drop are forwarded to the file shelf module only while the module key
        /// from UiStrings.hme() is enabled.
        /// </summary>
        void Island_DragEnter(object sender, DragEventArgs e)
        {
            if (!IsModuleKeyEnabled(UiStrings.hme()))
            {
                return;
            }

            GetOrCreateRegisteredModule<FileShelfModule>()?.HandleExternalDragEnter(e);
        }

        void Island_Drop(object sender, DragEventArgs e)
        {
            if (!IsModuleKeyEnabled(UiStrings.hme()))
            {
                return;
            }

            GetOrCreateRegisteredModule<FileShelfModule>()?.HandleExternalDrop(e);
        }

        /// <summary>
        /// Runs the same teardown as a collapse but sets compact size, corner radius and position
        /// directly without animating. It then stops the topmost watchdog, deactivates the active
        /// module, trims transient UI and hides the window.
        /// </summary>
        public void HideToTray()
        {
            _hoverLeaveCollapseTimer.Stop();
            _postAnimSettleTimer.Stop();
            Keyboard.ClearFocus();
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd != IntPtr.Zero)
            {
                IdleDetector.SetTopmostNoActivate(hwnd, false);
            }
            HideSubPill();
            DetachVolumeHud();
            _volumeHudHideTimer.Stop();
            _isSettingsOpen = false;
            UpdateSettingsButtonVisual();
            _isExpanded = false;
            NotifyPillExpanded(false);
            SetGlowLayersVisible(false);
            ExpandedHost.Visibility = Visibility.Collapsed;
            ExpandedHost.Opacity = 0;
            CompactHost.Visibility = Visibility.Visible;
            IslandContainer.Width = CompactWidth;
            IslandContainer.Height = CompactHeight;
            IslandContainer.CornerRadius = new CornerRadius(18);
            ApplyAnchorPosition(false, CompactWidth, CompactHeight, null, 220);
            _topmostWatchdog.Stop();
            ActiveModuleInstance?.OnDeactivate();

            TrimTransientUiOnHide();
            Hide();
            SystemHelpers.TrimMemory(false);
        }

        void HideToTray_Click(object sender, RoutedEventArgs e)
        {
            HideToTray();
        }

        /// <summary>
        /// Removes the window-procedure hook and saves config first. All timers are stopped before
        /// the audio objects and modules are disposed, so no tick handler runs against disposed
        /// state before shutdown.
        /// </summary>
        void CloseApp_Click(object sender, RoutedEventArgs e)
        {
            _hwndSource?.RemoveHook(WndProc);
            ConfigService.Save();
            _hoverLeaveCollapseTimer.Stop();
            _postAnimSettleTimer.Stop();
            _topmostWatchdog.Stop();
            _autoCollapseTimer.Stop();
            _pinnedReturnTimer.Stop();
            _volumeHudHideTimer.Stop();
            _trackTempReturnTimer.Stop();

            _volDev?.Dispose();
            _volEnum?.Dispose();
            DisposeCreatedModules();

            App.ShutdownApplication();
        }
    }
}
