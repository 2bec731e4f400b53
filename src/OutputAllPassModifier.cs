using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// All-pass filters of one output channel: on/off for the channel, and frequency, Q and order for
/// each of two bands per side. Index 0 of each array is band 0, index 1 band 1. The right side is
/// hidden on a mono channel. Edits set memParamChanged and are sent as commands.
/// </summary>
public class OutputAllPassModifier : OutputChannelModifier
{
    public const float cMinQ = 0.1f;
    public const float cMaxQ = 10f;

    public Button APFOnBtn;
    public GameObject rightSide;
    public Slider[] freqSlidersLeft;
    public Slider[] freqSlidersRight;
    public Text[] freqTextsLeft;
    public Text[] freqTextsRight;
    public Slider[] QSlidersLeft;
    public Slider[] QSlidersRight;
    public Text[] QTextsLeft;
    public Text[] QTextsRight;
    public Dropdown[] orderDropdownsLeft;
    public Dropdown[] orderDropdownsRight;

    protected override void SetHandlers()
    {
        APFOnBtn.onClick.AddListener(() =>
        {
            outputChannel.APFChState = (byte)(outputChannel.APFChState == 0 ? 1 : 0);
            if (!updateInProgress)
            {
                Persister.instance.memParamChanged = true;
                sendAPFChannelToDSP(outputChannel.chNumber, outputChannel.APFChState);
            }
        });

        // band and side copy the loop variables so each delegate keeps its own.
        for (int i = 0; i < 2; i++)
        {
            byte band = (byte)i;
            setBandHandlers(0, band, freqSlidersLeft[band], freqTextsLeft[band], QSlidersLeft[band], QTextsLeft[band], orderDropdownsLeft[band]);
            setBandHandlers(1, band, freqSlidersRight[band], freqTextsRight[band], QSlidersRight[band], QTextsRight[band], orderDropdownsRight[band]);
        }
    }

    /// <summary>
    /// side: 0 left, 1 right. The model arrays are looked up on each change, since the channel
    /// changes with Initialize.
    /// </summary>
    private void setBandHandlers(byte side, byte band, Slider freqSlider, Text freqText, Slider QSlider, Text QText, Dropdown orderDropdown)
    {
        freqSlider.onValueChanged.AddListener((float a) =>
        {
            float[] freqs = (side == 0) ? outputChannel.APFFreqLeft : outputChannel.APFFreqRight;
            freqs[band] = CrossoverOutDelayModifier.sliderToFrequency(a);
            freqText.text = freqs[band].ToString("0") + " Hz";
            if (!updateInProgress)
            {
                Persister.instance.memParamChanged = true;
                sendAPFFreqToDSP(outputChannel.chNumber, side, band, freqs[band], false);
            }
        });

        QSlider.onValueChanged.AddListener((float a) =>
        {
            float[] Qs = (side == 0) ? outputChannel.APFQLeft : outputChannel.APFQRight;
            Qs[band] = a;
            QText.text = a.ToString("0.0");
            if (!updateInProgress)
            {
                Persister.instance.memParamChanged = true;
                sendAPF_QToDSP(outputChannel.chNumber, side, band, Qs[band]);
            }
        });

        orderDropdown.onValueChanged.AddListener((int a) =>
        {
            int[] orders = (side == 0) ? outputChannel.APFOrderOptionLeft : outputChannel.APFOrderOptionRight;
            orders[band] = a;
            if (!updateInProgress)
            {
                Persister.instance.memParamChanged = true;
                sendAPFOrderToDSP(outputChannel.chNumber, side, band, orders[band]);
            }
        });
    }

    /// <summary>
    /// Order option 0 is a first-order filter, 1 a second-order one.
    /// </summary>
    protected override void InitUIElements()
    {
        rightSide.SetActive(!outputChannel.isChMono);

        List<string> orders = new List<string>();
        orders.Add("1st order");
        orders.Add("2nd order");
        for (int i = 0; i < 2; i++)
        {
            freqSlidersLeft[i].minValue = freqSlidersRight[i].minValue = 0;
            freqSlidersLeft[i].maxValue = freqSlidersRight[i].maxValue = 1;
            orderDropdownsLeft[i].ClearOptions();
            orderDropdownsRight[i].ClearOptions();
            orderDropdownsLeft[i].AddOptions(orders);
            orderDropdownsRight[i].AddOptions(orders);
        }
    }

