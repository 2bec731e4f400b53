/// <summary>
/// One RTA reading: a level byte per 1/3-octave band (30 bands), as reported by the hardware.
/// </summary>
[System.Serializable]
public class RTAObject {
    public byte[] rtaData = new byte[30];
}
