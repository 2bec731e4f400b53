// Stands in for the physical DSP processor (and its AC-BT24 Bluetooth module), simulated in process.
// The SerialPort and BluetoothLEHardwareInterface stand-ins hand it what the app writes and take its
// answers back. It keeps its own state, applies every command it receives, and computes every answer
// from that state; it only deals in bytes and knows nothing of the app's types.
//
// Settings: DSP_UNIT_LINK = none | usb | ble (default none), DSP_UNIT_PRODUCT = a product name of
// Resources/config.json (default: its first device). Tests use Plug/Unplug/Forget instead.
//
// Normal mode speaks the framing 0x12 payload checksum 0x13 (0x7D escapes 0x12, 0x13 and 0x7D; the
// checksum is the integer mean of the payload). Every request gets exactly one answer frame (byte 0
// of its payload says what it is):
//   [0xF0, cmd]                   ACK: the write cmd was applied
//   [0xF1, cmd, reason]           NAK: 1 unknown command, 2 bad length, 3 bad value, 4 bad checksum
//   [Hello, 1]                    hardware alive
//   [ReadInfo, n, product, n, firmware version, BT module present, n, BT module version,
//    ADS Maestro present, auto-connect, all-pass settings enabled, preset, 4 x 24-byte preset names]
//                                 (n: length of the ASCII text after it; flags 0/1)
//   [ReadPIN, 24 bytes]           the PIN, zero-padded
//   [readCommand, which, (n, write payload) ...]
//                                 every parameter of the live state (which = 0xFF, asked by
//                                 [readCommand]) or of stored preset k ([readCommand, k]), each
//                                 exactly as the app writes it
//   [ReadStatus, preset, clip pin, n, (AccuBass LED, level left, level right) x n outputs,
//    30 input RTA levels, RTA output channel, 30 output RTA levels]   (asked by [ReadStatus, ch])
//                                 clip pin: 1 = no clip, 0 = an input clips (active low)
// Bootloader mode (after EnterBootloader): packets [length, checksum, opcode, data...] answered by
// the raw bytes 0xCC (ACK) or 0x33 (NAK); zero bytes between packets are skipped.
// DFU mode (after BC127Dfu): raw bytes 0x11 (ready), 0x14 (send next packet), 0x0E (packet taken),
// 0x0F (refused, which ends DFU mode); each write is one packet of DfuPacketSize bytes (the last one
// shorter).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

public enum UnitLink { None, Usb, Ble }

public enum UnitMode { Normal, Bootloader, Dfu }

public class ProcessorUnit
{
    public const string LinkSetting = "DSP_UNIT_LINK";
    public const string ProductSetting = "DSP_UNIT_PRODUCT";

    public const string BleServiceUUID = "0000ffe0-0000-1000-8000-00805f9b34fb";
    public const string BleNotifyCharacteristicUUID = "0000ffe1-0000-1000-8000-00805f9b34fb";
    public const string BleWriteCharacteristicUUID = "0000ffe2-0000-1000-8000-00805f9b34fb";
    /// <summary>
    /// Part of every name the Bluetooth module advertises: "A", the product's scan code, "-DSP-" and
    /// the module's serial number (BtName, set by command 45), e.g. "AC-DSP-BT00001".
    /// </summary>
    public const string BleNameMark = "DSP";

    /// <summary>The command bytes this firmware understands.</summary>
    public static class Cmd
    {
        public const byte ReadCommand = 1, InputGain = 2, InputMute = 3;
        public const byte EQGain = 4, EQGains = 5, EQFlat = 6, EQBypass = 7, EQType = 8, PEQGain = 9, PEQGains = 12;
        public const byte PEQFreq = 17, PEQFreqBlock = 20, PEQQ = 21, PEQQBlock = 22;
        public const byte AccuBassThreshold = 10, AccuBassLevel = 11, AccuBassBypass = 23;
        public const byte PresetNumber = 13, StoreAllPresets = 14, ResetHW = 15, PIN = 16, StorePreset = 18, RecallPreset = 19;
        public const byte OutGain = 24, OutMute = 25, OutAcr3 = 26, OutMono = 27, OutSumming = 28, ChLinking = 29;
        public const byte PresetName = 30, EnterBootloader = 0x1F, AdsRouting = 32;
        public const byte BtName = 45, AutoConnect = 48, BC127Dfu = 59, DisableTxRx = 0x42;
        public const byte XoverLowFreq = 33, XoverHighFreq = 34, XoverSlopes = 35, OutDelay = 36, OutDelayRight = 37, Out180 = 38;
        public const byte ApfChannel = 39, ApfFreq = 40, ApfQ = 41, ApfOrder = 42, ApfSettings = 43, RtaRmsTC = 44, RtaResponseTime = 46;
        public const byte Hello = 49, ReadInfo = 50, ReadPIN = 51, ReadStatus = 52;
    }

    public const byte Ack = 0xF0, Nak = 0xF1;
    public const byte NakUnknown = 1, NakLength = 2, NakValue = 3, NakChecksum = 4;

    /// <summary>EQ link byte: 0 left (odd) side, 1 both sides, 2 right (even) side.</summary>
    public const byte LinkLeft = 0, LinkBoth = 1, LinkRight = 2;

