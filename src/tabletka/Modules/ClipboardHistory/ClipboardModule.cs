/*
 * Keeps a history of copied texts for an overlay tab and shows it as one compact line plus a list.
 * The constructor builds both views, then registers a hidden message-only window as a clipboard
 * listener; each clipboard change reaches ListenerWndProc, which adds the text to the history.
 * Every change to the history, whether from the clipboard, a delete button or Clear, ends in
 * RenderEntries, which rebuilds all rows from scratch. Listening is tied to the module's lifetime
 * rather than to tab activation, and it ends only in Dispose.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using UiStrings = global::Resources.UiStrings;
using tabletka.Core;
using tabletka.Models;
using tabletka.Services;

namespace tabletka.Modules.ClipboardHistory;

/// <summary>
/// Clipboard history: from its creation (at start, while the tab is enabled) a message-only
/// window listens for clipboard changes and each new text goes to the top of the history. The tab
/// lists the entries; a click copies one back, the cross removes one, Clear empties the list.
/// </summary>
public sealed class ClipboardModule : IIslandModule, IDisposable
{
    private const int WM_CLIPBOARDUPDATE = 0x031D;
    private static readonly IntPtr HWND_MESSAGE = new(-3);

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report the Win32 code when registration fails.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AddClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

    private readonly OverlayWindow _overlay;
    private readonly ClipboardHistoryList _history = new();
    /// <summary>
    /// Lives as long as the module; Dispose unregisters it and releases it.
    /// </summary>
    private readonly HwndSource _listenerSource;
    private readonly TextBlock _compactText;
    private readonly TextBlock _statusText;
    private readonly StackPanel _listPanel;

    public string Name => LocalizationService.T(OverlayTabNames.Clipboard);
    public UIElement CompactView { get; }
    public UIElement ExpandedView { get; }

    public ClipboardModule(OverlayWindow overlay)
    {
        _overlay = overlay;

        // The compact view shows the newest entry on one line, cut with an ellipsis when too long.
        _compactText = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        CompactView = _compactText;

        var grid = new Grid();
        // The list row takes the free height and the footer keeps its natural height below it.
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var scrollViewer = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 0, 0, 5),
            Padding = new Thickness(0, 0, 10, 0)
        };
        _listPanel = new StackPanel();
        scrollViewer.Content = _listPanel;
        Grid.SetRow(scrollViewer, 0);

        var footerRow = new DockPanel();
        _statusText = new TextBlock
        {
            Text = LocalizationService.T("clipboard.hint"),
            Foreground = ThemeBrushes.Dim,
            FontSize = 10.5,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        DockPanel.SetDock(_statusText, Dock.Left);
        var btnClear = ThemeBrushes.Btn(LocalizationService.T("clipboard.clear"), new Thickness(9, 3, 9, 3), 10.5);
        btnClear.HorizontalAlignment = HorizontalAlignment.Right;
        // After clearing, RenderEntries shows the empty-list text in the compact view and leaves
        // no rows.
        btnClear.Click += (_, _) =>
        {
            _history.Clear();
            RenderEntries();
        };
        footerRow.Children.Add(_statusText);
        footerRow.Children.Add(btnClear);
        Grid.SetRow(footerRow, 1);

        grid.Children.Add(scrollViewer);
        grid.Children.Add(footerRow);
        ExpandedView = grid;

        // A message-only window (parent HWND_MESSAGE) is never shown; it only receives
        // WM_CLIPBOARDUPDATE once registered as a clipboard format listener.
        _listenerSource = new HwndSource(new HwndSourceParameters(nameof(ClipboardModule)) { ParentWindow = HWND_MESSAGE, WindowStyle = 0 });
        _listenerSource.AddHook(ListenerWndProc);
        // On failure the module still builds and shows its views but receives no clipboard
        // changes; the Win32 error code goes to the log.
        if (!AddClipboardFormatListener(_listenerSource.Handle))
            UpdateHelper.LogMessage("clipboard", "AddClipboardFormatListener failed: " + Marshal.GetLastWin32Error());

        // At first the history is empty, so this sets the compact view's empty text.
        RenderEntries();
    }

    private IntPtr ListenerWndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Every other message is left unhandled and passes on to default processing.
        if (msg == WM_CLIPBOARDUPDATE)
        {
            // Another process may still hold the clipboard open; such a change is skipped.
            try
            {
                // Add returns false for blank text or text equal to the newest entry, so the rows
                // are rebuilt only when the history really changed.
                if (Clipboard.ContainsText() && _history.Add(Clipboard.GetText()))
                    RenderEntries();
            }
            catch { }
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Rebuilds the rows from the history and sets the compact text to the newest entry.
    /// </summary>
    private void RenderEntries()
    {
        // Rows are rebuilt rather than updated, which keeps each row's captured index equal to its
        // place in the history.
        _listPanel.Children.Clear();
        var entries = _history.Entries;
        _compactText.Text = entries.Count > 0 ? SingleLine(entries[0]) : LocalizationService.T("clipboard.empty");

        for (int i = 0; i < entries.Count; i++)
        {
            // Copied out of the loop variable so each row's handlers keep their own index and
            // text.
            int idx = i;
            string entry = entries[i];

            // The newest entry gets a tinted background and a border; the others get a fainter
            // background and no border.
            var rowBorder = new Border
            {
                Background = new SolidColorBrush(i == 0 ? Color.FromArgb(34, 94, 234, 212) : Color.FromArgb(20, 226, 232, 240)),
                BorderBrush = i == 0 ? new SolidColorBrush(Color.FromArgb(69, 94, 234, 212)) : Brushes.Transparent,
                BorderThickness = new Thickness(i == 0 ? 1 : 0),
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(8, 4, 6, 4),
                Margin = new Thickness(0, 0, 0, 3),
                Cursor = Cursors.Hand,
                ToolTip = entry
            };
            // Copying raises WM_CLIPBOARDUPDATE, which moves the entry to the top.
            rowBorder.MouseLeftButtonUp += (_, e) =>
            {
                // Marked handled so the click does not go on to parents in the overlay.
                e.Handled = true;
                try
                {
                    Clipboard.SetText(entry);
                    // The status keeps this text until OnActivate puts the hint back.
                    _statusText.Text = LocalizationService.T("clipboard.copied");
                }
                catch { }
            };

            var rowPanel = new DockPanel();
            var btnDelete = new Button
            {
                Content = UiStrings.DeleteGlyph(),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                FontSize = 9.5,
                Padding = new Thickness(4, 0, 4, 0),
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = LocalizationService.T("clipboard.remove")
            };
            btnDelete.Click += (_, e) =>
            {
                e.Handled = true;
                // The index is valid because every removal or clipboard change rebuilds the rows
                // with fresh indices.
                _history.RemoveAt(idx);
                RenderEntries();
            };
            DockPanel.SetDock(btnDelete, Dock.Right);

            var contentBlock = new TextBlock
            {
                Text = SingleLine(entry),
                Foreground = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                FontSize = 10.5,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };

            rowPanel.Children.Add(btnDelete);
            rowPanel.Children.Add(contentBlock);
            rowBorder.Child = rowPanel;
            _listPanel.Children.Add(rowBorder);
        }
    }

    /// <summary>
    /// The full text, line breaks included, stays in the row's tooltip and is what a click copies
    /// back.
    /// </summary>
    private static string SingleLine(string text)
        => text.Replace(UiStrings.CrLf(), UiStrings.Space()).Replace(UiStrings.Lf(), UiStrings.Space()).Trim();

    public void OnActivate()
    {
        // Puts back the hint that a copy may have replaced.
        _statusText.Text = LocalizationService.T("clipboard.hint");
    }

    /// <summary>
    /// Nothing stops here: the listener keeps adding clipboard texts while the tab is hidden.
    /// </summary>
    public void OnDeactivate()
    {
    }

    public void Dispose()
    {
        // The listener is unregistered before the hook is removed and the window released, so the
        // module gets no clipboard messages after Dispose.
        RemoveClipboardFormatListener(_listenerSource.Handle);
        _listenerSource.RemoveHook(ListenerWndProc);
        _listenerSource.Dispose();
    }
}
