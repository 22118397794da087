using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading.Channels;
using App.Services;
using tabletka.Models;

namespace tabletka.Services;

/// <summary>Outbound WebSocket connection to the relay server; raises received envelopes.</summary>
public sealed class RelaySyncService
{
    /// <summary>
    /// Process-wide single instance, so every caller shares one connection, one outbound queue and
    /// one set of events.
    /// </summary>
    public static RelaySyncService Instance { get; } = new();

    public event Action<bool>? ConnectionStatusChanged;
    public event Action<bool>? PresenceChanged;
    public event Action<RelayEnvelope>? EnvelopeReceived;

    public bool IsConnected { get; private set; }
    public bool IsAndroidOnline { get; private set; }

    private readonly object _lifecycleLock = new();
    private CancellationTokenSource? _cts;
    private Task? _loopTask;
    /// <summary>
    /// Holds at most 128 envelopes while offline; when full the oldest is dropped so TryWrite never
    /// fails, and the send loop is the only reader.
    /// </summary>
    private readonly Channel<RelayEnvelope> _outbound = Channel.CreateBounded<RelayEnvelope>(
        new BoundedChannelOptions(128)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false
        });

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver()
    };

    private RelaySyncService() { }

    public void Start()
    {
        lock (_lifecycleLock)
        {
            // A second Start while the loop is still running is a no-op; a finished loop can be
            // replaced.
            if (_loopTask is { IsCompleted: false })
                return;

            var auth = RelayAuthStore.Load();
            // Without pairing no loop is started, so Enqueue callers get false rather than a
            // silently growing queue.
            if (!auth.IsPaired)
                return;

            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            _loopTask = Task.Run(() => RunLoopAsync(ct), ct);
        }
    }

    public async Task StopAsync()
    {
        Task? loop;
        CancellationTokenSource? cts;
        // Fields are cleared under the lock so a concurrent Start can begin a fresh loop without
        // touching the one being stopped.
        lock (_lifecycleLock)
        {
            cts = _cts;
            loop = _loopTask;
            _cts = null;
            _loopTask = null;
        }

        if (cts is not null)
        {
            try { cts.Cancel(); } catch { }
            cts.Dispose();
        }

        if (loop is not null)
        {
            // Awaited outside the lock; the loop's own cancellation exceptions are swallowed so
            // Stop always reaches the state reset below.
            try { await loop.ConfigureAwait(false); } catch { }
        }

        // Reset after the loop has ended so no late event from the old session can flip these back
        // to true.
        SetConnected(false);
        SetAndroidOnline(false);
    }

    public async Task RestartAsync()
    {
        await StopAsync().ConfigureAwait(false);
        Start();
    }

    public bool Enqueue(string kind, string topic, object? payload = null, string? id = null)
    {
        var auth = RelayAuthStore.Load();
        if (!auth.IsPaired)
            return false;

        // A null payload becomes an empty JSON object, so Payload is always an object on the wire.
        var payloadJson = JsonSerializer.SerializeToElement(payload ?? new { }, JsonOptions);
        var envelope = new RelayEnvelope
        {
            Id = string.IsNullOrWhiteSpace(id) ? Guid.NewGuid().ToString() : id!,
            Kind = kind,
            Topic = topic,
            Ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Device = auth.DeviceId,
            Payload = payloadJson
        };

        // Envelopes queued while disconnected wait here and go out after the next successful
        // connect.
        return _outbound.Writer.TryWrite(envelope);
    }

    public bool SendRpcReply(string requestId, string topic, object? payload = null)
    {
        const string kind = RelayTopics.RpcGetResponse;
        const string replyTopic = RelayTopics.SendMessage;
        var body = payload ?? new Dictionary<string, object?>
        {
            ["ok"] = true,
            ["topic"] = topic
        };
        // The request id is reused as the envelope id so the other side can match the reply to its
        // request.
        return Enqueue(kind, replyTopic, body, requestId);
    }

    public bool SendAck(string requestId, string topic, bool ok = true, string? error = null)
    {
        return SendRpcReply(requestId, topic, new Dictionary<string, object?>
        {
            ["ok"] = ok,
            ["topic"] = topic,
            ["error"] = error ?? string.Empty
        });
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        const int minBackoffSeconds = 2;
        const int maxBackoffSeconds = 30;
        // Backoff runs 2, 4, 8, 16, 30, 30 seconds and returns to 2 after any successful connect.
        int backoffSeconds = minBackoffSeconds;
        while (!ct.IsCancellationRequested)
        {
            // Reloaded on every attempt so unpairing or a changed URL or token takes effect on the
            // next reconnect.
            var auth = RelayAuthStore.Load();
            if (!auth.IsPaired || string.IsNullOrWhiteSpace(auth.RelayWsUrl))
            {
                SetConnected(false);
                SetAndroidOnline(false);
                return;
            }

            using var ws = new ClientWebSocket();
            // Bypass any inherited HTTP(S) proxy (env or registry).
            ws.Options.Proxy = null;
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
            ws.Options.SetRequestHeader("Authorization", "Bearer " + auth.DeviceToken);
            ws.Options.SetRequestHeader("X-Device-Id", auth.DeviceId);

            try
            {
                UpdateHelper.LogMessage("RelaySync", "connect url=" + auth.RelayWsUrl);
                using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The connect attempt gets its own 12-second limit on top of the service
                // cancellation.
                connectCts.CancelAfter(TimeSpan.FromSeconds(12));
                await ws.ConnectAsync(new Uri(auth.RelayWsUrl), connectCts.Token).ConfigureAwait(false);
                backoffSeconds = minBackoffSeconds;
                SetConnected(true);
                UpdateHelper.LogMessage("RelaySync", "websocket open");

                using var sessionCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var receiveTask = ReceiveLoopAsync(ws, sessionCts.Token);
                var sendTask = SendLoopAsync(ws, sessionCts.Token);
                var heartbeatTask = HeartbeatLoopAsync(auth.DeviceId, sessionCts.Token);

                // Any one loop ending, by close, send failure or error, ends the whole session;
                // the rest are cancelled and drained.
                await Task.WhenAny(receiveTask, sendTask, heartbeatTask).ConfigureAwait(false);
                sessionCts.Cancel();

                try
                {
                    await Task.WhenAll(receiveTask, sendTask, heartbeatTask).ConfigureAwait(false);
                }
                catch { }

                // Only attempt a close handshake when the socket can still send one, and give it
                // at most 2 seconds.
                if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
                {
                    try
                    {
                        using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "session end", closeCts.Token).ConfigureAwait(false);
                    }
                    catch { }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                UpdateHelper.LogMessage("RelaySync", "ws session error: " + ex.Message);
            }
            finally
            {
                SetConnected(false);
                SetAndroidOnline(false);
            }

            if (ct.IsCancellationRequested) break;
            UpdateHelper.LogMessage("RelaySync", $"reconnect in {backoffSeconds}s");
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(backoffSeconds), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            backoffSeconds = Math.Min(backoffSeconds * 2, maxBackoffSeconds);
        }
    }

    private async Task HeartbeatLoopAsync(string deviceId, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Sent every 22 seconds, inside the 70-second read timeout, so the server keeps
            // traffic flowing and presence stays fresh.
            await Task.Delay(TimeSpan.FromSeconds(22), ct).ConfigureAwait(false);
            _outbound.Writer.TryWrite(new RelayEnvelope
            {
                Id = Guid.NewGuid().ToString("N")[..12],
                Kind = RelayTopics.PresenceHeartbeat,
                Topic = RelayTopics.PresenceHeartbeat,
                Ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Device = deviceId
            });
        }
    }

    private async Task SendLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        await foreach (var env in _outbound.Reader.ReadAllAsync(ct).ConfigureAwait(false))
        {
            // An envelope taken when the socket has just closed is lost; it is not put back in the
            // queue.
            if (ws.State != WebSocketState.Open)
                break;
            var json = JsonSerializer.Serialize(env, JsonOptions);
            var bytes = Encoding.UTF8.GetBytes(json);
            using var writeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            writeCts.CancelAfter(TimeSpan.FromSeconds(15));
            await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, writeCts.Token).ConfigureAwait(false);
        }
    }

    private async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[16384];
        while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
        {
            using var ms = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each read fails if nothing arrives for 70 seconds, which ends the session and
                // triggers a reconnect.
                readCts.CancelAfter(TimeSpan.FromSeconds(70));
                result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), readCts.Token).ConfigureAwait(false);
                // A close frame ends the receive loop, which in turn ends the session.
                if (result.MessageType == WebSocketMessageType.Close)
                    return;
                if (result.Count > 0)
                    ms.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);

            // Binary and empty messages are ignored.
            if (result.MessageType != WebSocketMessageType.Text || ms.Length == 0)
                continue;

            // GetBuffer avoids a copy; its length can exceed the data, so only ms.Length bytes are
            // decoded.
            var json = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
            HandleIncomingMessage(json);
        }
    }

    private void HandleIncomingMessage(string json)
    {
        try
        {
            var env = JsonSerializer.Deserialize<RelayEnvelope>(json, JsonOptions);
            if (env is null)
                return;

            // Presence updates are applied here and still forwarded to subscribers like any other
            // envelope.
            if (string.Equals(env.Kind, RelayTopics.PresenceUpdate, StringComparison.OrdinalIgnoreCase))
            {
                if (env.Payload.ValueKind == JsonValueKind.Object &&
                    env.Payload.TryGetProperty("android", out var android))
                {
                    if (android.ValueKind is JsonValueKind.True or JsonValueKind.False)
                        SetAndroidOnline(android.GetBoolean());
                }
            }

            EnvelopeReceived?.Invoke(env);
        }
        catch (Exception ex)
        {
            // A malformed message is logged and dropped without ending the session.
            UpdateHelper.LogMessage("RelaySync", "ws message parse error: " + ex.Message);
        }
    }

    private void SetConnected(bool value)
    {
        // Events fire only on a real change, so repeated resets during reconnects raise nothing.
        if (IsConnected == value)
            return;
        IsConnected = value;
        ConnectionStatusChanged?.Invoke(value);
    }

    private void SetAndroidOnline(bool value)
    {
        if (IsAndroidOnline == value)
            return;
        IsAndroidOnline = value;
        PresenceChanged?.Invoke(value);
    }
}
