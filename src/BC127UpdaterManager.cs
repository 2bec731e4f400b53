/*
 * Uploads a firmware file to the AC-BT24 module over the USB link through a state machine that
 * Update advances by one step per frame. Other code sets dfuPath and dfuPacketsSize, moves state
 * to pingDevice, and sets the static received flags as replies arrive; this class only reads and
 * clears those flags. The file is opened and the module is told to enter firmware-update mode.
 * After that, each packet request is answered with one packet, and each packet acknowledgment
 * updates a progress message until no bytes remain. Success or failure ends in a message box whose
 * OK button leads to reconnecting the processor and returning to idle.
 */
using System.IO;
using UnityEngine;

public class BC127UpdaterManager : MonoBehaviour
{
    [HideInInspector]
    public static string dfuPath = "";

    [HideInInspector]
    public static bool receivedAck = false;
    /// <summary>
    /// Reply flags set from outside this class and polled by Update; each stays true until the
    /// matching check consumes it.
    /// </summary>
    public static bool receivedNak = false;
    public static bool receivedDFUModeAck = false;
    public static bool receivedDFUPacketRequest = false;
    public static bool receivedDFUPacketAck = false;
        
    /// <summary>
    /// Bytes per full packet; the final packet carries whatever remains.
    /// </summary>
    public static int dfuPacketsSize = 0;

    public static UpdateState state = UpdateState.idle;
	
    public enum UpdateState
	{
        idle,
        waitingTimeout,
        pingDevice,
        sendBinary,
        waitingForAck,
        finishedFWUpdate,
        reconnectToProcessor,
        gotErrors,
        putBC127onDFUmode,
        waitingForDFUModeAck,
        waitForDFUPacketRequest,
        waitForDFUPacketAck
    }

    public MessageBox messageBoxPrefab;
    private MessageBox genericMessageBox;

    /// <summary>
    /// Counts bytes read; a count of zero together with a DFUFileSize of zero marks a fresh
    /// transfer in putBC127onDFU.
    /// </summary>
    private int DFUFileReadPtr;
    private int DFUFileRemainingBytes;
    private int DFUFileSize;
    private int DFUFileSentBytes;
    /// <summary>
    /// Sum of all bytes read, written only to the log.
    /// </summary>
    private int DFUCheckSum;
    private float percentage;

    private BinaryReader dfuBinary;    
    /// <summary>
    /// While positive, the idle case counts it down by frame time; at zero or below, idle hides the
    /// message box on every frame.
    /// </summary>
    private float showMessageBoxTimeout;

void Start()
{
        // One message box is created here and reused by every state; it is parented to the root of
        // this object's hierarchy with its local layout kept.
        genericMessageBox = Instantiate(messageBoxPrefab);
        genericMessageBox.gameObject.transform.SetParent(this.transform.root, false);
}
	
