/*
 * A Unity panel for choosing the hardware link: it lists discovered Bluetooth LE modules, plus a
 * final "USB Port" entry when the USB device is detected. It saves the chosen entry in PlayerPrefs
 * and connects to that entry again on later runs. Update polls BluetoothManager and Persister and
 * rebuilds the dropdown whenever the module count changes. Depending on the _autoconnect flag, it
 * then either shows the panel or connects straight to the remembered entry. The OK button starts
 * one of two coroutines: one closes Bluetooth and hands the link to USB, the other starts a
 * Bluetooth connection to the selected index. The USB entry is recognised only as the last option
 * when the options outnumber the Bluetooth modules.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class BluetoothDeviceList : MonoBehaviour
{
    public Dropdown DevicesList;
    public Button OkButton;
    public Button CancelButton;
    public Text DeviceCountText;
    public Text DeviceCountNro;
    public GameObject ContainerBox;
    public Toggle AutoconnectToggle;

    public MessageBox messageBoxPrefab;
    /// <summary>
    /// Static, so each Start replaces the shared box and the static hideMessageBox can reach it. It
    /// serves as the wait message for both the scan and the link switch.
    /// </summary>
    private static MessageBox _pleaseWaitMessage;
    /// <summary>
    /// Both the dropdown label and the value stored as the remembered device, so a remembered value
    /// equal to this string means USB rather than a module name.
    /// </summary>
    private string _USBPortListName = "USB Port";

    /// <summary>
    /// Starts true and is cleared when nothing is remembered or once show() runs; while true, a
    /// change in the device count connects to the remembered entry instead of showing the list.
    /// </summary>
    private bool _autoconnect = true;
    /// <summary>
    /// Lets the scan-wait message and its 8-second check start only once, until
    /// closingBluetoothConnection_coroutine re-arms it after closing a Bluetooth link.
    /// </summary>
    private bool _firstTimeCoroutine = true;
    private string _rememberedDevice;
    private bool _connectUSBPort = false;

    private void Start()
    {
        Debug.Log("BDL - Start() called!");
        _pleaseWaitMessage = Instantiate(messageBoxPrefab);
        // Parented to the root with worldPositionStays false, so the box keeps its prefab layout
        // under the top-level canvas object.
        _pleaseWaitMessage.gameObject.transform.SetParent(transform.root, false);

        OkButton.onClick.AddListener(() =>
        {
            // USB chosen: the comm-loss check is switched off first so the gap while the link
            // changes is not reported as a lost link.
            if (_connectUSBPort)
            {
                Debug.Log("BDL - USB Port was selected...");
                //---------------------------------------------
                // Disable comm. link loss
                //---------------------------------------------
                CommManager.setCheckCommTimeout(false);
                _pleaseWaitMessage.Show(JsonController.GetText(TextID.dont_close_app, "Please wait and don't close the app..."));
                // With Bluetooth still up, the one-byte command is sent over it and the closing
                // coroutine waits 5 seconds after that send; with no Bluetooth link it runs on the
                // next frame.
                if (BluetoothManager.instance.isConnected())
                {
                    //---------------------------------------
                    // Disables HW Tx/Rx
                    //---------------------------------------
                    byte[] data = new Byte[1] { 0x42 };
                    CommManager.sendDataToHardware(data);
                    StartCoroutine(closingBluetoothConnection_coroutine(5)); // Running closingBluetoothConnection_coroutine...
                }
                else
                {
                    StartCoroutine(closingBluetoothConnection_coroutine(0)); // Running closingBluetoothConnection_coroutine...
                }
            }
            else if (!_connectUSBPort && !BluetoothManager.instance.isConnected())
            {
                Debug.Log("BDL - Bluetooth was selected...");
                CommManager.setCheckCommTimeout(false);
                _pleaseWaitMessage.Show(JsonController.GetText(TextID.dont_close_app, "Please wait and don't close the app..."));
                StartCoroutine(closingUSBConnection_coroutine(0));
            }
            //---------------------------------------------
            // Hide whole box
            //---------------------------------------------
            ContainerBox.gameObject.SetActive(false);
        });

        CancelButton.onClick.AddListener(() =>
        {
            //---------------------------------------------
            // Hide whole box
            //---------------------------------------------
            ContainerBox.gameObject.SetActive(false);
        });


        AutoconnectToggle.onValueChanged.AddListener((value) =>
        {
            Debug.Log("BDL - AutoconnectToggle.onValueChanged() called! - value = " + value);

            // When switched on, the current entry is remembered. The USB label is stored when the
            // last, extra option is selected; otherwise the raw module name (not the display name)
            // at the same index is stored. Example: with 2 modules and 3 options, value 2 stores
            // "USB Port" and value 1 stores module 1's name.
            if (value)
            {
                if ((DevicesList.options.Count > Persister.instance.availableBluetoothModules.Count)
                    && (DevicesList.value == (DevicesList.options.Count - 1)))
                {
                    _rememberedDevice = _USBPortListName;
                }
                else
                {
                    _rememberedDevice = Persister.instance.availableBluetoothModules.ToArray()[DevicesList.value];
                }

                PlayerPrefs.SetString("KeyRememberedDevice", _rememberedDevice);
                Debug.Log("BDL-Remembered: " + _rememberedDevice);
            }
            else
            {
                // Switched off: the in-memory choice is cleared and written to the same key.
                _rememberedDevice = null;
                PlayerPrefs.SetString("KeyRememberedDevice", _rememberedDevice);
                Debug.Log("BDL-Remembered: " + _rememberedDevice);
            }
        });


        // Keeps _connectUSBPort in step with the selection and shows the toggle as on only when
        // the new entry is the remembered one; SetIsOnWithoutNotify keeps this from firing the
        // toggle listener and overwriting the remembered device.
        DevicesList.onValueChanged.AddListener((value) =>
        {
            if ((DevicesList.options.Count > Persister.instance.availableBluetoothModules.Count)
                 && (value == (DevicesList.options.Count - 1)))
            {
                _connectUSBPort = true;
                if (_USBPortListName == _rememberedDevice)
                {
                    AutoconnectToggle.SetIsOnWithoutNotify(true);
                }
                else
                {
                    AutoconnectToggle.SetIsOnWithoutNotify(false);
                }
            }
            else
            {
                _connectUSBPort = false;
                if (Persister.instance.availableBluetoothModules.ToArray()[value] == _rememberedDevice)
                {
                    AutoconnectToggle.SetIsOnWithoutNotify(true);
                }
                else
                {
                    AutoconnectToggle.SetIsOnWithoutNotify(false);
                }
            }
        });

        // Loads the choice saved by the toggle listener, so autoconnect survives restarts.
        _rememberedDevice = PlayerPrefs.GetString("KeyRememberedDevice", null);
        Debug.Log("BDL-Remembered: " + _rememberedDevice);

        // With nothing remembered there is nothing to autoconnect to, so Update will show the list
        // instead.
        if (string.IsNullOrEmpty(_rememberedDevice)) _autoconnect = false;
    }


    /// <summary>
    /// Runs only while not waiting for the cloud service state and while Bluetooth is not
    /// connected, so the list is never rebuilt under a live link.
    /// </summary>
    private void Update()
    {
        //---------------------------------------------
        // Must be in idle and the Bluetooth device 
        // must be out of comm before being able to 
        // trigger it again.
        //---------------------------------------------

        if (Persister.instance != null && CommManager.instance != null
            && CommManager.currentState != CommManager.States.WaitingForAWSService
            && !BluetoothManager.instance.isConnected())
        {
            //--------------------------------------------
            // Refresh list every time a new Device is added to the list.
            //--------------------------------------------
            if (BluetoothManager.instance.wasDetected())
            {
                // The last seen count lives in Persister; the dropdown is rebuilt only when the
                // module count differs from it, e.g. when it goes from 1 to 2 after a new scan
                // result.
                if (Persister.instance.availableBluetoothModules.Count != Persister.instance._prevBLEDevicesCount)
                {
                    Debug.Log("BDL - Update() -- Available BLE Modules: " + Persister.instance.availableBluetoothModules.Count + " PrevCount: " + Persister.instance._prevBLEDevicesCount);

                    Persister.instance._prevBLEDevicesCount = Persister.instance.availableBluetoothModules.Count;
                    DeviceCountNro.text = Persister.instance._prevBLEDevicesCount.ToString();

                    // Rebuilding from the display names drops the USB entry; show() adds it back
                    // when USB is detected.
                    DevicesList.ClearOptions();
                    DevicesList.AddOptions(Persister.instance.availableBluetoothModulesFancyNames);

                    //------------------------------------------
                    // Show Devices Dropdown List IF autoconnect isn't active.
                    //------------------------------------------
                    if (!_autoconnect)
                    {
                        //------------------------------------------
                        // Bluetooth Devices List Options for user selection ONLY.
                        //------------------------------------------
                        Debug.Log("BDL - Update() -- _autoconnect = false");

                        show();

                        // Sets the toggle from the remembered device: on if the selected module is
                        // the remembered one, or if USB is remembered; otherwise off.
                        if (Persister.instance.availableBluetoothModules.Contains(_rememberedDevice))
                        {
                            if (Persister.instance.availableBluetoothModules.ToArray()[DevicesList.value] == _rememberedDevice)
                            {
                                AutoconnectToggle.SetIsOnWithoutNotify(true);
                            }
                            else
                            {
                                AutoconnectToggle.SetIsOnWithoutNotify(false);
                            }
                        }
                        else if (_USBPortListName == _rememberedDevice)
                        {
                            AutoconnectToggle.SetIsOnWithoutNotify(true);
                        }
                        else
                        {
                            AutoconnectToggle.SetIsOnWithoutNotify(false);
                        }
                    }
                    else
                    {
                        //-----------------------------------------
                        // Bluetooth Devices Autoselection for sw. connection.
                        //-----------------------------------------
                        Debug.Log("BDL - Update() -- _autoconnect = true");
                        //-----------------------------------------
                        // Uncheck AutoconnectToggle value
                        //-----------------------------------------
                        AutoconnectToggle.SetIsOnWithoutNotify(false);

                        // Show Dropdown List
                        ContainerBox.gameObject.SetActive(true);

                        //------------------------------------------
                        // For Bluetooth: If current device was found AND was previously selected: autoconnect it.
                        //------------------------------------------
                        if (Persister.instance.availableBluetoothModules.Contains(_rememberedDevice))
                        {
                            //------------------------------------------
                            // Get the Dropdown Options Index of the _rememberedDevice string
                            //------------------------------------------
                            int selIndex = 0;
                            // Finds the remembered module's position, which is also its address
                            // index in BluetoothManager. Example: modules ["A","B"] with "B"
                            // remembered gives selIndex 1.
                            for (selIndex = 0; selIndex < DevicesList.options.Count; selIndex++)
                            {
                                if (Persister.instance.availableBluetoothModules.ToArray()[selIndex] == _rememberedDevice)
                                {
                                    break;
                                }
                            }
                            //------------------------------------------
                            // Check the [DevicesList.options], IF the Selected Index is equal to the _rememberedDevice Index.
                            //------------------------------------------
                            Debug.Log("BDL-Recognized device: " + _rememberedDevice + " List id: " + selIndex);
                            if (selIndex == DevicesList.value)
                            {
                                AutoconnectToggle.SetIsOnWithoutNotify(true);
                            }

                            _connectUSBPort = false;
                            ContainerBox.gameObject.SetActive(false);
                            // Connects without user input; the box is hidden first and the wait
                            // message stays up until a closing coroutine or another caller hides
                            // it.
                            BluetoothManager.instance.connectToPeripheral(selIndex); // Autoconnect!!!!

                            _pleaseWaitMessage.Show(JsonController.GetText(TextID.dont_close_app, "Please wait and don't close the app..."));
                        }
                        else if (_USBPortListName == _rememberedDevice)
                        {
                            Debug.Log("BDL-Recognized USB device: " + _rememberedDevice);
                            AutoconnectToggle.SetIsOnWithoutNotify(true);
                            _connectUSBPort = true;
                            // USB is claimed only if it is detected; the box is hidden either way,
                            // and _autoconnect stays true.
                            if (USB_FTDI.instance.wasDetected())
                            {
                                USB_FTDI.instance._wasSelected = true;
                                CommManager.currentState = CommManager.States.WaitingForHWAlive;
                                HeaderPanel.mustUpdateToolsMenu = true;
                            }

                            ContainerBox.gameObject.SetActive(false);
                        }
                    }
                }
            }
            else
            {
                //-----------------------------------------
                // No Detected Devices
                //-----------------------------------------
                if (BluetoothManager.instance._BluetoothScaning && _firstTimeCoroutine)
                {
                    // No device reported yet while scanning: the wait message is shown and an
                    // 8-second check is started once.
                    _pleaseWaitMessage.Show(JsonController.GetText(TextID.please_wait_scan_bluetooth_devices, "Please wait while Bluetooth devices are scanned..."));
                    _firstTimeCoroutine = false;
                    StartCoroutine(checkBluetoothScanning_coroutine(8));
                }
            }
        }
    }

    /// <summary>
    /// After the wait, the message is hidden. If the scan flag is still set, no device reached the
    /// first scan callback, which clears that flag. Bluetooth is then given up and, if USB was
    /// detected, the comm manager moves to waiting for the hardware on USB.
    /// </summary>
    private IEnumerator checkBluetoothScanning_coroutine(byte _time)
    {
        Debug.Log("Running checkBluetoothScanning_coroutine...");
        yield return new WaitForSeconds(_time); //Time in seconds

        _pleaseWaitMessage.Hide();

        if (BluetoothManager.instance._BluetoothScaning)
        {
            BluetoothManager.instance._BluetoothScaning = false;
            BluetoothManager.instance._wasSelected = false;
            if (USB_FTDI.instance.wasDetected())
            {
                USB_FTDI.instance._wasSelected = true;
                CommManager.currentState = CommManager.States.WaitingForHWAlive;
                HeaderPanel.mustUpdateToolsMenu = true;
            }
        }
    }

    /// <summary>
    /// Called from the USB branch of OK. It first sets the selection flags from _connectUSBPort,
    /// then closes any Bluetooth link and re-arms scanning. After that it either asks USB to
    /// reconnect or, when USB is already connected, moves straight to waiting for the hardware. The
    /// wait message is hidden in both cases.
    /// </summary>
    private IEnumerator closingBluetoothConnection_coroutine(byte _time)
    {
        Debug.Log("Running closingBluetoothConnection_coroutine...");
        yield return new WaitForSeconds(_time); //Time in seconds

        //-----------------------------------------
        // Set Comm Manager
        //-----------------------------------------
        USB_FTDI.instance._wasSelected = _connectUSBPort;
        BluetoothManager.instance._wasSelected = !_connectUSBPort;

        if (BluetoothManager.instance.isConnected())
        {
            BluetoothManager.instance.closeHWConnection();
            // Setting the scan flag and _firstTimeCoroutine again lets Update show the scan wait
            // and its timeout once more.
            BluetoothManager.instance._BluetoothScaning = true;
            _firstTimeCoroutine = true;
        }

        
        if (!USB_FTDI.instance.isConnected())
        {
            USB_FTDI.instance.reconnectHardware(true);
        }
        else
        {
            CommManager.currentState = CommManager.States.WaitingForHWAlive;
            HeaderPanel.mustUpdateToolsMenu = true;
        }
        hideMessageBox();
    }

    /// <summary>
    /// Called for the Bluetooth branch of OK. Bluetooth is marked as selected, the manager is asked
    /// to re-initialize, and it connects to the address at the dropdown's current index.
    /// </summary>
    private IEnumerator closingUSBConnection_coroutine(byte _time)
    {
        Debug.Log("Running closingUSBConnection_coroutine...");
        yield return new WaitForSeconds(_time); //Time in seconds

        //-----------------------------------------
        // Set Comm Manager
        //-----------------------------------------
        USB_FTDI.instance._wasSelected = _connectUSBPort;
        BluetoothManager.instance._wasSelected = !_connectUSBPort;

        if (!BluetoothManager.instance.isConnected())
        {
            Debug.Log("BDL - connectToPeripheral(" + DevicesList.value + ")");
            BluetoothManager.instance.mustReconnectBluetoothInterface(true);
            BluetoothManager.instance.connectToPeripheral(DevicesList.value);
        }
    }

    /// <summary>
    /// Shows the panel for manual choice and turns autoconnect off for the rest of this object's
    /// life. It rebuilds the options so that the USB entry appears last exactly once when USB is
    /// detected. Example: 2 modules and 2 options get a third "USB Port" option, and the count
    /// reads 3. Finally it sets the toggle for the selected entry.
    /// </summary>
    public void show()
    {
        Debug.Log("BDL - Show() called!");

        _autoconnect = false;

        AutoconnectToggle.interactable = true;
        ContainerBox.gameObject.SetActive(true);

        if (!BluetoothManager.instance.wasDetected())
        {
            // Without Bluetooth modules any old options are dropped, so only a USB entry can
            // follow.
            DevicesList.ClearOptions(); // Because maybe the USB device was plugged while a BLE device was detected...
        }

        if (USB_FTDI.instance.wasDetected())
        {
            // The USB entry is added only when the options do not already outnumber the modules,
            // which stops a second "USB Port" entry.
            if (DevicesList.options.Count <= Persister.instance.availableBluetoothModules.Count)
            {
                DevicesList.AddOptions(new List<string> { _USBPortListName }); // If "USB" string already exists, don't add anything else...
            }

            DeviceCountNro.text = (Persister.instance._prevBLEDevicesCount + 1).ToString();
        }
        else
        {
            // USB absent: the list is rebuilt from the Bluetooth display names alone, which drops
            // any stale USB entry.
            DeviceCountNro.text = Persister.instance._prevBLEDevicesCount.ToString();
            DevicesList.ClearOptions();
            if (BluetoothManager.instance.wasDetected())// Because if the USB is plugged AFTER the BLE device, the USB string will be added inside _prevBLEDevicesCount++...
            {
                DevicesList.AddOptions(Persister.instance.availableBluetoothModulesFancyNames);
            }
        }

        //---------------------------
        // Checks the remembered device
        //---------------------------
        if ((DevicesList.options.Count > Persister.instance.availableBluetoothModules.Count)
             && (DevicesList.value == (DevicesList.options.Count - 1)))
        {
            if(_rememberedDevice == _USBPortListName)
            {
                AutoconnectToggle.SetIsOnWithoutNotify(true);
            }
            else
            {
                AutoconnectToggle.SetIsOnWithoutNotify(false);
            }
        }
        // Any non-USB index maps straight into the module list; an empty list leaves the toggle.
        else if (DevicesList.value < Persister.instance.availableBluetoothModules.Count)
        {
            if (_rememberedDevice == Persister.instance.availableBluetoothModules.ToArray()[DevicesList.value])
            {
                AutoconnectToggle.SetIsOnWithoutNotify(true);
            }
            else
            {
                AutoconnectToggle.SetIsOnWithoutNotify(false);
            }
        }
    }

    /// <summary>
    /// Static entry point that hides the shared wait message on the most recently created box.
    /// </summary>
    public static void hideMessageBox()
    {
        _pleaseWaitMessage.Hide();
    }
}
