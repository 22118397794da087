using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using tabletka.Services;

namespace tabletka.Core
{
    /// <summary>
    /// Полноэкранный «прицел» для OCR: на весь виртуальный рабочий стол рисуется полупрозрачная маска
    /// (затенение), поверх которой пользователь тянет мышью область расшифровки — выделенная зона
    /// подсвечивается рамкой. По отпусканию выдаётся экранный прямоугольник в физических пикселях:
    /// конвертация DIP→устройство — через матрицу окна (фактический PresentationSource).
    /// Esc / слишком маленькое выделение — отмена (Task<null>).
    /// </summary>
    public sealed class ScreenRegionSelectorWindow : Window
    {
        private readonly Canvas _canvas;
        private readonly Rectangle _selectionRect;
        private readonly Border _sizeBadge;
        private readonly TextBlock _sizeText;
        private Point _startDip;
        private bool _isDragging;
        /// <summary>
        /// Every exit path completes this with TrySetResult, so a second completion is ignored
        /// rather than throwing.
        /// </summary>
        private readonly TaskCompletionSource<Int32Rect?> _tcs = new TaskCompletionSource<Int32Rect?>();

        private ScreenRegionSelectorWindow()
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = new SolidColorBrush(Color.FromArgb(88, 5, 7, 12));
            Topmost = true;
            ShowInTaskbar = false;
            ResizeMode = ResizeMode.NoResize;
            Cursor = Cursors.Cross;
            // The window spans the whole virtual desktop in DIP, so Left and Top can be negative
            // when a monitor sits left of or above the primary one.
            Left = SystemParameters.VirtualScreenLeft;
            Top = SystemParameters.VirtualScreenTop;
            Width = SystemParameters.VirtualScreenWidth;
            Height = SystemParameters.VirtualScreenHeight;

            _canvas = new Canvas { Background = Brushes.Transparent };

            var hint = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(230, 11, 13, 19)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(102, 110, 231, 183)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 7, 14, 7),
                Child = new TextBlock
                {
                    Text = LocalizationService.T("ocr.selector.hint"),
                    Foreground = Brushes.White,
                    FontSize = 12.5,
                    FontWeight = FontWeights.SemiBold,
                },
            };
            // Treats the hint as 420 DIP wide and centres it within the primary screen's width
            // only; the primary screen's origin lies at minus the virtual desktop's origin here.
            Canvas.SetLeft(hint, (SystemParameters.PrimaryScreenWidth - 420) / 2 - SystemParameters.VirtualScreenLeft);
            Canvas.SetTop(hint, 28 - SystemParameters.VirtualScreenTop);
            _canvas.Children.Add(hint);

            _selectionRect = new Rectangle
            {
                Stroke = new SolidColorBrush(Color.FromRgb(110, 231, 183)),
                StrokeThickness = 2,
                Fill = new SolidColorBrush(Color.FromArgb(34, 110, 231, 183)),
                Visibility = Visibility.Collapsed,
            };
            _canvas.Children.Add(_selectionRect);

            _sizeText = new TextBlock
            {
                Foreground = Brushes.White,
                FontSize = 11,
                FontWeight = FontWeights.Bold,
            };
            _sizeBadge = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(238, 11, 13, 19)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(136, 110, 231, 183)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(6, 2, 6, 2),
                Child = _sizeText,
                Visibility = Visibility.Collapsed,
            };
            _canvas.Children.Add(_sizeBadge);

            Content = _canvas;

            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    _tcs.TrySetResult(null);
                    Close();
                }
            };

            MouseLeftButtonDown += (_, e) =>
            {
                _isDragging = true;
                _startDip = e.GetPosition(_canvas);
                _selectionRect.Visibility = Visibility.Visible;
                _sizeBadge.Visibility = Visibility.Visible;
                // Capture keeps MouseMove and MouseLeftButtonUp coming to this window until
                // release.
                CaptureMouse();
                // Draws a zero-size rectangle at the press point, so the badge reads 0 × 0 before
                // the first move.
                UpdateRect(_startDip);
            };

            MouseMove += (_, e) =>
            {
                if (!_isDragging)
                {
                    return;
                }
                UpdateRect(e.GetPosition(_canvas));
            };

            MouseLeftButtonUp += OnMouseUp;
            // Alt+F4 or any other close ends the task with null too, so the caller never hangs.
            Closed += (_, _) => _tcs.TrySetResult(null);
        }

        private void UpdateRect(Point cur)
        {
            double x = Math.Min(_startDip.X, cur.X);
            double y = Math.Min(_startDip.Y, cur.Y);
            double w = Math.Abs(cur.X - _startDip.X);
            double h = Math.Abs(cur.Y - _startDip.Y);

            Canvas.SetLeft(_selectionRect, x);
            Canvas.SetTop(_selectionRect, y);
            _selectionRect.Width = w;
            _selectionRect.Height = h;

            // The badge shows the size in DIP, truncated, while the returned rectangle is in
            // device pixels, so the two differ when scaling isn't 100%.
            _sizeText.Text = $"{(int)w} × {(int)h}";
            Canvas.SetLeft(_sizeBadge, x);
            // The badge sits 24 DIP above the selection but never closer than 4 DIP to the top
            // edge.
            Canvas.SetTop(_sizeBadge, Math.Max(4, y - 24));
        }

        /// <summary>
        /// Must run on a WPF UI thread. The task ends with null on Escape, on any other close or
        /// on a selection under 24 DIP, otherwise with the region.
        /// </summary>
        public static Task<Int32Rect?> SelectRegionAsync()
        {
            var win = new ScreenRegionSelectorWindow();
            win.Show();
            // Activation and focus let KeyDown see Escape without a prior click.
            win.Activate();
            win.Focus();
            return win._tcs.Task;
        }

        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Ignores a release whose press didn't start a drag in this window.
            if (!_isDragging)
            {
                return;
            }
            _isDragging = false;
            ReleaseMouseCapture();

            Point end = e.GetPosition(_canvas);
            double lx = Math.Min(_startDip.X, end.X);
            double ty = Math.Min(_startDip.Y, end.Y);
            double w = Math.Abs(end.X - _startDip.X);
            double h = Math.Abs(end.Y - _startDip.Y);

            // Слишком маленькое выделение — считаем случайным кликом, отменяем.
            if (w < 24 || h < 24)
            {
                _tcs.TrySetResult(null);
                Close();
                return;
            }

            // DIP → физические пиксели через матрицу окна.
            PresentationSource? src = PresentationSource.FromVisual(this);
            // Scale factors come from the window's device transform, e.g. 1.5 at 150%. Without a
            // presentation source, DIP are taken as pixels.
            double sx = src?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
            double sy = src?.CompositionTarget?.TransformToDevice.M22 ?? 1.0;

            // Canvas points are window-relative, so the window origin is added before scaling:
            // Left = -1920, lx = 100, sx = 1.5 gives x = -2730.
            int x = (int)Math.Round((Left + lx) * sx);
            int y = (int)Math.Round((Top + ty) * sy);
            // Clearing the low bit rounds down to even, then a 32 px floor applies: w = 101.3, sx
            // = 1.25 gives 126.6 → 127 → 126.
            int width = Math.Max(32, ((int)Math.Round(w * sx)) & ~1);  // чётная ширина
            int height = Math.Max(32, ((int)Math.Round(h * sy)) & ~1);

            _tcs.TrySetResult(new Int32Rect(x, y, width, height));
            Close();
        }
    }
}
