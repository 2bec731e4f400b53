/*
 * Uploads a firmware file to the device over the USB serial port, using a state machine that
 * Update advances once per frame. Other code starts it by setting the static state to
 * sendUpdateCmd. The flow is: tell the running device to update through CommManager, wait one
 * second, ping until an ACK arrives, send a download command with the load address and image size,
 * then stream the file in frames of up to 252 data bytes, one frame per ACK. Last, it sends a
 * reset and hands the link back to CommManager. Replies arrive only through the static receivedAck
 * and receivedNak flags, which USB_FTDI sets while CommManager.firmwareUpgradeMode is on. Progress
 * and errors share one message box created in Start.
 */
using System;
using System.IO;
using UnityEngine;

public class FWBinaryManager : MonoBehaviour
{
    /// <summary>
    /// Path of the file to upload; openFirmwareBinary opens it only when it is neither null nor
    /// empty.
    /// </summary>
    [HideInInspector]
    public static string firmwarePath = "";
    
    /// <summary>
    /// Set by USB_FTDI when an ACK byte arrives and cleared by getAckState, so each ACK moves the
    /// state machine at most one step.
    /// </summary>
    [HideInInspector]
    public static bool receivedAck = false;
    public static bool receivedNak = false;
    /// <summary>
    /// Idle until other code sets sendUpdateCmd; every later transition happens in Update.
    /// </summary>
    public static UpdateState state = UpdateState.idle;

    public MessageBox messageBoxPrefab;
    private MessageBox genericMessageBox;

    /// <summary>
    /// Counts bytes read from the file so far; while it is zero, the next sendFWBinary loads the
    /// whole file length into the remaining count.
    /// </summary>
    private int firmwareBinaryReadPtr = 0;
    private int firmwareBinaryRemainingBytes = 0;
    /// <summary>
    /// Set by sendDownloadCmd and used later as the denominator of the progress percentage.
    /// </summary>
    private int firmwareBinarySize = 0;
    private BinaryReader firmwareBinary = null;
    private float genericTimeout = 0;
    /// <summary>
    /// Counts down only in idle; once it reaches zero or less, the box is hidden on every idle
    /// frame.
    /// </summary>
    private float showMessageBoxTimeout = 0;
    /// <summary>
    /// Counts ping attempts that timed out; it is reset to zero in sendUpdateCmd, so it spans the
    /// whole ping phase.
    /// </summary>
    private byte pingRetries = 0;
    /// <summary>
    /// Keeps the failure report from being sent again on each frame spent in gotErrors.
    /// </summary>
    private bool errorReported = false;

    /// <summary>
    /// Single-byte replies that USB_FTDI compares against each received byte while in upgrade mode.
    /// </summary>
    public enum RxOpCodes
    {
        ack = 0xCC,
        nak = 0x33
    }

    /// <summary>
    /// Opcode bytes sent to the device; ping and reset also reuse theirs as the checksum byte.
    /// </summary>
    public enum TxOpCodes
    {
        ping = 0x20,
        download = 0x21,
        send_data = 0x24,
        reset = 0x25
    }

    public enum UpdateState
    {
        idle,
        sendUpdateCmd,
        waitingTimeout,
        pingDevice,
        waitingForAck_1,
        sendDownloadCmd,
        waitingForAck_2,
        sendBinary,
        waitingForAck_3,
        finishedFWUpdate,
        waitingForAck_4,
        reconnectToProcessor,
        gotErrors
    }

    /// <summary>
    /// Update calls Hide and Show on this box from the idle state onward, so Start has to run
    /// before any state is reached.
    /// </summary>
    void Start () {
        genericMessageBox = Instantiate(messageBoxPrefab);
        genericMessageBox.gameObject.transform.SetParent(transform.root, false);
    }

