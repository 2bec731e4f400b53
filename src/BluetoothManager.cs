/*
 * A persistent singleton that drives a Bluetooth LE link through BluetoothLEHardwareInterface,
 * using a timer-based state machine. SetState stores a state and a delay; Update counts the delay
 * down and runs that state's step once when it expires. Initialization leads to a scan, which
 * fills Persister's name lists and the private address list with matching indexes.
 * connectToPeripheral then selects an index, and the Connect and Subscribe states follow. The
 * first successful subscribe is taken back down through Unsubscribe and Disconnect, which
 * reinitializes the interface. Frames in both directions are wrapped in start/end bytes, use
 * escape bytes, and end with an averaged checksum byte.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class BluetoothManager : MonoBehaviour
{
    private enum States
    {
        None = 0,
        Scan = 1,
        ScanRSSI = 2,
        Connect = 3,
        Subscribe = 4,
        Unsubscribe = 5,
        Disconnect = 6,
    }

    public string DeviceName;

    public string ServiceUUID;
    public string SubscribeCharacteristic;
    public string WriteCharacteristic;
    //------------------------------------------
    // Added to check if BT was selected
    // regardless the USB-OTG is checked.
    //------------------------------------------
    [HideInInspector] public bool _wasSelected;
    private static string _deviceAddress;
    //---------------------------
    // Added for BT Devices List
    //--------------------------- 
    [HideInInspector] public bool _BluetoothScaning = true;
    [HideInInspector] public bool _wasDetected = false;
    private bool _rssiOnly = false;
    /// <summary>
    /// Kept index-for-index with Persister's module lists, so a dropdown index is also an address
    /// index here.
    /// </summary>
    private List<string> _devicesAddresses = new List<string>();
    private bool _mustStartBluetoothInterface;
    private bool _mustReconnectBluetoothInterface;
    /// <summary>
    /// Makes only the first subscription after launch go through Unsubscribe and Disconnect; later
    /// ones move the comm manager to waiting for the hardware.
    /// </summary>
    private bool _firstTime = true;
    private int _deviceIndex = -1;
    /// <summary>
    /// Set by connectToPeripheral; while set, scan results only trigger a connect to the chosen
    /// address and are not added to the lists.
    /// </summary>
    private bool _connectionInProgress;

    private static BluetoothManager _instance = null;

    public static BluetoothManager instance
    {
        get
        {
            return _instance;
        }
    }

    private void Awake()
    {
        // The first instance is kept across scene loads; a later one removes only its own
        // component, not its GameObject.
        if (_instance == null)
        {
            _instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            Destroy(this);
        }
    }

    private static bool _isConnected = false;
    private static float _timeout = 0f;
    private static States _state = States.None;
    private static bool _foundSubscribeID = false;
    private static bool _foundWriteID = false;
    private static int _rssi = 0;
    private List<byte> dataToTransmitList = new List<byte>();
    private static List<byte> _rxBluetooth = null;

    //--------------------------------
    // Receive bluetooth buffer
    //--------------------------------
    private static bool _rxInProgress = false;
    private static bool _previousWasESC = false;
    private static bool _rxSuccessful = false;
    private static int _rxDataIndex = 0;
    private static int _rxDataLength = -1;

    /// <summary>
    /// Framing bytes: start and end mark a frame, and escape makes the next byte count as data even
    /// if it equals a framing byte.
    /// </summary>
    private enum commScapeChars : int
    {
        startByte = 0x12, //..
        endByte = 0x13,   //..
        escByte = 0x7D,   //125
    };

    /// <summary>
    /// Called by StartProcess, so every re-initialization starts from a disconnected state with an
    /// empty receive buffer.
    /// </summary>
    private void Reset()
    {
        _isConnected = false;
        _deviceAddress = null;

        _timeout = 0f;
        _state = States.None;
        _foundSubscribeID = false;
        _foundWriteID = false;
        _rssi = 0;
        _rxBluetooth = new List<byte>();

        _rxInProgress = false;
        _previousWasESC = false;

        _rxSuccessful = false;
        _rxDataIndex = 0;
        _rxDataLength = -1;
    }

    /// <summary>
    /// A positive timeout makes Update run newState's step after that many seconds; a timeout of 0
    /// leaves the machine idle until the next SetState.
    /// </summary>
    private static void SetState(States newState, float timeout)
    {
        _state = newState;
        _timeout = timeout;
    }

    /// <summary>
    /// Re-initializes the plugin. On success it schedules a scan 0.1 s later and clears any
    /// reconnect request; on error it only logs, so the state does not change.
    /// </summary>
    public void StartProcess()
    {
        Debug.Log("Entering StartProcess()");

        Reset();

        BluetoothLEHardwareInterface.Initialize(true, false, () =>
        {
            Debug.Log("Now setting States.Scan...");
            SetState(States.Scan, 0.1f);

            if(_mustReconnectBluetoothInterface == true)
            {
                _mustReconnectBluetoothInterface = false;
            }

        }, (error) =>
        {
            Debug.Log("Error during initialize: " + error);
        });
    }

    void Start()
    {
        StartProcess();
    }

    /// <summary>
    /// Each expired timer runs exactly one state step. Steps that schedule nothing leave the
    /// machine waiting for a callback or an outside SetState.
    /// </summary>
    void Update()
    {
        if (_timeout > 0f)
        {
            _timeout -= Time.deltaTime;
            if (_timeout <= 0f)
            {
                _timeout = 0f;

                switch (_state)
                {
                    case States.None:
                        Debug.Log("Entering States.None...");

                        // The start flag is one-shot, set after deinitialization. The reconnect
                        // flag stays set until Initialize succeeds, so it restarts again whenever
                        // None runs before then.
                        if (_mustStartBluetoothInterface)
                        {
                            _mustStartBluetoothInterface = false;
                            StartProcess();
                        }
                        else if (_mustReconnectBluetoothInterface)
                        {
                            StartProcess();
                        }

                        break;

                    case States.Scan:
                        Debug.Log("Entering States.Scan...");

                        BluetoothLEHardwareInterface.ScanForPeripheralsWithServices(new string[] { ServiceUUID }, (address, name) =>
                        {
                            //-------------------------------
                            // Show the following BEFORE trying to connect.
                            //-------------------------------
                            Debug.Log("States.Scan: scanning (1) device name: " + name);
                            // Matching names are collected only when not in RSSI-only mode.
                            if (!_rssiOnly)
                            {
                                if (name.Contains(DeviceName))
                                {
                                    Debug.Log("States.Scan >> found DeviceName: " + name);
                                    Debug.Log("States.Scan >> found address: " + address);
                                    if (_connectionInProgress)
                                    {
                                        // A connect is pending: only the address at the chosen
                                        // index triggers it again, and the pending flag is then
                                        // cleared.
                                        if (address.CompareTo(_devicesAddresses[_deviceIndex]) == 0)
                                        {
                                            connectToPeripheral(_deviceIndex);
                                            _connectionInProgress = false;
                                        }
                                    }
                                    else
                                    {
                                        Debug.Log("States Scan Devices ");
                                        // Duplicates are skipped by raw name. A name is listed
                                        // only if its second character is a value in
                                        // StaticVars.ScanCode, and then all three parallel lists
                                        // grow together.
                                        if (!Persister.instance.availableBluetoothModules.Contains(name))
                                        {
                                            Debug.Log("BM- Looking For: " + name[1] + " Exist?: " + StaticVars.ScanCode.ContainsValue(name[1]));
                                            if (StaticVars.ScanCode.ContainsValue(name[1]))
                                            {
                                                //------------------------------
                                                // The displayed name gets 'P' as its second character.
                                                //------------------------------
                                                StringBuilder sb = new StringBuilder(name);
                                                sb[1] = 'P';

                                                Persister.instance.availableBluetoothModules.Add(name);
                                                Persister.instance.availableBluetoothModulesFancyNames.Add(sb.ToString());
                                                _devicesAddresses.Add(address);
                                                _wasDetected = true;
                                            }
                                        }
                                    }
                                    
                                }
                            }
                            // Cleared on any reported device, matching or not.
                            _BluetoothScaning = false;
                        }, (address, name, rssi, bytes) =>
                        {
                            //-------------------------------
                            // Show the following AFTER TRYING TO CONNECT...
                            //-------------------------------
                            Debug.Log("States.Scan: scanning (2) name: " + name);
                            if (name.Contains(DeviceName))
                            {
                                // Whenever this callback reports a matching name outside RSSI-only
                                // mode, scanning stops and a connect to that address is scheduled
                                // in 0.5 s.
                                if (_rssiOnly)
                                {
                                    _rssi = rssi;
                                }
                                else
                                {
                                    BluetoothLEHardwareInterface.StopScan();
                                    _deviceAddress = address;
                                    SetState(States.Connect, 0.5f);
                                }
                            }
                        }, _rssiOnly, true, 255);
                        // In RSSI-only mode the machine moves to ScanRSSI, which only logs while
                        // the callbacks keep updating _rssi.
                        if (_rssiOnly)
                        {
                            SetState(States.ScanRSSI, 0.5f);
                        }
                        Debug.Log("States.Scan BREAK");
                        break;

                    case States.ScanRSSI:
                        Debug.Log("Entering States.ScanRSSI...");
                        break;

                    case States.Connect:
                        Debug.Log("Entering States.Connect...");
                        // Characteristics may be reported one per callback, so the found flags are
                        // reset here and OR-ed up across callbacks. Subscribe is scheduled in 2 s
                        // once both IDs have been seen under the configured service.
                        _foundSubscribeID = false;
                        _foundWriteID = false;

                        BluetoothLEHardwareInterface.ConnectToPeripheral(_deviceAddress, null, null, (address, serviceUUID, characteristicUUID) =>
                        {
                            Debug.Log("Device address\t\t\t= " + _deviceAddress);
                            Debug.Log("Configured serviceUUID\t= " + serviceUUID);
                            Debug.Log("Found      serviceUUID\t= " + ServiceUUID);
                            Debug.Log("SubscribeCharacteristic\t= " + SubscribeCharacteristic);
                            Debug.Log("WriteCharacteristic\t\t= " + WriteCharacteristic);
                            Debug.Log("characteristicUUID\t\t= " + characteristicUUID);

                            if (IsEqual(serviceUUID, ServiceUUID))
                            {
                                Debug.Log("IsEqual (serviceUUID, ServiceUUID)");
                                _foundSubscribeID = _foundSubscribeID || IsEqual(characteristicUUID, SubscribeCharacteristic);
                                _foundWriteID = _foundWriteID || IsEqual(characteristicUUID, WriteCharacteristic);

                                if (_foundSubscribeID && _foundWriteID)
                                {
                                    SetState(States.Subscribe, 2f);
                                }
                            }
                        }, null);
                        break;

                    case States.Subscribe:
                        Debug.Log("Entering States.Subscribe...");

                        BluetoothLEHardwareInterface.SubscribeCharacteristicWithDeviceAddress(_deviceAddress, ServiceUUID, SubscribeCharacteristic, null, (address, characteristicUUID, bytes) =>
                        {
                            // Every notification moves the state to None, and non-empty payloads
                            // go to the frame decoder.
                            _state = States.None;
                            if (bytes.Length > 0)
                            {
                                processRxData(bytes);
                            }
                        });

                        // The connected flags and the next step are set only on the first pass
                        // while not yet connected.
                        if (!isConnected())
                        {
                            Debug.Log("BLE device is connected...");
                            _isConnected = true;
                            _wasDetected = true;
                            _wasSelected = true;

                            if (_firstTime)
                            {
                                Debug.Log("_firstTime = true!");
                                _firstTime = false;
                                Debug.Log("PRE Enterred States.Unsubscribe!");
                                // First connection after launch: it is unsubscribed in 0.1 s and
                                // then disconnected, and the Disconnect step reinitializes the
                                // interface and scans again.
                                SetState(States.Unsubscribe, 0.1f);
                            }
                            else
                            {
                                CommManager.currentState = CommManager.States.WaitingForHWAlive;
                            }
                            HeaderPanel.mustUpdateToolsMenu = true;
                        }
                        break;

                    case States.Unsubscribe:
                        Debug.Log("Enterred States.Unsubscribe!");
                        // Without an address nothing is scheduled, so the machine stays idle.
                        if (_deviceAddress != null)
                        {
                            BluetoothLEHardwareInterface.UnSubscribeCharacteristic(_deviceAddress, ServiceUUID, SubscribeCharacteristic, null);

                            SetState(States.Disconnect, 2f);
                        }
                        break;

                    case States.Disconnect:
                        Debug.Log("Enterred States.Disconnect!");
                        // Connected: the peripheral is disconnected and then deinitialized, the
                        // comm manager returns to Idle, and None restarts the interface 0.1 s
                        // later. Not connected, as after closeHWConnection: the address is cleared
                        // and the interface is deinitialized and restarted the same way.
                        if (isConnected())
                        {
                            BluetoothLEHardwareInterface.DisconnectPeripheral(_deviceAddress, (address) =>
                            {
                                Debug.Log("Enterred DisconnectPeripheral!");
                                BluetoothLEHardwareInterface.DeInitialize(() =>
                                {
                                    Debug.Log("Enterred DeInitialize (1)!");
                                    _isConnected = false;
                                    SetState(States.None, 0.1f);
                                    _mustStartBluetoothInterface = true;
                                    CommManager.currentState = CommManager.States.Idle;
                                });
                            });
                        }
                        else
                        {
                            _deviceAddress = null;
                            BluetoothLEHardwareInterface.DeInitialize(() =>
                            {
                                Debug.Log("Enterred DeInitialize (2)!");
                                SetState(States.None, 0.1f);
                                _mustStartBluetoothInterface = true;
                            });
                        }
                        break;
                }
            }
        }
    }

    public bool isConnected()
    {
        return _isConnected;
    }

    public bool wasSelected()
    {
        return _wasSelected;
    }

    public bool wasDetected()
    {
        return _wasDetected;
    }

    /// <summary>
    /// Expands a 4-character short UUID into the Bluetooth base UUID form, e.g. "abcd" becomes
    /// "0000abcd-0000-1000-8000-00805f9b34fb".
    /// </summary>
    string FullUUID(string uuid)
    {
        return "0000" + uuid + "-0000-1000-8000-00805f9b34fb";
    }

    /// <summary>
    /// Compares two UUIDs while ignoring case, expanding any 4-character form first, so a short ID
    /// and its full form compare equal.
    /// </summary>
    bool IsEqual(string uuid1, string uuid2)
    {
        if (uuid1.Length == 4)
            uuid1 = FullUUID(uuid1);
        if (uuid2.Length == 4)
            uuid2 = FullUUID(uuid2);

        return (uuid1.ToUpper().CompareTo(uuid2.ToUpper()) == 0);
    }

    /// <summary>
    /// A byte-wise frame decoder whose state is kept in static fields between calls, so a frame can
    /// span several notifications. A start byte outside a frame clears the buffer. Inside a frame,
    /// an escape byte makes the next byte literal and an end byte completes the frame.
    /// _rxDataLength counts the stored bytes, and the last stored byte is the checksum.
    /// </summary>
    private void processRxData(byte[] bytesToRead)
    {
        foreach (byte b in bytesToRead)
        {
            if ((_rxInProgress) &&
                (!_previousWasESC))
            {
                if (b == (byte)commScapeChars.escByte)
                {
                    _previousWasESC = true;
                }
                else if (b == (byte)commScapeChars.endByte)
                {
                    _rxInProgress = false;
                    _rxSuccessful = true;
                }
                else
                {
                    _rxBluetooth.Add(b);
                    _rxDataIndex++;
                    _rxDataLength++;
                    _previousWasESC = false;
                }
            }
            else if ((_rxInProgress) &&
                (_previousWasESC))
            {
                _rxBluetooth.Add(b);
                _rxDataIndex++;
                _rxDataLength++;
                _previousWasESC = false;
            }
            else if ((_rxInProgress == false) &&
                (b == (byte)commScapeChars.startByte))
            {
                _rxInProgress = true;
                _previousWasESC = false;
                _rxDataIndex = 0;
                _rxDataLength = 0;
                _rxBluetooth.Clear();
            }
        }

        // Checked once per call, after all its bytes. The checksum is the integer average of the
        // payload bytes before the last one. Example: frame 12 42 42 13 stores [42, 42], so the
        // length is 2, the average of [42] is 0x42, it matches, and processCmd gets length 2.
        if (_rxSuccessful)
        {
            int i = 0;
            int packetChk = 0;

            /* Check CheckSum */
            for (i = 0; i < (_rxDataLength - 1); i++)
            {
                packetChk += _rxBluetooth[i];
            }
            if (_rxDataLength > 1)
            {
                packetChk = packetChk / (_rxDataLength - 1);
            }
            else
            {
                packetChk = 0;
            }

            // A frame needs at least one payload byte plus its checksum; shorter frames are logged
            // as a wrong checksum.
            if ((_rxDataLength > 1) &&
                (packetChk == _rxBluetooth[_rxDataLength - 1]))
            {
                CommManager.processCmd(_rxDataLength, _rxBluetooth);
            }
            else
            {
                Debug.Log("Bluetooth manager >> Wrong checksum.");
            }

            _rxSuccessful = false;
        }
    }

    //------------------------------
    // Transmit/Receive Weights or RTA Data, Gains, etc
    // After being modified on the CommManager
    // or in the interfaces settings window.
    //------------------------------
    public void sendDataToHardware(byte[] data)
    {
        if (isConnected())
        {
            Debug.Log("BluetoothManager::sendDataToHardware() called!");
            
            // Parse Data
            dataToTransmitList.Clear();
            dataToTransmitList.Add((byte)commScapeChars.startByte);//Start 0x12
            int dataChk = 0;
            int dataLength = 0;

            dataLength = data.Length;
            for (int i = 0; i < dataLength; i++)
            {
                if ((data[i] == (byte)commScapeChars.startByte) ||
                    (data[i] == (byte)commScapeChars.endByte) ||
                    (data[i] == (byte)commScapeChars.escByte))
                {
                    dataToTransmitList.Add((byte)commScapeChars.escByte); //ESC character
                    dataToTransmitList.Add(data[i]);
                    dataChk += data[i];
                }
                else
                {
                    dataToTransmitList.Add(data[i]);
                    dataChk += data[i];
                }
            }

            //----------------------------------------------
            // First:  Obtain a checksum for the sent packet
            // Then:   Check if we have any special character to tx
            // Finire: store checksum in dataToTransmitList
            //----------------------------------------------
            if(data.Length > 0)
            {
                dataChk = dataChk / dataLength;
            }
            else
            {
                dataChk = 0;
            }

            // The checksum can collide with a framing byte, so it is escaped the same way as the
            // payload.
            if ((dataChk == (byte)commScapeChars.startByte) ||
                (dataChk == (byte)commScapeChars.endByte) ||
                (dataChk == (byte)commScapeChars.escByte))
            {
                dataToTransmitList.Add((byte)commScapeChars.escByte); //ESC character
                dataToTransmitList.Add((byte)dataChk);
            }
            else
            {
                dataToTransmitList.Add((byte)dataChk);
            }

            dataToTransmitList.Add((byte)commScapeChars.endByte);//End 0x13
            //------------------------------
            // Get all values and convert
            // them into a byte[] value
            // for bluetooth LE writing.
            //------------------------------
            var dataCount = dataToTransmitList.Count;
            var bytes = dataToTransmitList.ToArray();

            // The write callback clears Persister's tx-in-progress flag.
            BluetoothLEHardwareInterface.WriteCharacteristic(_deviceAddress, ServiceUUID, WriteCharacteristic, bytes, dataCount, true, (characteristicUUID) =>
            {
                Debug.Log("BluetoothManager::sendDataToHardware(): sendDataToHardware(): Write Succeeded!");
                Persister.instance.txInProgress = false;
            });
        }
        else
        {
            Debug.Log("BluetoothManager::sendDataToHardware(): ERROR!!! sendDataToHardware() skipped!");
        }
    }

    public void closeHWConnection()
    {
        Debug.Log("BluetoothManager::closeHWConnection() called!");

        // Clears the first 30 entries of the input and output RTA arrays so no stale readings stay
        // shown after the link is closed.
        for (int i = 0; i < 30; i++)
        {
            Persister.instance.inputRTA.rtaData[i] = 0;
        }
        for (int i = 0; i < 30; i++)
        {
            Persister.instance.outputRTA.rtaData[i] = 0;
        }

        //----------------------------------------------
        // Unsubscribe/Disconnect
        //----------------------------------------------
        SetState(States.Unsubscribe, 0.1f);
        // Cleared at once, so isConnected() is false before the scheduled Unsubscribe runs. The
        // address stays for Unsubscribe and is cleared when Disconnect deinitializes.
        _isConnected = false;
    }

    /// <summary>
    /// The index must be within the discovered address list, which runs parallel to Persister's
    /// module lists. Scanning is stopped and Connect is scheduled 0.5 s later. The pending flag
    /// makes a later matching scan result call this again for the same index.
    /// </summary>
    public void connectToPeripheral(int index)
    {
        _deviceIndex = index;
        Debug.Log("BDL - connectToPeripheral = " + _deviceIndex);

        BluetoothLEHardwareInterface.StopScan();

        _deviceAddress = _devicesAddresses[_deviceIndex];
        Debug.Log("BDL - _deviceAddress = " + _deviceAddress);

        SetState(States.Connect, 0.5f);

        _connectionInProgress = true;
    }

    /// <summary>
    /// The flag is read by the None state and cleared when Initialize succeeds.
    /// </summary>
    public void mustReconnectBluetoothInterface(bool state)
    {
        _mustReconnectBluetoothInterface = state;
    }

    /// <summary>
    /// Sets None with no timeout, which leaves the machine idle; None's restart check runs only
    /// after a later positive timeout.
    /// </summary>
    public void restartStateMachine()
    {
        SetState(States.None, 0.0f);
    }
}
