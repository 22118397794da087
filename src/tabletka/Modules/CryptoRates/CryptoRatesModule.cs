using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using tabletka.Core;
using tabletka.Models;
using tabletka.Services;

namespace tabletka.Modules.CryptoRates;

/// <summary>
/// Current prices of the coins chosen in the settings (AppConfig.CryptoRatesCoins) with their
/// 24-hour change, from CoinGecko, refreshed every minute while the tab is shown.
/// </summary>
public sealed class CryptoRatesModule : IIslandModule, IDisposable
{
    private readonly OverlayWindow _overlay;
    private readonly DispatcherTimer _refreshTimer;
    private readonly Action<bool> _fullscreenHandler;

    private readonly TextBlock _compactText;
    private readonly TextBlock _footerStatus;
    private readonly StackPanel _ratesPanel;

    private bool _isLoading;
    private DateTime _lastFetchUtc = DateTime.MinValue;
    private string _lastCoins = string.Empty;

    public string Name => LocalizationService.T(OverlayTabNames.CryptoRates);
    public UIElement CompactView { get; }
    public UIElement ExpandedView { get; }

    public CryptoRatesModule(OverlayWindow overlay)
    {
        _overlay = overlay;

        _compactText = new TextBlock
        {
            Text = LocalizationService.T("rates.loading"),
            Foreground = ThemeBrushes.TextPrimary,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        CompactView = _compactText;

        var masterGrid = new Grid();
        masterGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        masterGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        _ratesPanel = new StackPanel();
        var listScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 0, 0, 5),
            Content = _ratesPanel
        };
        Grid.SetRow(listScroll, 0);

        var footer = new DockPanel();
        var refreshBtn = ThemeBrushes.MakeIconButton("↻", new Thickness(8, 3, 8, 3), 11);
        refreshBtn.ToolTip = LocalizationService.T("refresh");
        refreshBtn.Click += async (_, _) => await RefreshRatesAsync();
        DockPanel.SetDock(refreshBtn, Dock.Right);
        _footerStatus = new TextBlock
        {
            Foreground = ThemeBrushes.TextTertiary,
            FontSize = 10.5,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        footer.Children.Add(refreshBtn);
        footer.Children.Add(_footerStatus);
        Grid.SetRow(footer, 1);

        masterGrid.Children.Add(listScroll);
        masterGrid.Children.Add(footer);
        ExpandedView = masterGrid;

        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _refreshTimer.Tick += async (_, _) => await RefreshRatesAsync();

        _fullscreenHandler = hidden =>
        {
            if (hidden)
                _refreshTimer.Stop();
            else if (ExpandedView?.IsVisible == true || CompactView?.IsVisible == true)
                _refreshTimer.Start();
        };
        OverlayWindow.FullscreenStateChanged += _fullscreenHandler;
    }

    private static List<string> ConfiguredCoins() => ConfigService.Current.CryptoRatesCoins ?? new List<string>();

    private static string CoinsKey() => string.Join(",", ConfiguredCoins());

    /// <summary>
    /// Runs on the UI thread; an overlapping call is dropped. A failed request keeps the last
    /// prices on screen and says so in the footer.
    /// </summary>
    private async Task RefreshRatesAsync()
    {
        if (_isLoading) return;
        _isLoading = true;
        try
        {
            List<string> coins = ConfiguredCoins();
            _lastCoins = string.Join(",", coins);
            if (coins.Count == 0)
            {
                _ratesPanel.Children.Clear();
                _compactText.Text = LocalizationService.T("rates.no_coins");
                _footerStatus.Text = LocalizationService.T("rates.no_coins_hint");
                return;
            }

            _footerStatus.Text = LocalizationService.T("rates.loading");
            List<CoinPrice> prices = await CoinPriceFeed.FetchAsync(coins);
            _lastFetchUtc = DateTime.UtcNow;
            RenderRates(prices);
            _footerStatus.Text = string.Format(LocalizationService.T("rates.updated"), DateTime.Now.ToString("HH:mm:ss"));
        }
        catch
        {
            if (_ratesPanel.Children.Count == 0) _compactText.Text = LocalizationService.T("rates.error");
            _footerStatus.Text = LocalizationService.T("rates.error");
        }
        finally
        {
            _isLoading = false;
        }
    }

