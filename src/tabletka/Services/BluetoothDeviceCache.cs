using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Services;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Devices.Radios;
using Windows.Storage.Streams;
using UiStrings = Resources.UiStrings;

namespace tabletka.Services;

/// <summary>
/// The Bluetooth radio and its paired devices, read through the Windows Bluetooth, radio and
/// device enumeration APIs. CurrentState is the last snapshot read; before the first refresh it
/// is an empty one marked as from the cache. No method throws: a failure comes back as a result.
/// </summary>
public sealed class BluetoothDeviceCache
{
    public static BluetoothDeviceCache Instance { get; } = new();

    /// <summary>
    /// The battery level, in percent, that Windows keeps on a classic Bluetooth device that
    /// reports one.
    /// </summary>
    private const string BatteryLevelProperty = "{104EA319-6EE2-4701-BD47-8DDBF425BBE5} 2";

    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// Low-energy links opened by ConnectAsync stay up while their session is held.
    /// </summary>
    private readonly Dictionary<string, GattSession> _sessions = new(StringComparer.Ordinal);
    private bool _hasSnapshot;

    private BluetoothDeviceCache()
    {
    }

    public DeviceCatalog CurrentState { get; private set; } = new DeviceCatalog { IsFromCache = true };

    /// <summary>
    /// Opens the Windows Bluetooth settings page; a failed launch is ignored.
    /// </summary>
    public static void OpenBluetoothSettings()
    {
        try { Process.Start(new ProcessStartInfo("ms-settings:bluetooth") { UseShellExecute = true }); } catch { }
    }