    /// <summary>Centre frequencies of the 30 graphic EQ and RTA bands.</summary>
    public static readonly double[] Bands = { 25, 31.5, 40, 50, 63, 80, 100, 125, 160, 200, 250, 315, 400, 500, 630,
        800, 1000, 1250, 1600, 2000, 2500, 3150, 4000, 5000, 6300, 8000, 10000, 12500, 16000, 20000 };

    /// <summary>The second character of the advertised name, per product.</summary>
    private static readonly Dictionary<string, char> ScanCodes = new Dictionary<string, char> {
        { "DM-46", 'A' }, { "DM-68", 'B' }, { "DM-810", 'C' }, { "DM-810 ADS", 'D' }, { "DM-608", 'E' } };

    private static ProcessorUnit _current;
    private static bool _settingsRead;

    /// <summary>The unit on the bench, or null. First use reads the settings.</summary>
    public static ProcessorUnit Current
    {
        get
        {
            if (!_settingsRead)
            {
                _settingsRead = true;
                UnitLink link = ParseLink(Environment.GetEnvironmentVariable(LinkSetting));
                if (link != UnitLink.None)
                {
                    _current = new ProcessorUnit(Environment.GetEnvironmentVariable(ProductSetting));
                    _current.Link = link;
                }
            }
            return _current;
        }
    }

    /// <summary>
    /// Plugs the unit in over link. The unit keeps its state across Unplug/Plug; a new unit (factory
    /// state) is made when there is none yet or another product is named.
    /// </summary>
    public static ProcessorUnit Plug(UnitLink link, string product = null)
    {
        _settingsRead = true;
        if (_current == null || (!string.IsNullOrEmpty(product) && product != _current.Product))
        {
            _current = new ProcessorUnit(product);
        }
        _current.Link = link;
        return _current;
    }

    public static void Unplug()
    {
        _settingsRead = true;
        if (_current != null) _current.Link = UnitLink.None;
    }

    /// <summary>Takes the unit off the bench; the next Plug brings a new one.</summary>
    public static void Forget()
    {
        _settingsRead = true;
        _current = null;
    }

    public static UnitLink ParseLink(string value)
    {
        switch ((value ?? "").Trim().ToLowerInvariant())
        {
            case "usb": return UnitLink.Usb;
            case "ble": return UnitLink.Ble;
            default: return UnitLink.None;
        }
    }

    // ---- identity and state -------------------------------------------------------------------

    public UnitLink Link { get; private set; }
    public string Product { get; private set; }
    public int InputCount { get; private set; }
    public int OutputCount { get; private set; }
    public string SerialNumber = "CY4D2E7A";
    public string FirmwareVersion = "v2.14";
    public string BtModuleVersion = "v6.1.2";
    public bool BtModulePresent = true;
    public bool AdsMaestro;
    public char ScanCode;
    public string BtName = "BT00001";
    public string Pin = "1234";
    public int Preset;
    public string[] MemoryNames = new string[4];
    public bool AutoConnect;
    public bool ApfEnabled;
    public const byte DefaultRtaTimeConstant = 3;
    /// <summary>RMS time constant the input [0] and output [1] RTA average with.</summary>
    public byte[] RtaTimeConstant = { DefaultRtaTimeConstant, DefaultRtaTimeConstant };
    public UnitMode Mode { get; private set; }
    /// <summary>Set by Hello; cleared by a reboot (bootloader, DFU).</summary>
    public bool Alive { get; private set; }

    /// <summary>Every framed payload received, in order (checksum and framing removed).</summary>
    public readonly List<byte[]> Received = new List<byte[]>();
    /// <summary>Every raw write in bootloader or DFU mode, in order.</summary>
    public readonly List<byte[]> ReceivedRaw = new List<byte[]>();

    /// <summary>Level of the pink noise at the inputs, dB relative to nominal.</summary>
    public double InputLevelDb = 0;
    /// <summary>Input level plus gain above which the clip (MILC) pin reports clipping.</summary>
    public double ClipThresholdDb = 6;
    /// <summary>Per band response of the car and speakers, added to every output RTA band.</summary>
    public double[] RoomResponseDb = new double[30];

    /// <summary>Live parameters: key (command, channel, side or index) → the write payload.</summary>
    public readonly SortedDictionary<(byte, byte, byte), byte[]> Live = new SortedDictionary<(byte, byte, byte), byte[]>();
    /// <summary>The four stored presets.</summary>
    public readonly SortedDictionary<(byte, byte, byte), byte[]>[] Presets = new SortedDictionary<(byte, byte, byte), byte[]>[4];
    public int PresetsCommitted { get; private set; }

    private byte _remoteLevel = 255;

    // bootloader / DFU
    public byte[] BootloaderImage { get; private set; }
    public int BootloaderAddress { get; private set; }
    private List<byte> _bootImage;
    private int _bootSize = -1;
    private readonly List<byte> _bootBuffer = new List<byte>();
    public const int BootloaderCapacity = 1 << 20;
    public const int DfuPacketSize = 1023;
    /// <summary>Size of the AC-BT24 flash image a DFU transfer carries.</summary>
    public int DfuImageSize = 1877950;
    public byte[] DfuImage { get; private set; }
    private List<byte> _dfuImage;

    // framing receive state
    private bool _rxInFrame, _rxEsc;
    private readonly List<byte> _rx = new List<byte>();
    private bool _txSilenced;

