/*
 * Scrolls one line of text back and forth inside a clipped canvas when the text is wider than the
 * control. Changes to text, font size, font weight, control size and visibility all lead to
 * RecalculateScroll, which measures the text, stores how far it overflows and arms a pause timer.
 * Each timer tick starts one eased slide in the current direction. When the slide completes, the
 * direction flips and the timer is rearmed, so the text swings between its start and its end.
 * StopAnimation bumps a generation counter so that completion handlers of cancelled slides do
 * nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace tabletka.Core;

public class MarqueeTextControl : Canvas
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(
            nameof(Text),
            typeof(string),
            typeof(MarqueeTextControl),
            new PropertyMetadata(string.Empty, OnTextChanged));

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    /// <summary>
    /// Stored only on the inner TextBlock, and unlike the font setters it starts no relayout,
    /// because colour does not change the text width.
    /// </summary>
    public new Brush Foreground
    {
        get => _textBlock.Foreground;
        set => _textBlock.Foreground = value;
    }

    public new double FontSize
    {
        get => _textBlock.FontSize;
        set
        {
            // A new font size changes the measured width, so the scroll is forced to recalculate.
            _textBlock.FontSize = value;
            RecalculateScroll(true);
        }
    }

    public new FontWeight FontWeight
    {
        get => _textBlock.FontWeight;
        set
        {
            _textBlock.FontWeight = value;
            RecalculateScroll(true);
        }
    }

    private readonly TextBlock _textBlock;
    private readonly TranslateTransform _transform = new TranslateTransform();
    private DispatcherTimer? _pauseTimer;
    /// <summary>
    /// Pixels by which the measured text width exceeds ActualWidth; it is set to 0 when the text
    /// fits.
    /// </summary>
    private double _overflowDistance;
    private bool _movingLeft = true;
    /// <summary>
    /// Incremented by StopAnimation and captured by each slide, so a Completed handler from an
    /// older slide returns early.
    /// </summary>
    private int _animGen;
    private string _lastLayoutText = string.Empty;
    /// <summary>
    /// -1 can never match a real width, so the first size change always triggers a layout.
    /// </summary>
    private double _lastLayoutWidth = -1;

    public MarqueeTextControl()
    {
        // Clipping hides the part of the text that is translated outside the canvas.
        ClipToBounds = true;
        Height = 20;

        _textBlock = new TextBlock
        {
            RenderTransform = _transform,
            TextWrapping = TextWrapping.NoWrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        Children.Add(_textBlock);

        SizeChanged += (_, e) =>
        {
            // Width jitter under 3 px is ignored unless the text differs, e.g. 200 to 201.5 is
            // skipped but 200 to 204 recalculates.
            if (Math.Abs(e.NewSize.Width - _lastLayoutWidth) >= 3 || _textBlock.Text != _lastLayoutText)
                RecalculateScroll();
        };

        IsVisibleChanged += (_, e) =>
        {
            if ((bool)e.NewValue)
            {
                // Hiding called StopAnimation, which reset X to 0, so becoming visible must
                // restart the cycle from scratch.
                RecalculateScroll(true);
            }
            else
            {
                StopAnimation();
            }
        };
    }

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not MarqueeTextControl control) return;
        var newText = e.NewValue as string ?? string.Empty;
        // Setting the same text again would otherwise restart the scroll from the beginning.
        if (control._textBlock.Text == newText) return;
        control._textBlock.Text = newText;
        control.RecalculateScroll(true);
    }

    public void RecalculateScroll(bool force = false)
    {
        // The cache is left untouched here, so the next call with a real width and text still
        // computes a layout.
        if (!IsVisible || ActualWidth <= 2 || string.IsNullOrEmpty(_textBlock.Text))
        {
            StopAnimation();
            return;
        }

        if (!force && _textBlock.Text == _lastLayoutText && Math.Abs(ActualWidth - _lastLayoutWidth) < 3)
            return;

        _lastLayoutText = _textBlock.Text;
        _lastLayoutWidth = ActualWidth;

        StopAnimation();

        // Measuring with unlimited space gives the natural single-line width, not one limited to
        // the canvas.
        _textBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var textWidth = _textBlock.DesiredSize.Width;
        var textHeight = _textBlock.DesiredSize.Height;
        // Centers the text vertically, clamped to 0 when the text is taller than the control.
        Canvas.SetTop(_textBlock, Math.Max(0, (ActualHeight - textHeight) / 2.0));

        // E.g. text 250 px wide in a 200 px control gives an overflow of 50; up to 2 px of
        // overflow counts as fitting.
        _overflowDistance = textWidth - ActualWidth;
        if (_overflowDistance <= 2)
        {
            _overflowDistance = 0;
            return;
        }

        _movingLeft = true;

        _pauseTimer ??= new DispatcherTimer(DispatcherPriority.Normal);
        // Removing before adding keeps exactly one handler even though the timer is reused across
        // recalculations.
        _pauseTimer.Tick -= OnPauseTick;
        _pauseTimer.Tick += OnPauseTick;
        _pauseTimer.Interval = TimeSpan.FromSeconds(1.4);
        // The first slide starts after a 1.4 s pause; no pause is started while
        // OverlayWindow.IsHiddenByFullscreen is true.
        if (!OverlayWindow.IsHiddenByFullscreen) _pauseTimer.Start();
    }

    private void OnPauseTick(object? sender, EventArgs e)
    {
        // The timer is used as a one-shot, and each pause restarts it.
        _pauseTimer?.Stop();
        if (!IsVisible || _overflowDistance <= 2) return;

        var myGen = _animGen;

        // Travel goes 6 px past the overflow, so an overflow of 50 slides between 0 and -56.
        double fromX = _movingLeft ? 0 : -(_overflowDistance + 6);
        double toX = _movingLeft ? -(_overflowDistance + 6) : 0;

        // About 34 px per second, kept between 1.2 and 8 s: 56 px gives about 1.65 s, and 406 px
        // (11.9 s) is cut to 8 s.
        double duration = Math.Clamp((_overflowDistance + 6) / 34.0, 1.2, 8.0);

        var anim = new DoubleAnimation(fromX, toX, TimeSpan.FromSeconds(duration))
        {
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
        };
        anim.Completed += (_, _) =>
        {
            if (myGen != _animGen) return;
            if (!IsVisible || _overflowDistance <= 2) return;
            _movingLeft = !_movingLeft;
            if (_pauseTimer != null)
            {
                // After flipping, a true value means the text is back at its start and waits 1.5
                // s; otherwise it waits 1.1 s at the far end.
                _pauseTimer.Interval = TimeSpan.FromSeconds(_movingLeft ? 1.5 : 1.1);
                if (!OverlayWindow.IsHiddenByFullscreen) _pauseTimer.Start();
            }
        };
        _transform.BeginAnimation(TranslateTransform.XProperty, anim);
    }

    public void StopAnimation()
    {
        _animGen++;
        _pauseTimer?.Stop();
        // Passing null removes the running animation so the plain X value of 0 set next takes
        // effect.
        _transform.BeginAnimation(TranslateTransform.XProperty, null);
        _transform.X = 0;
    }
}
