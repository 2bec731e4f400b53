/*
 * Owns one static serial port to the hardware. While CommManager.mustReconnectHardware is set, it
 * finds the port by scanning port names, and on every frame it reads any bytes waiting.
 * CommManager flags pick how those bytes are handled: as single-byte ACK/NAK codes for
 * FWBinaryManager, as single-byte codes for BC127UpdaterManager, or as framed messages passed to
 * CommManager.processCmd. sendDataToHardware frames outgoing messages with start, end and escape
 * bytes plus an averaging checksum, while sendUSBData writes raw bytes for the upgrade protocols.
 * The state of a partly received frame is kept in fields between calls.
 */
using System.Collections.Generic;
using UnityEngine;
using System.IO.Ports;
using System;

public class USB_FTDI : MonoBehaviour {

    private static USB_FTDI _instance;
    public static USB_FTDI instance {
        get { return _instance; }
    }

    private static SerialPort USBPort;

    [HideInInspector]
    public bool _isConnected = false;

    [HideInInspector]
    public bool _wasSelected = false;

    [HideInInspector]
    public bool _wasDetected = false;

    /// <summary>
    /// Receiver state for the framed protocol; a frame can span several calls.
    /// </summary>
    private bool _rxInProgress = false;
    private bool _previousWasESC = false;
    private bool _rxSuccessful = false;
    private int _rxDataIndex = 0;

    /// <summary>
    /// Counts payload bytes, including the trailing checksum byte; it is −1 until the first start
    /// byte arrives.
    /// </summary>
    private int _rxDataLength = -1;
    private List<byte> _rxUSB;

    /// <summary>
    /// A frame is the start byte, then the payload and checksum with the escape byte before any of
    /// these three values, then the end byte.
    /// </summary>
    private enum commScapeChars {
        startByte = 0x12,
        endByte = 0x13,
        escByte = 0x7D,
    }