    /// <summary>
    /// Without force, a snapshot already read is handed back as is. Refreshes do not overlap: a
    /// second caller waits for the first and then reads again. In the snapshot HasRadio
    /// tells that a Bluetooth radio exists and IsRadioOn that it is on; devices are listed
    /// only while it is on.
    /// </summary>
    public async Task<DeviceCatalog> RefreshAsync(bool force, CancellationToken ct)
    {
        if (!force && _hasSnapshot)
            return CurrentState;

        await _refreshGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var snap = new DeviceCatalog();
            try
            {
                var radio = await FindRadioAsync().ConfigureAwait(false);
                snap.HasRadio = radio is not null;
                snap.IsRadioOn = radio?.State == RadioState.On;
                if (snap.IsRadioOn)
                {
                    await AddClassicDevicesAsync(snap.Devices).ConfigureAwait(false);
                    await AddLowEnergyDevicesAsync(snap.Devices).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // No Bluetooth support service or API: shown as no adapter.
                UpdateHelper.LogMessage("bluetooth", "refresh failed: " + ex.Message);
                snap = new DeviceCatalog();
            }

            CurrentState = snap;
            _hasSnapshot = true;
            return snap;
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    public async Task<(bool, string)> SetRadioEnabledAsync(bool enabled)
    {
        try
        {
            var access = await Radio.RequestAccessAsync();
            if (access != RadioAccessStatus.Allowed)
                return (false, access.ToString());

            var radio = await FindRadioAsync().ConfigureAwait(false);
            if (radio is null)
                return (false, LocalizationService.T(UiStrings.CODE_FW_BT_SYSTEM_NO_ADAPTER));

            var result = await radio.SetStateAsync(enabled ? RadioState.On : RadioState.Off);
            await RefreshAsync(true, default).ConfigureAwait(false);
            return result == RadioAccessStatus.Allowed ? (true, string.Empty) : (false, result.ToString());
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// A low-energy device is connected through a GATT session this program keeps open; a classic
    /// device by an uncached service query, which makes Windows open the link. Success means the
    /// refreshed snapshot shows the device connected; otherwise the result is a silent failure.
    /// </summary>
    public async Task<(bool, string)> ConnectAsync(BluetoothDeviceEntry device)
    {
        try
        {
            if (device.IsLowEnergy)
            {
                var session = await GattSession.FromDeviceIdAsync(BluetoothDeviceId.FromId(device.Id));
                session.MaintainConnection = true;
                ReleaseSession(device.Id);
                lock (_sessions) _sessions[device.Id] = session;
                using var lowEnergy = await BluetoothLEDevice.FromIdAsync(device.Id);
                if (lowEnergy is not null)
                    await lowEnergy.GetGattServicesAsync(BluetoothCacheMode.Uncached);
            }
            else
            {
                using var classic = await BluetoothDevice.FromIdAsync(device.Id);
                if (classic is not null)
                    await classic.GetRfcommServicesAsync(BluetoothCacheMode.Uncached);
            }

            return (await IsConnectedAfterRefreshAsync(device.Id).ConfigureAwait(false), string.Empty);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Windows offers no call that drops a link the system itself keeps: releasing this program's
    /// session ends a low-energy link that only it held, and any other link stays, with a message.
    /// </summary>
    public async Task<(bool, string)> DisconnectAsync(BluetoothDeviceEntry device)
    {
        try
        {
            ReleaseSession(device.Id);
            return await IsConnectedAfterRefreshAsync(device.Id).ConfigureAwait(false)
                ? (false, LocalizationService.T(UiStrings.CODE_FW_BT_DISCONNECT_UNAVAILABLE))
                : (true, string.Empty);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    private void ReleaseSession(string deviceId)
    {
        GattSession? session;
        lock (_sessions)
        {
            if (!_sessions.Remove(deviceId, out session))
                return;
        }

        session.MaintainConnection = false;
        session.Dispose();
    }

    private async Task<bool> IsConnectedAfterRefreshAsync(string deviceId)
    {
        var snap = await RefreshAsync(true, default).ConfigureAwait(false);
        return snap.Devices.Any(d => d.Id == deviceId && d.IsConnected);
    }

    private static async Task<Radio?> FindRadioAsync()
    {
        var radios = await Radio.GetRadiosAsync();
        return radios.FirstOrDefault(r => r.Kind == RadioKind.Bluetooth);
    }

    private static async Task AddClassicDevicesAsync(List<BluetoothDeviceEntry> list)
    {
        foreach (var info in await DeviceInformation.FindAllAsync(BluetoothDevice.GetDeviceSelectorFromPairingState(true), new[] { BatteryLevelProperty }))
        {
            try
            {
                using var device = await BluetoothDevice.FromIdAsync(info.Id);
                if (device is null) continue;
                list.Add(new BluetoothDeviceEntry
                {
                    Id = device.DeviceId,
                    Name = string.IsNullOrWhiteSpace(device.Name) ? info.Name : device.Name,
                    AddressHex = device.BluetoothAddress.ToString("X12"),
                    BluetoothAddress = device.BluetoothAddress,
                    IsConnected = device.ConnectionStatus == BluetoothConnectionStatus.Connected,
                    BatteryPercent = info.Properties.TryGetValue(BatteryLevelProperty, out var level) && level is byte percent ? percent : null,
                    Kind = ClassicKind(device.ClassOfDevice)
                });
            }
            catch
            {
                // A device that cannot be opened is left out.
            }
        }
    }

    private static async Task AddLowEnergyDevicesAsync(List<BluetoothDeviceEntry> list)
    {
        foreach (var info in await DeviceInformation.FindAllAsync(BluetoothLEDevice.GetDeviceSelectorFromPairingState(true)))
        {
            try
            {
                using var device = await BluetoothLEDevice.FromIdAsync(info.Id);
                if (device is null) continue;
                var connected = device.ConnectionStatus == BluetoothConnectionStatus.Connected;
                list.Add(new BluetoothDeviceEntry
                {
                    Id = device.DeviceId,
                    Name = string.IsNullOrWhiteSpace(device.Name) ? info.Name : device.Name,
                    AddressHex = device.BluetoothAddress.ToString("X12"),
                    BluetoothAddress = device.BluetoothAddress,
                    IsConnected = connected,
                    IsLowEnergy = true,
                    BatteryPercent = connected ? await ReadBatteryLevelAsync(device).ConfigureAwait(false) : null,
                    Kind = LowEnergyKind(device.Appearance)
                });
            }
            catch
            {
                // A device that cannot be opened is left out.
            }
        }
    }

    /// <summary>
    /// The Battery Level characteristic of the standard GATT Battery service: one byte, 0 to 100.
    /// Null when the device has none or it cannot be read.
    /// </summary>
    private static async Task<int?> ReadBatteryLevelAsync(BluetoothLEDevice device)
    {
        try
        {
            var services = await device.GetGattServicesForUuidAsync(GattServiceUuids.Battery);
            if (services.Status != GattCommunicationStatus.Success || services.Services.Count == 0)
                return null;

            using var service = services.Services[0];
            var characteristics = await service.GetCharacteristicsForUuidAsync(GattCharacteristicUuids.BatteryLevel);
            if (characteristics.Status != GattCommunicationStatus.Success || characteristics.Characteristics.Count == 0)
                return null;

            var read = await characteristics.Characteristics[0].ReadValueAsync(BluetoothCacheMode.Uncached);
            if (read.Status != GattCommunicationStatus.Success || read.Value.Length == 0)
                return null;

            return DataReader.FromBuffer(read.Value).ReadByte();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Peripheral minor-class bits: 0x80 marks a pointing device, 0x40 a keyboard.
    /// </summary>
    private static BluetoothDeviceKind ClassicKind(BluetoothClassOfDevice cod) => cod.MajorClass switch
    {
        BluetoothMajorClass.AudioVideo => BluetoothDeviceKind.Audio,
        BluetoothMajorClass.Computer => BluetoothDeviceKind.Computer,
        BluetoothMajorClass.Phone => BluetoothDeviceKind.Phone,
        BluetoothMajorClass.Peripheral when (cod.RawValue & 0x40) != 0 => BluetoothDeviceKind.Keyboard,
        BluetoothMajorClass.Peripheral when (cod.RawValue & 0x80) != 0 => BluetoothDeviceKind.Mouse,
        _ => BluetoothDeviceKind.Other
    };

    private static BluetoothDeviceKind LowEnergyKind(BluetoothLEAppearance appearance)
    {
        if (appearance.Category == BluetoothLEAppearanceCategories.Computer) return BluetoothDeviceKind.Computer;
        if (appearance.Category == BluetoothLEAppearanceCategories.Phone) return BluetoothDeviceKind.Phone;
        if (appearance.Category == BluetoothLEAppearanceCategories.MediaPlayer) return BluetoothDeviceKind.Audio;
        if (appearance.Category == BluetoothLEAppearanceCategories.HumanInterfaceDevice)
        {
            if (appearance.SubCategory == BluetoothLEAppearanceSubcategories.Keyboard) return BluetoothDeviceKind.Keyboard;
            if (appearance.SubCategory == BluetoothLEAppearanceSubcategories.Mouse) return BluetoothDeviceKind.Mouse;
        }
        return BluetoothDeviceKind.Other;
    }
}
