using System;
using System.Linq;
using System.Text.Json;
using tabletka.Models;

namespace tabletka.Services;

/// <summary>
/// Joins the relay to the modules: each module that syncs with the phone sets its envelope
/// handler and its snapshot publisher here, and sends its state under these kinds and topics.
/// Every envelope the relay raises is routed by its module, named by the first part of its topic
/// ("water", "timer_state", "smoke", "media.next") or, when the topic names none, of its kind
/// (the water state goes out as kind "water", topic "state").
/// </summary>
public static partial class RelayCommandRouter
{
    public const string ModuleWater = "water";
    public const string ModuleTimer = "timer";
    /// <summary>The topic the smoke tracker publishes under.</summary>
    public const string ModuleSmoke = Tabletka.AppIdentity.Smoke.Topic;
    /// <summary>Commands for the island itself, such as show and expand.</summary>
    public const string ModuleOverlay = "overlay";
    /// <summary>Commands for the Media tab's player.</summary>
    public const string ModuleMedia = "media";

    /// <summary>Topic of the water state this PC publishes.</summary>
    public const string ActionState = "state";
    public const string ActionShow = "show";
    public const string ActionPlayPause = "play_pause";
    public const string ActionNext = "next";

    /// <summary>Kind of a change made on the other side, which the receiving module publishes on again.</summary>
    public const string KindDelta = "delta";
    /// <summary>Kind of a command; it is acknowledged under its own id.</summary>
    public const string KindCommand = "command";
    /// <summary>
    /// Kind of a request for state; its topic names the module, or none for the whole PC. It is
    /// answered with the module's snapshot and a reply (RelayTopics.RpcGetResponse) under its id.
    /// </summary>
    public const string KindRpcGet = "rpc.get";

    private const string ErrorUnavailable = "unavailable";
    private static readonly char[] NameSeparators = { '.', '_', '/', ':' };
    private static readonly string[] Modules = { ModuleWater, ModuleTimer, ModuleSmoke, ModuleOverlay, ModuleMedia };
    private static int _subscribed;

    public static Action<RelayEnvelope>? WaterEnvelopeHandler { get; set; }
    public static Action? WaterSnapshotPublisher { get; set; }
    public static Action<RelayEnvelope>? TimerEnvelopeHandler { get; set; }
    public static Action? TimerSnapshotPublisher { get; set; }
    public static Action<RelayEnvelope>? SmokeEnvelopeHandler { get; set; }
    public static Action? SmokeSnapshotPublisher { get; set; }

    /// <summary>Routes every envelope the relay raises from now on; a second call adds nothing.</summary>
    internal static void SubscribeToRelay()
    {
        if (System.Threading.Interlocked.Exchange(ref _subscribed, 1) == 0)
            RelaySyncService.Instance.EnvelopeReceived += Route;
    }

    /// <summary>
    /// Runs on the relay's receive thread. The module handlers marshal to the UI themselves;
    /// overlay commands and snapshots go through the overlay's dispatcher. Presence notices and
    /// replies name no module and pass through unrouted.
    /// </summary>
    internal static void Route(RelayEnvelope env)
    {
        var module = ModuleOf(env);
        if (string.Equals(env.Kind, KindRpcGet, StringComparison.OrdinalIgnoreCase))
        {
            AnswerStateRequest(env.Id, env.Topic, module);
            return;
        }

        var handled = false;
        switch (module)
        {
            case ModuleWater: handled = Deliver(WaterEnvelopeHandler, env); break;
            case ModuleTimer: handled = Deliver(TimerEnvelopeHandler, env); break;
            case ModuleSmoke: handled = Deliver(SmokeEnvelopeHandler, env); break;
            case ModuleOverlay:
            case ModuleMedia: RunOverlayCommand(module, ActionOf(env, module), ref handled); break;
        }

        if (string.Equals(env.Kind, KindCommand, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(env.Id))
            RelaySyncService.Instance.SendAck(env.Id, env.Topic, handled, handled ? null : ErrorUnavailable);
    }

    /// <summary>Runs every snapshot publisher that a module has set; false when none has.</summary>
    internal static bool PublishAll()
    {
        var published = Publish(WaterSnapshotPublisher);
        published |= Publish(TimerSnapshotPublisher);
        published |= Publish(SmokeSnapshotPublisher);
        return published;
    }

    private static void AnswerStateRequest(string requestId, string topic, string module)
    {
        var queued = false;
        InvokeOnOverlay(() =>
        {
            // The snapshot is queued before the reply, so the asker has the state when the reply
            // comes.
            var published = module switch
            {
                ModuleWater => Publish(WaterSnapshotPublisher),
                ModuleTimer => Publish(TimerSnapshotPublisher),
                ModuleSmoke => Publish(SmokeSnapshotPublisher),
                _ => PublishAll()
            };
            if (published)
                RelaySyncService.Instance.SendRpcReply(requestId, topic);
            else
                RelaySyncService.Instance.SendAck(requestId, topic, false, ErrorUnavailable);
        }, ref queued);
        if (!queued)
            RelaySyncService.Instance.SendAck(requestId, topic, false, ErrorUnavailable);
    }

    private static bool Deliver(Action<RelayEnvelope>? handler, RelayEnvelope env)
    {
        if (handler == null) return false;
        handler(env);
        return true;
    }

    private static bool Publish(Action? publisher)
    {
        if (publisher == null) return false;
        publisher();
        return true;
    }

    private static string ModuleOf(RelayEnvelope env)
    {
        var fromTopic = FirstName(env.Topic);
        return Modules.Contains(fromTopic) ? fromTopic : FirstName(env.Kind);
    }

    private static string FirstName(string? name)
    {
        var value = (name ?? string.Empty).Trim().ToLowerInvariant();
        var end = value.IndexOfAny(NameSeparators);
        return end < 0 ? value : value[..end];
    }

    /// <summary>
    /// The payload's "action", else the topic; either loses a leading module name, so
    /// "media_next", "media.next" and "next" are one action.
    /// </summary>
    private static string ActionOf(RelayEnvelope env, string module)
    {
        var action = env.Payload.ValueKind == JsonValueKind.Object
                     && env.Payload.TryGetProperty("action", out var actionProp)
                     && actionProp.ValueKind == JsonValueKind.String
            ? actionProp.GetString() ?? string.Empty
            : env.Topic;
        action = action.Trim().ToLowerInvariant();
        return action.Length > module.Length + 1 && action.StartsWith(module, StringComparison.Ordinal)
               && NameSeparators.Contains(action[module.Length])
            ? action[(module.Length + 1)..]
            : action;
    }

    /// <summary>Queues the action on the overlay's UI thread; leaves queued false before Initialize.</summary>
    static partial void InvokeOnOverlay(Action action, ref bool queued);

    /// <summary>Runs an overlay or media command on the UI thread; handled says whether it is known.</summary>
    static partial void RunOverlayCommand(string module, string action, ref bool handled);
}
