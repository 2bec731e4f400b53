// Stands in for the Bluetooth LE plugin (BluetoothLEHardwareInterface). The only peripheral it
// ever finds is the processor unit stand-in, while the unit is plugged in over Bluetooth. Like the
// plugin, it answers through callbacks on the main thread: a receiver object's Update delivers them
// in the next frame. Only a write's own completion is reported at once.
using System;
using System.Collections.Generic;
using UnityEngine;

public class BluetoothLEHardwareInterface
{
    public const int NotificationSize = 20;

    private static readonly Queue<Action> _pending = new Queue<Action>();
    private static BluetoothLEReceiver _receiver;

    private static bool _initialized;
    private static bool _scanning;
    private static bool _reportedThisScan;
    private static Action<string, string> _scanAction;
    private static string[] _scanServices;

    private static string _connectedAddress;
    private static Action<string> _disconnectAction;
    private static Action<string, string, byte[]> _notifyAction;

    public static void Initialize(bool asCentral, bool asPeripheral, Action action, Action<string> errorAction)
    {
        if (_receiver == null)
        {
            // A new receiver (first start, or the engine was reset): nothing queued for the old one.
            _pending.Clear();
            GameObject go = new GameObject("BluetoothLEReceiver");
            _receiver = go.AddComponent<BluetoothLEReceiver>();
            UnityEngine.Object.DontDestroyOnLoad(go);
        }
        if (!asCentral)
        {
            _pending.Enqueue(() => { if (errorAction != null) errorAction("Only the central role is offered"); });
            return;
        }
        // A fresh start of the interface: nothing is connected or scanning.
        DropConnection();
        _scanning = false;
        _initialized = true;
        _pending.Enqueue(() => { if (action != null) action(); });
    }

    public static void DeInitialize(Action action)
    {
        _initialized = false;
        _scanning = false;
        DropConnection();
        _pending.Enqueue(() => { if (action != null) action(); });
    }

    /// <summary>
    /// The unit is reported once per scan, through action only (address, name); actionAdvertisingInfo
    /// is never called, so whoever lists the results chooses.
    /// </summary>
    public static void ScanForPeripheralsWithServices(string[] serviceUUIDs, Action<string, string> action,
        Action<string, string, int, byte[]> actionAdvertisingInfo = null, bool rssiOnly = false,
        bool clearPeripheralList = true, int recordType = 0xFF)
    {
        if (!_initialized)
        {
            return;
        }
        _scanning = true;
        _reportedThisScan = false;
        _scanAction = action;
        _scanServices = serviceUUIDs;
    }

    public static void StopScan()
    {
        _scanning = false;
    }

    public static void ConnectToPeripheral(string name, Action<string> connectAction, Action<string, string> serviceAction,
        Action<string, string, string> characteristicAction, Action<string> disconnectAction = null)
    {
        ProcessorUnit unit = Advertising();
        if (!_initialized || unit == null || name != unit.BleAddress)
        {
            return; // like the radio, a peripheral that is not there never answers
        }
        _connectedAddress = name;
        _disconnectAction = disconnectAction;
        unit.BleConnected();
        _pending.Enqueue(() =>
        {
            if (connectAction != null) connectAction(name);
            if (serviceAction != null) serviceAction(name, ProcessorUnit.BleServiceUUID);
            if (characteristicAction != null)
            {
                characteristicAction(name, ProcessorUnit.BleServiceUUID, ProcessorUnit.BleNotifyCharacteristicUUID);
                characteristicAction(name, ProcessorUnit.BleServiceUUID, ProcessorUnit.BleWriteCharacteristicUUID);
            }
        });
    }

    public static void DisconnectPeripheral(string name, Action<string> action)
    {
        if (name == _connectedAddress)
        {
            DropConnection();
        }
        _pending.Enqueue(() => { if (action != null) action(name); });
    }

    public static void SubscribeCharacteristicWithDeviceAddress(string name, string service, string characteristic,
        Action<string> notificationAction, Action<string, string, byte[]> action)
    {
        if (name != _connectedAddress || !Same(service, ProcessorUnit.BleServiceUUID)
            || !Same(characteristic, ProcessorUnit.BleNotifyCharacteristicUUID))
        {
            return;
        }
        _notifyAction = action;
        _pending.Enqueue(() => { if (notificationAction != null) notificationAction(characteristic); });
    }

