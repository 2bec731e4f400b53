using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Crossover range and slopes, delays and 180° buttons of one output channel. Edits set
/// memParamChanged and are sent as commands. Delays are kept in milliseconds and shown in the unit
/// delayUnit selects.
/// </summary>
public class CrossoverOutDelayModifier : OutputChannelModifier
{
    public enum DelayUnit
    {
        inches,
        centimeters,
        milliseconds
    }

    /// <summary>
    /// Cycled by the Tools menu; mustUpdateDelaySliders then asks for the delays to be redrawn.
    /// </summary>
    public static DelayUnit delayUnit = DelayUnit.inches;
    public static bool mustUpdateDelaySliders = false;

    /// <summary>
    /// Crossover frequency limits in Hz and delay limit in ms. The crossover sliders run 0..1 and
    /// map logarithmically onto the frequency range.
    /// </summary>
    public const float cMinXOverFreq = 20f;
    public const float cMaxXOverFreq = 20000f;
    public const float cMaxDelay = 10f;

    public DualSliderController xoverSlider;
    public Text xoverLowText;
    public Text xoverHighText;
    public Dropdown lowSlopeDropdown;
    public Dropdown highSlopeDropdown;

    public GameObject mono;
    public GameObject stereo;
    public Slider monoDelaySlider;
    public Slider leftDelaySlider;
    public Slider rightDelaySlider;
    public InputField monoText;
    public InputField leftText;
    public InputField rightText;
    public Button mono180degBtn;
    public Button left180Btn;
    public Button right180Btn;

    bool monoTextWasFocused = false;
    bool leftTextWasFocused = false;
    bool rightTextWasFocused = false;

    /// <summary>
    /// Each handler always updates the model. It marks the change and sends only outside
    /// updateInProgress, so values set from code are not echoed back.
    /// </summary>
    protected override void SetHandlers()
    {
        xoverSlider.minSlider.onValueChanged.AddListener((float a) =>
        {
            outputChannel.xoverLowFreq = sliderToFrequency(a);
            xoverLowText.text = outputChannel.xoverLowFreq.ToString("0") + " Hz";
            if (!updateInProgress)
            {
                Persister.instance.memParamChanged = true;
                sendXOverLowFreqToDSPs(outputChannel.chNumber, (int)outputChannel.xoverLowFreq, false);
            }
        });

        xoverSlider.maxSlider.onValueChanged.AddListener((float a) =>
        {
            outputChannel.xoverHighFreq = sliderToFrequency(a);
            xoverHighText.text = outputChannel.xoverHighFreq.ToString("0") + " Hz";
            if (!updateInProgress)
            {
                Persister.instance.memParamChanged = true;
                sendXOverHighFreqToDSPs(outputChannel.chNumber, (int)outputChannel.xoverHighFreq, false);
            }
        });

        lowSlopeDropdown.onValueChanged.AddListener((int a) =>
        {
            outputChannel.xoverLowSlope = a;
            if (!updateInProgress)
            {
                Persister.instance.memParamChanged = true;
                sendXOverSlopeToDSPs(outputChannel.chNumber, outputChannel.xoverLowSlope, outputChannel.xoverHighSlope);
            }
        });

        highSlopeDropdown.onValueChanged.AddListener((int a) =>
        {
            outputChannel.xoverHighSlope = a;
            if (!updateInProgress)
            {
                Persister.instance.memParamChanged = true;
                sendXOverSlopeToDSPs(outputChannel.chNumber, outputChannel.xoverLowSlope, outputChannel.xoverHighSlope);
            }
        });

        monoDelaySlider.onValueChanged.AddListener((float a) =>
        {
            outputChannel.monoDelay = a;
            updateDelayTexts();
            if (!updateInProgress)
            {
                Persister.instance.memParamChanged = true;
                sendOutputDelayLeftMonoToDSPs(outputChannel.chNumber, outputChannel.monoDelay, false);
            }
        });

        leftDelaySlider.onValueChanged.AddListener((float a) =>
        {
            outputChannel.leftDelay = a;
            updateDelayTexts();
            if (!updateInProgress)
            {
                Persister.instance.memParamChanged = true;
                sendOutputDelayLeftMonoToDSPs(outputChannel.chNumber, outputChannel.leftDelay, false);
            }
        });

        rightDelaySlider.onValueChanged.AddListener((float a) =>
        {
            outputChannel.rightDelay = a;
            updateDelayTexts();
            if (!updateInProgress)
            {
                Persister.instance.memParamChanged = true;
                sendOutputDelayRightToDSPs(outputChannel.chNumber, outputChannel.rightDelay, false);
            }
        });

        // A mono channel inverts through its left side, as the linking code expects.
        mono180degBtn.onClick.AddListener(() =>
        {
            outputChannel._180degOnLeft = !outputChannel._180degOnLeft;
            if (!updateInProgress)
            {
                Persister.instance.memParamChanged = true;
                sendOutput180degToDSP(outputChannel.chNumber, 0, outputChannel._180degOnLeft);
            }
        });

        left180Btn.onClick.AddListener(() =>
        {
            outputChannel._180degOnLeft = !outputChannel._180degOnLeft;
            if (!updateInProgress)
            {
                Persister.instance.memParamChanged = true;
                sendOutput180degToDSP(outputChannel.chNumber, 0, outputChannel._180degOnLeft);
            }
        });

        right180Btn.onClick.AddListener(() =>
        {
            outputChannel._180degOnRight = !outputChannel._180degOnRight;
            if (!updateInProgress)
            {
                Persister.instance.memParamChanged = true;
                sendOutput180degToDSP(outputChannel.chNumber, 1, outputChannel._180degOnRight);
            }
        });
    }

