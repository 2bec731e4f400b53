/*
 * An input-channel panel for delay settings, with separate mono and stereo control groups, each
 * pairing a slider, a text field and a 180-degree button. SetHandlers attaches a listener to each
 * button and slider. The send methods come in pairs: an instance form for this panel and a static
 * form that takes an explicit channel number.
 */
using UnityEngine;
using UnityEngine.UI;

public class InputDelayModifier : InputChannelModifier
{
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
    /// Overrides the BaseChannelModifier hook, and each slider listener receives the new slider
    /// value as its float argument.
    /// </summary>
    protected override void SetHandlers()
    {
        mono180degBtn.onClick.AddListener(() => { });
        left180Btn.onClick.AddListener(() => { });
        right180Btn.onClick.AddListener(() => { });

        monoDelaySlider.onValueChanged.AddListener((float a) => { });
        leftDelaySlider.onValueChanged.AddListener((float a) => { });
        rightDelaySlider.onValueChanged.AddListener((float a) => { });
    }

    protected override void InitUIElements()
    {
    }

    protected override void UpdateChannelAndUI()
    {
    }

    protected override void GetDefaultValues()
    {
    }

    public void sliderDelayLeftMove()
    {
    }

    public void sliderDelayRightMove()
    {
    }

    public void sliderDelayMonoMove()
    {
    }

    private void sendInput180degToDSP(bool _180degLeft, bool _180degRight)
    {
    }

    /// <summary>
    /// Static, so it can be called with only a channel number and no panel instance.
    /// </summary>
    public static void sendInput180degToDSP(byte chNumber, bool _180degLeft, bool _180degRight)
    {
    }

    private void sendDelayLeftToDSP(float delayLeft)
    {
    }

    public static void sendDelayLeftToDSP(byte chNumber, float delayLeft)
    {
    }

    private void sendDelayRightToDSP(float delayRight)
    {
    }

    public static void sendDelayRightToDSP(byte chNumber, float delayRight)
    {
    }
}
