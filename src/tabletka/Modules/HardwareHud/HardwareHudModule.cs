using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Resources;
using tabletka.Core;
using tabletka.Models;
using tabletka.Services;

namespace tabletka.Modules.HardwareHud;

/// <summary>
/// CPU, GPU, RAM and disk load of this PC as four tiles, read from the Windows performance
/// counters. Polling runs only while the overlay reports the system monitor as active
/// (SensorPollingStateChanged) and follows the chosen interval (SensorIntervalChanged). The
/// overlay makes the tiles clickable by their labels and shows the top processes in the card.
/// </summary>
public sealed class HardwareHudModule : IIslandModule, IDisposable
{
    private readonly OverlayWindow _overlay;
    private readonly DispatcherTimer _pollTimer;
    private readonly Action<int> _intervalHandler;
    private readonly Action<bool> _pollingHandler;

    private readonly TextBlock _compactText;
    private readonly TextBlock _footerText;
    private readonly MetricTile _cpuTile;
    private readonly MetricTile _gpuTile;
    private readonly MetricTile _ramTile;
    private readonly MetricTile _diskTile;

    // Counters are created on the first sample and kept, because rate counters (processor and
    // disk time, GPU utilisation) measure between two reads of the same counter. The lock keeps
    // a sample on the thread pool and Dispose from using them at the same time.
    private readonly object _counterLock = new();
    private readonly Dictionary<string, PerformanceCounter> _gpuCounters = new();
    private PerformanceCounter? _cpuCounter;
    private PerformanceCounter? _diskIdleCounter;
    private PerformanceCounter? _availableMemoryCounter;
    private bool _countersCreated;
    private bool _isSampling;
    private bool _disposed;

    public string Name => LocalizationService.T(OverlayTabNames.Hud);
    public UIElement CompactView { get; }
    public UIElement ExpandedView { get; }