    private void RenderRates(List<CoinPrice> prices)
    {
        _ratesPanel.Children.Clear();
        if (prices.Count == 0)
        {
            _compactText.Text = LocalizationService.T("rates.no_prices");
            _ratesPanel.Children.Add(new TextBlock
            {
                Text = LocalizationService.T("rates.no_prices"),
                Foreground = ThemeBrushes.TextTertiary,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap
            });
            return;
        }

        CoinPrice first = prices[0];
        _compactText.Text = $"{DisplayName(first.CoinId)} {FormatPrice(first.PriceUsd)} {FormatChange(first.Change24hPercent)}".Trim();

        foreach (CoinPrice price in prices)
        {
            var row = ThemeBrushes.MakeCard(new Thickness(9, 5, 9, 5), new Thickness(0, 0, 0, 4), 9, false);
            var rowPanel = new DockPanel();

            var changeText = new TextBlock
            {
                Text = FormatChange(price.Change24hPercent),
                Foreground = price.Change24hPercent > 0 ? ThemeBrushes.Success
                    : price.Change24hPercent < 0 ? ThemeBrushes.Danger
                    : ThemeBrushes.TextTertiary,
                FontSize = 10.5,
                FontWeight = FontWeights.Bold,
                MinWidth = 56,
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(changeText, Dock.Right);

            var priceText = new TextBlock
            {
                Text = FormatPrice(price.PriceUsd),
                Foreground = ThemeBrushes.TextPrimary,
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(priceText, Dock.Right);

            var nameText = new TextBlock
            {
                Text = DisplayName(price.CoinId),
                Foreground = ThemeBrushes.SecondaryText,
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };

            rowPanel.Children.Add(changeText);
            rowPanel.Children.Add(priceText);
            rowPanel.Children.Add(nameText);
            row.Child = rowPanel;
            _ratesPanel.Children.Add(row);
        }
    }

    /// <summary>"the-open-network" reads as "The Open Network".</summary>
    private static string DisplayName(string coinId)
        => CultureInfo.CurrentCulture.TextInfo.ToTitleCase(coinId.Replace('-', ' '));

    /// <summary>Cents for prices from one dollar up; small coins keep up to six decimals.</summary>
    private static string FormatPrice(double usd)
        => "$" + (usd >= 1 ? usd.ToString("N2") : usd.ToString("0.######"));

    private static string FormatChange(double? percent)
        => percent.HasValue ? percent.Value.ToString("+0.00;-0.00;0.00") + "%" : string.Empty;

    /// <summary>The "rates" page of the settings tabs: the coins the tab shows.</summary>
    public static UIElement BuildRatesSettingsPanel()
    {
        var root = new StackPanel { Margin = new Thickness(4) };
        root.Children.Add(new TextBlock
        {
            Text = LocalizationService.T("rates.settings_title"),
            Foreground = ThemeBrushes.TextPrimary,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 4)
        });
        root.Children.Add(new TextBlock
        {
            Text = LocalizationService.T("rates.settings_hint"),
            Foreground = ThemeBrushes.TextTertiary,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        });

        var row = new DockPanel();
        var saveBtn = ThemeBrushes.MakeSecondaryButton(LocalizationService.T("rates.save"), new Thickness(10, 4, 10, 4), 11);
        saveBtn.Margin = new Thickness(6, 0, 0, 0);
        DockPanel.SetDock(saveBtn, Dock.Right);
        var coinsBox = new TextBox
        {
            Text = string.Join(", ", ConfiguredCoins()),
            Background = ThemeBrushes.CardBackground,
            Foreground = ThemeBrushes.TextPrimary,
            CaretBrush = ThemeBrushes.TextPrimary,
            BorderBrush = ThemeBrushes.InputBorder,
            Padding = new Thickness(6, 4, 6, 4),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        row.Children.Add(saveBtn);
        row.Children.Add(coinsBox);
        root.Children.Add(row);

        var statusText = new TextBlock
        {
            Foreground = ThemeBrushes.TextTertiary,
            FontSize = 10.5,
            Margin = new Thickness(0, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        root.Children.Add(statusText);

        // The overlay takes the keyboard only while the box has focus; in another window the box
        // works as it is.
        coinsBox.PreviewMouseLeftButtonDown += (_, _) =>
        {
            if (Window.GetWindow(coinsBox) is OverlayWindow overlay) overlay.EnableKeyboardInput(true);
        };
        coinsBox.LostKeyboardFocus += (_, _) =>
        {
            if (Window.GetWindow(coinsBox) is OverlayWindow overlay) overlay.EnableKeyboardInput(false);
        };

        Action save = () =>
        {
            ConfigService.Current.CryptoRatesCoins = CoinPriceFeed.ParseCoinList(coinsBox.Text);
            ConfigService.Save();
            coinsBox.Text = string.Join(", ", ConfigService.Current.CryptoRatesCoins);
            statusText.Text = LocalizationService.T("rates.saved");
        };
        saveBtn.Click += (_, _) => save();
        coinsBox.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            save();
        };
        return root;
    }

    public void OnActivate()
    {
        _refreshTimer.Start();
        // A fetch older than the timer period, or one for other coins, is renewed at once.
        if (DateTime.UtcNow - _lastFetchUtc >= _refreshTimer.Interval || CoinsKey() != _lastCoins)
        {
            _ = RefreshRatesAsync();
        }
    }

    public void OnDeactivate() => _refreshTimer.Stop();

    public void Dispose()
    {
        _refreshTimer.Stop();
        OverlayWindow.FullscreenStateChanged -= _fullscreenHandler;
    }
}
