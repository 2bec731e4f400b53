/// <summary>
/// Per-channel switch commands of the DSP protocol (first payload byte).
/// </summary>
public enum commandMinor : byte {
    inputMute = 3,
    output180deg = 38
}