    public ProcessorUnit(string product = null)
    {
        LoadProduct(product);
        AdsMaestro = Product.Contains("ADS");
        ScanCode = ScanCodes.ContainsKey(Product) ? ScanCodes[Product] : 'A';
        FactoryReset(true);
        for (int i = 0; i < 4; i++) Presets[i] = Copy(Live);
    }

    public string UsbPortName { get { return "/dev/tty.usbserial-" + SerialNumber; } }
    public string BleName { get { return "A" + ScanCode + "-" + BleNameMark + "-" + BtName; } }
    public string BleAddress { get { return "F0:13:C3:" + SerialNumber.Substring(SerialNumber.Length - 6, 2) + ":" + SerialNumber.Substring(SerialNumber.Length - 4, 2) + ":" + SerialNumber.Substring(SerialNumber.Length - 2); } }

    /// <summary>
    /// Position of the remote (ACR3) level knob, 0..255 like the output level bytes. Turning it sets
    /// the level of every output under remote control.
    /// </summary>
    public byte RemoteLevel
    {
        get { return _remoteLevel; }
        set
        {
            _remoteLevel = value;
            for (byte ch = 0; ch < OutputCount; ch++)
            {
                if (Byte(Cmd.OutAcr3, ch, 0, 2) == 1) Live[(Cmd.OutGain, ch, 0)] = new byte[] { Cmd.OutGain, ch, value, value };
            }
        }
    }

    /// <summary>The remote's preset buttons: the unit loads stored preset n.</summary>
    public void SelectPresetOnRemote(int n)
    {
        Preset = n;
        Live.Clear();
        foreach (var kv in Presets[n]) Live[kv.Key] = (byte[])kv.Value.Clone();
    }

    /// <summary>A parameter's stored write payload, or null.</summary>
    public byte[] Param(byte cmd, byte ch, byte sub = 0)
    {
        byte[] v;
        return Live.TryGetValue((cmd, ch, sub), out v) ? v : null;
    }

    internal void BleConnected()
    {
        _txSilenced = false;
    }

    // ---- link entry point ---------------------------------------------------------------------

    /// <summary>
    /// Takes one write from the link; returns what the unit sends back, one item per answer frame
    /// (or per raw byte in bootloader and DFU modes), in order.
    /// </summary>
    public List<byte[]> Receive(byte[] data)
    {
        List<byte[]> tx = new List<byte[]>();
        if (Mode == UnitMode.Bootloader)
        {
            ReceivedRaw.Add((byte[])data.Clone());
            Bootloader(data, tx);
        }
        else if (Mode == UnitMode.Dfu)
        {
            ReceivedRaw.Add((byte[])data.Clone());
            Dfu(data, tx);
        }
        else
        {
            foreach (byte b in data)
            {
                if (_rxInFrame && !_rxEsc)
                {
                    if (b == 0x7D) _rxEsc = true;
                    else if (b == 0x13) { _rxInFrame = false; Frame(tx); }
                    else _rx.Add(b);
                }
                else if (_rxInFrame)
                {
                    _rx.Add(b);
                    _rxEsc = false;
                }
                else if (b == 0x12)
                {
                    _rxInFrame = true;
                    _rxEsc = false;
                    _rx.Clear();
                }
                if (Mode != UnitMode.Normal) break; // the rest of this write belongs to the new mode
            }
        }
        if (_txSilenced && Link == UnitLink.Ble) tx.Clear();
        return tx;
    }

    private void Frame(List<byte[]> tx)
    {
        if (_rx.Count < 2) return;
        byte[] payload = _rx.Take(_rx.Count - 1).ToArray();
        if (payload.Sum(b => (int)b) / payload.Length != _rx[_rx.Count - 1])
        {
            Send(tx, Nak, payload[0], NakChecksum);
            return;
        }
        Received.Add(payload);
        Handle(payload, tx);
    }

    private static void Send(List<byte[]> tx, params byte[] payload)
    {
        List<byte> frame = new List<byte> { 0x12 };
        int sum = 0;
        foreach (byte b in payload)
        {
            Escaped(frame, b);
            sum += b;
        }
        Escaped(frame, (byte)(payload.Length == 0 ? 0 : sum / payload.Length));
        frame.Add(0x13);
        tx.Add(frame.ToArray());
    }

    private static void Send(List<byte[]> tx, List<byte> payload)
    {
        Send(tx, payload.ToArray());
    }

    private static void Raw(List<byte[]> tx, byte b)
    {
        tx.Add(new[] { b });
    }

    private static void Escaped(List<byte> tx, byte b)
    {
        if (b == 0x12 || b == 0x13 || b == 0x7D) tx.Add(0x7D);
        tx.Add(b);
    }

    // ---- commands -----------------------------------------------------------------------------

