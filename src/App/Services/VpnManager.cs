/*
 * Singleton that runs a local proxy core process for VPN nodes and keeps its settings and
 * subscription data in a persisted PcVpnState guarded by `sync`. It imports subscriptions from
 * links or shop orders, downloads and unpacks the core executable, writes a config file and starts
 * the core. Progress is published as an immutable VpnLiveStatus snapshot plus the `statusChanged`
 * callback. Connecting and downloading the core both take `gate`, a one-slot semaphore, so only
 * one of them touches the process at a time. State changes are made under `sync` and saved to
 * disk, and listeners are notified after the lock is released; core exits and failures restore the
 * system proxy and report the last logged core line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using tabletka.Models;
using tabletka.Services;
using UiStrings = Resources.UiStrings;

namespace App.Services;

public sealed class VpnManager
{
    public const string ShopBaseUrl = "https://store.example";
    // The routing modes the settings tab stores in PcVpnState.RoutingMode; GetRoutingMode reads
    // the full-tunnel value back as VpnRoutingMode.FullVpn and any other as SmartRuDirect.
    public const string ModeSmartRuDirect = nameof(VpnRoutingMode.SmartRuDirect);
    public static readonly string ModeFullTunnelGlobal = UiStrings.gbb();
    private const string CoreUserAgent = "v2rayNG/1.9.39";
    private const string CoreDownloadUrl = "https://github.com/XTLS/Xray-core/releases/latest/download/Xray-windows-64.zip";
    /// <summary>
    /// Sent as the header value on core download, shop order and external IP requests; subscription
    /// requests use a different value.
    /// </summary>
    private static readonly string UserAgent = UiStrings.gbm();
    /// <summary>
    /// Created eagerly when the type initializes, and the constructor creates the data directory
    /// and loads state, so the first touch of Instance does disk work.
    /// </summary>
    private static readonly VpnManager instance = new();
    /// <summary>
    /// Folder under LocalApplicationData that holds the state file, the config file, downloaded
    /// cores and temporary archives; it is created again before each write in case it was removed.
    /// </summary>
    private readonly string dataDirectory;
    private readonly string statePath;
    private readonly string configPath;
    private readonly string corePath;
    private readonly string geoIpPath;
    private readonly string geoSitePath;
    /// <summary>
    /// Guards `state`, `liveStatus` and `coreProcess`; `coreLog` has its own lock because the
    /// process output events add to it from other threads.
    /// </summary>
    private readonly object sync = new();
    /// <summary>
    /// Held across the awaits of a connect or a core download, which a plain lock cannot be;
    /// SemaphoreSlim is not reentrant, so code holding it must not call another method that takes
    /// it.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Rolling buffer of at most 12 trimmed core output lines, read by GetLastCoreError to build
    /// error messages.
    /// </summary>
    private readonly List<string> coreLog = new();
    /// <summary>
    /// Mutable persisted settings; outside callers only ever get copies through Snapshot.
    /// </summary>
    private PcVpnState state;
    private Process? coreProcess;
    /// <summary>
    /// Replaced as a whole record rather than edited, so a read under `sync` always sees one
    /// consistent status.
    /// </summary>
    private VpnLiveStatus liveStatus;
    private Action? statusChanged;

    public static VpnManager Instance => instance;

    /// <summary>
    /// Delegates are immutable, so Combine builds a new one; if another thread swapped the field in
    /// between, CompareExchange returns a different reference and the loop retries with the fresh
    /// value, so no handler is lost.
    /// </summary>
    public void AddStatusChangedHandler(Action handler)
    {
        for (;;)
        {
            var current = statusChanged;
            var combined = (Action)Delegate.Combine(current, handler);
            if (ReferenceEquals(Interlocked.CompareExchange(ref statusChanged, combined, current), current))
            {
                break;
            }
        }
    }

    /// <summary>
    /// Same lock-free retry as adding; Delegate.Remove yields null once the last handler is gone,
    /// which leaves the field null and makes RaiseStatusChanged do nothing.
    /// </summary>
    public void RemoveStatusChangedHandler(Action handler)
    {
        for (;;)
        {
            var current = statusChanged;
            var remaining = (Action?)Delegate.Remove(current, handler);
            if (ReferenceEquals(Interlocked.CompareExchange(ref statusChanged, remaining, current), current))
            {
                break;
            }
        }
    }

    /// <summary>
    /// Returns a clone with its own Nodes list, so callers can read and enumerate it after the lock
    /// is released while other threads replace or clear the live list.
    /// </summary>
    public PcVpnState Snapshot
    {
        get
        {
            lock (sync)
            {
                return CloneState(state);
            }
        }
    }

    public VpnLiveStatus LiveStatus
    {
        get
        {
            lock (sync)
            {
                return liveStatus;
            }
        }
    }

    public bool IsConnected => LiveStatus.Status == VpnConnectionStatus.Connected;

    /// <summary>
    /// True while a connect or core download is underway; ToggleAsync uses it to treat these as
    /// "on" and wait for them instead of starting a second connect.
    /// </summary>
    public bool IsActive
    {
        get
        {
            var status = LiveStatus.Status;
            return status == VpnConnectionStatus.Connecting || status == VpnConnectionStatus.DownloadingCore;
        }
    }

    /// <summary>
    /// Order matters: dataDirectory must exist before ResolveCorePath, which checks it first. The
    /// geo file paths sit beside whichever core was found, or in dataDirectory if the directory
    /// name is null. State is loaded before BuildLiveStatus because that reads state.Nodes and the
    /// ports, and liveStatus is still null there, so the version falls back to empty.
    /// </summary>
    private VpnManager()
    {
        dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), UiStrings.fuy(), UiStrings.gaw());
        Directory.CreateDirectory(dataDirectory);
        statePath = Path.Combine(dataDirectory, UiStrings.gax());
        configPath = Path.Combine(dataDirectory, UiStrings.gay());
        corePath = ResolveCorePath();
        geoIpPath = Path.Combine(Path.GetDirectoryName(corePath) ?? dataDirectory, UiStrings.gaz());
        geoSitePath = Path.Combine(Path.GetDirectoryName(corePath) ?? dataDirectory, UiStrings.gba());
        state = LoadState();
        liveStatus = BuildLiveStatus(VpnConnectionStatus.Disconnected);
    }

    /// <summary>
    /// Restores any proxy the service reports as applied before anything else, then runs the core
    /// synchronously to read its version. An auto-connect is only started when enabled and a node
    /// exists, and it is fired on the thread pool without being awaited.
    /// </summary>
    public void OnStartup()
    {
        WindowsSystemProxyService.RestoreIfApplied();
        RefreshCoreVersion();
        if (state.AutoConnectOnStartup && GetActiveNode() != null)
        {
            _ = Task.Run(AutoConnectAsync);
        }
    }

    /// <summary>
    /// Each step has its own try so a failing Disconnect cannot skip the proxy restore; the restore
    /// may run twice, since Disconnect already performs it.
    /// </summary>
    public void OnShutdown()
    {
        try
        {
            Disconnect();
        }
        catch
        {
        }

        try
        {
            WindowsSystemProxyService.RestoreIfApplied();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Matches ActiveNodeId case-insensitively and falls back to the first node when the id is
    /// empty or stale; e.g. nodes [a, b] with id "B" gives b, and with id "z" gives a. Returns null
    /// only when there are no nodes.
    /// </summary>
    public VpnNodeEntry? GetActiveNode()
    {
        lock (sync)
        {
            if (state.Nodes.Count == 0)
            {
                return null;
            }

            return state.Nodes.FirstOrDefault(n => string.Equals(n.Id, state.ActiveNodeId, StringComparison.OrdinalIgnoreCase)) ?? state.Nodes[0];
        }
    }

    /// <summary>
    /// Only a case-insensitive match with the same string as ModeFullTunnelGlobal means full
    /// tunnel; any other value, including empty or null, yields SmartRuDirect.
    /// </summary>
    public VpnRoutingMode GetRoutingMode()
    {
        lock (sync)
        {
            return string.Equals(state.RoutingMode, UiStrings.gbb(), StringComparison.OrdinalIgnoreCase) ? VpnRoutingMode.FullVpn : VpnRoutingMode.SmartRuDirect;
        }
    }

    public bool IsCoreInstalled()
    {
        return File.Exists(ResolveCorePath());
    }

    /// <summary>
    /// The host is one of two strings picked by AllowLan and the port is SocksPort or HttpPort,
    /// joined by a separator string; values come from a Snapshot, so the result does not track
    /// later edits.
    /// </summary>
    public string GetProxyEndpoint(bool socks = false)
    {
        var settings = Snapshot;
        var host = settings.AllowLan ? UiStrings.gbd() : UiStrings.gbc();
        var port = socks ? settings.SocksPort : settings.HttpPort;
        return $"{host}{UiStrings.fxn()}{port}";
    }

    /// <summary>
    /// The callback runs while `sync` is held, so it should be short and must not block. Ports are
    /// clamped to 1025..65000 before the collision check, so the check sees final values. Equal
    /// ports move HttpPort up by one, or down at the top: both 10808 gives Http 10809, both 65000
    /// gives Http 64999.
    /// </summary>
    public void UpdateState(Action<PcVpnState> update, bool reconnect = true)
    {
        bool wasConnected;
        lock (sync)
        {
            update(state);
            state.SocksPort = Math.Clamp(state.SocksPort, 1025, 65000);
            state.HttpPort = Math.Clamp(state.HttpPort, 1025, 65000);
            if (state.HttpPort == state.SocksPort)
            {
                state.HttpPort = state.SocksPort < 65000 ? state.SocksPort + 1 : state.SocksPort - 1;
            }

            SaveState(state);
            // Captured inside the lock so the reconnect decision matches the status at save time;
            // the reconnect itself runs unawaited after listeners are told.
            wasConnected = liveStatus.Status == VpnConnectionStatus.Connected;
        }

        RaiseStatusChanged();
        if (wasConnected && reconnect)
        {
            _ = ReconnectAsync();
        }
    }

    /// <summary>
    /// Does nothing for an unknown id or for the id already active (case-insensitive), so repeated
    /// selection causes no save or reconnect.
    /// </summary>
    public void SetActiveNode(string nodeId)
    {
        var changed = false;
        lock (sync)
        {
            if (state.Nodes.Any(e => string.Equals(e.Id, nodeId, StringComparison.OrdinalIgnoreCase)) && !string.Equals(state.ActiveNodeId, nodeId, StringComparison.OrdinalIgnoreCase))
            {
                state.ActiveNodeId = nodeId;
                SaveState(state);
                changed = true;
            }
        }

        if (changed)
        {
            RaiseStatusChanged();
            // Checked after the lock is released; a reconnect restarts the core so the new node
            // takes effect.
            if (IsConnected)
            {
                _ = ReconnectAsync();
            }
        }
    }

    public VpnRemainingInfo GetRemainingInfo()
    {
        var s = Snapshot;
        return SubscriptionParser.ParseRemainingInfo(s.ExpiresIso, s.PanelRemainingDays);
    }

    /// <summary>
    /// Disconnects first so the core is not left running on nodes about to be cleared. Routing,
    /// port and domain settings survive; liveStatus is rebuilt after the nodes are cleared, so its
    /// ActiveNode becomes null.
    /// </summary>
    public void ClearSubscription()
    {
        Disconnect();
        lock (sync)
        {
            state.OrderId = string.Empty;
            state.SubscriptionUrlOrKey = string.Empty;
            state.PlanId = string.Empty;
            state.ExpiresIso = string.Empty;
            state.ProfileTitle = string.Empty;
            state.UsedBytes = 0;
            state.TotalBytes = 0;
            state.IsPackageEnded = false;
            state.PanelRemainingDays = null;
            state.ActiveNodeId = string.Empty;
            state.Nodes.Clear();
            SaveState(state);
            liveStatus = BuildLiveStatus(VpnConnectionStatus.Disconnected);
        }

        RaiseStatusChanged();
    }

    public async Task<(
        bool Success,
        string Message,
        int NodeCount)> ImportSubscriptionAsync(string input,
        CancellationToken token = default)
    {
        try
        {
            // Normalized link is used for fetching; a blank result is rejected before any network
            // work.
            var link = SubscriptionParser.NormalizeLink(input);
            if (string.IsNullOrWhiteSpace(link))
            {
                return (false, LocalizationService.T(UiStrings.ikb()), 0);
            }

            // The order id is looked for in the raw input first, then in the normalized link.
            var orderId = SubscriptionParser.ExtractCapture(input) ?? SubscriptionParser.ExtractCapture(link);
            var isLink = link.Contains(UiStrings.gjs(), StringComparison.OrdinalIgnoreCase) || link.Contains(UiStrings.gju(), StringComparison.OrdinalIgnoreCase) || link.Contains(UiStrings.ikc(), StringComparison.OrdinalIgnoreCase) || link.Contains(UiStrings.gja(), StringComparison.OrdinalIgnoreCase);
            // An order id without any of the link markers is treated as a bare shop order and goes
            // through activation with a forced subscription fetch.
            if (!string.IsNullOrEmpty(orderId) && !isLink)
            {
                var activation = await ActivateShopOrderAsync(orderId, true, token).ConfigureAwait(false);
                return (activation.Success, activation.Message, Snapshot.Nodes.Count);
            }

            var data = await FetchSubscriptionAsync(link, token).ConfigureAwait(false);
            ShopOrderMeta? shopOrder = null;
            // The shop lookup is best-effort here: any failure leaves shopOrder null and the
            // subscription result alone decides the outcome.
            if (!string.IsNullOrWhiteSpace(orderId))
            {
                try
                {
                    shopOrder = await FetchShopOrderAsync(orderId, token).ConfigureAwait(false);
                }
                catch
                {
                }
            }

            // Fails only when nothing at all came back: no nodes, no header or body data, and no
            // shop order.
            if (data.Nodes.Count <= 0 && !data.HasData && shopOrder == null)
            {
                return (false, LocalizationService.T(UiStrings.ikd()), 0);
            }

            // Shop data wins over the subscription: the renew order id replaces the extracted one,
            // and shop expiry replaces the header expiry. E.g. an empty renew id and extracted "X"
            // gives "X"; a null extracted id gives empty, which leaves state.OrderId unchanged
            // below.
            var newOrderId = string.IsNullOrWhiteSpace(shopOrder?.RenewOrderId) ? orderId ?? string.Empty : shopOrder.RenewOrderId;
            var expiresIso = string.IsNullOrWhiteSpace(shopOrder?.ExpiresIso) ? data.ExpiresIso2 ?? string.Empty : shopOrder.ExpiresIso;
            // Marks the package ended when the panel answered with data or an ended marker but
            // listed no nodes.
            var packageEnded = data.Nodes.Count == 0 && (data.IsPackageEnded || data.HasData);
            // Only non-blank values overwrite, so a partial response keeps the previous title,
            // expiry and plan; traffic is only replaced when the traffic header was present.
            lock (sync)
            {
                state.SubscriptionUrlOrKey = link;
                if (!string.IsNullOrWhiteSpace(newOrderId))
                {
                    state.OrderId = newOrderId;
                }

                if (!string.IsNullOrWhiteSpace(shopOrder?.PlanId))
                {
                    state.PlanId = shopOrder.PlanId;
                }

                if (!string.IsNullOrWhiteSpace(expiresIso))
                {
                    state.ExpiresIso = expiresIso;
                }

                if (!string.IsNullOrWhiteSpace(data.ProfileTitle))
                {
                    state.ProfileTitle = data.ProfileTitle;
                }

                if (data.HasTraffic)
                {
                    state.UsedBytes = data.UsedBytes;
                    state.TotalBytes = data.TotalBytes;
                }

                if (data.RemainingDays.HasValue)
                {
                    state.PanelRemainingDays = data.RemainingDays;
                }

                state.IsPackageEnded = packageEnded;
                // The node list is replaced as a whole; the active id survives if the new list
                // still contains it, otherwise the first node becomes active.
                if (data.Nodes.Count > 0)
                {
                    state.Nodes = data.Nodes;
                    if (!data.Nodes.Any(n => string.Equals(n.Id, state.ActiveNodeId, StringComparison.OrdinalIgnoreCase)))
                    {
                        state.ActiveNodeId = data.Nodes[0].Id;
                    }
                }
                else
                {
                    state.Nodes.Clear();
                    state.ActiveNodeId = string.Empty;
                }

                SaveState(state);
            }

            RaiseStatusChanged();
            // Zero nodes is reported as failure only after the state is saved, so the UI still
            // shows the ended package and its remaining time.
            if (data.Nodes.Count == 0)
            {
                var remaining = FormatRemaining(GetRemainingInfo());
                var suffix = !string.IsNullOrWhiteSpace(remaining) ? $"{UiStrings.gws()}{remaining}{UiStrings.gvi()}" : string.Empty;
                return (false, string.Format(LocalizationService.T(UiStrings.ike()), suffix), 0);
            }

            // A live connection is restarted so it uses the refreshed node list.
            if (IsConnected)
            {
                _ = ReconnectAsync();
            }

            return (true, string.Format(LocalizationService.T(UiStrings.ikf()), data.Nodes.Count), data.Nodes.Count);
        }
        catch (Exception ex)
        {
            UpdateHelper.LogMessage(UiStrings.gqa(), $"{UiStrings.ikg()}{ex.Message}");
            return (false, ex.Message, 0);
        }
    }

    /// <summary>
    /// A stored value starting with a given prefix is re-imported as a link; otherwise a stored
    /// order id is activated again; with neither, a failure message is returned without network
    /// access.
    /// </summary>
    public async Task<(bool Success, string Message)> RefreshSubscriptionAsync(CancellationToken token = default)
    {
        try
        {
            var settings = Snapshot;
            if (!string.IsNullOrWhiteSpace(settings.SubscriptionUrlOrKey) && settings.SubscriptionUrlOrKey.StartsWith(UiStrings.gix(), StringComparison.OrdinalIgnoreCase))
            {
                var result = await ImportSubscriptionAsync(settings.SubscriptionUrlOrKey, token).ConfigureAwait(false);
                return (result.Success, result.Message);
            }

            if (!string.IsNullOrWhiteSpace(settings.OrderId))
            {
                return await ActivateShopOrderAsync(settings.OrderId, true, token).ConfigureAwait(false);
            }

            return (false, LocalizationService.T(UiStrings.iki()));
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Checked once without the gate for a fast return, then again after taking it, because another
    /// caller may have finished the same download while this one waited. A core under 1,000,000
    /// bytes counts as absent, and `force` skips both checks.
    /// </summary>
    public async Task<(
        bool Success,
        string Message)> DownloadCoreAsync(bool force = false,
        CancellationToken token = default)
    {
        try
        {
            var existingCore = ResolveCorePath();
            if (!force && File.Exists(existingCore) && new FileInfo(existingCore).Length > 1000000)
            {
                RefreshCoreVersion();
                return (true, UiStrings.ijk());
            }

            await gate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                existingCore = ResolveCorePath();
                if (!force && File.Exists(existingCore) && new FileInfo(existingCore).Length > 1000000)
                {
                    RefreshCoreVersion();
                    return (true, UiStrings.ijk());
                }

                // The running core and any system proxy are shut down first, because the copy
                // below overwrites the executable a running core would be using.
                StopCoreProcess();
                WindowsSystemProxyService.RestoreIfApplied();
                SetStatus(VpnConnectionStatus.DownloadingCore, LocalizationService.T(UiStrings.ijl()));
                Directory.CreateDirectory(dataDirectory);
                // A Guid in the name keeps parallel or leftover archives from colliding; the file
                // is deleted in the finally below whatever happens.
                var archivePath = Path.Combine(dataDirectory, $"{UiStrings.ijm()}{Guid.NewGuid().ToString(UiStrings.fzj())}{UiStrings.ijn()}");
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, UiStrings.ijo());
                    request.Headers.TryAddWithoutValidation(UiStrings.iit(), UserAgent);
                    // Headers-only completion lets the body stream straight to disk and drive the
                    // progress updates instead of being buffered.
                    using var response = await HttpCache.LongClient().SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new InvalidOperationException($"{UiStrings.iih()}{(int)response.StatusCode}");
                    }

                    var totalBytes = response.Content.Headers.ContentLength;
                    await using (var source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
                    {
                        await using var destination = File.Create(archivePath);
                        var buffer = new byte[65536];
                        long bytesDone = 0L;
                        var lastPercent = -1;
                        int read;
                        while ((read = await source.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
                        {
                            await destination.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                            bytesDone += read;
                            // With no usable Content-Length the file is still written, just
                            // without progress updates.
                            if (!totalBytes.HasValue || totalBytes.Value <= 0)
                            {
                                continue;
                            }

                            // E.g. 7,000,000 of 20,000,000 bytes gives 35, which is reported
                            // because it is a multiple of 5; 36 to 39 are skipped, and lastPercent
                            // stops one value being reported for several chunks.
                            var percent = (int)Math.Clamp(bytesDone * 100 / totalBytes.Value, 0L, 100L);
                            if (percent != lastPercent && (percent % 5 == 0 || percent == 100))
                            {
                                lastPercent = percent;
                                SetStatus(VpnConnectionStatus.DownloadingCore, string.Format(LocalizationService.T(UiStrings.ijp()), percent));
                            }
                        }
                    }

                    // Extracted into its own unique folder so only the needed files are copied out
                    // and the rest is deleted.
                    var extractDirectory = Path.Combine(dataDirectory, $"{UiStrings.ijq()}{Guid.NewGuid().ToString(UiStrings.fzj())}");
                    Directory.CreateDirectory(extractDirectory);
                    try
                    {
                        ZipFile.ExtractToDirectory(archivePath, extractDirectory, true);
                        var extractedCore = Path.Combine(extractDirectory, UiStrings.gbi());
                        // The core must sit at the archive root; otherwise the exception is caught
                        // below and turned into an Error status.
                        if (!File.Exists(extractedCore))
                        {
                            throw new FileNotFoundException(UiStrings.ijr());
                        }

                        // Copied into dataDirectory, which ResolveCorePath checks first, so a
                        // downloaded core takes precedence over a bundled one; geo files are
                        // optional and copied only if present.
                        var targetCore = Path.Combine(dataDirectory, UiStrings.gbi());
                        File.Copy(extractedCore, targetCore, true);
                        var extractedGeoIp = Path.Combine(extractDirectory, UiStrings.gaz());
                        if (File.Exists(extractedGeoIp))
                        {
                            File.Copy(extractedGeoIp, Path.Combine(dataDirectory, UiStrings.gaz()), true);
                        }

                        var extractedGeoSite = Path.Combine(extractDirectory, UiStrings.gba());
                        if (File.Exists(extractedGeoSite))
                        {
                            File.Copy(extractedGeoSite, Path.Combine(dataDirectory, UiStrings.gba()), true);
                        }
                    }
                    finally
                    {
                        try
                        {
                            // Cleanup is best-effort; a locked folder does not turn a finished
                            // install into a failure.
                            Directory.Delete(extractDirectory, true);
                        }
                        catch
                        {
                        }
                    }

                    // Version is read from the new core before the status goes back to
                    // Disconnected.
                    RefreshCoreVersion();
                    SetStatus(VpnConnectionStatus.Disconnected);
                    return (true, LocalizationService.T(UiStrings.ijs()));
                }
                catch (Exception ex)
                {
                    // Failures during download or extraction are logged and shown as Error, with
                    // the exception message in LastError.
                    UpdateHelper.LogMessage(UiStrings.gqa(), $"{UiStrings.ijt()}{ex.Message}");
                    SetStatus(VpnConnectionStatus.Error, null, string.Format(LocalizationService.T(UiStrings.iju()), ex.Message));
                    return (false, ex.Message);
                }
                finally
                {
                    try
                    {
                        if (File.Exists(archivePath))
                        {
                            File.Delete(archivePath);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            finally
            {
                // Released on every path inside, including the early return when another caller
                // already installed the core.
                gate.Release();
            }
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    public async Task<(bool Success, string Message)> ConnectAsync(CancellationToken token = default)
    {
        try
        {
            var node = GetActiveNode();
            if (node == null)
            {
                return (false, LocalizationService.T(UiStrings.ijd()));
            }

            // The download runs before this method takes the gate, because DownloadCoreAsync takes
            // it too and the semaphore is not reentrant.
            if (!IsCoreInstalled())
            {
                var download = await DownloadCoreAsync(false, token).ConfigureAwait(false);
                if (!download.Success)
                {
                    return (false, download.Message);
                }
            }

            await gate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                // The node is read again after waiting, since the subscription may have changed or
                // been cleared meanwhile.
                node = GetActiveNode();
                if (node == null)
                {
                    return (false, LocalizationService.T(UiStrings.ijd()));
                }

                // Any previous core and proxy are removed so only one core owns the ports.
                StopCoreProcess();
                WindowsSystemProxyService.RestoreIfApplied();
                SetStatus(VpnConnectionStatus.Connecting, LocalizationService.T(UiStrings.hdx()));
                var settings = Snapshot;
                var mode = GetRoutingMode();
                var corePathNow = ResolveCorePath();
                var workingDirectory = Path.GetDirectoryName(corePathNow) ?? dataDirectory;
                // Geo-based rules are only built when both geo files sit in the core's working
                // directory.
                var hasGeoFiles = File.Exists(Path.Combine(workingDirectory, UiStrings.gaz())) && File.Exists(Path.Combine(workingDirectory, UiStrings.gba()));
                var directDomains = SubscriptionParser.SplitConfigLines(settings.CustomDirectDomains);
                var proxyDomains = SubscriptionParser.SplitConfigLines(settings.CustomProxyDomains);
                var blockDomains = SubscriptionParser.SplitConfigLines(settings.CustomBlockDomains);
                var configJson = SubscriptionParser.BuildConfigJson(node, mode, settings.SocksPort, settings.HttpPort, settings.AllowLan, hasGeoFiles, directDomains, proxyDomains, blockDomains, settings.BypassBitTorrent);
                // Written as UTF-8 without a byte order mark.
                File.WriteAllText(configPath, configJson, new UTF8Encoding(false));
                // Cleared so GetLastCoreError reflects only this run of the core.
                lock (coreLog)
                {
                    coreLog.Clear();
                }

                var startInfo = new ProcessStartInfo
                {
                    FileName = corePathNow,
                    Arguments = string.Concat(UiStrings.ije(), configPath, UiStrings.gav()),
                    WorkingDirectory = workingDirectory,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                };
                startInfo.Environment[UiStrings.ijf()] = workingDirectory;
                var process = new Process
                {
                    StartInfo = startInfo,
                    EnableRaisingEvents = true
                };
                // Handlers are attached before Start so no early output or exit is missed; the
                // Exited delegate captures this exact process so HandleCoreExited can tell whether
                // it is still the current one.
                process.ErrorDataReceived += OnCoreErrorData;
                process.OutputDataReceived += OnCoreOutputData;
                process.Exited += delegate { HandleCoreExited(process); };
                if (!process.Start())
                {
                    throw new InvalidOperationException(UiStrings.ijg());
                }

                process.BeginErrorReadLine();
                process.BeginOutputReadLine();
                // Stored only after Start; if the core dies before this, HandleCoreExited finds it
                // not current and returns, and the port wait below sees the exit.
                coreProcess = process;
                // Success requires the HTTP port to accept a loopback connection within 4 seconds
                // and the core to still be running after that.
                if (!await WaitForPortAsync(settings.HttpPort, TimeSpan.FromSeconds(4.0), process, token).ConfigureAwait(false) || process.HasExited)
                {
                    // The last log line is read before stopping, so the message explains why the
                    // core failed rather than being empty.
                    var lastError = GetLastCoreError();
                    StopCoreProcess();
                    process.Dispose();
                    var message = string.IsNullOrWhiteSpace(lastError) ? LocalizationService.T(UiStrings.ijh()) : lastError;
                    SetStatus(VpnConnectionStatus.Error, null, message);
                    return (false, message);
                }

                // The system proxy is only switched on once the port is reachable, so traffic is
                // never pointed at a dead port.
                if (settings.EnableSystemProxy)
                {
                    WindowsSystemProxyService.Enable(settings.HttpPort, mode, directDomains, proxyDomains, blockDomains);
                }

                lock (sync)
                {
                    // ConnectedSinceUtc starts now and the old ping is carried over; the external
                    // IP fields are cleared until the background refresh fills them.
                    liveStatus = BuildLiveStatus(VpnConnectionStatus.Connected, null, null, liveStatus.PingMs, DateTime.UtcNow);
                }

                RaiseStatusChanged();
                // Ping and external IP are refreshed in the background so the connect result
                // returns at once.
                _ = Task.Run(RefreshAfterConnectAsync);
                return (true, LocalizationService.T(UiStrings.iji()));
            }
            catch (Exception ex)
            {
                // Cleans up a partly started core and proxy so a failed connect leaves nothing
                // running.
                UpdateHelper.LogMessage(UiStrings.gqa(), $"{UiStrings.ijj()}{ex.Message}");
                StopCoreProcess();
                WindowsSystemProxyService.RestoreIfApplied();
                SetStatus(VpnConnectionStatus.Error, null, ex.Message);
                return (false, ex.Message);
            }
            finally
            {
                gate.Release();
            }
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Kills the core before restoring the proxy, then reports Disconnected; it does not take the
    /// gate, so callers wanting a clean stop wait for it first as ToggleAsync does.
    /// </summary>
    public void Disconnect()
    {
        StopCoreProcess();
        WindowsSystemProxyService.RestoreIfApplied();
        SetStatus(VpnConnectionStatus.Disconnected);
    }

    /// <summary>
    /// When connected or busy, the call disconnects after any running connect or download finishes;
    /// otherwise it connects and discards the result, since status changes already reach listeners.
    /// </summary>
    public async Task ToggleAsync()
    {
        if (IsConnected || IsActive)
        {
            // A connect or core download in progress holds the gate; it is let finish first, so
            // it cannot go on with the process that Disconnect kills and overwrite its status.
            await gate.WaitAsync().ConfigureAwait(false);
            gate.Release();
            Disconnect();
            return;
        }

        _ = await ConnectAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Only acts when currently connected; ConnectAsync reads the node and settings again, so edits
    /// made since the last connect take effect. Errors are swallowed because callers fire this
    /// without awaiting.
    /// </summary>
    public async Task ReconnectAsync()
    {
        try
        {
            if (IsConnected)
            {
                Disconnect();
                _ = await ConnectAsync().ConfigureAwait(false);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// When connected, the time is a full HTTP request through the local proxy port, counted only
    /// for status 200 to 399; otherwise it is a direct TCP connect to the node, limited to 3
    /// seconds. The value is at least 1, so 0 is never reported, and any failure yields null.
    /// </summary>
    public async Task<int?> MeasureLatencyAsync(CancellationToken token = default)
    {
        var node = GetActiveNode();
        if (node == null)
        {
            return null;
        }

        int? pingMs = null;
        try
        {
            var settings = Snapshot;
            var stopwatch = Stopwatch.StartNew();
            if (IsConnected)
            {
                using var handler = new HttpClientHandler
                {
                    Proxy = new WebProxy($"{UiStrings.iix()}{settings.HttpPort}"),
                    UseProxy = true
                };
                using var client = new HttpClient(handler)
                {
                    Timeout = TimeSpan.FromSeconds(5.0)
                };
                using var response = await client.GetAsync(UiStrings.ikh(), token).ConfigureAwait(false);
                if ((int)response.StatusCode is >= 200 and < 400)
                {
                    stopwatch.Stop();
                    pingMs = Math.Max(1, (int)stopwatch.ElapsedMilliseconds);
                }
            }
            else
            {
                using var tcpClient = new TcpClient();
                using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token);
                cancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(3.0));
                await tcpClient.ConnectAsync(node.Host, node.Port, cancellationTokenSource.Token).ConfigureAwait(false);
                stopwatch.Stop();
                pingMs = Math.Max(1, (int)stopwatch.ElapsedMilliseconds);
            }
        }
        catch
        {
        }

        lock (sync)
        {
            // A null result is stored too, clearing the older ping. Status, message, error,
            // connected time and external IP are kept; version and install flag are passed null so
            // the version falls back to the previous one and the core file is checked again.
            liveStatus = BuildLiveStatus(liveStatus.Status, liveStatus.StatusMessage, liveStatus.LastError, pingMs, liveStatus.ConnectedSinceUtc, null, null, liveStatus.ExternalIp, liveStatus.ExternalCountry, liveStatus.ExternalCity);
        }

        RaiseStatusChanged();
        return pingMs;
    }

    /// <summary>
    /// When connected, a new proxied client is built and disposed in the finally; otherwise the
    /// shared slow client is used and left open. The first endpoint supplies IP, country (with a
    /// second property as fallback) and city; a second endpoint is asked for the IP alone if none
    /// came back.
    /// </summary>
    public async Task<(
        bool Success,
        string Ip,
        string Country,
        string City)> FetchExternalIpAsync(CancellationToken token = default)
    {
        var ip = string.Empty;
        var country = string.Empty;
        var city = string.Empty;
        try
        {
            var settings = Snapshot;
            var ownsClient = false;
            HttpClient client;
            if (IsConnected)
            {
                var handler = new HttpClientHandler
                {
                    Proxy = new WebProxy($"{UiStrings.iix()}{settings.HttpPort}"),
                    UseProxy = true
                };
                client = new HttpClient(handler)
                {
                    Timeout = TimeSpan.FromSeconds(6.0)
                };
                ownsClient = true;
            }
            else
            {
                client = HttpCache.SlowClient();
            }

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, UiStrings.iiy());
                request.Headers.TryAddWithoutValidation(UiStrings.iit(), UserAgent);
                using var response = await client.SendAsync(request, token).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    var text = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
                    using var document = JsonDocument.Parse(text);
                    var root = document.RootElement;
                    if (root.TryGetProperty(UiStrings.gmq(), out var ipElement))
                    {
                        ip = ipElement.GetString() ?? string.Empty;
                    }

                    if (root.TryGetProperty(UiStrings.iiz(), out var countryElement))
                    {
                        country = countryElement.GetString() ?? string.Empty;
                    }

                    if (string.IsNullOrWhiteSpace(country) && root.TryGetProperty(UiStrings.ija(), out var countryFallback))
                    {
                        country = countryFallback.GetString() ?? string.Empty;
                    }

                    if (root.TryGetProperty(UiStrings.ijb(), out var cityElement))
                    {
                        city = cityElement.GetString() ?? string.Empty;
                    }
                }

                if (string.IsNullOrWhiteSpace(ip))
                {
                    using var fallbackRequest = new HttpRequestMessage(HttpMethod.Get, UiStrings.ijc());
                    using var fallbackResponse = await client.SendAsync(fallbackRequest, token).ConfigureAwait(false);
                    if (fallbackResponse.IsSuccessStatusCode)
                    {
                        var fallbackText = await fallbackResponse.Content.ReadAsStringAsync(token).ConfigureAwait(false);
                        using var fallbackDocument = JsonDocument.Parse(fallbackText);
                        if (fallbackDocument.RootElement.TryGetProperty(UiStrings.gmq(), out var fallbackIp))
                        {
                            ip = fallbackIp.GetString() ?? string.Empty;
                        }
                    }
                }
            }
            finally
            {
                if (ownsClient)
                {
                    client.Dispose();
                }
            }
        }
        catch
        {
        }

        // An empty IP leaves liveStatus untouched and returns failure with empty fields; all
        // errors above end up here as well.
        if (!string.IsNullOrWhiteSpace(ip))
        {
            lock (sync)
            {
                liveStatus = BuildLiveStatus(liveStatus.Status, liveStatus.StatusMessage, liveStatus.LastError, liveStatus.PingMs, liveStatus.ConnectedSinceUtc, null, null, ip, country, city);
            }

            RaiseStatusChanged();
            return (true, ip, country, city);
        }

        return (false, string.Empty, string.Empty, string.Empty);
    }

    /// <summary>
    /// Builds the request through the factory and uses the long-timeout shared client; headers-only
    /// completion means the caller reads the body and disposes the response.
    /// </summary>
    private static async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> requestFactory, CancellationToken token)
    {
        return await HttpCache.LongClient().SendAsync(requestFactory(), HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
    }

    /// <summary>
    /// The trimmed order id is escaped into the URL; a non-success status returns null. Each
    /// missing or JSON-null property becomes the same default string, while a property of another
    /// JSON kind makes GetString throw, which reaches the caller.
    /// </summary>
    private async Task<ShopOrderMeta?> FetchShopOrderAsync(string orderId,
        CancellationToken token)
    {
        var url = $"{UiStrings.ijv()}{Uri.EscapeDataString(orderId.Trim())}";
        using var response = await SendAsync(delegate
        {
            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, url);
            httpRequestMessage.Headers.TryAddWithoutValidation(UiStrings.iit(), UserAgent);
            return httpRequestMessage;
        }, token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        var json = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        string status;
        if (!root.TryGetProperty(UiStrings.ijw(), out var statusElement))
        {
            status = UiStrings.fxa();
        }
        else
        {
            status = statusElement.GetString() ?? UiStrings.fxa();
        }

        string key;
        if (!root.TryGetProperty(UiStrings.ijx(), out var keyElement))
        {
            key = UiStrings.fxa();
        }
        else
        {
            key = keyElement.GetString() ?? UiStrings.fxa();
        }

        string expiresIso;
        if (!root.TryGetProperty(UiStrings.ijy(), out var expiresElement))
        {
            expiresIso = UiStrings.fxa();
        }
        else
        {
            expiresIso = expiresElement.GetString() ?? UiStrings.fxa();
        }

        string planId;
        if (!root.TryGetProperty(UiStrings.ijz(), out var planElement))
        {
            planId = UiStrings.fxa();
        }
        else
        {
            planId = planElement.GetString() ?? UiStrings.fxa();
        }

        string renewOrderId;
        if (!root.TryGetProperty(UiStrings.ika(), out var renewElement))
        {
            renewOrderId = UiStrings.fxa();
        }
        else
        {
            renewOrderId = renewElement.GetString() ?? UiStrings.fxa();
        }

        // Both ids are trimmed so the stored order id matches what was sent.
        return new ShopOrderMeta(orderId.Trim(), renewOrderId.Trim(), status, key, expiresIso, planId);
    }

    /// <summary>
    /// The order must exist, carry the expected status and a non-blank key. The subscription behind
    /// the key is fetched when forced or when no nodes are stored; without a fetch only order id,
    /// key, plan and expiry change and the old nodes stay.
    /// </summary>
    private async Task<(bool Success, string Message)> ActivateShopOrderAsync(string orderId,
        bool forceRefresh,
        CancellationToken token)
    {
        var order = await FetchShopOrderAsync(orderId, token).ConfigureAwait(false);
        if (order == null)
        {
            return (false, string.Format(LocalizationService.T(UiStrings.ikl()), orderId));
        }

        if (!string.Equals(order.Status, UiStrings.ikm(), StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(order.Key))
        {
            return (false, string.Format(LocalizationService.T(UiStrings.ikn()), orderId));
        }

        SubscriptionData? data = null;
        if (forceRefresh || Snapshot.Nodes.Count == 0)
        {
            data = await FetchSubscriptionAsync(order.Key, token).ConfigureAwait(false);
        }

        // Unlike the import path, the order id is always written: the renew id if present,
        // otherwise the trimmed original.
        var newOrderId = string.IsNullOrWhiteSpace(order.RenewOrderId) ? order.OrderId : order.RenewOrderId;
        var expiresIso = string.IsNullOrWhiteSpace(order.ExpiresIso) ? data?.ExpiresIso2 ?? string.Empty : order.ExpiresIso;
        lock (sync)
        {
            state.OrderId = newOrderId;
            state.SubscriptionUrlOrKey = order.Key;
            if (!string.IsNullOrWhiteSpace(order.PlanId))
            {
                state.PlanId = order.PlanId;
            }

            if (!string.IsNullOrWhiteSpace(expiresIso))
            {
                state.ExpiresIso = expiresIso;
            }

            if (data != null)
            {
                if (!string.IsNullOrWhiteSpace(data.ProfileTitle))
                {
                    state.ProfileTitle = data.ProfileTitle;
                }

                if (data.HasTraffic)
                {
                    state.UsedBytes = data.UsedBytes;
                    state.TotalBytes = data.TotalBytes;
                }

                if (data.RemainingDays.HasValue)
                {
                    state.PanelRemainingDays = data.RemainingDays;
                }

                // Same ended-package rule as the import path: no nodes, but the panel answered.
                state.IsPackageEnded = data.Nodes.Count == 0 && (data.IsPackageEnded || data.HasData);
                if (data.Nodes.Count > 0)
                {
                    state.Nodes = data.Nodes;
                    if (!data.Nodes.Any(n => string.Equals(n.Id, state.ActiveNodeId, StringComparison.OrdinalIgnoreCase)))
                    {
                        state.ActiveNodeId = data.Nodes[0].Id;
                    }
                }
                else
                {
                    state.Nodes.Clear();
                    state.ActiveNodeId = string.Empty;
                }
            }

            SaveState(state);
        }

        RaiseStatusChanged();
        // A fetch that found no nodes is a failure whose message carries the remaining time, if
        // known.
        if (data != null && data.Nodes.Count == 0)
        {
            var remaining = FormatRemaining(GetRemainingInfo());
            var suffix = !string.IsNullOrWhiteSpace(remaining) ? $"{UiStrings.gws()}{remaining}{UiStrings.gvi()}" : string.Empty;
            return (false, string.Format(LocalizationService.T(UiStrings.ike()), suffix));
        }

        // Counted from a fresh Snapshot, so without a fetch this reports the nodes already stored.
        return (true, string.Format(LocalizationService.T(UiStrings.ikf()), Snapshot.Nodes.Count));
    }

    private async Task<SubscriptionData> FetchSubscriptionAsync(string url, CancellationToken token)
    {
        var data = new SubscriptionData();
        // Input without either prefix is treated as inline node text and parsed directly, with no
        // network access.
        if (!url.StartsWith(UiStrings.giy(), StringComparison.OrdinalIgnoreCase) && !url.StartsWith(UiStrings.giz(), StringComparison.OrdinalIgnoreCase))
        {
            data.Nodes = SubscriptionParser.ParseNodeList(url);
            data.HasData = data.Nodes.Count > 0;
            return data;
        }

        // Candidate URLs are tried in order and the first one yielding nodes wins; headers from
        // earlier candidates still add to the same data object.
        var candidates = SubscriptionParser.BuildCandidateUrls(url);
        Exception? lastError = null;
        foreach (var candidate in candidates)
        {
            try
            {
                using var response = await SendAsync(delegate
                {
                    var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, candidate);
                    httpRequestMessage.Headers.TryAddWithoutValidation(UiStrings.iit(), UiStrings.iiu());
                    httpRequestMessage.Headers.TryAddWithoutValidation(UiStrings.iiv(), UiStrings.iiw());
                    return httpRequestMessage;
                }, token).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    // A failed status just moves on to the next candidate without recording an
                    // error.
                    continue;
                }

                if (response.Headers.TryGetValues(UiStrings.ikj(), out var userInfoValues))
                {
                    var (expire, upload, download, total) = SubscriptionParser.ParseUserInfo(userInfoValues.FirstOrDefault());
                    data.HasTraffic = true;
                    data.HasData = true;
                    // Used traffic is upload plus download; e.g. 1,000 up and 4,000 down gives
                    // 5,000.
                    data.UsedBytes = upload + download;
                    data.TotalBytes = total;
                    // Only the first non-blank expiry across candidates is kept.
                    if (!string.IsNullOrWhiteSpace(expire) && string.IsNullOrWhiteSpace(data.ExpiresIso2))
                    {
                        data.ExpiresIso2 = expire;
                    }
                }

                if (response.Headers.TryGetValues(UiStrings.ikk(), out var titleValues))
                {
                    var title = SubscriptionParser.DecodeBase64Prefixed(titleValues.FirstOrDefault());
                    if (!string.IsNullOrWhiteSpace(title))
                    {
                        data.ProfileTitle = title;
                        data.HasData = true;
                    }
                }

                var content = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(content))
                {
                    // An empty body moves on, but traffic and title already read from the headers
                    // are kept.
                    continue;
                }

                // Falls back to the raw text when it is not base64; the ended-package and
                // day-count checks read the decoded text, while ParseNodeList is handed the raw
                // body.
                var decoded = SubscriptionParser.TryDecodeBase64Payload(content) ?? content;
                if (SubscriptionParser.IsVpnSubscription(decoded))
                {
                    data.IsPackageEnded = true;
                    data.HasData = true;
                }

                var days = SubscriptionParser.ParseDayCount(decoded);
                if (days.HasValue && !data.RemainingDays.HasValue)
                {
                    data.RemainingDays = days.Value;
                }

                var nodes = SubscriptionParser.ParseNodeList(content);
                if (nodes.Count > 0)
                {
                    data.Nodes = nodes;
                    data.HasData = true;
                    // Finding nodes overrides an ended-package marker seen earlier.
                    data.IsPackageEnded = false;
                    return data;
                }
            }
            catch (Exception ex)
            {
                lastError = ex;
            }
        }

        // The last error is rethrown only when no candidate gave any data; e.g. if the first
        // candidate throws and the second returns a traffic header but no nodes, the data is
        // returned without throwing.
        if (!data.HasData && lastError != null)
        {
            throw lastError;
        }

        return data;
    }

    /// <summary>
    /// No expiry gives an empty string, which callers use to omit the suffix. Under one day, hours
    /// are shown with a floor of 1, so HoursLeft 0 shows 1.
    /// </summary>
    public static string FormatRemaining(VpnRemainingInfo info)
    {
        if (!info.HasExpiry)
        {
            return string.Empty;
        }

        if (info.IsExpired)
        {
            return LocalizationService.T(UiStrings.gbe());
        }

        if (info.DaysLeft >= 1)
        {
            return string.Format(LocalizationService.T(UiStrings.gbf()), info.DaysLeft);
        }

        return string.Format(LocalizationService.T(UiStrings.gbg()), Math.Max(1, info.HoursLeft));
    }

    /// <summary>
    /// Runs on the process exit event thread. StopCoreProcess clears coreProcess before killing, so
    /// a deliberate stop fails the reference check and returns early; only an unexpected exit of
    /// the current core goes on.
    /// </summary>
    private void HandleCoreExited(Process process)
    {
        bool isCurrent;
        lock (sync)
        {
            isCurrent = ReferenceEquals(coreProcess, process);
            if (isCurrent)
            {
                coreProcess = null;
            }
        }

        if (!isCurrent)
        {
            return;
        }

        // The status is captured before SetStatus replaces it; an exit while connecting or
        // connected is an error, while in any other status the proxy is just restored.
        var status = liveStatus.Status;
        var wasRunning = status == VpnConnectionStatus.Connecting || status == VpnConnectionStatus.Connected;
        WindowsSystemProxyService.RestoreIfApplied();
        if (wasRunning)
        {
            var lastError = GetLastCoreError();
            SetStatus(VpnConnectionStatus.Error, null, string.IsNullOrWhiteSpace(lastError) ? LocalizationService.T(UiStrings.gbh()) : lastError);
        }

        // While connecting, ConnectAsync still reads this process and releases it itself.
        if (status != VpnConnectionStatus.Connecting)
            process.Dispose();
    }

    /// <summary>
    /// The process is taken and cleared under the lock, which makes HandleCoreExited ignore the
    /// exit this method causes. Kill(true) ends the whole process tree, the wait is capped at 1.2
    /// seconds, errors are ignored and the process is always disposed.
    /// </summary>
    private void StopCoreProcess()
    {
        Process? process;
        lock (sync)
        {
            process = coreProcess;
            coreProcess = null;
        }

        if (process == null)
        {
            return;
        }

        try
        {
            if (!process.HasExited)
            {
                process.Kill(true);
                process.WaitForExit(1200);
            }
        }
        catch
        {
        }
        finally
        {
            try
            {
                process.Dispose();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Polls about every 120 ms until the deadline, returning false as soon as the core exits; 4
    /// seconds allows roughly 30 attempts. A cancelled token makes the delay throw, which
    /// ConnectAsync's catch handles.
    /// </summary>
    private static async Task<bool> WaitForPortAsync(int port, TimeSpan timeout, Process process, CancellationToken token)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline && !token.IsCancellationRequested)
        {
            if (process.HasExited)
            {
                return false;
            }

            try
            {
                using var tcpClient = new TcpClient();
                await tcpClient.ConnectAsync(IPAddress.Loopback, port, token).ConfigureAwait(false);
                return true;
            }
            catch
            {
            }

            await Task.Delay(120, token).ConfigureAwait(false);
        }

        return false;
    }

    /// <summary>
    /// Returns the newest non-blank line, or an empty string when the core logged nothing.
    /// </summary>
    private string GetLastCoreError()
    {
        lock (coreLog)
        {
            return coreLog.LastOrDefault(line => !string.IsNullOrWhiteSpace(line)) ?? string.Empty;
        }
    }

    /// <summary>
    /// Looks in the data directory, then a bundled subfolder, then the app folder; with none
    /// present it returns the data directory path, where a download will put the core. Callers
    /// resolve again each time, so the result changes after a download.
    /// </summary>
    private string ResolveCorePath()
    {
        var localPath = Path.Combine(dataDirectory, UiStrings.gbi());
        if (File.Exists(localPath))
        {
            return localPath;
        }

        var bundledPath = Path.Combine(AppContext.BaseDirectory, UiStrings.gbj(), UiStrings.gbk(), UiStrings.gbi());
        if (File.Exists(bundledPath))
        {
            return bundledPath;
        }

        var basePath = Path.Combine(AppContext.BaseDirectory, UiStrings.gbi());
        if (File.Exists(basePath))
        {
            return basePath;
        }

        return localPath;
    }

    /// <summary>
    /// Uses the same 1,000,000-byte threshold as the download check. The version is the second
    /// space-separated token of the first output line, e.g. "first second third" gives "second".
    /// The call blocks up to about 1.2 seconds after the first line and updates liveStatus without
    /// notifying listeners.
    /// </summary>
    private void RefreshCoreVersion()
    {
        var path = ResolveCorePath();
        var version = string.Empty;
        var installed = File.Exists(path) && new FileInfo(path).Length > 1000000;
        if (installed)
        {
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = path,
                    Arguments = UiStrings.gbl(),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                };
                using var process = Process.Start(startInfo);
                if (process != null)
                {
                    var firstLine = process.StandardOutput.ReadLine() ?? string.Empty;
                    process.WaitForExit(1200);
                    var parts = firstLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2)
                    {
                        version = parts[1];
                    }
                }
            }
            catch
            {
            }
        }

        lock (sync)
        {
            liveStatus = BuildLiveStatus(liveStatus.Status, liveStatus.StatusMessage, liveStatus.LastError, liveStatus.PingMs, liveStatus.ConnectedSinceUtc, version, installed);
        }
    }

    /// <summary>
    /// Only status, message and error are set, so ping, connected time and external IP are cleared;
    /// the version carries over through BuildLiveStatus. Listeners are notified after the lock is
    /// released.
    /// </summary>
    private void SetStatus(VpnConnectionStatus status, string? message = null, string? error = null)
    {
        lock (sync)
        {
            liveStatus = BuildLiveStatus(status, message, error);
        }

        RaiseStatusChanged();
    }

    /// <summary>
    /// Callers hold `sync` (or are the constructor), since this reads `state` and the current
    /// liveStatus. The active node is chosen like GetActiveNode and is null with no nodes. Omitted
    /// values reset to empty or null, except the version, which falls back to the current one, and
    /// the install flag, which re-checks the core file's existence only.
    /// </summary>
    private VpnLiveStatus BuildLiveStatus(VpnConnectionStatus status,
        string? message = null,
        string? error = null,
        int? pingMs = null,
        DateTime? connectedSinceUtc = null,
        string? xrayVersion = null,
        bool? coreInstalled = null,
        string? externalIp = null,
        string? externalCountry = null,
        string? externalCity = null)
    {
        var activeNode = state.Nodes.FirstOrDefault(n => string.Equals(n.Id, state.ActiveNodeId, StringComparison.OrdinalIgnoreCase)) ?? state.Nodes.FirstOrDefault();
        return new VpnLiveStatus
        {
            Status = status,
            StatusMessage = message ?? string.Empty,
            LastError = error ?? string.Empty,
            PingMs = pingMs,
            XrayVersion = xrayVersion ?? liveStatus?.XrayVersion ?? string.Empty,
            IsCoreInstalled = coreInstalled ?? IsCoreInstalled(),
            IsSystemProxyApplied = WindowsSystemProxyService.IsAppliedByTabletka,
            SocksPort = state.SocksPort,
            HttpPort = state.HttpPort,
            AllowLan = state.AllowLan,
            ConnectedSinceUtc = connectedSinceUtc,
            ExternalIp = externalIp ?? string.Empty,
            ExternalCountry = externalCountry ?? string.Empty,
            ExternalCity = externalCity ?? string.Empty,
            ActiveNode = activeNode
        };
    }

    /// <summary>
    /// Every caller invokes this after leaving `sync`, so handlers never run under the lock. A
    /// throwing handler is swallowed, but it also stops the handlers after it in the invocation
    /// list.
    /// </summary>
    private void RaiseStatusChanged()
    {
        try
        {
            statusChanged?.Invoke();
        }
        catch
        {
        }
    }

    private static List<string> SplitDomains(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return new List<string>();
        }

        return raw.Split([',', ';', '\r', '\n', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// A missing or unreadable file yields default settings. Null collections and strings are
    /// filled in, and ports outside 1025..65000 are reset to 10808 and 10809.
    /// </summary>
    private PcVpnState LoadState()
    {
        try
        {
            if (File.Exists(statePath) && JsonFileStore.Load<PcVpnState>(statePath, null) is { } pcVpnState)
            {
                pcVpnState.Nodes ??= new List<VpnNodeEntry>();
                pcVpnState.CustomDirectDomains ??= string.Empty;
                pcVpnState.CustomProxyDomains ??= string.Empty;
                pcVpnState.CustomBlockDomains ??= string.Empty;
                if (pcVpnState.SocksPort is < 1025 or > 65000)
                {
                    pcVpnState.SocksPort = 10808;
                }

                if (pcVpnState.HttpPort is < 1025 or > 65000)
                {
                    pcVpnState.HttpPort = 10809;
                }

                return pcVpnState;
            }
        }
        catch
        {
        }

        return new PcVpnState();
    }

    /// <summary>
    /// Write failures are swallowed, so in-memory state can run ahead of the file until the next
    /// successful save.
    /// </summary>
    private void SaveState(PcVpnState snapshot)
    {
        try
        {
            Directory.CreateDirectory(dataDirectory);
            JsonFileStore.Save(statePath, snapshot, null);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Nodes gets a new list so the copy is unaffected when the live list is cleared or replaced;
    /// null domain strings become empty.
    /// </summary>
    private static PcVpnState CloneState(PcVpnState source)
    {
        return new PcVpnState
        {
            OrderId = source.OrderId,
            SubscriptionUrlOrKey = source.SubscriptionUrlOrKey,
            PlanId = source.PlanId,
            ExpiresIso = source.ExpiresIso,
            ProfileTitle = source.ProfileTitle,
            UsedBytes = source.UsedBytes,
            TotalBytes = source.TotalBytes,
            IsPackageEnded = source.IsPackageEnded,
            PanelRemainingDays = source.PanelRemainingDays,
            ActiveNodeId = source.ActiveNodeId,
            Nodes = source.Nodes.ToList(),
            RoutingMode = source.RoutingMode,
            EnableSystemProxy = source.EnableSystemProxy,
            AutoConnectOnStartup = source.AutoConnectOnStartup,
            AllowLan = source.AllowLan,
            BypassBitTorrent = source.BypassBitTorrent,
            SocksPort = source.SocksPort,
            HttpPort = source.HttpPort,
            CustomDirectDomains = source.CustomDirectDomains ?? string.Empty,
            CustomProxyDomains = source.CustomProxyDomains ?? string.Empty,
            CustomBlockDomains = source.CustomBlockDomains ?? string.Empty
        };
    }

    /// <summary>
    /// Waits 1.5 seconds after startup before connecting; the result is discarded because status
    /// changes already reach listeners.
    /// </summary>
    private async Task AutoConnectAsync()
    {
        await Task.Delay(1500).ConfigureAwait(false);
        _ = await ConnectAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps the newest 12 lines; the 13th line pushes out the oldest.
    /// </summary>
    private void OnCoreErrorData(object? sender, DataReceivedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(e.Data))
        {
            return;
        }

        lock (coreLog)
        {
            coreLog.Add(e.Data.Trim());
            if (coreLog.Count > 12)
            {
                coreLog.RemoveAt(0);
            }
        }
    }

    /// <summary>
    /// Only standard output lines containing either marker string are kept, in the same 12-line
    /// buffer as the error output.
    /// </summary>
    private void OnCoreOutputData(object? sender, DataReceivedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(e.Data))
        {
            return;
        }

        if (e.Data.Contains(UiStrings.gbn(), StringComparison.OrdinalIgnoreCase) || e.Data.Contains(UiStrings.gbo(), StringComparison.OrdinalIgnoreCase))
        {
            lock (coreLog)
            {
                coreLog.Add(e.Data.Trim());
                if (coreLog.Count > 12)
                {
                    coreLog.RemoveAt(0);
                }
            }
        }
    }

    /// <summary>
    /// Sequential, so the external IP is queried only after the ping attempt finishes.
    /// </summary>
    private async Task RefreshAfterConnectAsync()
    {
        _ = await MeasureLatencyAsync().ConfigureAwait(false);
        _ = await FetchExternalIpAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Parsed shop order reply; any missing field holds the default string from
    /// FetchShopOrderAsync.
    /// </summary>
    private sealed record ShopOrderMeta(
        string OrderId,
        string RenewOrderId,
        string Status,
        string Key,
        string ExpiresIso,
        string PlanId);

    /// <summary>
    /// Accumulates across candidate URLs: HasData turns true once any header or body gave
    /// information, HasTraffic only when the traffic header was present, and IsPackageEnded is
    /// cleared once nodes are found.
    /// </summary>
    private sealed class SubscriptionData
    {
        public List<VpnNodeEntry> Nodes { get; set; } = new List<VpnNodeEntry>();

        public string? ExpiresIso2 { get; set; }

        public string? ProfileTitle { get; set; }

        public long UsedBytes { get; set; }

        public long TotalBytes { get; set; }

        public bool HasTraffic { get; set; }

        public int? RemainingDays { get; set; }

        public bool IsPackageEnded { get; set; }

        public bool HasData { get; set; }
    }
}