    void Update()
    {
        switch(state)
        {
            case UpdateState.idle:

                // After a success the timeout is 8 seconds, so the success message stays up about
                // 8 seconds before the first Hide.
                if(showMessageBoxTimeout > 0)
                {
                    showMessageBoxTimeout -= Time.deltaTime;
                }
                else
                {
                    genericMessageBox.Hide();
                }

                break;

            case UpdateState.sendUpdateCmd:

                // The update request goes out before firmwareUpgradeMode is turned on, so it is
                // sent as a normal framed message rather than as raw bytes.
                Debug.Log("Entered sendUpdateCmd...");

				//go to non communication state
				CommManager.currentState = CommManager.States.Idle;

                //let's disable time-out alive --> confirm this
                CommManager.mustCheckCommTimeOut = false;

                //send command to update
                sendUpdateFirmwareToMCU();
                pingRetries = 0;
                
                // Gives the device one second to act on the update request before the first ping.
                genericTimeout = 1; //sec

                state = UpdateState.waitingTimeout;

                break;

            case UpdateState.waitingTimeout:

                if(genericTimeout < 0)
                {
                    state = UpdateState.pingDevice;
                }
                else
                {
                    genericTimeout -= Time.deltaTime;
                }

                break;

            case UpdateState.pingDevice:

                Debug.Log("Entered pingDevice...");

                // openFirmwareBinary returns false when a reader is already open, which happens
                // when a ping is retried, so the null check keeps a retry going.
                if(openFirmwareBinary() || firmwareBinary != null)
                {
                    Debug.Log("UpdateState.pingDevice: firmware file opened successfully!");
                    // From here on, USB_FTDI reads incoming bytes one at a time as ACK or NAK
                    // codes instead of parsing framed messages.
                    CommManager.firmwareUpgradeMode = true;

                    // Drops any leftover bytes from the normal protocol so they cannot be taken
                    // for a reply to this ping.
                    USB_FTDI.instance.flushFIFOs();
                    
                    pingDevice();
                    
                    // Each ping attempt waits half a second for a reply.
                    genericTimeout = 0.5f; //sec

                    state = UpdateState.waitingForAck_1;
                }
                else
                {
                    Debug.LogError("UpdateState.pingDevice: firmware file was not properly opened.");

                    state = UpdateState.gotErrors;
                }

                break;

            case UpdateState.waitingForAck_1:

                // A reply is only looked at while the half-second window is still open.
                if(genericTimeout > 0)
                {
                    genericTimeout -= Time.deltaTime;

                    if(getAckState() == true)
                    {
                        state = UpdateState.sendDownloadCmd;
                    }
                    else if(getNakState() == true)
                    {
                        // A NAK before three retries is ignored; a NAK after three or more
                        // retries, like a fourth unanswered ping, ends in gotErrors.
                        if(pingRetries >= 3)
                        {
                            state = UpdateState.gotErrors;
                        }
                    }
                }
                else
                {
                    // Each timed-out ping adds one. Traced: after four silent windows the count is
                    // 4, which is greater than 3, so gotErrors; at most four pings are sent.
                    pingRetries++;
                    state = (pingRetries > 3) ? UpdateState.gotErrors : UpdateState.pingDevice;
                }

                break;

            case UpdateState.sendDownloadCmd:

                Debug.Log("Entered sendDownloadCmd...");

                sendDownloadCmd();
                
                state = UpdateState.waitingForAck_2;

                break;

            case UpdateState.waitingForAck_2:

                // Unlike the ping phase, this wait has no timeout; the state holds until an ACK or
                // NAK arrives. The same holds for the next two waits.
                if(getAckState() == true)
                {
                    state = UpdateState.sendBinary;
                }
                else if(getNakState() == true)
                {
                    state = UpdateState.gotErrors;
                }

                break;

            case UpdateState.sendBinary:

                Debug.Log("Entered sendBinary...");
                
                sendFWBinary();

                state = UpdateState.waitingForAck_3;

                break;

            case UpdateState.waitingForAck_3:

                if(getAckState() == true)
                {
                    // Example: with a 1000-byte file, two full frames leave 496 bytes, so (1000 −
                    // 496) / 1000 × 100 = 50.4, shown as "50%".
                    float completionPercent = (float)(firmwareBinarySize - firmwareBinaryRemainingBytes) / firmwareBinarySize * 100f;

                    genericMessageBox.Show(JsonController.GetText(TextID.wait_firmware_upgraded, "Please wait while firmware is upgraded...\n\n") + completionPercent.ToString("0") + "%");

                    // Only one frame is sent per ACK, so a file of n bytes needs ceil(n / 252)
                    // round trips.
                    if(firmwareBinaryRemainingBytes > 0)
                    {
                        state = UpdateState.sendBinary;
                    }
                    else
                    {
                        state = UpdateState.finishedFWUpdate;
                    }
                }
                else if(getNakState() == true)
                {
                    state = UpdateState.gotErrors;
                }

                break;

            case UpdateState.finishedFWUpdate:

                Debug.Log("Entered finishedFWUpdate...");

                sendResetCmd();

                state = UpdateState.waitingForAck_4;

                break;

            case UpdateState.waitingForAck_4:

                // The file is closed as soon as this state is entered, before the reset reply is
                // checked.
                if(firmwareBinary != null)
                {
                    firmwareBinary.Close();
                    firmwareBinary = null;
                }

                if(getAckState() == true)
                {
                    genericMessageBox.Show(JsonController.GetText(TextID.firmware_updated_successfully, "Firmware was updated successfully!\n\nPlease wait while device is reconnected...\n\nIf nothing happens after several seconds, please close and re-open the app and reboot the processor."));
                    showMessageBoxTimeout = 8f;

                    state = UpdateState.reconnectToProcessor;
                }
                else if(getNakState() == true)
                {
                    // Unable to update firmware, sending email
                    CommManager.sendNewInstallationEMail(1, 0, "");
                    // Marking the error as reported here keeps gotErrors from sending the same
                    // report again.
                    errorReported = true;

                    genericMessageBox.Show(JsonController.GetText(TextID.error_upgrading_firmware, "There was an error while upgrading the firmware binary!"), JsonController.GetText(TextID.ok, "OK"));

                    state = UpdateState.gotErrors;
                }

                break;

            case UpdateState.reconnectToProcessor:

                // Gives the link back to the normal protocol and sets mustReconnectHardware, so
                // USB_FTDI.Update scans for the port again.
                CommManager.firmwareUpgradeMode = false; //back to normal coummincation mode using DM3 PRotocol

                CommManager.mustReconnectHardware = true;
                CommManager.currentState = CommManager.States.WaitingForHWAlive;

                //force site file recall after fw update
                PlayerPrefs.SetInt("recallSiteFileSavedBeforeFWupdate", 1);
                // The flag is saved at once, so it is kept even if the app is closed while the
                // device reconnects.
                PlayerPrefs.Save();

                state = UpdateState.idle;

                break;

            case UpdateState.gotErrors:
                // Stays in this state and reshows the box every frame until the OK callback
                // returns to idle; the failure is reported once.
                Debug.Log("WARNING!!! Entered gotErrors...");

                // Unable to update firmware, sending email
                if (!errorReported)
                {
                    CommManager.sendNewInstallationEMail(1, 0, "");
                    errorReported = true;
                }

                genericMessageBox.Show(JsonController.GetText(TextID.error_upgrading_firmware, "There was an error while upgrading the firmware binary!"), JsonController.GetText(TextID.ok, "OK"));
                // The OK callback is set again on every frame spent in this state.
                genericMessageBox.setLeftBtnDelegate(MessageErrorOKButtonCallbak);

                break;
        }
    }

