using System;
using System.Threading.Tasks;
using tabletka.Core;
using tabletka.Modules.Media;

namespace tabletka.Services;

/// <summary>The router's side that needs the overlay: its UI thread, the island and the Media tab.</summary>
public static partial class RelayCommandRouter
{
    private static OverlayWindow? _overlay;

    /// <summary>
    /// Called once at start, after the overlay's first frame and before the relay starts, so no
    /// envelope arrives unrouted.
    /// </summary>
    public static void Initialize(OverlayWindow overlay)
    {
        _overlay = overlay;
        SubscribeToRelay();
    }

    /// <summary>
    /// Publishes the state of every module that has set a snapshot publisher, on the overlay's UI
    /// thread because the publishers read their module's controls and fields.
    /// </summary>
    public static Task PublishPcFullStateAsync()
    {
        var overlay = _overlay;
        if (overlay == null) return Task.CompletedTask;
        return overlay.Dispatcher.InvokeAsync(() => PublishAll()).Task;
    }

    static partial void InvokeOnOverlay(Action action, ref bool queued)
    {
        var overlay = _overlay;
        if (overlay == null) return;
        overlay.Dispatcher.BeginInvoke(action);
        queued = true;
    }

    static partial void RunOverlayCommand(string module, string action, ref bool handled)
    {
        var overlay = _overlay;
        if (overlay == null) return;
        Action? command = (module, action) switch
        {
            (ModuleOverlay, ActionShow) => overlay.RevealAndExpandFromRemote,
            // The Media tab is created on demand, as its own tab would be.
            (ModuleMedia, ActionPlayPause) => () => overlay.GetOrCreateRegisteredModule<MediaModule>()?.TriggerTogglePlayPause(),
            (ModuleMedia, ActionNext) => () => overlay.GetOrCreateRegisteredModule<MediaModule>()?.TriggerSkipNext(),
            _ => null
        };
        if (command == null) return;
        overlay.Dispatcher.BeginInvoke(command);
        handled = true;
    }
}
