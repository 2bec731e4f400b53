using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using UnityEngine;

/// <summary>
/// Singleton holding the app state shared by every screen: the selected device, the connection and
/// hardware information, the change flags, and the site-file and RTA-file reading and writing.
/// </summary>
public class Persister : MonoBehaviour {

    private static Persister _instance;
    public static Persister instance {
        get { return _instance; }
    }

    // Device
    [HideInInspector]
    public Device currentDevice;
    [HideInInspector]
    public byte currentDeviceIndex;
    [HideInInspector]
    public EQObject eq = new EQObject();
    [HideInInspector]
    public RTAObject inputRTA = new RTAObject();
    [HideInInspector]
    public RTAObject outputRTA = new RTAObject();
    /// <summary>
    /// Set by HeaderPanel.ChangeProduct; onDeviceSelected then loads the device's defaults.
    /// </summary>
    [HideInInspector]
    public bool mustSetDefaultValues = false;

    // Change flags: memParamChanged for preset parameters, globalParamChanged for the rest (names)
    [HideInInspector]
    public bool memParamChanged = false;
    [HideInInspector]
    public bool globalParamChanged = false;
    [HideInInspector]
    public bool memRTAStoredChange = false;

    // Files
    [HideInInspector]
    public string currentFileName = "";
    [HideInInspector]
    public string currentRTAFileName = "";
    /// <summary>
    /// Product named by a site file that was refused because another product is connected.
    /// </summary>
    [HideInInspector]
    public string siteFileProduct = "";
    /// <summary>
    /// Set while the parameters of a loaded site file are being sent to the hardware.
    /// </summary>
    [HideInInspector]
    public bool sendingLoadedFileToHW = false;
    [HideInInspector]
    public string appDestinationFolder = "";

    // Presets
    [HideInInspector]
    public string[] memoriesNames = { "Memory 1", "Memory 2", "Memory 3", "Memory 4" };
    [HideInInspector]
    public int presetFromHW = 0;
    [HideInInspector]
    public bool recallAfterLostConnection = false;
    [HideInInspector]
    public float lastClickTime = 0;
    public float doubleClickThreshold = 0.5f;

    // Hardware
    [HideInInspector]
    public bool txInProgress = false;
    [HideInInspector]
    public bool hardwareIsAlive = false;
    [HideInInspector]
    public string hardwarePIN = null;
    [HideInInspector]
    public string hardwareFirmwareVersion = "";
    [HideInInspector]
    public string hardwareProduct = "";
    [HideInInspector]
    public string HWSerialNumber = "";
    [HideInInspector]
    public bool milcClicpStatus = false;
    /// <summary>
    /// AccuBass LED of each output channel, indexed by channel number.
    /// </summary>
    [HideInInspector]
    public bool[] accubassLEDStatus = new bool[Memory.cMaxChannels];
    [HideInInspector]
    public bool isAPFSettingsEnable = false;
    [HideInInspector]
    public bool streamAutoconnect = false;
    [HideInInspector]
    public bool masterPINWasEntered = false;
    [HideInInspector]
    public bool isADSMaestroHWOnline = false;
    public bool isADSMaestroOfflineEditingOn = false;
    [HideInInspector]
    public bool mustUpdateToolsMenu = false;

    // Bluetooth
    [HideInInspector]
    public List<string> availableBluetoothModules = new List<string>();
    [HideInInspector]
    public List<string> availableBluetoothModulesFancyNames = new List<string>();
    [HideInInspector]
    public int _prevBLEDevicesCount = 0;
    [HideInInspector]
    public bool isBC127Connected = false;
    [HideInInspector]
    public string BC127FWVersion = "";
    [HideInInspector]
    public string BC127FWFilePath = "";
    /// <summary>
    /// The AC-BT24 (BC127) firmware this app expects, "v" then digits and dots.
    /// </summary>
    public string BC127firmwareVersionFromFile = "v7.3.1";
    public bool EnableBC127FWUpdate = true;
    public bool EnableAWSFeatures = true;

    // Versions shown by About and the session log
    [HideInInspector]
    public string version = "";
    public string buildDateCommitFromPyScript = "";
    public string firmwareCommitFromFile = "";

