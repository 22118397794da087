/*
 * Holds the state of an island module that follows the system media session and shows its track
 * and playback controls in a compact and an expanded view. The fields cover the SMTC session
 * manager and current session, a WASAPI loopback capture with peak and FFT state for an audio
 * visualizer, marquee, seek, volume and gain controls, and a lyrics display. Event handlers are
 * kept in fields so that the same delegates can be detached later. The two public trigger methods
 * act on whichever session is current.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Windows.Foundation;
using Windows.Media.Control;
using NAudio.CoreAudioApi;
using NAudio.Wave; 
using tabletka.Core;
using tabletka.Models;
using tabletka.Modules.Downloader;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Net.Http;
using System.Collections.Concurrent;
using tabletka.Services;
using System.Threading.Channels;
using App.Services;


namespace tabletka.Modules.Media
{
    public partial class MediaModule : IIslandModule, IDisposable
    {
        private readonly OverlayWindow _overlay;
        private readonly DownloaderModule _downloader;
        private GlobalSystemMediaTransportControlsSessionManager? _sessionManager;
        private GlobalSystemMediaTransportControlsSession? _currentSession;

        /// <summary>
        /// Parses path markup into a geometry and freezes it only when CanFreeze allows, so a
        /// frozen geometry is read-only and can be shared across elements without change tracking.
        /// </summary>
        private static Geometry CreateFrozenGeometry(string pathData)
        {
            var geom = Geometry.Parse(pathData);
            if (geom.CanFreeze) geom.Freeze();
            return geom;
        }

        /// <summary>
        /// Builds a frozen solid brush from ARGB bytes. A new brush with no bindings or animations
        /// can be frozen, so Freeze is called without a CanFreeze check.
        /// </summary>
        private static SolidColorBrush CreateFrozenVizBrush(byte a, byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            brush.Freeze();
            return brush;
        }

        private readonly DispatcherTimer _vizTimer;
        /// <summary>
        /// These and the following handler fields hold delegate instances so that the exact same
        /// instance can later be removed from its event; removing a freshly written lambda would
        /// not match and would leave the subscription in place.
        /// </summary>
        private readonly Action<bool> _fullscreenHandler;
        private readonly Action<bool> _pillExpandedHandler;
        private readonly System.Windows.DependencyPropertyChangedEventHandler _overlayVisibleHandler;
        private readonly Action _languageHandler;

        /// <summary>
        /// SMTC handlers are nullable and mutable because they are tied to a session object that
        /// can change, unlike the readonly handlers above.
        /// </summary>
        private TypedEventHandler<GlobalSystemMediaTransportControlsSession, MediaPropertiesChangedEventArgs>?   _smtcMediaPropsHandler;
        private TypedEventHandler<GlobalSystemMediaTransportControlsSession, PlaybackInfoChangedEventArgs>?      _smtcPlaybackInfoHandler;
        private TypedEventHandler<GlobalSystemMediaTransportControlsSession, TimelinePropertiesChangedEventArgs>? _smtcTimelineHandler;

        private float _currentPeak = 0.0f;
        private WasapiLoopbackCapture? _loopbackCapture;
        private AudioDeviceChangeNotifier? _audioDeviceNotifier;
        private int _audioRebindScheduled;
        private bool _isRenderingSubscribed;
        private int _renderWakePending;

        private const int FftSize = 1024;
        private int _fftPos = 0;

        public string Name => LocalizationService.T("Module_Media");

        public UIElement CompactView { get; }
        public UIElement ExpandedView { get; }

        private readonly StackPanel _vizPanel;
        private readonly StackPanel _compactVizPanel;
        private readonly Grid _compactMarqueeHost;
        private readonly TextBlock _compactText;
        private readonly TranslateTransform _compactMarqueeTransform;
        private readonly Image _albumArtImage;
        private readonly Canvas _titleMarqueeCanvas;
        private readonly TextBox _trackTitleText;
        private readonly TranslateTransform _titleMarqueeTransform;
        private readonly Canvas _artistMarqueeCanvas;
        private readonly TextBox _trackArtistText;
        private readonly TextBlock _sourceBadgeText;
        private readonly TranslateTransform _artistMarqueeTransform;
        private readonly StackPanel _trackInfoPanel;
        private readonly StackPanel _gainSliderPanel;
        private readonly TextBlock _gainValueText;
        private readonly Border _gainTrackBg;
        private readonly Border _gainTrackFill;
        private readonly TextBlock _gainPopupText;
        private readonly Button _playPauseBtn;
        /// <summary>
        /// The null! initializer only silences nullable warnings. These buttons are not readonly
        /// and must be assigned before anything dereferences them, or a NullReferenceException
        /// results.
        /// </summary>
        private Button _mp3Btn = null!;
        private Button _flacBtn = null!;
        private readonly Path _playPausePath;
        private readonly Border _seekTrackBg;
        private readonly Border _seekTrackFill;
        private readonly TextBlock _elapsedText;
        private readonly TextBlock _durationText;
        private readonly Button _muteBtn;
        private readonly Grid _volTrackHitArea;
        private readonly Border _volTrackBg;
        /// <summary>
        /// Two grid rows whose relative heights can split the volume track into empty and filled
        /// parts.
        /// </summary>
        private RowDefinition _volEmptyRow = null!;
        private RowDefinition _volFillRow = null!;
        private bool _lastVolMuted;
        private readonly Border _volTrackFill;
        private readonly TextBlock _volPctText;
        private bool _isDraggingMediaVol;

        private bool _isPlaying;
        private bool _isDownloadStatusActive;
        private bool _isGainSliderOpen;

        private DispatcherTimer? _compactMarqueeLoopTimer;
        private double _compactMarqueeOverflow = 0;
        private int _compactMarqueeGen = 0;
        private DispatcherTimer? _gainSaveTimer;
        private bool _hasPendingGainSave;
        /// <summary>
        /// volatile makes a write on one thread visible to reads on other threads, for example
        /// audio callbacks, without taking a lock.
        /// </summary>
        private volatile bool _isDisposed;

        private float _smoothedVisualPeak = 0.0f;
        private long _lastRenderTicks;
        private int _cachedBandSampleRate;

        /// <summary>
        /// Created eagerly with each instance, so the Core Audio enumerator exists for the module's
        /// whole lifetime.
        /// </summary>
        private readonly MMDeviceEnumerator _audioEnum = new MMDeviceEnumerator();
        private MMDevice? _cachedEndpoint;
        private bool _isVizSleeping = false;
        private Color _lastVizLight;
        private Color _lastVizColor;
        private LinearGradientBrush? _cachedBarGrad;
        private SolidColorBrush? _cachedCompactActiveBrush;

        /// <summary>
        /// Both triggers use the null-conditional operator, so they do nothing when no session is
        /// current. The returned async operation is not awaited, so its result or failure is not
        /// observed here.
        /// </summary>
        public void TriggerSkipNext() => _currentSession?.TrySkipNextAsync();
        public void TriggerTogglePlayPause() => _currentSession?.TryTogglePlayPauseAsync();

        private Button _lyricsBtn = null!;
        private Button _copyLyricsBtn = null!;
        private Border _lyricsPanel = null!;
        private UIElement _trackMetaHost = null!;

        private TextBox _lyricsPrevLine = null!;
        private TextBox _lyricsCurrLine = null!;
        private TextBox _lyricsNextLine = null!;
        private ScrollViewer _lyricsPlainScroll = null!;
        private TextBox _lyricsPlainText = null!;
        private StackPanel _lyricsSyncedStack = null!;
        /// <summary>
        /// Lyrics start in plain mode until something switches the mode.
        /// </summary>
        private LyricsDisplayMode _lyricsMode = LyricsDisplayMode.Plain;
        private LyricsData? _currentLyrics;
        private CancellationTokenSource? _lyricsCts;
    }
}
