/*
 * Builds, as WPF element trees in code, two settings pages for the overlay window: a
 * desktop-modules page and a water-reminder page. The modules page stacks a header, a search box,
 * a two-column grid of module tiles that toggle on click, a sensor-interval card and a row of
 * bug-report, diagnostics and exit buttons. The search text lives in _desktopModuleSearchQuery, so
 * it survives each rebuild of the page and filters the new tiles straight away. The water page
 * builds its mode buttons and four stepper rows with CreateStepperRow and routes every change
 * through one HydrationSettingsContext. That context gets the rows and the summary block before it
 * is refreshed once, and then the panel is returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Resources;
using tabletka.Services;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using Cursors = System.Windows.Input.Cursors;
using FontFamily = System.Windows.Media.FontFamily;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using ScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using TextBox = System.Windows.Controls.TextBox;
using TextBlock = System.Windows.Controls.TextBlock;
using UserControl = System.Windows.Controls.UserControl;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Visibility = System.Windows.Visibility;
using IoPath = System.IO.Path;
using IoFile = System.IO.File;
using IoDir = System.IO.Directory;

namespace tabletka.Core
{
    public partial class OverlayWindow : System.Windows.Window
    {
        /// <summary>
        /// Builds a fresh tree on every call, reading each module's enabled state only at build
        /// time. Tile colours, badges and tooltips are fixed when the tile is made, and nothing in
        /// this method restyles a tile after a click.
        /// </summary>
        private UIElement BuildDesktopModulesSettingsView()
        {
            // The comparison is ordinal and ignores case, and the static string.Equals accepts
            // null, so any other language, including an unset one, gets the English strings.
            bool isRussian = string.Equals(LocalizationService.CurrentLanguage, UiStrings.RussianLanguageCode(), StringComparison.OrdinalIgnoreCase);
            // Children are added top to bottom in this order: header, search box, tile grid,
            // sensor card, button row.
            var root = new StackPanel { Margin = new Thickness(2) };

            var headerRow = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            // The enable-all button is offered only while the enabled count is below the number of
            // registered modules.
            if (EnabledModuleCount < _allModules.Count)
            {
                var btnAll = new Button
                {
                    Content = isRussian ? UiStrings.EnableAllModulesRu() : UiStrings.EnableAllModulesEn(),
                    FontSize = 11.5,
                    FontWeight = FontWeights.SemiBold,
                    Padding = new Thickness(12, 5, 12, 5),
                    Margin = new Thickness(8, 0, 0, 0),
                    Background = GetFrozenBrush(36, 56, 189, 248),
                    Foreground = GetFrozenBrush(255, 125, 211, 252),
                    BorderBrush = GetFrozenBrush(85, 56, 189, 248),
                    Cursor = Cursors.Hand
                };
                // After turning modules on, the current panel is closed without restoring the
                // previous view and the modules panel is built again. This makes the new tiles and
                // the presence of this button reflect the updated state.
                btnAll.Click += (_, _) =>
                {
                    foreach (var r in _allModules)
                    {
                        // Entries with no factory are skipped, and modules already on are left
                        // untouched.
                        if (r.Factory == null || IsModuleEnabled(r)) continue;
                        SetModuleEnabled(r, true);
                    }
                    ClosePanel(restorePreviousView: false);
                    BuildDesktopModulesPanel();
                };
                // The button is docked right before the header text is added, so the text is the
                // DockPanel's last child and fills the remaining width on the left.
                DockPanel.SetDock(btnAll, Dock.Right);
                headerRow.Children.Add(btnAll);
            }
            headerRow.Children.Add(new TextBlock
            {
                Text = isRussian ? UiStrings.ModulesHeaderRu() : UiStrings.ModulesHeaderEn(),
                Foreground = ModTitleOffFg,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            });
            root.Children.Add(headerRow);

            var searchRow = new Border
            {
                Background = GetFrozenBrush(20, 148, 163, 184),
                BorderBrush = GetFrozenBrush(48, 148, 163, 184),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(0, 0, 0, 10)
            };
            var searchGrid = new Grid();
            // Sits under the TextBox in the same grid cell, shown through its transparent
            // background. Hit testing is off, so clicks reach the box instead of the hint.
            var searchPlaceholder = new TextBlock
            {
                Text = isRussian ? UiStrings.ModuleSearchPlaceholderRu() : UiStrings.ModuleSearchPlaceholderEn(),
                Foreground = ModBadgeOffFg,
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
                Visibility = string.IsNullOrEmpty(_desktopModuleSearchQuery) ? Visibility.Visible : Visibility.Collapsed
            };
            // Starts with the stored query, so a rebuilt page shows the same filter text the user
            // last typed.
            var searchInput = new TextBox
            {
                Text = _desktopModuleSearchQuery,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = ModTitleOnFg,
                CaretBrush = Brushes.White,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The placeholder is added first so the TextBox draws above it.
            searchGrid.Children.Add(searchPlaceholder);
            searchGrid.Children.Add(searchInput);
            searchRow.Child = searchGrid;
            root.Children.Add(searchRow);

            // The negative left and right margins cancel the 4-unit outer margin of each tile, so
            // the tile edges line up with the search box and header.
            var grid = new UniformGrid { Columns = 2, Margin = new Thickness(-4, 0, -4, 12) };
            // Holds every tile together with its title whatever the filter is, so the filter can
            // clear the grid and re-add tiles without building them again.
            var tileEntries = new List<(string Title, Button Tile)>(_allModules.Count);

            foreach (var r in _allModules)
            {
                var targetReg = r;
                // Read once per build; badge, title weight, colours and tooltip below all branch
                // on this one value.
                bool on = IsModuleEnabled(targetReg);
                string title = targetReg.GetDisplayName();

                var inner = new DockPanel { LastChildFill = true };

                var badge = new Border
                {
                    CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(7, 2, 7, 2),
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = on ? ModBadgeOnBg : ModBadgeOffBg,
                    Child = new TextBlock
                    {
                        Text = on
                            ? (isRussian ? UiStrings.ModuleOnBadgeRu() : UiStrings.ModuleOnBadgeEn())
                            : (isRussian ? UiStrings.ModuleOffBadgeRu() : UiStrings.ModuleOffBadgeEn()),
                        FontSize = 10,
                        FontWeight = FontWeights.Bold,
                        Foreground = on ? ModBadgeOnFg : ModBadgeOffFg
                    }
                };
                DockPanel.SetDock(badge, Dock.Right);
                inner.Children.Add(badge);

                inner.Children.Add(new TextBlock
                {
                    Text = title,
                    FontSize = 12.5,
                    FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = on ? ModTitleOnFg : ModTitleOffFg,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 0, 8, 0)
                });

                // The whole tile is a button whose content is the DockPanel holding the
                // right-docked badge and the title. The title fills the remaining space and is
                // trimmed with an ellipsis when long.
                var tile = new Button
                {
                    Content = inner,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Padding = new Thickness(12, 9, 12, 9),
                    Margin = new Thickness(4),
                    Background = on ? ModTileOnBg : ModTileOffBg,
                    BorderBrush = on ? ModTileOnBorder : ModTileOffBorder,
                    BorderThickness = new Thickness(1),
                    Cursor = Cursors.Hand,
                    ToolTip = on ? LocalizationService.T(UiStrings.ModuleOnTooltipKey()) : LocalizationService.T(UiStrings.ModuleOffTooltipKey()),
                };
                // Captures this iteration's registration, so each tile toggles its own module.
                tile.Click += (_, _) => ToggleDesktopModule(targetReg);

                tileEntries.Add((title, tile));
            }

            // Rebuilds the grid's children from tileEntries, keeping their registration order. A
            // query that is null, empty or only whitespace shows all tiles. Otherwise the query is
            // split into terms, and a tile stays only if every term appears somewhere in its
            // title, in any order and ignoring case. For example, "cpu  temp" gives the terms cpu
            // and temp: the title Temperature CPU matches, while CPU load does not.
            void ApplyDesktopModulesFilter(string query)
            {
                grid.Children.Clear();
                var raw = (query ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(raw))
                {
                    foreach (var (_, tile) in tileEntries)
                        grid.Children.Add(tile);
                    return;
                }

                // RemoveEmptyEntries keeps repeated spaces, tabs or line breaks from producing
                // empty terms.
                string[] parts = raw.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var (title, tile) in tileEntries)
                {
                    bool match = parts.All(p => title.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (match)
                        grid.Children.Add(tile);
                }
            }

            // Runs on every edit. The raw, untrimmed text is stored, so a query of only spaces
            // hides the placeholder while the filter still shows every tile.
            searchInput.TextChanged += (_, _) =>
            {
                _desktopModuleSearchQuery = searchInput.Text;
                searchPlaceholder.Visibility = string.IsNullOrEmpty(_desktopModuleSearchQuery)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                ApplyDesktopModulesFilter(_desktopModuleSearchQuery);
            };

            // Text was set in the initializer before this handler was attached, so TextChanged
            // never fired for it. This call is what fills the grid the first time.
            ApplyDesktopModulesFilter(_desktopModuleSearchQuery);

            root.Children.Add(grid);

            // Wraps the selector returned by BuildSensorIntervalSelector in a card; its settings
            // logic lies entirely in that method.
            var sensorCard = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(18, 226, 232, 240)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(36, 148, 163, 184)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 12),
                Child = BuildSensorIntervalSelector()
            };
            root.Children.Add(sensorCard);
            var btnRow = new WrapPanel { Orientation = Orientation.Horizontal };

            var bugBtn = new Button
            {
                Content = UiStrings.ReportBugIcon() + LocalizationService.T(UiStrings.ReportBugKey()),
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(12, 7, 12, 7),
                Margin = new Thickness(0, 0, 8, 6),
                Cursor = Cursors.Hand,
                Background = new SolidColorBrush(Color.FromArgb(32, 168, 85, 247)),
                Foreground = new SolidColorBrush(Color.FromRgb(216, 180, 254)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(80, 168, 85, 247)),
            };
            // UseShellExecute lets the shell open the issues address with its default handler
            // instead of starting it as a program. Any exception from the launch is swallowed, so
            // a failed launch leaves the overlay as it was.
            bugBtn.Click += (_, _) =>
            {
                try
                {
                    Process.Start(new ProcessStartInfo { FileName = UiStrings.IssuesUrl(), UseShellExecute = true });
                }
                catch
                {
                }
            };
            btnRow.Children.Add(bugBtn);

            var diagBtn = new Button
            {
                Content = UiStrings.CopyDiagnosticsIcon() + LocalizationService.T(UiStrings.CopyDiagnosticsKey()),
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(12, 7, 12, 7),
                Margin = new Thickness(0, 0, 8, 6),
                Cursor = Cursors.Hand,
                Background = new SolidColorBrush(Color.FromArgb(32, 56, 189, 248)),
                Foreground = new SolidColorBrush(Color.FromRgb(125, 211, 252)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(80, 56, 189, 248)),
            };
            // Copying diagnostics is handled by OnCopyDiagnosticsClick; this method only attaches
            // it.
            diagBtn.Click += OnCopyDiagnosticsClick;
            btnRow.Children.Add(diagBtn);

            var exitBtn = new Button
            {
                Content = LocalizationService.T(UiStrings.ExitKey()),
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(12, 7, 12, 7),
                Margin = new Thickness(0, 0, 0, 6),
                Cursor = Cursors.Hand,
                Background = new SolidColorBrush(Color.FromArgb(34, 244, 63, 94)),
                Foreground = new SolidColorBrush(Color.FromRgb(251, 113, 133)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(80, 244, 63, 94)),
            };
            // Exit goes through RequestExplicitExit instead of closing the window directly.
            exitBtn.Click += (_, _) => RequestExplicitExit();
            btnRow.Children.Add(exitBtn);

            root.Children.Add(btnRow);

            return root;
        }

        /// <summary>
        /// Builds one labelled row: the label on the left and a minus button, value text and plus
        /// button on the right. Each click passes plus or minus step to deltaAction, saves the
        /// config, then rereads the value through valueGetter. The row applies no limits of its
        /// own, so any clamping belongs to deltaAction, and the text shows whatever value the
        /// getter returns afterwards. With step 250, a minus click calls deltaAction(-250).
        /// </summary>
        private static DockPanel CreateStepperRow(string label, Func<string> valueGetter, Action<int> deltaAction, int step)
        {
            var row = new DockPanel { Margin = new Thickness(4, 2, 4, 3) };
            var lbl = new TextBlock
            {
                Text = label,
                Foreground = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                FontSize = 10.5,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The right-hand stack is added last, so it fills the rest of the row and its right
            // alignment pushes the buttons to the edge.
            DockPanel.SetDock(lbl, Dock.Left);

            var rightStack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Set once from the getter when built; after that only the click handlers below update
            // it. The minimum width keeps the buttons from shifting while the value text fits
            // within it.
            var valBlock = new TextBlock
            {
                Text = valueGetter(),
                Foreground = CreateWindowsAccentGradient(255),
                FontSize = 10.5,
                FontWeight = FontWeights.Bold,
                MinWidth = 64,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 6, 0)
            };

            var btnDec = new Button
            {
                Content = UiStrings.MinusGlyph(),
                Width = 22,
                Height = 20,
                Padding = new Thickness(0),
                Background = new SolidColorBrush(Color.FromArgb(24, 226, 232, 240)),
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Cursor = Cursors.Hand
            };
            // Saving comes after the change and before the reread, so the displayed text is read
            // after the change has been saved.
            btnDec.Click += (_, _) =>
            {
                deltaAction(-step);
                ConfigService.Save();
                valBlock.Text = valueGetter();
            };
            var btnInc = new Button
            {
                Content = UiStrings.PlusGlyph(),
                Width = 22,
                Height = 20,
                Padding = new Thickness(0),
                Background = new SolidColorBrush(Color.FromArgb(24, 226, 232, 240)),
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Cursor = Cursors.Hand
            };
            // Mirror of the minus handler, with a positive delta.
            btnInc.Click += (_, _) =>
            {
                deltaAction(step);
                ConfigService.Save();
                valBlock.Text = valueGetter();
            };

            rightStack.Children.Add(btnDec);
            rightStack.Children.Add(valBlock);
            rightStack.Children.Add(btnInc);

            row.Children.Add(lbl);
            row.Children.Add(rightStack);
            return row;
        }

        /// <summary>
        /// Builds the water page: a row with automatic and manual mode buttons, four stepper rows
        /// and a summary line. Every change is delegated to one HydrationSettingsContext, which
        /// this method sets up and refreshes once before returning the panel.
        /// </summary>
        private UIElement BuildWaterSettingsView()
        {
            var panel = new StackPanel { Margin = new Thickness(2, 1, 2, 0) };

            var modeRow = new DockPanel { Margin = new Thickness(4, 3, 4, 6) };
            var modeTitle = new TextBlock
            {
                Text = tabletka.Services.LocalizationService.T(UiStrings.WaterModeLabelKey()),
                Foreground = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(modeTitle, Dock.Left);

            var toggles = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };

            var autoBtn = new Button
            {
                Content = tabletka.Services.LocalizationService.T(UiStrings.WaterModeAutoKey()),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(9, 3, 9, 3),
                Margin = new Thickness(0, 0, 5, 0),
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand
            };
            // Unlike the automatic button, this one has no right margin, since it is the last of
            // the pair.
            var manualBtn = new Button
            {
                Content = tabletka.Services.LocalizationService.T(UiStrings.WaterModeManualKey()),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(9, 3, 9, 3),
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand
            };

            // These brushes are only handed to the context; this method never applies them to the
            // mode buttons itself.
            var activeBg = new SolidColorBrush(Color.FromRgb(41, 182, 246));
            var activeFg = System.Windows.Media.Brushes.White;
            var inactiveBg = new SolidColorBrush(Color.FromArgb(24, 226, 232, 240));
            var inactiveFg = new SolidColorBrush(Color.FromRgb(148, 163, 184));

            // The page's handlers are HydrationSettingsContext's: they write the settings that
            // HydrationModule reads (WaterAutoSchedule and the rest) within the module's ranges,
            // and reload the module after each change.
            var hydration = new HydrationSettingsContext { autoBtn = autoBtn, manualBtn = manualBtn, activeBg = activeBg, activeFg = activeFg, inactiveBg = inactiveBg, inactiveFg = inactiveFg, HydrationOwner = this };

            // Automatic comes before manual, separated by the automatic button's right margin.
            toggles.Children.Add(autoBtn);
            toggles.Children.Add(manualBtn);

            modeRow.Children.Add(modeTitle);
            modeRow.Children.Add(toggles);
            panel.Children.Add(modeRow);

            // Created with no text; the only place this method hands it on is
            // hydration.summaryText further down.
            var summary = new TextBlock
            {
                Foreground = new SolidColorBrush(Color.FromRgb(110, 231, 183)),
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(4, 6, 4, 2),
                TextWrapping = TextWrapping.Wrap
            };

            // Both mode buttons call into the same context object that the stepper lambdas use.
            autoBtn.Click += hydration.OnEnableAutoScheduleClick;
            manualBtn.Click += hydration.OnDisableAutoScheduleClick;

            // Daily goal moves in 250 ml steps within 500 to 6000.
            panel.Children.Add(CreateStepperRow(tabletka.Services.LocalizationService.T(UiStrings.DailyGoalLabelKey()),
                () => string.Format(tabletka.Services.LocalizationService.T(UiStrings.MillilitersFormatKey()), ConfigService.Current.DailyWaterGoalMl),
                d => hydration.AdjustDailyGoal(d), 250));
            // Sip size moves in 50 ml steps within 50 to 1000.
            panel.Children.Add(CreateStepperRow(tabletka.Services.LocalizationService.T(UiStrings.SipSizeLabelKey()),
                () => string.Format(tabletka.Services.LocalizationService.T(UiStrings.MillilitersFormatKey()), ConfigService.Current.WaterSipMl),
                d => hydration.AdjustSipSize(d), 50));

            // Active hours stay within 6 to 24, one hour per click.
            var activeHrsRow = CreateStepperRow(tabletka.Services.LocalizationService.T(UiStrings.ActiveHoursLabelKey()),
                () => string.Format(tabletka.Services.LocalizationService.T(UiStrings.HoursFormatKey()), ConfigService.Current.ActiveHoursPerDay),
                d => hydration.AdjustActiveHours(d), 1);
            // Kept in a local rather than added inline because the context receives a reference to
            // this row, and to the interval row, further down.
            panel.Children.Add(activeHrsRow);

            // The manual interval stays within 10 to 240 minutes in 5-minute steps. Starting at
            // 240, a plus click keeps it at 240.
            var manualIntervalRow = CreateStepperRow(tabletka.Services.LocalizationService.T(UiStrings.ReminderIntervalLabelKey()),
                () => string.Format(tabletka.Services.LocalizationService.T(UiStrings.MinutesFormatKey()), ConfigService.Current.WaterReminderMinutes),
                d => hydration.AdjustReminderInterval(d), 5);
            // Added below the active-hours row, so the rows run goal, sip size, active hours,
            // interval.
            panel.Children.Add(manualIntervalRow);

            // The summary sits below all stepper rows.
            panel.Children.Add(summary);

            // Runs once so the initial highlight, row state and summary match the stored mode
            // before the panel is shown.
            hydration.activeHrsRow = activeHrsRow;
            // These references are assigned after the context is built and must be in place before
            // RefreshWaterModeButtons runs on the following lines.
            hydration.manualIntervalRow = manualIntervalRow;
            hydration.summaryText = summary;
            hydration.RefreshWaterModeButtons();
            return panel;
        }
    }
}