    /// <summary>
    /// Clearing errorReported lets a later failed upgrade send its own report.
    /// </summary>
    void MessageErrorOKButtonCallbak()
    {
        genericMessageBox.setLeftBtnDelegate(null);
        errorReported = false;
        // The failed upgrade's file is closed, so a retry opens the chosen file from its start.
        if(firmwareBinary != null)
        {
            firmwareBinary.Close();
            firmwareBinary = null;
        }
        state = UpdateState.idle;
    }

    /// <summary>
    /// Returns −1 when no file is open; otherwise the stream length cast to int.
    /// </summary>
    private int getFirmwareImageSize()
    {
        if(firmwareBinary != null)
        {
            return (int)firmwareBinary.BaseStream.Length;
        }

        return -1;
    }
    
    /// <summary>
    /// Returns true only when it opens a new reader and resets both counters. It returns false when
    /// a reader is already open, when the path is empty, or when opening throws; the exception is
    /// only logged.
    /// </summary>
    private bool openFirmwareBinary()
    {
        try
        {
            if(firmwareBinary == null)
            {
                //OPEN FIRMWARE BINARY AND COPY TO RX AND RE-TX (WITH FRAMING PROTOCOL AND COMMANDS)
                if(string.IsNullOrEmpty(firmwarePath) == false)
                {
                    Debug.Log("openFirmwareBinary() >> firmwarePath: " + firmwarePath);
                    firmwareBinary = new BinaryReader(File.OpenRead(firmwarePath));
                    Debug.Log("openFirmwareBinary() >> firmwareBinary = " + firmwareBinary);

                    firmwareBinaryReadPtr = 0;
                    firmwareBinaryRemainingBytes = 0;

                    return true;
                }
            }
        }
        catch(System.Exception e)
        {
            Debug.LogError("Exception @ openFirmwareBinary(): " + e.Message);
        }

        return false;
    }

