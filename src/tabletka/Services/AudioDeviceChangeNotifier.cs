using System;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace tabletka.Services;

/// <summary>
/// Calls back when the default output device changes or an output device comes or goes, so a
/// loopback capture can move to the new default device. The callback runs on a system audio
/// thread; it must return quickly and must not call back into the device enumerator.
/// Dispose unregisters it.
/// </summary>
public sealed class AudioDeviceChangeNotifier : IMMNotificationClient, IDisposable
{
    private readonly MMDeviceEnumerator _enumerator = new();
    private readonly Action _onOutputDevicesChanged;
    private bool _disposed;

    public AudioDeviceChangeNotifier(Action onOutputDevicesChanged)
    {
        _onOutputDevicesChanged = onOutputDevicesChanged;
        _enumerator.RegisterEndpointNotificationCallback(this);
    }

    public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
    {
        // One default change is reported once per role; only the multimedia one is passed on.
        if (flow == DataFlow.Render && role == Role.Multimedia)
        {
            Raise();
        }
    }

    public void OnDeviceStateChanged(string deviceId, DeviceState newState) => Raise();

    public void OnDeviceAdded(string pwstrDeviceId) => Raise();

    public void OnDeviceRemoved(string deviceId) => Raise();

    public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key)
    {
    }

    private void Raise()
    {
        if (_disposed) return;
        try
        {
            _onOutputDevicesChanged();
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try
        {
            _enumerator.UnregisterEndpointNotificationCallback(this);
        }
        catch
        {
        }
        _enumerator.Dispose();
    }
}
