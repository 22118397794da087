/*
 * Builds two settings pages for the overlay window. The smoke page changes the registered tracker
 * module's interval and daily count directly, with no save step. The traffic page edits the route
 * fields in ConfigService.Current and writes them only when Apply is clicked. Both route text
 * boxes switch the window's keyboard input on while they hold focus and off when they lose it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using tabletka.Modules.SmokeTracker;
using tabletka.Services;

namespace tabletka.Core;

public partial class OverlayWindow : Window
{
    /// <summary>
    /// Returns a stack with an interval stepper and a counter row. Every change goes straight to
    /// the module instance, so nothing needs saving here.
    /// </summary>
    private UIElement BuildSmokeSettingsView()
    {
        var panel = new StackPanel { Margin = new Thickness(2, 1, 2, 0) };
        // The page edits the tracker's own state, so the tab counts with what is set here.
        var smoke = GetOrCreateRegisteredModule<SmokeTrackerModule>();

        // The value text is passed as a function, so it reads TargetMinutes again each time it is
        // called. The result is clamped to 15–480 minutes. For example, 470 plus 15 gives 485,
        // which is stored as 480.
        panel.Children.Add(CreateStepperRow(
            LocalizationService.T(LocKeys.SettingsSmokeInterval),
            () => string.Format(LocalizationService.T(LocKeys.SettingsSmokeIntervalValue), smoke.TargetMinutes),
            d => smoke.TargetMinutes = Math.Clamp(smoke.TargetMinutes + d, 15, 480),
            step: 15));

        var infoPanel = new DockPanel { Margin = new Thickness(4, 6, 4, 2) };
        // The count is read only once, when the page is built. If the count changes elsewhere,
        // this text stays stale until the page is rebuilt.
        var infoText = new TextBlock
        {
            Text = string.Format(LocalizationService.T(LocKeys.SettingsSmokeCounter), smoke.TodayCount),
            Foreground = new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8)),
            FontSize = 10.5,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The text is docked left, and the button is added last, so it fills the remaining space
        // and sits at the right edge.
        DockPanel.SetDock(infoText, Dock.Left);

        var resetButton = new Button
        {
            Content = LocalizationService.T(LocKeys.SettingsSmokeReset),
            Background = new SolidColorBrush(Color.FromArgb(0x24, 0xFB, 0x71, 0x85)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x55, 0xFB, 0x71, 0x85)),
            Foreground = new SolidColorBrush(Color.FromRgb(0xFD, 0xA4, 0xAF)),
            Padding = new Thickness(8, 2.5, 8, 2.5),
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        resetButton.Click += (_, _) =>
        {
            // The count is zeroed in the module itself. The label then shows a done message rather
            // than the new count.
            smoke.TodayCount = 0;
            infoText.Text = LocalizationService.T(LocKeys.SettingsSmokeDone);
        };

        infoPanel.Children.Add(infoText);
        infoPanel.Children.Add(resetButton);

        panel.Children.Add(infoPanel);
        return panel;
    }

    /// <summary>
    /// Edits in the two boxes stay local until Apply. Leaving the page without clicking it keeps
    /// the saved configuration unchanged.
    /// </summary>
    private UIElement BuildTrafficSettingsView()
    {
        var panel = new StackPanel { Margin = new Thickness(4, 1, 4, 0) };

        var fromBox = new TextBox
        {
            Text = ConfigService.Current.TrafficOrigin,
            Height = 23,
            FontSize = 10.5,
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(0, 0, 0, 4),
            Foreground = System.Windows.Media.Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x40, 0xE2, 0xE8, 0xF0)),
            BorderThickness = new Thickness(1),
            ToolTip = LocalizationService.T(LocKeys.SettingsTrafficFrom)
        };
        // Keyboard input is enabled only while a box has focus. Each box needs both handlers, or
        // input stays switched on.
        fromBox.GotKeyboardFocus += (_, _) => EnableKeyboardInput(true);
        fromBox.LostKeyboardFocus += (_, _) => EnableKeyboardInput(false);

        var toBox = new TextBox
        {
            Text = ConfigService.Current.TrafficDestination,
            Height = 23,
            FontSize = 10.5,
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(0, 0, 0, 5),
            Foreground = System.Windows.Media.Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x40, 0xE2, 0xE8, 0xF0)),
            BorderThickness = new Thickness(1),
            ToolTip = LocalizationService.T(LocKeys.SettingsTrafficTo)
        };
        toBox.GotKeyboardFocus += (_, _) => EnableKeyboardInput(true);
        toBox.LostKeyboardFocus += (_, _) => EnableKeyboardInput(false);

        var statusRow = new DockPanel();
        var statusLbl = new TextBlock
        {
            Text = LocalizationService.T(LocKeys.SettingsTrafficStatus),
            Foreground = new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8)),
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(statusLbl, Dock.Left);

        var okButton = new Button
        {
            Content = LocalizationService.T(LocKeys.SettingsTrafficApply),
            Background = new SolidColorBrush(Color.FromRgb(0xF8, 0xFA, 0xFC)),
            Foreground = new SolidColorBrush(Color.FromRgb(0x09, 0x0A, 0x0E)),
            Padding = new Thickness(9, 2.5, 9, 2.5),
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        // Apply stores both fields, persists them, then switches keyboard input off, even if a
        // box's focus-loss handler has not run. The status text keeps the done message afterwards.
        okButton.Click += (_, _) =>
        {
            // Trim strips surrounding whitespace. A box holding only spaces is therefore saved as
            // an empty string.
            ConfigService.Current.TrafficOrigin = fromBox.Text.Trim();
            ConfigService.Current.TrafficDestination = toBox.Text.Trim();
            ConfigService.Save();
            EnableKeyboardInput(false);
            statusLbl.Text = LocalizationService.T(LocKeys.SettingsTrafficDone);
        };

        // Same layout as the smoke counter row: label docked left, button last and aligned right.
        statusRow.Children.Add(statusLbl);
        statusRow.Children.Add(okButton);

        panel.Children.Add(fromBox);
        panel.Children.Add(toBox);
        panel.Children.Add(statusRow);

        return panel;
    }
}