    /// <summary>
    /// Slope option i is (i + 1) * 6 dB/oct.
    /// </summary>
    protected override void InitUIElements()
    {
        mono.SetActive(outputChannel.isChMono);
        stereo.SetActive(!outputChannel.isChMono);

        xoverSlider.minValue = 0;
        xoverSlider.maxValue = 1;

        List<string> slopes = new List<string>();
        for (int i = 1; i <= 8; i++)
        {
            slopes.Add((i * 6).ToString() + " dB/oct");
        }
        lowSlopeDropdown.ClearOptions();
        highSlopeDropdown.ClearOptions();
        lowSlopeDropdown.AddOptions(slopes);
        highSlopeDropdown.AddOptions(slopes);

        monoDelaySlider.minValue = leftDelaySlider.minValue = rightDelaySlider.minValue = 0;
        monoDelaySlider.maxValue = leftDelaySlider.maxValue = rightDelaySlider.maxValue = cMaxDelay;
    }

    protected override void UpdateChannelAndUI()
    {
        if (outputChannel == null)
            return;

        // Typed delays are committed on the frame focus is lost, read in the unit shown, less a
        // unit label left in the text. A non-number throws, and the text reverts to the slider
        // value.
        try
        {
            if (!monoText.isFocused && monoTextWasFocused)
            {
                monoDelaySlider.value = float.Parse(monoText.text.Replace(unitLabel(), "")) / unitsPerMillisecond();
                updateDelayTexts();
            }
            if (!leftText.isFocused && leftTextWasFocused)
            {
                leftDelaySlider.value = float.Parse(leftText.text.Replace(unitLabel(), "")) / unitsPerMillisecond();
                updateDelayTexts();
            }
            if (!rightText.isFocused && rightTextWasFocused)
            {
                rightDelaySlider.value = float.Parse(rightText.text.Replace(unitLabel(), "")) / unitsPerMillisecond();
                updateDelayTexts();
            }
        }
        catch (Exception e)
        {
            Debug.Log(e.Message);
            updateDelayTexts();
        }

        monoTextWasFocused = monoText.isFocused;
        leftTextWasFocused = leftText.isFocused;
        rightTextWasFocused = rightText.isFocused;

        if (mustUpdateDelaySliders)
        {
            mustUpdateDelaySliders = false;
            updateDelayTexts();
        }

        mono180degBtn.image.color = outputChannel._180degOnLeft ? StaticVars.UI_BLUE : Color.black;
        left180Btn.image.color = outputChannel._180degOnLeft ? StaticVars.UI_BLUE : Color.black;
        right180Btn.image.color = outputChannel._180degOnRight ? StaticVars.UI_BLUE : Color.black;
    }

    /// <summary>
    /// Same pattern as the other modifiers: nothing is sent and memParamChanged is restored. The
    /// dual slider is reset to its full range first, so the low handle can be placed before the
    /// high one without being rejected.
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

        float lowFreq = outputChannel.xoverLowFreq;
        float highFreq = outputChannel.xoverHighFreq;
        xoverSlider.Initialize();
        xoverSlider.minSlider.value = frequencyToSlider(lowFreq);
        xoverSlider.maxSlider.value = frequencyToSlider(highFreq);
        outputChannel.xoverLowFreq = lowFreq;
        outputChannel.xoverHighFreq = highFreq;
        xoverLowText.text = lowFreq.ToString("0") + " Hz";
        xoverHighText.text = highFreq.ToString("0") + " Hz";

        lowSlopeDropdown.value = outputChannel.xoverLowSlope;
        highSlopeDropdown.value = outputChannel.xoverHighSlope;

        monoDelaySlider.value = outputChannel.monoDelay;
        leftDelaySlider.value = outputChannel.leftDelay;
        rightDelaySlider.value = outputChannel.rightDelay;
        updateDelayTexts();

