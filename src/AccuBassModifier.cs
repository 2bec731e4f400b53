/*
 * Binds the AccuBass threshold slider, level slider and bypass button to the current output
 * channel, and pushes each user change to the DSP hardware as a three-byte command. Each handler
 * first writes the value into outputChannel. It marks memory as changed and sends only when the
 * shared updateInProgress flag is clear, and GetDefaultValues relies on that to load stored values
 * into the sliders without sending them back. The per-frame update repaints the bypass button and
 * swaps the LED sprite to match the status array in Persister.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class AccuBassModifier : OutputChannelModifier{
    public Slider thresholdSlider;
    public Slider levelSlider;
    public Button bypassBtn;
    public Image accubassLED;  
    /// <summary>
    /// Null until the first update, so the first frame always loads a sprite because a bool never
    /// equals null; after that it holds the state last drawn.
    /// </summary>
    private bool? ledActiveShown;

    protected override void SetHandlers()
    {
        bypassBtn.onClick.AddListener(() =>
        {
            // The channel field is toggled even while an update is in progress; only the dirty
            // flag and the send are skipped.
            outputChannel.accubassBypassOn = !outputChannel.accubassBypassOn;

            if (!updateInProgress)
            {
                Persister.instance.memParamChanged = true;
                sendAccubassBypassToDSPs(outputChannel.chNumber, outputChannel.accubassBypassOn);
            }
        });

        levelSlider.onValueChanged.AddListener(delegate
        {
            outputChannel.accubassLevel = levelSlider.value;

            if (!updateInProgress)
            {
                Persister.instance.memParamChanged = true;
                sendAccubassLevelToDSPs(outputChannel.chNumber, outputChannel.accubassLevel, false);
            }
        });

        thresholdSlider.onValueChanged.AddListener(delegate
        {
            outputChannel.accubassThres = thresholdSlider.value;

            if (!updateInProgress)
            {
                Persister.instance.memParamChanged = true;
                sendAccubassThresholdToDSPs(outputChannel.chNumber, outputChannel.accubassThres, false);
            }
        });
    }
    protected override void InitUIElements()
    {
    }

    protected override void UpdateChannelAndUI()
    {
        if (outputChannel == null)
        {
            return;
        }

        // Runs every frame from BaseChannelModifier.Update. It loads the texture and builds a new
        // sprite only when the LED state to show changes.
        bypassBtn.image.color = outputChannel.accubassBypassOn ? StaticVars.UI_BLUE : Color.black;

        // Indexed by channel number, so chNumber must be a valid index into accubassLEDStatus.
        bool ledActive = Persister.instance.accubassLEDStatus[outputChannel.chNumber];
        if (ledActive == ledActiveShown)
        {
            return;
        }
        ledActiveShown = ledActive;
        if (ledActive)
        {
            var tempTexture = Resources.Load("ledAccuBassActive") as Texture2D;
            accubassLED.sprite = Sprite.Create(tempTexture, new Rect(0, 0, tempTexture.width, tempTexture.height), Vector2.zero);
        }
        else
        {
            var tempTexture = Resources.Load("ledAccuBassInactive") as Texture2D;
            accubassLED.sprite = Sprite.Create(tempTexture, new Rect(0, 0, tempTexture.width, tempTexture.height), Vector2.zero);
        }        
    }

    protected override void GetDefaultValues()
    {
        // Save values in case them were changed by Backup file
        bool tmpMemParamChanged = Persister.instance.memParamChanged;

        // Records whether a caller already holds updateInProgress, so that only the caller that
        // set the flag clears it and an outer update's flag stays set.
        bool tmpUpdateInProgress = false;
        if (updateInProgress)
        {
            tmpUpdateInProgress = true;
        }
        else
        {
            updateInProgress = true;
        }

        // Setting a slider value fires its onValueChanged handler, which only copies the value
        // back to the channel while the flag is set.
        thresholdSlider.value = outputChannel.accubassThres;
        levelSlider.value = outputChannel.accubassLevel;

        if (!tmpUpdateInProgress)
        {
            updateInProgress = false;
        }

        // Restore value in case of backup file
        Persister.instance.memParamChanged = tmpMemParamChanged;
    }

    /// <summary>
    /// The packet is a fixed code, the channel number and the flag as 0 or 1.
    /// </summary>
    public static void sendAccubassBypassToDSPs(byte chNumber, bool accubassBypassOn)
    {
        CommManager.sendDataToHardware(new byte[] { 23, chNumber, Convert.ToByte(accubassBypassOn) });
    }

    public static void sendAccubassLevelToDSPs(byte chNumber, float accubassLevel, bool mustWaitForResponse)
    {
        // Sends when no transmission is in progress and either no response is required or the last
        // command was received successfully; otherwise the value is dropped and only logged.
        if (!Persister.instance.txInProgress && (mustWaitForResponse && CommManager.wasLastCmdReceivedSuccessfully || !mustWaitForResponse))
        {
            // Scales by 255 and truncates, so a level of 0.5 gives 127.5 and is sent as 127.
            CommManager.sendDataToHardware(new byte[] { 11, chNumber, (byte)(255d * accubassLevel) });
        }
        else
        {
            Debug.Log("ERROR!!! sendInputGainToDSP() missed!");
        }
    }

    public static void sendAccubassThresholdToDSPs(byte chNumber, float accubassThres, bool mustWaitForResponse)
    {
        if (!Persister.instance.txInProgress && (mustWaitForResponse && CommManager.wasLastCmdReceivedSuccessfully || !mustWaitForResponse))
        {
            CommManager.sendDataToHardware(new byte[] { 10, chNumber, (byte)(255d * accubassThres) });
        }
        else
        {
            Debug.Log("ERROR!!! sendInputGainToDSP() missed!");
        }
    }
}
