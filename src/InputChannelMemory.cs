/// <summary>
/// The stored parameters of one input channel in a preset.
/// </summary>
[System.Serializable]
public class InputChannelMemory {
    public string chName;
    public float inputGain;
    public bool muteOn;
    public bool left180DegOn;
    public bool right180DegOn;
    public bool mono180degOn;
    public float leftDelay;
    public float rightDelay;
    public float monoDelay;
}
