/*
 * Sets up an output channel's summing, crossover, bass, all-pass, spectrum and EQ controls. Each
 * frame, it shows or hides the all-pass section and resizes the bass section to fit. The arrow
 * keys move the vertical scrollbar only after it has been selected, which is tracked by a flag on
 * the shared persister.
 */
using UnityEngine;
using UnityEngine.UI;

public class OutputPanel : MonoBehaviour
{
	public Scrollbar verticalScrollBar;
    public SummingModifier summing;
    public CrossoverOutDelayModifier crossover;
    public AccuBassModifier accuBass;
    public RTABaseController rta;
    public EQBaseController eq;
    public OutputAllPassModifier allPass;

    public void Initialize(OutputChannel channel)
    {
        // The memParamChanged flag is saved here and restored after the initialisers, so loading
        // the controls from stored values leaves it as it was.
        bool savedMemParamChanged = Persister.instance.memParamChanged;

        summing.Initialize(channel);
        crossover.Initialize(channel);
        accuBass.Initialize(channel);
        allPass.Initialize(channel);
        rta.Initialize(Persister.instance.outputRTA, true);
        eq.Initialize(channel, Persister.instance.eq);

        Persister.instance.memParamChanged = savedMemParamChanged;
    }

    public void Update()
    {
        if (Persister.instance != null && Persister.instance.isAPFSettingsEnable == true)
        {
            allPass.gameObject.SetActive(true);
            // When all-pass is shown, the bass panel's right anchor moves to the middle so the two
            // panels share the row. Otherwise the bass panel stretches across the full width.
            accuBass.gameObject.transform.GetComponent<RectTransform>().anchorMax = new Vector2(0.5f, 1);
            accuBass.gameObject.transform.GetComponent<RectTransform>().offsetMax = new Vector3(15, -185);
        }
        else
        {
            allPass.gameObject.SetActive(false);
            accuBass.gameObject.transform.GetComponent<RectTransform>().anchorMax = new Vector2(1, 1);
            accuBass.gameObject.transform.GetComponent<RectTransform>().offsetMax = new Vector2(-8, -185);
        }

        if (Persister.instance != null && Persister.instance._isSelectedOutVerticalScrollBar == true)
        {
            if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                verticalScrollBar.value = (verticalScrollBar.value + 0.05f > 1) ? 1 : verticalScrollBar.value + 0.05f;
            }
            else if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                verticalScrollBar.value = (verticalScrollBar.value - 0.05f < 0) ? 0 : verticalScrollBar.value - 0.05f;
            }
        }
    }

    public void OnSelectVerticalScrollBar()
    {
        if(Persister.instance != null)
        {
            // Nothing in this class clears the flag, so keyboard scrolling stays on after the
            // first selection.
            Persister.instance._isSelectedOutVerticalScrollBar = true;
        }
    }
}
