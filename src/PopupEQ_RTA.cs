/*
 * Opens a popup copy of a caller's EQ and spectrum views. The popup controllers take the caller's
 * data while the caller's components are disabled, and HidePopup hands the popup's data back,
 * re-enables those components and closes the popup.
 */
using UnityEngine;

public class PopupEQ_RTA : MonoBehaviour
{
    public RTABaseController RTA;
    public EQBaseController EQ;

    private RTABaseController originalRTA;
    private EQBaseController originalEQ;

    public void ShowEQ(EQBaseController callerEQ, RTABaseController callerRTA)
    {
        originalEQ = callerEQ;
        originalRTA = callerRTA;

        this.RTA.Initialize(originalRTA.rta, true);
        this.EQ.Initialize(originalEQ.channel, originalEQ.eq, callerRTA);

        this.originalEQ.enabled = originalRTA.enabled = false;
    }

    public void HidePopup()
    {
        this.originalEQ.enabled = originalRTA.enabled = true;
        this.originalRTA.Initialize(RTA.rta, true);
        this.originalEQ.Initialize(this.EQ.channel, this.EQ.eq);
        this.gameObject.SetActive(false);
    }
}