    public HardwareHudModule(OverlayWindow overlay)
    {
        _overlay = overlay;

        _compactText = new TextBlock
        {
            Text = LocalizationService.T("hud.compact_idle"),
            Foreground = ThemeBrushes.TextPrimary,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        CompactView = _compactText;

        _cpuTile = new MetricTile(LocalizationService.T("hud.cpu"));
        _gpuTile = new MetricTile(LocalizationService.T("hud.gpu"));
        _ramTile = new MetricTile(LocalizationService.T("hud.ram"));
        _diskTile = new MetricTile(LocalizationService.T("hud.disk"));

        var tiles = new UniformGrid { Columns = 4 };
        tiles.Children.Add(_cpuTile.Root);
        tiles.Children.Add(_gpuTile.Root);
        tiles.Children.Add(_ramTile.Root);
        tiles.Children.Add(_diskTile.Root);

        _footerText = new TextBlock
        {
            Foreground = ThemeBrushes.TextTertiary,
            FontSize = 10,
            Margin = new Thickness(4, 4, 4, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        UpdateFooter(OverlayWindow.GetSensorIntervalSeconds());

        var content = new DockPanel();
        DockPanel.SetDock(_footerText, Dock.Bottom);
        content.Children.Add(_footerText);
        content.Children.Add(tiles);

        // The whole HUD is one card: a tile click looks up from the tile to the nearest large
        // Border and shows the process list in place of this card's content.
        var card = ThemeBrushes.MakeCard(new Thickness(6), new Thickness(0), 12, false);
        card.Child = content;
        ExpandedView = card;

        _pollTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(OverlayWindow.GetSensorIntervalSeconds())
        };
        _pollTimer.Tick += async (_, _) => await SampleAsync();

        // Both events are static, so the delegates are kept for Dispose to detach.
        _intervalHandler = seconds => _overlay.Dispatcher.BeginInvoke(new Action(() =>
        {
            _pollTimer.Interval = TimeSpan.FromSeconds(seconds);
            UpdateFooter(seconds);
        }));
        _pollingHandler = active => _overlay.Dispatcher.BeginInvoke(new Action(() => SetPolling(active)));
        OverlayWindow.SensorIntervalChanged += _intervalHandler;
        OverlayWindow.SensorPollingStateChanged += _pollingHandler;
    }

    private void SetPolling(bool active)
    {
        if (_disposed) return;
        if (!active)
        {
            _pollTimer.Stop();
            return;
        }
        if (!_pollTimer.IsEnabled)
        {
            _pollTimer.Start();
            _ = SampleAsync();
        }
    }

    private void UpdateFooter(int seconds)
    {
        _footerText.Text = string.Format(LocalizationService.T("hud.footer"), seconds);
    }

    /// <summary>
    /// Reads the counters on the thread pool and paints the tiles on the UI thread. A tick that
    /// comes while the previous sample still runs is skipped.
    /// </summary>
    private async Task SampleAsync()
    {
        if (_isSampling || _disposed) return;
        _isSampling = true;
        try
        {
            HudSample sample = await Task.Run(ReadSample);
            if (_disposed) return;

            _cpuTile.Show(sample.Cpu, string.Format(LocalizationService.T("hud.cpu_threads"), Environment.ProcessorCount));
            _gpuTile.Show(sample.Gpu, string.Empty);
            _ramTile.Show(sample.Ram, sample.TotalGb > 0
                ? string.Format(LocalizationService.T("hud.ram_used"), sample.UsedGb.ToString("0.0"), sample.TotalGb.ToString("0.0"))
                : string.Empty);
            _diskTile.Show(sample.Disk, LocalizationService.T("hud.disk_active"));

            _compactText.Text = string.Join("  ",
                _cpuTile.Label + " " + FormatPercent(sample.Cpu),
                _gpuTile.Label + " " + FormatPercent(sample.Gpu),
                _ramTile.Label + " " + FormatPercent(sample.Ram),
                _diskTile.Label + " " + FormatPercent(sample.Disk));
        }
        finally
        {
            _isSampling = false;
        }
    }

    private HudSample ReadSample()
    {
        lock (_counterLock)
        {
            if (_disposed) return new HudSample(null, null, null, null, 0, 0);

            if (!_countersCreated)
            {
                _countersCreated = true;
                _cpuCounter = CreateCounter("Processor", "% Processor Time", "_Total");
                _diskIdleCounter = CreateCounter("PhysicalDisk", "% Idle Time", "_Total");
                _availableMemoryCounter = CreateCounter("Memory", "Available MBytes", string.Empty);
                ReadGpuLoad();
                // The first read of a rate counter gives 0; a short pause lets the first shown
                // values measure a real interval.
                System.Threading.Thread.Sleep(300);
            }

            double? cpu = ReadCounter(_cpuCounter);
            double? diskIdle = ReadCounter(_diskIdleCounter);
            double? availableMb = ReadCounter(_availableMemoryCounter);
            double? gpu = ReadGpuLoad();

            // Total physical memory as the runtime sees it; used memory is what is not available.
            double totalMb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1048576.0;
            double? ram = null;
            double usedMb = 0;
            if (availableMb.HasValue && totalMb > 0)
            {
                usedMb = Math.Max(0, totalMb - availableMb.Value);
                ram = Math.Clamp(usedMb / totalMb * 100.0, 0, 100);
            }

            return new HudSample(
                cpu.HasValue ? Math.Clamp(cpu.Value, 0, 100) : null,
                gpu,
                ram,
                diskIdle.HasValue ? Math.Clamp(100.0 - diskIdle.Value, 0, 100) : null,
                usedMb / 1024.0,
                availableMb.HasValue ? totalMb / 1024.0 : 0);
        }
    }

    /// <summary>
    /// Sum of the GPU engine counters, the same category, counter and engine filters that
    /// ProcessResourceReport ranks processes by, capped at 100. Null when the category is
    /// missing. A counter instance seen for the first time is only primed.
    /// </summary>
    private double? ReadGpuLoad()
    {
        try
        {
            if (!PerformanceCounterCategory.Exists(UiStrings.iaw())) return null;

            var instances = new PerformanceCounterCategory(UiStrings.iaw()).GetInstanceNames()
                .Where(name => name.Contains(UiStrings.iax(), StringComparison.OrdinalIgnoreCase)
                    || name.Contains(UiStrings.iay(), StringComparison.OrdinalIgnoreCase)
                    || name.Contains(UiStrings.iaz(), StringComparison.OrdinalIgnoreCase))
                .ToHashSet();

            // Instances belong to processes, so those of exited processes are let go.
            foreach (string gone in _gpuCounters.Keys.Where(name => !instances.Contains(name)).ToList())
            {
                _gpuCounters[gone].Dispose();
                _gpuCounters.Remove(gone);
            }

            double total = 0;
            foreach (string instance in instances)
            {
                if (_gpuCounters.TryGetValue(instance, out PerformanceCounter? counter))
                {
                    total += ReadCounter(counter) ?? 0;
                    continue;
                }
                counter = CreateCounter(UiStrings.iaw(), UiStrings.ibb(), instance);
                if (counter != null)
                {
                    ReadCounter(counter);
                    _gpuCounters[instance] = counter;
                }
            }
            return Math.Clamp(total, 0, 100);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Null when the counter cannot be opened (a missing category, or no Windows).</summary>
    private static PerformanceCounter? CreateCounter(string category, string counter, string instance)
    {
        try
        {
            var performanceCounter = new PerformanceCounter(category, counter, instance, true);
            performanceCounter.NextValue();
            return performanceCounter;
        }
        catch
        {
            return null;
        }
    }

    private static double? ReadCounter(PerformanceCounter? counter)
    {
        if (counter == null) return null;
        try
        {
            return counter.NextValue();
        }
        catch
        {
            return null;
        }
    }

    private static string FormatPercent(double? value) => value.HasValue ? value.Value.ToString("0") + "%" : "—";

    public void OnActivate()
    {
        // The overlay raises SensorPollingStateChanged once the HUD is the visible module; this
        // covers a module created after that state was already on.
        if (OverlayWindow.IsSystemMonitorActive)
        {
            SetPolling(true);
        }
    }

    public void OnDeactivate() => _pollTimer.Stop();

    public void Dispose()
    {
        _pollTimer.Stop();
        OverlayWindow.SensorIntervalChanged -= _intervalHandler;
        OverlayWindow.SensorPollingStateChanged -= _pollingHandler;
        lock (_counterLock)
        {
            _disposed = true;
            _cpuCounter?.Dispose();
            _diskIdleCounter?.Dispose();
            _availableMemoryCounter?.Dispose();
            foreach (PerformanceCounter counter in _gpuCounters.Values)
            {
                counter.Dispose();
            }
            _gpuCounters.Clear();
        }
    }

    private readonly record struct HudSample(double? Cpu, double? Gpu, double? Ram, double? Disk, double UsedGb, double TotalGb);

    /// <summary>
    /// One tile: the metric's label, which the overlay matches to make the tile clickable, its
    /// load in percent, a caption and a bar.
    /// </summary>
    private sealed class MetricTile
    {
        private readonly TextBlock _value;
        private readonly TextBlock _caption;
        private readonly ProgressBar _bar;

        public string Label { get; }
        public Border Root { get; }

        public MetricTile(string label)
        {
            Label = label;
            _value = new TextBlock
            {
                Text = "—",
                Foreground = ThemeBrushes.TextPrimary,
                FontSize = 20,
                FontWeight = FontWeights.Bold
            };
            _caption = new TextBlock
            {
                Foreground = ThemeBrushes.TextTertiary,
                FontSize = 9.5,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            _bar = new ProgressBar
            {
                Minimum = 0,
                Maximum = 100,
                Height = 3,
                Margin = new Thickness(0, 5, 0, 0),
                BorderThickness = new Thickness(0),
                Background = ThemeBrushes.ChipBackground,
                Foreground = ThemeBrushes.Emerald
            };

            // The label is the first text of the panel; the overlay hooks the click on the
            // panel, so a transparent background makes the whole tile take it.
            var panel = new StackPanel { Background = Brushes.Transparent, VerticalAlignment = VerticalAlignment.Center };
            panel.Children.Add(new TextBlock
            {
                Text = label,
                Foreground = ThemeBrushes.SecondaryText,
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold
            });
            panel.Children.Add(_value);
            panel.Children.Add(_caption);
            panel.Children.Add(_bar);

            Root = new Border
            {
                Background = ThemeBrushes.GlassOverlay,
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(8, 6, 8, 7),
                Margin = new Thickness(3),
                Child = panel
            };
        }

        public void Show(double? percent, string caption)
        {
            _value.Text = FormatPercent(percent);
            _caption.Text = caption;
            _bar.Value = percent ?? 0;
            // Green below 60 %, amber below 85 %, red above.
            _bar.Foreground = percent >= 85 ? ThemeBrushes.Danger : percent >= 60 ? ThemeBrushes.Amber : ThemeBrushes.Emerald;
        }
    }
}