    public static void UnSubscribeCharacteristic(string name, string service, string characteristic, Action<string> action)
    {
        if (name == _connectedAddress && Same(characteristic, ProcessorUnit.BleNotifyCharacteristicUUID))
        {
            _notifyAction = null;
        }
        _pending.Enqueue(() => { if (action != null) action(characteristic); });
    }

    /// <summary>
    /// Hands the bytes to the unit. Each answer frame comes back as its own notifications of at most
    /// NotificationSize bytes on the subscribed characteristic, in the next frame.
    /// </summary>
    public static void WriteCharacteristic(string name, string service, string characteristic, byte[] data, int length,
        bool withResponse, Action<string> action)
    {
        ProcessorUnit unit = Advertising();
        if (unit == null || name != _connectedAddress || !Same(service, ProcessorUnit.BleServiceUUID)
            || !Same(characteristic, ProcessorUnit.BleWriteCharacteristicUUID))
        {
            return;
        }
        byte[] written = new byte[length];
        Array.Copy(data, written, length);
        foreach (byte[] reply in unit.Receive(written))
        {
            for (int i = 0; i < reply.Length; i += NotificationSize)
            {
                byte[] chunk = new byte[Math.Min(NotificationSize, reply.Length - i)];
                Array.Copy(reply, i, chunk, 0, chunk.Length);
                string address = name;
                _pending.Enqueue(() =>
                {
                    if (_notifyAction != null && _connectedAddress == address)
                        _notifyAction(address, ProcessorUnit.BleNotifyCharacteristicUUID, chunk);
                });
            }
        }
        if (withResponse && action != null)
        {
            action(characteristic);
        }
    }

    /// <summary>
    /// One frame's work: report the unit to a running scan, notice a unit that went away while
    /// connected, then deliver what is queued (callbacks queued meanwhile wait for the next frame).
    /// </summary>
    internal static void Flush()
    {
        ProcessorUnit unit = Advertising();
        if (_scanning && !_reportedThisScan && unit != null && Offers(_scanServices))
        {
            _reportedThisScan = true;
            Action<string, string> scanAction = _scanAction;
            string address = unit.BleAddress, bleName = unit.BleName;
            _pending.Enqueue(() => { if (scanAction != null) scanAction(address, bleName); });
        }
        if (_connectedAddress != null && (unit == null || unit.BleAddress != _connectedAddress))
        {
            string address = _connectedAddress;
            Action<string> disconnectAction = _disconnectAction;
            DropConnection();
            _pending.Enqueue(() => { if (disconnectAction != null) disconnectAction(address); });
        }
        for (int n = _pending.Count; n > 0; n--)
        {
            _pending.Dequeue()();
        }
    }

    private static void DropConnection()
    {
        _connectedAddress = null;
        _notifyAction = null;
        _disconnectAction = null;
    }

    private static ProcessorUnit Advertising()
    {
        ProcessorUnit unit = ProcessorUnit.Current;
        return unit != null && unit.Link == UnitLink.Ble ? unit : null;
    }

    private static bool Offers(string[] services)
    {
        if (services == null || services.Length == 0)
        {
            return true;
        }
        foreach (string s in services)
        {
            if (string.IsNullOrEmpty(s) || Same(s, ProcessorUnit.BleServiceUUID)) return true;
        }
        return false;
    }

    /// <summary>
    /// Short (4-digit) UUIDs stand for the Bluetooth base UUID, as the plugin treats them.
    /// </summary>
    private static bool Same(string a, string b)
    {
        return string.Equals(Full(a), Full(b), StringComparison.OrdinalIgnoreCase);
    }

    private static string Full(string uuid)
    {
        if (uuid == null) return "";
        return uuid.Length == 4 ? "0000" + uuid + "-0000-1000-8000-00805f9b34fb" : uuid;
    }
}

/// <summary>
/// The plugin's receiver object; its Update delivers the queued callbacks on the main thread.
/// </summary>
public class BluetoothLEReceiver : MonoBehaviour
{
    void Update()
    {
        BluetoothLEHardwareInterface.Flush();
    }
}
