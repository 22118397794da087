namespace tabletka.Services;

/// <summary>Device type shown beside a Bluetooth device; Other is any type not listed.</summary>
public enum BluetoothDeviceKind
{
    Other,
    Mouse,
    Keyboard,
    Audio,
    Phone,
    Computer
}