    private void Handle(byte[] p, List<byte[]> tx)
    {
        byte cmd = p[0];
        int len = ExpectedLength(cmd);
        if (len == 0)
        {
            Send(tx, Nak, cmd, NakUnknown);
            return;
        }
        if ((len > 0 && p.Length != len) || (len < 0 && p.Length < -len))
        {
            Send(tx, Nak, cmd, NakLength);
            return;
        }
        if (p.Length > 1 && IsChannelCommand(cmd) && p[1] >= ChannelLimit(cmd))
        {
            Send(tx, Nak, cmd, NakValue);
            return;
        }
        switch (cmd)
        {
            case Cmd.Hello:
                Alive = true;
                Send(tx, Cmd.Hello, 1);
                return;
            case Cmd.ReadInfo:
                Send(tx, Info());
                return;
            case Cmd.ReadPIN:
                Send(tx, new[] { Cmd.ReadPIN }.Concat(Padded(Pin, 24)).ToArray());
                return;
            case Cmd.ReadCommand:
                if (p.Length > 1 && p[1] > 3) { Send(tx, Nak, cmd, NakValue); return; }
                List<byte> dump = new List<byte> { Cmd.ReadCommand, p.Length > 1 ? p[1] : (byte)0xFF };
                foreach (byte[] v in (p.Length > 1 ? Presets[p[1]] : Live).Values)
                {
                    dump.Add((byte)v.Length);
                    dump.AddRange(v);
                }
                Send(tx, dump);
                return;
            case Cmd.ReadStatus:
                Send(tx, Status(p.Length > 1 && OutputCount > 0 ? Math.Min(p[1], (byte)(OutputCount - 1)) : (byte)0));
                return;
            case Cmd.PresetNumber:
                if (p[1] > 3) { Send(tx, Nak, cmd, NakValue); return; }
                if (p[2] != 0) SelectPresetOnRemote(p[1]); else Preset = p[1];
                break;
            case Cmd.StoreAllPresets:
                PresetsCommitted++;
                break;
            case Cmd.ResetHW:
                FactoryReset(p[1] != 0);
                for (int i = 0; i < 4; i++) Presets[i] = Copy(Live);
                break;
            case Cmd.PIN:
                Pin = Text(p, 1, 24);
                break;
            case Cmd.StorePreset:
                if (p[1] > 3) { Send(tx, Nak, cmd, NakValue); return; }
                Presets[p[1]] = Copy(Live);
                break;
            case Cmd.RecallPreset:
                SelectPresetOnRemote(Preset);
                break;
            case Cmd.PresetName:
                if (p[1] > 3) { Send(tx, Nak, cmd, NakValue); return; }
                MemoryNames[p[1]] = Text(p, 2, 24);
                break;
            case Cmd.BtName:
                BtName = Text(p, 1, 7);
                break;
            case Cmd.AutoConnect:
                AutoConnect = p[1] != 0;
                break;
            case Cmd.ApfSettings:
                ApfEnabled = p[1] != 0;
                break;
            case Cmd.RtaRmsTC:
            case Cmd.RtaResponseTime:
                if (p[1] > 1) { Send(tx, Nak, cmd, NakValue); return; }
                RtaTimeConstant[p[1]] = cmd == Cmd.RtaRmsTC ? p[2] : DefaultRtaTimeConstant;
                break;
            case Cmd.DisableTxRx:
                Send(tx, Ack, cmd);
                _txSilenced = true; // quiet over Bluetooth until the next connection
                return;
            case Cmd.EnterBootloader:
                Send(tx, Ack, cmd);
                Mode = UnitMode.Bootloader;
                Alive = false;
                _bootBuffer.Clear();
                _bootSize = -1;
                return;
            case Cmd.BC127Dfu:
                if (!BtModulePresent) { Send(tx, Nak, cmd, NakValue); return; }
                Mode = UnitMode.Dfu;
                Alive = false;
                _dfuImage = new List<byte>();
                Raw(tx, 0x11);
                Raw(tx, 0x14);
                return;
            case Cmd.EQGain:
            case Cmd.PEQGain:
                if (p[2] >= (cmd == Cmd.EQGain ? 30 : 10)) { Send(tx, Nak, cmd, NakValue); return; }
                foreach (byte side in Sides(p[4])) Block(cmd == Cmd.EQGain ? Cmd.EQGains : Cmd.PEQGains, p[1], side)[3 + p[2]] = p[3];
                break;
            case Cmd.PEQFreq:
            case Cmd.PEQQ:
                if (p[2] < 1 || p[2] > 28 || (p[2] - 1) % 3 != 0) { Send(tx, Nak, cmd, NakValue); return; }
                foreach (byte side in Sides(p[5]))
                {
                    byte[] block = Block(cmd == Cmd.PEQFreq ? Cmd.PEQFreqBlock : Cmd.PEQQBlock, p[1], side);
                    block[3 + 2 * ((p[2] - 1) / 3)] = p[3];
                    block[4 + 2 * ((p[2] - 1) / 3)] = p[4];
                }
                break;
            case Cmd.EQGains:
            case Cmd.PEQGains:
            case Cmd.PEQFreqBlock:
            case Cmd.PEQQBlock:
                foreach (byte side in Sides(p[2]))
                {
                    byte[] v = (byte[])p.Clone();
                    v[2] = side;
                    Live[(cmd, p[1], side)] = v;
                }
                break;
            case Cmd.EQFlat:
                foreach (byte side in Sides(p[2]))
                {
                    for (int i = 0; i < 30; i++) Block(Cmd.EQGains, p[1], side)[3 + i] = 127;
                    for (int i = 0; i < 10; i++) Block(Cmd.PEQGains, p[1], side)[3 + i] = 127;
                }
                break;
            case Cmd.AdsRouting:
            case Cmd.OutDelay:
            case Cmd.OutDelayRight:
            case Cmd.Out180:
                if (p[2] > 1) { Send(tx, Nak, cmd, NakValue); return; }
                Live[(cmd, p[1], p[2])] = (byte[])p.Clone(); // per side
                break;
            case Cmd.ApfFreq:
            case Cmd.ApfQ:
            case Cmd.ApfOrder:
                if (p[2] > 1 || p[3] > 1) { Send(tx, Nak, cmd, NakValue); return; }
                Live[(cmd, p[1], (byte)(2 * p[2] + p[3]))] = (byte[])p.Clone(); // per side and band
                break;
            default:
                // Plain per-channel (or per-index) settings: the last write is the value.
                Live[(cmd, p.Length > 1 ? p[1] : (byte)0, 0)] = (byte[])p.Clone();
                break;
        }
        Send(tx, Ack, cmd);
    }

