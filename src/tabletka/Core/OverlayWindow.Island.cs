/*
 * Animates the overlay island between its compact and expanded shapes, keeps a per-user Windows
 * Run registry value for autostart, and builds and caches the settings tab views. AnimateIsland
 * raises a generation counter on each call, so a completion handler from an interrupted animation
 * finds a newer generation and does nothing. Both branches end the same way: reset the scale,
 * reattach the glow resource, refresh hit-test bounds and restart the settle timer. Settings tabs
 * are cached by lowercase key and dropped when the UI language changes or on explicit
 * invalidation. The remaining helpers reapply tooltips and start or stop timers and the active
 * module as the window is shown or hidden.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using tabletka.Modules.Media;
using tabletka.Modules.News;
using tabletka.Modules.Torrents;
using tabletka.Services;

namespace tabletka.Core;

public partial class OverlayWindow
{
    /// <summary>
    /// Expanding snaps the container to its final size at once and grows the scale up to 1.
    /// Collapsing keeps the current size, shrinks the scale, and snaps to the target size only when
    /// the scale animation finishes.
    /// </summary>
    private void AnimateIsland(double targetWidth, double targetHeight, bool expanding = true)
    {
        // Notify pill-mode module that expand/collapse is starting
        NotifyPillExpanded(expanding);

        // Both Completed handlers capture this value and compare it with the field, so only the
        // most recent call finishes the cleanup.
        var animGen = ++_islandAnimGeneration;
        var anchor = ConfigService.Current.AnchorPoint;
        // Use the actual current size as the animation start frame so there is no
        // visible jump when a new animation interrupts one already in progress.
        var fromWidth  = IslandContainer.ActualWidth  > 0 ? IslandContainer.ActualWidth  : (expanding ? CompactWidth  : ExpandedWidth);
        var fromHeight = IslandContainer.ActualHeight > 0 ? IslandContainer.ActualHeight : (expanding ? CompactHeight : ExpandedHeight);

        // Clear any previous animations (from prior call or cancelled hide).
        // Without this, WPF animation system holds onto old animations and ignores new ones.
        IslandContainer.BeginAnimation(WidthProperty,  null);
        // Passing null removes the running animation, so the property falls back to its local
        // value before new animations or values are applied.
        IslandContainer.BeginAnimation(HeightProperty, null);
        IslandScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        IslandScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        ExpandedHost.BeginAnimation(UIElement.OpacityProperty, null);
        ExpandedScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        ExpandedScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        ExpandedSlide.BeginAnimation(TranslateTransform.YProperty, null);
        CompactHost.BeginAnimation(UIElement.OpacityProperty, null);

        _isIslandAnimating = true;

        SetGlowLayersVisible(false);
        // Detach the glow effects so the animation runs on an effect-free surface.
        // TryFindResource reattaches the effect once the animation completes.
        if (RootPillStack != null) RootPillStack.Effect = null;
        IslandContainer.Effect = null;

        // Expanding takes 180 ms and collapsing takes 135 ms.
        var duration = expanding ? TimeSpan.FromMilliseconds(180) : TimeSpan.FromMilliseconds(135);

        if (expanding)
        {
            // ── EXPANDING ──────────────────────────────────────────────────
            // Snap target size, then animate ScaleX/ScaleY from compact proportion → 1.
            IslandContainer.Width           = targetWidth;
            // The final size is set before the scale animation starts, so layout and anchoring are
            // already final while the scale makes it look as if the island grows.
            IslandContainer.Height          = targetHeight;
            IslandContainer.CornerRadius    = new CornerRadius(24);
            ApplyAnchorPosition(false, targetWidth, targetHeight);
            IslandContainer.RenderTransformOrigin = GetAnchorTransformOrigin(anchor);

            // Example: growing from 200 to 400 wide gives 0.5, which is clamped up to 0.58.
            // Growing from 40 to 300 high gives about 0.13, which is clamped to 0.22. A zero
            // target uses the fixed 0.75 and 0.35 instead.
            var fromScaleX    = targetWidth  > 0 ? Math.Clamp(fromWidth  / targetWidth,  0.58, 1.0)  : 0.75;
            var fromScaleY    = targetHeight > 0 ? Math.Clamp(fromHeight / targetHeight, 0.22, 1.0)  : 0.35;
            var scaleXAnim = new DoubleAnimation(fromScaleX, 1.0, duration) { EasingFunction = EaseOutCubic };
            var scaleYAnim = new DoubleAnimation(fromScaleY, 1.0, duration) { EasingFunction = EaseOutCubic };

            // Swap content and initialize opacity/scale for expanded state
            CompactHost.Visibility = Visibility.Collapsed;
            CompactHost.Opacity    = 0;
            ExpandedHost.Visibility = Visibility.Visible;
            ExpandedHost.Opacity   = 0;

            // The header and content follow a priority order: the volume overlay first, then open
            // settings, then the active module's expanded view.
            if (_isVolumeOverlayActive)
            {
                ExpandedHeader.Text = LocalizationService.T("volume");
            }
            else if (_isSettingsOpen)
            {
                SetGlowLayersVisible(false);
                ExpandedHeader.Text = LocalizationService.T("settings");
                RenderInlineSettings();
            }
            else
            {
                var reg = ActiveModuleReg;
                if (reg != null)
                {
                    ModuleContentPresenter.Content = WrapCardWithVersion(reg.GetOrCreate().ExpandedView);
                }
            }

            // After scale animation completes, clear animated values then set clean state
            scaleYAnim.Completed += (_, _) =>
            {
                // Returning when the island is no longer expanded leaves the cleanup to the
                // collapse that replaced this animation.
                if (animGen != _islandAnimGeneration || !_isExpanded) return;

                IslandScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                IslandScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                // Once the animation is removed, the local values decide the scale, so they are
                // set to exactly 1 to leave the island unscaled.
                IslandScale.ScaleX = 1.0;
                IslandScale.ScaleY = 1.0;

                // Re-add outer glow now that the scale animation is done
                IslandContainer.Effect = TryFindResource("IslandCardGlow") as System.Windows.Media.Effects.Effect;
                // Layout is updated before RefreshHitTestBounds, so the bounds are taken from the
                // final size rather than a scaled frame.
                IslandGrid?.UpdateLayout();
                RefreshHitTestBounds();
                _postAnimExpandingState = true;
                // Stopping before Start restarts the interval, so the settle tick comes one full
                // interval after the most recent animation to finish.
                _postAnimSettleTimer.Stop();
 
                _postAnimSettleTimer.Start();
            };

            // Apply scale animation (ScaleX animated first, ScaleY with callback)
            IslandScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleXAnim);
            IslandScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleYAnim);

            // Content appears after a short delay.
            var contentDelay = TimeSpan.FromMilliseconds(30);

            // The content fade starts 30 ms after the island scale and overlaps it, so the content
            // appears while the shape is still growing.
            var opacityAnim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150))
            {
                BeginTime       = contentDelay,
                EasingFunction  = EaseOutCubic
            };

            // Very subtle scale for content (from 0.97 to 1.0)
            var contentScaleAnim = new DoubleAnimation(0.97, 1.0, TimeSpan.FromMilliseconds(160))
            {
                BeginTime      = contentDelay,
                EasingFunction = EaseOutCubic
            };

            // Subtle slide up
            var slideAnim = new DoubleAnimation(IsBottomAnchor(anchor) ? 5 : -5, 0, TimeSpan.FromMilliseconds(160))
            {
                BeginTime      = contentDelay,
                EasingFunction = EaseOutCubic
            };

            ExpandedHost.BeginAnimation(OpacityProperty, opacityAnim);
            ExpandedScale.BeginAnimation(ScaleTransform.ScaleXProperty, contentScaleAnim);
            // One animation object drives both axes, so the content scales evenly.
            ExpandedScale.BeginAnimation(ScaleTransform.ScaleYProperty, contentScaleAnim);
            ExpandedSlide.BeginAnimation(TranslateTransform.YProperty, slideAnim);
        }
        else
        {
            // ── COLLAPSING ─────────────────────────────────────────────────
            // Hide content, then scale island from 1 → compact,
            // then switch to the new shape without sliding the pill edge.
            SetGlowLayersVisible(false);
            // The expanded content is reset to the same start values the expand branch animates
            // from (opacity 0, scale 0.97, no offset), so the next expansion starts from a known
            // state.
            ExpandedHost.Visibility = Visibility.Collapsed;
            ExpandedHost.Opacity    = 0;
            ExpandedScale.ScaleX    = 0.97;
            ExpandedScale.ScaleY    = 0.97;
            ExpandedSlide.Y         = 0;

            // Swap content to compact
            CompactHost.Visibility = Visibility.Hidden;
            CompactHost.Opacity    = 0;

            IslandContainer.RenderTransformOrigin = GetAnchorTransformOrigin(anchor);

            // Example: shrinking from 400 to 200 wide gives 0.5, clamped up to 0.58. The height
            // floor is 0.20. A zero starting size falls back to 0.68 and 0.25.
            var toScaleX    = fromWidth  > 0 ? Math.Clamp(targetWidth  / fromWidth,  0.58, 1.0) : 0.68;
            var toScaleY    = fromHeight > 0 ? Math.Clamp(targetHeight / fromHeight, 0.20, 1.0) : 0.25;
            var scaleXAnim = new DoubleAnimation(1.0, toScaleX, duration) { EasingFunction = EaseOutCubic };
            var scaleYAnim = new DoubleAnimation(1.0, toScaleY, duration) { EasingFunction = EaseOutCubic };

            scaleYAnim.Completed += (_, _) =>
            {
                // This is the reverse of the expand guard: if the island was expanded again
                // meanwhile, the newer expansion owns the state.
                if (animGen != _islandAnimGeneration || _isExpanded) return;

                IslandScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                IslandScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                IslandScale.ScaleX = 1.0;
                IslandScale.ScaleY = 1.0;

                // The container's real size changes only here, after the scale animation. Until
                // then the island is the expanded box drawn at a smaller scale.
                IslandContainer.Width = targetWidth;
                IslandContainer.Height = targetHeight;
                // Compact corners are 18 against 24 when expanded.
                IslandContainer.CornerRadius = new CornerRadius(18);
                ApplyAnchorPosition(false, targetWidth, targetHeight);

                CompactHost.Visibility = Visibility.Visible;
                var compactFadeAnim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(90)) { EasingFunction = EaseOutCubic };
                CompactHost.BeginAnimation(OpacityProperty, compactFadeAnim);
                
                // Reattach the outer glow now that the animation is done
                IslandContainer.Effect = TryFindResource("IslandCardGlow") as System.Windows.Media.Effects.Effect;

                IslandGrid?.UpdateLayout();
                RefreshHitTestBounds();
                _postAnimExpandingState = false;
                _postAnimSettleTimer.Stop();
 
                _postAnimSettleTimer.Start();
            };

            IslandScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleXAnim);
            IslandScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleYAnim);
        }
    }

    // ------------------------------------------------------------------ autostart

    private static bool IsAutoStartEnabled()
    {
        // The key is opened read-only. Autostart counts as enabled whenever the value exists,
        // whatever path it holds.
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", false);
        return key?.GetValue("tablatkaOverlay") != null;
    }

    private static string ResolveAutoStartExecutablePath()
    {
        try
        {
            // The executable next to the app base directory is preferred. After that comes the
            // current process path, and finally the bare file name.
            var baseDirCandidate = Path.Combine(AppContext.BaseDirectory, "tablatka.exe");
            if (File.Exists(baseDirCandidate))
                return baseDirCandidate;
        }
        catch { }

        return Environment.ProcessPath ?? "tablatka.exe";
    }

    private static void SetAutoStart(bool enabled)
    {
        try
        {
            // CreateSubKey opens the Run key if it exists or creates it, with write access.
            using var key = Microsoft.Win32.Registry.CurrentUser
                .CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
            if (key == null) return;

            if (enabled)
            {
                var exePath = ResolveAutoStartExecutablePath();
                // The path is quoted so a path containing spaces is read as a single command.
                key.SetValue("tablatkaOverlay", $"\"{exePath}\"");
            }
            else
            {
                // With throwOnMissingValue false, disabling autostart when no value exists does
                // nothing. Any registry error is swallowed by the catch and leaves the setting
                // unchanged.
                key.DeleteValue("tablatkaOverlay", throwOnMissingValue: false);
            }
        }
        catch { }
    }

    // ------------------------------------------------------------------ settings tabs

    internal (string key, string title)[] GetSettingsTabs() => new[]
    {
        ("modules", string.Format(LocalizationService.T("modules"), EnabledModuleCount, _allModules.Count)),
        ("vpn", LocalizationService.T("vpn")),
        ("bt", LocalizationService.T("bluetooth")),
        ("water", LocalizationService.T("water")),
        ("smoke", LocalizationService.T("smoke")),
        ("traffic", LocalizationService.T("traffic")),
        ("city", LocalizationService.T("news")),
        ("torr", LocalizationService.T("torrents")),
        ("rates", LocalizationService.T("rates")),
        ("relay", LocalizationService.T("relay")),
        ("system", LocalizationService.T("system"))
    };

    /// <summary>
    /// Clears every cached tab and records the current language, so the next lookup does not see a
    /// language change and clear the cache again.
    /// </summary>
    private void InvalidateLazySettingsTabCache()
    {
        _lazySettingsTabCache.Clear();
        _lazySettingsTabCacheLang = LocalizationService.CurrentLanguage;
    }

    /// <summary>
    /// Removes only the water tab, so the next request rebuilds it while the other tabs keep their
    /// cached views.
    /// </summary>
    internal void InvalidateWaterSettingsTabCache()
    {
        _lazySettingsTabCache.Remove("water");
    }

    /// <summary>
    /// A null or unknown key builds the modules view, and desktopMode affects only that view. The
    /// news panel's callback starts a geo-based refresh on the registered News module, if there is
    /// one, and discards the returned task.
    /// </summary>
    private UIElement CreateSettingsTabElement(string? tabKey, bool desktopMode = false)
    {
        return (tabKey ?? "modules").ToLowerInvariant() switch
        {
            "vpn" => BuildVpnSettingsView(),
            "bt" => BuildBluetoothSettingsView(),
            "water" => BuildWaterSettingsView(),
            "smoke" => BuildSmokeSettingsView(),
            "traffic" => BuildTrafficSettingsView(),
            "city" => tabletka.Modules.News.NewsModule.BuildCitySettingsPanel(() => _ = GetRegisteredModuleInstance<tabletka.Modules.News.NewsModule>()?.ForceRefreshByGeoAsync()),
            "torr" => tabletka.Modules.Torrents.TorrentsModule.BuildTorrentSettingsPanel(),
            "rates" => tabletka.Modules.CryptoRates.CryptoRatesModule.BuildRatesSettingsPanel(),
            "relay" => BuildRelaySettingsView(),
            "system" => BuildSystemSettingsView(),
            _ => BuildModulesSettingsView(desktopMode)
        };
    }

    private UIElement GetOrCreateSettingsTabView(string? tabKey)
    {
        // Keys are normalized: blank becomes "modules" and any other key is trimmed and
        // lowercased, so " VPN " and "vpn" share one cache entry.
        var key = string.IsNullOrWhiteSpace(tabKey) ? "modules" : tabKey.Trim().ToLowerInvariant();
        var currentLanguage = LocalizationService.CurrentLanguage ?? string.Empty;

        // Cached views hold text in the old language, so a language change drops them all before
        // the lookup. A null language is compared as an empty string.
        if (!string.Equals(_lazySettingsTabCacheLang, currentLanguage, StringComparison.OrdinalIgnoreCase))
        {
            _lazySettingsTabCache.Clear();
            _lazySettingsTabCacheLang = currentLanguage;
        }

        if (!_lazySettingsTabCache.TryGetValue(key, out var content) || content == null)
        {
            content = CreateSettingsTabElement(key);
            _lazySettingsTabCache[key] = content;
        }

        // A WPF element can have only one logical parent. The cached view is detached from the
        // ContentControl that last hosted it, so the caller can place it again without WPF
        // rejecting it.
        if (LogicalTreeHelper.GetParent(content) is ContentControl parent && ReferenceEquals(parent.Content, content))
        {
            parent.Content = null;
        }

        return content;
    }

    internal UIElement BuildSettingsTabContent(string tabKey)
    {
        return GetOrCreateSettingsTabView(tabKey);
    }

    internal UIElement BuildFreshSettingsTabContent(string tabKey)
    {
        // Skips the cache and always builds a new view in desktop mode, so a separate window never
        // shares an element with the inline settings.
        return CreateSettingsTabElement(tabKey, desktopMode: true);
    }

    internal (int enabled, int total) GetModulesCountSummary()
    {
        return (EnabledModuleCount, _allModules.Count);
    }

    /// <summary>Drops the cached settings tabs and rebuilds the inline settings UI when it is open.</summary>
    internal void RefreshInlineSettingsIfOpen()
    {
        InvalidateLazySettingsTabCache();

        if (_isSettingsOpen)
            RenderInlineSettings();
    }

    private void RefreshAllSettingsViews()
    {
        // Rebuilds the inline settings when they are open and asks every open TraySettingsWindow
        // to redraw its current tab.
        InvalidateLazySettingsTabCache();

        if (_isSettingsOpen)
            RenderInlineSettings();

        foreach (Window window in System.Windows.Application.Current.Windows)
        {
            if (window is TraySettingsWindow settingsWindow)
                settingsWindow.RefreshCurrentTab();
        }
    }

    /// <summary>
    /// Each control is checked for null, and any exception is swallowed, so a partly built window
    /// is not broken by a language switch.
    /// </summary>
    private void ApplyOverlayLocalization()
    {
        try
        {
            if (CompactNextTrackBtn != null)
                CompactNextTrackBtn.ToolTip = LocalizationService.T("next_track");

            if (SettingsBtn != null)
                SettingsBtn.ToolTip = LocalizationService.T("settings");

            // This sets the header to the island title, replacing any volume or settings header
            // set during expansion.
            if (ExpandedHeader != null)
                ExpandedHeader.Text = LocalizationService.T("island");

            if (PinBtn != null)
                PinBtn.ToolTip = LocalizationService.T("pin_off");

            if (HideBtn != null)
                HideBtn.ToolTip = LocalizationService.T("hide_overlay");

            if (CloseBtn != null)
                CloseBtn.ToolTip = LocalizationService.T("exit_app");
        }
        catch { }
    }

    internal void RefreshSettingsView()
    {
        try
        {
            // Overlay tooltips are applied first, then the general localization, then the anchor
            // position is recomputed.
            ApplyOverlayLocalization();
            ApplyLocalization();
            ApplyAnchorPosition(false);
        }
        catch { }
    }

    private void SyncModuleTimersWithWindowState()
    {
        try
        {
            // A hidden or minimized window stops the topmost watchdog and deactivates the active
            // module. Otherwise both are started again.
            if (!IsVisible || WindowState == WindowState.Minimized)
            {
                _topmostWatchdog.Stop();
                ActiveModuleInstance?.OnDeactivate();
            }
            else
            {
                _topmostWatchdog.Start();
                ActiveModuleInstance?.OnActivate();
            }
        }
        catch { }
    }

    /// <summary>
    /// Drops the page dots, stops the compact notice timer and removes the glow effects while the
    /// overlay is hidden. The island glow stays when the island is expanded.
    /// </summary>
    private void TrimTransientUiOnHide()
    {
        try
        {
            PageDotsPanel?.Children.Clear();
            _compactNoticeTimer?.Stop();

            if (RootPillStack != null)
                RootPillStack.Effect = null;

            // The island glow is removed only when collapsed, so an expanded island keeps the glow
            // its expand animation reattached.
            if (IslandContainer != null && !_isExpanded)
                IslandContainer.Effect = null;
        }
        catch { }
    }
}