    protected override void UpdateChannelAndUI()
    {
        if (outputChannel == null)
            return;

        APFOnBtn.image.color = (outputChannel.APFChState != 0) ? StaticVars.UI_BLUE : Color.black;
    }

    /// <summary>
    /// The slider listeners write the model back, so the values are read first and the rounded
    /// frequency from the slider is replaced by the stored one.
    /// </summary>
    protected override void GetDefaultValues()
    {
        bool tmpMemParamChanged = Persister.instance.memParamChanged;
        bool tmpUpdateInProgress = false;
        if (updateInProgress)
        {
            tmpUpdateInProgress = true;
        }
        else
        {
            updateInProgress = true;
        }

        for (int i = 0; i < 2; i++)
        {
            float freqLeft = outputChannel.APFFreqLeft[i];
            float freqRight = outputChannel.APFFreqRight[i];
            float QLeft = outputChannel.APFQLeft[i];
            float QRight = outputChannel.APFQRight[i];
            int orderLeft = outputChannel.APFOrderOptionLeft[i];
            int orderRight = outputChannel.APFOrderOptionRight[i];

            freqSlidersLeft[i].value = CrossoverOutDelayModifier.frequencyToSlider(freqLeft);
            freqSlidersRight[i].value = CrossoverOutDelayModifier.frequencyToSlider(freqRight);
            QSlidersLeft[i].value = QLeft;
            QSlidersRight[i].value = QRight;
            orderDropdownsLeft[i].value = orderLeft;
            orderDropdownsRight[i].value = orderRight;

            outputChannel.APFFreqLeft[i] = freqLeft;
            outputChannel.APFFreqRight[i] = freqRight;
            outputChannel.APFQLeft[i] = QLeft;
            outputChannel.APFQRight[i] = QRight;
            freqTextsLeft[i].text = freqLeft.ToString("0") + " Hz";
            freqTextsRight[i].text = freqRight.ToString("0") + " Hz";
            QTextsLeft[i].text = QLeft.ToString("0.0");
            QTextsRight[i].text = QRight.ToString("0.0");
        }

        if (!tmpUpdateInProgress)
        {
            updateInProgress = false;
        }
        Persister.instance.memParamChanged = tmpMemParamChanged;
    }

    /// <summary>
    /// Packet: command, channel, 0 off or 1 on.
    /// </summary>
    public static void sendAPFChannelToDSP(byte chNumber, byte APFChState)
    {
        CommManager.sendDataToHardware(new byte[] { (byte)commandMajor.apfChannelState, chNumber, APFChState });
    }

    /**
     * sendAPFFreqToDSP
     * Sends one band's frequency in Hz, high byte first
     *  Params:
     *      side -> 0 left, 1 right
     *      band -> 0 or 1
     *      mustWaitForResponse -> true: sent only if the last command succeeded
     */
    public static void sendAPFFreqToDSP(byte chNumber, byte side, byte band, float frequency, bool mustWaitForResponse)
    {
        if (!Persister.instance.txInProgress && ((mustWaitForResponse && CommManager.wasLastCmdReceivedSuccessfully) || !mustWaitForResponse))
        {
            int freqToSend = (int)frequency;
            CommManager.sendDataToHardware(new byte[] { (byte)commandMajor.apfFrequency, chNumber, side, band, (byte)(freqToSend >> 8), (byte)(freqToSend & 0xFF) });
        }
        else
        {
            Debug.Log("ERROR!!! sendAPFFreqToDSP() missed!");
        }
    }

    /// <summary>
    /// Q goes in tenths: 0.7 is sent as 7.
    /// </summary>
    public static void sendAPF_QToDSP(byte chNumber, byte side, byte band, float Q)
    {
        CommManager.sendDataToHardware(new byte[] { (byte)commandMajor.apfQ, chNumber, side, band, (byte)Math.Round(Q * 10f) });
    }

    /// <summary>
    /// The order goes as its option index.
    /// </summary>
    public static void sendAPFOrderToDSP(byte chNumber, byte side, byte band, int order)
    {
        CommManager.sendDataToHardware(new byte[] { (byte)commandMajor.apfOrder, chNumber, side, band, (byte)order });
    }
}
