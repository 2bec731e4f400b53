using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Singleton that talks to the processor over the link in use (Bluetooth when it was selected and
/// is connected, otherwise the USB port). It runs the hardware-alive handshake, reads the unit,
/// polls its status and watches for a lost connection.
///
/// Requests it sends (besides the writes of the panels):
///   [49]            hello: the unit answers alive (sendResetHardwareCmd)
///   [50]            read info            [51] read PIN
///   [1] / [1, k]    read the live parameters / those of stored preset k (commandMajor.readCommand)
///   [52, ch]        read status, with the RTA of output channel ch
///   [43, on]        all-pass filter settings enabled (setAPFSettingsStatus)
/// Every request and write gets one answer frame; byte 0 of its payload says what it is:
///   [0xF0, cmd]     ACK, cmd was applied           [0xF1, cmd, reason]  NAK (1 unknown command,
///                                                  2 bad length, 3 bad value, 4 bad checksum)
///   [49, 1]         hardware alive
///   [50, n, product, n, firmware version, BT module present, n, BT module version,
///    ADS Maestro present, auto-connect, all-pass settings enabled, preset, 4 x 24-byte names]
///                   (n: length of the ASCII text after it; flags 0/1)
///   [51, 24 bytes]  the PIN, zero-padded
///   [1, which, (n, write payload) ...]  every parameter (which: 0xFF live, or the preset index),
///                   each as the write command that sets it
///   [52, preset, clip pin (1 no clip, 0 clipping), n, (AccuBass LED, level left, level right) x n,
///    30 input RTA levels, output channel, 30 output RTA levels]
/// </summary>
public class CommManager : MonoBehaviour
{
    public enum States
    {
        Off,
        Idle,
        WaitingForHWAlive,
        ReadingHWInfo,
        ReadingParameters,
        Online,
        WaitingForAWSService
    }

    public class UpdateInProgress
    {
        public float timeout;
        public bool showMessage;
    }

    private const byte cmdAPFSettings = 43;
    private const byte cmdHello = 49;
    private const byte cmdReadInfo = 50;
    private const byte cmdReadPIN = 51;
    private const byte cmdReadStatus = 52;
    private const byte cmdResetHW = 15;
    private const byte cmdRecallPreset = 19;
    private const byte replyAck = 0xF0;
    private const byte replyNak = 0xF1;
    private const byte liveParameters = 0xFF;

    private const float cHelloRetryTime = 1f;
    private const float cRequestRetryTime = 2f;
    private const float cStatusPollTime = 0.1f;
    private const float cAckWaitTime = 1f;
    private const float cCommTimeout = 3f;

    /// <summary>
    /// ADS Maestro routing code of each routing dropdown entry (StaticVars.ADS_OUT_*).
    /// </summary>
    private static readonly byte[] ADSRoutingCodes = {
        StaticVars.ADS_ROUTE_CHANNEL_NOT_USED, StaticVars.ADS_ROUTE_FL_FRONT_FULL_RANGE, StaticVars.ADS_ROUTE_FR_FRONT_FULL_RANGE,
        StaticVars.ADS_ROUTE_FL_FRONT_TWEETER, StaticVars.ADS_ROUTE_FR_FRONT_TWEETER, StaticVars.ADS_ROUTE_FL_FRONT_MID,
        StaticVars.ADS_ROUTE_FR_FRONT_MID, StaticVars.ADS_ROUTE_FL_FRONT_MID_HI, StaticVars.ADS_ROUTE_FR_FRONT_MID_HI,
        StaticVars.ADS_ROUTE_FL_FRONT_WOOFER, StaticVars.ADS_ROUTE_FR_FRONT_WOOFER, StaticVars.ADS_ROUTE_RL_FRONT_FULL_RANGE,
        StaticVars.ADS_ROUTE_RR_FRONT_FULL_RANGE, StaticVars.ADS_ROUTE_RL_FRONT_TWEETER, StaticVars.ADS_ROUTE_RR_FRONT_TWEETER,
        StaticVars.ADS_ROUTE_RL_FRONT_WOOFER, StaticVars.ADS_ROUTE_RR_FRONT_WOOFER, StaticVars.ADS_ROUTE_CENTER_FRONT_FULL_RANGE,
        StaticVars.ADS_ROUTE_CENTER_FRONT_TWEETER, StaticVars.ADS_ROUTE_CENTER_FRONT_WOOFER, StaticVars.ADS_ROUTE_SUB_WOOFER,
        StaticVars.ADS_ROUTE_LEFT_SUB_WOOFER, StaticVars.ADS_ROUTE_RIGHT_SUB_WOOFER };

    private static CommManager _instance;
    public static CommManager instance {
        get { return _instance; }
    }

    /// <summary>
    /// Shown when the unit runs older firmware than an image bundled for its product.
    /// </summary>
    public FWAutoUpdateModifier firmwareAutoUpdatePanel;

    public static States currentState = States.Off;
    /// <summary>
    /// USB is scanned from the start; USB_FTDI clears this once it finds the port.
    /// </summary>
    public static bool mustReconnectHardware = true;
    public static bool wasLastCmdReceivedSuccessfully = true;
    public static bool mustCheckCommTimeOut = false;
    public static bool firmwareUpgradeMode = false;
    public static bool BC127UpgradeMode = false;
    public static bool _runFirmwareAutoUpdate = false;
    public static UpdateInProgress updateInProgress = new UpdateInProgress();

    private static float _lastRxTime;
    private static bool _hardwareWentOffline = false;
    private static bool _reconnectingAfterLoss = false;
    private static bool _firmwareAutoUpdateChecked = false;
    private static byte[] _pendingRequest;
    private static float _requestTimer;
    private static float _pollTimer;
    private static byte _cmdWaitingForAck;
    private static float _ackWaitStart;
    private static int _rtaOutputChannel;
    private static byte[] _currentPresetDump;
    private static byte[] _reportedLevels = new byte[0];
    private static bool _pleaseWaitShown = false;

    void Awake()
    {
        // If there is not already an instance of CommManager, set it to this.
        if (_instance == null) {
            _instance = this;

            //Sets this to not be destroyed when reloading scene.
            DontDestroyOnLoad(this.gameObject);
        }
        //If an instance already exists, destroy whatever this object is to enforce the singleton.
        else {
            Destroy(this);
        }
    }

    void Update()
    {
        updateInProgressTimeout();

        if (Persister.instance == null || firmwareUpgradeMode || BC127UpgradeMode)
        {
            return;
        }

        // An ACK that never comes does not block the senders that wait for one.
        if (!wasLastCmdReceivedSuccessfully && Time.time - _ackWaitStart > cAckWaitTime)
        {
            wasLastCmdReceivedSuccessfully = true;
        }

        if (currentState == States.Off || currentState == States.Idle || currentState == States.WaitingForAWSService)
        {
            _pendingRequest = null;
        }
        else if (_pendingRequest != null)
        {
            _requestTimer -= Time.deltaTime;
            if (_requestTimer <= 0)
            {
                request(_pendingRequest);
            }
        }
        else if (currentState == States.WaitingForHWAlive)
        {
            if (isLinkConnected())
            {
                request(new byte[] { cmdHello });
                _requestTimer = cHelloRetryTime;
            }
        }
        else if (currentState == States.Online)
        {
            _pollTimer -= Time.deltaTime;
            if (_pollTimer <= 0)
            {
                _pollTimer = cStatusPollTime;
                request(new byte[] { cmdReadStatus, (byte)rtaOutputChannel() });
            }
        }

        if (mustCheckCommTimeOut && Persister.instance.hardwareIsAlive && Time.time - _lastRxTime > cCommTimeout)
        {
            hardwareWentOffline();
        }
    }

    /// <summary>
    /// Counts down the update flagged by MemoriesModifier.avoid_memParamChanged_SetTrue, with the
    /// please-wait message if asked, and ends it by clearing BaseChannelModifier.updateInProgress.
    /// </summary>
    private static void updateInProgressTimeout()
    {
        if (updateInProgress.timeout <= 0)
        {
            return;
        }

        if (updateInProgress.showMessage && !_pleaseWaitShown && HeaderPanel.pleaseWaitMessage != null)
        {
            HeaderPanel.pleaseWaitMessage.Show(JsonController.GetText(TextID.dont_close_app, "Please wait and don't close the app..."), "", "");
            _pleaseWaitShown = true;
        }

        updateInProgress.timeout -= Time.deltaTime;
        if (updateInProgress.timeout <= 0)
        {
            updateInProgress.timeout = 0;
            updateInProgress.showMessage = false;
            BaseChannelModifier.updateInProgress = false;

            if (_pleaseWaitShown && HeaderPanel.pleaseWaitMessage != null && !Persister.instance.sendingLoadedFileToHW)
            {
                HeaderPanel.pleaseWaitMessage.Hide();
            }
            _pleaseWaitShown = false;
        }
    }

    private static bool isBluetoothInUse()
    {
        return BluetoothManager.instance != null && BluetoothManager.instance.wasSelected() && BluetoothManager.instance.isConnected();
    }

    private static bool isLinkConnected()
    {
        return isBluetoothInUse() || (USB_FTDI.instance != null && USB_FTDI.instance.isConnected());
    }

    public static void sendDataToHardware(byte[] data)
    {
        sendDataToHardware(data, false);
    }

    /// <summary>
    /// With mustWaitForResponse, wasLastCmdReceivedSuccessfully stays false until the unit
    /// acknowledges this command (or a second has passed).
    /// </summary>
    public static void sendDataToHardware(byte[] data, bool mustWaitForResponse)
    {
        if (mustWaitForResponse)
        {
            wasLastCmdReceivedSuccessfully = false;
            _cmdWaitingForAck = data[0];
            _ackWaitStart = Time.time;
        }

        if (isBluetoothInUse())
        {
            BluetoothManager.instance.sendDataToHardware(data);
        }
        else if (USB_FTDI.instance != null && USB_FTDI.instance.isConnected())
        {
            USB_FTDI.instance.sendDataToHardware(data);
        }
    }

    /// <summary>
    /// Sends a request and keeps it, so it is sent again if its answer does not come in time.
    /// </summary>
    private static void request(byte[] payload)
    {
        _pendingRequest = payload;
        _requestTimer = cRequestRetryTime;
        sendDataToHardware(payload);
    }

    /// <summary>
    /// Sent when a link comes up; the unit answers alive.
    /// </summary>
    public static void sendResetHardwareCmd()
    {
        sendDataToHardware(new byte[] { cmdHello });
    }

    public static void getPINFromHW()
    {
        sendDataToHardware(new byte[] { cmdReadPIN });
    }

    public static void setAPFSettingsStatus(bool enabled)
    {
        sendDataToHardware(new byte[] { cmdAPFSettings, Convert.ToByte(enabled) });
    }

    public static void setCheckCommTimeout(bool state)
    {
        mustCheckCommTimeOut = state;
        _lastRxTime = Time.time;
    }

    /// <summary>
    /// True once after a lost connection, so HeaderPanel shows its notice once per loss.
    /// </summary>
    public static bool didHardwareGoOffline()
    {
        bool wentOffline = _hardwareWentOffline;
        _hardwareWentOffline = false;
        return wentOffline;
    }

    /// <summary>
    /// The cloud service that receives the installation reports and the uploaded logs: the URL in
    /// the DSP_CLOUD_URL setting, else the vendor's host.
    /// </summary>
    private const string cCloudURLSetting = "DSP_CLOUD_URL";
    private const string cDefaultCloudURL = "https://cloud.dsp-vendor.example/";
    private static readonly System.Net.Http.HttpClient cloudClient = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(30) };

    private static string cloudURL()
    {
        return Environment.GetEnvironmentVariable(cCloudURLSetting) ?? cDefaultCloudURL;
    }

    /// <summary>
    /// Reports a firmware installation (type 1; reason 0 failed, 2 auto-update, 3 from a file) to
    /// the cloud service, which mails it. Sent in the background; the result is only logged.
    /// </summary>
    public static void sendNewInstallationEMail(int type, int reason, string product)
    {
        Debug.Log("sendNewInstallationEMail(" + type + ", " + reason + ", " + product + "): firmware " + Persister.instance.hardwareFirmwareVersion + ", serial " + Persister.instance.HWSerialNumber);

        string report = "type=" + type + "\nreason=" + reason + "\nproduct=" + product
            + "\napp version=" + Persister.instance.version
            + "\nfirmware=" + Persister.instance.hardwareFirmwareVersion
            + "\nserial=" + Persister.instance.HWSerialNumber
            + "\nprevious firmware=" + PlayerPrefs.GetString("previous_FW_version", "")
            + "\nnew firmware=" + PlayerPrefs.GetString("current_FW_version", "") + "\n";
        System.Threading.Tasks.Task send = sendToCloud(new[] { cloudURL() + "email" }, new[] { Encoding.UTF8.GetBytes(report) });
        _instance.StartCoroutine(waitForCloud(send, "sendNewInstallationEMail", null));
    }

    /// <summary>
    /// Uploads every file of the log folder (the session logs and bugReportForm.txt) to the cloud
    /// service. The state is WaitingForAWSService until the upload ends, then the one it left.
    /// </summary>
    public static void UploadFilesToAWS()
    {
        Debug.Log("UploadFilesToAWS(): session logs and bug report form of " + Persister.instance.appDestinationFolder);

        States stateBefore = currentState;
        currentState = States.WaitingForAWSService;

        // The files are read here, in the frame, so that no log line is appended while they are read.
        string[] files = Directory.GetFiles(Persister.instance.appDestinationFolder + "/DMSmartLogs");
        string folderURL = cloudURL() + "logs/" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "/";
        string[] urls = new string[files.Length];
        byte[][] contents = new byte[files.Length][];
        for (int i = 0; i < files.Length; i++)
        {
            urls[i] = folderURL + Path.GetFileName(files[i]);
            contents[i] = File.ReadAllBytes(files[i]);
        }

        System.Threading.Tasks.Task upload = sendToCloud(urls, contents);
        _instance.StartCoroutine(waitForCloud(upload, "UploadFilesToAWS", () => currentState = stateBefore));
    }

    private static async System.Threading.Tasks.Task sendToCloud(string[] urls, byte[][] contents)
    {
        for (int i = 0; i < urls.Length; i++)
        {
            using (System.Net.Http.HttpResponseMessage response = await cloudClient.PutAsync(urls[i], new System.Net.Http.ByteArrayContent(contents[i])))
            {
                response.EnsureSuccessStatusCode();
            }
        }
    }

    private static System.Collections.IEnumerator waitForCloud(System.Threading.Tasks.Task task, string what, Action done)
    {
        yield return new WaitUntil(() => task.IsCompleted);
        if (task.IsFaulted)
        {
            Debug.Log(what + ": the cloud service failed: " + task.Exception.GetBaseException().Message);
        }
        else
        {
            Debug.Log(what + ": the cloud service received it");
        }
        if (done != null)
        {
            done();
        }
    }

    /// <summary>
    /// No answer for cCommTimeout seconds: the hardware is offline. USB is closed and, after the
    /// user confirms HeaderPanel's message, scanned again; a Bluetooth link is closed and can be
    /// chosen again from the device list.
    /// </summary>
    private static void hardwareWentOffline()
    {
        Debug.Log("CommManager >> hardware went offline!");

        Persister.instance.hardwareIsAlive = false;
        _hardwareWentOffline = true;
        _reconnectingAfterLoss = true;
        mustCheckCommTimeOut = false;
        _pendingRequest = null;
        currentState = States.Idle;

        for (int i = 0; i < Persister.instance.accubassLEDStatus.Length; i++)
        {
            Persister.instance.accubassLEDStatus[i] = false;
        }

        if (isBluetoothInUse())
        {
            BluetoothManager.instance.closeHWConnection();
        }
        else if (USB_FTDI.instance != null && USB_FTDI.instance.isConnected())
        {
            USB_FTDI.instance.closeHWConnection();
        }

        HeaderPanel.mustUpdateToolsMenu = true;
    }

    /// <summary>
    /// Unframed by USB_FTDI or BluetoothManager; length counts the payload and its checksum byte.
    /// </summary>
    public static void processCmd(int length, List<byte> data)
    {
        if (length < 2 || Persister.instance == null)
        {
            return;
        }

        byte[] reply = data.GetRange(0, length - 1).ToArray();
        _lastRxTime = Time.time;

        // Only the answer to the pending request moves the reading on, so an answer to a request
        // sent twice is not taken for the next step.
        bool answered = _pendingRequest != null && reply[0] == _pendingRequest[0]
            && (reply[0] != (byte)commandMajor.readCommand || reply.Length < 2
                || reply[1] == (_pendingRequest.Length > 1 ? _pendingRequest[1] : liveParameters));
        if (answered)
        {
            _pendingRequest = null;
        }

        try
        {
            switch (reply[0])
            {
                case replyAck:
                    if (reply.Length > 1 && reply[1] == _cmdWaitingForAck)
                    {
                        wasLastCmdReceivedSuccessfully = true;
                    }
                    // After a reset or a preset recall the unit holds other parameters: read them.
                    if (reply.Length > 1 && (reply[1] == cmdResetHW || reply[1] == cmdRecallPreset) && Persister.instance.hardwareIsAlive)
                    {
                        startReading();
                    }
                    break;

                case replyNak:
                    Debug.Log("CommManager >> command " + (reply.Length > 1 ? reply[1].ToString() : "?") + " refused, reason " + (reply.Length > 2 ? reply[2].ToString() : "?"));
                    break;

                case cmdHello:
                    if (currentState == States.WaitingForHWAlive)
                    {
                        hardwareIsAlive();
                    }
                    break;

                case cmdReadInfo:
                    readInfo(reply);
                    if (answered && currentState == States.ReadingHWInfo)
                    {
                        request(new byte[] { cmdReadPIN });
                    }
                    break;

                case cmdReadPIN:
                    Persister.instance.hardwarePIN = readText(reply, 1, 24);
                    if (answered && currentState == States.ReadingHWInfo)
                    {
                        readPINDone();
                    }
                    break;

                case (byte)commandMajor.readCommand:
                    readParameters(reply, answered);
                    break;

                case cmdReadStatus:
                    readStatus(reply);
                    break;
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("CommManager >> bad reply " + reply[0] + ": " + e.Message);
        }
    }

    private static void hardwareIsAlive()
    {
        Debug.Log("CommManager >> hardware is alive!");

        Persister.instance.hardwareIsAlive = true;
        Persister.instance.mustUpdateToolsMenu = true;
        _hardwareWentOffline = false;
        HeaderPanel.mustShowHardwareOfflineMessage = true;
        HeaderPanel.mustUpdateToolsMenu = true;
        setCheckCommTimeout(true);
        BluetoothDeviceList.hideMessageBox();

        startReading();
    }

    private static void startReading()
    {
        currentState = States.ReadingHWInfo;
        MemoriesModifier.avoid_memParamChanged_SetTrue(3f, true);
        request(new byte[] { cmdReadInfo });
    }

    /// <summary>
    /// After a lost connection, unsaved edits (recallAfterLostConnection) are sent back to the
    /// unit; otherwise the unit recalls its current preset and everything is read again.
    /// </summary>
    private static void readPINDone()
    {
        if (_reconnectingAfterLoss)
        {
            _reconnectingAfterLoss = false;

            if (Persister.instance.recallAfterLostConnection)
            {
                MemoriesModifier.sendPresetNumberToHW((byte)MemoriesModifier.currentPreset, false);
                Persister.instance.StartCoroutine("sendLoadedFileToHWCoroutine");
                readingDone();
                return;
            }

            MemoriesModifier.sendRecallPresetToHW(); // its ACK starts the reading again
            return;
        }

        currentState = States.ReadingParameters;
        request(new byte[] { (byte)commandMajor.readCommand, 0 });
    }

    private static void readInfo(byte[] r)
    {
        int i = 1;
        string product = readCounted(r, ref i);
        Persister.instance.hardwareFirmwareVersion = readCounted(r, ref i);
        Persister.instance.isBC127Connected = r[i++] != 0;
        Persister.instance.BC127FWVersion = readCounted(r, ref i);
        Persister.instance.isADSMaestroHWOnline = r[i++] != 0;
        Persister.instance.streamAutoconnect = r[i++] != 0;
        Persister.instance.isAPFSettingsEnable = r[i++] != 0;
        Persister.instance.presetFromHW = r[i++];
        HeaderPanel.mustUpdateToolsMenu = true;

        // The product dropdown shrinks to the unit's product.
        Persister.instance.hardwareProduct = product;
        int productIdx = JSONReader.instance.devices.FindIndex((Device d) => d.name == product);
        if (productIdx >= 0)
        {
            bool otherProduct = Persister.instance.currentDevice == null || Persister.instance.currentDevice.name != product;
            HeaderPanel.ChangeProduct(productIdx, otherProduct);
        }
        else
        {
            Debug.LogWarning("CommManager >> unknown product: " + product);
        }

        // Read after the product change, whose default values would reset them.
        for (int m = 0; m < Memory.cMaxMemoryPresets; m++, i += 24)
        {
            string name = readText(r, i, 24);
            Persister.instance.memoriesNames[m] = (name != "") ? name : JsonController.GetText(TextID.memory_lowercase, "Memory") + " " + (m + 1);
        }
        MemoriesModifier.mustUpdateMemoriesNamesTextBoxes = true;
    }

    /// <summary>
    /// The four stored presets go into MemoriesModifier.memories, decoded on a scratch copy of
    /// the device; then the live parameters go into the current device.
    /// </summary>
    private static void readParameters(byte[] r, bool answered)
    {
        if (r.Length < 2)
        {
            return;
        }

        byte which = r[1];
        Persister persister = Persister.instance;

        if (which == liveParameters)
        {
            applyParameters(r, persister.currentDevice);

            // Live parameters that differ from the stored preset are unsaved changes.
            byte[] live = new byte[r.Length - 2];
            Array.Copy(r, 2, live, 0, live.Length);
            persister.memParamChanged = (_currentPresetDump != null) && !StructuralEquals(live, _currentPresetDump);
            if (answered)
            {
                readingDone();
            }
            return;
        }

        if (which < MemoriesModifier.memories.Count)
        {
            Device device = persister.currentDevice;
            ChLinking linking = MemoriesModifier.currentChLinking;
            Device scratch = JSONReader.instance.readSpecificDevice(persister.currentDeviceIndex);
            persister.setDeviceDefaultValues(scratch);
            persister.currentDevice = scratch;
            MemoriesModifier.currentChLinking = new ChLinking();

            applyParameters(r, scratch);
            MemoriesModifier.storePreset(which);

            persister.currentDevice = device;
            MemoriesModifier.currentChLinking = linking;
        }

        if (which == persister.presetFromHW)
        {
            _currentPresetDump = new byte[r.Length - 2];
            Array.Copy(r, 2, _currentPresetDump, 0, _currentPresetDump.Length);
        }

        if (answered && currentState == States.ReadingParameters)
        {
            if (which + 1 < Memory.cMaxMemoryPresets)
            {
                request(new byte[] { (byte)commandMajor.readCommand, (byte)(which + 1) });
            }
            else
            {
                InputGainModifier.getInputGainsFromHW();
                _pendingRequest = new byte[] { (byte)commandMajor.readCommand };
                _requestTimer = cRequestRetryTime;
            }
        }
    }

    private static bool StructuralEquals(byte[] a, byte[] b)
    {
        return ((System.Collections.IStructuralEquatable)a).Equals(b, System.Collections.StructuralComparisons.StructuralEqualityComparer);
    }

    private static void readingDone()
    {
        currentState = States.Online;
        _pollTimer = 0;
        ViewSelectorPanel.mustUpdateSelectedDevice = true;
        MemoriesModifier.mustUpdateMemoriesNamesTextBoxes = true;
        HeaderPanel.mustUpdateToolsMenu = true;
        // A box that the hold's timer shows stays up until the hold ends and the timer hides it.
        if (HeaderPanel.pleaseWaitMessage != null && !Persister.instance.sendingLoadedFileToHW && !_pleaseWaitShown)
        {
            HeaderPanel.pleaseWaitMessage.Hide();
        }

        recallSiteFileSavedBeforeFWUpdate();
        checkFirmwareAutoUpdate();
    }

    /// <summary>
    /// FWBinaryManager asks for the site file saved before a firmware update to be loaded (and so
    /// sent to the unit) once it is back.
    /// </summary>
    private static void recallSiteFileSavedBeforeFWUpdate()
    {
        if (PlayerPrefs.GetInt("recallSiteFileSavedBeforeFWupdate", 0) != 1)
        {
            return;
        }

        PlayerPrefs.SetInt("recallSiteFileSavedBeforeFWupdate", 0);
        PlayerPrefs.Save();

        string path = PlayerPrefs.GetString("SiteFileSavedBeforeFWupdate", "");
        if (File.Exists(path))
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                Persister.instance.readXMLFile(fs);
                Persister.instance.currentFileName = path;
            }
        }
    }

    /// <summary>
    /// Offers the update once per run when an image "product_version.bin" in Resources is newer
    /// than the unit's firmware.
    /// </summary>
    private static void checkFirmwareAutoUpdate()
    {
        if (_firmwareAutoUpdateChecked || _instance == null || _instance.firmwareAutoUpdatePanel == null || !USB_FTDI.instance.wasSelected())
        {
            return;
        }
        _firmwareAutoUpdateChecked = true;

        string folder = Application.dataPath + "/Resources/";
        if (!Directory.Exists(folder))
        {
            return;
        }

        foreach (string file in Directory.GetFiles(folder, "*.bin"))
        {
            string name = Path.GetFileNameWithoutExtension(file);
            int sep = name.LastIndexOf('_');
            if (sep > 0 && name.Substring(0, name.IndexOf('_')) == Persister.instance.hardwareProduct
                && compareVersions(name.Substring(sep + 1), Persister.instance.hardwareFirmwareVersion) > 0)
            {
                _runFirmwareAutoUpdate = true;
                _instance.firmwareAutoUpdatePanel.Show();
                return;
            }
        }
    }

    /// <summary>
    /// Compares the numbers in two versions in turn: "v2.15" is newer than "v2.9".
    /// </summary>
    private static int compareVersions(string a, string b)
    {
        string[] x = a.Split(new[] { 'v', 'V', '.' }, StringSplitOptions.RemoveEmptyEntries);
        string[] y = b.Split(new[] { 'v', 'V', '.' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            int u = 0, w = 0;
            if (i < x.Length) int.TryParse(x[i], out u);
            if (i < y.Length) int.TryParse(y[i], out w);
            if (u != w) return u.CompareTo(w);
        }
        return 0;
    }

    private static void readStatus(byte[] r)
    {
        Persister persister = Persister.instance;
        int i = 1;
        persister.presetFromHW = r[i++];
        persister.milcClicpStatus = r[i++] != 0;
        int outputs = r[i++];
        List<OutputChannel> channels = persister.currentDevice.outputChannels;
        byte[] previousLevels = _reportedLevels;
        _reportedLevels = new byte[2 * outputs];

        for (int ch = 0; ch < outputs; ch++, i += 3)
        {
            if (ch < persister.accubassLEDStatus.Length)
            {
                persister.accubassLEDStatus[ch] = r[i] != 0;
            }

            // Levels turned on the remote (ACR3) follow the unit when it reports a change of them.
            _reportedLevels[2 * ch] = r[i + 1];
            _reportedLevels[2 * ch + 1] = r[i + 2];
            if (ch < channels.Count && channels[ch].ACR3LevelOn && persister.hardwareIsAlive && previousLevels.Length == _reportedLevels.Length
                && (r[i + 1] != previousLevels[2 * ch] || r[i + 2] != previousLevels[2 * ch + 1]))
            {
                channels[ch].levelLeft = decodeByte(r[i + 1], StaticVars.OUTCH_LEVEL_MAX, StaticVars.OUTCH_LEVEL_MIN, levelByte);
                channels[ch].levelRight = decodeByte(r[i + 2], StaticVars.OUTCH_LEVEL_MAX, StaticVars.OUTCH_LEVEL_MIN, levelByte);
                SummingModifier.updateLevelFromACR3 = true;
            }
        }

        Array.Copy(r, i, persister.inputRTA.rtaData, 0, persister.inputRTA.rtaData.Length);
        i += persister.inputRTA.rtaData.Length;
        if (r[i++] == _rtaOutputChannel)
        {
            Array.Copy(r, i, persister.outputRTA.rtaData, 0, persister.outputRTA.rtaData.Length);
        }
    }

    /// <summary>
    /// The output channel whose EQ is on screen, else the last one shown.
    /// </summary>
    private static int rtaOutputChannel()
    {
        EQBaseController eq = FindObjectOfType<EQBaseController>();
        if (eq != null && eq.channel != null)
        {
            _rtaOutputChannel = eq.channel.chNumber;
        }
        return _rtaOutputChannel;
    }

    /// <summary>
    /// Each record is a write command as the panels send it; it sets what that write sets.
    /// </summary>
    private static void applyParameters(byte[] r, Device device)
    {
        for (int i = 2; i < r.Length && r[i] > 0; i += r[i] + 1)
        {
            byte[] p = new byte[r[i]];
            Array.Copy(r, i + 1, p, 0, p.Length);
            applyParameter(p, device);
        }
    }

    private static void applyParameter(byte[] p, Device device)
    {
        byte cmd = p[0];
        int ch = p.Length > 1 ? p[1] : 0;

        if (cmd == (byte)commandMajor.inputGainLevel || cmd == (byte)commandMinor.inputMute)
        {
            if (ch >= device.inputChannels.Count) return;
            InputChannel input = device.inputChannels[ch];
            if (cmd == (byte)commandMajor.inputGainLevel)
                input.inputGain = decodeByte(p[2], -20f, 12f, (float v) => (byte)(255d * ((v + 20f) / 32f)));
            else
                input.muteOn = p[2] != 0;
            return;
        }

        if (cmd == StaticVars.CMD_WRITE_CHANNEL_LINKING)
        {
            ChLinking linking = MemoriesModifier.currentChLinking;
            bool on = p[2] != 0;
            if (ch == StaticVars.LINK_12_34_INDEX) linking.link12_34 = on;
            else if (ch == StaticVars.LINK_56_78_INDEX) linking.link56_78 = on;
            else if (ch == StaticVars.LINK_9_10_INDEX) linking.link9_10 = on;
            else if (ch == StaticVars.LINK_34_56_INDEX) linking.link34_56 = on;
            else if (ch == StaticVars.LINK_7_8_INDEX) linking.link7_8 = on;
            return;
        }

        if (ch >= device.outputChannels.Count) return;
        OutputChannel o = device.outputChannels[ch];
        bool right = p.Length > 2 && p[2] == StaticVars.EQ_LINK_RIGHT;

        switch (cmd)
        {
            case StaticVars.CMD_WRITE_SUMMING_OUT_GAIN:
                o.levelLeft = decodeByte(p[2], StaticVars.OUTCH_LEVEL_MAX, StaticVars.OUTCH_LEVEL_MIN, levelByte);
                o.levelRight = decodeByte(p[3], StaticVars.OUTCH_LEVEL_MAX, StaticVars.OUTCH_LEVEL_MIN, levelByte);
                break;
            case StaticVars.CMD_WRITE_SUMMING_MUTE_LEFTRIGHT:
                o.muteOnLeft = p[2] != 0;
                o.muteOnRight = p[3] != 0;
                break;
            case StaticVars.CMD_WRITE_SUMMING_OUT_CONTROL:
                o.ACR3LevelOn = p[2] != 0;
                break;
            case StaticVars.CMD_WRITE_SUMMING_MONO:
                o.monoOn = p[2] != 0;
                break;
            case StaticVars.CMD_WRITE_OUT_CH_SUMMING:
                StringBuilder summing = new StringBuilder();
                for (int i = 0; i < device.inputChannels.Count; i++)
                {
                    summing.Append((i < 5 && p[2 + i] != 0) ? '1' : '0');
                }
                o.inputSummingChannels = summing.ToString();
                break;
            case StaticVars.CMD_WRITE_ADS_MAESTRO_OUTPUT_ROUTING:
                int entry = Array.IndexOf(ADSRoutingCodes, p[3]);
                if (entry >= 0)
                {
                    if (p[2] != 0) o.ADSOutputRoutingRight = (byte)entry;
                    else o.ADSOutputRoutingLeft = (byte)entry;
                }
                break;
            case 10:
                o.accubassThres = decodeByte(p[2], 0f, 1f, (float v) => (byte)(255d * v));
                break;
            case 11:
                o.accubassLevel = decodeByte(p[2], 0f, 1f, (float v) => (byte)(255d * v));
                break;
            case 23:
                o.accubassBypassOn = p[2] != 0;
                break;
            case (byte)CmdType.CmdType_setEQGains:
                for (int band = 0; band < StaticVars.EQ_PARAMS_IN_PRESET; band++)
                    (right ? o.EQValuesRight : o.EQValuesLeft)[band] = decodeByte(p[3 + band], -12f, 12f, eqByte);
                break;
            case (byte)CmdType.CmdType_setPEQGains:
                for (int band = 0; band < StaticVars.PEQ_PARAMS; band++)
                    (right ? o.PEQValuesRight : o.PEQValuesLeft)[band] = decodeByte(p[3 + band], -12f, 12f, eqByte);
                break;
            case (byte)CmdType.CmdType_setPEQFreqBlock:
                for (int band = 0; band < StaticVars.PEQ_PARAMS; band++)
                    (right ? o.PEQFrequencyRight : o.PEQFrequencyLeft)[band] = p[3 + 2 * band] | (p[4 + 2 * band] << 8);
                break;
            case (byte)CmdType.CmdType_setPEQQFilterBlock:
                for (int band = 0; band < StaticVars.PEQ_PARAMS; band++)
                    (right ? o.QValuesRight : o.QValuesLeft)[band] = decodeQ(p[3 + 2 * band] | (p[4 + 2 * band] << 8));
                break;
            case (byte)CmdType.CmdType_setEQBypass:
                o.EQBypass = p[2] != 0;
                break;
            case (byte)CmdType.CmdType_setEQType:
                EQObject.eqType = (EQObject.equalizerType)p[2];
                break;
            case (byte)commandMajor.xoverLowFreq:
                o.xoverLowFreq = (p[2] << 8) | p[3];
                break;
            case (byte)commandMajor.xoverHighFreq:
                o.xoverHighFreq = (p[2] << 8) | p[3];
                break;
            case (byte)commandMajor.xoverSlopes:
                o.xoverLowSlope = p[2];
                o.xoverHighSlope = p[3];
                break;
            case (byte)commandMajor.outputDelay:
                float delay = ((p[3] << 8) | p[4]) / 100f;
                if (p[2] == 1) o.rightDelay = delay;
                else if (o.isChMono) o.monoDelay = delay;
                else o.leftDelay = delay;
                break;
            case (byte)commandMinor.output180deg:
                if (p[2] == 1) o._180degOnRight = p[3] != 0;
                else o._180degOnLeft = p[3] != 0;
                break;
            case (byte)commandMajor.apfChannelState:
                o.APFChState = p[2];
                break;
            case (byte)commandMajor.apfFrequency:
                (p[2] == 1 ? o.APFFreqRight : o.APFFreqLeft)[p[3] & 1] = (p[4] << 8) | p[5];
                break;
            case (byte)commandMajor.apfQ:
                (p[2] == 1 ? o.APFQRight : o.APFQLeft)[p[3] & 1] = p[4] / 10f;
                break;
            case (byte)commandMajor.apfOrder:
                (p[2] == 1 ? o.APFOrderOptionRight : o.APFOrderOptionLeft)[p[3] & 1] = p[4];
                break;
        }
    }

    private static byte levelByte(float level)
    {
        return (byte)(255.0 * ((level - StaticVars.OUTCH_LEVEL_MAX) / -StaticVars.OUTCH_LEVEL_MAX));
    }

    private static byte eqByte(float gain)
    {
        return (byte)(255 * ((gain + 12) / 24));
    }

    /// <summary>
    /// The value a sender turned into b: the middle of the byte's range, put on a 0.5 (else 0.1,
    /// 0.01) step when such a value gives the same byte. E.g. EQ byte 127 gives 0 dB.
    /// </summary>
    private static float decodeByte(byte b, float min, float max, Func<float, byte> encode)
    {
        float mid = min + (b + 0.5f) / 255f * (max - min);
        foreach (float step in new[] { 0.5f, 0.1f, 0.01f })
        {
            float v = Mathf.Round(mid / step) * step;
            if (v >= min && v <= max && encode(v) == b)
            {
                return v;
            }
        }
        return Mathf.Clamp(mid, min, max);
    }

    private static float decodeQ(int q)
    {
        float mid = (q + 0.5f) / 65535f * 30f + 0.25f;
        float v = Mathf.Round(mid * 100f) / 100f;
        return ((ushort)(((v - 0.25f) / 30.0f) * 65535f) == q) ? v : mid;
    }

    private static string readCounted(byte[] r, ref int i)
    {
        int n = r[i++];
        string s = Encoding.ASCII.GetString(r, i, n);
        i += n;
        return s;
    }

    private static string readText(byte[] r, int from, int n)
    {
        int end = from;
        while (end < from + n && end < r.Length && r[end] != 0) end++;
        return Encoding.ASCII.GetString(r, from, end - from);
    }
}
