/*
 * Binds one input channel's gain control and one output channel's processing controls to their UI
 * modifiers. InitializeInput and InitializeOutput are called separately, so a panel can serve
 * either channel type. Each frame, Update also shows or hides the all-pass panel and scrolls with
 * the arrow keys.
 */
using UnityEngine;
using UnityEngine.UI;

public class DashboardPanel : MonoBehaviour {

    public InputGainModifier gain;
    public Scrollbar verticalScrollBar;

    public SummingModifier summing;
    public CrossoverOutDelayModifier crossover;
    public AccuBassModifier accuBass;
    public RTABaseController outRTA;
    public EQBaseController eqLeft;
    public OutputAllPassModifier allPass;

    public void InitializeInput(InputChannel inChannel)
    {
        gain.Initialize(inChannel);
    }

    public void InitializeOutput(OutputChannel outChannel)
    {
        summing.Initialize(outChannel);
        crossover.Initialize(outChannel);
        accuBass.Initialize(outChannel);
        // The RTA view is fed from shared persisted data rather than from outChannel.
        outRTA.Initialize(Persister.instance.outputRTA, true);
        eqLeft.Initialize(outChannel, Persister.instance.eq);
        allPass.Initialize(outChannel);
    }

    public void Update()
    {
        //Modification to show and hide All-Pass Filter
        if (Persister.instance.isAPFSettingsEnable)
        {
            allPass.gameObject.SetActive(true);
        }
        else
        {
            allPass.gameObject.SetActive(false);
        }

        if (Input.GetKeyDown(KeyCode.UpArrow))
        {
            // Each key press moves by 0.05 and clamps at the top; for example, 0.97 goes to 1
            // rather than 1.02.
            verticalScrollBar.value = verticalScrollBar.value + 0.05f > 1 ? 1 : verticalScrollBar.value + 0.05f;
        }
        else if (Input.GetKeyDown(KeyCode.DownArrow))
        {
            // Clamps at the bottom in the same way; for example, 0.03 goes to 0.
            verticalScrollBar.value = verticalScrollBar.value - 0.05f < 0 ? 0 : verticalScrollBar.value - 0.05f;
        }
    }
}
