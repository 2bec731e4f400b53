/// <summary>
/// One input channel (a stereo pair unless isChMono). chTitle is the config "name" (e.g. "1-2"),
/// chName the user label; chNumber is the position in the device's list and the hardware index.
/// </summary>
[System.Serializable]
public class InputChannel {
    public string chTitle;
    public string chName;
    public byte chNumber;
    public bool isChMono;
    /// <summary>
    /// Whether this input shows the MILC clip LED.
    /// </summary>
    public bool milcClipLED;

    /// <summary>
    /// Gain in dB, -20 to +12.
    /// </summary>
    public float inputGain;
    public bool muteOn;

    public bool left180DegOn;
    public bool right180DegOn;
    public bool mono180degOn;
    public float leftDelay;
    public float rightDelay;
    public float monoDelay;
}
