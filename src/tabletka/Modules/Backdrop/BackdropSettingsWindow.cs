/*
 * Each row is built by one of the Add helpers, which each take a getter and a setter over the
 * shared config, so the constructor's call order is the order on screen. Text and number fields
 * commit on Enter or when they lose focus, check boxes on click and choices on selection. Every
 * commit goes through Changed, which bounds the config, saves it, rewrites the number fields and
 * then calls the form's callback. Only the width and height rows pass true, so only they ask the
 * form to resize its window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using tabletka.Services;

namespace tabletka.Modules.Backdrop;

/// <summary>
/// Edits the backdrop settings that the overlay form, its renderer and the recorder read: the
/// window size and paddings, the backdrop's look, the watermark and the recording options. Each
/// change is written to the shared config at once and handed to the form to apply and save.
/// </summary>
public sealed class BackdropSettingsWindow : Window
{
    /// <summary>
    /// Stored as they stand in the config; the shown label comes from the key
    /// "backdrop.settings.position." plus the value.
    /// </summary>
    private static readonly string[] WatermarkPositions = { "topleft", "topright", "bottomleft", "bottomright", "center", "stretch" };

    private readonly BackdropConfig _cfg;
    /// <summary>
    /// Called last in Changed, after the config has been bounded and saved, so the form always
    /// reads saved values.
    /// </summary>
    private readonly Action<bool> _applyChanges;
    // Each field reads its value back after a change, since the paddings and sizes are kept
    // within bounds.
    private readonly List<Action> _refreshFields = new();
    /// <summary>
    /// Every Add helper appends to this panel, which the constructor places inside a scroll viewer.
    /// </summary>
    private readonly StackPanel _rows = new() { Margin = new Thickness(16, 12, 16, 12) };

    /// <param name="applyChanges">Called after a change; true when the window size changed too.</param>
    public BackdropSettingsWindow(BackdropConfig cfg, Action<bool> applyChanges)
    {
        _cfg = cfg;
        _applyChanges = applyChanges;
        Title = LocalizationService.T("backdrop.settings.title");
        Width = 380;
        Height = 620;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = ThemeBrushes.CardBackground;
        Foreground = ThemeBrushes.TextPrimary;

        AddHeader("backdrop.menu.size");
        // The cast drops any fraction, so a typed 640.7 is stored as 640.
        AddNumber("backdrop.settings.width", () => _cfg.WsWidth, v => _cfg.WsWidth = (int)v, resizeWindow: true);
        AddNumber("backdrop.settings.height", () => _cfg.WsHeight, v => _cfg.WsHeight = (int)v, resizeWindow: true);

        AddHeader("backdrop.menu.padding");
        // No bound is applied here; Changed bounds the paddings, and the field is then rewritten
        // with the value the config kept.
        AddNumber("backdrop.settings.padLeft", () => _cfg.PadLeft, v => _cfg.PadLeft = (int)v);
        AddNumber("backdrop.settings.padTop", () => _cfg.PadTop, v => _cfg.PadTop = (int)v);
        AddNumber("backdrop.settings.padRight", () => _cfg.PadRight, v => _cfg.PadRight = (int)v);
        AddNumber("backdrop.settings.padBottom", () => _cfg.PadBottom, v => _cfg.PadBottom = (int)v);

        AddHeader("backdrop.settings.look");
        // Negative input is raised to zero here, so typing -5 stores 0.
        AddNumber("backdrop.menu.radius", () => _cfg.Radius, v => _cfg.Radius = Math.Max(0, (int)v));
        AddNumber("backdrop.settings.shadow", () => _cfg.Shadow, v => _cfg.Shadow = Math.Max(0, (int)v));
        AddNumber("backdrop.settings.borderWidth", () => _cfg.FrameBorderWidth, v => _cfg.FrameBorderWidth = (float)Math.Max(0, v));
        // Shown as a percent but stored as a fraction: 0.85 shows as 85, and a typed 5 is raised
        // to 10 and stored as 0.1.
        AddNumber("backdrop.menu.opacity", () => Math.Round(_cfg.OverlayOpacity * 100), v => _cfg.OverlayOpacity = Math.Clamp(v, 10, 100) / 100);
        AddCheck("backdrop.settings.solid", () => _cfg.UseSolid, v => _cfg.UseSolid = v);
        // Colour texts are stored trimmed, exactly as typed; this window does not check them.
        AddText("backdrop.settings.solidColor", () => _cfg.SolidColorHex, v => _cfg.SolidColorHex = v);
        AddText("backdrop.settings.gradientStart", () => _cfg.GradStartHex, v => _cfg.GradStartHex = v);
        AddText("backdrop.settings.gradientEnd", () => _cfg.GradEndHex, v => _cfg.GradEndHex = v);
        AddCheck("backdrop.settings.topMost", () => _cfg.OverlayTopMost, v => _cfg.OverlayTopMost = v);
        AddCheck("backdrop.settings.snap", () => _cfg.SnapToScreenEdges, v => _cfg.SnapToScreenEdges = v);

        AddHeader("backdrop.settings.watermark");
        AddCheck("backdrop.menu.watermark.show", () => _cfg.WatermarkEnabled, v => _cfg.WatermarkEnabled = v);
        AddText("backdrop.settings.watermarkText", () => _cfg.WatermarkText, v => _cfg.WatermarkText = v);
        AddText("backdrop.settings.watermarkImage", () => _cfg.WatermarkImagePath, v => _cfg.WatermarkImagePath = v);
        AddNumber("backdrop.settings.watermarkScale", () => _cfg.WatermarkImageScale, v => _cfg.WatermarkImageScale = Math.Clamp(v, 0.1, 5));
        // Unlike the overlay opacity, this one is typed as a fraction from 0 to 1, not as a
        // percent.
        AddNumber("backdrop.settings.watermarkOpacity", () => _cfg.WatermarkOpacity, v => _cfg.WatermarkOpacity = Math.Clamp(v, 0, 1));
        AddNumber("backdrop.settings.watermarkFontSize", () => _cfg.WatermarkFontSize, v => _cfg.WatermarkFontSize = (int)v);
        AddChoice("backdrop.settings.watermarkPosition", WatermarkPositions, v => LocalizationService.T("backdrop.settings.position." + v),
            () => _cfg.WatermarkPosition, v => _cfg.WatermarkPosition = v);
        AddCheck("backdrop.settings.watermarkBadge", () => _cfg.WatermarkShowBadge, v => _cfg.WatermarkShowBadge = v);

        AddHeader("backdrop.settings.recording");
        AddChoice("backdrop.menu.fps", new[] { "30", "60" }, v => v + " " + LocalizationService.T("backdrop.fps.suffix"),
            () => _cfg.VideoFps.ToString(CultureInfo.InvariantCulture), v => _cfg.VideoFps = int.Parse(v, CultureInfo.InvariantCulture));
        AddCheck("backdrop.menu.systemAudio", () => _cfg.RecordSystemAudio, v => _cfg.RecordSystemAudio = v);

        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _rows };
    }

    /// <summary>
    /// The order matters: bounding before saving keeps stored values in range, and refreshing after
    /// it shows the user what was kept.
    /// </summary>
    private void Changed(bool resizeWindow)
    {
        _cfg.NormalizeDimensions();
        _cfg.Save();
        foreach (var refresh in _refreshFields) refresh();
        _applyChanges(resizeWindow);
    }

    private void AddHeader(string key)
    {
        _rows.Children.Add(new TextBlock
        {
            Text = LocalizationService.T(key),
            Foreground = ThemeBrushes.TextTertiary,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 10, 0, 4)
        });
    }

    private void AddRow(string key, FrameworkElement editor)
    {
        var label = new TextBlock
        {
            Text = LocalizationService.T(key),
            Foreground = ThemeBrushes.SecondaryText,
            FontSize = 12,
            Width = 170,
            VerticalAlignment = VerticalAlignment.Center
        };
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 5) };
        DockPanel.SetDock(label, Dock.Left);
        row.Children.Add(label);
        row.Children.Add(editor);
        _rows.Children.Add(row);
    }

    private TextBox CreateTextBox() => new()
    {
        FontSize = 12,
        Padding = new Thickness(4, 2, 4, 2),
        Background = ThemeBrushes.GlassOverlay,
        Foreground = ThemeBrushes.TextPrimary,
        BorderBrush = ThemeBrushes.InputBorder,
        CaretBrush = ThemeBrushes.TextPrimary
    };

    /// <summary>A number field, taken on Enter or when it loses focus; text that is not a number puts the value back.</summary>
    private void AddNumber(string key, Func<double> get, Action<double> set, bool resizeWindow = false)
    {
        var box = CreateTextBox();
        // Invariant culture makes the field always show a point as the decimal sign, matching what
        // Commit parses.
        void Refresh() => box.Text = get().ToString(CultureInfo.InvariantCulture);
        void Commit()
        {
            // A comma becomes a point, so "1,5" is read as 1.5; since thousands separators are not
            // allowed, "1,000" is read as 1.
            var text = box.Text.Trim().Replace(',', '.');
            // An unchanged value saves nothing; Refresh below still runs, so unparsable text is
            // replaced by the stored value.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value != get())
            {
                set(value);
                Changed(resizeWindow);
            }
            Refresh();
        }
        box.LostFocus += (_, _) => Commit();
        // Enter followed by a loss of focus commits twice, but the second time the value equals
        // the stored one and nothing happens.
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) Commit(); };
        Refresh();
        // Registered so that a change made through any other field, such as the bounding in
        // Changed, also appears here.
        _refreshFields.Add(Refresh);
        AddRow(key, box);
    }

    private void AddText(string key, Func<string> get, Action<string> set)
    {
        var box = CreateTextBox();
        // Set only once: text fields are not in the refresh list.
        box.Text = get();
        void Commit()
        {
            // The raw box text is compared with the stored value, which was trimmed when it was
            // set.
            if (box.Text == get()) return;
            set(box.Text.Trim());
            Changed(false);
        }
        box.LostFocus += (_, _) => Commit();
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) Commit(); };
        AddRow(key, box);
    }

    private void AddCheck(string key, Func<bool> get, Action<bool> set)
    {
        var box = new CheckBox { IsChecked = get(), VerticalAlignment = VerticalAlignment.Center };
        // Click fires only on a user's toggle, not for the IsChecked set at creation, so building
        // the window writes nothing.
        box.Click += (_, _) =>
        {
            set(box.IsChecked == true);
            Changed(false);
        };
        AddRow(key, box);
    }

    private void AddChoice(string key, string[] values, Func<string, string> display, Func<string> get, Action<string> set)
    {
        var box = new ComboBox { FontSize = 12 };
        foreach (var value in values)
            box.Items.Add(new ComboBoxItem { Content = display(value), Tag = value });
        // A stored value missing from the list gives -1, which becomes the first item.
        box.SelectedIndex = Math.Max(0, Array.IndexOf(values, get()));
        // The handler is attached after the first selection is set, so building the window does
        // not write to the config.
        box.SelectionChanged += (_, _) =>
        {
            // Picking the item that is already stored does nothing.
            if (box.SelectedItem is not ComboBoxItem { Tag: string value } || value == get()) return;
            set(value);
            Changed(false);
        };
        AddRow(key, box);
    }
}
