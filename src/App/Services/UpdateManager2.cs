/*
 * Checks for a newer version of the program and, if the user agrees, downloads and installs it
 * while a progress window shows how the download is going, then shuts the application down.
 * UpdateAsync runs the whole flow: it checks for an update, asks the user, builds the progress
 * window on the UI dispatcher, downloads and installs the package, and closes the window. The
 * window's Cancel button and the window's own close request both cancel one linked token source,
 * which stops the install call. A static semaphore lets only one update run at a time, and the
 * finally block always closes the window and releases that semaphore.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using tabletka.Services;
using UiStrings = Resources.UiStrings;

namespace App.Services
{
public static class UpdateManager2
{
    /// <summary>
    /// Has a single slot, so at most one UpdateAsync call can be past the gate at a time; the
    /// finally block releases it.
    /// </summary>
    private static readonly SemaphoreSlim _updateLock = new(1, 1);

    public static async Task UpdateAsync(
        Action<string>? onStatus = null,
        IProgress<double>? onProgress = null,
        CancellationToken cancellationToken = default)
    {
        // A zero timeout means the wait never blocks: if another update already holds the slot,
        // this call returns at once. The wait sits outside the try, so the finally block never
        // releases a slot this call did not take.
        if (!await _updateLock.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        Window? statusWindow = null;
        CancellationTokenSource? downloadCts = null;
        bool isClosing = false;
        try
        {
            // The language check picks only the text of the first status message.
            var isRussian = string.Equals(LocalizationService.CurrentLanguage, UiStrings.LanguageRussian, StringComparison.OrdinalIgnoreCase);
            onStatus?.Invoke(isRussian ? UiStrings.StatusCheckingRu : UiStrings.StatusCheckingEn);
            var package = await UpdateManager.CheckForUpdateAsync(null, cancellationToken).ConfigureAwait(false);
            // A package with no update, or with a blank download URL, ends the flow here. Because
            // statusWindow is still null, the finally block only releases the lock.
            if (!package.HasUpdate || string.IsNullOrWhiteSpace(package.DownloadUrl))
            {
                onStatus?.Invoke(UiStrings.StatusNoUpdatesPrefix + package.CurrentVersion + UiStrings.StatusNoUpdatesSuffix);

                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher != null)
                {
                    await dispatcher.InvokeAsync(() =>
                        MessageBox.Show(string.Format(LocalizationService.T(UiStrings.NoUpdatesMessageKey), package.CurrentVersion),
                                        LocalizationService.T(UiStrings.UpdateTitleKey),
                                        MessageBoxButton.OK, MessageBoxImage.Information));
                }
                return;
            }

            var changelog = UpdateManager.BuildChangelogText(package);
            var changelogText = string.IsNullOrWhiteSpace(changelog)
                ? string.Empty
                : UiStrings.ChangelogPrefix + changelog;

            // Starts as No, so when there is no Application dispatcher (no dialog can be shown)
            // the flow takes the postponed path and nothing is downloaded.
            MessageBoxResult dlgResult = MessageBoxResult.No;
            var uiDispatcher = Application.Current?.Dispatcher;
            if (uiDispatcher != null)
            {
                dlgResult = await uiDispatcher.InvokeAsync(() =>
                    MessageBox.Show(string.Format(LocalizationService.T(UiStrings.UpdateAvailableMessageKey), package.Version, package.CurrentVersion, changelogText),
                                        LocalizationService.T(UiStrings.UpdateTitleKey),
                                        MessageBoxButton.YesNo, MessageBoxImage.Question));
            }

            if (dlgResult != MessageBoxResult.Yes)
            {
                onStatus?.Invoke(UiStrings.StatusPostponedPrefix + package.Version);
                return;
            }

            // Linking to the caller's token means the install stops whether the caller cancels or
            // the user cancels from the progress window.
            downloadCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var downloadToken = downloadCts.Token;

            // These are assigned on the UI thread inside the dispatcher call below and read later
            // by the progress handler. They stay null when there is no dispatcher, and the handler
            // then skips its UI updates.
            TextBlock? statusText = null;
            ProgressBar? downloadBar = null;
            TextBlock? detailText = null;
            Button? cancelButton = null;

            if (uiDispatcher != null)
            {
                await uiDispatcher.InvokeAsync(() =>
                {
                    var app = Application.Current;
                    // Theme brushes come from application resources when present; the fixed colors
                    // are used only when a lookup fails.
                    var bgBrush = app?.TryFindResource(UiStrings.BackgroundBrushKey) as Brush
                                  ?? new SolidColorBrush(Color.FromRgb(24, 27, 36));
                    var fgBrush = app?.TryFindResource(UiStrings.ForegroundBrushKey) as Brush
                                  ?? new SolidColorBrush(Color.FromRgb(243, 246, 251));
                    var subBrush = new SolidColorBrush(Color.FromRgb(156, 166, 184));
                    var accentBrush = new SolidColorBrush(Color.FromRgb(56, 189, 248));
                    var trackBrush = new SolidColorBrush(Color.FromRgb(38, 43, 56));

                    statusWindow = new Window
                    {
                        Title = UiStrings.ProgressWindowTitlePrefix + package.Version,
                        Width = 440,
                        SizeToContent = SizeToContent.Height,
                        ResizeMode = ResizeMode.NoResize,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen,
                        Topmost = true,
                        Background = bgBrush,
                        Foreground = fgBrush
                    };

                    if (app?.TryFindResource(UiStrings.WindowStyleKey) is Style windowStyle)
                    {
                        statusWindow.Style = windowStyle;
                    }
                    // Until isClosing is set, any close request is refused and turned into a
                    // cancel request, so the window stays open until the install call has actually
                    // ended. A second request after cancelling is ignored.
                    statusWindow.Closing += (_, args) =>
                    {
                        if (isClosing) return;
                        args.Cancel = true;
                        if (downloadCts == null || downloadCts.IsCancellationRequested) return;
                        if (cancelButton != null) cancelButton.IsEnabled = false;
                        if (statusText != null) statusText.Text = UiStrings.CancellingText;
                        downloadCts.Cancel();
                    };

                    var panel = new StackPanel { Margin = new Thickness(20) };
                    var titleText = new TextBlock
                    {
                        Text = UiStrings.ProgressHeaderPrefix + package.Version,
                        FontSize = 16,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = fgBrush,
                        Margin = new Thickness(0, 0, 0, 6)
                    };
                    statusText = new TextBlock
                    {
                        Text = UiStrings.ProgressPreparingText,
                        FontSize = 13,
                        Foreground = subBrush,
                        Margin = new Thickness(0, 0, 0, 12)
                    };
                    downloadBar = new ProgressBar
                    {
                        Minimum = 0,
                        Maximum = 100,
                        Value = 0,
                        Height = 8,
                        Foreground = accentBrush,
                        Background = trackBrush,
                        BorderThickness = new Thickness(0),
                        Margin = new Thickness(0, 0, 0, 8)
                    };

                    // Converts bytes to megabytes only when a positive size is known. For example,
                    // 52428800 bytes gives 50.0 MB; a null or zero size gives 0, and the text then
                    // shows no size.
                    var sizeMb = package.SizeBytes.GetValueOrDefault() > 0
                        ? package.SizeBytes.Value / (1024.0 * 1024.0)
                        : 0;
                    detailText = new TextBlock
                    {
                        Text = sizeMb > 0
                            ? UiStrings.ProgressWaitingSizePrefix + sizeMb.ToString(UiStrings.MegabytesFormat) + UiStrings.MegabytesSuffix
                            : UiStrings.ProgressWaitingText,
                        FontSize = 12,
                        Foreground = subBrush,
                        Margin = new Thickness(0, 0, 0, 16)
                    };
                    cancelButton = new Button
                    {
                        Content = UiStrings.CancelButtonText,
                        MinWidth = 96,
                        Height = 32,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                        Padding = new Thickness(14, 4, 14, 4)
                    };
                    // Does the same as a refused close: it disables itself, shows the cancelling
                    // text and cancels the linked token.
                    cancelButton.Click += (_, __) =>
                    {
                        cancelButton.IsEnabled = false;
                        statusText.Text = UiStrings.CancellingText;
                        downloadCts.Cancel();
                    };

                    panel.Children.Add(titleText);
                    panel.Children.Add(statusText);
                    panel.Children.Add(downloadBar);
                    panel.Children.Add(detailText);
                    panel.Children.Add(cancelButton);
                    statusWindow.Content = panel;
                    statusWindow.Show();
                });
            }

            var timer = Stopwatch.StartNew();
            var totalBytes = package.SizeBytes.GetValueOrDefault();
            // Example: 52428800 bytes gives 50 MB; an unknown size gives 0, which later selects
            // the percent-only detail text.
            var totalMegabytes = totalBytes > 0 ? totalBytes / 1048576.0 : 0;
            // Starts at -1 so the first report, even at 0 percent, passes the filter below.
            var lastPercent = -1;
            var progressSync = new object();

            var progress = new Progress<double>(percent =>
            {
                // The caller's progress sink gets every report, including the ones the filter
                // below drops.
                onProgress?.Report(percent);

                var wholePercent = (int)Math.Floor(percent);
                // Reports run on pool threads, side by side and in any order, so the check and the
                // queued UI update are made one at a time. Skips repeated reports within the same
                // whole percent, and stale lower ones, to avoid flooding the dispatcher; reports at
                // 99.9 or above always pass so the finalizing state is shown.
                lock (progressSync)
                {
                    // Example: with lastPercent at 42, reports of 42.3 and 42.8 are dropped, 43.1
                    // passes and sets lastPercent to 43, and a late 41.9 is dropped.
                    if (wholePercent <= lastPercent && percent < 99.9)
                    {
                        return;
                    }

                    lastPercent = wholePercent;
                    // The null check is done on these local copies, and the queued delegate uses
                    // the same copies.
                    var bar = downloadBar;
                    var status = statusText;
                    var detail = detailText;
                    if (uiDispatcher != null && bar != null && status != null && detail != null)
                    {
                        uiDispatcher.BeginInvoke(new Action(() =>
                        {
                            bar.Value = percent;
                            // A floor of 0.2 seconds keeps the speed from blowing up for a report
                            // that comes right after the start.
                            var elapsedSeconds = Math.Max(0.2, timer.Elapsed.TotalSeconds);
                            if (percent >= 99.9)
                            {
                                // From 99.9 percent on, the bar switches to indeterminate, because
                                // the finalizing step reports no progress of its own.
                                bar.IsIndeterminate = true;
                                status.Text = UiStrings.ProgressFinalizingText;
                                detail.Text = totalMegabytes > 0
                                    ? UiStrings.ProgressDownloadedPrefix + totalMegabytes.ToString(UiStrings.MegabytesFormat) + UiStrings.MegabytesSeparator + totalMegabytes.ToString(UiStrings.MegabytesFormat) + UiStrings.MegabytesSuffix
                                    : UiStrings.ProgressFinalizingDetail;
                            }
                            else
                            {
                                status.Text = UiStrings.ProgressDownloadingPrefix + package.Version + UiStrings.ProgressDownloadingSuffix;
                                if (totalBytes > 0)
                                {
                                    // Example: 50 MB total at 40 percent gives 20 MB done; after
                                    // 10 seconds that shows a speed of 2 MB/s.
                                    var currentMb = totalMegabytes * (percent / 100d);
                                    var speedMb = currentMb / elapsedSeconds;
                                    detail.Text = percent.ToString(UiStrings.PercentFormat) + UiStrings.ProgressPercentSeparator + currentMb.ToString(UiStrings.MegabytesFormat) + UiStrings.MegabytesSeparator + totalMegabytes.ToString(UiStrings.MegabytesFormat) + UiStrings.SpeedSeparator + speedMb.ToString(UiStrings.MegabytesFormat) + UiStrings.SpeedSuffix;
                                }
                                else
                                {
                                    detail.Text = percent.ToString(UiStrings.PercentFormat) + UiStrings.PercentSign;
                                }
                            }
                        }));
                    }

                    // Runs inside the lock on a pool thread, so the caller's onStatus gets reports
                    // from outside the UI thread and one at a time.
                    onStatus?.Invoke(UiStrings.StatusDownloadingPrefix + package.Version + UiStrings.StatusPercentSeparator + percent.ToString(UiStrings.PercentFormat) + UiStrings.PercentSign);
                }
            });

            onStatus?.Invoke(UiStrings.StatusDownloadingPrefix + package.Version + UiStrings.StatusDownloadingSuffix);
            // Passes the filtered progress object and the linked token, so a cancel from the
            // window or from the caller stops the install.
            await UpdateManager.InstallPackageAsync(package, progress, false, downloadToken).ConfigureAwait(false);
            onStatus?.Invoke(UiStrings.StatusInstalling);

            if (uiDispatcher != null)
            {
                await uiDispatcher.InvokeAsync(() =>
                {
                    // Setting isClosing first lets the Closing handler allow this close instead of
                    // turning it into a cancel; the application then shuts down.
                    isClosing = true;
                    statusWindow?.Close();
                    Application.Current?.Shutdown();
                });
            }
        }
        catch (OperationCanceledException) when (downloadCts?.IsCancellationRequested == true || cancellationToken.IsCancellationRequested)
        {
            onStatus?.Invoke(UiStrings.StatusCancelled);
        }
        catch (Exception ex)
        {
            onStatus?.Invoke(UiStrings.StatusFailed);
            var dispatcher = Application.Current?.Dispatcher;
            // The error dialog is shown only when an Application dispatcher exists; otherwise the
            // failure is reported through onStatus alone.
            if (dispatcher != null) await dispatcher.InvokeAsync(() => MessageBox.Show(string.Format(LocalizationService.T(UiStrings.UpdateErrorMessageKey), ex.Message), LocalizationService.T(UiStrings.UpdateErrorTitleKey), MessageBoxButton.OK, MessageBoxImage.Warning));
        }
        finally
        {
            // Runs on every path after the lock was taken. It closes the progress window if one
            // was created, including after a failure or cancel.
            var progressWindowToClose = statusWindow;
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && progressWindowToClose != null)
            {
                await dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        // isClosing is set again so the Closing handler lets this close through.
                        // The empty catch swallows any error from Close, for example when the
                        // window was already closed before shutdown.
                        isClosing = true;
                        progressWindowToClose.Close();
                    }
                    catch
                    {
                    }
                });
            }
            // The linked source is disposed only after the window is closed, so its handlers can
            // no longer cancel it. The lock is then released so a later call can start an update.
            downloadCts?.Dispose();
            _updateLock.Release();
        }
    }
}
}