    /// <summary>Payload length of each command; negative: at least that long; 0: unknown.</summary>
    private static int ExpectedLength(byte cmd)
    {
        switch (cmd)
        {
            case Cmd.Hello: case Cmd.ReadInfo: case Cmd.ReadPIN: case Cmd.StoreAllPresets:
            case Cmd.RecallPreset: case Cmd.EnterBootloader: case Cmd.BC127Dfu: case Cmd.DisableTxRx:
                return 1;
            case Cmd.ReadStatus: case Cmd.ReadCommand: return -1;
            case Cmd.ResetHW: case Cmd.StorePreset: case Cmd.AutoConnect: case Cmd.ApfSettings: case Cmd.RtaResponseTime: return 2;
            case Cmd.InputGain: case Cmd.InputMute: case Cmd.AccuBassThreshold: case Cmd.AccuBassLevel: case Cmd.AccuBassBypass:
            case Cmd.PresetNumber: case Cmd.EQFlat: case Cmd.EQBypass: case Cmd.EQType: case Cmd.OutAcr3: case Cmd.OutMono:
            case Cmd.ChLinking: case Cmd.RtaRmsTC: case Cmd.ApfChannel:
                return 3;
            case Cmd.OutGain: case Cmd.OutMute: case Cmd.AdsRouting: case Cmd.XoverLowFreq: case Cmd.XoverHighFreq: case Cmd.XoverSlopes:
            case Cmd.Out180:
                return 4;
            case Cmd.OutDelay: case Cmd.OutDelayRight: case Cmd.ApfQ: case Cmd.ApfOrder: return 5;
            case Cmd.EQGain: case Cmd.PEQGain: return 5;
            case Cmd.PEQFreq: case Cmd.PEQQ: case Cmd.ApfFreq: return 6;
            case Cmd.OutSumming: return 7;
            case Cmd.BtName: return 8;
            case Cmd.PEQGains: return 13;
            case Cmd.PEQFreqBlock: case Cmd.PEQQBlock: return 23;
            case Cmd.PIN: return 25;
            case Cmd.PresetName: return 26;
            case Cmd.EQGains: return 33;
            default: return 0;
        }
    }

    private static bool IsChannelCommand(byte cmd)
    {
        switch (cmd)
        {
            case Cmd.InputGain: case Cmd.InputMute: case Cmd.AccuBassThreshold: case Cmd.AccuBassLevel: case Cmd.AccuBassBypass:
            case Cmd.EQGain: case Cmd.EQGains: case Cmd.EQFlat: case Cmd.EQBypass: case Cmd.EQType: case Cmd.PEQGain:
            case Cmd.PEQGains: case Cmd.PEQFreq: case Cmd.PEQFreqBlock: case Cmd.PEQQ: case Cmd.PEQQBlock:
            case Cmd.OutGain: case Cmd.OutMute: case Cmd.OutAcr3: case Cmd.OutMono: case Cmd.OutSumming: case Cmd.AdsRouting:
            case Cmd.XoverLowFreq: case Cmd.XoverHighFreq: case Cmd.XoverSlopes: case Cmd.OutDelay: case Cmd.OutDelayRight:
            case Cmd.Out180: case Cmd.ApfChannel: case Cmd.ApfFreq: case Cmd.ApfQ: case Cmd.ApfOrder:
                return true;
            default:
                return false;
        }
    }

    private int ChannelLimit(byte cmd)
    {
        return cmd == Cmd.InputGain || cmd == Cmd.InputMute ? InputCount : OutputCount;
    }

    private static IEnumerable<byte> Sides(byte link)
    {
        if (link == LinkBoth) return new[] { LinkLeft, LinkRight };
        return new[] { link == LinkRight ? LinkRight : LinkLeft };
    }

    /// <summary>The stored block write of a channel side, made when missing.</summary>
    private byte[] Block(byte cmd, byte ch, byte side)
    {
        byte[] v;
        if (!Live.TryGetValue((cmd, ch, side), out v))
        {
            v = new byte[ExpectedLength(cmd)];
            v[0] = cmd;
            v[1] = ch;
            v[2] = side;
            Live[(cmd, ch, side)] = v;
        }
        return v;
    }

    private byte Byte(byte cmd, byte ch, byte sub, int index, byte fallback = 0)
    {
        byte[] v = Param(cmd, ch, sub);
        return v != null && v.Length > index ? v[index] : fallback;
    }