    [HideInInspector]
    public bool _isSelectedOutVerticalScrollBar = false;

    void Awake () {
        // If there is not already an instance of Persister, set it to this.
        if (_instance == null) {
            _instance = this;

            //Sets this to not be destroyed when reloading scene.
            DontDestroyOnLoad(this.gameObject);

            version = Application.version;
            appDestinationFolder = Application.persistentDataPath;

            // Subscribed before any panel, so the defaults are in place when the panels load the
            // new device.
            HeaderPanel.onDeviceSelected += onDeviceSelected;
        }
        //If an instance already exists, destroy whatever this object is to enforce the singleton.
        else {
            Destroy(this);
        }
    }

    private void onDeviceSelected(Device device)
    {
        if (mustSetDefaultValues)
        {
            mustSetDefaultValues = false;
            setDeviceDefaultValues(device);
        }
    }

    /// <summary>
    /// Factory settings of every channel: gains, levels and switches neutral, flat EQ, ISO PEQ
    /// bands, all-pass off, crossover and summing from config.json. For the current device the
    /// memory names are reset, the pairs unlinked and every preset filled with these settings.
    /// </summary>
    public void setDeviceDefaultValues(Device device)
    {
        // Found by name, since CommManager also passes a fresh copy that is not in the list.
        Device configDevice = JSONReader.instance.readSpecificDevice(JSONReader.instance.devices.FindIndex((Device d) => d.name == device.name));

        for (int i = 0; i < device.inputChannels.Count; i++)
        {
            InputChannel channel = device.inputChannels[i];
            channel.chName = configDevice.inputChannels[i].chName;
            channel.inputGain = device.default_gain_input;
            channel.muteOn = false;
            channel.left180DegOn = false;
            channel.right180DegOn = false;
            channel.mono180degOn = false;
            channel.leftDelay = 0;
            channel.rightDelay = 0;
            channel.monoDelay = 0;
        }

        for (int i = 0; i < device.outputChannels.Count; i++)
        {
            OutputChannel channel = device.outputChannels[i];
            channel.chName = configDevice.outputChannels[i].chName;
            channel.inputSummingChannels = channel.defaultInputSummingChannels;

            channel.levelLeft = StaticVars.OUTCH_LEVEL_MIN;
            channel.levelRight = StaticVars.OUTCH_LEVEL_MIN;
            channel.muteOnLeft = false;
            channel.muteOnRight = false;
            channel.monoOn = false;
            channel.ACR3LevelOn = false;
            channel.ADSOutputRoutingLeft = StaticVars.ADS_OUT_CHANNEL_NOT_USED;
            channel.ADSOutputRoutingRight = StaticVars.ADS_OUT_CHANNEL_NOT_USED;

            channel.accubassLevel = 0;
            channel.accubassThres = 0;
            channel.accubassBypassOn = false;

            channel.xoverLowFreq = configDevice.outputChannels[i].xoverLowFreq;
            channel.xoverHighFreq = configDevice.outputChannels[i].xoverHighFreq;
            channel.xoverLowSlope = 0;
            channel.xoverHighSlope = 0;
            channel.leftDelay = 0;
            channel.rightDelay = 0;
            channel.monoDelay = 0;
            channel._180degOnLeft = false;
            channel._180degOnRight = false;

            channel.EQBypass = false;
            channel.EQLinkState = StaticVars.EQ_LINK_YES;
            for (int j = 0; j < StaticVars.EQ_PARAMS_IN_PRESET; j++)
            {
                channel.EQValuesLeft[j] = 0;
                channel.EQValuesRight[j] = 0;
            }
            for (int j = 0; j < StaticVars.PEQ_PARAMS; j++)
            {
                channel.PEQValuesLeft[j] = 0;
                channel.PEQValuesRight[j] = 0;
                channel.PEQFrequencyLeft[j] = (float)EQBaseController.ISOPEQBands[j];
                channel.PEQFrequencyRight[j] = (float)EQBaseController.ISOPEQBands[j];
                channel.QValuesLeft[j] = 2.87f;
                channel.QValuesRight[j] = 2.87f;
            }

            channel.APFChState = 0;
            for (int j = 0; j < 2; j++)
            {
                channel.APFFreqLeft[j] = 1000f;
                channel.APFFreqRight[j] = 1000f;
                channel.APFQLeft[j] = 0.7f;
                channel.APFQRight[j] = 0.7f;
                channel.APFOrderOptionLeft[j] = 0;
                channel.APFOrderOptionRight[j] = 0;
            }
        }

        if (device == currentDevice)
        {
            for (int i = 0; i < memoriesNames.Length; i++)
            {
                memoriesNames[i] = JsonController.GetText(TextID.memory_lowercase, "Memory") + " " + (i + 1).ToString();
            }
            MemoriesModifier.mustUpdateMemoriesNamesTextBoxes = true;

            MemoriesModifier.currentChLinking = new ChLinking();
            initMemories();
            for (int i = 0; i < Memory.cMaxMemoryPresets; i++)
            {
                MemoriesModifier.storePreset(i);
            }
        }
    }