    void Awake ()
    {
		// If there is not already an instance of USB_FTDI, set it to this.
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

    // Use this for initialization
    void Start () {

        _rxUSB = new List<byte>();
        _rxInProgress = false;
        _previousWasESC = false;
        _rxSuccessful = false;
        _rxDataIndex = 0;
        _rxDataLength = -1;
    }
	
	// Update is called once per frame
	void Update () {
        try
        {
            if(CommManager.mustReconnectHardware == true)
            {
                lookForHardware();
            }

            receiveUSBData();
        }
        catch (System.TimeoutException)
        {
            Debug.Log("System.TimeoutException in serial.ReadLine - " + Time.unscaledTime);
        }
        catch (System.Exception e)
        {
            Debug.Log("receiveUSBData(): USB exception caught!");
            Debug.LogWarning("Exception: " + e.Message + " StackTrace: " + e.StackTrace);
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
    /// In either upgrade mode, only one byte is read per call, so at most one reply byte is handled
    /// per frame.
    /// </summary>
    public void receiveUSBData()
    {
        if(USBPort != null && USBPort.IsOpen == true)
        {
            int bytesToRead = USBPort.BytesToRead;

            if(bytesToRead > 0)
            {
                //EXPERIMENTAL
                if(CommManager.firmwareUpgradeMode == true)
                {
                    processRxData_FirmwareUpgradeProtocol();
                    return;
                }
                else if(CommManager.BC127UpgradeMode == true)
                {
                    processRxData_BC127UpgradeProtocol();
                    return;
                }

                processRxData_DMProtocol(bytesToRead);
            }
        }
    }
    
    /// <summary>
    /// Scanning happens only for the platform IDs listed; on any other platform nothing matches and
    /// _wasDetected stays false. Each matching port is tried in turn, so when several open, USBPort
    /// ends up holding the last one.
    /// </summary>
    private void lookForHardware()
    {
        Debug.Log("Looking for Hardware - Desktop USB...");

        _wasDetected = false;

        switch(Environment.OSVersion.Platform)
        {
            case PlatformID.MacOSX:
            case PlatformID.Unix:
            case (PlatformID)128:

                foreach (string portName in SerialPort.GetPortNames())
                {
                    if (portName.StartsWith("/dev/tty.usbserial-CY") ||
                        portName.StartsWith("/dev/tty.usbserial-DF") ||
                        portName.StartsWith("/dev/tty.usbserial-PJ") ||
                        portName.StartsWith("/dev/tty.usbserial-YG") ||
                        portName.StartsWith("/dev/tty.usbserial-DE")
                    ) {
                        Debug.Log("Found USB-FTDI chip at " + String.Format(portName));
                        // The serial number is whatever follows the "/dev/tty.usbserial-" prefix
                        // in the port name.
                        Persister.instance.HWSerialNumber = portName.Substring("/dev/tty.usbserial-".Length);
                        Debug.Log("Serial number: " + Persister.instance.HWSerialNumber);

                        try
                        {
                            // The port object is created once and reused on later scans while the
                            // unit keeps the port name it was built with.
                            if(USBPort == null || USBPort.PortName != portName)
                            {
                                // Port settings: 115200 baud, no parity, 8 data bits.
                                USBPort = new SerialPort(portName, 115200, Parity.None, 8); //8N1; 115200,8,N,1
                            }
                        
                            USBPort.WriteTimeout = 3000;
                            USBPort.ReadTimeout = 3000;

                            if(USBPort.IsOpen == false)
                            {
                                USBPort.Open();
                            }

                            // Stale bytes are discarded until both counts reach zero, so old
                            // traffic is not parsed as a new reply.
                            while(USBPort.BytesToRead > 0)
                            {
                                USBPort.DiscardInBuffer();
                            }

                            while(USBPort.BytesToWrite > 0)
                            {
                                USBPort.DiscardOutBuffer();
                            }
                        }
                        catch (System.Exception e)
                        {
                            Debug.Log("lookForHardware(): USB exception caught!");
                            Debug.Log(e.Message);
                            // A port that did not open is not connected; the scan goes on.
                            continue;
                        }
                    
                        _wasDetected = true;
                        _isConnected = true;
                        // Clearing the flag stops rescanning on later frames.
                        CommManager.mustReconnectHardware = false; //let's wait for eventual 'hardwareAlive'
                        CommManager.sendResetHardwareCmd();

                        HeaderPanel.mustUpdateToolsMenu = true;

                        // The driver waits for the alive message only when the hardware was
                        // selected.
                        if(wasSelected() == true)
                        {
                            CommManager.currentState = CommManager.States.WaitingForHWAlive;
                        }
                    }
                }

                break;
        }
    }

    /// <summary>
    /// Reads one byte and raises the matching FWBinaryManager flag; any other value is dropped.
    /// </summary>
    void processRxData_FirmwareUpgradeProtocol()
    {
        Byte rxData;

        rxData = Convert.ToByte(USBPort.ReadByte());

        if(rxData == (byte)FWBinaryManager.RxOpCodes.ack)
        {
            FWBinaryManager.receivedAck = true;
        }
        else if(rxData == (byte)FWBinaryManager.RxOpCodes.nak)
        {
            FWBinaryManager.receivedNak = true;
        }
    }

    /// <summary>
    /// Reads one byte and raises the matching BC127UpdaterManager flag; values not listed are
    /// dropped.
    /// </summary>
    void processRxData_BC127UpgradeProtocol()
    {
        Byte rxData;

        rxData = Convert.ToByte(USBPort.ReadByte());

        if(rxData == 0x0E) //ACK
        {
            BC127UpdaterManager.receivedDFUPacketAck = true;
        }
        else if(rxData == 0x14) //Request DFU Packet
        {
            BC127UpdaterManager.receivedDFUPacketRequest = true;
        }
        else if(rxData == 0x0F) //NAK
        {
            BC127UpdaterManager.receivedNak = true;
        }
        else if(rxData == 0x11)
        {
            BC127UpdaterManager.receivedDFUModeAck = true;
            BC127UpdaterManager.dfuPacketsSize = 1023;  //enable longer packets! (by default packet size is 40)

            CommManager.mustCheckCommTimeOut = false;
        }
    }

    /// <summary>
    /// Bytes before a start byte are ignored. The start byte clears the buffer, an escape byte
    /// makes the next byte literal, and an unescaped start byte inside a frame is stored as data.
    /// The last stored byte must equal the integer average of the bytes before it. Worked: payload
    /// 10, 20, 30 followed by 20 gives 60 / 3 = 20, a match.
    /// </summary>
    void processRxData_DMProtocol(int bytesToRead)
    {
        for(int i = 0; i < bytesToRead; i++)
        {
            Byte rxData;

            rxData = Convert.ToByte(USBPort.ReadByte());

            if(_rxInProgress == true && _previousWasESC == false)
            {
                if(rxData == (byte)USB_FTDI.commScapeChars.escByte)
                {
                    _previousWasESC = true;
                }
                else if(rxData == (byte)USB_FTDI.commScapeChars.endByte)
                {
                    _rxInProgress = false;
                    _rxSuccessful = true;
                    // The frame is checked below before any later byte is read; those wait in
                    // the port for the next call.
                    break;
                }
                else
                {
                    _rxUSB.Add(rxData);
                    _rxDataIndex++;
                    _rxDataLength++;

                    _previousWasESC = false;
                }
            }
            else if(_rxInProgress == true && _previousWasESC == true)
            {
                _rxUSB.Add(rxData);
                _rxDataIndex++;
                _rxDataLength++;

                _previousWasESC = false;
            }
            else if(_rxInProgress == false && rxData == (byte)USB_FTDI.commScapeChars.startByte)
            {
                _rxInProgress = true;
                _previousWasESC = false;
                _rxDataIndex = 0;
                _rxDataLength = 0;

                _rxUSB.Clear();
            }
        }

        if(_rxSuccessful == true)
        {
            int i = 0, packetChk = 0;

            for(i = 0; i < _rxDataLength - 1; i++)
            {
                packetChk += _rxUSB[i];
            }

            if((_rxDataLength - 1) != 0)
            {
                // With one stored byte the divisor would be zero, so the expected checksum is 0; a
                // frame holding only a checksum byte passes only if that byte is 0.
                packetChk = packetChk / (_rxDataLength - 1);
            }
            else
            {
                packetChk = 0;
            }

            // An empty frame, start then end, has length 0 and is rejected here.
            if(_rxDataLength > 0 && packetChk == _rxUSB[_rxDataLength - 1])
            {
                CommManager.processCmd(_rxDataLength, _rxUSB);
            }
            else
            {
                Debug.Log("USB_FTDI manager >> Wrong checksum.");
            }
            
            _rxSuccessful = false;
        }
    }

    /// <summary>
    /// Sends only while connected, and sets Persister's txInProgress flag for the length of the
    /// write; an exception only clears that flag. The buffer holds ten times the data length plus
    /// four, which covers every byte being escaped.
    /// </summary>
    public void sendDataToHardware(Byte[] data) //for sending data back to host/HW
    {
        try
        {
            if(_isConnected == true)
            {
                Persister.instance.txInProgress = true;

                Byte[] txData = new Byte[10 * data.Length + 4]; //worst case is all garbage'being replaced by byte stuffing --> x2

                //capsule data using start, stop and checksum bytes
                int buffIdx = 0;
                txData[buffIdx++] = (byte)USB_FTDI.commScapeChars.startByte;

                int checksum = 0;

                for(int i = 0; i < data.Length; i++)
                {
                    if(data[i] == (byte)USB_FTDI.commScapeChars.startByte || data[i] == (byte)USB_FTDI.commScapeChars.endByte || data[i] == (byte)USB_FTDI.commScapeChars.escByte)
                    {
                        txData[buffIdx++] = (byte)USB_FTDI.commScapeChars.escByte;
                        txData[buffIdx++] = data[i];
                        checksum += data[i];
                    }
                    else
                    {
                        txData[buffIdx++] = data[i];
                        checksum += data[i];
                    }
                }

                if(data.Length != 0)
                {
                    // The checksum is the integer average of the raw bytes before escaping.
                    // Worked: data 0x10, 0x14 sums to 36, and 36 / 2 = 18 = 0x12, the start byte,
                    // so it is sent with an escape byte before it.
                    checksum = checksum/data.Length;
                }
                else
                {
                    checksum = 0;
                }

                if(checksum == (byte)USB_FTDI.commScapeChars.startByte || checksum == (byte)USB_FTDI.commScapeChars.endByte || checksum == (byte)USB_FTDI.commScapeChars.escByte)
                {
                    txData[buffIdx++] = (byte)USB_FTDI.commScapeChars.escByte;
                    txData[buffIdx++] = (byte)checksum;
                }
                else
                {
                    txData[buffIdx++] = (byte)checksum;
                }
                
                txData[buffIdx++] = (byte)USB_FTDI.commScapeChars.endByte;

                if(buffIdx > 0)
                {
                    USBPort.Write(txData, 0x00, buffIdx);
                }

                Persister.instance.txInProgress = false;
            }
        }
        catch
        {
            Persister.instance.txInProgress = false;
        }
    }

    public void reconnectHardware(bool state)
    {
        CommManager.mustReconnectHardware = state;
    }

    /// <summary>
    /// The discard loop runs only while both counts are positive. The port is closed in finally
    /// even if a discard throws, but the object is kept, so a later scan reopens it when the name
    /// matches. Thirty entries of each RTA array are then zeroed.
    /// </summary>
    public void closeHWConnection()
    {
        try
        {
            while(USBPort.BytesToRead > 0 && USBPort.BytesToWrite > 0)
            {
                USBPort.DiscardInBuffer();
                USBPort.DiscardOutBuffer();
            }
        }
        catch(System.Exception e)
        {
            Debug.Log("System.Exception in closeHWConnection: " + e);
        }
        finally
        {
            if(USBPort.IsOpen == true)
            {
                USBPort.Close();
            }
        }

        for (int i = 0; i < 30; i++) //clear current input RTA
        {
            Persister.instance.inputRTA.rtaData[i] = 0;
        }

        for (int i = 0; i < 30; i++) //clear current output RTA
        {
            Persister.instance.outputRTA.rtaData[i] = 0;
        }

        _isConnected = false;
    }

    /// <summary>
    /// Writes the bytes as they are, with no framing, escaping or connection check; FWBinaryManager
    /// builds its own frames and uses this.
    /// </summary>
    public void sendUSBData(Byte[] data, int length) //EXPERIMENTAL
    {
        USBPort.Write(data, 0x00, length);
    }

    /// <summary>
    /// Drops pending bytes in both directions.
    /// </summary>
    public void flushFIFOs()
    {
        USBPort.DiscardInBuffer();
        USBPort.DiscardOutBuffer();
    }
}