    /// <summary>
    /// Frame layout: byte 0 is the data length plus 3, byte 1 is the low byte of the opcode plus
    /// all data bytes, byte 2 is the opcode, and bytes 3 to 254 hold up to 252 file bytes. The
    /// whole 255-byte buffer is always written; in a shorter last frame the unused tail stays zero
    /// and byte 0 gives the real size. For example, 100 remaining bytes give a first byte of 103.
    /// </summary>
    public void sendFWBinary()
    {
        int checksum = (int)TxOpCodes.send_data; //opcode
        byte length = 0;
        Byte[] txData = new Byte[255];

        if(firmwareBinary != null)
        {
            // The first call after opening uses the file length as the remaining count. With no
            // file open, only a 3-byte header is counted.
            if(firmwareBinaryReadPtr == 0)
            {
                firmwareBinaryRemainingBytes = (int)firmwareBinary.BaseStream.Length;
            }
            
            // A full frame reads exactly 252 bytes, so the first byte becomes 252 + 3 = 255.
            if(firmwareBinaryRemainingBytes >= 252)
            {
                for(int i = 3; i < 255; i++)
                {
                    Byte fileByte = firmwareBinary.ReadByte();
                    
                    checksum += fileByte;
                    
                    txData[i] = fileByte;

                    length++;
                    firmwareBinaryReadPtr++;
                    firmwareBinaryRemainingBytes--;
                }
            }
            else
            {
                // The bound is fixed because the remaining count is not decremented inside this
                // loop; it is set to zero once the loop ends.
                for(int i = 3; i < firmwareBinaryRemainingBytes + 3; i++)
                {
                    Byte fileByte = firmwareBinary.ReadByte();

                    checksum += fileByte;

                    txData[i] = fileByte;

                    length++;
                    firmwareBinaryReadPtr++;
                }

                firmwareBinaryRemainingBytes = 0;
            }
        }
        
        txData[0] = (Byte)(length + 0x03); //length
        txData[1] = (Byte)(checksum & 0x00FF); //checksum - sum of bytes
        txData[2] = (Byte)TxOpCodes.send_data; //opCode
        
        USB_FTDI.instance.sendUSBData(txData, txData.Length);
    }

    /// <summary>
    /// With no data, the checksum is just the opcode, so bytes 1 and 2 are both 0x20.
    /// </summary>
    private void pingDevice()
    {
        Byte[] txData = new Byte[3];

        txData[0] = 0x03; //length
        txData[1] = (Byte)TxOpCodes.ping; //opcode;
        txData[2] = (Byte)TxOpCodes.ping; //checksum

        USB_FTDI.instance.sendUSBData(txData, txData.Length);
    }

    /// <summary>
    /// Sends an 11-byte frame: length, checksum, opcode, then the load address and the image size,
    /// each as four big-endian bytes. Worked: for a 1000-byte file (0x000003E8), the checksum is
    /// 0x21 + 0xA0 + 0x03 + 0xE8 = 0x1AC, masked to 0xAC.
    /// </summary>
    private void sendDownloadCmd()
    {
        int addr = 0xA000;
        firmwareBinarySize = getFirmwareImageSize();
        int checksum = (int)TxOpCodes.download; //opCode

        checksum += ((addr >> 24) & 0xFF);
        checksum += ((addr >> 16) & 0xFF);
        checksum += ((addr >> 8) & 0xFF);
        checksum += ((addr >> 0) & 0xFF);

        checksum += ((firmwareBinarySize >> 24) & 0xFF);
        checksum += ((firmwareBinarySize >> 16) & 0xFF);
        checksum += ((firmwareBinarySize >> 8) & 0xFF);
        checksum += ((firmwareBinarySize >> 0) & 0xFF);

        checksum &= 0xFF;

        byte[] txData = new byte[]{
            0x0B,
            (byte)(checksum),
            (byte)TxOpCodes.download, //opCode
            (byte)((addr >> 24) & 0xFF),
            (byte)((addr >> 16) & 0xFF),
            (byte)((addr >> 8) & 0xFF),
            (byte)((addr >> 0) & 0xFF),
            (byte)((firmwareBinarySize >> 24) & 0xFF),
            (byte)((firmwareBinarySize >> 16) & 0xFF),
            (byte)((firmwareBinarySize >> 8) & 0xFF),
            (byte)((firmwareBinarySize >> 0) & 0xFF)
        };

        USB_FTDI.instance.sendUSBData(txData, txData.Length);
    }

    /// <summary>
    /// Same shape as the ping frame, with the reset opcode in both the opcode and checksum
    /// positions.
    /// </summary>
    private void sendResetCmd()
    {
        Byte[] txData = new Byte[3];

        txData[0] = 0x03; //length
        txData[1] = (Byte)TxOpCodes.reset; //opcode;
        txData[2] = (Byte)TxOpCodes.reset; //checksum
        
        USB_FTDI.instance.sendUSBData(txData, txData.Length);
    }

    /// <summary>
    /// Unlike the other commands, this goes through CommManager's framed path rather than as raw
    /// bytes.
    /// </summary>
    private void sendUpdateFirmwareToMCU()
    {
        Byte[] txData = new Byte[1];
        txData[0] = 0x1F;

        CommManager.sendDataToHardware(txData);
    }

    /// <summary>
    /// Reading clears the flag, so a call consumes one pending ACK. Callers check ACK before NAK,
    /// so when both are pending the ACK wins and the NAK waits for a later check.
    /// </summary>
    private bool getAckState()
    {
        if(receivedAck == true)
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
        if(receivedNak == true)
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
