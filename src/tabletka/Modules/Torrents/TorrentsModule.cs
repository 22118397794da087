/*
 * Polls StatsProbe and shows the torrent client's state as a one-line compact text and an expanded
 * card with title, progress bar, details and hint. A DispatcherTimer calls ProbeAsync every 3
 * seconds, but only between OnActivate and OnDeactivate; the overlay's fullscreen event also stops
 * it and restarts it only while one of the views is visible. Each probe result is drawn by
 * ShowReport and kept in _lastReport, whose window handle a click on the card uses to bring the
 * client forward. Dispose must be called to drop the static event subscription.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using App.Services;
using tabletka.Core;
using tabletka.Models;
using tabletka.Services;

namespace tabletka.Modules.Torrents;

/// <summary>
/// The state of the torrent client running on this PC, as StatsProbe reads it (the client's
/// local web interface, else the title of its window): active or not, progress and a message.
/// A click on the card brings the client's window forward.
/// </summary>
public sealed class TorrentsModule : IIslandModule, IDisposable
{
    /// <summary>
    /// ShowWindow's restore command: shows a minimised window at its former size and place.
    /// </summary>
    private const int SW_RESTORE = 9;

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hWnd);

    private readonly OverlayWindow _overlay;
    private readonly DispatcherTimer _pollTimer;
    /// <summary>
    /// Kept in a field so that Dispose can remove the very delegate that was added.
    /// </summary>
    private readonly Action<bool> _fullscreenHandler;

    private readonly TextBlock _compactText;
    private readonly TextBlock _titleText;
    private readonly TextBlock _detailsText;
    private readonly TextBlock _hintText;
    private readonly ProgressBar _progressBar;

    /// <summary>
    /// Only a successful probe replaces this; a failed one leaves the previous report here.
    /// </summary>
    private StatusReport? _lastReport;
    private bool _isProbing;

    public string Name => LocalizationService.T(OverlayTabNames.Torrents);
    public UIElement CompactView { get; }
    public UIElement ExpandedView { get; }

    public TorrentsModule(OverlayWindow overlay)
    {
        _overlay = overlay;

        _compactText = new TextBlock
        {
            Text = LocalizationService.T("torrents.searching"),
            Foreground = ThemeBrushes.TextPrimary,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        CompactView = _compactText;

        _titleText = new TextBlock
        {
            Text = LocalizationService.T("torrents.searching"),
            Foreground = ThemeBrushes.TextPrimary,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        _progressBar = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Height = 5,
            Margin = new Thickness(0, 8, 0, 6),
            BorderThickness = new Thickness(0),
            Background = ThemeBrushes.ChipBackground,
            Foreground = ThemeBrushes.AccentCyan
        };
        _detailsText = new TextBlock
        {
            Foreground = ThemeBrushes.SecondaryText,
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        _hintText = new TextBlock
        {
            Foreground = ThemeBrushes.TextTertiary,
            FontSize = 10,
            Margin = new Thickness(0, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };

        var cardContent = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        cardContent.Children.Add(_titleText);
        cardContent.Children.Add(_progressBar);
        cardContent.Children.Add(_detailsText);
        cardContent.Children.Add(_hintText);

        var card = ThemeBrushes.MakeCard(new Thickness(12, 10, 12, 10), new Thickness(0), 12, false);
        card.Child = cardContent;
        card.Cursor = Cursors.Hand;
        // Handled stops the click from bubbling on to the elements that contain the card.
        card.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            BringClientForward();
        };
        ExpandedView = card;

        // Created stopped; OnActivate starts it.
        _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _pollTimer.Tick += async (_, _) => await ProbeAsync();

        _fullscreenHandler = hidden =>
        {
            // When the overlay is shown again, polling resumes only if one of the views is on
            // screen, so a module that is not showing stays idle.
            if (hidden)
                _pollTimer.Stop();
            else if (ExpandedView?.IsVisible == true || CompactView?.IsVisible == true)
                _pollTimer.Start();
        };
        // A static event keeps a reference to this instance until Dispose removes the handler.
        OverlayWindow.FullscreenStateChanged += _fullscreenHandler;
    }

    /// <summary>Runs on the UI thread; a tick that comes while a probe still runs is skipped.</summary>
    private async Task ProbeAsync()
    {
        if (_isProbing) return;
        _isProbing = true;
        try
        {
            StatusReport? report = await StatsProbe.ProbeAsync();
            _lastReport = report;
            ShowReport(report);
        }
        catch
        {
            // Any exception from the probe is drawn as "not running" rather than escaping the
            // timer's async handler.
            ShowReport(null);
        }
        finally
        {
            // Reset in finally, so a probe that throws does not block every later tick.
            _isProbing = false;
        }
    }

    private void ShowReport(StatusReport? report)
    {
        // Matches a null report as well as one with IsActive false.
        if (report is not { IsActive: true })
        {
            _compactText.Text = LocalizationService.T("torrents.not_running");
            _titleText.Text = LocalizationService.T("torrents.not_running");
            _progressBar.Value = 0;
            _detailsText.Text = string.Empty;
            _hintText.Text = LocalizationService.T("torrents.not_running_hint");
            return;
        }

        // "0.#" keeps at most one decimal: 42.37 gives "42.4%", 100 gives "100%".
        string percent = report.Percent.ToString("0.#") + "%";
        _compactText.Text = $"⬇ {percent} · {report.Title}";
        _titleText.Text = report.Title;
        // The bar is clamped while the text is not: a Percent of 120 shows "120%" over a full bar.
        _progressBar.Value = Math.Clamp(report.Percent, 0, 100);
        _detailsText.Text = $"{percent} · {report.Message} · {report.ProcessName}";
        // The click hint appears only when there is a window that BringClientForward can act on.
        _hintText.Text = report.WindowHandle != IntPtr.Zero
            ? LocalizationService.T("torrents.click_hint")
            : string.Empty;
    }

    /// <summary>Restores the client's window if it is minimised and activates it.</summary>
    private void BringClientForward()
    {
        nint handle = _lastReport?.WindowHandle ?? IntPtr.Zero;
        // With no report yet or no window handle, the click does nothing.
        if (handle == IntPtr.Zero) return;
        try
        {
            // A minimised window is restored first, so that it is shown and not only activated.
            if (IsIconic(handle)) ShowWindow(handle, SW_RESTORE);
            SetForegroundWindow(handle);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The "torr" page of the settings tabs. The tab has no settings: the page says what it
    /// watches.
    /// </summary>
    public static UIElement BuildTorrentSettingsPanel()
    {
        var root = new StackPanel { Margin = new Thickness(4) };
        root.Children.Add(new TextBlock
        {
            Text = LocalizationService.T("torrents.settings_title"),
            Foreground = ThemeBrushes.TextPrimary,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 4)
        });
        root.Children.Add(new TextBlock
        {
            Text = LocalizationService.T("torrents.settings_watch"),
            Foreground = ThemeBrushes.TextTertiary,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        });
        return root;
    }

    public void OnActivate()
    {
        _pollTimer.Start();
        // Probes at once instead of waiting up to 3 seconds for the first tick; the task is
        // discarded because ProbeAsync handles its own exceptions.
        _ = ProbeAsync();
    }

    public void OnDeactivate() => _pollTimer.Stop();

    public void Dispose()
    {
        _pollTimer.Stop();
        OverlayWindow.FullscreenStateChanged -= _fullscreenHandler;
    }
}
