/*
 * Boots a single-instance WPF overlay with a tray icon. On startup it does these steps in order:
 * installs crash loggers, claims a named mutex, checks deployment and debugger state, and wires
 * save-on-exit handlers. It then loads config and language, registers tab modules as factories,
 * shows the overlay and tray, and defers relay, VPN and update work until the dispatcher is idle.
 * A second launch signals a named event so the first instance reveals its overlay, then exits. The
 * static cancellation source, shutdown flag and event handles let the tray, guard timer and exit
 * handlers share one teardown path through CancelBackgroundWork and ShutdownApplication.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using App.Services;
using Resources;
using tabletka.Core;
using tabletka.Modules.CryptoRates;
using tabletka.Modules.Downloader;
using tabletka.Modules.FileShelf;
using tabletka.Modules.HardwareHud;
using tabletka.Modules.Media;
using tabletka.Modules.News;
using tabletka.Modules.Recorder;
using tabletka.Modules.Traffic;
using tabletka.Modules.Torrents;
using tabletka.Modules.ClipboardHistory;
using tabletka.Modules.Snippets;
using tabletka.Modules.QuickTools;
using tabletka.Modules.ServerPulse;
using tabletka.Modules.Timer;
using tabletka.Modules.Hydration;
using tabletka.Modules.SmokeTracker;
using tabletka.Services;

namespace tabletka;

public partial class App : Application
{
    /// <summary>
    /// Null only until OnStartup creates it, which is why tray and listener lambdas reach it
    /// through ?.
    /// </summary>
    private OverlayWindow? _overlay;
    /// <summary>
    /// At most one settings window is tracked; its Closed handler clears this field so
    /// OpenTraySettingsWindow knows to build a new one.
    /// </summary>
    private TraySettingsWindow? _traySettingsWindow;
    private System.Windows.Forms.NotifyIcon? _trayIcon;
    /// <summary>
    /// Assigned in SetupTrayIcon; it syncs the release/beta checkmarks and the tooltip suffix. It
    /// stays null until the tray exists, hence the ?. at call sites.
    /// </summary>
    private Action? _refreshTrayChannelCheckmarks;
    /// <summary>
    /// Re-checks for an attached debugger every 20 seconds after startup and shuts the app down if
    /// one is found.
    /// </summary>
    private System.Threading.Timer? _guardTimer;
    /// <summary>
    /// The Local\ prefix scopes the name to the current Windows session, so each logged-in session
    /// can hold its own instance.
    /// </summary>
    private const string SingleInstanceMutexName = @"Local\tabletka_single_instance_699718";
    /// <summary>
    /// Named auto-reset event that a second launch sets to ask the running instance to reveal its
    /// overlay.
    /// </summary>
    private const string SingleInstanceShowEventName = @"Local\tabletka_show_instance_699718";
    /// <summary>
    /// Cancelled once by CancelBackgroundWork; its token is exposed as AppCancellationToken and
    /// flows into the update check and update install calls.
    /// </summary>
    private static readonly CancellationTokenSource _appCts = new();
    /// <summary>
    /// Kept in a static so the owned mutex handle stays referenced for the whole process; as a
    /// local it could be collected and a later launch would see itself as new.
    /// </summary>
    private static Mutex? _singleInstanceMutex;
    private static EventWaitHandle? _showInstanceEvent;
    private static RegisteredWaitHandle? _showInstanceWaitHandle;
    /// <summary>
    /// 0 until ShutdownApplication first runs; Interlocked.Exchange sets it to 1 so every later
    /// call returns at once.
    /// </summary>
    private static int _shutdownStarted;

    /// <summary>Сигнал при остановке процесса (закрытие окон, Environment.Exit).</summary>
    public static CancellationToken AppCancellationToken => _appCts.Token;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Marking UI-thread exceptions handled after logging keeps a faulting handler from
        // terminating the app. The try around logging stops a logging failure from throwing out of
        // the handler itself.
        DispatcherUnhandledException += (_, args) =>
        {
            try
            {
                UpdateHelper.LogMessage("app.crash", $"App.DispatcherUnhandledException: {args.Exception}");
            }
            catch
            {
            }

            args.Handled = true;
        };
        // Faulted tasks nobody awaited are logged when collected and then marked observed.
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            try
            {
                UpdateHelper.LogMessage("app.crash", $"TaskScheduler.UnobservedTaskException: {args.Exception}");
            }
            catch
            {
            }

            args.SetObserved();
        };
        // This event cannot stop termination; it only records the exception, and non-Exception
        // objects are skipped.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            try
            {
                if (args.ExceptionObject is System.Exception ex)
                {
                    UpdateHelper.LogMessage("app.crash", $"AppDomain.UnhandledException: {ex}");
                }
            }
            catch
            {
            }
        };
        // When isNew is false another process already owns the name, and this process does not get
        // ownership.
        _singleInstanceMutex = new Mutex(initiallyOwned: true, name: SingleInstanceMutexName, out bool isNew);
        if (!isNew)
        {
            try
            {
                // OpenExisting throws if the first instance has not yet created the event, which
                // happens only after its overlay is shown. In that case the reveal request is
                // dropped and this process still exits.
                using var showEvent = EventWaitHandle.OpenExisting(SingleInstanceShowEventName);
                showEvent.Set();
            }
            catch
            {
            }

            // Exit happens before any save or shutdown handler is registered, so a second instance
            // leaves config and VPN state untouched.
            Environment.Exit(0);
            return;
        }

        // Both checks run before the guard timer and handlers exist, so failing either ends the
        // process with nothing to clean up.
        if (!RuntimeGuard.ValidateDeployment())
        {
            Environment.Exit(0);
            return;
        }

        if (RuntimeGuard.IsBeingDebugged())
        {
            Environment.Exit(0);
            return;
        }

        // First tick fires after 20 seconds, then every 20. The cancellation check skips ticks
        // once exit has begun, and ShutdownApplication's interlocked flag blocks any repeat.
        _guardTimer = new System.Threading.Timer(_ =>
        {
            if (_appCts.IsCancellationRequested)
            {
                return;
            }

            if (RuntimeGuard.IsBeingDebugged())
            {
                ShutdownApplication();
            }
        }, null, TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(20));

        // When the Windows session ends, any pending config save is flushed and a full save
        // follows, so settings reach disk.
        SystemEvents.SessionEnding += (_, _) =>
        {
            CancelBackgroundWork();
            try
            {
                ConfigService.FlushPendingSave();
                ConfigService.Save();
            }
            catch
            {
            }
        };
        // Same steps for a normal WPF exit; OnExit then calls CancelBackgroundWork again, but the
        // token is only cancelled once.
        Exit += (_, _) =>
        {
            CancelBackgroundWork();
            try
            {
                ConfigService.FlushPendingSave();
                ConfigService.Save();
            }
            catch
            {
            }
        };
        // ProcessExit also fires after Environment.Exit, so VPN teardown runs on the
        // ShutdownApplication path too; VpnManager.OnShutdown can therefore be called more than
        // once per exit.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try
            {
                VpnManager.Instance.OnShutdown();
            }
            catch
            {
            }
        };

        // Config must load first: the language on the next line and the saved tab restored later
        // both come from it.
        ConfigService.Load();
        LocalizationService.SetLanguage(ConfigService.Current.Language);
        _overlay = new OverlayWindow();
        try
        {
            // If the pack-URI icon fails to load, the window keeps its default icon.
            _overlay.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(
                new Uri(AppBranding.IconPackUri, UriKind.Absolute));
        }
        catch
        {
        }
        // These shared Lazy instances make Media, Recorder, the Downloader tab and the FileShelf
        // tab all use one FileShelfModule. Media and the Downloader tab likewise share one
        // DownloaderModule, whichever of them is created first.
        var fileShelfLazy = new Lazy<FileShelfModule>(() => new FileShelfModule(_overlay));
        var downloaderLazy = new Lazy<DownloaderModule>(() => new DownloaderModule(_overlay, fileShelfLazy.Value));
        // Read synchronously here and captured by the idle callback below that warms background
        // modules.
        var relayPaired = Services.RelayAuthStore.Load().IsPaired;
        // Lazy: конструкторы и первый показ по требованию (вкладки Пульт и т.п. подгружаются при навигации).
        _overlay.RegisterModule(OverlayTabNames.Media, () => new MediaModule(_overlay, downloaderLazy.Value));
        _overlay.RegisterModule(OverlayTabNames.Hud, () => new HardwareHudModule(_overlay));
        _overlay.RegisterModule(OverlayTabNames.Recorder, () => new RecorderModule(_overlay, fileShelfLazy.Value));
        _overlay.RegisterModule(OverlayTabNames.CryptoRates, () => new CryptoRatesModule(_overlay));
        _overlay.RegisterModule(OverlayTabNames.News, () => new NewsModule(_overlay));
        _overlay.RegisterModule(OverlayTabNames.Traffic, () => new TrafficModule(_overlay));
        // Returns the shared instance, not a new one, so this tab and MediaModule operate on the
        // same downloader.
        _overlay.RegisterModule(OverlayTabNames.Downloader, () => downloaderLazy.Value);
        _overlay.RegisterModule(OverlayTabNames.Torrents, () => new TorrentsModule(_overlay));
        _overlay.RegisterModule(OverlayTabNames.FileShelf, () => fileShelfLazy.Value);
        _overlay.RegisterModule(OverlayTabNames.Clipboard, () => new ClipboardModule(_overlay));
        _overlay.RegisterModule(OverlayTabNames.Snippets, () => new SnippetsModule(_overlay));
        _overlay.RegisterModule(OverlayTabNames.QuickTools, () => new QuickToolsModule(_overlay));
        _overlay.RegisterModule(OverlayTabNames.ServerPulse, () => new ServerPulseModule(_overlay));
        _overlay.RegisterModule(OverlayTabNames.Timer, () => new TimerModule(_overlay));
        _overlay.RegisterModule(OverlayTabNames.Hydration, () => new HydrationModule(_overlay));
        _overlay.RegisterModule(OverlayTabNames.SmokeTracker, () => new SmokeTrackerModule(_overlay));
        // Восстановление вкладки с диска — до первого показа, без отдельного «предварительного входа» в раздел.
        _overlay.RestoreSavedModule();
        // The overlay is shown before the show-event listener exists, so a reveal request from
        // another launch always has a window to act on.
        _overlay.Show();
        RegisterSingleInstanceShowListener();
        SetupTrayIcon();
        // ContextIdle priority runs this after initial rendering and input work, keeping first
        // paint responsive. The callback is skipped if shutdown began meanwhile.
        Dispatcher.BeginInvoke(() =>
        {
            if (_appCts.IsCancellationRequested)
            {
                return;
            }

            _overlay.WarmupBackgroundModules(relayPaired);
            RelayCommandRouter.Initialize(_overlay);
            RelaySyncService.Instance.Start();
            VpnManager.Instance.OnStartup();
        }, DispatcherPriority.ContextIdle);
        // Routes UpdateManager's install hook to UpdateManager2, bound to the app-wide token.
        UpdateManager.CheckAndInstallHook = () => UpdateManager2.UpdateAsync(cancellationToken: _appCts.Token);
        // Fire-and-forget; the called method catches every exception, so the discarded task never
        // faults.
        _ = RunStartupUpdateCheckSafeAsync(_appCts.Token);
    }

    /// <summary>
    /// Dispatcher.Invoke runs the refresh on the UI thread and waits, so a caller on any thread
    /// returns after the checkmarks are updated. Failures such as a dispatcher already shut down
    /// are swallowed.
    /// </summary>
    public static void NotifyUpdateChannelChanged()
    {
        if (Current is App app)
        {
            try
            {
                app.Dispatcher.Invoke(() => app._refreshTrayChannelCheckmarks?.Invoke());
            }
            catch
            {
            }
        }
    }

    private void RegisterSingleInstanceShowListener()
    {
        try
        {
            // Only the first instance creates the event. Auto-reset means each Set releases one
            // wait and resets, so each extra launch triggers one reveal.
            _showInstanceEvent = new EventWaitHandle(
                initialState: false,
                mode: EventResetMode.AutoReset,
                name: SingleInstanceShowEventName);
            // An infinite timeout with executeOnlyOnce false keeps the wait registered after every
            // signal, until DisposeSingleInstanceShowListener unregisters it. The callback runs on
            // a thread-pool thread, so the reveal is posted to the UI dispatcher.
            _showInstanceWaitHandle = ThreadPool.RegisterWaitForSingleObject(
                _showInstanceEvent,
                (_, timedOut) =>
                {
                    if (timedOut || _appCts.IsCancellationRequested)
                    {
                        return;
                    }

                    try
                    {
                        Dispatcher.BeginInvoke(() => _overlay?.RevealFromExternalLaunch());
                    }
                    catch
                    {
                    }
                },
                null,
                Timeout.Infinite,
                executeOnlyOnce: false);
        }
        catch
        {
            // Не мешаем запуску, если listener не удалось зарегистрировать.
        }
    }

    /// <summary>
    /// Unregisters the thread-pool wait before disposing the event it watches. Nulling both fields
    /// makes a repeat call a no-op.
    /// </summary>
    private static void DisposeSingleInstanceShowListener()
    {
        try
        {
            _showInstanceWaitHandle?.Unregister(null);
        }
        catch
        {
        }

        _showInstanceWaitHandle = null;

        try
        {
            _showInstanceEvent?.Dispose();
        }
        catch
        {
        }

        _showInstanceEvent = null;
    }

    /// <summary>
    /// Called from session end, WPF Exit, OnExit and ShutdownApplication. Only the cancel is
    /// guarded; the VPN and relay stop calls run on every call. StopAsync's task is not awaited, so
    /// the relay may still be stopping when this returns.
    /// </summary>
    private static void CancelBackgroundWork()
    {
        try
        {
            if (!_appCts.IsCancellationRequested)
            {
                _appCts.Cancel();
            }

            DisposeSingleInstanceShowListener();
            VpnManager.Instance.OnShutdown();
            RelaySyncService.Instance.StopAsync();
        }
        catch
        {
        }
    }

    /// <summary>Не блокируем старт UI: сеть проверки обновлений — после короткой паузы, с отменой при выходе.</summary>
    private static async Task RunStartupUpdateCheckSafeAsync(CancellationToken ct)
    {
        try
        {
            // The 4-second delay observes ct, so exiting during it throws
            // OperationCanceledException, which is caught silently.
            await Task.Delay(TimeSpan.FromSeconds(4), ct).ConfigureAwait(false);
            await CheckUpdatesAsync(silentIfLatest: true, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
    }

    private static async Task CheckUpdatesAsync(bool silentIfLatest, CancellationToken ct = default)
    {
        // A default token means the caller passed none, so the app-wide token is used instead.
        var ctUse = ct == default ? _appCts.Token : ct;
        if (ctUse.IsCancellationRequested)
        {
            return;
        }

        var check = await UpdateManager.CheckForUpdateAsync(null, ctUse);
        // Checked again after the network call so no dialog appears once exit has begun.
        if (ctUse.IsCancellationRequested)
        {
            return;
        }

        // On the beta channel the suffix is appended to both version text and dialog title; on any
        // other channel it is empty.
        var channelSuffix = string.Equals(check.GetUpdateChannel(), UpdateManager.ChannelBeta, StringComparison.OrdinalIgnoreCase)
            ? UiStrings.BetaChannelSuffix()
            : string.Empty;
        // With silentIfLatest true, as on startup, an up-to-date app shows nothing; with false an
        // information box reports the current version.
        if (!check.HasUpdate)
        {
            if (!silentIfLatest)
            {
                MessageBox.Show(
                    string.Format(LocalizationService.T("UpdateNoneBody"), tabletka.AppVersion.Display + channelSuffix),
                    LocalizationService.T("CheckUpdates") + channelSuffix,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            return;
        }

        var changelog = UpdateManager.BuildChangelogText(check);
        // The header is added only when the changelog has non-whitespace text, so an empty
        // changelog leaves the third format argument empty.
        var changelogSuffix = string.IsNullOrWhiteSpace(changelog)
            ? string.Empty
            : UiStrings.ChangelogHeader() + changelog;
        var shouldUpdate = MessageBox.Show(
            string.Format(LocalizationService.T("UpdateAvailableBody"), check.Version + channelSuffix, tabletka.AppVersion.Display, changelogSuffix),
            LocalizationService.T("CheckUpdates") + channelSuffix,
            MessageBoxButton.YesNo,
            MessageBoxImage.Information) == MessageBoxResult.Yes;
        // Declining the prompt, or an exit that began while the dialog was open, skips the
        // install.
        if (!shouldUpdate || ctUse.IsCancellationRequested)
        {
            return;
        }

        try
        {
            // The install gets no cancellation token, so once started it is not stopped by app
            // exit. Any exception it throws is shown as a warning with its message.
            await UpdateManager.InstallPackageAsync(check, null, false, default);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                string.Format(LocalizationService.T(UiStrings.UpdateFailedBodyKey()), ex.Message),
                LocalizationService.T(UiStrings.UpdateFailedTitleKey()),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Does nothing before the overlay exists. If a settings window is already loaded, it is
    /// restored from minimized, switched only when a tab is named, and activated; otherwise a new
    /// one is built on the requested tab.
    /// </summary>
    public void OpenTraySettingsWindow(string? initialTab = null)
    {
        if (_overlay == null)
        {
            return;
        }

        if (_traySettingsWindow != null && _traySettingsWindow.IsLoaded)
        {
            if (_traySettingsWindow.WindowState == WindowState.Minimized)
            {
                _traySettingsWindow.WindowState = WindowState.Normal;
            }

            if (!string.IsNullOrWhiteSpace(initialTab))
            {
                _traySettingsWindow.SelectTab(initialTab);
            }

            _traySettingsWindow.Activate();
            return;
        }

        _traySettingsWindow = new TraySettingsWindow(_overlay, initialTab);
        // Clearing the field on close lets the next call build a fresh window instead of touching
        // a closed one.
        _traySettingsWindow.Closed += (_, _) => _traySettingsWindow = null;
        _traySettingsWindow.Show();
        _traySettingsWindow.Activate();
    }

    /// <summary>
    /// Persists the channel, then refreshes every place that shows it: tray checkmarks and tooltip,
    /// the open settings tab, and the overlay's inline settings.
    /// </summary>
    private void SetUpdateChannelFromTray(string channel)
    {
        ConfigService.Current.UpdateChannel = channel;
        ConfigService.Save();
        _refreshTrayChannelCheckmarks?.Invoke();
        _traySettingsWindow?.RefreshCurrentTab();
        _overlay?.RefreshInlineSettingsIfOpen();
    }

    private void SetupTrayIcon()
    {
        // Falls back to the generic application icon if extraction from the executable returns
        // null.
        _trayIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!)
                   ?? System.Drawing.SystemIcons.Application,
            Visible = true,
            Text = string.Equals(LocalizationService.CurrentLanguage, AppLocalization.Ru, StringComparison.OrdinalIgnoreCase)
                ? AppBranding.TrayTooltipRu
                : AppBranding.TrayTooltipEn
        };

        // Sets the tooltip without a channel suffix; the later LanguageChanged handler re-adds the
        // suffix through ApplyTrayMenuTexts.
        void ResetTrayTooltip()
        {
            if (_trayIcon is not null)
            {
                _trayIcon.Text = string.Equals(LocalizationService.CurrentLanguage, AppLocalization.Ru, StringComparison.OrdinalIgnoreCase)
                    ? AppBranding.TrayTooltipRu
                    : AppBranding.TrayTooltipEn;
            }
        }

        LocalizationService.LanguageChanged += ResetTrayTooltip;
        var contextMenu = new System.Windows.Forms.ContextMenuStrip();
        var itemToggle = new System.Windows.Forms.ToolStripMenuItem(LocalizationService.T("TrayShowHide"), null, (_, _) => _overlay?.ToggleVisibility());
        var itemSettings = new System.Windows.Forms.ToolStripMenuItem(LocalizationService.T("TraySettings"), null, (_, _) => OpenTraySettingsWindow());
        // Labels here are literal per-language strings, not localization keys, and
        // ApplyTrayMenuTexts repeats the same literals, so both places must change together.
        var itemRelayQr = new System.Windows.Forms.ToolStripMenuItem(
            LocalizationService.CurrentLanguage == AppLocalization.Ru ? "Пульт (QR, сервер)…" : "Remote (QR, server)…",
            null,
            (_, _) => OpenTraySettingsWindow(TraySettingsWindow.NetTabKey));

        var itemChannelRoot = new System.Windows.Forms.ToolStripMenuItem(
            LocalizationService.CurrentLanguage == AppLocalization.Ru ? "Канал обновлений" : "Update channel");
        var itemChanRelease = new System.Windows.Forms.ToolStripMenuItem(
            LocalizationService.CurrentLanguage == AppLocalization.Ru ? "Релиз (стабильные)" : "Release (stable)",
            null,
            (_, _) => SetUpdateChannelFromTray(UpdateManager.ChannelRelease));
        var itemChanBeta = new System.Windows.Forms.ToolStripMenuItem(
            LocalizationService.CurrentLanguage == AppLocalization.Ru ? "Бета (тесты)" : "Beta (testing)",
            null,
            (_, _) => SetUpdateChannelFromTray(UpdateManager.ChannelBeta));
        itemChannelRoot.DropDownItems.Add(itemChanRelease);
        itemChannelRoot.DropDownItems.Add(itemChanBeta);

        // Starts UpdateManager2 with the app token and discards the task, so the menu closes
        // without waiting.
        var itemUpdates = new System.Windows.Forms.ToolStripMenuItem(LocalizationService.T("CheckUpdates"), null, (_, _) => _ = UpdateManager2.UpdateAsync(cancellationToken: _appCts.Token));
        var itemDiag = new System.Windows.Forms.ToolStripMenuItem(LocalizationService.T("TrayOpenDiagnostics"), null, async (_, _) => await UpdateHelper.CheckForUpdateAsync(null));
        var itemExit = new System.Windows.Forms.ToolStripMenuItem(LocalizationService.T("TrayExit"), null, (_, _) =>
        {
            UpdateHelper.LogMessage("app.exit", "tray exit triggered");
            ShutdownApplication();
        });
        contextMenu.Items.Add(itemToggle);
        contextMenu.Items.Add(itemSettings);
        contextMenu.Items.Add(itemRelayQr);
        contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        contextMenu.Items.Add(itemChannelRoot);
        contextMenu.Items.Add(itemUpdates);
        contextMenu.Items.Add(itemDiag);
        contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        contextMenu.Items.Add(itemExit);

        // Checks exactly one channel item based on IsBetaChannel and puts the matching channel
        // suffix on the tooltip.
        _refreshTrayChannelCheckmarks = () =>
        {
            var beta = UpdateManager.IsBetaChannel();
            var baseTip = string.Equals(LocalizationService.CurrentLanguage, AppLocalization.Ru, StringComparison.OrdinalIgnoreCase)
                ? AppBranding.TrayTooltipRu
                : AppBranding.TrayTooltipEn;
            itemChanRelease.Checked = !beta;
            itemChanBeta.Checked = beta;
            if (_trayIcon is not null)
            {
                _trayIcon.Text = beta ? baseTip + UiStrings.TrayBetaSuffix() : baseTip + UiStrings.TrayReleaseSuffix();
            }
        };

        // Relabels every item in the current language, then reapplies checkmarks so the tooltip
        // gets its suffix back.
        void ApplyTrayMenuTexts()
        {
            var ru = string.Equals(LocalizationService.CurrentLanguage, AppLocalization.Ru, StringComparison.OrdinalIgnoreCase);
            itemToggle.Text = LocalizationService.T("TrayShowHide");
            itemSettings.Text = LocalizationService.T("TraySettings");
            itemRelayQr.Text = ru ? "Пульт (QR, сервер)…" : "Remote (QR, server)…";
            itemChannelRoot.Text = ru ? "Канал обновлений" : "Update channel";
            itemChanRelease.Text = ru ? "Релиз (стабильные)" : "Release (stable)";
            itemChanBeta.Text = ru ? "Бета (тесты)" : "Beta (testing)";
            itemUpdates.Text = LocalizationService.T("CheckUpdates");
            itemDiag.Text = LocalizationService.T("TrayOpenDiagnostics");
            itemExit.Text = LocalizationService.T("TrayExit");
            _refreshTrayChannelCheckmarks?.Invoke();
        }

        // Initial sync of checkmarks and tooltip before the menu is attached.
        _refreshTrayChannelCheckmarks();

        // Dispatcher.Invoke moves the relabeling onto the UI thread in case the language changes
        // from another thread; failures are swallowed.
        LocalizationService.LanguageChanged += () =>
        {
            try
            {
                Dispatcher.Invoke(ApplyTrayMenuTexts);
            }
            catch
            {
            }
        };

        _trayIcon.ContextMenuStrip = contextMenu;
        // Double-clicking the tray icon toggles the overlay, matching the first menu item.
        _trayIcon.DoubleClick += (_, _) => _overlay?.ToggleVisibility();
    }

    public static void ShutdownApplication()
    {
        // Only the first caller proceeds. A second menu click, the guard timer, or a concurrent
        // call returns here.
        if (Interlocked.Exchange(ref _shutdownStarted, 1) != 0)
        {
            return;
        }

        CancelBackgroundWork();

        try
        {
            if (Current is App app)
            {
                try
                {
                    // Stopping the timer before disposing it prevents another tick from starting
                    // during teardown.
                    app._guardTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                    app._guardTimer?.Dispose();
                    app._guardTimer = null;
                }
                catch
                {
                }

                try
                {
                    if (app._trayIcon is not null)
                    {
                        app._trayIcon.Visible = false;
                        app._trayIcon.Dispose();
                        app._trayIcon = null;
                    }
                }
                catch
                {
                }

                try
                {
                    // Windows must be closed on the UI thread. Invoke blocks until that is done,
                    // and it runs inline when already on the UI thread.
                    app.Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            app._traySettingsWindow?.Close();
                        }
                        catch
                        {
                        }

                        try
                        {
                            (app._overlay as IDisposable)?.Dispose();
                        }
                        catch
                        {
                        }

                        try
                        {
                            app._overlay?.Close();
                        }
                        catch
                        {
                        }
                    });
                }
                catch
                {
                }
            }

            // Saved after the overlay is disposed and closed, so anything written to config during
            // that step is included.
            ConfigService.Save();
        }
        catch
        {
        }

        OverlayWindow.AllowExplicitExit = true;
        // Ending the process directly, not through Application.Shutdown, is why timer, tray,
        // windows and config are torn down by hand above.
        Environment.Exit(0);
    }

    /// <summary>
    /// Covers exit through WPF's own shutdown path, where ShutdownApplication may not have run, so
    /// timer and tray cleanup are repeated here.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        CancelBackgroundWork();

        try
        {
            _guardTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            _guardTimer?.Dispose();
            _guardTimer = null;
        }
        catch
        {
        }

        // Hiding the icon before disposal makes it disappear from the tray immediately rather than
        // lingering until hovered.
        if (_trayIcon is not null)
        {
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            _trayIcon = null;
        }

        base.OnExit(e);
    }
}