    /// <summary>
    /// Same as MemoriesModifier.Update, for the product AppLoader selects before MainScene exists.
    /// </summary>
    private static void initMemories()
    {
        if (MemoriesModifier.memories.Count == 0)
        {
            for (int i = 0; i < Memory.cMaxMemoryPresets; i++)
            {
                Memory memory = new Memory();
                memory.init();
                MemoriesModifier.memories.Add(memory);
            }
        }
    }

    /// <summary>
    /// Site file: the product, the live parameters of every channel and the pair linking, then
    /// the four presets with their names. Parameters are XML attributes named as the fields.
    /// </summary>
    public void writeXMLFile(FileStream fs)
    {
        XElement root = new XElement("SiteFile",
            new XAttribute("product", currentDevice.name),
            new XAttribute("eqType", (int)EQObject.eqType));

        XElement deviceElement = new XElement("Device");
        foreach (InputChannel channel in currentDevice.inputChannels)
        {
            deviceElement.Add(writeFields("InputChannel", channel));
        }
        foreach (OutputChannel channel in currentDevice.outputChannels)
        {
            deviceElement.Add(writeFields("OutputChannel", channel));
        }
        deviceElement.Add(writeFields("ChLinking", MemoriesModifier.currentChLinking));
        root.Add(deviceElement);

        for (int p = 0; p < Memory.cMaxMemoryPresets; p++)
        {
            Memory memory = MemoriesModifier.memories[p];
            XElement memoryElement = new XElement("Memory",
                new XAttribute("index", p),
                new XAttribute("name", memoriesNames[p]));
            for (int i = 0; i < currentDevice.inputChannels.Count; i++)
            {
                memoryElement.Add(writeFields("InputChannel", memory.inputChannelMemories[i]));
            }
            for (int i = 0; i < currentDevice.outputChannels.Count; i++)
            {
                memoryElement.Add(writeFields("OutputChannel", memory.outputChannelMemories[i]));
            }
            memoryElement.Add(writeFields("ChLinking", memory.chLinking));
            root.Add(memoryElement);
        }

        root.Save(fs);
    }