    void Update()
    {
        switch (state)
        {
            case UpdateState.idle:
                if (showMessageBoxTimeout > 0)
                {
                    showMessageBoxTimeout -= Time.deltaTime;
                }
                else
                {
                    genericMessageBox.Hide();
                }
                break;

            case UpdateState.pingDevice:

                Debug.Log("Entered pingDevice...");
                // Comm timeout checks stay off for the whole upload and are turned back on in
                // reconnectToProcessor, which an error's OK also leads to.
                CommManager.setCheckCommTimeout(false);

                // openDFUFile returns false when a reader is already open, so the null check lets
                // the upload go on with the existing reader. openDFUFile sets state to idle, but
                // this case overwrites that.
                if (openDFUFile() || dfuBinary != null)
                {
                    Debug.Log("UpdateState.pingDevice: DFU file opened successfully!");

                    CommManager.BC127UpgradeMode = true;
                    CommManager.mustCheckCommTimeOut = false;

                    receivedAck = false;
                    receivedNak = false;

                    USB_FTDI.instance.flushFIFOs();

                    state = UpdateState.putBC127onDFUmode;
                }
                else
                {
                    Debug.LogError("UpdateState.pingDevice: DFU file was not properly opened.");
                    
                    state = UpdateState.gotErrors;
                }
                break;

            case UpdateState.putBC127onDFUmode :

                Debug.Log("Entered putBC127onDFUmode...");

                putBC127onDFU();

                state = UpdateState.waitingForDFUModeAck;
                break;

            case UpdateState.waitingForDFUModeAck:

                Debug.Log("Entered waitingForDFUModeAck...");

                // Polled every frame until either the mode acknowledgment or a NAK arrives.
                if (receivedDFUModeAck)
                {
                    receivedDFUModeAck = false;
                    state = UpdateState.waitForDFUPacketRequest;
                }

                else if (getNakState())
                {
                    state = UpdateState.gotErrors;
                }
                break;

            case UpdateState.waitForDFUPacketRequest:

                Debug.Log("Entered waitForDFUPacketRequest...");

                // No NAK check here, so the machine waits as long as it takes for the module to
                // ask for the next packet.
                if (receivedDFUPacketRequest)
                {
                    receivedDFUPacketRequest = false;
                    state = UpdateState.sendBinary;
                }
                break;

            case UpdateState.sendBinary:

                Debug.Log("Entered sendBinary...");

                sendDFUFile();

                state = UpdateState.waitForDFUPacketAck;
                break;

            case UpdateState.waitForDFUPacketAck:

                Debug.Log("Entered waitForDFUPacketAck...");

                if (getDFUAckState())
                {
                    // Progress is based on bytes already read: a 1000-byte file with 250 bytes
                    // left shows 75%.
                    percentage = (float)(DFUFileSize - DFUFileRemainingBytes) / DFUFileSize * 100;
                    genericMessageBox.Show(JsonController.GetText(TextID.wait_BC127_upgraded, "Please wait while AC-BT24 firmware is upgraded...\n\n") + percentage.ToString("0") + "%\n\nBytes sent " + DFUFileSentBytes.ToString() + " to " + DFUFileSize.ToString());

                    // The remaining byte count decides whether to wait for another request or to
                    // finish.
                    if (DFUFileRemainingBytes > 0)
                    {
                        state = UpdateState.waitForDFUPacketRequest;
                    }
                    else
                    {
                        state = UpdateState.finishedFWUpdate;
                    }
                }

                else if (getNakState())
                {
                    state = UpdateState.gotErrors;
                }
                break;

            case UpdateState.finishedFWUpdate:

                // The reader is closed on entry. The state then waits for one more acknowledgment
                // or a NAK before reporting, and it stays here after success until OK is pressed.
                if (dfuBinary != null)
                {
                    dfuBinary.Close();
                    dfuBinary = null;
                }

                if (getDFUAckState())
                {
                    genericMessageBox.Show(JsonController.GetText(TextID.BC127_updated_successfully, "AC-BT24 firmware was updated successfully!\n\nPlease, power cycle your hardware and restart the app in order to complete the process."), JsonController.GetText(TextID.ok, "OK"));
                    genericMessageBox.setLeftBtnDelegate(MessageSuccessOKButtonCallbak);

                }
                else if (getNakState())
                {
                    genericMessageBox.Show(JsonController.GetText(TextID.error_upgrading_BC127, "There was an error while upgrading the AC-BT24 firmware!"), JsonController.GetText(TextID.ok, "OK"));
                    genericMessageBox.setLeftBtnDelegate(MessageErrorOKButtonCallbak);

                    state = UpdateState.gotErrors;
                }                
                break;

            case UpdateState.reconnectToProcessor:
                
                // Restores comm timeout checks and leaves upgrade mode, then has CommManager
                // reconnect by waiting for the hardware to report alive.
                CommManager.setCheckCommTimeout(true);
                CommManager.BC127UpgradeMode = false;
                CommManager.mustReconnectHardware = true;
                CommManager.currentState = CommManager.States.WaitingForHWAlive;
                state = UpdateState.idle;
                break;

            case UpdateState.gotErrors:

                // Shows the error box again every frame until its OK callback moves state to
                // reconnectToProcessor.
                Debug.Log("WARNING!!! Entered gotErrors...");

                genericMessageBox.Show(JsonController.GetText(TextID.error_upgrading_BC127, "There was an error while upgrading the AC-BT24 firmware!"), JsonController.GetText(TextID.ok, "OK"));
                genericMessageBox.setLeftBtnDelegate(MessageErrorOKButtonCallbak);
                break;
        }
        
    }

    void MessageErrorOKButtonCallbak()
    {
        genericMessageBox.setLeftBtnDelegate(null);
        // The failed upload's reader is closed so a retry opens the file anew, and the comm
        // settings are restored and the processor reconnected as after a success.
        if (dfuBinary != null)
        {
            dfuBinary.Close();
            dfuBinary = null;
        }
        state = UpdateState.reconnectToProcessor;
    }

    void MessageSuccessOKButtonCallbak()
    {
        genericMessageBox.setLeftBtnDelegate(null);
        state = UpdateState.reconnectToProcessor;
    }

    private int getDFUImageSize()
    {
        if (dfuBinary != null)
        {
            // Returns -1 when no reader is open.
            return (int)dfuBinary.BaseStream.Length;
        }

        return -1;
    }

