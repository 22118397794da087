/*
 * Describes one Bluetooth device. Its identity fields are fixed at initialization, while
 * connection state, battery level and audio endpoint can still be changed on an existing entry.
 */
using App.Services;

namespace tabletka.Services;

public sealed class BluetoothDeviceEntry
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string AddressHex { get; init; } = string.Empty;
    public ulong BluetoothAddress { get; init; }
    public bool IsConnected { get; set; }
    public bool IsLowEnergy { get; init; }
    public int? BatteryPercent { get; set; }
    public BluetoothDeviceKind Kind { get; init; }

    public string? AudioEndpointId { get; set; }
}
