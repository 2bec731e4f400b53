/*
 * Reads device definitions from a JSON text asset named "config" in Resources, using LitJson, into
 * a list of Device objects. Each device gets input and output channels in file order, numbered by
 * position. Initialize has to run before InitializeAllDevices or readSpecificDevice, since it
 * creates the list that both of them use. readSpecificDevice parses the asset again and returns a
 * new Device, separate from the list.
 */
using System.Collections.Generic;
using UnityEngine;
using LitJson;
using Extensions;

public class JSONReader : MonoBehaviour {

    private string configFileName = "config";

    private static JSONReader _instance;
    public static JSONReader instance {
        get { return _instance; }
    }

    [HideInInspector]
    public List<Device> devices;

    /// <summary>
    /// A duplicate destroys only this component, not its GameObject.
    /// </summary>
    void Awake () {
		// If there is not already an instance of JSONReader, set it to this.
		if (_instance == null) {
			_instance = this;
			
			//Sets this to not be destroyed when reloading scene.
			DontDestroyOnLoad(this.gameObject);
		}
		//If an instance already exists, destroy whatever this object is to enforce the singleton.
		else {
			GameObject.Destroy(this);
		}
    }

	/// <summary>
	/// The list is cleared rather than replaced, so calling this again reloads the devices without
	/// duplicates.
	/// </summary>
	public void Initialize()
	{
		// Init devices
		if (this.devices != null)
			this.devices.Clear();
		else
			this.devices = new List<Device>();

		this.ReadConfig();
	}

	public void InitializeAllDevices()
	{
		foreach (Device device in this.devices)
		{
			// Init default values
			Persister.instance.setDeviceDefaultValues(device);
		}
	}

    private void ReadConfig() {

        TextAsset textFile = (TextAsset)Resources.Load(configFileName, typeof(TextAsset));
        // The "devices" key is required; each entry becomes one Device, in array order.
        JsonData jsonDeviceList = JsonMapper.ToObject(textFile.text)["devices"];

        for (int i = 0; i < jsonDeviceList.Count; i++) {
            devices.Add(ReadDevice(jsonDeviceList[i]));
        }
    }

    public Device readSpecificDevice(int index)
    {
        TextAsset textFile = (TextAsset)Resources.Load(configFileName, typeof(TextAsset));
        JsonData jsonDeviceList = JsonMapper.ToObject(textFile.text)["devices"];

        // The bound is the count of the loaded list, not of the JSON array, so Initialize must
        // have run first. Past the end, the result is null.
        if(index < devices.Count)
        {
            return ReadDevice(jsonDeviceList[index]);
        }

        return null;
    }

    Device ReadDevice(JsonData deviceData)
    {
        Device device = new Device();

        // The name, inputChannels and outputChannels keys are required. Optional keys are read
        // only when present, and TryParse writes 0 or false when a value does not parse.
        device.name = deviceData["name"].ToString();  

        if(deviceData.HasKey("default_gain_input") == true)
        {
            float.TryParse(deviceData["default_gain_input"].ToString(), out device.default_gain_input);
        }

        if(deviceData.HasKey("default_ads_gain_input") == true)
        {
            float.TryParse(deviceData["default_ads_gain_input"].ToString(), out device.default_ads_gain_input);
        }

        JsonData jsonInputChannelsList = deviceData["inputChannels"];

        for (byte i = 0; i < jsonInputChannelsList.Count; i++) {
            // The loop index becomes the channel number, so the first entry is channel 0.
            device.inputChannels.Add(ReadInputChannel(jsonInputChannelsList[i], i));
        }

        JsonData jsonOutputChannelsList = deviceData["outputChannels"];

        for (byte i = 0; i < jsonOutputChannelsList.Count; i++) {
            device.outputChannels.Add(ReadOutputChannel(jsonOutputChannelsList[i], i));
        }

        return device;
    }

    InputChannel ReadInputChannel(JsonData channelData, byte chNumber)
	{
        
        InputChannel channel = new InputChannel();

		channel.chTitle = channelData["name"].ToString();
		channel.chName = channelData["label"].ToString();
        channel.chNumber = chNumber;

        if(channelData.HasKey("mono") == true)
        {
            bool.TryParse(channelData["mono"].ToString(), out channel.isChMono);
        }

        if(channelData.HasKey("milc_clip") == true)
        {
            bool.TryParse(channelData["milc_clip"].ToString(), out channel.milcClipLED);
        }
        
        return channel;
    }

    OutputChannel ReadOutputChannel(JsonData channelData, byte chNumber)
	{
        OutputChannel channel = new OutputChannel();

		channel.chTitle = channelData["name"].ToString();
		channel.chName = channelData["label"].ToString();
        channel.chNumber = chNumber;

        if(channelData.HasKey("mono") == true)
        {
            bool.TryParse(channelData["mono"].ToString(), out channel.isChMono);
        }

        if(channelData.HasKey("link_channel_idx") == true)
        {
            int.TryParse(channelData["link_channel_idx"].ToString(), out channel.linkTo);
        }

        if(channelData.HasKey("default_input_channels") == true)
        {
            // The default string also becomes the starting value of the current summing selection.
            channel.defaultInputSummingChannels = channelData["default_input_channels"].ToString();
            channel.inputSummingChannels = channel.defaultInputSummingChannels;
        }

        if(channelData.HasKey("XOver_freq_HP") == true)
        {
            // The HP value goes into xoverLowFreq and the LP value into xoverHighFreq.
            float.TryParse(channelData["XOver_freq_HP"].ToString(), out channel.xoverLowFreq);
        }

        if(channelData.HasKey("XOver_freq_LP") == true)
        {
            float.TryParse(channelData["XOver_freq_LP"].ToString(), out channel.xoverHighFreq);
        }

        return channel;
    }
}
