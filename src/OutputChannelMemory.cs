using System.Collections.Generic;

/// <summary>
/// The stored parameters of one output channel in a preset (ADS routing is shared by all presets).
/// Defaults match a fresh OutputChannel, so a slot never stored recalls neutral values.
/// </summary>
[System.Serializable]
public class OutputChannelMemory {
    public string chName;
    public string inputSummingChannels = "";

    public float levelLeft;
    public float levelRight;
    public bool muteOnLeft;
    public bool muteOnRight;
    public bool monoOn;
    public bool ACR3LevelOn;
    public byte ADSOutputRoutingLeft;
    public byte ADSOutputRoutingRight;

    public float accubassLevel;
    public float accubassThres;
    public bool accubassBypassOn;

    public float xoverLowFreq = 20f;
    public float xoverHighFreq = 20000f;
    public int xoverLowSlope;
    public int xoverHighSlope;
    public float leftDelay;
    public float rightDelay;
    public float monoDelay;
    public bool _180degOnLeft;
    public bool _180degOnRight;

    public bool EQBypass;
    public byte EQLinkState = (byte)OutputChannel.EQLinkStates.Link_On;
    public List<float> EQValuesLeft = new List<float>(new float[StaticVars.EQ_PARAMS_IN_PRESET]);
    public List<float> EQValuesRight = new List<float>(new float[StaticVars.EQ_PARAMS_IN_PRESET]);
    public List<float> PEQValuesLeft = new List<float>(new float[StaticVars.PEQ_PARAMS]);
    public List<float> PEQValuesRight = new List<float>(new float[StaticVars.PEQ_PARAMS]);
    public List<float> PEQFrequencyLeft = new List<float> { 31.5f, 63f, 125f, 250f, 500f, 1000f, 2000f, 4000f, 8000f, 16000f };
    public List<float> PEQFrequencyRight = new List<float> { 31.5f, 63f, 125f, 250f, 500f, 1000f, 2000f, 4000f, 8000f, 16000f };
    public List<float> QValuesLeft = new List<float> { 2.87f, 2.87f, 2.87f, 2.87f, 2.87f, 2.87f, 2.87f, 2.87f, 2.87f, 2.87f };
    public List<float> QValuesRight = new List<float> { 2.87f, 2.87f, 2.87f, 2.87f, 2.87f, 2.87f, 2.87f, 2.87f, 2.87f, 2.87f };

    public byte APFChState;
    public float[] APFFreqLeft = { 1000f, 1000f };
    public float[] APFFreqRight = { 1000f, 1000f };
    public float[] APFQLeft = { 0.7f, 0.7f };
    public float[] APFQRight = { 0.7f, 0.7f };
    public int[] APFOrderOptionLeft = new int[2];
    public int[] APFOrderOptionRight = new int[2];
}
