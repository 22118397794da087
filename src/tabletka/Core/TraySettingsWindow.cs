/*
 * Builds a code-only WPF settings window that sits beside the overlay. It has a left rail of tabs
 * grouped under section headers, a header showing the active tab's icon, title and subtitle, a
 * scrolling content card, and a footer with two buttons that both save and close. The tab bodies
 * come from the OverlayWindow, which the window asks for tab titles, module counts and freshly
 * built content on every rebuild. One rebuild method recreates all visible text, the rail and the
 * hosted content together. It runs at construction, on tab selection, on explicit refresh and on
 * language change. The active tab key is the only navigation state and is stored trimmed and
 * lowercased.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Windows.Media;
using App.Services;
using tabletka.Services;
using UiStrings = Resources.UiStrings;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using Orientation = System.Windows.Controls.Orientation;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Application = System.Windows.Application;
using Control = System.Windows.Controls.Control;
using Binding = System.Windows.Data.Binding;
using ComboBox = System.Windows.Controls.ComboBox;
using StackPanel = System.Windows.Controls.StackPanel;
using Image = System.Windows.Controls.Image;
using BitmapFrame = System.Windows.Media.Imaging.BitmapFrame;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using BindingExpression = System.Windows.Data.BindingExpression;
using Cursors = System.Windows.Input.Cursors;
using Key = System.Windows.Input.Key;
using TextTrimming = System.Windows.TextTrimming;
using ToolTip = System.Windows.Controls.ToolTip;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;



namespace tabletka.Core;
/// <summary>
/// Owns only layout and navigation. Setting values live behind ConfigService and the overlay's tab
/// content; this window hosts that content and triggers a save when dismissed through Escape or
/// either footer button.
/// </summary>
public sealed class TraySettingsWindow : Window
{
    // Native Win32 dark title bar (DwmSetWindowAttribute).

    private const int DWMWA_USE_IMMERSIVE_DARK_MODE_OLD = 19;
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    private const int DWMWA_BORDER_COLOR = 34;
    private const int DWMWA_CAPTION_COLOR = 35;
    private const int DWMWA_TEXT_COLOR = 36;

    /// <summary>
    /// Returns an HRESULT that ApplyNativeDarkTitleBar ignores. Each attribute value is passed by
    /// reference as a 4-byte int, matching the sizeof(int) size argument.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int attrValue, int attrSize);

    /// <summary>
    /// Supplies tab titles, module counts and tab bodies, and receives RefreshSettingsView after
    /// each save.
    /// </summary>
    private readonly OverlayWindow _overlay;
    /// <summary>
    /// Cleared and refilled with section headers and nav items on every rebuild, so no nav element
    /// survives a tab switch.
    /// </summary>
    private readonly StackPanel _navStack;
    private readonly TextBlock _brandTitle;
    private readonly TextBlock _brandSubtitle;
    private readonly Border _headerIconHost;
    private readonly TextBlock _activeSectionTitle;
    private readonly TextBlock _activeSectionSubtitle;
    /// <summary>
    /// Part of the channel badge at the bottom of the rail; RefreshChannelBadge swaps its colours
    /// between the beta and release brush sets.
    /// </summary>
    private readonly TextBlock _channelBadgeText;
    private readonly Border _channelBadgeBorder;
    /// <summary>
    /// Gets new Content on every rebuild. Its VerticalOffset is read before the swap when the
    /// scroll position is to be kept.
    /// </summary>
    private readonly ScrollViewer _contentScroll;
    private readonly TextBlock _autoSaveHintText;
    private readonly Button _doneBtn;
    private readonly Button _closeBtn;

    // Modern Dark Navy Glass palette.
    private static readonly SolidColorBrush WindowBg = CreateBrush(255, 11, 15, 23);
    private static readonly SolidColorBrush RailBg = CreateBrush(255, 16, 21, 32);
    private static readonly SolidColorBrush CardBg = CreateBrush(255, 20, 27, 40);
    /// <summary>
    /// The first CreateBrush argument is alpha, so a brush with 40 out of 255, like this one, is
    /// mostly transparent and tints whatever lies beneath it.
    /// </summary>
    private static readonly SolidColorBrush SubtleBorder = CreateBrush(40, 148, 163, 184);
    private static readonly SolidColorBrush TextPrimary = CreateBrush(255, 241, 245, 249);
    private static readonly SolidColorBrush TextSecondary = CreateBrush(255, 203, 213, 225);
    private static readonly SolidColorBrush TextMuted = CreateBrush(255, 100, 116, 139);
    private static readonly SolidColorBrush AccentBrush = CreateBrush(255, 56, 189, 248);
    private static readonly SolidColorBrush SelectedNavBg = CreateBrush(36, 56, 189, 248);
    private static readonly SolidColorBrush SelectedNavBorder = CreateBrush(72, 56, 189, 248);
    private static readonly SolidColorBrush HoverNavBg = CreateBrush(20, 226, 232, 240);
    private static readonly SolidColorBrush BadgePillBg = CreateBrush(34, 148, 163, 184);

    /// <summary>
    /// Both badge sets follow one pattern: the same colour at alpha 38 or 32 for the fill and 85 or
    /// 72 for the border, plus an opaque text colour.
    /// </summary>
    private static readonly SolidColorBrush BetaBadgeBg = CreateBrush(38, 245, 158, 11);
    private static readonly SolidColorBrush BetaBadgeBorder = CreateBrush(85, 245, 158, 11);
    private static readonly SolidColorBrush BetaBadgeFg = CreateBrush(255, 251, 191, 36);

    private static readonly SolidColorBrush ReleaseBadgeBg = CreateBrush(32, 52, 211, 153);
    private static readonly SolidColorBrush ReleaseBadgeBorder = CreateBrush(72, 52, 211, 153);
    private static readonly SolidColorBrush ReleaseBadgeFg = CreateBrush(255, 110, 231, 183);

    /// <summary>
    /// A frozen brush is immutable, so these static instances can be shared by every element and
    /// every window of this type without one change repainting the others.
    /// </summary>
    private static SolidColorBrush CreateBrush(byte a, byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Evaluated against the current language on every access. RebuildTabsAndContent copies it once
    /// into a local so a single rebuild never mixes languages.
    /// </summary>
    private static bool IsRu =>
        string.Equals(LocalizationService.CurrentLanguage, UiStrings.LocRu(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Starts as the launcher key exactly as UiStrings returns it, while every key set later
    /// through the constructor or SelectTab is trimmed and lowercased. Nav selection and Ctrl+Tab
    /// ignore case, but GetSectionSubtitle, BuildTabVectorIcon and the zoom check compare
    /// ordinally, so the form of the key matters.
    /// </summary>
    private string _activeTab = UiStrings.TabLauncher();

    /// <summary>
    /// Exposes the stored key in its normalized form, not the string a caller passed in.
    /// </summary>
    public string ActiveTabKey => _activeTab;

    /// <summary>The overlay's relay settings tab (remote pairing by QR and the relay server).</summary>
    public const string NetTabKey = "relay";

    /// <summary>
    /// This order drives Ctrl+Tab cycling; it is the rail's order.
    /// </summary>
    private static readonly string[] OrderedTabKeys = new[]
    {
        UiStrings.TabLauncher(),
        UiStrings.TabAudio(),
        UiStrings.TabExtra(),
        UiStrings.TabYandexMusic(),
        UiStrings.TabDiscord(),
        UiStrings.TabTelegram(),
        UiStrings.TabWhatsapp(),
        UiStrings.TabOpera(),
        UiStrings.TabYoutubeTheater(),
        UiStrings.TabYoutube(),
        UiStrings.TabSettings()
    };

    /// <summary>
    /// Builds the whole element tree once and keeps references to the parts that change, then fills
    /// them through RebuildTabsAndContent. A null or blank initialTab leaves the launcher tab
    /// selected.
    /// </summary>
    public TraySettingsWindow(OverlayWindow overlay, string? initialTab = null)
    {
        _overlay = overlay;
        // Normalized the same way as in SelectTab, so a caller passing " Relay " ends up with
        // "relay".
        if (!string.IsNullOrWhiteSpace(initialTab))
            _activeTab = initialTab.Trim().ToLowerInvariant();

        // Computed here only for the initial title; RebuildTabsAndContent recomputes the same text
        // so a later language change updates it.
        var brandTitleText = IsRu ? UiStrings.AppNameRu() : UiStrings.AppNameEn();
        Title = brandTitleText + UiStrings.TitleSeparator() + CleanTabLabel(LocalizationService.T(UiStrings.TraySettingsButton()));

        Width = 880;
        Height = 620;
        MinWidth = 700;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = WindowBg;
        Foreground = TextPrimary;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        System.Windows.Media.TextOptions.SetTextFormattingMode(this, System.Windows.Media.TextFormattingMode.Ideal);
        System.Windows.Media.TextOptions.SetTextRenderingMode(this, System.Windows.Media.TextRenderingMode.ClearType);

        // A missing or unreadable icon resource only leaves the default window icon, because the
        // exception is swallowed; the rail logo below is guarded the same way.
        try { Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(UiStrings.PackIconPath())); } catch { }

        // The native window handle exists only from SourceInitialized onwards, so DWM attributes
        // cannot be applied earlier in the constructor.
        SourceInitialized += (_, _) => ApplyNativeDarkTitleBar();

        // Preview (tunnelling) handling sees Escape and Ctrl+Tab before focused controls inside
        // the hosted tab content can consume them.
        PreviewKeyDown += OnWindowPreviewKeyDown;

        var root = new Grid();
        // The rail column is fixed at 244 pixels and the content column takes the rest. With
        // MinWidth 700, the content column keeps about 456 pixels before window borders.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(244) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var leftRail = new Border
        {
            Background = RailBg,
            BorderBrush = SubtleBorder,
            BorderThickness = new Thickness(0, 0, 1, 0),
            Padding = new Thickness(12, 16, 12, 14)
        };

        // LastChildFill makes navScroll, the last child added, take the space between the brand
        // bar docked on top and the badge docked at the bottom, so the add order below matters.
        var railDock = new DockPanel { LastChildFill = true };
        var brandBar = new DockPanel { Margin = new Thickness(6, 0, 6, 14) };
        DockPanel.SetDock(brandBar, Dock.Top);

        try
        {
            var miniLogo = new Image { Source = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(UiStrings.PackIconPath())), Width = 26, Height = 26, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(miniLogo, System.Windows.Media.BitmapScalingMode.HighQuality);
            DockPanel.SetDock(miniLogo, Dock.Left);
            brandBar.Children.Add(miniLogo);
        }
        catch { }

        var brandText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        _brandTitle = new TextBlock
        {
            Text = brandTitleText,
            FontSize = 15.5,
            FontWeight = FontWeights.Bold,
            Foreground = TextPrimary
        };
        brandText.Children.Add(_brandTitle);
        _brandSubtitle = new TextBlock
        {
            FontSize = 10.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = TextMuted,
            Margin = new Thickness(0, 1, 0, 0)
        };
        brandText.Children.Add(_brandSubtitle);
        brandBar.Children.Add(brandText);

        railDock.Children.Add(brandBar);

        _channelBadgeText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        _channelBadgeBorder = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(2, 10, 2, 0),
            Cursor = Cursors.Hand,
            Child = _channelBadgeText
        };

        // Clicking the channel badge selects the settings tab through the same path as a nav
        // click, rebuilding the rail and content.
        _channelBadgeBorder.MouseLeftButtonUp += (_, _) => SelectTab(UiStrings.TabSettings());
        DockPanel.SetDock(_channelBadgeBorder, Dock.Bottom);
        railDock.Children.Add(_channelBadgeBorder);

        _navStack = new StackPanel { Orientation = Orientation.Vertical };
        var navScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _navStack
        };
        railDock.Children.Add(navScroll);

        leftRail.Child = railDock;
        Grid.SetColumn(leftRail, 0);
        root.Children.Add(leftRail);

        // Five rows: header, a 14-pixel gap, the star-sized content card, another 14-pixel gap and
        // the footer. Only row 2 grows when the window is resized.
        var rightGrid = new Grid { Margin = new Thickness(22, 18, 22, 16) };
        rightGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        rightGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(14) });
        rightGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        rightGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(14) });
        rightGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var headerDock = new DockPanel();
        // Its Child is replaced on each rebuild with the active tab's icon at 17 pixels.
        _headerIconHost = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(9),
            Background = SelectedNavBg,
            BorderBrush = SelectedNavBorder,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(_headerIconHost, Dock.Left);
        headerDock.Children.Add(_headerIconHost);

        var headerText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        _activeSectionTitle = new TextBlock { FontSize = 17.5, FontWeight = FontWeights.Bold, Foreground = TextPrimary };
        _activeSectionSubtitle = new TextBlock
        {
            FontSize = 11.5,
            Foreground = TextMuted,
            Margin = new Thickness(0, 2, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        headerText.Children.Add(_activeSectionTitle);
        headerText.Children.Add(_activeSectionSubtitle);
        headerDock.Children.Add(headerText);

        Grid.SetRow(headerDock, 0);
        rightGrid.Children.Add(headerDock);

        _contentScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(0, 0, 6, 0)
        };
        var contentCard = new Border
        {
            Background = CardBg,
            BorderBrush = SubtleBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(18, 16, 14, 16),
            Child = _contentScroll
        };
        Grid.SetRow(contentCard, 2);
        rightGrid.Children.Add(contentCard);

        var footerDock = new DockPanel { LastChildFill = true };
        var footerActions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // Docked right and added before the hint text, so the hint becomes the filling last child
        // and is what gets trimmed with an ellipsis when the footer narrows.
        DockPanel.SetDock(footerActions, Dock.Right);

        _doneBtn = new Button
        {
            MinWidth = 114,
            Height = 34,
            Padding = new Thickness(16, 0, 16, 0),
            Margin = new Thickness(0, 0, 8, 0),
            Background = AccentBrush,
            Foreground = CreateBrush(255, 6, 9, 15),
            BorderBrush = AccentBrush,
            BorderThickness = new Thickness(1),
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            Cursor = Cursors.Hand
        };
        // Done and Close run the same save-then-close sequence and differ only in styling and
        // caption.
        _doneBtn.Click += (_, _) => { SaveAndSyncOverlay(); Close(); };

        _closeBtn = new Button
        {
            MinWidth = 96,
            Height = 34,
            Padding = new Thickness(14, 0, 14, 0),
            Background = CreateBrush(22, 226, 232, 240),
            Foreground = TextSecondary,
            BorderBrush = SubtleBorder,
            BorderThickness = new Thickness(1),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand
        };
        _closeBtn.Click += (_, _) => { SaveAndSyncOverlay(); Close(); };

        footerActions.Children.Add(_doneBtn);
        footerActions.Children.Add(_closeBtn);
        footerDock.Children.Add(footerActions);

        _autoSaveHintText = new TextBlock
        {
            FontSize = 11,
            Foreground = TextMuted,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(2, 0, 12, 0)
        };
        footerDock.Children.Add(_autoSaveHintText);
        Grid.SetRow(footerDock, 4);
        rightGrid.Children.Add(footerDock);

        Grid.SetColumn(rightGrid, 1);
        root.Children.Add(rightGrid);

        Content = root;

        // Must run after every readonly element above exists, because the rebuild writes into the
        // title, brand, header, badge, footer and content elements.
        RebuildTabsAndContent(preserveScrollOffset: false);
        LocalizationService.LanguageChanged += OnLanguageChanged;
        // LanguageChanged is a static event whose handler references this window. Removing it on
        // Closed stops a closed window from being rebuilt and from being kept alive by the
        // subscription.
        Closed += (_, _) => LocalizationService.LanguageChanged -= OnLanguageChanged;
    }

    /// <summary>
    /// Applies a native dark title bar and caption colors via DWM.
    /// </summary>
    private void ApplyNativeDarkTitleBar()
    {
        try
        {
            // The handle is IntPtr.Zero if no native window exists yet; in that case nothing is
            // applied.
            var hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd == IntPtr.Zero) return;

            int dark = 1;
            // Both the current and the older attribute id are set. A failing call only returns an
            // error HRESULT, which is ignored, so the remaining attributes are still attempted.
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_OLD, ref dark, sizeof(int));

            int round = 2; // DWMWCP_ROUND
            DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref round, sizeof(int));

            // DWM colours are COLORREF values laid out as 0x00BBGGRR, so 0x201510 is red 0x10,
            // green 0x15, blue 0x20: the same 16, 21, 32 as RailBg.
            int captionColor = 0x201510;
            DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref captionColor, sizeof(int));

            int borderColor = 0x33261E;
            DwmSetWindowAttribute(hwnd, DWMWA_BORDER_COLOR, ref borderColor, sizeof(int));

            // Likewise 0xF9F5F1 is red 241, green 245, blue 249, matching TextPrimary.
            int textColor = 0xF9F5F1;
            DwmSetWindowAttribute(hwnd, DWMWA_TEXT_COLOR, ref textColor, sizeof(int));
        }
        catch { }
    }

    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // With a TextBox focused, Escape is left unhandled and the window stays open. Anywhere
        // else it saves and closes like the footer buttons.
        if (e.Key == Key.Escape &&
            !(Keyboard.FocusedElement is TextBox))
        {
            e.Handled = true;
            SaveAndSyncOverlay();
            Close();
            return;
        }

        // Ctrl+Tab / Ctrl+Shift+Tab cycles through the tabs.
        if (e.Key == Key.Tab && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            e.Handled = true;
            var backward = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
            var currentIndex = Array.FindIndex(OrderedTabKeys, k => string.Equals(k, _activeTab, StringComparison.OrdinalIgnoreCase));
            // An active key missing from the list counts as index 0. Ctrl+Tab then goes to index 1
            // and Ctrl+Shift+Tab to index 10.
            if (currentIndex < 0) currentIndex = 0;
            // Adding Length before the modulo keeps the sum non-negative, so stepping back from
            // index 0 wraps to the last tab: with 11 keys, (0 - 1 + 11) % 11 = 10.
            var nextIndex = (currentIndex + (backward ? -1 : 1) + OrderedTabKeys.Length) % OrderedTabKeys.Length;
            SelectTab(OrderedTabKeys[nextIndex]);
        }
    }

    /// <summary>
    /// Exceptions from saving or from the overlay refresh are swallowed, so callers always go on to
    /// Close. A failing Save also skips the overlay refresh.
    /// </summary>
    private void SaveAndSyncOverlay()
    {
        try
        {
            ConfigService.Save();
            _overlay.RefreshSettingsView();
        }
        catch { }
    }

    /// <summary>
    /// Switches the active tab in place.
    /// </summary>
    public void SelectTab(string tabKey)
    {
        // A blank key keeps the current tab but still rebuilds, which re-reads labels and counts
        // and scrolls back to the top.
        if (!string.IsNullOrWhiteSpace(tabKey))
            _activeTab = tabKey.Trim().ToLowerInvariant();
        RebuildTabsAndContent(preserveScrollOffset: false);
    }

    /// <summary>
    /// Rebuilds the current tab's content in place, keeping the scroll position.
    /// </summary>
    public void RefreshCurrentTab()
    {
        // The same rebuild as a tab switch with the current key, except the vertical offset taken
        // before the content swap is reapplied after layout.
        RebuildTabsAndContent(preserveScrollOffset: true);
    }

    private void RefreshChannelBadge()
    {
        // Asks UpdateManager on every rebuild, so a channel change shows on the badge at the next
        // rebuild.
        var beta = UpdateManager.IsBetaChannel();
        _channelBadgeBorder.Background = beta ? BetaBadgeBg : ReleaseBadgeBg;
        _channelBadgeBorder.BorderBrush = beta ? BetaBadgeBorder : ReleaseBadgeBorder;
        _channelBadgeBorder.ToolTip = IsRu ? UiStrings.TrayUpdaterPickerHintRu() : UiStrings.TrayUpdaterPickerHint();
        _channelBadgeText.Foreground = beta ? BetaBadgeFg : ReleaseBadgeFg;
        var channelShortName = beta ? UiStrings.TrayUpdaterChannelBeta() : UiStrings.TrayUpdaterChannelStable();
        _channelBadgeText.Text = UiStrings.ChannelBadgePrefix() + channelShortName;
    }

    private void OnLanguageChanged()
    {
        // Invoke runs the rebuild synchronously on this window's UI thread, whichever thread
        // raised LanguageChanged, and blocks that thread until the rebuild finishes.
        Dispatcher.Invoke(() => RebuildTabsAndContent(preserveScrollOffset: false));
    }

    private void RebuildTabsAndContent(bool preserveScrollOffset)
    {
        // Read before the content swap below, while the offset still refers to the old content.
        var preservedOffset = preserveScrollOffset ? _contentScroll.VerticalOffset : 0d;
        // Read once so every string in this rebuild, including those built by the local functions
        // below, uses the same language.
        var ru = IsRu;

        var brandTitleText = ru ? UiStrings.AppNameRu() : UiStrings.AppNameEn();
        var cleanFallback = CleanTabLabel(LocalizationService.T(UiStrings.TraySettingsButton()));
        Title = brandTitleText + UiStrings.TitleSeparator() + cleanFallback;
        _brandTitle.Text = brandTitleText;
        // The small line under the brand name reuses the cleaned settings caption in capitals.
        _brandSubtitle.Text = cleanFallback.ToUpperInvariant();
        _doneBtn.Content = ru ? UiStrings.OverlaySettingsFooterDoneRu() : UiStrings.OverlaySettingsFooterDone();
        _closeBtn.Content = ru ? UiStrings.TrayCloseSettingsRu() : UiStrings.TrayCloseSettings();
        _autoSaveHintText.Text = ru ? UiStrings.OverlaySettingsFooterHintRu() : UiStrings.OverlaySettingsFooterHint();
        RefreshChannelBadge();

        var tabs = _overlay.GetSettingsTabs();
        // Keys are lowercased and compared case-insensitively to match the normalized _activeTab.
        // Two overlay tabs whose keys differ only in case would make ToDictionary throw.
        var overlayLabels = tabs.ToDictionary(t => t.key.ToLowerInvariant(), t => CleanTabLabel(t.title), StringComparer.OrdinalIgnoreCase);
        // Feeds the launcher item's badge: with 5 of 8 modules enabled it reads 5, then
        // ModulesCountSeparator, then 8.
        var (enabledModules, totalModules) = _overlay.GetModulesCountSummary();

        _navStack.Children.Clear();
        // Stays the settings caption when no rail item matches the active key; AddNavItem
        // overwrites it for the selected item.
        string activeLabel = cleanFallback;

        // Items are added in the same order as OrderedTabKeys, so Ctrl+Tab walks the rail from top
        // to bottom. Adding or moving a tab means editing both lists.
        AddNavSectionHeader(UiStrings.SettingsSectionGeneralRu(), UiStrings.SettingsSectionGeneralEn(), first: true);
        AddNavItem(UiStrings.TabLauncher(), UiStrings.TabLauncherRu(), UiStrings.TabLauncherEn(), $"{enabledModules}{UiStrings.ModulesCountSeparator()}{totalModules}");
        AddNavItem(UiStrings.TabAudio(), UiStrings.TabAudioRu(), UiStrings.TabAudioEn());
        // Extra uses one fallback name for both languages.
        AddNavItem(UiStrings.TabExtra(), UiStrings.TabExtraName(), UiStrings.TabExtraName());
        AddNavItem(UiStrings.TabYandexMusic(), UiStrings.TabYandexMusicRu(), UiStrings.TabYandexMusicEn());

        AddNavSectionHeader(UiStrings.SettingsSectionIntegrationsRu(), UiStrings.SettingsSectionIntegrationsEn());
        AddNavItem(UiStrings.TabDiscord(), UiStrings.TabDiscordRu(), UiStrings.TabDiscordEn());
        AddNavItem(UiStrings.TabTelegram(), UiStrings.TabTelegramRu(), UiStrings.TabTelegramEn());
        AddNavItem(UiStrings.TabWhatsapp(), UiStrings.TabWhatsappRu(), UiStrings.TabWhatsappEn());
        AddNavItem(UiStrings.TabOpera(), UiStrings.TabOperaRu(), UiStrings.TabOperaEn());
        AddNavItem(UiStrings.TabYoutubeTheater(), UiStrings.TabYoutubeTheaterRu(), UiStrings.TabYoutubeTheaterEn());
        AddNavItem(UiStrings.TabYoutube(), UiStrings.TabYoutubeRu(), UiStrings.TabYoutubeEn());

        AddNavSectionHeader(UiStrings.SettingsSectionInfoRu(), UiStrings.SettingsSectionInfoEn());
        AddNavItem(UiStrings.TabSettings(), UiStrings.TabSettingsRu(), UiStrings.TabSettingsEn());

        // Local functions may be called above their declaration; they capture ru, overlayLabels
        // and activeLabel from the enclosing rebuild. first shrinks the top margin from 12 to 2
        // for the topmost header.
        void AddNavSectionHeader(string titleRu, string titleEn, bool first = false)
        {
            var hdr = new TextBlock
            {
                Text = (ru ? titleRu : titleEn).ToUpperInvariant(),
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Foreground = TextMuted,
                Margin = new Thickness(10, first ? 2 : 12, 6, 5)
            };
            _navStack.Children.Add(hdr);
        }

        void AddNavItem(string key, string fallbackRu, string fallbackEn, string? rightBadge = null)
        {
            // An overlay-supplied title wins when present and not blank; otherwise the built-in
            // Russian or English fallback is used.
            var label = overlayLabels.TryGetValue(key, out var overlayLabel) && !string.IsNullOrWhiteSpace(overlayLabel)
                ? overlayLabel
                : (ru ? fallbackRu : fallbackEn);

            if (key == UiStrings.TabLauncher())
            {
                // Only the launcher label gets this second pattern pass on top of CleanTabLabel;
                // its count is shown separately by the badge built below.
                label = Regex.Replace(label, UiStrings.TabLauncherCountRxSanitize(), UiStrings.RegexReplacement()).Trim();
            }

            // Captured by the hover and click lambdas below, which fixes the item's look until the
            // next rebuild replaces it.
            var isSelected = string.Equals(_activeTab, key, StringComparison.OrdinalIgnoreCase);
            if (isSelected) activeLabel = label;

            // Inner Dock for icon + text + badge
            var innerDock = new DockPanel { LastChildFill = true };

            // Right badge
            if (!string.IsNullOrWhiteSpace(rightBadge))
            {
                // A corner radius of 999 far exceeds the badge height, so the ends render fully
                // rounded as a pill.
                var badgeBorder = new Border
                {
                    Background = isSelected ? SelectedNavBorder : BadgePillBg,
                    CornerRadius = new CornerRadius(999),
                    Padding = new Thickness(7, 1.5, 7, 1.5),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(6, 0, 0, 0),
                    Child = new TextBlock
                    {
                        Text = rightBadge,
                        FontSize = 10,
                        FontWeight = FontWeights.Bold,
                        Foreground = isSelected ? TextPrimary : TextSecondary
                    }
                };
                DockPanel.SetDock(badgeBorder, Dock.Right);
                innerDock.Children.Add(badgeBorder);
            }

            // Icon
            var iconViewbox = new Viewbox
            {
                Width = 15,
                Height = 15,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
                Child = BuildTabVectorIcon(key, isSelected ? AccentBrush : TextMuted)
            };
            // Docked left after the badge was docked right, which leaves the label as the last
            // child to fill and trim between them.
            DockPanel.SetDock(iconViewbox, Dock.Left);
            innerDock.Children.Add(iconViewbox);

            // Label
            var navText = new TextBlock
            {
                Text = label,
                FontSize = 12.5,
                FontWeight = isSelected ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = isSelected ? TextPrimary : TextSecondary,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            innerDock.Children.Add(navText);

            // A Transparent rather than null background keeps the whole padded area hit-testable,
            // so clicks between the icon and the text still reach the item.
            var itemBorder = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 7.5, 10, 7.5),
                Margin = new Thickness(0, 0, 0, 2),
                Background = isSelected ? SelectedNavBg : Brushes.Transparent,
                BorderBrush = isSelected ? SelectedNavBorder : Brushes.Transparent,
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Child = innerDock
            };

            // Accent stripe for the active item
            var navItemGrid = new Grid();
            navItemGrid.Children.Add(itemBorder);
            if (isSelected)
            {
                // The Grid layers the stripe over the item's left edge; IsHitTestVisible false
                // lets clicks on the stripe fall through to itemBorder.
                var accentStripe = new Border
                {
                    Width = 3,
                    Height = 16,
                    CornerRadius = new CornerRadius(1.5),
                    Background = AccentBrush,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center,
                    IsHitTestVisible = false
                };
                navItemGrid.Children.Add(accentStripe);
            }

            // Hover tint applies only to unselected items, so the selected background is never
            // replaced while the pointer passes over it.
            itemBorder.MouseEnter += (_, _) => { if (!isSelected) itemBorder.Background = HoverNavBg; };
            itemBorder.MouseLeave += (_, _) => { if (!isSelected) itemBorder.Background = Brushes.Transparent; };
            itemBorder.MouseLeftButtonUp += (_, e) =>
            {
                // Marked handled before SelectTab rebuilds the rail, which removes this very
                // element from the tree during its own click.
                e.Handled = true;
                SelectTab(key);
            };
            _navStack.Children.Add(navItemGrid);
        }

        // Shows the label chosen by AddNavItem, or the settings caption when the active key has no
        // rail item.
        _activeSectionTitle.Text = activeLabel;
        // An unmatched key gives an empty subtitle rather than an error; likewise it gets the
        // default icon on the next line.
        _activeSectionSubtitle.Text = GetSectionSubtitle(_activeTab, ru);
        _headerIconHost.Child = new Viewbox { Width = 17, Height = 17, Child = BuildTabVectorIcon(_activeTab, AccentBrush) };

        // Called on every rebuild; the returned element replaces whatever the content card showed
        // before.
        var tabBody = _overlay.BuildFreshSettingsTabContent(_activeTab);
        // Hand the live content element over to our scroll viewer by unhosting it
        // from the overlay's own scroll container BEFORE inserting it here — a WPF
        // element can only have one parent at a time.
        if (tabBody is ScrollViewer previousTabScroll && previousTabScroll.Content is UIElement previousTabContent)
        {
            previousTabScroll.Content = null;
            tabBody = previousTabContent;
        }
        // Uniform slight zoom (12%) for every tab except the two that manage
        // their own layout.
        if (_activeTab != UiStrings.TabLauncher() && _activeTab != UiStrings.TabYandexMusic()
            && tabBody is FrameworkElement tabFrame)
        {
            // LayoutTransform, unlike RenderTransform, scales before layout, so the enlarged size
            // is what the scroll viewer measures. A body 1000 pixels tall gives an extent of 1120.
            tabFrame.LayoutTransform = new System.Windows.Media.ScaleTransform(1.12, 1.12);
        }
        // A ScrollViewer body whose Content is not a UIElement skips the unwrap above and is
        // hosted whole, nested inside this scroll viewer.
        _contentScroll.Content = tabBody;

        if (preserveScrollOffset && preservedOffset > 0)
        {
            // Defer one pass: the new content hasn't finished laying out yet, so an
            // immediate ScrollToVerticalOffset would clamp/no-op against the stale extent.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
                _contentScroll.ScrollToVerticalOffset(preservedOffset)));
        }
        else
        {
            // Tab switches and language changes start at the top, and so does a refresh taken at
            // offset 0.
            _contentScroll.ScrollToTop();
        }
    }

    /// <summary>
    /// Returns an empty string for null or blank input. Otherwise it strips the UiStrings count
    /// pattern, and if that leaves nothing it returns the trimmed original, so a label never
    /// vanishes entirely.
    /// </summary>
    private static string CleanTabLabel(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        var s = raw.Trim();
        s = Regex.Replace(s, UiStrings.TabCountRxClean(), UiStrings.RegexReplacement());
        var cleaned = s.Trim();
        return string.IsNullOrWhiteSpace(cleaned) ? raw.Trim() : cleaned;
    }

    /// <summary>
    /// Returns the Russian or English subtitle for a tab key, or an empty string for any key that
    /// none of the eleven guards matches.
    /// </summary>
    private static string GetSectionSubtitle(string key, bool ru)
    {
        // Guarded discards are used because the UiStrings keys are method results, not constants,
        // and switch patterns need constants. Each guard compares ordinally and case-sensitively.
        return key switch
        {
            _ when key == UiStrings.TabLauncher() => ru ? UiStrings.SettingsSectionLauncherSubRu() : UiStrings.SettingsSectionLauncherSubEn(),
            _ when key == UiStrings.TabAudio() => ru ? UiStrings.SettingsSectionAudioSubRu() : UiStrings.SettingsSectionAudioSubEn(),
            _ when key == UiStrings.TabExtra() => ru ? UiStrings.SettingsSectionExtraSubRu() : UiStrings.SettingsSectionExtraSubEn(),
            _ when key == UiStrings.TabYandexMusic() => ru ? UiStrings.SettingsSectionYandexSubRu() : UiStrings.SettingsSectionYandexSubEn(),
            _ when key == UiStrings.TabDiscord() => ru ? UiStrings.SettingsSectionDiscordSubRu() : UiStrings.SettingsSectionDiscordSubEn(),
            _ when key == UiStrings.TabTelegram() => ru ? UiStrings.SettingsSectionTelegramSubRu() : UiStrings.SettingsSectionTelegramSubEn(),
            _ when key == UiStrings.TabWhatsapp() => ru ? UiStrings.SettingsSectionWhatsappSubRu() : UiStrings.SettingsSectionWhatsappSubEn(),
            _ when key == UiStrings.TabOpera() => ru ? UiStrings.SettingsSectionOperaSubRu() : UiStrings.SettingsSectionOperaSubEn(),
            _ when key == UiStrings.TabYoutubeTheater() => ru ? UiStrings.SettingsSectionTheaterSubRu() : UiStrings.SettingsSectionTheaterSubEn(),
            _ when key == UiStrings.TabYoutube() => ru ? UiStrings.SettingsSectionYoutubeSubRu() : UiStrings.SettingsSectionYoutubeSubEn(),
            _ when key == UiStrings.TabSettings() => ru ? UiStrings.SettingsSectionSettingsSubRu() : UiStrings.SettingsSectionSettingsSubEn(),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Draws the tab's outline path at its 24-by-24 design size; callers wrap it in a Viewbox that
    /// scales it to 15 or 17 pixels.
    /// </summary>
    private static UIElement BuildTabVectorIcon(string key, System.Windows.Media.Brush stroke)
    {
        // The settings tab has no case of its own and, like any unmatched key, gets IconDefault.
        var pathData = key switch
        {
            _ when key == UiStrings.TabLauncher() => UiStrings.IconLauncher(),
            _ when key == UiStrings.TabAudio() => UiStrings.IconAudio(),
            _ when key == UiStrings.TabExtra() => UiStrings.IconExtra(),
            _ when key == UiStrings.TabYandexMusic() => UiStrings.IconYandexMusic(),
            _ when key == UiStrings.TabDiscord() => UiStrings.IconDiscord(),
            _ when key == UiStrings.TabTelegram() => UiStrings.IconTelegram(),
            _ when key == UiStrings.TabWhatsapp() => UiStrings.IconWhatsapp(),
            _ when key == UiStrings.TabOpera() => UiStrings.IconOpera(),
            _ when key == UiStrings.TabYoutubeTheater() => UiStrings.IconYoutubeTheater(),
            _ when key == UiStrings.TabYoutube() => UiStrings.IconYoutube(),
            _ => UiStrings.IconDefault()
        };

        // The fixed 24-by-24 canvas gives the Viewbox a known size to scale from, since a Path on
        // a Canvas reports no size of its own.
        var canvas = new Canvas { Width = 24, Height = 24 };
        // Geometry.Parse builds the geometry anew on every call. With no Fill set, only the
        // outline is drawn, in the given stroke brush with round caps and joins.
        canvas.Children.Add(new System.Windows.Shapes.Path
        {
            Data = System.Windows.Media.Geometry.Parse(pathData),
            Stroke = stroke,
            StrokeThickness = 1.9,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round
        });
        return canvas;
    }
}
