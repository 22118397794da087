/*
 * Runs a snippet module for the overlay with two views. The compact view is one line showing the
 * first saved snippet. The expanded view lists every snippet: clicking a row copies its content to
 * the clipboard, dragging a row or using the arrow buttons reorders the list, and a button on each
 * row deletes that snippet. ConfigService.Current.SavedSnippets holds all state. Every add, move
 * and delete changes that list, saves the config and then calls RenderSnippets, which rebuilds all
 * rows, so a row's index in _listPanel always equals its snippet's index in the list. Four drag
 * fields are shared by the mouse handlers of every row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using UiStrings = global::Resources.UiStrings;
using App.Services;
using tabletka.Core;
using tabletka.Services;
using tabletka.Models;

namespace tabletka.Modules.Snippets
{
    public class SnippetsModule : IIslandModule
    {
        /// <summary>
        /// The overlay hosts the add-snippet sub-pill and turns keyboard input on and off while its
        /// text boxes have focus.
        /// </summary>
        private readonly OverlayWindow _overlay;

        public string Name => LocalizationService.T(UiStrings.ModuleName());
        /// <summary>
        /// The same TextBlock as _compactText, so later text changes made through that field show
        /// up here directly.
        /// </summary>
        public System.Windows.UIElement CompactView { get; }
        public System.Windows.UIElement ExpandedView { get; }

        private readonly System.Windows.Controls.TextBlock _compactText;
        private readonly System.Windows.Controls.TextBlock _statusText;
        /// <summary>
        /// Holds exactly one Border per snippet, in list order; the drag and restyle code reads
        /// child indices as list indices.
        /// </summary>
        private readonly System.Windows.Controls.StackPanel _listPanel;

        /// <summary>
        /// Lets the wheel scroll only when the pointer is near the scrollbar. For a viewer 300
        /// wide, only positions with X of 268 or more pass. Elsewhere the base handler is never
        /// called, so the list does not scroll.
        /// </summary>
        private sealed class ScrollBarOnlyScrollViewer : System.Windows.Controls.ScrollViewer
        {
            protected override void OnMouseWheel(System.Windows.Input.MouseWheelEventArgs e)
            {
                var mousePos = e.GetPosition(this);
                // The ActualWidth check matters: with an unmeasured width of 0 the threshold would
                // be -32, and every pointer position would pass.
                if (ActualWidth > 0 && mousePos.X >= ActualWidth - 32 && ScrollableHeight > 0)
                {
                    base.OnMouseWheel(e);
                }
            }
        }

        /// <summary>
        /// Seeds default snippets into an empty config, builds both views, then renders the list
        /// once. The expanded view is a grid with the scrolling list above a footer that holds the
        /// status text and the add button.
        /// </summary>
        public SnippetsModule(OverlayWindow overlay)
        {
            _overlay = overlay;

            // Seed default snippets if empty
            if (ConfigService.Current.SavedSnippets.Count == 0)
            {
                ConfigService.Current.SavedSnippets.AddRange(new[]
                {
                    new SnippetEntry { Title = UiStrings.ExampleLoginTitle(), Content = UiStrings.ExampleLoginContent() },
                    new SnippetEntry { Title = UiStrings.ExampleEmailTitle(), Content = UiStrings.ExampleEmailContent() },
                    new SnippetEntry { Title = UiStrings.ExampleMeetingTitle(), Content = UiStrings.ExampleMeetingContent() },
                    new SnippetEntry { Title = UiStrings.ExampleQueryTitle(), Content = UiStrings.ExampleQueryContent() },
                    new SnippetEntry { Title = UiStrings.ExampleTimeoutTitle(), Content = LocalizationService.T(UiStrings.ExampleTimeoutContent()) }
                });
                // Saving here persists the defaults, so the list is no longer empty the next time
                // this constructor runs and seeding is skipped.
                ConfigService.Save();
            }

            // Compact View — shows the topmost snippet
            _compactText = new TextBlock
            {
                Text = LocalizationService.T(UiStrings.CompactPlaceholder()),
                Foreground = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            CompactView = _compactText;

            // Expanded View
            var grid = new Grid();
            // The star row takes all the height left over, so the list scrolls inside it while the
            // footer below keeps its natural height.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // List
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Add Button

            // List Panel with scroll viewer
            var scrollViewer = new ScrollBarOnlyScrollViewer
            {
                Tag = UiStrings.ScrollViewerTag(),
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
                Text = LocalizationService.T(UiStrings.StatusHint()),
                Foreground = ThemeBrushes.Dim,
                FontSize = 10.5,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // The add button is the DockPanel's last child, so it fills the remaining width. Its
            // Right alignment keeps it pinned to the right edge next to the left-docked status
            // text.
            DockPanel.SetDock(_statusText, Dock.Left);
            var btnAdd = ThemeBrushes.Btn(LocalizationService.T(UiStrings.AddSnippet()), new Thickness(9, 3, 9, 3), 10.5);
            btnAdd.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            // The same button both opens and closes the add sub-pill, because
            // OpenAddSnippetSubPill toggles.
            btnAdd.Click += (_, _) => OpenAddSnippetSubPill();

            footerRow.Children.Add(_statusText);
            footerRow.Children.Add(btnAdd);
            Grid.SetRow(footerRow, 1);

            grid.Children.Add(scrollViewer);
            grid.Children.Add(footerRow);
            ExpandedView = grid;

            RenderSnippets();
        }

        /// <summary>
        /// Shows the first snippet as title plus separator plus flattened content. The CrLf and
        /// then the Lf strings in the content are replaced with Space, and the result is trimmed.
        /// If nothing but whitespace remains, only the title is shown. An empty list shows the
        /// empty placeholder instead.
        /// </summary>
        private void UpdateCompactTopSnippet()
        {
            var list = ConfigService.Current.SavedSnippets;
            if (list.Count > 0)
            {
                var top = list[0];
                string body = top.Content.Replace(UiStrings.CrLf(), UiStrings.Space()).Replace(UiStrings.Lf(), UiStrings.Space()).Trim();
                _compactText.Text = string.IsNullOrWhiteSpace(body)
                    ? top.Title
                    : top.Title + UiStrings.TitleSeparator() + body;
            }
            else
            {
                _compactText.Text = LocalizationService.T(UiStrings.EmptyCompact());
            }
        }

        // ---- Drag & Drop ----

        private Point _dragOrigin;
        /// <summary>
        /// Becomes true only after the pointer moves more than 5 pixels vertically while pressed;
        /// until then a release counts as a click.
        /// </summary>
        private bool _isDragging;
        /// <summary>
        /// The index of the pressed row, or -1 when no press is pending. Only the row whose index
        /// matches reacts to move and release events.
        /// </summary>
        private int _dragFromIndex = -1;
        /// <summary>
        /// The row the pointer is over during a drag. It starts equal to the pressed row, so a
        /// release without moving to another row does nothing.
        /// </summary>
        private int _dragHoverIndex = -1;

        /// <summary>
        /// Removes the entry and reinserts it, so toIndex refers to the list after removal. For
        /// example, with [A,B,C,D] and a move from 0 to 2, removing A gives [B,C,D], and inserting
        /// at 2 gives [B,C,A,D]: A lands on the row that was hovered. Any out-of-range index or
        /// equal indices make this a no-op.
        /// </summary>
        private void MoveSnippet(int fromIndex, int toIndex)
        {
            var list = ConfigService.Current.SavedSnippets;
            if (fromIndex < 0 || fromIndex >= list.Count || toIndex < 0 || toIndex >= list.Count || fromIndex == toIndex)
                return;

            var entry = list[fromIndex];
            list.RemoveAt(fromIndex);
            list.Insert(toIndex, entry);
            ConfigService.Save();
            // The rebuild is required, not cosmetic: every row handler captured its index at
            // render time, so the rows must be recreated after the order changes.
            RenderSnippets();
        }

        /// <summary>
        /// Restyles the existing rows in place during a drag instead of rebuilding them. The source
        /// row is dimmed, the hovered row gets a teal outline, and every other row gets back the
        /// styling RenderSnippets gives it, where index 0 has a tinted background and border.
        /// </summary>
        private void UpdateDragVisuals()
        {
            for (int ri = 0; ri < _listPanel.Children.Count; ri++)
            {
                if (_listPanel.Children[ri] is not Border row) continue;
                if (_isDragging && ri == _dragFromIndex)
                {
                    row.Opacity = 0.55;
                    row.Background = new SolidColorBrush(Color.FromArgb(48, 94, 234, 212));
                }
                else if (_isDragging && ri == _dragHoverIndex)
                {
                    row.Opacity = 1.0;
                    row.BorderBrush = new SolidColorBrush(Color.FromRgb(94, 234, 212));
                    row.BorderThickness = new Thickness(1.5);
                    row.Background = new SolidColorBrush(Color.FromArgb(50, 94, 234, 212));
                }
                else
                {
                    row.Opacity = 1.0;
                    row.Background = new SolidColorBrush(ri == 0 ? Color.FromArgb(34, 94, 234, 212) : Color.FromArgb(20, 226, 232, 240));
                    row.BorderBrush = ri == 0
                        ? new SolidColorBrush(Color.FromArgb(69, 94, 234, 212))
                        : Brushes.Transparent;
                    row.BorderThickness = new Thickness(ri == 0 ? 1 : 0);
                }
            }
        }

        /// <summary>
        /// Clears and recreates every row from the saved list and refreshes the compact text. It is
        /// called after every change and on activation. The first row's tooltip uses the copy
        /// format around the content, while the other rows show the raw content.
        /// </summary>
        private void RenderSnippets()
        {
            _listPanel.Children.Clear();
            var list = ConfigService.Current.SavedSnippets;
            UpdateCompactTopSnippet();

            for (int i = 0; i < list.Count; i++)
            {
                // A per-iteration copy: a for-loop variable is shared across iterations, so
                // lambdas capturing i would all see the final value.
                int idx = i;
                var entry = list[i];

                var rowBorder = new Border
                {
                    Background = new SolidColorBrush(i == 0 ? Color.FromArgb(34, 94, 234, 212) : Color.FromArgb(20, 226, 232, 240)),
                    BorderBrush = i == 0 ? new SolidColorBrush(Color.FromArgb(69, 94, 234, 212)) : Brushes.Transparent,
                    BorderThickness = new Thickness(i == 0 ? 1 : 0),
                    CornerRadius = new CornerRadius(7),
                    Padding = new Thickness(8, 4, 6, 4),
                    Margin = new Thickness(0, 0, 0, 3),
                    Cursor = Cursors.Hand,
                    ToolTip = i == 0
                        ? string.Format(tabletka.Services.LocalizationService.T(UiStrings.CopyTooltipFormat()), entry.Content)
                        : entry.Content
                };

                // A press inside a button's template is ignored, so the move and delete buttons
                // keep working. Otherwise the press records the row and origin and captures the
                // mouse, so move and release events keep arriving at this row even after the
                // pointer leaves it.
                rowBorder.MouseLeftButtonDown += (_, e) =>
                {
                    // Ignore clicks on movement/delete buttons
                    if (e.OriginalSource is FrameworkElement fe && fe.TemplatedParent is System.Windows.Controls.Button)
                        return;

                    _dragFromIndex = idx;
                    _dragHoverIndex = idx;
                    _dragOrigin = e.GetPosition(_listPanel);
                    _isDragging = false;
                    rowBorder.CaptureMouse();
                    e.Handled = true;
                };
                rowBorder.MouseMove += (_, e) =>
                {
                    // Only the pressed row, while it still holds the capture, tracks movement.
                    if (_dragFromIndex != idx || !rowBorder.IsMouseCaptured) return;

                    Point curPos = e.GetPosition(_listPanel);
                    // The 5-pixel threshold separates a click from a drag. For example, with an
                    // origin Y of 40, a pointer at 46 starts a drag but a pointer at 44 does not.
                    if (!_isDragging && Math.Abs(curPos.Y - _dragOrigin.Y) > 5)
                    {
                        _isDragging = true;
                        rowBorder.Cursor = Cursors.SizeNS;
                    }

                    if (_isDragging)
                    {
                        // Hit-tests the pointer against each row's top plus its height plus 3,
                        // which covers the 3-pixel bottom margin so the gaps between rows still
                        // count as a row. For example, a row at Y 30 with height 24 matches Y 30
                        // through 57. A pointer outside every row falls back to the source row.
                        int newHoverIndex = _dragFromIndex;
                        for (int ri = 0; ri < _listPanel.Children.Count; ri++)
                        {
                            if (_listPanel.Children[ri] is not FrameworkElement fe) continue;
                            var rowTop = fe.TranslatePoint(new Point(0, 0), _listPanel);
                            if (curPos.Y >= rowTop.Y && curPos.Y <= rowTop.Y + fe.ActualHeight + 3)
                            {
                                newHoverIndex = ri;
                                break;
                            }
                        }

                        // Restyles only when the hovered row changes, not on every mouse move.
                        if (newHoverIndex != _dragHoverIndex)
                        {
                            _dragHoverIndex = newHoverIndex;
                            UpdateDragVisuals();
                        }
                    }
                };
                // Clears all drag state and releases the capture before acting, so the rebuild
                // inside MoveSnippet starts from a clean state. A finished drag moves the entry,
                // or only resets the visuals if it ended on its own row. A press released without
                // dragging copies the snippet.
                rowBorder.MouseLeftButtonUp += (_, e) =>
                {
                    if (_dragFromIndex != idx) return;

                    bool wasDragging = _isDragging;
                    int from = _dragFromIndex;
                    int to = _dragHoverIndex;
                    _dragFromIndex = -1;
                    _dragHoverIndex = -1;
                    _isDragging = false;
                    rowBorder.Cursor = Cursors.Hand;
                    if (rowBorder.IsMouseCaptured) rowBorder.ReleaseMouseCapture();
                    e.Handled = true;

                    if (wasDragging)
                    {
                        if (from != to && to >= 0)
                            MoveSnippet(from, to);
                        else
                            UpdateDragVisuals();
                        return;
                    }

                    // Click: copy content to clipboard
                    try
                    {
                        System.Windows.Clipboard.SetText(entry.Content);
                        _statusText.Text = string.Format(tabletka.Services.LocalizationService.T(UiStrings.CopiedFormat()), entry.Title);
                        // The compact view shows the copied message for a while; the status text
                        // keeps the message until something else replaces it.
                        _compactText.Text = string.Format(tabletka.Services.LocalizationService.T(UiStrings.CopiedFormat()), entry.Title);

                        // Each click creates its own timer, which stops itself after one tick and
                        // then restores the compact view to the first snippet's text.
                        var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
                        t.Tick += (_, _) =>
                        {
                            t.Stop();
                            UpdateCompactTopSnippet();
                        };
                        t.Start();
                    }
                    catch
                    {
                        // Another program holding the clipboard makes SetText throw; the status
                        // says so, so the old clipboard text is not pasted as this snippet.
                        _statusText.Text = string.Format(tabletka.Services.LocalizationService.T(UiStrings.CopyFailedFormat()), entry.Title);
                    }
                };

                var rowPanel = new DockPanel();

                // Action buttons (Move Up, Move Down, Delete) docked right
                var actionsPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                DockPanel.SetDock(actionsPanel, Dock.Right);

                // Up is disabled and drawn darker on the first row, because MoveSnippet would
                // reject index -1 anyway. Down gets the same treatment on the last row.
                var btnUp = new System.Windows.Controls.Button
                {
                    Content = UiStrings.MoveUpGlyph(),
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Foreground = new SolidColorBrush(i > 0 ? Color.FromRgb(148, 163, 184) : Color.FromRgb(51, 65, 85)),
                    IsEnabled = i > 0,
                    FontSize = 8.5,
                    Padding = new Thickness(3, 0, 3, 0),
                    Cursor = Cursors.Hand,
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = LocalizationService.T(UiStrings.MoveUpTooltip())
                };
                // Marking the Click handled stops it bubbling further. The mouse-down check in the
                // row handler is what keeps the row from starting a drag or a copy.
                btnUp.Click += (_, e) => { e.Handled = true; MoveSnippet(idx, idx - 1); };

                var btnDown = new System.Windows.Controls.Button
                {
                    Content = UiStrings.MoveDownGlyph(),
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Foreground = new SolidColorBrush(i < list.Count - 1 ? Color.FromRgb(148, 163, 184) : Color.FromRgb(51, 65, 85)),
                    IsEnabled = i < list.Count - 1,
                    FontSize = 8.5,
                    Padding = new Thickness(3, 0, 3, 0),
                    Cursor = Cursors.Hand,
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = LocalizationService.T(UiStrings.MoveDownTooltip())
                };
                btnDown.Click += (_, e) => { e.Handled = true; MoveSnippet(idx, idx + 1); };

                var btnDelete = new System.Windows.Controls.Button
                {
                    Content = UiStrings.DeleteGlyph(),
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                    FontSize = 9.5,
                    Padding = new Thickness(4, 0, 4, 0),
                    Cursor = Cursors.Hand,
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = LocalizationService.T(UiStrings.DeleteTooltip())
                };
                // Checks idx against the current list count before removing, and then saves and
                // rebuilds so every row's captured index stays valid.
                btnDelete.Click += (_, e) =>
                {
                    e.Handled = true;
                    if (idx >= 0 && idx < ConfigService.Current.SavedSnippets.Count)
                    {
                        ConfigService.Current.SavedSnippets.RemoveAt(idx);
                        ConfigService.Save();
                        RenderSnippets();
                    }
                };

                actionsPanel.Children.Add(btnUp);
                actionsPanel.Children.Add(btnDown);
                actionsPanel.Children.Add(btnDelete);

                // Title inside row
                var titleBlock = new TextBlock
                {
                    Text = entry.Title,
                    Foreground = Brushes.White,
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                DockPanel.SetDock(titleBlock, Dock.Left);

                // Content text fills remaining space
                var contentBlock = new TextBlock
                {
                    Text = entry.Content.Replace(UiStrings.CrLf(), UiStrings.Space()).Replace(UiStrings.Lf(), UiStrings.Space()),
                    Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                    FontSize = 10.5,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center
                };

                // The order matters for DockPanel. The right-docked actions and the left-docked
                // title are added first, and the last child, the content, fills the space between
                // them.
                rowPanel.Children.Add(actionsPanel);
                rowPanel.Children.Add(titleBlock);
                rowPanel.Children.Add(contentBlock);

                rowBorder.Child = rowPanel;
                _listPanel.Children.Add(rowBorder);
            }
        }

        /// <summary>
        /// Toggles the add form. If a sub-pill is already open it only closes it. Otherwise it
        /// builds the title box, the content box and a Save button and hands them to the overlay as
        /// the sub-pill.
        /// </summary>
        private void OpenAddSnippetSubPill()
        {
            if (_overlay.IsSubPillOpen)
            {
                _overlay.HideSubPill();
                return;
            }

            var container = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            var titleBox = new System.Windows.Controls.TextBox
            {
                Width = 95,
                Height = 24,
                FontSize = 11,
                Padding = new Thickness(6, 2, 6, 2),
                Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromArgb(64, 226, 232, 240)),
                BorderThickness = new Thickness(1),
                ToolTip = tabletka.Services.LocalizationService.T(UiStrings.TitleTooltip())
            };
            // Keyboard input on the overlay is switched on while either box has focus and off
            // again when that box loses focus.
            titleBox.GotKeyboardFocus += (_, _) => _overlay.EnableKeyboardInput(true);
            titleBox.LostKeyboardFocus += (_, _) => _overlay.EnableKeyboardInput(false);

            var bodyBox = new System.Windows.Controls.TextBox
            {
                Width = 185,
                Height = 24,
                FontSize = 11,
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(5, 0, 5, 0),
                Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromArgb(64, 226, 232, 240)),
                BorderThickness = new Thickness(1),
                ToolTip = tabletka.Services.LocalizationService.T(UiStrings.ContentTooltip())
            };
            bodyBox.GotKeyboardFocus += (_, _) => _overlay.EnableKeyboardInput(true);
            bodyBox.LostKeyboardFocus += (_, _) => _overlay.EnableKeyboardInput(false);

            var btnSave = new System.Windows.Controls.Button
            {
                Content = UiStrings.Save(),
                Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                Foreground = new SolidColorBrush(Color.FromRgb(9, 10, 14)),
                Padding = new Thickness(9, 3, 9, 3),
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Cursor = Cursors.Hand
            };
            // Both fields are trimmed, and a snippet is added only if neither is empty. It is
            // inserted at index 0, so it becomes the top row and the compact text.
            btnSave.Click += (_, _) =>
            {
                var title = titleBox.Text.Trim();
                var body = bodyBox.Text.Trim();

                if (!string.IsNullOrEmpty(title) && !string.IsNullOrEmpty(body))
                {
                    ConfigService.Current.SavedSnippets.Insert(0, new SnippetEntry { Title = title, Content = body });
                    ConfigService.Save();
                    RenderSnippets();
                    _statusText.Text = string.Format(tabletka.Services.LocalizationService.T(UiStrings.AddedFormat()), title);
                }
                // This runs whether or not anything was saved, so a Save with an empty field just
                // closes the form with keyboard input turned off.
                _overlay.EnableKeyboardInput(false);
                _overlay.HideSubPill();
            };

            container.Children.Add(titleBox);
            container.Children.Add(bodyBox);
            container.Children.Add(btnSave);

            _overlay.ShowSubPill(container);
        }

        /// <summary>
        /// Rebuilds the rows from the current config each time the module is activated.
        /// </summary>
        public void OnActivate()
        {
            RenderSnippets();
        }

        /// <summary>
        /// Holds nothing to stop. Copy timers stop themselves after one tick.
        /// </summary>
        public void OnDeactivate()
        {
        }
    }
}
