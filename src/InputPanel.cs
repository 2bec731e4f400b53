/*
 * Sets up an input channel's gain control and input spectrum analyser, and lets the up and down
 * arrow keys move the panel's vertical scrollbar each frame.
 */
using UnityEngine;
using UnityEngine.UI;

public class InputPanel : MonoBehaviour
{
    public InputGainModifier gain;
	public Scrollbar verticalScrollBar;
    public RTABaseController rta;

    public void Initialize(InputChannel channel)
    {
        gain.Initialize(channel);
        rta.Initialize(Persister.instance.inputRTA, false);
    }

    public void Update()
    {
        if (Input.GetKeyDown(KeyCode.UpArrow))
        {
            // Each key press moves the bar by 0.05, clamped to the 0 to 1 range; for example, 0.98
            // becomes 1 rather than 1.03.
            verticalScrollBar.value = (verticalScrollBar.value + 0.05f > 1) ? 1 : verticalScrollBar.value + 0.05f;
        }
        else if (Input.GetKeyDown(KeyCode.DownArrow))
        {
            verticalScrollBar.value = (verticalScrollBar.value - 0.05f < 0) ? 0 : verticalScrollBar.value - 0.05f;
        }
    }
}
