using System.Collections.Generic;
using System.Text;

/// <summary>
/// One output channel: a stereo pair of physical outputs (left = odd, right = even) unless
/// isChMono. chTitle is the config "name" (e.g. "1-2"), chName the user label, chNumber the
/// position in the device's list and the hardware index. linkTo is the index of the partner
/// channel this one can be linked with, or StaticVars.LINK_TO_NONE.
/// </summary>
[System.Serializable]
public class OutputChannel {

    /// <summary>
    /// Which side the EQ edits: Link_Off the left (odd) side, Link_On both sides together,
    /// Link_Even the right (even) side.
    /// </summary>
    public enum EQLinkStates : byte {
        Link_Off = 0,
        Link_On = 1,
        Link_Even = 2
    }

    public string chTitle;
    public string chName;
    public byte chNumber;
    public bool isChMono;
    public int linkTo = StaticVars.LINK_TO_NONE;

    /// <summary>
    /// Summed inputs as a string of '0'/'1' flags, one per input channel in the device's order:
    /// "1100" sums inputs 0 and 1. Missing positions count as '0'.
    /// </summary>
    public string defaultInputSummingChannels = "";
    public string inputSummingChannels = "";

    // Summing block
    public float levelLeft;
    public float levelRight;
    public bool muteOnLeft;
    public bool muteOnRight;
    public bool monoOn;
    public bool ACR3LevelOn;
    public byte ADSOutputRoutingLeft;
    public byte ADSOutputRoutingRight;

    // AccuBass, level and threshold from 0 to 1
    public float accubassLevel;
    public float accubassThres;
    public bool accubassBypassOn;

    // Crossover (Hz; slopes are dropdown indices) and delay
    public float xoverLowFreq = 20f;
    public float xoverHighFreq = 20000f;
    public int xoverLowSlope;
    public int xoverHighSlope;
    public float leftDelay;
    public float rightDelay;
    public float monoDelay;
    public bool _180degOnLeft;
    public bool _180degOnRight;

    // EQ: 30 graphic bands in dB, 10 parametric bands (gain dB, frequency Hz, Q)
    public bool EQBypass;
    public byte EQLinkState = (byte)EQLinkStates.Link_On;
    public List<float> EQValuesLeft = NewList(StaticVars.EQ_PARAMS_IN_PRESET, 0f);
    public List<float> EQValuesRight = NewList(StaticVars.EQ_PARAMS_IN_PRESET, 0f);
    public List<float> PEQValuesLeft = NewList(StaticVars.PEQ_PARAMS, 0f);
    public List<float> PEQValuesRight = NewList(StaticVars.PEQ_PARAMS, 0f);
    public List<float> PEQFrequencyLeft = NewISOPEQList();
    public List<float> PEQFrequencyRight = NewISOPEQList();
    public List<float> QValuesLeft = NewList(StaticVars.PEQ_PARAMS, 2.87f);
    public List<float> QValuesRight = NewList(StaticVars.PEQ_PARAMS, 2.87f);

    // All-pass filters: 0 off, 1 on; two bands per side (frequency Hz, Q, order dropdown index)
    public byte APFChState;
    public float[] APFFreqLeft = { 1000f, 1000f };
    public float[] APFFreqRight = { 1000f, 1000f };
    public float[] APFQLeft = { 0.7f, 0.7f };
    public float[] APFQRight = { 0.7f, 0.7f };
    public int[] APFOrderOptionLeft = new int[2];
    public int[] APFOrderOptionRight = new int[2];

    public static bool IsInputChannelEnabled(int inputIdx, string inputSumming) {
        return inputSumming != null && inputIdx >= 0 && inputIdx < inputSumming.Length && inputSumming[inputIdx] == '1';
    }

    /// <summary>
    /// Sets one input's flag, padding the string with '0' up to that input.
    /// </summary>
    public void modifyInputSummingChannels(int inputIdx, bool enabled) {
        StringBuilder sb = new StringBuilder(inputSummingChannels ?? "");
        while (sb.Length <= inputIdx) {
            sb.Append('0');
        }
        sb[inputIdx] = enabled ? '1' : '0';
        inputSummingChannels = sb.ToString();
    }

    private static List<float> NewList(int count, float value) {
        List<float> list = new List<float>(count);
        for (int i = 0; i < count; i++) {
            list.Add(value);
        }
        return list;
    }

    private static List<float> NewISOPEQList() {
        List<float> list = new List<float>();
        foreach (double freq in EQBaseController.ISOPEQBands) {
            list.Add((float)freq);
        }
        return list;
    }
}