    private void FactoryReset(bool resetPin)
    {
        Live.Clear();
        for (byte ch = 0; ch < InputCount; ch++)
        {
            Live[(Cmd.InputGain, ch, 0)] = new byte[] { Cmd.InputGain, ch, 159 }; // 0 dB
            Live[(Cmd.InputMute, ch, 0)] = new byte[] { Cmd.InputMute, ch, 0 };
        }
        for (byte ch = 0; ch < OutputCount; ch++)
        {
            Live[(Cmd.OutGain, ch, 0)] = new byte[] { Cmd.OutGain, ch, 255, 255 }; // 0 dB
            Live[(Cmd.OutMute, ch, 0)] = new byte[] { Cmd.OutMute, ch, 0, 0 };
            Live[(Cmd.OutMono, ch, 0)] = new byte[] { Cmd.OutMono, ch, 0 };
            Live[(Cmd.OutAcr3, ch, 0)] = new byte[] { Cmd.OutAcr3, ch, 0 };
            Live[(Cmd.AccuBassBypass, ch, 0)] = new byte[] { Cmd.AccuBassBypass, ch, 0 };
            Live[(Cmd.AccuBassLevel, ch, 0)] = new byte[] { Cmd.AccuBassLevel, ch, 0 };
            Live[(Cmd.AccuBassThreshold, ch, 0)] = new byte[] { Cmd.AccuBassThreshold, ch, 0 };
            Live[(Cmd.EQBypass, ch, 0)] = new byte[] { Cmd.EQBypass, ch, 0 };
            foreach (byte side in new[] { LinkLeft, LinkRight })
            {
                for (int i = 0; i < 30; i++) Block(Cmd.EQGains, ch, side)[3 + i] = 127;
                for (int i = 0; i < 10; i++) Block(Cmd.PEQGains, ch, side)[3 + i] = 127;
            }
        }
        Preset = 0;
        for (int i = 0; i < 4; i++) MemoryNames[i] = "Memory " + (i + 1);
        if (resetPin) Pin = "1234";
        _remoteLevel = 255;
    }

    private static SortedDictionary<(byte, byte, byte), byte[]> Copy(SortedDictionary<(byte, byte, byte), byte[]> from)
    {
        var to = new SortedDictionary<(byte, byte, byte), byte[]>();
        foreach (var kv in from) to[kv.Key] = (byte[])kv.Value.Clone();
        return to;
    }

    private List<byte> Info()
    {
        List<byte> r = new List<byte> { Cmd.ReadInfo };
        Counted(r, Product);
        Counted(r, FirmwareVersion);
        r.Add((byte)(BtModulePresent ? 1 : 0));
        Counted(r, BtModulePresent ? BtModuleVersion : "");
        r.AddRange(new[] { (byte)(AdsMaestro ? 1 : 0), (byte)(AutoConnect ? 1 : 0), (byte)(ApfEnabled ? 1 : 0), (byte)Preset });
        foreach (string name in MemoryNames) r.AddRange(Padded(name, 24));
        return r;
    }

    private static void Counted(List<byte> r, string s)
    {
        byte[] b = Encoding.ASCII.GetBytes(s ?? "");
        r.Add((byte)b.Length);
        r.AddRange(b);
    }

    private static byte[] Padded(string s, int n)
    {
        byte[] b = new byte[n];
        byte[] t = Encoding.ASCII.GetBytes(s ?? "");
        Array.Copy(t, b, Math.Min(n, t.Length));
        return b;
    }

    private static string Text(byte[] p, int from, int n)
    {
        int end = from;
        while (end < from + n && end < p.Length && p[end] != 0) end++;
        return Encoding.ASCII.GetString(p, from, end - from);
    }

    // ---- measurements -------------------------------------------------------------------------

    /// <summary>A gain byte read at the middle of its step, so EQ byte 127 is 0 dB.</summary>
    private static double Db(byte b, double min, double max) { return Math.Min(max, min + (b + 0.5) / 255.0 * (max - min)); }

    public double InputGainDb(int ch) { return Db(Byte(Cmd.InputGain, (byte)ch, 0, 2, 159), -20, 12); }
    public bool InputMuted(int ch) { return Byte(Cmd.InputMute, (byte)ch, 0, 2) != 0; }

    /// <summary>Level at input ch after its gain, dB; -inf when muted.</summary>
    public double InputSignalDb(int ch)
    {
        return InputMuted(ch) ? double.NegativeInfinity : InputLevelDb + InputGainDb(ch);
    }

    public bool Clipping
    {
        get
        {
            for (int ch = 0; ch < InputCount; ch++) if (InputSignalDb(ch) > ClipThresholdDb) return true;
            return false;
        }
    }

    /// <summary>Strongest input summed into output ch (input 0 until the summing is set).</summary>
    public double OutputSourceDb(int ch)
    {
        byte[] sum = Param(Cmd.OutSumming, (byte)ch);
        double db = double.NegativeInfinity;
        for (int i = 0; i < InputCount; i++)
        {
            if (sum == null ? i == 0 : (i < 5 && sum[2 + i] != 0)) db = Math.Max(db, InputSignalDb(i));
        }
        return db;
    }

    /// <summary>Output level of a side in dB: byte 255 is 0 dB, 0 is -60 dB.</summary>
    public double OutputLevelDb(int ch, bool right)
    {
        return -60 + Byte(Cmd.OutGain, (byte)ch, 0, right ? 3 : 2, 255) / 255.0 * 60;
    }

    public bool AccuBassActive(int ch)
    {
        if (Byte(Cmd.AccuBassBypass, (byte)ch, 0, 2) != 0 || Byte(Cmd.AccuBassLevel, (byte)ch, 0, 2) == 0) return false;
        double thresholdDb = -60 + Byte(Cmd.AccuBassThreshold, (byte)ch, 0, 2) / 255.0 * 60;
        return OutputSourceDb(ch) + OutputLevelDb(ch, false) < thresholdDb;
    }

