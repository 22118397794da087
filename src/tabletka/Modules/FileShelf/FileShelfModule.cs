/*
 * Keeps an in-memory list of file and folder paths and shows it in two views: a compact label with
 * the count, and an expanded drop zone of removable chips. Paths come in through external
 * drag-and-drop or AddFile. They leave through RemoveFile, a chip's close button or the clear-all
 * button. Every change ends in RefreshUi, which prunes paths no longer on disk and rebuilds the
 * chips, hint, button visibility and compact text from the list. Chips can be dragged back out as
 * a file drop, and the overlay accent is raised during an incoming drag and reset after a drop or
 * clear.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using tabletka.Core;
using tabletka.Models;

namespace tabletka.Modules.FileShelf
{
    /// <summary>
    /// File Shelf — a temporary drag-and-drop shelf for files and folders.
    /// Drop files in, they persist until manually cleared or removed.
    /// </summary>
    public class FileShelfModule : IIslandModule
    {
        private readonly OverlayWindow _overlay;
        private readonly TextBlock _compactText;
        /// <summary>
        /// Paths in insertion order, which is also the chip order; RefreshUi rebuilds the whole
        /// view from this list alone.
        /// </summary>
        private readonly List<string> _storedFiles = new();
        private readonly WrapPanel _filesWrapPanel;
        private readonly TextBlock _emptyHintText;
        private readonly Button _clearAllBtn;
        /// <summary>
        /// Window-relative position of the last left-button press on any chip, shared by all chips,
        /// so each move handler measures from the most recent press.
        /// </summary>
        private Point _dragStartPoint;

        public string Name => tabletka.Services.LocalizationService.T(Resources.UiStrings.fup());
        public UIElement CompactView { get; }
        public UIElement ExpandedView { get; }

        public FileShelfModule(OverlayWindow overlay)
        {
            _overlay = overlay;

            _compactText = new TextBlock
            {
                Text = tabletka.Services.LocalizationService.T(Resources.UiStrings.kbp()),
                Foreground = new SolidColorBrush(Color.FromRgb(240, 240, 245)),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The compact view is this label itself; RefreshUi rewrites its text, and its
            // Dispatcher is the thread that AddFile and RemoveFile marshal to.
            CompactView = _compactText;

            // --- Expanded UI ---
            var grid = new Grid();
            // Row 0 takes all height left after the footer row, which sizes to its content.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Drop zone with scrollable file chips
            var dropBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(22, 22, 29)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x35, 0x6E, 0xE7, 0xB7)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(6),
                AllowDrop = true
            };

            var dropGrid = new Grid();

            _emptyHintText = new TextBlock
            {
                Text = tabletka.Services.LocalizationService.T(Resources.UiStrings.kbq()),
                Foreground = new SolidColorBrush(Color.FromRgb(110, 110, 124)),
                FontSize = 11.5,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            var scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };

            _filesWrapPanel = new WrapPanel
            {
                Orientation = Orientation.Horizontal
            };
            scrollViewer.Content = _filesWrapPanel;

            // Hint and scroll viewer share the single cell, and the scroll viewer, added later, is
            // drawn above the hint.
            dropGrid.Children.Add(_emptyHintText);
            dropGrid.Children.Add(scrollViewer);
            dropBorder.Child = dropGrid;

            // DragOver reuses the enter handler, so the effect and the attention request are
            // repeated on every move over the zone.
            dropBorder.DragEnter += (_, e) => HandleExternalDragEnter(e);
            dropBorder.DragOver += (_, e) => HandleExternalDragEnter(e);
            dropBorder.Drop += (_, e) => HandleExternalDrop(e);

            Grid.SetRow(dropBorder, 0);

            // Footer: count + clear-all button
            var footerPanel = new DockPanel
            {
                Margin = new Thickness(0, 6, 0, 0)
            };

            var countLabel = new TextBlock
            {
                Text = tabletka.Services.LocalizationService.T(Resources.UiStrings.kbr()),
                Foreground = new SolidColorBrush(Color.FromRgb(106, 106, 120)),
                FontSize = 10.5,
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(countLabel, Dock.Left);

            // Starts collapsed; RefreshUi shows it only while the list is non-empty.
            _clearAllBtn = new Button
            {
                Content = tabletka.Services.LocalizationService.T(Resources.UiStrings.kbs()),
                Background = new SolidColorBrush(Color.FromRgb(36, 36, 46)),
                Foreground = new SolidColorBrush(Color.FromRgb(208, 208, 220)),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(8, 2, 8, 2),
                FontSize = 10.5,
                Cursor = System.Windows.Input.Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Right,
                Visibility = Visibility.Collapsed
            };

            // Clearing drops every path, returns the overlay accent to its resting state and
            // rebuilds the now empty view.
            _clearAllBtn.Click += (_, _) =>
            {
                _storedFiles.Clear();
                _overlay.ResetAccent();
                RefreshUi();
            };

            footerPanel.Children.Add(countLabel);
            footerPanel.Children.Add(_clearAllBtn);

            Grid.SetRow(footerPanel, 1);

            grid.Children.Add(dropBorder);
            grid.Children.Add(footerPanel);

            ExpandedView = grid;
        }

        public void AddFile(string filePath)
        {
            // Calls from other threads are re-queued on the label's UI thread and return at once,
            // so the path is added after AddFile has returned.
            if (!_compactText.Dispatcher.CheckAccess())
            {
                _compactText.Dispatcher.BeginInvoke(new Action(() => AddFile(filePath)));
                return;
            }

            // Paths that exist neither as file nor folder are ignored silently.
            if (!File.Exists(filePath) && !Directory.Exists(filePath))
                return;

            // The duplicate check uses List.Contains, an exact case-sensitive match, and the UI is
            // rebuilt only when something was added.
            if (!_storedFiles.Contains(filePath))
            {
                _storedFiles.Add(filePath);
                RefreshUi();
            }
        }

        public void RemoveFile(string filePath)
        {
            // Blank or null input returns before any thread hop.
            if (string.IsNullOrWhiteSpace(filePath))
                return;

            if (!_compactText.Dispatcher.CheckAccess())
            {
                _compactText.Dispatcher.BeginInvoke(new Action(() => RemoveFile(filePath)));
                return;
            }

            // Matching here ignores case, so removing a path drops every stored entry that differs
            // from it only in letter case.
            var removed = _storedFiles.RemoveAll(f => string.Equals(f, filePath, StringComparison.OrdinalIgnoreCase));
            if (removed > 0)
            {
                RefreshUi();
            }
        }

        public void HandleExternalDragEnter(DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                // Only file drops ask the overlay for attention, passing this module, an accent
                // colour and autoExpand set.
                _overlay.RequestAttention(this, Color.FromRgb(110, 231, 183), autoExpand: true);
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }

            // Marked handled in both branches so the effect set here is the one WPF applies.
            e.Handled = true;
        }

        public void HandleExternalDrop(DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // The as cast yields null when the payload is not a string array, which skips the
                // whole batch.
                var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (files != null)
                {
                    foreach (var file in files)
                    {
                        if (File.Exists(file) || Directory.Exists(file))
                        {
                            if (!_storedFiles.Contains(file))
                            {
                                _storedFiles.Add(file);
                            }
                        }
                    }
                    // One rebuild covers the whole batch, and it runs even if every dropped path
                    // was skipped.
                    RefreshUi();
                }
            }

            // The accent is reset on every drop, including drops without file data, ending the
            // attention raised by the enter handler.
            _overlay.ResetAccent();
            e.Handled = true;
        }

        private void RefreshUi()
        {
            // Filter out any missing files first
            _storedFiles.RemoveAll(f => !File.Exists(f) && !Directory.Exists(f));

            // Every chip is discarded and recreated from the pruned list.
            _filesWrapPanel.Children.Clear();

            bool hasFiles = _storedFiles.Count > 0;
            _emptyHintText.Visibility = hasFiles ? Visibility.Collapsed : Visibility.Visible;
            _clearAllBtn.Visibility = hasFiles ? Visibility.Visible : Visibility.Collapsed;
            // With files, the localized template is filled with the count; for example, three
            // stored paths pass 3 as format argument 0. With none, the constructor's initial text
            // comes back.
            _compactText.Text = hasFiles
                ? string.Format(tabletka.Services.LocalizationService.T(Resources.UiStrings.kbt()), _storedFiles.Count)
                : tabletka.Services.LocalizationService.T(Resources.UiStrings.kbp());

            foreach (var file in _storedFiles.ToList())
            {
                _filesWrapPanel.Children.Add(CreateFileChip(file));
            }
        }

        /// <summary>
        /// Creates a small draggable chip for a single file/folder in the shelf.
        /// </summary>
        private Border CreateFileChip(string filePath)
        {
            // GetFileName returns an empty string for a path ending in a separator, such as a
            // drive root, and then the full path is shown instead.
            var displayName = System.IO.Path.GetFileName(filePath);
            if (string.IsNullOrEmpty(displayName))
                displayName = filePath; // fallback

            // Folder versus file is decided once, when the chip is built.
            var isDir = Directory.Exists(filePath);
            var icon = isDir ? Resources.UiStrings.kbu() : GetFileEmoji(System.IO.Path.GetExtension(filePath));

            var chip = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(35, 35, 45)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x25, 0xFF, 0xFF, 0xFF)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(7, 3, 5, 3),
                Margin = new Thickness(0, 0, 5, 5),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = filePath // Show full path on hover
            };

            var chipPanel = new StackPanel { Orientation = Orientation.Horizontal };

            var nameLabel = new TextBlock
            {
                Text = icon + Resources.UiStrings.fxg() + displayName,
                Foreground = Brushes.White,
                FontSize = 11,
                MaxWidth = 115,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };

            var closeBtn = new Button
            {
                Content = Resources.UiStrings.gvc(),
                Background = Brushes.Transparent,
                Foreground = new SolidColorBrush(Color.FromRgb(136, 136, 150)),
                BorderThickness = new Thickness(0),
                Margin = new Thickness(5, 0, 0, 0),
                Padding = new Thickness(2, 0, 2, 0),
                FontSize = 12,
                Cursor = System.Windows.Input.Cursors.Hand
            };

            closeBtn.Click += (_, e) =>
            {
                // Handled keeps the click from bubbling to the chip; removal matches the exact
                // stored string, then the view is rebuilt.
                e.Handled = true;
                _storedFiles.Remove(filePath);
                RefreshUi();
            };

            chipPanel.Children.Add(nameLabel);
            chipPanel.Children.Add(closeBtn);
            chip.Child = chipPanel;

            // Drag-out support: file chips can be dragged out of the shelf!
            chip.PreviewMouseLeftButtonDown += (_, e) =>
            {
                // Recorded on the preview pass, so the position is known before any child, such as
                // the close button, handles the press.
                _dragStartPoint = e.GetPosition(null);
            };

            chip.PreviewMouseMove += (_, e) =>
            {
                if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                {
                    var currentPos = e.GetPosition(null);
                    // A drag starts only once movement passes the system minimum on either axis.
                    // For example, with a horizontal minimum of 4, a press at x 100 and a move to
                    // x 106 gives 6 and starts it.
                    if (Math.Abs(currentPos.X - _dragStartPoint.X) > SystemParameters.MinimumHorizontalDragDistance ||
                        Math.Abs(currentPos.Y - _dragStartPoint.Y) > SystemParameters.MinimumVerticalDragDistance)
                    {
                        // Existence is rechecked because the path may have been deleted after the
                        // chip was built.
                        if (File.Exists(filePath) || Directory.Exists(filePath))
                        {
                            var data = new DataObject(DataFormats.FileDrop, new[] { filePath });
                            // DoDragDrop blocks until the drop ends and its result is ignored, so
                            // a moved path stays listed until the next RefreshUi prunes it.
                            DragDrop.DoDragDrop(chip, data, DragDropEffects.Copy | DragDropEffects.Move);
                        }
                    }
                }
            };

            return chip;
        }

        private static string GetFileEmoji(string ext)
        {
            // Lower-casing makes matching case-insensitive, so an extension in any letter case
            // maps to the same group.
            var lower = ext.ToLowerInvariant();

            // Groups are tested in order and the first match returns its icon string; anything
            // unmatched falls through to the final default.
            if (lower == Resources.UiStrings.gak() || lower == Resources.UiStrings.gai() || lower == Resources.UiStrings.gam()
                || lower == Resources.UiStrings.gaj() || lower == Resources.UiStrings.gal())
                return Resources.UiStrings.jfi();

            if (lower == Resources.UiStrings.fzq() || lower == Resources.UiStrings.fzs() || lower == Resources.UiStrings.fzt()
                || lower == Resources.UiStrings.fzr())
                return Resources.UiStrings.kcj();

            if (lower == Resources.UiStrings.fzz() || lower == Resources.UiStrings.gaa() || lower == Resources.UiStrings.gac()
                || lower == Resources.UiStrings.gad())
                return Resources.UiStrings.jfg();

            if (lower == Resources.UiStrings.ijn() || lower == Resources.UiStrings.kby() || lower == Resources.UiStrings.kbz()
                || lower == Resources.UiStrings.kcd() || lower == Resources.UiStrings.kce())
                return Resources.UiStrings.kck();

            if (lower == Resources.UiStrings.kbv() || lower == Resources.UiStrings.kca() || lower == Resources.UiStrings.kcb()
                || lower == Resources.UiStrings.kcc() || lower == Resources.UiStrings.kcg())
                return Resources.UiStrings.kcl();

            if (lower == Resources.UiStrings.kbw() || lower == Resources.UiStrings.kbx() || lower == Resources.UiStrings.hdr()
                || lower == Resources.UiStrings.kcf() || lower == Resources.UiStrings.kch() || lower == Resources.UiStrings.kci())
                return Resources.UiStrings.jcx();

            return Resources.UiStrings.kcm();
        }

        public void OnActivate()
        {
            // Refreshing on activation prunes paths removed from disk while the module was
            // inactive and brings the compact text up to date.
            RefreshUi();
        }

        public void OnDeactivate()
        {
            // Persistence: we intentionally DO NOT clear the shelf on deactivate.
        }
    }
}
