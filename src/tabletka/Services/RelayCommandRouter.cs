// Stand-in: routing of incoming envelopes is completed by the issue for the relay remote.
using System;
using System.Threading.Tasks;
using tabletka.Core;
using tabletka.Models;

namespace tabletka.Services;

/// <summary>
/// Joins the relay to the modules: each module that syncs with the phone sets its envelope
/// handler and its snapshot publisher here, and sends its state under these kinds and topics.
/// </summary>
public static class RelayCommandRouter
{
    public const string ModuleWater = "water";
    public const string ActionState = "state";
    public const string KindDelta = "delta";

    private static OverlayWindow? _overlay;

    public static Action<RelayEnvelope>? WaterEnvelopeHandler { get; set; }
    public static Action? WaterSnapshotPublisher { get; set; }
    public static Action<RelayEnvelope>? TimerEnvelopeHandler { get; set; }
    public static Action? TimerSnapshotPublisher { get; set; }
    public static Action<RelayEnvelope>? SmokeEnvelopeHandler { get; set; }
    public static Action? SmokeSnapshotPublisher { get; set; }

    /// <summary>Called once at start, after the overlay's first frame.</summary>
    public static void Initialize(OverlayWindow overlay)
    {
        _overlay = overlay;
    }

    /// <summary>
    /// Publishes the state of every module that has set a snapshot publisher, on the overlay's UI
    /// thread because the publishers read their module's controls and fields.
    /// </summary>
    public static Task PublishPcFullStateAsync()
    {
        var overlay = _overlay;
        if (overlay == null) return Task.CompletedTask;
        return overlay.Dispatcher.InvokeAsync(() =>
        {
            WaterSnapshotPublisher?.Invoke();
            TimerSnapshotPublisher?.Invoke();
            SmokeSnapshotPublisher?.Invoke();
        }).Task;
    }
}
