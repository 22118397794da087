/*
 * Snapshot of radio state and Bluetooth device entries, timestamped in UTC when the object is
 * constructed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using tabletka.Services;

namespace App.Services;

public sealed class DeviceCatalog
{
    public bool HasRadio { get; set; }
    public bool IsRadioOn { get; set; }
    public bool IsFromCache { get; set; }
    public List<BluetoothDeviceEntry> Devices { get; set; } = new List<BluetoothDeviceEntry>();
    /// <summary>
    /// Rescans Devices on each call, so later IsConnected changes are counted.
    /// </summary>
    public int CountConnected() => Devices.Count(d => d.IsConnected);
    public DateTime CapturedAt { get; set; } = DateTime.UtcNow;
}