    bool openDFUFile()
    {
        try
        {
            // Opens only when no reader exists and a path is set; a missing or unreadable file
            // throws, which is logged, and the method returns false.
            if (dfuBinary == null && !string.IsNullOrEmpty(dfuPath))
            {
                state = UpdateState.idle;
                Debug.Log("openDFUFile() >> dfuPath: " + dfuPath);

                dfuBinary = new BinaryReader(File.OpenRead(dfuPath));

                Debug.Log("openDFUFile() >> dfuBinary = " + dfuBinary?.ToString());

                // Counters start at zero so that putBC127onDFU treats this as a fresh transfer.
                DFUFileReadPtr = 0;
                DFUFileRemainingBytes = 0;
                DFUFileSize = 0;
                DFUFileSentBytes = 0;
                DFUCheckSum = 0;

                return true;
            }
        }
        catch (System.Exception E)
        {
            Debug.LogError("Exception @ openDFUFile(): " + E.Message);
        }
        return false;
    }

    public void sendDFUFile()
    {        
        int bytesRead = 0;
        int lastPacket = 0;
        // Allocated at full size even when the final, shorter packet is sent from its own array.
        byte[] packet = new byte[dfuPacketsSize];

        if (dfuBinary != null)
        {
            // A full packet is sent while at least one packet's worth remains. For example, a
            // 1000-byte file with 256-byte packets goes 256, 256, 256, then a last packet of 232
            // bytes.
            if (DFUFileRemainingBytes >= dfuPacketsSize)
            {
                for (int i = 0; i < dfuPacketsSize; i++)
                {
                    try
                    {
                        byte fileByte = dfuBinary.ReadByte();
                        DFUCheckSum += fileByte;
                        packet[i] = fileByte;

                        DFUFileReadPtr++;
                        DFUFileRemainingBytes--;
                        bytesRead++;
                    }
                    catch (System.IO.EndOfStreamException E)
                    {
                        Debug.LogError("End of file exception: " + E.GetType().Name);
                        DFUFileRemainingBytes = 0;
                        break;
                    }
                }
            }
            else
            {
                byte[] lastPacketArray = new byte[DFUFileRemainingBytes];

                for (int i = 0; i < DFUFileRemainingBytes; i++)
                {
                    try
                    {
                        byte fileByte = dfuBinary.ReadByte();
                        DFUCheckSum += fileByte;
                        lastPacketArray[i] = fileByte;

                        DFUFileReadPtr++;
                        bytesRead++;
                    }
                    catch (System.IO.EndOfStreamException E)
                    {
                        Debug.LogError("End of file exception: " + E.GetType().Name);
                        DFUFileRemainingBytes = 0;
                        break;
                    }
                }

                // The last packet uses up all remaining bytes, so the next acknowledgment leads to
                // finishedFWUpdate.
                DFUFileRemainingBytes = 0;

                USB_FTDI.instance.sendUSBData(lastPacketArray, lastPacketArray.Length);
                lastPacket = 1;
            }
        }

        DFUFileSentBytes += bytesRead;

        if (DFUFileRemainingBytes == 0)
        {
            Debug.Log("AC-BT24 update process was finished!");
            Debug.Log("AC-BT24 checksum = " + DFUCheckSum.ToString());
            Debug.Log("AC-BT24 bytes sent = " + DFUFileSentBytes.ToString());
        }

        // Full packets are sent here, after the counters are updated; the last packet was already
        // sent inside its own branch.
        if (lastPacket == 0)
        {            
            USB_FTDI.instance.sendUSBData(packet, packet.Length);
        }
    }

    public void putBC127onDFU()
    {
        if (dfuBinary != null)
        {
            // Only on a fresh transfer (nothing read, size unset). The transfer length is the
            // file's length.
            if (DFUFileReadPtr == 0 && DFUFileSize == 0)
            {
                USB_FTDI.instance.flushFIFOs();
                CommManager.sendDataToHardware(new byte[] { 59 }, false);
                
                DFUFileRemainingBytes = getDFUImageSize();
                DFUFileSize = DFUFileRemainingBytes;
            }
        }
    }

    /// <summary>
    /// Each check returns true at most once per reply, because it clears the flag as it reads it.
    /// </summary>
    private bool getDFUAckState()
    {
        if (receivedDFUPacketAck)
        {
            receivedDFUPacketAck = false;
            return true;
        }
        else
        {
            return false;
        }
    }

    private bool getAckState()
    {
        if (receivedAck)
        {
            receivedAck = false;
            return true;
        }
        else
        {
            return false;
        }
    }

    private bool getNakState()
    {
        if (receivedNak)
        {
            Debug.Log("getNakState() WARNING!!! receivedNak = true!");
            receivedNak = false;
            return true;
        }
        else
        {
            return false;
        }
    }
}