    /// <summary>
    /// RTA levels of input 0: the pink noise has equal energy per 1/3 octave, so every band reads
    /// the same; 64 is nominal level, linear in amplitude, 255 at most.
    /// </summary>
    public byte[] InputRta()
    {
        byte[] r = new byte[30];
        for (int i = 0; i < 30; i++) r[i] = Level(InputCount > 0 ? InputSignalDb(0) : double.NegativeInfinity);
        return r;
    }

    /// <summary>RTA levels of the left side of output ch: the pink noise through level, EQ, crossover and room.</summary>
    public byte[] OutputRta(int ch)
    {
        byte[] r = new byte[30];
        if (Byte(Cmd.OutMute, (byte)ch, 0, 2) != 0) return r;
        double db = OutputSourceDb(ch) + OutputLevelDb(ch, false);
        for (int i = 0; i < 30; i++) r[i] = Level(db + EqDb(ch, Bands[i]) + CrossoverDb(ch, Bands[i]) + RoomResponseDb[i]);
        return r;
    }

    private static byte Level(double db)
    {
        if (double.IsNegativeInfinity(db)) return 0;
        return (byte)Math.Max(0, Math.Min(255, Math.Round(64 * Math.Pow(10, db / 20))));
    }

    /// <summary>Gain of the left side's EQ at f: the 30 bands, or the ten parametric filters.</summary>
    public double EqDb(int ch, double f)
    {
        if (Byte(Cmd.EQBypass, (byte)ch, 0, 2) != 0) return 0;
        if (Byte(Cmd.EQType, (byte)ch, 0, 2) == 1)
        {
            double db = 0;
            byte[] g = Param(Cmd.PEQGains, (byte)ch, LinkLeft), fr = Param(Cmd.PEQFreqBlock, (byte)ch, LinkLeft), q = Param(Cmd.PEQQBlock, (byte)ch, LinkLeft);
            for (int i = 0; i < 10; i++)
            {
                double gain = g == null ? 0 : Db(g[3 + i], -12, 12);
                double f0 = fr == null ? new[] { 31.5, 63, 125, 250, 500, 1000, 2000, 4000, 8000, 16000 }[i] : fr[3 + 2 * i] | (fr[4 + 2 * i] << 8);
                double qv = q == null ? 1.41 : (q[3 + 2 * i] | (q[4 + 2 * i] << 8)) / 65535.0 * 30 + 0.25;
                db += PeakingDb(f, Math.Max(f0, 20), gain, Math.Max(qv, 0.25));
            }
            return db;
        }
        byte[] eq = Param(Cmd.EQGains, (byte)ch, LinkLeft);
        int band = Array.IndexOf(Bands, f);
        return eq == null || band < 0 ? 0 : Db(eq[3 + band], -12, 12);
    }

    /// <summary>Magnitude of a peaking biquad (48 kHz) at f, dB.</summary>
    private static double PeakingDb(double f, double f0, double gainDb, double q)
    {
        double fs = 48000, a = Math.Pow(10, gainDb / 40), w0 = 2 * Math.PI * f0 / fs, alpha = Math.Sin(w0) / (2 * q), w = 2 * Math.PI * f / fs;
        double[] b = { 1 + alpha * a, -2 * Math.Cos(w0), 1 - alpha * a }, d = { 1 + alpha / a, -2 * Math.Cos(w0), 1 - alpha / a };
        Func<double[], double> mag2 = c =>
        {
            double re = c[0] + c[1] * Math.Cos(w) + c[2] * Math.Cos(2 * w), im = -c[1] * Math.Sin(w) - c[2] * Math.Sin(2 * w);
            return re * re + im * im;
        };
        return 10 * Math.Log10(mag2(b) / mag2(d));
    }

    /// <summary>Butterworth high pass and low pass of the output's crossover at f, dB.</summary>
    public double CrossoverDb(int ch, double f)
    {
        double db = 0;
        foreach (var x in Crossover(ch))
        {
            if (x.order <= 0 || x.fc <= 0) continue;
            double ratio = x.highPass ? x.fc / f : f / x.fc;
            db += -10 * Math.Log10(1 + Math.Pow(ratio, 2 * x.order));
        }
        return db;
    }

    // ---- status and RTA answers ----------------------------------------------------------------

    private List<byte> Status(byte rtaChannel)
    {
        List<byte> s = new List<byte> { Cmd.ReadStatus, (byte)Preset, (byte)(Clipping ? 0 : 1), (byte)OutputCount };
        for (byte ch = 0; ch < OutputCount; ch++)
        {
            s.Add((byte)(AccuBassActive(ch) ? 1 : 0));
            s.Add(Byte(Cmd.OutGain, ch, 0, 2, 255));
            s.Add(Byte(Cmd.OutGain, ch, 0, 3, 255));
        }
        s.AddRange(InputRta());
        s.Add(rtaChannel);
        s.AddRange(OutputCount > 0 ? OutputRta(rtaChannel) : new byte[30]);
        return s;
    }

    // ---- bootloader and DFU -------------------------------------------------------------------

