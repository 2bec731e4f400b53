/// <summary>
/// Main commands of the DSP protocol (first payload byte). readCommand asks the unit to report all
/// of its parameters.
/// </summary>
public enum commandMajor : byte {
    readCommand = 1,
    inputGainLevel = 2,
    xoverLowFreq = 33,
    xoverHighFreq = 34,
    xoverSlopes = 35,
    outputDelay = 36,
    apfChannelState = 39,
    apfFrequency = 40,
    apfQ = 41,
    apfOrder = 42,
    rtaRMSTimeConstant = 44,
    rtaResponseTime = 46
}
