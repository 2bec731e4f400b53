using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Draws the RTA levels the hardware reports as bars, and keeps the RTA memories: a store button
/// copies the current curve into its slot, a recall button overlays that slot's curve on the live
/// bars. The memories are shared by every RTA view and are what the .rta file holds.
/// </summary>
public class RTABaseController : MonoBehaviour
{
    public const int cMaxRTAMemories = 4;

    /// <summary>
    /// One bar per RTA band; fillAmount is the band level over 255.
    /// </summary>
    public Image[] bars;
    /// <summary>
    /// The recalled memory's curve, drawn the same way as the live bars.
    /// </summary>
    public Image[] memoryBars;
    public Button[] storeMemoryBtns;
    public Button[] recallMemoryBtns;

    [HideInInspector]
    public RTAObject rta;
    [HideInInspector]
    public bool isOutput;

    /// <summary>
    /// Stored curves, null while a slot is empty. Written and read by the .rta file.
    /// </summary>
    public static byte[][] rtaMemories = new byte[cMaxRTAMemories][];
    /// <summary>
    /// One-shot request, set when an RTA file is opened: the recalled curve is hidden.
    /// </summary>
    public static bool clearMemoryRecall = false;
    /// <summary>
    /// The slot whose curve is overlaid, or -1 when none.
    /// </summary>
    private static int recalledMemory = -1;

    public void Initialize(RTAObject rtaObject, bool isOutputRTA)
    {
        rta = rtaObject;
        isOutput = isOutputRTA;
    }

    void Start()
    {
        // idx copies the loop variable so each delegate keeps its own slot.
        for (int i = 0; i < storeMemoryBtns.Length; i++)
        {
            int idx = i;
            storeMemoryBtns[i].onClick.AddListener(() => { storeMemory(idx); });
        }
        for (int i = 0; i < recallMemoryBtns.Length; i++)
        {
            int idx = i;
            recallMemoryBtns[i].onClick.AddListener(() => { recallMemory(idx); });
        }
    }

    void Update()
    {
        if (clearMemoryRecall)
        {
            recalledMemory = -1;
            clearMemoryRecall = false;
        }

        if (rta == null)
            return;

        for (int i = 0; i < bars.Length; i++)
        {
            bars[i].fillAmount = rta.rtaData[i] / 255f;
        }

        bool showMemory = recalledMemory >= 0 && rtaMemories[recalledMemory] != null;
        for (int i = 0; i < memoryBars.Length; i++)
        {
            memoryBars[i].gameObject.SetActive(showMemory);
            if (showMemory)
            {
                memoryBars[i].fillAmount = rtaMemories[recalledMemory][i] / 255f;
            }
        }

        for (int i = 0; i < recallMemoryBtns.Length; i++)
        {
            recallMemoryBtns[i].image.color = (i == recalledMemory) ? StaticVars.UI_BLUE : Color.black;
        }
    }

    /// <summary>
    /// Copies the live curve into slot memoryIdx.
    /// </summary>
    public void storeMemory(int memoryIdx)
    {
        rtaMemories[memoryIdx] = (byte[])rta.rtaData.Clone();
        Persister.instance.memRTAStoredChange = true;
    }

    /// <summary>
    /// Recalling the slot already shown hides it again. An empty slot shows nothing.
    /// </summary>
    public void recallMemory(int memoryIdx)
    {
        recalledMemory = (recalledMemory == memoryIdx) ? -1 : memoryIdx;
    }

    /**
     * sendRTA_RMS_TC_ToDSPs
     * Sets the RMS time constant the hardware averages the RTA levels with
     *  Params:
     *      timeConstant -> RMS time constant
     *      isOutput -> true: output RTA, false: input RTA
     */
    public static void sendRTA_RMS_TC_ToDSPs(byte timeConstant, bool isOutput)
    {
        CommManager.sendDataToHardware(new byte[] { (byte)commandMajor.rtaRMSTimeConstant, System.Convert.ToByte(isOutput), timeConstant });
    }

    /**
     * sendRTAResponseTimeToHardware
     * Restores the default RTA response time after a change of the RMS time constant
     *  Params:
     *      isOutput -> true: output RTA, false: input RTA
     */
    public static void sendRTAResponseTimeToHardware(bool isOutput)
    {
        CommManager.sendDataToHardware(new byte[] { (byte)commandMajor.rtaResponseTime, System.Convert.ToByte(isOutput) });
    }
}
