using System.Collections.Generic;

/// <summary>
/// One product as described in config.json: its name, default input gains and channels.
/// </summary>
[System.Serializable]
public class Device {
    public string name;
    public float default_gain_input;
    public float default_ads_gain_input;

    public List<InputChannel> inputChannels = new List<InputChannel>();
    public List<OutputChannel> outputChannels = new List<OutputChannel>();
}
