/// <summary>
/// Link state of each output channel pair. 12_34, 56_78 and 9_10 are used by most products,
/// 34_56 and 7_8 by the DM-608.
/// </summary>
[System.Serializable]
public class ChLinking {
    public bool link12_34;
    public bool link56_78;
    public bool link9_10;
    public bool link34_56;
    public bool link7_8;
}
