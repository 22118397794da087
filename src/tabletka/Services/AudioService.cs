using System;
using System.Linq;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;

namespace tabletka.Services;

/// <summary>
/// The system's output volume and default output device, through the Windows core audio API.
/// </summary>
public static class AudioService
{
    /// <summary>
    /// Changes the default output device's master volume by a number of percent points and
    /// returns the new volume in percent, 0 when muted, or -1 when there is no device.
    /// </summary>
    public static int AdjustSystemVolume(int deltaPercent)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            var volume = device.AudioEndpointVolume;

            float level = Math.Clamp(volume.MasterVolumeLevelScalar + deltaPercent / 100f, 0f, 1f);
            volume.MasterVolumeLevelScalar = level;
            // Turning the volume up unmutes, as the system's own volume keys do.
            if (deltaPercent > 0 && volume.Mute)
            {
                volume.Mute = false;
            }

            return volume.Mute ? 0 : (int)Math.Round(level * 100f);
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Makes the next active output device (in the system's order, wrapping round) the default
    /// for every role. Switched is false when there is no other device or the switch failed.
    /// </summary>
    public static (bool Switched, string PreviousName, string NextName, string NextId) CycleDefaultOutputDevice()
    {
        using var enumerator = new MMDeviceEnumerator();
        var devices = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).ToList();
        try
        {
            if (devices.Count == 0)
            {
                return (false, string.Empty, string.Empty, string.Empty);
            }

            string currentId;
            using (var current = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
            {
                currentId = current.ID;
            }

            int currentIndex = devices.FindIndex(d => d.ID == currentId);
            var previous = currentIndex >= 0 ? devices[currentIndex] : devices[0];
            var next = devices[(currentIndex + 1) % devices.Count];
            if (next.ID == currentId)
            {
                return (false, previous.FriendlyName, next.FriendlyName, next.ID);
            }

            var policy = (IPolicyConfig)new PolicyConfigClient();
            try
            {
                bool ok = true;
                foreach (var role in new[] { Role.Console, Role.Multimedia, Role.Communications })
                {
                    ok &= policy.SetDefaultEndpoint(next.ID, role) == 0;
                }
                return (ok, previous.FriendlyName, next.FriendlyName, next.ID);
            }
            finally
            {
                Marshal.ReleaseComObject(policy);
            }
        }
        finally
        {
            foreach (var device in devices)
            {
                device.Dispose();
            }
        }
    }

    /// <summary>
    /// The audio policy object of Windows (Windows 7 and later). It is not in the public SDK;
    /// only SetDefaultEndpoint is called, the slots before it keep the vtable order.
    /// </summary>
    [ComImport, Guid("f8679f50-850a-41cf-9c72-430f290290c8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPolicyConfig
    {
        [PreserveSig] int GetMixFormat([MarshalAs(UnmanagedType.LPWStr)] string deviceId, IntPtr format);
        [PreserveSig] int GetDeviceFormat([MarshalAs(UnmanagedType.LPWStr)] string deviceId, bool useDefault, IntPtr format);
        [PreserveSig] int ResetDeviceFormat([MarshalAs(UnmanagedType.LPWStr)] string deviceId);
        [PreserveSig] int SetDeviceFormat([MarshalAs(UnmanagedType.LPWStr)] string deviceId, IntPtr endpointFormat, IntPtr mixFormat);
        [PreserveSig] int GetProcessingPeriod([MarshalAs(UnmanagedType.LPWStr)] string deviceId, bool useDefault, IntPtr defaultPeriod, IntPtr minimumPeriod);
        [PreserveSig] int SetProcessingPeriod([MarshalAs(UnmanagedType.LPWStr)] string deviceId, IntPtr period);
        [PreserveSig] int GetShareMode([MarshalAs(UnmanagedType.LPWStr)] string deviceId, IntPtr mode);
        [PreserveSig] int SetShareMode([MarshalAs(UnmanagedType.LPWStr)] string deviceId, IntPtr mode);
        [PreserveSig] int GetPropertyValue([MarshalAs(UnmanagedType.LPWStr)] string deviceId, IntPtr key, IntPtr value);
        [PreserveSig] int SetPropertyValue([MarshalAs(UnmanagedType.LPWStr)] string deviceId, IntPtr key, IntPtr value);
        [PreserveSig] int SetDefaultEndpoint([MarshalAs(UnmanagedType.LPWStr)] string deviceId, Role role);
        [PreserveSig] int SetEndpointVisibility([MarshalAs(UnmanagedType.LPWStr)] string deviceId, bool visible);
    }

    [ComImport, Guid("870af99c-171d-4f9e-af0d-e63df40c2bc9")]
    private class PolicyConfigClient
    {
    }
}