    private void Bootloader(byte[] data, List<byte[]> tx)
    {
        _bootBuffer.AddRange(data);
        while (_bootBuffer.Count > 0)
        {
            if (_bootBuffer[0] == 0) { _bootBuffer.RemoveAt(0); continue; }
            int len = _bootBuffer[0];
            if (len < 3) { _bootBuffer.RemoveAt(0); Raw(tx, 0x33); continue; }
            if (_bootBuffer.Count < len) return;
            byte[] packet = _bootBuffer.Take(len).ToArray();
            _bootBuffer.RemoveRange(0, len);
            int sum = 0;
            for (int i = 2; i < len; i++) sum += packet[i];
            Raw(tx, BootPacket(packet, (sum & 0xFF) == packet[1]) ? (byte)0xCC : (byte)0x33);
            if (Mode != UnitMode.Bootloader) return;
        }
    }

    private bool BootPacket(byte[] p, bool checksumOk)
    {
        if (!checksumOk) return false;
        switch (p[2])
        {
            case 0x20: // ping
                return p.Length == 3;
            case 0x21: // download: address and size, big-endian
                if (p.Length != 11) return false;
                int size = (p[7] << 24) | (p[8] << 16) | (p[9] << 8) | p[10];
                if (size <= 0 || size > BootloaderCapacity) return false;
                BootloaderAddress = (p[3] << 24) | (p[4] << 16) | (p[5] << 8) | p[6];
                _bootSize = size;
                _bootImage = new List<byte>();
                return true;
            case 0x24: // send_data
                if (_bootImage == null || _bootImage.Count + p.Length - 3 > _bootSize) return false;
                _bootImage.AddRange(p.Skip(3));
                return true;
            case 0x25: // reset: a complete image is booted
                if (p.Length != 3) return false;
                if (_bootImage != null && _bootImage.Count == _bootSize)
                {
                    BootloaderImage = _bootImage.ToArray();
                    string v = VersionTag(BootloaderImage);
                    if (v != null) FirmwareVersion = v;
                }
                _bootImage = null;
                Mode = UnitMode.Normal;
                return true;
            default:
                return false;
        }
    }

    private void Dfu(byte[] data, List<byte[]> tx)
    {
        int left = DfuImageSize - _dfuImage.Count;
        if (data.Length != Math.Min(DfuPacketSize, left))
        {
            Raw(tx, 0x0F);
            Mode = UnitMode.Normal;
            return;
        }
        _dfuImage.AddRange(data);
        Raw(tx, 0x0E);
        if (_dfuImage.Count < DfuImageSize)
        {
            Raw(tx, 0x14);
            return;
        }
        DfuImage = _dfuImage.ToArray();
        string v = VersionTag(DfuImage);
        if (v != null) BtModuleVersion = v;
        Raw(tx, 0x0E); // image complete
        Mode = UnitMode.Normal;
    }

    /// <summary>A version an image carries as "FWVER:" followed by the text up to a zero byte.</summary>
    private static string VersionTag(byte[] image)
    {
        byte[] tag = Encoding.ASCII.GetBytes("FWVER:");
        for (int i = 0; i + tag.Length < image.Length; i++)
        {
            int k = 0;
            while (k < tag.Length && image[i + k] == tag[k]) k++;
            if (k < tag.Length) continue;
            int end = i + k;
            while (end < image.Length && image[end] >= 0x21 && image[end] < 0x7F && end - i - k < 16) end++;
            return end > i + k ? Encoding.ASCII.GetString(image, i + k, end - i - k) : null;
        }
        return null;
    }

    // ---- product ------------------------------------------------------------------------------

    private struct XoverFilter { public bool highPass; public double fc; public int order; }

    /// <summary>High pass at the low frequency, low pass at the high one; slope option i is order i + 1.</summary>
    private IEnumerable<XoverFilter> Crossover(int ch)
    {
        byte[] lo = Param(Cmd.XoverLowFreq, (byte)ch), hi = Param(Cmd.XoverHighFreq, (byte)ch), slopes = Param(Cmd.XoverSlopes, (byte)ch);
        if (lo != null) yield return new XoverFilter { highPass = true, fc = (lo[2] << 8) | lo[3], order = slopes == null ? 1 : slopes[2] + 1 };
        if (hi != null) yield return new XoverFilter { highPass = false, fc = (hi[2] << 8) | hi[3], order = slopes == null ? 1 : slopes[3] + 1 };
    }

    /// <summary>Name and channel counts from Resources/config.json beside the program.</summary>
    private void LoadProduct(string product)
    {
        InputCount = 4;
        OutputCount = 8;
        Product = string.IsNullOrEmpty(product) ? "DSP" : product;
        string path = Path.Combine(AppContext.BaseDirectory, "Resources", "config.json");
        if (!File.Exists(path)) return;
        JArray devices = (JArray)JObject.Parse(File.ReadAllText(path))["devices"];
        if (devices == null || devices.Count == 0) return;
        JToken device = devices.FirstOrDefault(d => (string)d["name"] == product) ?? devices[0];
        if (!string.IsNullOrEmpty(product) && (string)device["name"] != product) throw new ArgumentException("No product named " + product + " in " + path);
        Product = (string)device["name"];
        InputCount = ((JArray)device["inputChannels"]).Count;
        OutputCount = ((JArray)device["outputChannels"]).Count;
        if (!ScanCodes.ContainsKey(Product)) ScanCodes[Product] = (char)('A' + devices.IndexOf(device));
    }
}