        if (!tmpUpdateInProgress)
        {
            updateInProgress = false;
        }
        Persister.instance.memParamChanged = tmpMemParamChanged;
    }

    /// <summary>
    /// Rounded to whole Hz, the resolution the hardware receives. Also used by the all-pass
    /// frequency sliders.
    /// </summary>
    public static float sliderToFrequency(float value)
    {
        return Mathf.Round(cMinXOverFreq * Mathf.Pow(cMaxXOverFreq / cMinXOverFreq, value));
    }

    public static float frequencyToSlider(float frequency)
    {
        return Mathf.Log(frequency / cMinXOverFreq) / Mathf.Log(cMaxXOverFreq / cMinXOverFreq);
    }

    /// <summary>
    /// Sound travels 343 m/s: 13.5 inches or 34.3 cm per millisecond.
    /// </summary>
    private static float unitsPerMillisecond()
    {
        if (delayUnit == DelayUnit.inches)
            return 13.5f;
        if (delayUnit == DelayUnit.centimeters)
            return 34.3f;
        return 1f;
    }

    private static string unitLabel()
    {
        if (delayUnit == DelayUnit.inches)
            return " in";
        if (delayUnit == DelayUnit.centimeters)
            return " cm";
        return " ms";
    }

    private void updateDelayTexts()
    {
        monoText.text = (monoDelaySlider.value * unitsPerMillisecond()).ToString("0.0") + unitLabel();
        leftText.text = (leftDelaySlider.value * unitsPerMillisecond()).ToString("0.0") + unitLabel();
        rightText.text = (rightDelaySlider.value * unitsPerMillisecond()).ToString("0.0") + unitLabel();
    }

    /**
     * sendXOverLowFreqToDSPs / sendXOverHighFreqToDSPs
     * Sends the high-pass (low) or low-pass (high) crossover frequency, high byte first
     *  Params:
     *      chNumber -> output channel
     *      frequency -> Hz
     *      mustWaitForResponse -> true: sent only if the last command succeeded
     */
    public static void sendXOverLowFreqToDSPs(byte chNumber, int frequency, bool mustWaitForResponse)
    {
        sendXOverFreqToDSPs((byte)commandMajor.xoverLowFreq, chNumber, frequency, mustWaitForResponse);
    }

    public static void sendXOverHighFreqToDSPs(byte chNumber, int frequency, bool mustWaitForResponse)
    {
        sendXOverFreqToDSPs((byte)commandMajor.xoverHighFreq, chNumber, frequency, mustWaitForResponse);
    }

    private static void sendXOverFreqToDSPs(byte cmd, byte chNumber, int frequency, bool mustWaitForResponse)
    {
        // Dropped, with only a log line, during a transmission or when a required response
        // failed.
        if (!Persister.instance.txInProgress && ((mustWaitForResponse && CommManager.wasLastCmdReceivedSuccessfully) || !mustWaitForResponse))
        {
            CommManager.sendDataToHardware(new byte[] { cmd, chNumber, (byte)(frequency >> 8), (byte)(frequency & 0xFF) });
        }
        else
        {
            Debug.Log("ERROR!!! sendXOverFreqToDSPs() missed!");
        }
    }

    /// <summary>
    /// Both slopes go in one command, as option indexes.
    /// </summary>
    public static void sendXOverSlopeToDSPs(byte chNumber, int lowSlope, int highSlope)
    {
        CommManager.sendDataToHardware(new byte[] { (byte)commandMajor.xoverSlopes, chNumber, (byte)lowSlope, (byte)highSlope });
    }

    /**
     * sendOutputDelayLeftMonoToDSPs / sendOutputDelayRightToDSPs
     * Sends a delay in hundredths of a millisecond, high byte first, after the side (0 left or
     * mono, 1 right). A mono channel's delay goes as its left delay.
     */
    public static void sendOutputDelayLeftMonoToDSPs(byte chNumber, float delay, bool mustWaitForResponse)
    {
        sendOutputDelayToDSPs(chNumber, 0, delay, mustWaitForResponse);
    }

    public static void sendOutputDelayRightToDSPs(byte chNumber, float delay, bool mustWaitForResponse)
    {
        sendOutputDelayToDSPs(chNumber, 1, delay, mustWaitForResponse);
    }

    private static void sendOutputDelayToDSPs(byte chNumber, byte side, float delay, bool mustWaitForResponse)
    {
        if (!Persister.instance.txInProgress && ((mustWaitForResponse && CommManager.wasLastCmdReceivedSuccessfully) || !mustWaitForResponse))
        {
            int delayToSend = (int)Math.Round(delay * 100f);
            CommManager.sendDataToHardware(new byte[] { (byte)commandMajor.outputDelay, chNumber, side, (byte)(delayToSend >> 8), (byte)(delayToSend & 0xFF) });
        }
        else
        {
            Debug.Log("ERROR!!! sendOutputDelayToDSPs() missed!");
        }
    }

    /// <summary>
    /// side: 0 is left (or mono), 1 is right.
    /// </summary>
    public static void sendOutput180degToDSP(byte chNumber, byte side, bool _180degOn)
    {
        CommManager.sendDataToHardware(new byte[] { (byte)commandMinor.output180deg, chNumber, side, Convert.ToByte(_180degOn) });
    }
}
