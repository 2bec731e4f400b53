using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Gain slider, text entry, mute and clip LED for one input channel. Edits set memParamChanged and
/// are sent as commands.
/// </summary>
public class InputGainModifier : InputChannelModifier
{
    public Text ADSDisabled;
    public Slider inputGainSlider;
    public InputField gainText;
    public Button muteBtn;
    public Image milcLED;
    public Text ClipText;

    bool gainTextWasFocused = false;
    bool? ledActiveShown;

    protected override void SetHandlers()
    {
        muteBtn.onClick.AddListener(() =>
        {
            channel.muteOn = !channel.muteOn;
            // While updateInProgress is set, the mute flag still toggles locally but is neither
            // marked changed nor sent.
            if (!updateInProgress)
            {
                Persister.instance.memParamChanged = true;
                sendInputMuteToDSP(channel.muteOn);
            }
        });

        inputGainSlider.onValueChanged.AddListener((float a) =>
        {
            // Arrow presses are handled by sliderMove in 0.5 dB steps. It sets the slider itself,
            // so skipping here keeps that frame from sending twice.
            if (!Input.GetKeyDown(KeyCode.RightArrow) && !Input.GetKeyDown(KeyCode.LeftArrow))
            {
                channel.inputGain = inputGainSlider.value;
                if (!updateInProgress)
                {
                    Persister.instance.memParamChanged = true;
                    sendInputGainToDSP(false);
                }
            }
        });
    }

    protected override void InitUIElements()
    {
        milcLED.gameObject.SetActive(channel.milcClipLED);
        ClipText.gameObject.SetActive(channel.milcClipLED);
        inputGainSlider.gameObject.SetActive(true);
        gainText.gameObject.SetActive(true);
        ADSDisabled.gameObject.SetActive(false);
    }

    protected override void UpdateChannelAndUI()
    {
        if (channel == null)
            return;

        try
        {
            // Text is committed on the frame focus is lost, less a "dB" left in it, then "dB" is
            // appended. A non-number throws, and the next frame the text reverts to the slider
            // value.
            if (!gainText.isFocused && gainTextWasFocused)
            {
                float typedGain = float.Parse(gainText.text.Replace("dB", ""));
                channel.inputGain = typedGain;
                // Setting the slider fires onValueChanged, which sends the gain unless
                // updateInProgress is set.
                inputGainSlider.value = typedGain;
                gainText.text += "dB";
            }
            else if (!gainText.isFocused)
            {
                gainText.text = inputGainSlider.value.ToString("0.0") + "dB";
            }
        }
        catch (System.Exception e)
        {
            Debug.Log(e.Message);
        }

        // Recorded after the check so the commit above runs only on the focus-lost frame.
        gainTextWasFocused = gainText.isFocused;

        muteBtn.image.color = channel.muteOn ? StaticVars.UI_BLUE : Color.black;

        // The LED shows active only when the hardware is alive and milcClicpStatus is false. Its
        // sprite is built only when that state changes.
        bool ledActive = !Persister.instance.milcClicpStatus && Persister.instance.hardwareIsAlive;
        if (ledActive == ledActiveShown)
        {
            return;
        }
        ledActiveShown = ledActive;
        if (ledActive)
        {
            Texture2D texture = Resources.Load("ledMILCActive") as Texture2D;
            milcLED.sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.zero);
        }
        else
        {
            Texture2D texture = Resources.Load("ledMILCInactive") as Texture2D;
            milcLED.sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.zero);
        }
    }

    /// <summary>
    /// Setting the slider fires onValueChanged. updateInProgress blocks the send, and
    /// memParamChanged is restored so loading values is not counted as an edit. A caller's
    /// updateInProgress is left as it was.
    /// </summary>
    protected override void GetDefaultValues()
    {
        bool backupCurParamChanged = Persister.instance.memParamChanged;
        bool tmpUpdateInProgress = false;
        if (updateInProgress)
        {
            tmpUpdateInProgress = true;
        }
        else
        {
            updateInProgress = true;
        }
        inputGainSlider.value = channel.inputGain;
        if (!tmpUpdateInProgress)
        {
            updateInProgress = false;
        }
        Persister.instance.memParamChanged = backupCurParamChanged;
    }

    public void sliderPointerUp()
    {
        sendInputGainToDSP(false);
    }

    public void sliderMove()
    {
        Persister.instance.memParamChanged = true;
        if (Input.GetKeyDown(KeyCode.RightArrow))
        {
            // Arrow keys step 0.5 dB, clamped to the range -20..+12 dB.
            channel.inputGain += 0.5f;
            if (channel.inputGain > 12f)
                channel.inputGain = 12f;
        }
        else if (Input.GetKeyDown(KeyCode.LeftArrow))
        {
            channel.inputGain -= 0.5f;
            if (channel.inputGain < -20f)
                channel.inputGain = -20f;
        }
        inputGainSlider.value = channel.inputGain;
        sendInputGainToDSP(false);
    }

    private void sendInputGainToDSP(bool mustWaitForResponse)
    {
        sendInputGainToDSP(channel.chNumber, channel.inputGain, mustWaitForResponse);
    }

    /**
     * sendInputGainToDSP
     * Sends a SPP command to the hardware AdvancedDSP channel gain change
     *  Params:
     *      chNumber -> Channel Number to be changed
     *      inputGain -> gain value or preamp
     *      mustWaitForResponse -> true: blocking function, waits for response in following line
     *                          -> false: unblocking function
     */
    public static void sendInputGainToDSP(byte chNumber, float inputGain, bool mustWaitForResponse)
    {
        // During a transmission the gain is dropped, not queued, and only a log line remains. With
        // mustWaitForResponse, the previous command must also have succeeded.
        if (!Persister.instance.txInProgress)
        {
            if ((mustWaitForResponse && CommManager.wasLastCmdReceivedSuccessfully) || !mustWaitForResponse)
            {
                // Maps -20..+12 dB linearly onto 0..255: -20 gives 0, +12 gives 255, and 0 dB
                // gives 159.375, truncated to 159.
                byte gainToSend = (byte)(255d * ((inputGain + 20f) / 32f));
                Debug.Log("Gain value=" + gainToSend);
                CommManager.sendDataToHardware(new byte[]{
                    (byte)commandMajor.inputGainLevel,
                    chNumber,
                    gainToSend
                });
                return;
            }
        }
        Debug.Log("ERROR!!! sendInputGainToDSP() missed!");
    }

    /**
     * sendInputMuteToDSP
     * Sends a SPP command to the hardware per channel MUTE 
     *  Params:
     *      mute -> Boolean value for mute true->1, false->0.
     */
    private void sendInputMuteToDSP(bool mute)
    {
        sendInputMuteToDSP(channel.chNumber, channel.muteOn);
    }

    public static void getInputGainsFromHW()
    {
        // Read commandmajor
        CommManager.sendDataToHardware(new byte[] { (byte)commandMajor.readCommand});
    }

    /**
     * sendInputMuteToDSP
     * Sends a SPP command to the hardware per channel MUTE 
     *  Params:
     *      chNumber -> Channel Number to be changed
     *      mute -> Boolean value for mute true->1, false->0.
     */
    public static void sendInputMuteToDSP(byte chNumber, bool mute)
    {
        // Payload is the minor command, the channel, then mute as 1 or 0.
        CommManager.sendDataToHardware(new[]
        {
            (byte) commandMinor.inputMute, chNumber, System.Convert.ToByte(mute)
        });
    }
}
