/// <summary>
/// EQ editing state shared by the EQ screens: the EQ type (static, one for the whole device), the
/// last bands touched and the auto/draw EQ modes. -1 means no band has been touched.
/// </summary>
[System.Serializable]
public class EQObject {

    public enum equalizerType : byte {
        eq_30_bands = 0,
        eq_10_peq_bands = 1
    }

    public static equalizerType eqType = equalizerType.eq_30_bands;

    public int lastSliderUsedIdx = -1;
    public int lastPEQSliderUsedIdx = -1;
    public int lastQFilterSliderUsedIdx = -1;

    public bool autoEQOn = false;
    public bool drawEQEnabled = false;
}
