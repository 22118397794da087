/*
 * Builds the system settings page in code as a vertical stack of WPF sections. The sections cover
 * monitor choice, the overlay anchor grid, fullscreen hiding, game glow, custom games, live
 * events, the update channel, language, data folder, changelog, audio glow, autostart, resource
 * usage and a platform notice. Each control takes its starting state from ConfigService.Current
 * (or from UpdateManager, LocalizationService and the autostart check) when the page is built.
 * Inline handlers write one config field and then call ConfigService.Save. The builder fields
 * mapGrid, presetBorders, customGameInput, customGamesChips, glowModeButtons and consumeVal are
 * assigned during Build before the update and rebuild methods that follow them run, and the whole
 * stack is returned inside a vertically scrolling ScrollViewer.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using tabletka.Core;
using tabletka.Services;
using App.Services;

namespace tabletka.Core;

public partial class OverlayWindow
{
    /// <summary>
    /// System settings view: monitor mode, overlay anchor grid, fullscreen behaviour,
    /// game glow, custom games, live events, update channel, language, data location,
    /// changelog, audio glow, autostart and resource usage.
    /// </summary>
    private UIElement BuildSystemSettingsView() => new DisplaySettingsBuilder { Owner = this }.Build();

    private sealed partial class DisplaySettingsBuilder
    {
    /// <summary>
    /// Creates every section in one pass and adds each to the root stack, so the order of the
    /// panel.Children.Add calls is the order in which sections appear from top to bottom.
    /// </summary>
    internal UIElement Build()
    {
        // Root container; its children are laid out vertically in insertion order, and it becomes
        // the ScrollViewer content at the end.
        var panel = new StackPanel
        {
            Margin = new Thickness(4, 2, 4, 4)
        };

        // Page heading, localized through the "system.title" key.
        panel.Children.Add(new TextBlock
        {
            Text       = LocalizationService.T("system.title"),
            Foreground = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            FontSize   = 10.5,
            Margin     = new Thickness(0, 0, 0, 4)
        });

        // ---------------------------------------------------------------
        // Monitor mode and target display selection
        // ---------------------------------------------------------------
        var monitorButtonsPanel = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        // The mode is read once, so the selected flag on each monitor button reflects the
        // configuration as it was when the page was built.
        var currentMonitorMode  = ConfigService.Current.MonitorMode;

        // Button for the cursor-following mode. It is marked selected when the stored mode is
        // FollowCursorDisplay, and clicking it runs SelectAutomaticMonitor.
        monitorButtonsPanel.Children.Add(CreatePresetButton(
            AppVersion.Current + LocalizationService.T("common.recommendation.open"), LocalizationService.T("common.recommendation.monitor_store_desc"),
            currentMonitorMode == MonitorMode.FollowCursorDisplay,
            SelectAutomaticMonitor));

        // Button for the manual mode. It is marked selected when the stored mode is Manual, and
        // clicking it runs SelectManualMonitor.
        monitorButtonsPanel.Children.Add(CreatePresetButton(
            " • RTSS" + LocalizationService.T("system.monitor.perf.title"), LocalizationService.T("system.monitor.perf.subtitle"),
            currentMonitorMode == MonitorMode.Manual,
            SelectManualMonitor));

        // Per-display buttons are only added when more than one monitor is reported; with zero or
        // one, the row holds just the two mode buttons above.
        var connectedMonitors = EnumerateConnectedMonitors();
        if (connectedMonitors.Count > 1)
        {
            // One button per connected display, added after the two mode buttons in enumeration
            // order.
            foreach (var m in connectedMonitors)
            {
                // Each handler receives its own copy of the monitor, so every button targets the
                // display it was built for.
                var capturedMonitor = m;
                // A display counts as selected only in SelectedDisplay mode and only when its
                // device name equals the stored one ignoring case, so names that differ only in
                // letter case still match.
                bool selected = currentMonitorMode == MonitorMode.SelectedDisplay &&
                                string.Equals(ConfigService.Current.TargetMonitorDeviceName, capturedMonitor.DeviceName, StringComparison.OrdinalIgnoreCase);
                // The localized template gets the display index as argument 0.
                string headline = string.Format(LocalizationService.T("system.monitor.display_title"), capturedMonitor.Index);
                // Arguments are index, width and height in pixels; for display 2 at 2560×1440 the
                // template receives {0}=2, {1}=2560, {2}=1440.
                string subtitle = string.Format(LocalizationService.T("system.monitor.display_subtitle"), capturedMonitor.Index, capturedMonitor.WidthPx, capturedMonitor.HeightPx);
                // The handler object carries the chosen monitor and the builder, and its
                // ApplyTargetMonitor method becomes the click callback.
                monitorButtonsPanel.Children.Add(CreatePresetButton(headline, subtitle, selected, new MonitorOptionHandler { targetMon = capturedMonitor, Panel = this }.ApplyTargetMonitor));
            }
        }

        // Monitor row goes in right under the page heading.
        panel.Children.Add(monitorButtonsPanel);

        // ---------------------------------------------------------------
        // Overlay anchor grid 3x3
        // ---------------------------------------------------------------
        var gridHeaderPanel = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        // Left-docked caption; the status label added after it takes the remaining width and
        // aligns to the right.
        var gridHeaderLabel = new TextBlock
        {
            Text       = LocalizationService.T("system.grid.title"),
            Foreground = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            FontSize   = 10.5,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Docked left so the caption keeps the left edge of the header row.
        DockPanel.SetDock(gridHeaderLabel, Dock.Left);

        // Shows the name of the currently stored anchor, as returned by
        // AnchorLayout.GetAnchorGridName, painted with the accent gradient at full alpha (255).
        var gridStatusLabel = new TextBlock
        {
            Text       = AnchorLayout.GetAnchorGridName(ConfigService.Current.AnchorPoint),
            Foreground = CreateWindowsAccentGradient(255),
            FontSize   = 10,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment   = VerticalAlignment.Center
        };
        // Caption is added first so that it claims the left dock before the status label fills the
        // rest.
        gridHeaderPanel.Children.Add(gridHeaderLabel);
        // Last child of the DockPanel, so it fills the remaining space of the header row.
        gridHeaderPanel.Children.Add(gridStatusLabel);
        // Header sits directly above the anchor grid card.
        panel.Children.Add(gridHeaderPanel);

        // Container for the anchor grid
        var gridCardBorder = new Border
        {
            Background      = new SolidColorBrush(Color.FromArgb(24, 148, 163, 184)),
            BorderBrush     = new SolidColorBrush(Color.FromArgb(51, 148, 163, 184)),
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(6),
            Padding         = new Thickness(6, 4, 6, 4),
            Margin          = new Thickness(0, 0, 0, 6)
        };

        // Stored in the builder field and fixed at 58 px tall. Three default row and column
        // definitions split it into equal star-sized cells, so each row is about 19 px high before
        // padding.
        mapGrid = new Grid { Height = 58 };
        // Row 0 holds the top anchors and row 2 the bottom stacks; nothing shown here goes into
        // row 1.
        for (int row = 0; row < 3; row++) mapGrid.RowDefinitions.Add(new RowDefinition());
        // Three equal columns map to left, center and right.
        for (int col = 0; col < 3; col++) mapGrid.ColumnDefinitions.Add(new ColumnDefinition());

        // Top Row
        CreateAnchorButton(AnchorPosition.TopLeft, 0, 0, LocalizationService.T("system.grid.top_left_title"), LocalizationService.T("system.grid.top_left_desc"));
        // The return value of this row/column overload is not added anywhere here, unlike the
        // bottom-row overload below whose result is put into a stack.
        CreateAnchorButton(AnchorPosition.TopRight, 0, 2, LocalizationService.T("system.grid.top_right_title"), LocalizationService.T("system.grid.top_right_desc"));
        // Center column of the top row (row 0, column 1).
        CreateAnchorButton(AnchorPosition.TopCenter, 0, 1, LocalizationService.T("system.grid.top_center_title"), LocalizationService.T("system.grid.top_center_desc"));

        // Bottom row: left
        var bottomLeftStack = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
        // Bottom cells hold two anchor buttons side by side. This overload returns the element,
        // which the stack then holds; the left and right cells pass 8 as the last argument and the
        // center cell passes 8.5.
        bottomLeftStack.Children.Add(CreateAnchorButton(AnchorPosition.BottomLeftPart1, LocalizationService.T("system.grid.bottom1_title"), LocalizationService.T("system.grid.bottom1_desc"), 8));
        // Second bottom-left anchor button, placed to the right of the first in the horizontal
        // stack.
        bottomLeftStack.Children.Add(CreateAnchorButton(AnchorPosition.BottomLeftPart2, LocalizationService.T("system.grid.bottom2_title"), LocalizationService.T("system.grid.bottom2_desc"), 8));
        // Row 2 is the bottom row of the 3×3 grid.
        Grid.SetRow(bottomLeftStack, 2);
        // Column 0, with left alignment, pins the pair against the left edge.
        Grid.SetColumn(bottomLeftStack, 0);
        // The stack, not the individual buttons, is what the grid positions.
        mapGrid.Children.Add(bottomLeftStack);

        // Bottom row: center
        var bottomCenterStack = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        // Center pair, using the 8.5 value instead of the 8 used by the side cells.
        bottomCenterStack.Children.Add(CreateAnchorButton(AnchorPosition.BottomCenterPart1, LocalizationService.T("system.grid.bottom4_title"), LocalizationService.T("system.grid.bottom4_desc"), 8.5));
        // Second bottom-center anchor button, placed beside the first.
        bottomCenterStack.Children.Add(CreateAnchorButton(AnchorPosition.BottomCenterPart2, LocalizationService.T("system.grid.bottom5_title"), LocalizationService.T("system.grid.bottom5_desc"), 8.5));
        // Bottom row.
        Grid.SetRow(bottomCenterStack, 2);
        // Middle column, with the stack centered inside it.
        Grid.SetColumn(bottomCenterStack, 1);
        // The stack is added to the grid as one child.
        mapGrid.Children.Add(bottomCenterStack);

        // Right pair, aligned right so it hugs the right edge of column 2.
        var bottomRightStack = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // First bottom-right anchor button.
        bottomRightStack.Children.Add(CreateAnchorButton(AnchorPosition.BottomRightPart1, LocalizationService.T("system.grid.bottom6_title"), LocalizationService.T("system.grid.bottom6_desc"), 8));
        // Second bottom-right anchor button.
        bottomRightStack.Children.Add(CreateAnchorButton(AnchorPosition.BottomRightPart2, LocalizationService.T("system.grid.bottom7_title"), LocalizationService.T("system.grid.bottom7_desc"), 8));
        // Bottom row.
        Grid.SetRow(bottomRightStack, 2);
        // Right column.
        Grid.SetColumn(bottomRightStack, 2);
        // The stack is added to the grid as one child.
        mapGrid.Children.Add(bottomRightStack);

        // The finished grid becomes the card's single child.
        gridCardBorder.Child = mapGrid;
        // The card goes in below the anchor header.
        panel.Children.Add(gridCardBorder);

        // ---------------------------------------------------------------
        // HideInFullscreen toggle
        // ---------------------------------------------------------------
        var hideInFullscreenToggle = new CheckBox
        {
            Content      = LocalizationService.T("system.hide_fullscreen"),
            IsChecked    = ConfigService.Current.HideInFullscreen,
            Foreground   = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            FontSize     = 10.5,
            Margin       = new Thickness(0, 2, 0, 6),
            Cursor       = Cursors.Hand
        };
        // Checking stores true and saves at once; unchecking is handled by HandleShowInFullscreen
        // rather than by a matching inline lambda.
        hideInFullscreenToggle.Checked   += (_, _) => { ConfigService.Current.HideInFullscreen = true;  ConfigService.Save(); };
        // Unchecking goes through HandleShowInFullscreen.
        hideInFullscreenToggle.Unchecked += HandleShowInFullscreen;
        // The fullscreen checkbox sits below the anchor card.
        panel.Children.Add(hideInFullscreenToggle);

        // ---------------------------------------------------------------
        // EnableGameModeGlow toggle + GLOW preset selector
        // ---------------------------------------------------------------
        var gamingSection = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };

        // The label comes from the Russian or English constant depending on whether the current
        // language equals LanguageRussian; any other language gets the English text.
        var gameModeGlowToggle = new CheckBox
        {
            Content      = LocalizationService.CurrentLanguage == LocalizationService.LanguageRussian ? RussianGameGlowLabel : EnglishGameGlowLabel,
            IsChecked    = ConfigService.Current.EnableGameModeGlow,
            Foreground   = GetFrozenBrush(255, 226, 232, 240),
            FontSize     = 10.5,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor       = Cursors.Hand
        };
        // Checking and unchecking go through separate named handlers instead of writing the config
        // inline.
        gameModeGlowToggle.Checked   += EnableGameGlow;
        gameModeGlowToggle.Unchecked += DisableGameGlow;
        // Docked left so the preset swatches can sit on the right of the same row.
        DockPanel.SetDock(gameModeGlowToggle, Dock.Left);

        // Holds the colour swatches, aligned right within the gaming row.
        var gamingPresetPanel = new StackPanel
        {
            Orientation         = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment   = VerticalAlignment.Center,
        };

        // Each tuple holds the preset name passed to the handler, the swatch colour and two
        // localization keys; the tooltip uses the first key for Russian and the second for every
        // other language.
        var gamingPresets = new[]
        {
            ("Scarlet",   Color.FromRgb(255, 46, 99), "system.gaming.scarlet_desc",   "system.gaming.scarlet_desc2"),
            ("Emerald",   Color.FromRgb(16, 185, 129), "system.gaming.emerald_desc",  "system.gaming.emerald_desc2"),
            ("Violet",    Color.FromRgb(168, 85, 247), "system.gaming.violet_desc",   "system.gaming.violet_desc2"),
            ("Amber",     Color.FromRgb(245, 158, 11), "system.gaming.amber_desc",    "system.gaming.amber_desc2"),
        };

        // A fresh list is created on each build, so it only refers to the swatches of the page
        // currently being built.
        presetBorders = new List<(string, Border)>();

        // One swatch per tuple, giving four clickable circles in the order listed.
        foreach (var (preset, baseColor, desc, newDesc) in gamingPresets)
        {
            // Width 16 with corner radius 8 (half the width) makes each swatch a circle.
            var borderElement = new Border
            {
                Width           = 16,
                Height          = 16,
                CornerRadius    = new CornerRadius(8),
                Background      = GetFrozenBrush(255, baseColor.R, baseColor.G, baseColor.B),
                Margin          = new Thickness(4, 0, 0, 0),
                Cursor          = Cursors.Hand,
                ToolTip         = LocalizationService.T(LocalizationService.CurrentLanguage == LocalizationService.LanguageRussian ? desc : newDesc)
            };
            
            // The preset name is copied into the handler, so each swatch keeps its own target.
            var targetPreset = preset;
            // Border has no Click event, so selection is wired to MouseLeftButtonUp through a
            // handler object that holds the preset name and the builder.
            borderElement.MouseLeftButtonUp += new GlowPresetHandler { targetPreset = targetPreset, Panel = this }.ApplyGlowPreset;
            // Each swatch is stored with its preset name so it can be matched when highlights are
            // refreshed.
            presetBorders!.Add((targetPreset, borderElement));
            // Swatches are added left to right in the order of the preset array.
            gamingPresetPanel.Children.Add(borderElement);
        }

        // Called only after all four swatches are in presetBorders, so the highlight pass sees the
        // complete set.
        UpdateGlowPresetHighlights();
        // Toggle goes in first so that it takes the left dock of the gaming row.
        gamingSection.Children.Add(gameModeGlowToggle);
        // Swatch panel follows it on the right.
        gamingSection.Children.Add(gamingPresetPanel);
        // The gaming row sits below the fullscreen toggle.
        panel.Children.Add(gamingSection);

        // ---------------------------------------------------------------
        // Game Detection section
        // ---------------------------------------------------------------
        var gameDetectSection = new Border
        {
            Background      = new SolidColorBrush(Color.FromArgb(18, 226, 232, 240)),
            CornerRadius    = new CornerRadius(8),
            Padding         = new Thickness(7, 5, 7, 5),
            Margin          = new Thickness(0, 0, 0, 6)
        };

        // Stacks the custom-games input row above the row of chips.
        var gameDetectPanel = new StackPanel();

        // --- Custom games sub-section (self-contained row) ---
        var customGamesSub = new DockPanel { LastChildFill = true };

        // Left-docked caption for the custom-games row.
        var gamesHeader = new TextBlock
        {
            Text       = LocalizationService.T("system.gaming.custom_title"),
            Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
            FontSize   = 10,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        };
        // Docked left, ahead of the buttons and the input.
        DockPanel.SetDock(gamesHeader, Dock.Left);

        // The "+" button does not read the text box; its click opens BrowseForGameExecutable.
        var addGameBtn = new Button
        {
            Content    = "+",
            ToolTip    = LocalizationService.T("system.gaming.custom_add"),
            Background = new SolidColorBrush(Color.FromArgb(28, 226, 232, 240)),
            Foreground = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            BorderThickness = new Thickness(0),
            Width  = 22, Height = 21,
            Padding = new Thickness(0),
            Margin = new Thickness(4, 0, 0, 0),
            FontSize = 10,
            Cursor   = Cursors.Hand,
        };
        // It is the first child docked right, so it ends up at the far right edge of the row.
        DockPanel.SetDock(addGameBtn, Dock.Right);

        // Light background with dark foreground sets this button apart from the "+" button; its
        // content comes from AppServices.CreateMinusIcon.
        var removeGameBtn = new Button
        {
            Content    = tabletka.Services.AppServices.CreateMinusIcon(),
            ToolTip    = LocalizationService.T("system.gaming.custom_remove"),
            Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            Foreground = new SolidColorBrush(Color.FromRgb(9, 10, 14)),
            BorderThickness = new Thickness(0),
            Width  = 22, Height = 21,
            Padding = new Thickness(0),
            Margin = new Thickness(4, 0, 0, 0),
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            Cursor   = Cursors.Hand,
        };
        // Docked right after the "+" button, so it sits just to the left of it.
        DockPanel.SetDock(removeGameBtn, Dock.Right);

        // Stored in a builder field so that other handlers can read the typed name; it has no
        // explicit dock because it is added last.
        customGameInput = new TextBox
        {
            Height = 21,
            FontSize = 10,
            Padding  = new Thickness(5, 1, 5, 1),
            Foreground = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromArgb(54, 226, 232, 240)),
            BorderThickness = new Thickness(1),
            ToolTip  = LocalizationService.T("system.gaming.custom_input"),
        };
        // Focus changes on the input run OnKeyboardFocusGained and OnKeyboardFocusLost.
        customGameInput.GotKeyboardFocus  += OnKeyboardFocusGained;
        // Losing keyboard focus on the input runs OnKeyboardFocusLost.
        customGameInput.LostKeyboardFocus += OnKeyboardFocusLost;

        // Children are added in dock order: the left caption, then the two right buttons, then the
        // input.
        customGamesSub.Children.Add(gamesHeader);
        customGamesSub.Children.Add(addGameBtn);
        customGamesSub.Children.Add(removeGameBtn);
        // As the last child with LastChildFill set, the input stretches over whatever width the
        // caption and buttons leave.
        customGamesSub.Children.Add(customGameInput);

        // Chips row
        customGamesChips = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };

        // Removal goes through OnRemoveCustomGameClick, and key presses in the input go through
        // OnCustomGameKeyDown.
        removeGameBtn.Click += OnRemoveCustomGameClick;
        // Key presses in the input are handled by OnCustomGameKeyDown.
        customGameInput.KeyDown += OnCustomGameKeyDown;
        // The "+" button opens BrowseForGameExecutable.
        addGameBtn.Click    += BrowseForGameExecutable;

        // customGamesChips is assigned just above, so the rebuild has its target panel before it
        // runs.
        RebuildCustomGameChips();

        // Input row first.
        gameDetectPanel.Children.Add(customGamesSub);
        // Chips row below the input row.
        gameDetectPanel.Children.Add(customGamesChips);
        // The stacked content goes into the rounded card.
        gameDetectSection.Child = gameDetectPanel;
        // Game detection card follows the gaming row.
        panel.Children.Add(gameDetectSection);

        // ---------------------------------------------------------------
        // Live events section
        // ---------------------------------------------------------------
        var liveEventsToggle = new CheckBox
        {
            Content      = LocalizationService.T("system.live_feed"),
            IsChecked    = ConfigService.Current.EnableLiveEvents,
            Foreground   = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            FontSize     = 10.5,
            Margin       = new Thickness(0, 0, 0, 6),
            Cursor       = Cursors.Hand
        };
        // Same pattern as the fullscreen toggle: checking stores true and saves, while unchecking
        // runs DismissLiveEventClick.
        liveEventsToggle.Checked   += (_, _) => { ConfigService.Current.EnableLiveEvents = true;  ConfigService.Save(); };
        // Unchecking runs DismissLiveEventClick.
        liveEventsToggle.Unchecked += DismissLiveEventClick;
        // Live events checkbox follows the game detection card.
        panel.Children.Add(liveEventsToggle);

        // ---------------------------------------------------------------
        // Update channel section
        // ---------------------------------------------------------------
        var updateChannelSection = new DockPanel { Margin = new Thickness(0, 2, 0, 6) };

        // Label text is picked from a Russian or an English constant by comparing the current
        // language, not through a localization key.
        var updateChannelLabel = new TextBlock
        {
            Text       = LocalizationService.CurrentLanguage == LocalizationService.LanguageRussian ? RussianUpdateChannelLabel : EnglishUpdateChannelLabel,
            Foreground = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            FontSize   = 10.5,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Docked left, with the channel buttons on the right.
        DockPanel.SetDock(updateChannelLabel, Dock.Left);

        var updateChannelButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };

        // Exactly one of the two channel buttons is marked active: release when this is false,
        // beta when it is true.
        bool isBetaChannel = UpdateManager.IsBetaChannel();
        // The last argument is false for the release button.
        updateChannelButtons.Children.Add(CreateUpdateChannelButton("common.config", UpdateChannelRelease, !isBetaChannel, false));
        // The last argument is true for the beta button.
        updateChannelButtons.Children.Add(CreateUpdateChannelButton("common.ready", UpdateChannelBeta, isBetaChannel, true));

        // Label picked by language like the channel label; the button sits after the two channel
        // buttons.
        var updateOpenBtn = new Button
        {
            Content = LocalizationService.CurrentLanguage == LocalizationService.LanguageRussian ? RussianOpenBtnLabel : EnglishOpenBtnLabel,
            Padding = new Thickness(8, 2.5, 8, 2.5),
            Margin  = new Thickness(6, 0, 0, 0),
            FontSize = 9.5,
            FontWeight = FontWeights.SemiBold,
            Cursor   = Cursors.Hand,
            Background = new SolidColorBrush(Color.FromArgb(34, 96, 165, 250)),
            Foreground = new SolidColorBrush(Color.FromRgb(147, 197, 253)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(68, 96, 165, 250))
        };
        // Async lambda: when CheckAndInstallHook is null the click does nothing, otherwise the
        // hook is awaited.
        updateOpenBtn.Click += async (_, _) =>
        {
            // The hook is only awaited when one is set.
            if (UpdateManager.CheckAndInstallHook is not null)
                await UpdateManager.CheckAndInstallHook();
        };
        // The open button sits after the two channel buttons.
        updateChannelButtons.Children.Add(updateOpenBtn);

        // Label first, buttons second, so the buttons take the rest of the row.
        updateChannelSection.Children.Add(updateChannelLabel);
        // Button stack fills the remainder of the row, aligned right.
        updateChannelSection.Children.Add(updateChannelButtons);
        // Update channel row follows the live events checkbox.
        panel.Children.Add(updateChannelSection);

        // ---------------------------------------------------------------
        // Language section
        // ---------------------------------------------------------------
        var langSection = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };

        // Left-docked caption for the language row.
        var langLabel = new TextBlock
        {
            Text       = LocalizationService.T("system.language"),
            Foreground = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            FontSize   = 10.5,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Docked left, with language buttons to the right.
        DockPanel.SetDock(langLabel, Dock.Left);

        // Wraps onto extra lines when the supported languages do not fit the width.
        var langCodes = new WrapPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // One button per entry in SupportedLanguages; the button shows the upper-cased code and
        // the tooltip shows the paired label.
        foreach (var (code, label) in LocalizationService.SupportedLanguages)
        {
            // Copied so each button's handler keeps its own code.
            var langCode = code;
            // Comparison ignores case, so "ru" and "RU" both mark the button as active.
            bool isActive = langCode.Equals(LocalizationService.CurrentLanguage, StringComparison.OrdinalIgnoreCase);
            // The active language gets a light background, dark text and bold weight; the others
            // get a faint background and light text.
            var langButton = new Button
            {
                Content       = langCode.ToUpperInvariant(),
                Background    = isActive ? new SolidColorBrush(Color.FromRgb(248, 250, 252)) : new SolidColorBrush(Color.FromArgb(20, 226, 232, 240)),
                Foreground    = isActive ? new SolidColorBrush(Color.FromRgb(9, 10, 14)) : new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                Padding       = new Thickness(6, 2, 6, 2),
                Margin        = new Thickness(2, 0, 0, 0),
                FontSize      = 9.5,
                FontWeight    = isActive ? FontWeights.Bold : FontWeights.SemiBold,
                Cursor        = Cursors.Hand,
                ToolTip       = label
            };
            // The handler object carries the language code and the builder, and ApplyLanguage runs
            // on click.
            langButton.Click += new LanguageButtonHandler { targetCode = langCode, Panel = this }.ApplyLanguage;
            // Buttons appear in the order of SupportedLanguages.
            langCodes.Children.Add(langButton);
        }

        // Label first so that it takes the left dock.
        langSection.Children.Add(langLabel);
        // Language buttons fill the rest of the row.
        langSection.Children.Add(langCodes);
        // Language row follows the update channel row.
        panel.Children.Add(langSection);

        // ---------------------------------------------------------------
        // Data location section
        // ---------------------------------------------------------------
        var dataSection = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };

        // Left-docked caption for the data location row.
        var dataLabel = new TextBlock
        {
            Text       = LocalizationService.T("system.location"),
            Foreground = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            FontSize   = 10.5,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Docked left, with the path and button on the right.
        DockPanel.SetDock(dataLabel, Dock.Left);

        // Groups the path text and the browse button on the right side of the row.
        var dataButtonGroup = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };

        // Long paths are cut with an ellipsis at 175 px, and the full BaseDirectory stays readable
        // in the tooltip.
        var dataPathLabel = new TextBlock
        {
            Text       = MediaStorageRouter.BaseDirectory,
            Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
            FontSize   = 9.5,
            MaxWidth   = 175,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
            ToolTip = MediaStorageRouter.BaseDirectory
        };

        // Its caption comes from the "system.diagnostics" key, and its click runs
        // BrowseDownloadFolder.
        var chooseFolderButton = new Button
        {
            Content    = LocalizationService.T("system.diagnostics"),
            Background = new SolidColorBrush(Color.FromArgb(20, 226, 232, 240)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(40, 148, 163, 184)),
            Foreground = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            Padding    = new Thickness(7, 2, 7, 2),
            FontSize   = 9.5,
            FontWeight = FontWeights.SemiBold,
            Cursor     = Cursors.Hand
        };
        // Clicking runs BrowseDownloadFolder.
        chooseFolderButton.Click += BrowseDownloadFolder;

        // Path text sits left of the button.
        dataButtonGroup.Children.Add(dataPathLabel);
        // Browse button sits to the right of the path text.
        dataButtonGroup.Children.Add(chooseFolderButton);

        // Label first so that it takes the left dock.
        dataSection.Children.Add(dataLabel);
        // Path and button group fills the rest of the row.
        dataSection.Children.Add(dataButtonGroup);
        // Data location row follows the language row.
        panel.Children.Add(dataSection);

        // ---------------------------------------------------------------
        // Changelog summary section
        // ---------------------------------------------------------------
        var changelogSection = new Border
        {
            Background      = new SolidColorBrush(Color.FromArgb(20, 148, 163, 184)),
            BorderBrush     = new SolidColorBrush(Color.FromArgb(51, 148, 163, 184)),
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(6),
            Padding         = new Thickness(8, 6, 8, 6),
            Margin          = new Thickness(0, 6, 0, 4)
        };

        // Stacks the changelog title above its body text.
        var changelogPanel = new StackPanel();
        // Title from "system.changelog.title", with AppServices.ReleaseDate() passed in as
        // argument 0.
        changelogPanel.Children.Add(new TextBlock
        {
            Text       = string.Format(LocalizationService.T("system.changelog.title"), AppServices.ReleaseDate()),
            Foreground = new SolidColorBrush(Color.FromRgb(96, 165, 250)),
            FontSize   = 10.5,
            FontWeight = FontWeights.SemiBold,
            Margin     = new Thickness(0, 0, 0, 3)
        });
        // Body text from ReleaseInfoService.ResolveChangelogBody, wrapped to the card width.
        changelogPanel.Children.Add(new TextBlock
        {
            Text         = ReleaseInfoService.ResolveChangelogBody(),
            Foreground   = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            FontSize     = 9.5,
            TextWrapping = TextWrapping.Wrap
        });
        // Title and body go into the bordered card.
        changelogSection.Child = changelogPanel;
        // Changelog card follows the data location row.
        panel.Children.Add(changelogSection);

        // ---------------------------------------------------------------
        // Glow and Effects section
        // ---------------------------------------------------------------
        var glowSection = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
        // Section heading for the audio glow settings.
        glowSection.Children.Add(new TextBlock
        {
            Text       = LocalizationService.T("system.glow.title"),
            Foreground = GetFrozenBrush(255, 226, 232, 240),
            FontSize   = 10.5,
            Margin     = new Thickness(0, 0, 0, 4)
        });

        // Mode buttons wrap onto new lines when the width runs out.
        var modeButtonsPanel = new WrapPanel { Orientation = Orientation.Horizontal };

        // Pairs each glow mode constant with the localization key for its button caption.
        var glowModeMappings = new[]
        {
            (GlowModeSubtle, "Mode.Subtle"),
            (GlowModeAura, "Mode.Aura"),
            (GlowModeNeon, "Mode.Neon"),
            (GlowModeIridescent, "Mode.Iridescent")
        };

        // Capacity 4 matches the four mode mappings above.
        glowModeButtons = new List<(string, Button)>(4);

        // One button per mode, in the order of the mappings.
        foreach (var (targetMode, labelKey) in glowModeMappings)
        {
            // Copied so each button's handler keeps its own mode.
            var capturedMode = targetMode;
            // No colours are set here; the button look is left to UpdateAudioGlowButtons.
            var modeButton = new Button
            {
                Content         = LocalizationService.T(labelKey),
                Padding         = new Thickness(8, 3, 8, 3),
                Margin          = new Thickness(0, 0, 5, 4),
                FontSize        = 9.5,
                BorderThickness = new Thickness(1),
                Cursor          = Cursors.Hand
            };
            // The handler object carries the mode and the builder, and ApplyAudioGlowMode runs on
            // click.
            modeButton.Click += new AudioGlowModeHandler { targetMode = capturedMode, Panel = this }.ApplyAudioGlowMode;
            // Each button is stored with its mode so that the update pass can match them.
            glowModeButtons.Add((capturedMode, modeButton));
            // Buttons appear in mapping order.
            modeButtonsPanel.Children.Add(modeButton);
        }

        // Runs after all four buttons are in glowModeButtons, so each of them gets its initial
        // look.
        UpdateAudioGlowButtons();
        // The mode buttons go below the glow heading.
        glowSection.Children.Add(modeButtonsPanel);
        // Glow section follows the changelog card.
        panel.Children.Add(glowSection);

        // Stepper for the visualizer gain. The display lambda formats the value to one decimal
        // followed by ×, for example "1.5×".
        panel.Children.Add(CreateStepperRow(LocalizationService.T("system.glow.intensity"), () => $"{ConfigService.Current.VisualizerGain:0.0}×", delta =>
        {
            // Each step moves the gain by 0.5, rounds it to one decimal and clamps it to 0.5–8.0.
            // From 7.8, one step up gives 8.3, which is clamped to 8.0; from 0.5, one step down
            // gives 0.0, which is clamped to 0.5.
            ConfigService.Current.VisualizerGain = Math.Clamp(Math.Round(ConfigService.Current.VisualizerGain + delta * 0.5, 1), 0.5, 8.0);
            // The new gain is saved on every step.
            ConfigService.Save();
        }, 1));

        // ---------------------------------------------------------------
        // Autostart section
        // ---------------------------------------------------------------
        var autostartSection = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };

        // Left-docked caption for the autostart row.
        var autostartLabel = new TextBlock
        {
            Text       = LocalizationService.T("system.autostart"),
            Foreground = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            FontSize   = 10.5,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Docked left, with the toggle button on the right.
        DockPanel.SetDock(autostartLabel, Dock.Left);

        // Checked once at build time; the button caption and green or grey colours below are
        // chosen from this single value.
        bool autoStartEnabled = IsAutoStartEnabled();
        // Enabled uses green-tinted background, border and text; disabled uses faint grey ones.
        var autostartBtn = new Button
        {
            Content         = autoStartEnabled ? LocalizationService.T("system.autostart.enabled") : LocalizationService.T("system.autostart.disabled"),
            Background      = autoStartEnabled ? new SolidColorBrush(Color.FromArgb(40, 52, 211, 153)) : new SolidColorBrush(Color.FromArgb(20, 226, 232, 240)),
            BorderBrush     = autoStartEnabled ? new SolidColorBrush(Color.FromArgb(102, 52, 211, 153)) : new SolidColorBrush(Color.FromArgb(32, 148, 163, 184)),
            Foreground      = autoStartEnabled ? new SolidColorBrush(Color.FromRgb(167, 243, 208)) : new SolidColorBrush(Color.FromRgb(148, 163, 184)),
            Padding         = new Thickness(9, 2.5, 9, 2.5),
            FontSize        = 10,
            FontWeight      = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right,
            Cursor          = Cursors.Hand
        };
        // Clicking runs ToggleAutoStart.
        autostartBtn.Click += ToggleAutoStart;

        // Label first so that it takes the left dock.
        autostartSection.Children.Add(autostartLabel);
        // Toggle button fills the rest of the row.
        autostartSection.Children.Add(autostartBtn);
        // Autostart row follows the gain stepper.
        panel.Children.Add(autostartSection);

        // ---------------------------------------------------------------
        // Resource usage section
        // ---------------------------------------------------------------
        var consumeSection = new DockPanel { Margin = new Thickness(0, 4, 0, 2) };

        // Left-docked caption for the resource usage row.
        var consumeLabel = new TextBlock
        {
            Text       = LocalizationService.T("system.r_dollar"),
            Foreground = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            FontSize   = 10.5,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Docked left, with the value on the right.
        DockPanel.SetDock(consumeLabel, Dock.Left);

        // No Text is set here; the field is filled by RefreshResourceUsage right after it is
        // assigned.
        consumeVal = new TextBlock
        {
            Foreground  = new SolidColorBrush(Color.FromRgb(110, 231, 183)),
            FontSize    = 10,
            FontWeight  = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment   = VerticalAlignment.Center,
            Cursor      = Cursors.Hand,
            ToolTip     = LocalizationService.T("system.r_dollar.tooltip")
        };
        // Runs only once consumeVal exists, so the refresh has a TextBlock to write into.
        RefreshResourceUsage();
        // Clicking the value runs OnResourceUsageClick.
        consumeVal.MouseLeftButtonUp += OnResourceUsageClick;

        // Label first so that it takes the left dock.
        consumeSection.Children.Add(consumeLabel);
        // Value fills the rest of the row, aligned right.
        consumeSection.Children.Add(consumeVal);
        // Resource usage row follows the autostart row.
        panel.Children.Add(consumeSection);

        // Card from ThemeBrushes.CreateCard with padding 9,6,9,6, margin 0,6,0,2, and the further
        // arguments 9 and false.
        var platformNoticeBorder = ThemeBrushes.CreateCard(new Thickness(9, 6, 9, 6), new Thickness(0, 6, 0, 2), 9, false);
        // Stacks the notice title above its body text.
        var platformNoticePanel = new StackPanel();
        // Bold title with the theme title colour.
        platformNoticePanel.Children.Add(new TextBlock
        {
            Text       = LocalizationService.T("system.platform_notice.title"),
            Foreground = ThemeBrushes.TitleForeground,
            FontSize   = 10.5,
            FontWeight = FontWeights.Bold,
            Margin     = new Thickness(0, 0, 0, 3)
        });
        // Wrapped body text with a fixed 12 px line height.
        platformNoticePanel.Children.Add(new TextBlock
        {
            Text         = LocalizationService.T("system.platform_notice.body"),
            Foreground   = ThemeBrushes.BodyForeground,
            FontSize     = 9.5,
            TextWrapping = TextWrapping.Wrap,
            LineHeight   = 12
        });
        // Title and body go into the card.
        platformNoticeBorder.Child = platformNoticePanel;
        // Platform notice is the last section before the page is wrapped in the ScrollViewer.
        panel.Children.Add(platformNoticeBorder);

        // ---------------------------------------------------------------
        // Wrap everything in a ScrollViewer for graceful overflow handling
        // ---------------------------------------------------------------
        return new ScrollViewer
        {
            VerticalScrollBarVisibility   = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = panel
        };
    }
    }
}
