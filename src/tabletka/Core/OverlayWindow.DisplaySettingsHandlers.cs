/*
 * Builds and wires the overlay window's display-settings panel: anchor and update-channel buttons,
 * custom-game chips, file and folder pickers, glow-preset and audio-glow highlighting, and a
 * memory-usage readout, plus mouse handling for the volume HUD. Each small handler class holds one
 * target value and a back reference (Panel to the builder, Owner to the window), so that each
 * button runs with its own value. Most handlers follow the same order: change
 * ConfigService.Current, call ConfigService.Save, then ask the owner window to re-evaluate or
 * refresh, so views read the saved state. The volume handler keeps its state in fields on the
 * owner window (_lastVol, _lastMute, _lastManualVolumeUtc, _isDraggingVolumeHud) and updates the
 * HUD before it writes to the audio endpoint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using tabletka.Models;
using tabletka.Services;
using App.Services;
using Resources;

namespace tabletka.Core
{
    public partial class OverlayWindow : Window
    {
        private sealed partial class DisplaySettingsBuilder
        {
            /// <summary>
            /// The button's colours and weight are fixed once, at creation, from whether pt equals
            /// the saved AnchorPoint. The highlight moves only when the panel is rebuilt, which the
            /// click handler causes through RefreshAllSettingsViews.
            /// </summary>
            internal Button CreateAnchorButton(AnchorPosition pt, string lbl, string tip, double fontSize = 8.5)
            {
                // A separate handler object per button holds pt, so each button's Click writes its
                // own anchor rather than a value shared across buttons.
                AnchorSelectHandler handler = new AnchorSelectHandler();
                handler.Panel = this;
                bool isActive = ConfigService.Current.AnchorPoint == pt;
                handler.targetPt = pt;

                Button button = new Button
                {
                    Content = lbl,
                    ToolTip = tip,
                    FontSize = fontSize,
                    Padding = new Thickness(4, 1, 4, 1),
                    Margin = new Thickness(1.5, 2, 1.5, 2),
                    Cursor = Cursors.Hand
                };

                Brush background;
                if (isActive)
                {
                    background = CreateWindowsAccentGradient(255);
                }
                else
                {
                    // The inactive fill has alpha 34 of 255, roughly 13% opaque, which keeps it a
                    // faint tint over whatever is behind the panel.
                    background = new SolidColorBrush(Color.FromArgb(34, 226, 232, 240));
                }

                button.Background = background;
                // Dark text is paired with the full-alpha accent gradient on the active button,
                // and light grey text with the faint inactive fill.
                button.Foreground = isActive
                    ? new SolidColorBrush(Color.FromRgb(9, 10, 14))
                    : new SolidColorBrush(Color.FromRgb(203, 213, 225));
                button.FontWeight = isActive ? FontWeights.Bold : FontWeights.Normal;
                // A click stores pt, zeroes the horizontal offset, saves, re-applies the window
                // position and refreshes the views (see AnchorSelectHandler).
                button.Click += handler.HandleAnchorSelect;
                return button;
            }

            /// <summary>
            /// Clears HideInFullscreen and saves before re-evaluating, so EvaluateFullscreenState
            /// sees the new setting at once.
            /// </summary>
            internal void HandleShowInFullscreen(object sender, RoutedEventArgs e)
            {
                ConfigService.Current.HideInFullscreen = false;
                ConfigService.Save();
                Owner.EvaluateFullscreenState();
            }

            /// <summary>
            /// EnableGameGlow and DisableGameGlow differ only in the flag they write. Both save
            /// before notifying the owner, so OnGamingVisualStateChanged reads the persisted value.
            /// </summary>
            internal void EnableGameGlow(object sender, RoutedEventArgs e)
            {
                ConfigService.Current.EnableGameModeGlow = true;
                ConfigService.Save();
                Owner.OnGamingVisualStateChanged();
            }

            internal void DisableGameGlow(object sender, RoutedEventArgs e)
            {
                ConfigService.Current.EnableGameModeGlow = false;
                ConfigService.Save();
                Owner.OnGamingVisualStateChanged();
            }

            /// <summary>
            /// When no preset is saved, the preset from UiStrings.gxy() counts as active. Codes are
            /// compared ignoring case, so a stored "Abc" still highlights the border keyed "abc".
            /// The active border gets white at thickness 2 and the others a dim grey (alpha 68) at
            /// thickness 1.
            /// </summary>
            internal void UpdateGlowPresetHighlights()
            {
                string activePreset = ConfigService.Current.GameModeGlowPreset ?? UiStrings.gxy();
                foreach (var (code, border) in presetBorders)
                {
                    bool isActive = string.Equals(code, activePreset, StringComparison.OrdinalIgnoreCase);
                    border.BorderBrush = isActive ? Brushes.White : GetFrozenBrush(68, 148, 163, 184);
                    border.BorderThickness = new Thickness(isActive ? 2.0 : 1.0);
                }
            }

            /// <summary>
            /// Focus gain turns the owner's keyboard input on and focus loss turns it off. The two
            /// handlers need to be attached to the same elements, or input can be left switched on.
            /// </summary>
            internal void OnKeyboardFocusGained(object sender, KeyboardFocusChangedEventArgs e)
            {
                Owner.EnableKeyboardInput(true);
            }

            internal void OnKeyboardFocusLost(object sender, KeyboardFocusChangedEventArgs e)
            {
                Owner.EnableKeyboardInput(false);
            }

            /// <summary>
            /// Discards every chip and rebuilds all of them from CustomGameProcesses. A null list
            /// is replaced by a new empty list stored back into the config, so later adds and
            /// removes have a list to work on. The chip area collapses when there are no entries.
            /// </summary>
            internal void RebuildCustomGameChips()
            {
                customGamesChips.Children.Clear();
                AppConfig config = ConfigService.Current;
                List<string> games = config.CustomGameProcesses ?? (config.CustomGameProcesses = new List<string>());
                customGamesChips.Visibility = games.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

                // Iterates over a ToList copy, so the live list can change during the loop without
                // breaking the enumeration.
                foreach (string game in games.ToList())
                {
                    CustomGameEntryHandler entry = new CustomGameEntryHandler();
                    entry.Panel = this;
                    entry.gameEntry = game;
                    // UiStrings.hdr() is appended for display only when the entry does not already
                    // end with it, compared ignoring case. Entries stored with or without it
                    // therefore display the same way.
                    string displayName = entry.gameEntry.EndsWith(UiStrings.hdr(), StringComparison.OrdinalIgnoreCase)
                        ? entry.gameEntry
                        : entry.gameEntry + UiStrings.hdr();

                    Border chip = new Border
                    {
                        Background = new SolidColorBrush(Color.FromArgb(34, 56, 189, 248)),
                        CornerRadius = new CornerRadius(6),
                        Padding = new Thickness(6, 1.5, 4, 1.5),
                        Margin = new Thickness(0, 0, 4, 4)
                    };

                    StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
                    row.Children.Add(new TextBlock
                    {
                        Text = displayName,
                        Foreground = new SolidColorBrush(Color.FromRgb(224, 242, 254)),
                        FontSize = 9.5,
                        FontWeight = FontWeights.SemiBold,
                        VerticalAlignment = VerticalAlignment.Center
                    });

                    Button removeButton = new Button
                    {
                        Content = UiStrings.gvc(),
                        Background = Brushes.Transparent,
                        Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                        BorderThickness = new Thickness(0),
                        Padding = new Thickness(3, 0, 1, 0),
                        FontSize = 10,
                        FontWeight = FontWeights.Bold,
                        VerticalAlignment = VerticalAlignment.Center,
                        Cursor = Cursors.Hand
                    };
                    // Each remove button has its own CustomGameEntryHandler holding the exact
                    // stored string, so a click removes that entry and not the text in the input
                    // box.
                    removeButton.Click += entry.RemoveEntry;
                    row.Children.Add(removeButton);

                    chip.Child = row;
                    customGamesChips.Children.Add(chip);
                }
            }

            /// <summary>
            /// Normalizes the raw input through NormalizeGameProcessEntry and compares it against
            /// every stored entry, each normalized the same way and matched ignoring case. A new
            /// entry is stored as the normalized text plus UiStrings.hdr().
            /// </summary>
            internal void AddCustomGame(string rawInput)
            {
                string normalized = NormalizeGameProcessEntry(rawInput);
                if (string.IsNullOrWhiteSpace(normalized))
                {
                    // A blank result leaves the input box text in place, so the user can see what
                    // was rejected.
                    return;
                }

                AppConfig config = ConfigService.Current;
                List<string> games = config.CustomGameProcesses ?? (config.CustomGameProcesses = new List<string>());
                if (!games.Any(x => string.Equals(NormalizeGameProcessEntry(x), normalized, StringComparison.OrdinalIgnoreCase)))
                {
                    // Save, the chip rebuild and the fullscreen re-check run only when something
                    // was added. A duplicate causes no write.
                    games.Add(normalized + UiStrings.hdr());
                    ConfigService.Save();
                    RebuildCustomGameChips();
                    Owner.EvaluateFullscreenState();
                }

                // Cleared on both the added and the duplicate path, but not after the blank-input
                // return above.
                customGameInput.Text = string.Empty;
            }

            internal void OnAddCustomGameClick(object sender, RoutedEventArgs e)
            {
                AddCustomGame(customGameInput.Text);
            }

            internal void OnRemoveCustomGameClick(object sender, RoutedEventArgs e)
            {
                // Removes the game named in the input box, matched the way AddCustomGame finds
                // duplicates, then saves and refreshes like a chip's own remove button.
                string normalized = NormalizeGameProcessEntry(customGameInput.Text);
                // With a null list the ?. skips removal, but Save and the refreshes below still
                // run.
                ConfigService.Current.CustomGameProcesses?.RemoveAll(x => string.Equals(NormalizeGameProcessEntry(x), normalized, StringComparison.OrdinalIgnoreCase));
                ConfigService.Save();
                RebuildCustomGameChips();
                Owner.EvaluateFullscreenState();
                customGameInput.Text = string.Empty;
            }

            internal void OnCustomGameKeyDown(object sender, KeyEventArgs e)
            {
                if (e.Key == Key.Enter)
                {
                    // Marking Enter handled stops it from routing further, so it only adds the
                    // game.
                    e.Handled = true;
                    AddCustomGame(customGameInput.Text);
                }
            }

            /// <summary>
            /// Only a confirmed dialog with a non-blank path adds anything. The full file path goes
            /// to AddCustomGame for normalization. Any exception from the dialog or the add is
            /// swallowed with no message.
            /// </summary>
            internal void BrowseForGameExecutable(object sender, RoutedEventArgs e)
            {
                try
                {
                    Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog
                    {
                        Filter = UiStrings.kpm(),
                        Title = LocalizationService.T(UiStrings.hio())
                    };

                    // ShowDialog returns bool?, so comparing with true treats both cancel (false)
                    // and null as "do nothing".
                    if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.FileName))
                    {
                        AddCustomGame(dialog.FileName);
                    }
                }
                catch { }
            }

            /// <summary>
            /// Turns live events off in the saved config, not only the one on screen, and then
            /// dismisses the visible event.
            /// </summary>
            internal void DismissLiveEventClick(object sender, RoutedEventArgs e)
            {
                ConfigService.Current.EnableLiveEvents = false;
                ConfigService.Save();
                Owner.DismissLiveEvent();
            }

            /// <summary>
            /// Three looks: active beta (amber fill at alpha 56, amber text, amber border at alpha
            /// 136), active non-beta (near-white fill, dark text) and inactive (fill at alpha 20,
            /// light text). The amber border needs both active and isBetaStyle.
            /// </summary>
            internal Button CreateUpdateChannelButton(string label, string code, bool active, bool isBetaStyle)
            {
                UpdateChannelHandler handler = new UpdateChannelHandler();
                handler.Panel = this;
                handler.code = code;

                Button button = new Button
                {
                    Content = label,
                    Padding = new Thickness(8, 2.5, 8, 2.5),
                    Margin = new Thickness(4, 0, 0, 0),
                    FontSize = 9.5,
                    FontWeight = active ? FontWeights.Bold : FontWeights.SemiBold,
                    Cursor = Cursors.Hand
                };

                button.Background = active
                    ? isBetaStyle
                        ? new SolidColorBrush(Color.FromArgb(56, 245, 158, 11))
                        : new SolidColorBrush(Color.FromRgb(248, 250, 252))
                    : new SolidColorBrush(Color.FromArgb(20, 226, 232, 240));
                button.Foreground = active
                    ? isBetaStyle
                        ? new SolidColorBrush(Color.FromRgb(251, 191, 36))
                        : new SolidColorBrush(Color.FromRgb(9, 10, 14))
                    : new SolidColorBrush(Color.FromRgb(203, 213, 225));
                button.BorderBrush = active && isBetaStyle
                    ? new SolidColorBrush(Color.FromArgb(136, 245, 158, 11))
                    : new SolidColorBrush(Color.FromArgb(34, 148, 163, 184));
                // A click stores code as UpdateChannel, saves, calls
                // App.NotifyUpdateChannelChanged, then refreshes all views.
                button.Click += handler.ApplyUpdateChannel;
                return button;
            }

            /// <summary>
            /// The dialog opens at the current MediaStorageRouter.BaseDirectory. On OK the chosen
            /// path is written in sequence to the config, to a file beside the executable, to a
            /// file under LocalApplicationData and to two registry values. All these writes share
            /// one try, so a failure stops the steps after it while earlier writes stay.
            /// </summary>
            internal void BrowseDownloadFolder(object sender, RoutedEventArgs e)
            {
                System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog
                {
                    Description = LocalizationService.T(UiStrings.kpn()),
                    SelectedPath = MediaStorageRouter.BaseDirectory,
                    UseDescriptionForTitle = true
                };

                // The FolderBrowserDialog is a disposable WinForms component, so the using block
                // releases it even if a step inside throws.
                using (fbd)
                {
                    if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(fbd.SelectedPath))
                    {
                        // Example: " D:\Games\Clips\ " trims to "D:\Games\Clips\" and then to
                        // "D:\Games\Clips", so the stored path has no trailing backslash.
                        string selectedPath = fbd.SelectedPath.Trim().TrimEnd('\\');

                        try
                        {
                            // CreateDirectory also creates missing parent folders and does nothing
                            // when the folder already exists, so choosing an existing folder
                            // passes this step.
                            System.IO.Directory.CreateDirectory(selectedPath);

                            ConfigService.Current.DownloadBaseDirectory = selectedPath;
                            ConfigService.Save();

                            // The file named by UiStrings.hch() in the application's base
                            // directory receives the path followed by a newline.
                            System.IO.File.WriteAllText(System.IO.Path.Combine(System.AppContext.BaseDirectory, UiStrings.hch()), selectedPath + System.Environment.NewLine);

                            string localAppDataDir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), UiStrings.hci(), UiStrings.fuy());
                            // The folder is created first because File.WriteAllText does not
                            // create missing directories.
                            System.IO.Directory.CreateDirectory(localAppDataDir);
                            System.IO.File.WriteAllText(System.IO.Path.Combine(localAppDataDir, UiStrings.hch()), selectedPath + System.Environment.NewLine);

                            // CreateSubKey opens the key if it exists and creates it otherwise.
                            // The ?. guards a null return, and the same path is stored under two
                            // value names.
                            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(UiStrings.hcj()))
                            {
                                key?.SetValue(UiStrings.hck(), selectedPath);
                                key?.SetValue(UiStrings.fxa(), selectedPath);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed step is reported in a banner, shown even with live events
                            // off since it answers the user's own choice.
                            Owner.TriggerLiveEvent(LocalizationService.T("system.location") + ": " + ex.Message, LiveEventKind.Critical, 4, true);
                        }

                        // Runs after both success and failure, so the views show whatever the
                        // steps above managed to save.
                        Owner.RefreshAllSettingsViews();
                    }
                }
            }

            /// <summary>
            /// The saved mode, or UiStrings.gxv() when null, is trimmed and lower-cased before an
            /// ordinal == compare. A key in glowModeButtons therefore matches only if it is already
            /// trimmed and lower-case.
            /// </summary>
            internal void UpdateAudioGlowButtons()
            {
                string activeMode = (ConfigService.Current.AudioGlowMode ?? UiStrings.gxv()).Trim().ToLowerInvariant();
                foreach (var (mode, btn) in glowModeButtons)
                {
                    bool isActive = mode == activeMode;
                    btn.Background = isActive ? HeaderActiveBgBrush : TabIdleBgBrush;
                    btn.Foreground = isActive ? HeaderActiveFgBrush : TabIdleFgBrush;
                    btn.BorderBrush = isActive ? Brushes.White : TabIdleBorderBrush;
                    btn.FontWeight = isActive ? FontWeights.Bold : FontWeights.SemiBold;
                }
            }

            /// <summary>
            /// Reads the current auto-start state and sets its opposite, then refreshes so every
            /// view shows the new state.
            /// </summary>
            internal void ToggleAutoStart(object sender, RoutedEventArgs e)
            {
                SetAutoStart(!IsAutoStartEnabled());
                Owner.RefreshAllSettingsViews();
            }

            /// <summary>
            /// Uses the SystemHelpers value unless it is 0.1 MB or less. In that case it falls back
            /// to WorkingSet64 / 1048576 (bytes to MiB): 73,400,320 bytes gives 70.0, which lands
            /// in the second band (55 to under 85). Any exception shows the fixed UiStrings.kpt()
            /// text instead.
            /// </summary>
            internal void RefreshResourceUsage()
            {
                try
                {
                    double wsMb = SystemHelpers.GetWorkingSetMegabytes();
                    if (wsMb <= 0.1)
                    {
                        // The Process object is disposed right after one read of the working set.
                        using (System.Diagnostics.Process proc = System.Diagnostics.Process.GetCurrentProcess())
                        {
                            wsMb = proc.WorkingSet64 / 1048576.0;
                        }
                    }

                    string rating;
                    // The bands are under 55, under 85, under 120 and 120 or more. Each bound is
                    // exclusive, so exactly 85.0 falls in the third band.
                    if (wsMb < 55.0)
                    {
                        rating = LocalizationService.T(UiStrings.kpo());
                    }
                    else if (wsMb < 85.0)
                    {
                        rating = LocalizationService.T(UiStrings.kpp());
                    }
                    else if (wsMb < 120.0)
                    {
                        rating = LocalizationService.T(UiStrings.kpq());
                    }
                    else
                    {
                        rating = LocalizationService.T(UiStrings.kpr());
                    }

                    // The format string from UiStrings.kps() receives the megabyte value as
                    // argument 0 and the rating as argument 1.
                    consumeVal.Text = string.Format(LocalizationService.T(UiStrings.kps()), wsMb, rating);
                }
                catch
                {
                    consumeVal.Text = LocalizationService.T(UiStrings.kpt());
                }
            }

            /// <summary>
            /// Trims memory first, so the readout that follows shows the working set after the
            /// trim.
            /// </summary>
            internal void OnResourceUsageClick(object sender, MouseButtonEventArgs e)
            {
                SystemHelpers.TrimMemory(true);
                RefreshResourceUsage();
            }
        }

        /// <summary>
        /// Runs whatever config change onClick holds, then saves, updates the cursor-follow timer,
        /// moves to the right monitor and refreshes, in that order. onClick must be set, or the
        /// call throws before Save.
        /// </summary>
        private sealed class ClickActionHandler
        {
            public Action onClick;
            public DisplaySettingsBuilder Panel;

            internal void HandleClick(object sender, RoutedEventArgs e)
            {
                onClick();
                ConfigService.Save();
                Panel.Owner.UpdateCursorFollowTimerState();
                Panel.Owner.HopToMonitorSmoothly();
                Panel.Owner.RefreshAllSettingsViews();
            }
        }

        private sealed class AudioGlowModeHandler
        {
            public string targetMode;
            public DisplaySettingsBuilder Panel;

            /// <summary>
            /// Saves the mode, re-highlights the mode buttons and notifies the owner, then flashes
            /// once in the mode's top and bottom colours. The palette's third value is ignored.
            /// </summary>
            internal void ApplyAudioGlowMode(object sender, RoutedEventArgs e)
            {
                ConfigService.Current.AudioGlowMode = targetMode;
                ConfigService.Save();
                Panel.UpdateAudioGlowButtons();
                Panel.Owner.OnAudioGlowModeChanged();

                var (topColor, bottomColor, _) = Panel.Owner.GetAudioGlowPalette(targetMode);
                Panel.Owner.TriggerSingleFlash(topColor, bottomColor, false);
            }
        }

        /// <summary>
        /// ApplyTargetMonitor changes the config and the window's active monitor handle only. It
        /// calls neither Save nor any refresh, so those have to follow wherever it is used.
        /// </summary>
        private sealed class MonitorOptionHandler
        {
            public ConnectedMonitorInfo targetMon;
            public DisplaySettingsBuilder Panel;

            internal void ApplyTargetMonitor()
            {
                ConfigService.Current.MonitorMode = MonitorMode.SelectedDisplay;
                // The device name goes into the saved config, while the handle is stored only in
                // the window field for the running session.
                ConfigService.Current.TargetMonitorDeviceName = targetMon.DeviceName;
                Panel.Owner._activeMonitorHandle = targetMon.Handle;
            }
        }

        /// <summary>
        /// Performs the same steps as AnchorSelectHandler. HorizontalOffsetRatio is reset to 0.0 so
        /// no earlier offset carries over to the new anchor, and the reset happens before Save so
        /// that both values are persisted together.
        /// </summary>
        private sealed class AnchorButtonContext
        {
            public AnchorPosition Anchor;
            public DisplaySettingsBuilder Panel;

            internal void HandleAnchorReset(object sender, RoutedEventArgs e)
            {
                ConfigService.Current.AnchorPoint = Anchor;
                ConfigService.Current.HorizontalOffsetRatio = 0.0;
                ConfigService.Save();
                Panel.Owner.ApplyAnchorPosition(true, null, null, null, 220);
                Panel.Owner.RefreshAllSettingsViews();
            }
        }

        private sealed class AnchorSelectHandler
        {
            public AnchorPosition targetPt;
            public DisplaySettingsBuilder Panel;

            internal void HandleAnchorSelect(object sender, RoutedEventArgs e)
            {
                ConfigService.Current.AnchorPoint = targetPt;
                ConfigService.Current.HorizontalOffsetRatio = 0.0;
                ConfigService.Save();
                Panel.Owner.ApplyAnchorPosition(true, null, null, null, 220);
                Panel.Owner.RefreshAllSettingsViews();
            }
        }

        private sealed class GlowPresetHandler
        {
            public string targetPreset;
            public DisplaySettingsBuilder Panel;

            /// <summary>
            /// Subscribed to a mouse-button event rather than Click. Setting Handled stops parent
            /// elements from reacting to the same press. The preset is saved and highlighted before
            /// the preview flash and the state notification.
            /// </summary>
            internal void ApplyGlowPreset(object sender, MouseButtonEventArgs e)
            {
                e.Handled = true;
                ConfigService.Current.GameModeGlowPreset = targetPreset;
                ConfigService.Save();
                Panel.UpdateGlowPresetHighlights();

                // GetGameGlowPalette is called without an instance from this nested class, so it
                // is a static member of OverlayWindow.
                var (topColor, bottomColor, _) = GetGameGlowPalette(targetPreset);
                Panel.Owner.TriggerSingleFlash(topColor, bottomColor, false);
                Panel.Owner.OnGamingVisualStateChanged();
            }
        }

        private sealed class CustomGameEntryHandler
        {
            /// <summary>
            /// Holds the entry exactly as stored, before any display suffix is added, so the match
            /// below finds the config item.
            /// </summary>
            public string gameEntry;
            public DisplaySettingsBuilder Panel;
            public Predicate<string> CachedMatcher;

            internal void RemoveEntry(object sender, RoutedEventArgs e)
            {
                // The predicate delegate is built on the first click and reused after that.
                CachedMatcher ??= MatchesItem;
                // RemoveAll drops every entry equal to gameEntry ignoring case, so entries that
                // differ only by case all go in one click.
                ConfigService.Current.CustomGameProcesses.RemoveAll(CachedMatcher);
                ConfigService.Save();
                Panel.RebuildCustomGameChips();
                Panel.Owner.EvaluateFullscreenState();
            }

            internal bool MatchesItem(string x)
            {
                return string.Equals(x, gameEntry, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class UpdateChannelHandler
        {
            public string code;
            public DisplaySettingsBuilder Panel;

            /// <summary>
            /// Writes the channel code and saves before notifying App, so the notified code sees
            /// the new channel.
            /// </summary>
            internal void ApplyUpdateChannel(object sender, RoutedEventArgs e)
            {
                ConfigService.Current.UpdateChannel = code;
                ConfigService.Save();
                App.NotifyUpdateChannelChanged();
                Panel.Owner.RefreshAllSettingsViews();
            }
        }

        private sealed class LanguageButtonHandler
        {
            public string targetCode;
            public DisplaySettingsBuilder Panel;

            /// <summary>
            /// Calls no ConfigService.Save itself. It sets the language through LocalizationService
            /// and then refreshes every settings view.
            /// </summary>
            internal void ApplyLanguage(object sender, RoutedEventArgs e)
            {
                LocalizationService.SetLanguage(targetCode);
                Panel.Owner.RefreshAllSettingsViews();
            }
        }

        private sealed partial class MouseWheelHandler
        {
            /// <summary>
            /// The fields prefixed c and big hold two parallel sets of volume controls.
            /// UpdateVolumeVisuals writes the same state to both sets, and each set has its own
            /// track mouse handlers.
            /// </summary>
            public TextBlock cIcon;
            public TextBlock cPct;
            public Border cTrackFill;
            public ColumnDefinition cFillCol;
            public ColumnDefinition cEmptyCol;
            public TextBlock bigTitle;
            public TextBlock bigPct;
            public Border bigTrackFill;
            public ColumnDefinition bigFillCol;
            public ColumnDefinition bigEmptyCol;
            public ColumnDefinition thumbLeftCol;
            public ColumnDefinition thumbRightCol;
            public Border bigThumb;
            /// <summary>
            /// Used as the baseline volume only when Owner._lastVol is negative.
            /// </summary>
            public float currentScalar;
            public Grid cTrack;
            public Border cTrackBg;
            public Grid bigTrack;
            public Border bigTrackBg;
            public OverlayWindow Owner;

            /// <summary>
            /// The HUD draws the fill from 0 when muted, while the percent still comes from the
            /// scalar. Icons: muted or 0% uses hej, under 45% uses heh, otherwise heg. Fill and
            /// empty columns are star widths of fill and 1 − fill, and the empty side is floored at
            /// 0.0001 so it never gets a zero weight.
            /// </summary>
            internal void UpdateVolumeVisuals(float scalar, bool isMuted)
            {
                scalar = Math.Clamp(scalar, 0f, 1f);
                float fill = isMuted ? 0f : scalar;
                // Math.Round uses banker's rounding: 0.666 becomes 67, while 0.125 gives 12.5,
                // which rounds to 12.
                int percent = (int)Math.Round(scalar * 100f);
                string icon = isMuted || percent == 0
                    ? UiStrings.hej()
                    : percent < 45 ? UiStrings.heh() : UiStrings.heg();

                Brush accent;
                if (isMuted)
                {
                    accent = new SolidColorBrush(Color.FromRgb(251, 113, 133));
                }
                else
                {
                    accent = CreateWindowsAccentGradient(255);
                }

                cIcon.Text = icon;
                cPct.Text = isMuted ? UiStrings.jye() : $"{percent}{UiStrings.gtd()}";
                cTrackFill.Background = accent;
                cFillCol.Width = new GridLength(fill, GridUnitType.Star);
                cEmptyCol.Width = new GridLength(Math.Max(0.0001, 1.0 - fill), GridUnitType.Star);

                bigTitle.Text = string.Format(LocalizationService.T(UiStrings.kpu()), icon);
                bigPct.Text = isMuted ? UiStrings.jye() : $"{percent}{UiStrings.gtd()}";
                bigPct.Foreground = accent;
                bigTrackFill.Background = accent;
                bigFillCol.Width = new GridLength(fill, GridUnitType.Star);
                bigEmptyCol.Width = new GridLength(Math.Max(0.0001, 1.0 - fill), GridUnitType.Star);
                thumbLeftCol.Width = new GridLength(fill, GridUnitType.Star);
                thumbRightCol.Width = new GridLength(Math.Max(0.0001, 1.0 - fill), GridUnitType.Star);
                // The thumb's right margin is −16 below 2% fill, −2 above 97% and −9 in between.
                // At 0.5 fill it is −9.
                bigThumb.Margin = new Thickness(0, 0, fill < 0.02f ? -16 : fill > 0.97f ? -2 : -9, 0);

                // Stop then Start restarts the countdown, so the HUD hides only after a full
                // interval with no further updates.
                Owner._volumeHudHideTimer.Stop();
                Owner._volumeHudHideTimer.Start();
            }

            /// <summary>
            /// Clamps first (1.03 becomes 1.0), records the time, level and unmuted state on the
            /// owner, and redraws before touching the device. The HUD therefore responds even if
            /// the device call throws; those exceptions are swallowed.
            /// </summary>
            internal void SetVolumeScalar(float scalar)
            {
                scalar = Math.Clamp(scalar, 0f, 1f);
                Owner._lastManualVolumeUtc = DateTime.UtcNow;
                Owner._lastVol = scalar;
                Owner._lastMute = false;
                UpdateVolumeVisuals(scalar, false);

                try
                {
                    if (Owner._volDev != null)
                    {
                        // The device is unmuted before the level is set, since a level change
                        // alone would leave it silent.
                        if (Owner._volDev.AudioEndpointVolume.Mute)
                        {
                            Owner._volDev.AudioEndpointVolume.Mute = false;
                        }

                        Owner._volDev.AudioEndpointVolume.MasterVolumeLevelScalar = scalar;
                    }
                }
                catch { }
            }

            /// <summary>
            /// With no device nothing happens, not even a redraw. Otherwise it flips the device's
            /// mute and redraws with the device's current level.
            /// </summary>
            internal void ToggleMute()
            {
                try
                {
                    if (Owner._volDev == null)
                    {
                        return;
                    }

                    Owner._lastManualVolumeUtc = DateTime.UtcNow;
                    bool muted = !Owner._volDev.AudioEndpointVolume.Mute;
                    Owner._volDev.AudioEndpointVolume.Mute = muted;
                    Owner._lastMute = muted;
                    UpdateVolumeVisuals(Owner._volDev.AudioEndpointVolume.MasterVolumeLevelScalar, muted);
                }
                catch { }
            }

            /// <summary>
            /// Example: _lastVol 0.50 and one wheel step up gives SetVolumeScalar(0.52). A negative
            /// _lastVol falls back to currentScalar.
            /// </summary>
            internal void AdjustVolume(float delta)
            {
                float baseline = Owner._lastVol >= 0f ? Owner._lastVol : currentScalar;
                SetVolumeScalar(baseline + delta);
            }

            internal void OnIconMouseDown(object sender, MouseButtonEventArgs e)
            {
                e.Handled = true;
                ToggleMute();
            }

            /// <summary>
            /// Capturing the mouse keeps move events coming when the pointer leaves the track
            /// during a drag. X = 30 on a track 120 wide gives 0.25, and points outside give values
            /// below 0 or above 1, which SetVolumeScalar clamps. A zero width is skipped to avoid
            /// dividing by zero.
            /// </summary>
            internal void OnTrackMouseDown(object sender, MouseButtonEventArgs e)
            {
                Owner._isDraggingVolumeHud = true;
                cTrack.CaptureMouse();
                if (cTrackBg.ActualWidth > 0)
                {
                    SetVolumeScalar((float)(e.GetPosition(cTrackBg).X / cTrackBg.ActualWidth));
                }

                e.Handled = true;
            }

            internal void OnTrackMouseMove(object sender, MouseEventArgs e)
            {
                // All four checks must hold: the drag flag, the left button still down, capture
                // still on this track, and a non-zero width.
                if (Owner._isDraggingVolumeHud
                    && e.LeftButton == MouseButtonState.Pressed
                    && cTrack.IsMouseCaptured
                    && cTrackBg.ActualWidth > 0)
                {
                    SetVolumeScalar((float)(e.GetPosition(cTrackBg).X / cTrackBg.ActualWidth));
                }
            }

            internal void OnTrackMouseUp(object sender, MouseButtonEventArgs e)
            {
                // Stamps the manual-change time again when the drag ends, then clears the drag
                // flag and releases capture.
                Owner._lastManualVolumeUtc = DateTime.UtcNow;
                Owner._isDraggingVolumeHud = false;
                if (cTrack.IsMouseCaptured)
                {
                    cTrack.ReleaseMouseCapture();
                }

                e.Handled = true;
            }

            internal void OnTrackMouseWheel(object sender, MouseWheelEventArgs e)
            {
                // Only the sign of Delta counts, so each wheel event moves the volume 2% whatever
                // its size.
                AdjustVolume(e.Delta > 0 ? 0.02f : -0.02f);
                e.Handled = true;
            }

            internal void OnBigIconMouseDown(object sender, MouseButtonEventArgs e)
            {
                e.Handled = true;
                ToggleMute();
            }

            /// <summary>
            /// Mirrors OnTrackMouseDown for the big track, using bigTrack for capture and
            /// bigTrackBg for the width and position.
            /// </summary>
            internal void OnBigTrackMouseDown(object sender, MouseButtonEventArgs e)
            {
                Owner._isDraggingVolumeHud = true;
                bigTrack.CaptureMouse();
                if (bigTrackBg.ActualWidth > 0)
                {
                    SetVolumeScalar((float)(e.GetPosition(bigTrackBg).X / bigTrackBg.ActualWidth));
                }

                e.Handled = true;
            }

            internal void OnBigTrackMouseMove(object sender, MouseEventArgs e)
            {
                if (Owner._isDraggingVolumeHud
                    && e.LeftButton == MouseButtonState.Pressed
                    && bigTrack.IsMouseCaptured
                    && bigTrackBg.ActualWidth > 0)
                {
                    SetVolumeScalar((float)(e.GetPosition(bigTrackBg).X / bigTrackBg.ActualWidth));
                }
            }

            internal void OnBigTrackMouseUp(object sender, MouseButtonEventArgs e)
            {
                // Mirrors OnTrackMouseUp for the big track: stamps the time, ends the drag and
                // releases the big track's capture.
                Owner._lastManualVolumeUtc = DateTime.UtcNow;
                Owner._isDraggingVolumeHud = false;
                if (bigTrack.IsMouseCaptured)
                {
                    bigTrack.ReleaseMouseCapture();
                }

                e.Handled = true;
            }
        }
    }
}