    /// <summary>
    /// A file for another product than the connected one is refused: only siteFileProduct and the
    /// warning flag are set. Otherwise its product is selected, its parameters and presets are
    /// loaded and, while the hardware is online, sent to it.
    /// </summary>
    public void readXMLFile(FileStream fs)
    {
        XElement root = XElement.Load(fs);
        string product = root.Attribute("product").Value;

        if (hardwareIsAlive && product != hardwareProduct)
        {
            siteFileProduct = product;
            HeaderPanel.mustShowFileNotLoadedWarning = true;
            return;
        }

        int productIdx = JSONReader.instance.devices.FindIndex((Device d) => d.name == product);
        currentDevice = JSONReader.instance.devices[productIdx];
        EQObject.eqType = (EQObject.equalizerType)int.Parse(root.Attribute("eqType").Value);

        XElement deviceElement = root.Element("Device");
        int idx = 0;
        foreach (XElement element in deviceElement.Elements("InputChannel"))
        {
            readFields(element, currentDevice.inputChannels[idx++]);
        }
        idx = 0;
        foreach (XElement element in deviceElement.Elements("OutputChannel"))
        {
            readFields(element, currentDevice.outputChannels[idx++]);
        }
        readFields(deviceElement.Element("ChLinking"), MemoriesModifier.currentChLinking);

        foreach (XElement memoryElement in root.Elements("Memory"))
        {
            int p = int.Parse(memoryElement.Attribute("index").Value);
            Memory memory = MemoriesModifier.memories[p];
            memoriesNames[p] = memoryElement.Attribute("name").Value;

            idx = 0;
            foreach (XElement element in memoryElement.Elements("InputChannel"))
            {
                readFields(element, memory.inputChannelMemories[idx++]);
            }
            idx = 0;
            foreach (XElement element in memoryElement.Elements("OutputChannel"))
            {
                readFields(element, memory.outputChannelMemories[idx++]);
            }
            readFields(memoryElement.Element("ChLinking"), memory.chLinking);
        }

        // false keeps the device just filled; the panels reload it through onDeviceSelected.
        HeaderPanel.ChangeProduct(productIdx, false);
        MemoriesModifier.mustUpdateMemoriesNamesTextBoxes = true;

        if (hardwareIsAlive)
        {
            StartCoroutine(sendLoadedFileToHWCoroutine());
        }
    }

    /// <summary>
    /// RTA file: each stored RTA memory as its band levels.
    /// </summary>
    public void writeRTAXMLFile(FileStream fs)
    {
        XElement root = new XElement("RTAFile");
        for (int i = 0; i < RTABaseController.rtaMemories.Length; i++)
        {
            if (RTABaseController.rtaMemories[i] != null)
            {
                root.Add(new XElement("RTAMemory",
                    new XAttribute("index", i),
                    new XAttribute("rtaData", string.Join(";", RTABaseController.rtaMemories[i]))));
            }
        }
        root.Save(fs);
        memRTAStoredChange = false;
    }

    /// <summary>
    /// Slots missing from the file are left empty.
    /// </summary>
    public void readRTAXMLFile(FileStream fs)
    {
        XElement root = XElement.Load(fs);
        for (int i = 0; i < RTABaseController.rtaMemories.Length; i++)
        {
            RTABaseController.rtaMemories[i] = null;
        }
        foreach (XElement element in root.Elements("RTAMemory"))
        {
            int idx = int.Parse(element.Attribute("index").Value);
            RTABaseController.rtaMemories[idx] = Array.ConvertAll(element.Attribute("rtaData").Value.Split(';'), byte.Parse);
        }
        memRTAStoredChange = false;
    }

    /// <summary>
    /// One attribute per public field that is set; arrays and lists are written as ';'-separated
    /// values.
    /// </summary>
    private static XElement writeFields(string name, object source)
    {
        XElement element = new XElement(name);
        foreach (FieldInfo field in source.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            object value = field.GetValue(source);
            if (value is IList list)
            {
                string[] items = new string[list.Count];
                for (int i = 0; i < list.Count; i++)
                {
                    items[i] = Convert.ToString(list[i], CultureInfo.InvariantCulture);
                }
                element.SetAttributeValue(field.Name, string.Join(";", items));
            }
            else if (value != null)
            {
                element.SetAttributeValue(field.Name, Convert.ToString(value, CultureInfo.InvariantCulture));
            }
        }
        return element;
    }

    /// <summary>
    /// Arrays and lists keep their length and are filled element by element. A field with no
    /// attribute (a null string when written) keeps its value.
    /// </summary>
    private static void readFields(XElement element, object target)
    {
        foreach (FieldInfo field in target.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            XAttribute attribute = element.Attribute(field.Name);
            if (attribute == null)
                continue;

            object value = field.GetValue(target);
            if (value is IList list)
            {
                Type itemType = field.FieldType.IsArray ? field.FieldType.GetElementType() : field.FieldType.GetGenericArguments()[0];
                string[] items = attribute.Value.Split(';');
                for (int i = 0; i < list.Count && i < items.Length; i++)
                {
                    list[i] = Convert.ChangeType(items[i], itemType, CultureInfo.InvariantCulture);
                }
            }
            else
            {
                field.SetValue(target, Convert.ChangeType(attribute.Value, field.FieldType, CultureInfo.InvariantCulture));
            }
        }
    }

    /// <summary>
    /// Sends every parameter of the loaded device, the pair linking and the preset names, one
    /// command every 0.1 s so none is dropped while a transmission is in progress, then stores
    /// them in the current preset of the hardware.
    /// </summary>
    private IEnumerator sendLoadedFileToHWCoroutine()
    {
        sendingLoadedFileToHW = true;
        HeaderPanel.pleaseWaitMessage.Show(JsonController.GetText(TextID.dont_close_app, "Please wait and don't close the app..."), "", "");

        List<Action> commands = new List<Action>();
        foreach (InputChannel c in currentDevice.inputChannels)
        {
            commands.Add(() => InputGainModifier.sendInputGainToDSP(c.chNumber, c.inputGain, false));
            commands.Add(() => InputGainModifier.sendInputMuteToDSP(c.chNumber, c.muteOn));
        }
        foreach (OutputChannel c in currentDevice.outputChannels)
        {
            commands.Add(() => SummingModifier.sendOutputLevelToDSPs(c.chNumber, c.levelLeft, c.levelRight, false));
            commands.Add(() => SummingModifier.sendOutputMuteToDSP(c.chNumber, c.muteOnLeft, c.muteOnRight));
            commands.Add(() => SummingModifier.sendOutputMonoToDSPs(c.chNumber, c.monoOn));
            commands.Add(() => SummingModifier.sendChannelSummingToDSPs(c.chNumber, c.inputSummingChannels));
            commands.Add(() => SummingModifier.sendACR3LevelToHardware(c.chNumber, c.ACR3LevelOn));
            commands.Add(() => AccuBassModifier.sendAccubassLevelToDSPs(c.chNumber, c.accubassLevel, false));
            commands.Add(() => AccuBassModifier.sendAccubassThresholdToDSPs(c.chNumber, c.accubassThres, false));
            commands.Add(() => AccuBassModifier.sendAccubassBypassToDSPs(c.chNumber, c.accubassBypassOn));
            commands.Add(() => CrossoverOutDelayModifier.sendOutputDelayLeftMonoToDSPs(c.chNumber, c.isChMono ? c.monoDelay : c.leftDelay, false));
            commands.Add(() => CrossoverOutDelayModifier.sendOutputDelayRightToDSPs(c.chNumber, c.rightDelay, false));
            commands.Add(() => CrossoverOutDelayModifier.sendOutput180degToDSP(c.chNumber, 0, c._180degOnLeft));
            commands.Add(() => CrossoverOutDelayModifier.sendOutput180degToDSP(c.chNumber, 1, c._180degOnRight));
            commands.Add(() => CrossoverOutDelayModifier.sendXOverLowFreqToDSPs(c.chNumber, (int)c.xoverLowFreq, false));
            commands.Add(() => CrossoverOutDelayModifier.sendXOverHighFreqToDSPs(c.chNumber, (int)c.xoverHighFreq, false));
            commands.Add(() => CrossoverOutDelayModifier.sendXOverSlopeToDSPs(c.chNumber, c.xoverLowSlope, c.xoverHighSlope));
            commands.Add(() => OutputAllPassModifier.sendAPFChannelToDSP(c.chNumber, c.APFChState));
            for (byte band = 0; band < 2; band++)
            {
                byte b = band;
                commands.Add(() => OutputAllPassModifier.sendAPFFreqToDSP(c.chNumber, 0, b, c.APFFreqLeft[b], false));
                commands.Add(() => OutputAllPassModifier.sendAPFFreqToDSP(c.chNumber, 1, b, c.APFFreqRight[b], false));
                commands.Add(() => OutputAllPassModifier.sendAPF_QToDSP(c.chNumber, 0, b, c.APFQLeft[b]));
                commands.Add(() => OutputAllPassModifier.sendAPF_QToDSP(c.chNumber, 1, b, c.APFQRight[b]));
                commands.Add(() => OutputAllPassModifier.sendAPFOrderToDSP(c.chNumber, 0, b, c.APFOrderOptionLeft[b]));
                commands.Add(() => OutputAllPassModifier.sendAPFOrderToDSP(c.chNumber, 1, b, c.APFOrderOptionRight[b]));
            }
            // Both sides as in the link copy sequence, then the side the link state edits, so the
            // hardware ends in that link state.
            commands.Add(() => EQBaseController.sendEQTypeToDSP((byte)EQObject.eqType, c.chNumber));
            if (EQObject.eqType != StaticVars.EQ_IS_PEQ_BAND)
            {
                commands.Add(() => EQBaseController.sendEQAllBandsToDSP(c.chNumber, c.EQValuesLeft, StaticVars.EQ_LINK_NO, false));
                commands.Add(() => EQBaseController.sendEQAllBandsToDSP(c.chNumber, c.EQValuesRight, StaticVars.EQ_LINK_RIGHT, false));
                commands.Add(() => EQBaseController.sendEQAllBandsToDSP(c.chNumber, (c.EQLinkState == StaticVars.EQ_LINK_RIGHT) ? c.EQValuesRight : c.EQValuesLeft, c.EQLinkState, false));
            }
            else
            {
                commands.Add(() => EQBaseController.sendPEQAllBandsToDSP(c.chNumber, c.PEQValuesLeft, StaticVars.EQ_LINK_NO, false));
                commands.Add(() => EQBaseController.sendPEQAllFreqsToDSP(c.chNumber, c.PEQFrequencyLeft, StaticVars.EQ_LINK_NO));
                commands.Add(() => EQBaseController.sendPEQAllQFilterToDSP(c.chNumber, c.QValuesLeft, StaticVars.EQ_LINK_NO));
                commands.Add(() => EQBaseController.sendPEQAllBandsToDSP(c.chNumber, c.PEQValuesRight, StaticVars.EQ_LINK_RIGHT, false));
                commands.Add(() => EQBaseController.sendPEQAllFreqsToDSP(c.chNumber, c.PEQFrequencyRight, StaticVars.EQ_LINK_RIGHT));
                commands.Add(() => EQBaseController.sendPEQAllQFilterToDSP(c.chNumber, c.QValuesRight, StaticVars.EQ_LINK_RIGHT));
                commands.Add(() => EQBaseController.sendPEQAllBandsToDSP(c.chNumber, (c.EQLinkState == StaticVars.EQ_LINK_RIGHT) ? c.PEQValuesRight : c.PEQValuesLeft, c.EQLinkState, false));
            }
            commands.Add(() => EQBaseController.sendEQBypassToDSP(c.chNumber, c.EQBypass));
        }

        ChLinking links = MemoriesModifier.currentChLinking;
        commands.Add(() => SummingModifier.sendChLinkToHardware(StaticVars.LINK_12_34_INDEX, links.link12_34));
        commands.Add(() => SummingModifier.sendChLinkToHardware(StaticVars.LINK_56_78_INDEX, links.link56_78));
        commands.Add(() => SummingModifier.sendChLinkToHardware(StaticVars.LINK_9_10_INDEX, links.link9_10));
        commands.Add(() => SummingModifier.sendChLinkToHardware(StaticVars.LINK_34_56_INDEX, links.link34_56));
        commands.Add(() => SummingModifier.sendChLinkToHardware(StaticVars.LINK_7_8_INDEX, links.link7_8));
        for (byte i = 0; i < memoriesNames.Length; i++)
        {
            byte m = i;
            commands.Add(() => MemoriesModifier.sendPresetNameToMCU(memoriesNames[m], m));
        }
        commands.Add(() => MemoriesModifier.storePresetInHardware((byte)MemoriesModifier.currentPreset));

        foreach (Action command in commands)
        {
            command();
            yield return new WaitForSeconds(0.1f);
        }

        // The EQ senders mark the parameters changed; what was sent is the loaded file.
        memParamChanged = false;
        HeaderPanel.pleaseWaitMessage.Hide();
        sendingLoadedFileToHW = false;
    }
}
