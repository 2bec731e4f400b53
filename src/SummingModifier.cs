/*
 * Turns the output-summing panel's buttons, sliders, text fields and dropdowns into changes on one
 * output channel's model and into command packets sent through CommManager. UpdateChannelAndUI
 * repaints the controls from the model on each call and commits typed levels when a field loses
 * focus. While the channel's link pair is on, it also mirrors changed settings into the linked
 * channel's model and sends each one after its own countdown. Confirming a link in the dialog
 * starts copyParamsToLinkedCh, which sends one setting to the linked channel every half second
 * behind a wait dialog. The incremental mirroring is held off until that sequence ends.
 * SetHandlers must run before any link prompt, because it creates both dialogs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Extensions;

/// <summary>
/// Overrides the four protected hooks of OutputChannelModifier: SetHandlers, InitUIElements,
/// GetDefaultValues and UpdateChannelAndUI. The outputChannel model and the updateInProgress flag
/// used throughout come from that base class.
/// </summary>
public class SummingModifier : OutputChannelModifier {

    //Output
    public GameObject channelPref, leftRightLevel, stereoLevel;
    /// <summary>
    /// Holds one button per device input channel. InitUIElements rebuilds it from scratch, and it
    /// is hidden while ADS routing is shown instead.
    /// </summary>
    public HorizontalLayoutGroup inputChannelsCont;
    /// <summary>
    /// messageBoxPrefab is the template for both dialogs. SetHandlers replaces linkChMessageBox
    /// with a fresh instance, so an inspector assignment to it is not the box that gets shown.
    /// </summary>
    public MessageBox messageBoxPrefab, linkChMessageBox;

    /// <summary>
    /// The stereo slider sets both sides at once and is acted on only when EQLinkState is
    /// EQ_LINK_YES. The left and right sliders are acted on in the two separate-side states.
    /// </summary>
    public Slider levelStereoSlider;
    public Slider levelLeftSlider;
    public Slider levelRightSlider;
    /// <summary>
    /// Typed level entry. A value is committed only on the call in which its field has just lost
    /// focus, which is detected with the matching _...WasFocused flag.
    /// </summary>
    public InputField levelStereoText;
    public InputField levelLeftText;
    public InputField levelRightText;
    /// <summary>
    /// UpdateChannelAndUI rewrites these labels with the output numbers of this channel's two
    /// sides.
    /// </summary>
    public Text levelLeftLabel;
    public Text levelRightLabel;
    /// <summary>
    /// Mute toggles. The stereo button is repainted from the left-side mute only, and the left and
    /// right buttons from their own sides.
    /// </summary>
    public Button muteStereoBtn;
    public Button muteLeftBtn;
    public Button muteRightBtn;
    /// <summary>
    /// Toggles ACR3LevelOn. It is painted blue when on and black when off.
    /// </summary>
    public Button ACR3LevelBtn;
    /// <summary>
    /// The mono toggle is disabled and greyed out for channels whose isChMono is set.
    /// </summary>
    public Button monoBtn;
    /// <summary>
    /// Shows the linked channel's title, or "N/A" on a dark grey fill when linkTo is LINK_TO_NONE.
    /// Clicks go through enquireChLinking.
    /// </summary>
    public Button linkBtn;
    /// <summary>
    /// ADS routing choice for each side. The right dropdown is hidden for mono channels, and both
    /// are hidden unless ADS hardware is online or offline ADS editing is on.
    /// </summary>
    public Dropdown ADSRoutingLeft;
    public Dropdown ADSRoutingRight;

    //label
    public Text outputSummingLabel;

    /// <summary>
    /// Static, so every instance of this panel shares one wait dialog, and each SetHandlers call
    /// replaces it with a new instance. copyParamsToLinkedCh shows it at the level step and hides
    /// it when the sequence ends.
    /// </summary>
    private static MessageBox pleaseWaitMessage;
    /// <summary>
    /// Focus state of each level field as it stood at the end of the previous UpdateChannelAndUI
    /// pass. A true flag while the field is now unfocused means editing has just ended, and the
    /// typed text must be parsed and sent.
    /// </summary>
    private bool _levelStereoTextWasFocused;
    private bool _levelLeftTextWasFocused;
    private bool _levelRightTextWasFocused;
    /// <summary>
    /// Pacing timer for copyParamsToLinkedCh. The Yes handler arms it with
    /// TIMEOUT_WAIT_UNTIL_RETRY_VALUE, and each step resets it to 0.5 s, so steps go out roughly
    /// half a second apart. It holds -1 when no copy is running.
    /// </summary>
    private float _timeoutLinkCopyingParams = -1;
    /// <summary>
    /// Debounce timers for mirroring into the linked channel, one per parameter or group. -1 means
    /// idle. A positive value counts down by Time.deltaTime on each call while the value stays
    /// unchanged. On the first call where the timer is at or below 0 but still above -0.5, the
    /// value is sent and the timer goes back to -1. Any further change rearms it, so a control
    /// being dragged sends once, after it settles.
    /// </summary>
    private float _timeoutLinkOutputLevel = -1;
    private float _timeoutLink180degLeft = -1;
    private float _timeoutLink180degRight = -1;
    private float _timeoutLinkMono = -1;
    private float _timeoutLinkInputSumming = -1;
    private float _timeoutLinkACR3Level = -1;
    private float _timeoutLinkMute = -1;
    private float _timeoutLinkAccubassLevel = -1;
    private float _timeoutLinkAccubassThres = -1;
    private float _timeoutLinkAccubassBypass = -1;
    private float _timeoutLinkDelayLeft = -1;
    private float _timeoutLinkDelayRight = -1;
    private float _timeoutLinkDelayMono = -1;
    private float _timeoutLinkAPFChState = -1;
    private float _timeoutLinkAPFFreqBand0Left = -1;
    private float _timeoutLinkAPFFreqBand1Left = -1;
    private float _timeoutLinkAPFFreqBand0Right = -1;
    private float _timeoutLinkAPFFreqBand1Right = -1;
    private float _timeoutLinkAPFQBand0Left = -1;
    private float _timeoutLinkAPFQBand1Left = -1;
    private float _timeoutLinkAPFQBand0Right = -1;
    private float _timeoutLinkAPFQBand1Right = -1;
    private float _timeoutLinkAPFOrderBand0Left = -1;
    private float _timeoutLinkAPFOrderBand1Left = -1;
    private float _timeoutLinkAPFOrderBand0Right = -1;
    private float _timeoutLinkAPFOrderBand1Right = -1;
    private float _timeoutLinkXOverLowFreq = -1;
    private float _timeoutLinkXOverHighFreq = -1;
    private float _timeoutLinkXOverLowSlope = -1;
    private float _timeoutLinkXOverHighSlope = -1;
    private float _timeoutLinkEQValues = -1;
    private float _timeoutLinkEQBypass = -1;
    private float _timeoutLinkPEQQValues = -1;
    private float _timeoutLinkPEQFreqValues = -1;
    /// <summary>
    /// Last crossover low and high frequency seen for each linked-channel index; the size of 6
    /// covers indices 0 to 5. Both start at 0, and updateXOverLinking records a change away from 0
    /// without arming the send timer.
    /// </summary>
    private float[] _prevLinkedChXOverLowFreq = new float[6];
    private float[] _prevLinkedChXOverHighFreq = new float[6];

    /// <summary>
    /// Current step of the copy sequence. It is -1 before the first step and after the sequence
    /// ends, and it is incremented before each step runs.
    /// </summary>
    private int _linkParamIndex = -1;

    /// <summary>
    /// Static flag that is set from the Yes answer until copyParamsToLinkedCh runs out of steps.
    /// While it is set, UpdateChannelAndUI skips text commits, button repainting, the incremental
    /// mirroring in updateLinkedCh and the hardware-level window.
    /// </summary>
    public static bool sendingLinkedParamsInProgress = false;

    /// <summary>
    /// Seconds since a level was last changed on this panel. Every slider and arrow-key handler
    /// resets it to 0. Until it reaches SUMMING_IGNORE_LEVEL_FROM_HW_TIMEOUT, UpdateChannelAndUI
    /// clears updateLevelFromACR3 on each call, so a level reported meanwhile does not move the
    /// sliders under the user.
    /// </summary>
    private float _ignoreLevelFromHWTimeout = 0;
    /// <summary>
    /// Static request to copy model levels into the sliders while ACR3LevelOn is set. It is
    /// honoured only after the ignore window above has run out, and it is cleared once acted on.
    /// </summary>
    public static bool updateLevelFromACR3 = false;
    /// <summary>
    /// Static one-shot request: the next UpdateChannelAndUI copies the model levels into all three
    /// sliders and then clears it.
    /// </summary>
    public static bool updateLevelSliders = false;

    /// <summary>
    /// Registers the listeners and creates both dialogs. The mute, ACR3 and mono toggles change the
    /// model at once. They mark memory dirty and send to hardware only when no bulk update is
    /// running, so loading settings into the UI sends no commands back.
    /// </summary>
    protected override void SetHandlers() {
        //Output
        muteStereoBtn.onClick.AddListener(delegate () {
            // The new mute state is the inverse of the left side's state and is forced onto both
            // sides. For example, left muted and right unmuted ends with both unmuted.
            bool isMute = !outputChannel.muteOnLeft;
            outputChannel.muteOnLeft = isMute;
            outputChannel.muteOnRight = isMute;

            if (!updateInProgress) {
                Persister.instance.memParamChanged = true;
                sendOutputMuteToDSP(outputChannel.chNumber, outputChannel.muteOnLeft, outputChannel.muteOnRight);
            }
        });
        // Flips one side only. The packet still carries both sides' current mute states.
        muteLeftBtn.onClick.AddListener(delegate () {
            outputChannel.muteOnLeft = !outputChannel.muteOnLeft;

            if (!updateInProgress) {
                Persister.instance.memParamChanged = true;
                sendOutputMuteToDSP(outputChannel.chNumber, outputChannel.muteOnLeft, outputChannel.muteOnRight);
            }
        });
        muteRightBtn.onClick.AddListener(delegate () {
            outputChannel.muteOnRight = !outputChannel.muteOnRight;

            if (!updateInProgress) {
                Persister.instance.memParamChanged = true;
                sendOutputMuteToDSP(outputChannel.chNumber, outputChannel.muteOnLeft, outputChannel.muteOnRight);
            }
        });
        // Sent to hardware as a single on/off byte by sendACR3LevelToHardware.
        ACR3LevelBtn.onClick.AddListener(delegate () {
            outputChannel.ACR3LevelOn = !outputChannel.ACR3LevelOn;

            if (!updateInProgress) {
                Persister.instance.memParamChanged = true;
                sendACR3LevelToHardware(outputChannel.chNumber, outputChannel.ACR3LevelOn);
            }
        });

        // Mono is a plain toggle of monoOn. The button is disabled for channels whose isChMono is
        // set, so this only runs on stereo channels.
        monoBtn.onClick.AddListener(delegate () {
            outputChannel.monoOn = !outputChannel.monoOn;
            if (!updateInProgress) {
                Persister.instance.memParamChanged = true;
                sendOutputMonoToDSPs(outputChannel.chNumber, outputChannel.monoOn);
            }
        });

        // Linking goes through a confirmation prompt, but unlinking happens immediately; see
        // enquireChLinking.
        linkBtn.onClick.AddListener(delegate () {
            enquireChLinking();
        });

        // Both dialogs are parented under the scene root with worldPositionStays set to false.
        // They keep their prefab layout and are not children of this panel.
        pleaseWaitMessage = Instantiate(messageBoxPrefab);
        pleaseWaitMessage.gameObject.transform.SetParent(transform.root, false);

        linkChMessageBox = Instantiate(messageBoxPrefab);
        linkChMessageBox.gameObject.transform.SetParent(transform.root, false);
        // Binds No and Yes on the link dialog. It has to come after the Instantiate above, because
        // it uses the new instance.
        setMessageBoxHandlers();
    }

    /// <summary>
    /// Stereo slider drag. It is ignored while an arrow key goes down this call, because keyboard
    /// steps are handled by the OnMove methods. It is also ignored unless EQLinkState is
    /// EQ_LINK_YES, the state in which the stereo group is shown. The value is copied into both
    /// model levels and both side sliders, then sent without waiting for an acknowledgement.
    /// </summary>
    public void sliderOutputLevelStereoOnDrag()
    {
        if (!Input.GetKeyDown(KeyCode.RightArrow) && !Input.GetKeyDown(KeyCode.LeftArrow))
        {
            if (outputChannel.EQLinkState == StaticVars.EQ_LINK_YES)
            {
                // Restarts the ignore window so a hardware-reported level cannot overwrite this
                // drag.
                _ignoreLevelFromHWTimeout = 0;
                updateLevelFromACR3 = false;
                float levelVal = levelStereoSlider.value;
                outputChannel.levelLeft = levelVal;
                outputChannel.levelRight = levelVal;
                levelLeftSlider.value = levelVal;
                levelRightSlider.value = levelVal;
                // Memory is marked dirty only outside bulk updates, but the level is sent in
                // either case.
                if (!updateInProgress)
                {
                    Persister.instance.memParamChanged = true;
                }
                sendOutputLevelToDSPs(false);
            }
        }
    }
    /// <summary>
    /// Same steps as the drag handler, run once more on release so that the final slider position
    /// is the one sent.
    /// </summary>
    public void sliderOutputLevelStereoPointerUp()
    {
        if (!Input.GetKeyDown(KeyCode.RightArrow) && !Input.GetKeyDown(KeyCode.LeftArrow))
        {
            if (outputChannel.EQLinkState == StaticVars.EQ_LINK_YES)
            {
                _ignoreLevelFromHWTimeout = 0;
                updateLevelFromACR3 = false;
                float levelVal = levelStereoSlider.value;
                outputChannel.levelLeft = levelVal;
                outputChannel.levelRight = levelVal;
                levelLeftSlider.value = levelVal;
                levelRightSlider.value = levelVal;
                if (!updateInProgress)
                {
                    Persister.instance.memParamChanged = true;
                }
                sendOutputLevelToDSPs(false);
            }
        }
    }

    /// <summary>
    /// Left slider drag, acted on only when the sides are set separately (EQ_LINK_NO or
    /// EQ_LINK_LEFTRIGHT). Only levelLeft changes, but the packet carries both model levels.
    /// </summary>
    public void sliderOutputLevelLeftOnDrag()
    {
        if (!Input.GetKeyDown(KeyCode.RightArrow) && !Input.GetKeyDown(KeyCode.LeftArrow))
        {
            if (outputChannel.EQLinkState == StaticVars.EQ_LINK_NO || outputChannel.EQLinkState == StaticVars.EQ_LINK_LEFTRIGHT)
            {
                _ignoreLevelFromHWTimeout = 0;
                updateLevelFromACR3 = false;
                outputChannel.levelLeft = levelLeftSlider.value;
                if (!updateInProgress)
                {
                    Persister.instance.memParamChanged = true;
                }
                sendOutputLevelToDSPs(false);
            }
        }
    }
    public void sliderOutputLevelLeftPointerUp()
    {
        if (!Input.GetKeyDown(KeyCode.RightArrow) && !Input.GetKeyDown(KeyCode.LeftArrow))
        {
            if (outputChannel.EQLinkState == StaticVars.EQ_LINK_NO || outputChannel.EQLinkState == StaticVars.EQ_LINK_LEFTRIGHT)
            {
                _ignoreLevelFromHWTimeout = 0;
                updateLevelFromACR3 = false;
                outputChannel.levelLeft = levelLeftSlider.value;
                if (!updateInProgress)
                {
                    Persister.instance.memParamChanged = true;
                }
                sendOutputLevelToDSPs(false);
            }
        }
    }

    /// <summary>
    /// Right slider drag. Unlike the left handler, it sets updateLevelFromACR3 and asks
    /// sendOutputLevelToDSPs to require an acknowledged previous command. A send is therefore
    /// skipped whenever CommManager reports the last command as not received.
    /// </summary>
    public void sliderOutputLevelRightOnDrag()
    {
        if (!Input.GetKeyDown(KeyCode.RightArrow) && !Input.GetKeyDown(KeyCode.LeftArrow))
        {
            if (outputChannel.EQLinkState == StaticVars.EQ_LINK_NO || outputChannel.EQLinkState == StaticVars.EQ_LINK_LEFTRIGHT)
            {
                _ignoreLevelFromHWTimeout = 0;
                updateLevelFromACR3 = true;
                outputChannel.levelRight = levelRightSlider.value;
                if (!updateInProgress)
                {
                    Persister.instance.memParamChanged = true;
                }
                sendOutputLevelToDSPs(true);
            }
        }
    }
    /// <summary>
    /// Right slider release. It sets updateLevelFromACR3 like the drag handler, but sends without
    /// requiring an acknowledgement.
    /// </summary>
    public void sliderOutputLevelRightPointerUp()
    {
        if (!Input.GetKeyDown(KeyCode.RightArrow) && !Input.GetKeyDown(KeyCode.LeftArrow))
        {
            if (outputChannel.EQLinkState == StaticVars.EQ_LINK_NO || outputChannel.EQLinkState == StaticVars.EQ_LINK_LEFTRIGHT)
            {
                _ignoreLevelFromHWTimeout = 0;
                updateLevelFromACR3 = true;
                outputChannel.levelRight = levelRightSlider.value;
                if (!updateInProgress)
                {
                    Persister.instance.memParamChanged = true;
                }
                sendOutputLevelToDSPs(false);
            }
        }
    }

    /// <summary>
    /// Keyboard step for the left level, or both levels when EQLinkState is EQ_LINK_YES. The right
    /// arrow raises and the left arrow lowers by ARROW_LEVEL_CHANGE, and the GetKey checks also
    /// accept a key that is held down. Results are clamped so that nothing stays above
    /// OUTCH_LEVEL_MIN or below OUTCH_LEVEL_MAX before the sliders are set and the level is sent.
    /// </summary>
    public void sliderOutputLevelLeftOnMove()
    {
        _ignoreLevelFromHWTimeout = 0;
            if (Input.GetKeyDown(KeyCode.RightArrow) || Input.GetKey(KeyCode.RightArrow))
            {
            Debug.Log(
                    "sliderOutputLevelLeftOnMove() - RightArrow - called!"
                );


            Persister.instance.memParamChanged = true;
                // Memory is marked dirty unconditionally here, unlike the slider handlers, which
                // check updateInProgress first.
                if (outputChannel.EQLinkState == StaticVars.EQ_LINK_YES)
                {
                    outputChannel.levelLeft += StaticVars.ARROW_LEVEL_CHANGE;
                    outputChannel.levelRight += StaticVars.ARROW_LEVEL_CHANGE;
                }
                else
                {
                    outputChannel.levelLeft += StaticVars.ARROW_LEVEL_CHANGE;
                }
                // Ceiling clamp after a raise; the upper bound is the constant named
                // OUTCH_LEVEL_MIN. Both sides are checked even when only the left side moved.
                if (outputChannel.levelLeft > StaticVars.OUTCH_LEVEL_MIN)
                {
                    outputChannel.levelLeft = StaticVars.OUTCH_LEVEL_MIN;
                }
                if (outputChannel.levelRight > StaticVars.OUTCH_LEVEL_MIN)
                {
                    outputChannel.levelRight = StaticVars.OUTCH_LEVEL_MIN;
                }
                // The stereo and left sliders both follow levelLeft, so whichever group is visible
                // shows the new value.
                levelStereoSlider.value = outputChannel.levelLeft;
                levelLeftSlider.value = outputChannel.levelLeft;
                if (outputChannel.EQLinkState == StaticVars.EQ_LINK_YES)
                {
                    // In linked mode the stereo slider's value goes to both sides. In separate
                    // mode each side's own slider value is sent.
                    sendOutputLevelToDSPs(outputChannel.chNumber, levelStereoSlider.value, levelStereoSlider.value, false);
                }
                else
                {
                    sendOutputLevelToDSPs(outputChannel.chNumber, levelLeftSlider.value, levelRightSlider.value, false);
                }
            }
            else if (Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKey(KeyCode.LeftArrow))
            {
                Debug.Log(
                        "sliderOutputLevelLeftOnMove() - LeftArrow - called!"
                  );

                Persister.instance.memParamChanged = true;
                if (outputChannel.EQLinkState == StaticVars.EQ_LINK_YES)
                {
                    outputChannel.levelLeft -= StaticVars.ARROW_LEVEL_CHANGE;
                    outputChannel.levelRight -= StaticVars.ARROW_LEVEL_CHANGE;
                }
                else
                {
                    outputChannel.levelLeft -= StaticVars.ARROW_LEVEL_CHANGE;
                }
                // Floor clamp after a lowering; the lower bound is the constant named
                // OUTCH_LEVEL_MAX.
                if (outputChannel.levelLeft < StaticVars.OUTCH_LEVEL_MAX)
                {
                    outputChannel.levelLeft = StaticVars.OUTCH_LEVEL_MAX;
                }
                if (outputChannel.levelRight < StaticVars.OUTCH_LEVEL_MAX)
                {
                    outputChannel.levelRight = StaticVars.OUTCH_LEVEL_MAX;
                }
                levelStereoSlider.value = outputChannel.levelLeft;
                levelLeftSlider.value = outputChannel.levelLeft;
                if (outputChannel.EQLinkState == StaticVars.EQ_LINK_YES)
                {
                    sendOutputLevelToDSPs(outputChannel.chNumber, levelStereoSlider.value, levelStereoSlider.value, false);
                }
                else
                {
                    sendOutputLevelToDSPs(outputChannel.chNumber, levelLeftSlider.value, levelRightSlider.value, false);
                }
            }
    }
    /// <summary>
    /// Keyboard step for the right level. Only levelRight changes, and it is clamped the same way
    /// as the left. In the EQ_LINK_YES branch, the stereo slider's value rather than levelRight is
    /// what gets sent for both sides.
    /// </summary>
    public void sliderOutputLevelRightOnMove()
    {
        _ignoreLevelFromHWTimeout = 0;

            if (Input.GetKeyDown(KeyCode.RightArrow) || Input.GetKey(KeyCode.RightArrow))
            {

                Debug.Log(
                    "sliderOutputLevelRightOnMove() - RightArrow - called!"
                );

                Persister.instance.memParamChanged = true;
                outputChannel.levelRight += StaticVars.ARROW_LEVEL_CHANGE;
                if (outputChannel.levelRight > StaticVars.OUTCH_LEVEL_MIN)
                {
                    outputChannel.levelRight = StaticVars.OUTCH_LEVEL_MIN;
                }
                levelRightSlider.value = outputChannel.levelRight;
                if (outputChannel.EQLinkState == StaticVars.EQ_LINK_YES)
                {
                    sendOutputLevelToDSPs(outputChannel.chNumber, levelStereoSlider.value, levelStereoSlider.value, false);
                }
                else
                {
                    sendOutputLevelToDSPs(outputChannel.chNumber, levelLeftSlider.value, levelRightSlider.value, false);
                }
            }
            else if (Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKey(KeyCode.LeftArrow))
            {
                Debug.Log(
                    "sliderOutputLevelRightOnMove() - LeftArrow - called!"
                );

                Persister.instance.memParamChanged = true;
                outputChannel.levelRight -= StaticVars.ARROW_LEVEL_CHANGE;
                if (outputChannel.levelRight < StaticVars.OUTCH_LEVEL_MAX)
                {
                    outputChannel.levelRight = StaticVars.OUTCH_LEVEL_MAX;
                }
                levelRightSlider.value = outputChannel.levelRight;
                if (outputChannel.EQLinkState == StaticVars.EQ_LINK_YES)
                {
                    sendOutputLevelToDSPs(outputChannel.chNumber, levelStereoSlider.value, levelStereoSlider.value, false);
                }
                else
                {
                    sendOutputLevelToDSPs(outputChannel.chNumber, levelLeftSlider.value, levelRightSlider.value, false);
                }
            }
    }

    /// <summary>
    /// Link button handler. linkTo picks the hardware link pair, and the mapping depends on the
    /// device. On DM_608, linkTo 1 or 2 belongs to link34_56 and 3 or 4 to link7_8. On other
    /// devices, 0 or 1, 2 or 3 and 4 or 5 belong to link12_34, link56_78 and link9_10. Any other
    /// linkTo value only marks memory dirty.
    /// </summary>
    private void enquireChLinking()
    {
        Persister.instance.memParamChanged = true;
        int linkTo = outputChannel.linkTo;
        if (Persister.instance.currentDevice.name == StaticVars.DM_608)
        {
            if (linkTo == 1 || linkTo == 2)
            {
                // An unlinked pair gets an overwrite warning naming the target channels; for
                // example, linkTo 2 on DM_608 warns about ch 5-6. The answer is handled by the No
                // and Yes delegates bound in setMessageBoxHandlers.
                if (!MemoriesModifier.currentChLinking.link34_56)
                {
                    if (linkTo == 1)
                    {
                        linkChMessageBox.Show(JsonController.GetText(TextID.override_channel_1, "This will overwrite ch ") + "3-4" + JsonController.GetText(TextID.override_channel_2, " settings.\nAre you sure?"), JsonController.GetText(TextID.no, "No"), JsonController.GetText(TextID.yes, "Yes"));
                    }
                    else if (linkTo == 2)
                    {
                        linkChMessageBox.Show(JsonController.GetText(TextID.override_channel_1, "This will overwrite ch ") + "5-6" + JsonController.GetText(TextID.override_channel_2, " settings.\nAre you sure?"), JsonController.GetText(TextID.no, "No"), JsonController.GetText(TextID.yes, "Yes"));
                    }
                }
                else
                {
                    // An already linked pair is unlinked with no prompt. The shared flag is
                    // cleared first and then sent, and UpdateChannelAndUI stops mirroring on its
                    // next call because it reads this flag.
                    MemoriesModifier.currentChLinking.link34_56 = false;
                    sendChLinkToHardware(StaticVars.LINK_34_56_INDEX, false);
                }
            }
            else if (linkTo == 3 || linkTo == 4)
            {
                if (!MemoriesModifier.currentChLinking.link7_8)
                {
                    if (linkTo == 3)
                    {
                        linkChMessageBox.Show(JsonController.GetText(TextID.override_channel_1, "This will overwrite ch ") + "7" + JsonController.GetText(TextID.override_channel_2, " settings.\nAre you sure?"), JsonController.GetText(TextID.no, "No"), JsonController.GetText(TextID.yes, "Yes"));
                    }
                    else if (linkTo == 4)
                    {
                        linkChMessageBox.Show(JsonController.GetText(TextID.override_channel_1, "This will overwrite ch ") + "8" + JsonController.GetText(TextID.override_channel_2, " settings.\nAre you sure?"), JsonController.GetText(TextID.no, "No"), JsonController.GetText(TextID.yes, "Yes"));
                    }
                }
                else
                {
                    MemoriesModifier.currentChLinking.link7_8 = false;
                    sendChLinkToHardware(StaticVars.LINK_7_8_INDEX, false);
                }
            }
        }
        else
        {
            // Non-DM_608 mapping. Three pairs are covered, so linkTo values from 0 to 5 are
            // handled here.
            if (linkTo == 0 || linkTo == 1)
            {
                if (!MemoriesModifier.currentChLinking.link12_34)
                {
                    if (linkTo == 0)
                    {
                        linkChMessageBox.Show(JsonController.GetText(TextID.override_channel_1, "This will overwrite ch ") + "1-2" + JsonController.GetText(TextID.override_channel_2, " settings.\nAre you sure?"), JsonController.GetText(TextID.no, "No"), JsonController.GetText(TextID.yes, "Yes"));
                    }
                    else if (linkTo == 1)
                    {
                        linkChMessageBox.Show(JsonController.GetText(TextID.override_channel_1, "This will overwrite ch ") + "3-4" + JsonController.GetText(TextID.override_channel_2, " settings.\nAre you sure?"), JsonController.GetText(TextID.no, "No"), JsonController.GetText(TextID.yes, "Yes"));
                    }
                }
                else
                {
                    MemoriesModifier.currentChLinking.link12_34 = false;
                    sendChLinkToHardware(StaticVars.LINK_12_34_INDEX, false);
                }
            }
            else if (linkTo == 2 || linkTo == 3)
            {
                if (!MemoriesModifier.currentChLinking.link56_78)
                {
                    if (linkTo == 2)
                    {
                        linkChMessageBox.Show(JsonController.GetText(TextID.override_channel_1, "This will overwrite ch ") + "5-6" + JsonController.GetText(TextID.override_channel_2, " settings.\nAre you sure?"), JsonController.GetText(TextID.no, "No"), JsonController.GetText(TextID.yes, "Yes"));
                    }
                    else if (linkTo == 3)
                    {
                        linkChMessageBox.Show(JsonController.GetText(TextID.override_channel_1, "This will overwrite ch ") + "7-8" + JsonController.GetText(TextID.override_channel_2, " settings.\nAre you sure?"), JsonController.GetText(TextID.no, "No"), JsonController.GetText(TextID.yes, "Yes"));
                    }
                }
                else
                {
                    MemoriesModifier.currentChLinking.link56_78 = false;
                    sendChLinkToHardware(StaticVars.LINK_56_78_INDEX, false);
                }
            }
            else if (linkTo == 4 || linkTo == 5)
            {
                if (!MemoriesModifier.currentChLinking.link9_10)
                {
                    if (linkTo == 4)
                    {
                        linkChMessageBox.Show(JsonController.GetText(TextID.override_channel_1, "This will overwrite ch ") + "9" + JsonController.GetText(TextID.override_channel_2, " settings.\nAre you sure?"), JsonController.GetText(TextID.no, "No"), JsonController.GetText(TextID.yes, "Yes"));
                    }
                    else if (linkTo == 5)
                    {
                        linkChMessageBox.Show(JsonController.GetText(TextID.override_channel_1, "This will overwrite ch ") + "10" + JsonController.GetText(TextID.override_channel_2, " settings.\nAre you sure?"), JsonController.GetText(TextID.no, "No"), JsonController.GetText(TextID.yes, "Yes"));
                    }
                }
                else
                {
                    MemoriesModifier.currentChLinking.link9_10 = false;
                    sendChLinkToHardware(StaticVars.LINK_9_10_INDEX, false);
                }
            }
        }
    }

    /// <summary>
    /// Routes the dialog's left button to No and its right button to Yes, matching the order of the
    /// labels passed to Show.
    /// </summary>
    private void setMessageBoxHandlers()
    {
        linkChMessageBox.setLeftBtnDelegate(linkChMessageBoxNoButton);
        linkChMessageBox.setRightBtnDelegate(linkChMessageBoxYesButton);
    }
    /// <summary>
    /// Declining writes false for the whole pair into the model and to hardware, not just "leave
    /// unchanged".
    /// </summary>
    private void linkChMessageBoxNoButton()
    {
        changeLinkState(false);
    }
    /// <summary>
    /// Accepting links the pair, then starts the copy sequence. The flag makes UpdateChannelAndUI
    /// call copyParamsToLinkedCh, and the first step fires once the timer armed here has counted
    /// down.
    /// </summary>
    private void linkChMessageBoxYesButton()
    {
        changeLinkState(true);
        sendingLinkedParamsInProgress = true;
        _timeoutLinkCopyingParams = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE;
    }
    /// <summary>
    /// Writes the link flag for this channel's pair into MemoriesModifier.currentChLinking and
    /// sends it with that pair's LINK_*_INDEX. It uses the same device-dependent linkTo mapping as
    /// enquireChLinking, and other linkTo values change nothing.
    /// </summary>
    private void changeLinkState(bool linkState)
    {
        int linkTo = outputChannel.linkTo;
        if (Persister.instance.currentDevice.name == StaticVars.DM_608)
        {
            if (linkTo == 1 || linkTo == 2)
            {
                MemoriesModifier.currentChLinking.link34_56 = linkState;
                sendChLinkToHardware(StaticVars.LINK_34_56_INDEX, linkState);
            } else if (linkTo == 3 || linkTo == 4)
            {
                MemoriesModifier.currentChLinking.link7_8 = linkState;
                sendChLinkToHardware(StaticVars.LINK_7_8_INDEX, linkState);
            }
        }
        else
        {
            if (linkTo == 0 || linkTo == 1)
            {
                MemoriesModifier.currentChLinking.link12_34 = linkState;
                sendChLinkToHardware(StaticVars.LINK_12_34_INDEX, linkState);
            }
            else if (linkTo == 2 || linkTo == 3)
            {
                MemoriesModifier.currentChLinking.link56_78 = linkState;
                sendChLinkToHardware(StaticVars.LINK_56_78_INDEX, linkState);
            }
            else if (linkTo == 4 || linkTo == 5)
            {
                MemoriesModifier.currentChLinking.link9_10 = linkState;
                sendChLinkToHardware(StaticVars.LINK_9_10_INDEX, linkState);
            }
        }
    }

    /// <summary>
    /// Builds the parts of the panel that depend on the device and the channel: the input-channel
    /// buttons, the link button caption and the ADS routing dropdowns.
    /// </summary>
    protected override void InitUIElements()
    {
        //Output
        inputChannelsCont.enabled = false;
        inputChannelsCont.transform.DestroyAllChildren();
        CreateChannelsForContainer(Persister.instance.currentDevice.inputChannels, inputChannelsCont.transform);
        inputChannelsCont.enabled = true;

        if (outputChannel.linkTo != StaticVars.LINK_TO_NONE)
        {
            // linkTo is an index into the device's outputChannels list, so the caption shows the
            // linked channel's title.
            linkBtn.GetComponentInChildren<Text>().text = JsonController.GetText(TextID.link, "Link") + ": " + Persister.instance.currentDevice.outputChannels[outputChannel.linkTo].chTitle;
        }
        else
        {
            // With no link target, the button is dimmed to dark grey.
            linkBtn.GetComponentInChildren<Text>().text = JsonController.GetText(TextID.link, "Link") + " N/A ";
            linkBtn.image.color = new Color32(35, 35, 35, 255);
        }

        // Rebinds the link dialog's buttons on linkChMessageBox, the instance created in
        // SetHandlers.
        setMessageBoxHandlers();

        //ADS ROUTING
        var myMenuList = new List<string>();
        myMenuList.Add("< Channel not used >");
        myMenuList.Add("Front Left Full Range");
        myMenuList.Add("Front Right Full Range");
        myMenuList.Add("Front Left Tweeter");
        myMenuList.Add("Front Right Tweeter");
        myMenuList.Add("Front Left Mid");
        myMenuList.Add("Front Right Mid");
        myMenuList.Add("Front Left Mid-Hi");
        myMenuList.Add("Front Right Mid-Hi");
        myMenuList.Add("Front Left Woofer");
        myMenuList.Add("Front Right Woofer");
        myMenuList.Add("Rear Left Full Range ");
        myMenuList.Add("Rear Right Full Range");
        myMenuList.Add("Rear Left Tweeter");
        myMenuList.Add("Rear Right Tweeter");
        myMenuList.Add("Rear Left Woofer");
        myMenuList.Add("Rear Right  Woofer");
        myMenuList.Add("Center Full Range");
        myMenuList.Add("Center Tweeter");
        myMenuList.Add("Center Woofer");
        myMenuList.Add("Sub-Woofer");
        myMenuList.Add("Left sub-Woofer");
        myMenuList.Add("Right  Sub-Woofer");
        ADSRoutingLeft.ClearOptions();
        ADSRoutingRight.ClearOptions();
        ADSRoutingLeft.AddOptions(myMenuList);
        ADSRoutingRight.AddOptions(myMenuList);
        // The dropdowns appear only with ADS hardware online or offline ADS editing on, and the
        // right one stays hidden for mono channels.
        if (Persister.instance.isADSMaestroHWOnline || Persister.instance.isADSMaestroOfflineEditingOn)
        {
            ADSRoutingLeft.gameObject.SetActive(true);
            if (!outputChannel.isChMono)
            {
                ADSRoutingRight.gameObject.SetActive(true);
            }
            else
            {
                ADSRoutingRight.gameObject.SetActive(false);
            }
        }
        else
        {
            ADSRoutingLeft.gameObject.SetActive(false);
            ADSRoutingRight.gameObject.SetActive(false);
        }
        // Stored selections are applied after the options exist, because a Dropdown value is an
        // index into its current option list.
        ADSRoutingLeft.value = outputChannel.ADSOutputRoutingLeft;
        ADSRoutingRight.value = outputChannel.ADSOutputRoutingRight;
    }

    public void OnValueChangedADSRoutingLeftDropdown()
    {
        // Stores the raw dropdown index in the model but sends the mapped routing code; the last
        // argument false selects the left side.
        outputChannel.ADSOutputRoutingLeft = (byte)ADSRoutingLeft.value;
        byte routingCodeLeft = getADSOutputRoutingCode((byte)ADSRoutingLeft.value);
        sendADSOutputRoutingToHardware(outputChannel.chNumber, routingCodeLeft, false);// false - left, true - right
    }
    public void OnValueChangedADSRoutingRightDropdown()
    {
        // Same as the left handler, with true selecting the right side in the routing packet.
        outputChannel.ADSOutputRoutingRight = (byte)ADSRoutingRight.value;
        byte routingCodeRight = getADSOutputRoutingCode((byte)ADSRoutingRight.value);
        sendADSOutputRoutingToHardware(outputChannel.chNumber, routingCodeRight, true);// false - left, true - right
    }

    /// <summary>
    /// Pushes the model levels into the three sliders. updateInProgress is raised for the duration
    /// unless a caller had already raised it, in which case it is left for that caller to clear.
    /// memParamChanged is saved and restored, so it ends as it was before, whatever the slider
    /// assignments trigger.
    /// </summary>
    protected override void GetDefaultValues() {
        bool memParamChanged = Persister.instance.memParamChanged;
        bool alreadyInProgress = false;
        if (updateInProgress) {
            alreadyInProgress = true;
        } else {
            updateInProgress = true;
        }

        //Output
        levelLeftSlider.value = outputChannel.levelLeft;
        levelRightSlider.value = outputChannel.levelRight;
        // The stereo slider shows the left level, matching how the stereo handlers write one value
        // to both sides.
        levelStereoSlider.value = outputChannel.levelLeft;

        if (!alreadyInProgress) {
            updateInProgress = false;
        }
        Persister.instance.memParamChanged = memParamChanged;
    }

    
    /// <summary>
    /// Creates one button per input channel, labelled with the channel's title. Each is painted
    /// blue if that input is currently in this output's summing set and black otherwise.
    /// </summary>
    private void CreateChannelsForContainer(List<InputChannel> channels, Transform container) {
        for (int i = 0; i < channels.Count; i++) {
            GameObject channel = Instantiate(channelPref);
            channel.GetComponentInChildren<Text>().text = channels[i].chTitle;
            channel.transform.SetParent(container);
            channel.transform.localScale = Vector3.one;
            Button btn = channel.GetComponent<Button>();
            // Copies i into a per-iteration local. C# shares one for-loop variable across
            // iterations, so capturing i directly would give every listener the final count.
            int idx = i;
            btn.onClick.AddListener(delegate {this.OnInputChannelSelected(btn, idx); });
            btn.image.color = OutputChannel.IsInputChannelEnabled(idx, outputChannel.inputSummingChannels) ? StaticVars.UI_BLUE : Color.black;
        }
    }
    /// <summary>
    /// Toggles one input's membership: it reads the current state from the summing string, flips
    /// it, repaints the button, updates the model and sends the whole summing set. Unlike the other
    /// toggles, it neither checks updateInProgress nor marks memory dirty.
    /// </summary>
    private void OnInputChannelSelected(Button btn, int channelIdx)
    {
        bool state = !OutputChannel.IsInputChannelEnabled(channelIdx, outputChannel.inputSummingChannels);
        btn.image.color = state ? StaticVars.UI_BLUE : Color.black;
        outputChannel.modifyInputSummingChannels(channelIdx, state);
        sendChannelSummingToDSPs(outputChannel.chNumber, outputChannel.inputSummingChannels);
    }

    /// <summary>
    /// Refresh pass whose timers advance by Time.deltaTime on each call. Steps run in this order:
    /// ADS visibility, side labels, a pending slider refresh, then either one copy step while
    /// linking or the full pass. The full pass covers text commits, button colours, link mirroring,
    /// the hardware-level window and level-group visibility. It returns at once if no channel is
    /// set.
    /// </summary>
    protected override void UpdateChannelAndUI() {
        if (outputChannel == null) {
            return;
        }

        // ADS mode swaps the input-summing buttons and their caption for the routing dropdowns.
        if (Persister.instance.isADSMaestroHWOnline || Persister.instance.isADSMaestroOfflineEditingOn)
        {
            ADSRoutingLeft.gameObject.SetActive(true);
            ADSRoutingRight.gameObject.SetActive(!outputChannel.isChMono);
            inputChannelsCont.gameObject.SetActive(false);
            outputSummingLabel.gameObject.SetActive(false);
        } else
        {
            ADSRoutingLeft.gameObject.SetActive(false);
            ADSRoutingRight.gameObject.SetActive(false);
            inputChannelsCont.gameObject.SetActive(true);
            outputSummingLabel.gameObject.SetActive(true);
        }

        //Output
        if (outputChannel.EQLinkState == StaticVars.EQ_LINK_NO || outputChannel.EQLinkState == StaticVars.EQ_LINK_LEFTRIGHT)
        {
            // Side labels show output numbers 2n+1 and 2n+2 for chNumber n; for example, chNumber
            // 2 gives Level 5 and Level 6. On DM_608, chNumber 3 is given 7 and 8 explicitly.
            if (Persister.instance.currentDeviceIndex == StaticVars.DEVICE_DM_608 && outputChannel.chNumber == 3)
            {
                levelLeftLabel.GetComponentInChildren<Text>().text = JsonController.GetText(TextID.level_odd, "Level") + " " + (7).ToString();
                levelRightLabel.GetComponentInChildren<Text>().text = JsonController.GetText(TextID.level_even, "Level") + " " + (8).ToString();
            }
            else
            {
                levelLeftLabel.GetComponentInChildren<Text>().text = JsonController.GetText(TextID.level_odd, "Level") + " " + (2 * outputChannel.chNumber + 1).ToString();
                levelRightLabel.GetComponentInChildren<Text>().text = JsonController.GetText(TextID.level_even, "Level") + " " + (2 * outputChannel.chNumber + 2).ToString();
            }
        }

            // One-shot refresh. The flag is cleared before the sliders are set.
            if (updateLevelSliders) {
            updateLevelSliders = false;
            levelStereoSlider.value = outputChannel.levelLeft;
            levelLeftSlider.value = outputChannel.levelLeft;
            levelRightSlider.value = outputChannel.levelRight;
        }

        // While a link copy is running, only the copy step executes, and everything after it in
        // this method is skipped until the sequence finishes.
        if (sendingLinkedParamsInProgress) {
            copyParamsToLinkedCh();
        }

        if (!sendingLinkedParamsInProgress) {
            try {
                // On focus loss, the typed value is clamped between OUTCH_LEVEL_MAX and
                // OUTCH_LEVEL_MIN, written to both sides and the stereo slider, then sent. While
                // the field is unfocused and was not just left, it is rewritten on each call from
                // the slider with one decimal. For example, a slider at -6.04 shows as -6.0
                // followed by the localized dB text.
                if (!levelStereoText.isFocused && _levelStereoTextWasFocused) {
                    // float.Parse follows the current culture. A "dB" suffix left in the text is
                    // dropped first; other text throws, and the catch below then skips the
                    // remaining fields for this frame.
                    float tmpVal = float.Parse(levelStereoText.text.Replace(JsonController.GetText(TextID.db, "dB"), ""));
                    if (tmpVal > StaticVars.OUTCH_LEVEL_MIN) {
                        tmpVal = StaticVars.OUTCH_LEVEL_MIN;
                    } else if (tmpVal < StaticVars.OUTCH_LEVEL_MAX) {
                        tmpVal = StaticVars.OUTCH_LEVEL_MAX;
                    }
                    outputChannel.levelLeft = tmpVal;
                    outputChannel.levelRight = tmpVal;
                    levelStereoSlider.value = tmpVal;
                    // Appends the unit to the typed text instead of reformatting it. On the next
                    // call the field counts as unfocused and not just left, so it is rewritten
                    // from the slider anyway.
                    levelStereoText.text += JsonController.GetText(TextID.db, "dB");

                    sendOutputLevelToDSPs(outputChannel.chNumber, outputChannel.levelLeft, outputChannel.levelRight, false);
                } else if (!levelStereoText.isFocused) {
                    levelStereoText.text = levelStereoSlider.value.ToString("0.0") + JsonController.GetText(TextID.db, "dB");
                }

                // Same commit for the left field, changing only levelLeft and the left slider.
                // Both model levels are sent.
                if (!levelLeftText.isFocused && _levelLeftTextWasFocused) {
                    float tmpVal = float.Parse(levelLeftText.text.Replace(JsonController.GetText(TextID.db, "dB"), ""));
                    if (tmpVal > StaticVars.OUTCH_LEVEL_MIN) {
                        tmpVal = StaticVars.OUTCH_LEVEL_MIN;
                    } else if (tmpVal < StaticVars.OUTCH_LEVEL_MAX) {
                        tmpVal = StaticVars.OUTCH_LEVEL_MAX;
                    }
                    outputChannel.levelLeft = tmpVal;
                    levelLeftSlider.value = tmpVal;
                    levelLeftText.text += JsonController.GetText(TextID.db, "dB");

                    sendOutputLevelToDSPs(outputChannel.chNumber, outputChannel.levelLeft, outputChannel.levelRight, false);
                } else if (!levelLeftText.isFocused) {
                    levelLeftText.text = levelLeftSlider.value.ToString("0.0") + JsonController.GetText(TextID.db, "dB");
                }

                // Same commit for the right field, changing only levelRight and the right slider.
                if (!levelRightText.isFocused && _levelRightTextWasFocused) {
                    float tmpVal = float.Parse(levelRightText.text.Replace(JsonController.GetText(TextID.db, "dB"), ""));
                    if (tmpVal > StaticVars.OUTCH_LEVEL_MIN) {
                        tmpVal = StaticVars.OUTCH_LEVEL_MIN;
                    } else if (tmpVal < StaticVars.OUTCH_LEVEL_MAX) {
                        tmpVal = StaticVars.OUTCH_LEVEL_MAX;
                    }
                    outputChannel.levelRight = tmpVal;
                    levelRightSlider.value = tmpVal;
                    levelRightText.text += JsonController.GetText(TextID.db, "dB");

                    sendOutputLevelToDSPs(outputChannel.chNumber, outputChannel.levelLeft, outputChannel.levelRight, false);
                } else if (!levelRightText.isFocused) {
                    levelRightText.text = levelRightSlider.value.ToString("0.0") + JsonController.GetText(TextID.db, "dB");
                }
            } catch (Exception e) {
                Debug.Log(e);
            }
            // Recorded after all the checks so that the next call can see a focused-to-unfocused
            // transition.
            _levelStereoTextWasFocused = levelStereoText.isFocused;
            _levelLeftTextWasFocused = levelLeftText.isFocused;
            _levelRightTextWasFocused = levelRightText.isFocused;

            // Only the mute buttons of the visible group are repainted. In stereo mode the single
            // button reflects the left side's mute.
            if (outputChannel.EQLinkState == StaticVars.EQ_LINK_NO || outputChannel.EQLinkState == StaticVars.EQ_LINK_LEFTRIGHT) {
                muteLeftBtn.image.color = outputChannel.muteOnLeft ? StaticVars.UI_BLUE : Color.black;
                muteRightBtn.image.color = outputChannel.muteOnRight ? StaticVars.UI_BLUE : Color.black;
            } else {
                muteStereoBtn.image.color = outputChannel.muteOnLeft ? StaticVars.UI_BLUE : Color.black;
            }

            ACR3LevelBtn.image.color = outputChannel.ACR3LevelOn ? StaticVars.UI_BLUE : Color.black;
            monoBtn.image.color = outputChannel.monoOn ? StaticVars.UI_BLUE : Color.black;
            // For a mono channel the mono toggle is disabled, its fill is set to dark grey after
            // the colour assignment above, and its text is dimmed.
            if (outputChannel.isChMono) {
                monoBtn.enabled = false;
                monoBtn.image.color = new Color32(35, 35, 35, 255);
                monoBtn.GetComponentInChildren<Text>().color = new Color32(100, 100, 100, 255);
            } else {
                monoBtn.enabled = true;
                monoBtn.GetComponentInChildren<Text>().color = new Color32(255, 255, 255, 255);
            }

            // Paints the link button from its pair's flag and, while the pair is linked, runs the
            // incremental mirroring into the linked channel. It uses the same device-dependent
            // linkTo mapping as enquireChLinking.
            int linkTo = outputChannel.linkTo;
            if (Persister.instance.currentDevice.name == StaticVars.DM_608) {
                if (linkTo == 1 || linkTo == 2) {
                    bool state = MemoriesModifier.currentChLinking.link34_56;
                    linkBtn.image.color = state ? StaticVars.UI_BLUE : Color.black;
                    if (state) {
                        updateLinkedCh();
                    }
                } else if (linkTo == 3 || linkTo == 4) {
                    bool state = MemoriesModifier.currentChLinking.link7_8;
                    linkBtn.image.color = state ? StaticVars.UI_BLUE : Color.black;
                    if (state) {
                        updateLinkedCh();
                    }
                }
            }
            else
            {
                if (linkTo == 0 || linkTo == 1)
                {
                    bool state = MemoriesModifier.currentChLinking.link12_34;
                    linkBtn.image.color = state ? StaticVars.UI_BLUE : Color.black;
                    if (state)
                    {
                        updateLinkedCh();
                    }
                }
                else if (linkTo == 2 || linkTo == 3)
                {
                    bool state = MemoriesModifier.currentChLinking.link56_78;
                    linkBtn.image.color = state ? StaticVars.UI_BLUE : Color.black;
                    if (state)
                    {
                        updateLinkedCh();
                    }
                }
                else if (linkTo == 4 || linkTo == 5)
                {
                    bool state = MemoriesModifier.currentChLinking.link9_10;
                    linkBtn.image.color = state ? StaticVars.UI_BLUE : Color.black;
                    if (state)
                    {
                        updateLinkedCh();
                    }
                }
            }

            //update sliders
            if (outputChannel.ACR3LevelOn && updateLevelFromACR3 && _ignoreLevelFromHWTimeout >= StaticVars.SUMMING_IGNORE_LEVEL_FROM_HW_TIMEOUT)
            {
                updateLevelFromACR3 = false;
                
                // Only the visible group's sliders are refreshed: the stereo slider from levelLeft
                // in linked mode, otherwise each side from its own level.
                if (outputChannel.EQLinkState == StaticVars.EQ_LINK_YES)
                {
                    levelStereoSlider.value = outputChannel.levelLeft;
                }
                else
                {
                    levelLeftSlider.value = outputChannel.levelLeft;
                    levelRightSlider.value = outputChannel.levelRight;
                }
            }
            else if (_ignoreLevelFromHWTimeout < StaticVars.SUMMING_IGNORE_LEVEL_FROM_HW_TIMEOUT)
            {
                updateLevelFromACR3 = false;
                _ignoreLevelFromHWTimeout += Time.deltaTime;
            }

            // Chooses the visible level group from EQLinkState, the same test the slider handlers
            // use to decide whether to act.
            if (outputChannel.EQLinkState == StaticVars.EQ_LINK_NO || outputChannel.EQLinkState == StaticVars.EQ_LINK_LEFTRIGHT) {
                leftRightLevel.SetActive(true);
                stereoLevel.SetActive(false);
            } else {
                leftRightLevel.SetActive(false);
                stereoLevel.SetActive(true);
            }
        }

    }

    /// <summary>
    /// Runs six mirroring passes in a fixed order. Each compares this channel's model with the
    /// linked channel's, copies any difference, and sends after its own countdown. Nothing happens
    /// when linkTo is LINK_TO_NONE.
    /// </summary>
    private void updateLinkedCh() {
        if (outputChannel.linkTo != StaticVars.LINK_TO_NONE) {
            byte linkingTo = (byte)outputChannel.linkTo;

            updateSummingBlockLinking(linkingTo);
            updateAccubassLinking(linkingTo);
            updateDelayLinking(linkingTo);
            updateAllPassLinking(linkingTo);
            updateXOverLinking(linkingTo);
            updateEQLinking(linkingTo);
        }
    }

    /// <summary>
    /// Mirrors levels, mono, input summing, ACR3 and mute. The two levels share one timer and are
    /// checked with else-if, so at most one of them is copied per call. Once both match, the
    /// countdown runs and both levels go out in one packet, with no acknowledgement required.
    /// </summary>
    private void updateSummingBlockLinking(byte linkingTo) {
        if (Persister.instance.currentDevice.outputChannels[linkingTo].levelLeft != outputChannel.levelLeft) {
            Persister.instance.currentDevice.outputChannels[linkingTo].levelLeft = outputChannel.levelLeft;
            _timeoutLinkOutputLevel = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE;
        } else if (Persister.instance.currentDevice.outputChannels[linkingTo].levelRight != outputChannel.levelRight) {
            Persister.instance.currentDevice.outputChannels[linkingTo].levelRight = outputChannel.levelRight;
            _timeoutLinkOutputLevel = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE;
        } else if (_timeoutLinkOutputLevel > 0) {
            _timeoutLinkOutputLevel -= Time.deltaTime;
        } else if (_timeoutLinkOutputLevel > -0.5f) {
            sendOutputLevelToDSPs(((byte)outputChannel.linkTo), outputChannel.levelLeft, outputChannel.levelRight, false);
            _timeoutLinkOutputLevel = -1;
        }

        // Mono follows the same copy-then-countdown pattern with its own timer.
        if (Persister.instance.currentDevice.outputChannels[linkingTo].monoOn != outputChannel.monoOn) {
            Persister.instance.currentDevice.outputChannels[linkingTo].monoOn = outputChannel.monoOn;
            _timeoutLinkMono = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE;
        } else if (_timeoutLinkMono > 0) {
            _timeoutLinkMono -= Time.deltaTime;
        } else if (_timeoutLinkMono > -0.5f) {
            sendOutputMonoToDSPs(((byte)outputChannel.linkTo), outputChannel.monoOn);
            _timeoutLinkMono = -1;
        }

        // The summing sets are strings, so != compares their contents.
        if (Persister.instance.currentDevice.outputChannels[linkingTo].inputSummingChannels != outputChannel.inputSummingChannels) {
            Persister.instance.currentDevice.outputChannels[linkingTo].inputSummingChannels = outputChannel.inputSummingChannels;
            _timeoutLinkInputSumming = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE;
        } else if (_timeoutLinkInputSumming > 0) {
            _timeoutLinkInputSumming -= Time.deltaTime;
        } else if (_timeoutLinkInputSumming > -0.5f) {
            sendChannelSummingToDSPs(((byte)outputChannel.linkTo), outputChannel.inputSummingChannels);
            _timeoutLinkInputSumming = -1;
        }

        // ACR3 level control is mirrored with its own timer.
        if (Persister.instance.currentDevice.outputChannels[linkingTo].ACR3LevelOn != outputChannel.ACR3LevelOn) {
            Persister.instance.currentDevice.outputChannels[linkingTo].ACR3LevelOn = outputChannel.ACR3LevelOn;
            _timeoutLinkACR3Level = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE;
        } else if (_timeoutLinkACR3Level > 0) {
            _timeoutLinkACR3Level -= Time.deltaTime;
        } else if (_timeoutLinkACR3Level > -0.5f) {
            sendACR3LevelToHardware(((byte)outputChannel.linkTo), outputChannel.ACR3LevelOn);
            _timeoutLinkACR3Level = -1;
        }

        // Like the levels, the two mute sides share one timer and one packet, and only one
        // differing side is copied per call.
        if (Persister.instance.currentDevice.outputChannels[linkingTo].muteOnLeft != outputChannel.muteOnLeft) {
            Persister.instance.currentDevice.outputChannels[linkingTo].muteOnLeft = outputChannel.muteOnLeft;
            _timeoutLinkMute = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE;
        } else if (Persister.instance.currentDevice.outputChannels[linkingTo].muteOnRight != outputChannel.muteOnRight) {
            Persister.instance.currentDevice.outputChannels[linkingTo].muteOnRight = outputChannel.muteOnRight;
            _timeoutLinkMute = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE;
        } else if (_timeoutLinkMute > 0) {
            _timeoutLinkMute -= Time.deltaTime;
        } else if (_timeoutLinkMute > -0.5f) {
            sendOutputMuteToDSP(((byte)outputChannel.linkTo), outputChannel.muteOnLeft, outputChannel.muteOnRight);
            _timeoutLinkMute = -1;
        }
    }
    /// <summary>
    /// AccuBass level, threshold and bypass each follow the copy-then-countdown pattern with their
    /// own timer. They are sent through AccuBassModifier's static senders.
    /// </summary>
    private void updateAccubassLinking(byte linkingTo)
    {
        if (outputChannel.accubassLevel != Persister.instance.currentDevice.outputChannels[linkingTo].accubassLevel)
        {
            Persister.instance.currentDevice.outputChannels[linkingTo].accubassLevel = outputChannel.accubassLevel;
            _timeoutLinkAccubassLevel = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE;
        }
        else if (_timeoutLinkAccubassLevel > 0)
        {
            _timeoutLinkAccubassLevel -= Time.deltaTime;
        }
        else if (_timeoutLinkAccubassLevel > -0.5f)
        {
            AccuBassModifier.sendAccubassLevelToDSPs(linkingTo, outputChannel.accubassLevel, false);
            _timeoutLinkAccubassLevel = -1;
        }
        if (outputChannel.accubassThres != Persister.instance.currentDevice.outputChannels[linkingTo].accubassThres)
        {
            Persister.instance.currentDevice.outputChannels[linkingTo].accubassThres = outputChannel.accubassThres;
            _timeoutLinkAccubassThres = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE;
        }
        else if (_timeoutLinkAccubassThres > 0)
        {
            _timeoutLinkAccubassThres -= Time.deltaTime;
        }
        else if (_timeoutLinkAccubassThres > -0.5f)
        {
            AccuBassModifier.sendAccubassThresholdToDSPs(linkingTo, outputChannel.accubassThres, false);
            _timeoutLinkAccubassThres = -1;
        }
        if (outputChannel.accubassBypassOn != Persister.instance.currentDevice.outputChannels[linkingTo].accubassBypassOn)
        {
            Persister.instance.currentDevice.outputChannels[linkingTo].accubassBypassOn = outputChannel.accubassBypassOn;
            _timeoutLinkAccubassBypass = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE;
        }
        else if (_timeoutLinkAccubassBypass > 0)
        {
            _timeoutLinkAccubassBypass -= Time.deltaTime;
        }
        else if (_timeoutLinkAccubassBypass > -0.5f)
        {
            AccuBassModifier.sendAccubassBypassToDSPs(linkingTo, outputChannel.accubassBypassOn);
            _timeoutLinkAccubassBypass = -1;
        }
    }

    /// <summary>
    /// Delay and polarity mirroring. A mono channel copies monoDelay and only the left polarity
    /// flag. A stereo channel copies the left and right delays and both polarity flags. The left or
    /// mono delay goes through sendOutputDelayLeftMonoToDSPs, and in sendOutput180degToDSP the
    /// second argument is 0 for left and 1 for right.
    /// </summary>
    private void updateDelayLinking(byte linkingTo) {
        if (outputChannel.isChMono) {
            if (Persister.instance.currentDevice.outputChannels[linkingTo].monoDelay != outputChannel.monoDelay) {
                Persister.instance.currentDevice.outputChannels[linkingTo].monoDelay = outputChannel.monoDelay;
                _timeoutLinkDelayMono = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE;
            } else if (_timeoutLinkDelayMono > 0) {
                _timeoutLinkDelayMono -= Time.deltaTime;
            } else if (_timeoutLinkDelayMono > -0.5f) {
                CrossoverOutDelayModifier.sendOutputDelayLeftMonoToDSPs(linkingTo, outputChannel.monoDelay, false);
                _timeoutLinkDelayMono = -1;
            }

            if (Persister.instance.currentDevice.outputChannels[linkingTo]._180degOnLeft != outputChannel._180degOnLeft) {
                Persister.instance.currentDevice.outputChannels[linkingTo]._180degOnLeft = outputChannel._180degOnLeft;
                _timeoutLink180degLeft = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE;
            } else if (_timeoutLink180degLeft > 0) {
                _timeoutLink180degLeft -= Time.deltaTime;
            } else if (_timeoutLink180degLeft > -0.5f) {
                CrossoverOutDelayModifier.sendOutput180degToDSP(((byte)outputChannel.linkTo), 0, outputChannel._180degOnLeft);
                _timeoutLink180degLeft = -1;
            }
        } else {
            if (Persister.instance.currentDevice.outputChannels[linkingTo].leftDelay != outputChannel.leftDelay) {
                Persister.instance.currentDevice.outputChannels[linkingTo].leftDelay = outputChannel.leftDelay;
                _timeoutLinkDelayLeft = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE;
            } else if (_timeoutLinkDelayLeft > 0) {
                _timeoutLinkDelayLeft -= Time.deltaTime;
            } else if (_timeoutLinkDelayLeft > -0.5f) {
                CrossoverOutDelayModifier.sendOutputDelayLeftMonoToDSPs(linkingTo, outputChannel.leftDelay, false);
                _timeoutLinkDelayLeft = -1;
            }

            if (Persister.instance.currentDevice.outputChannels[linkingTo].rightDelay != outputChannel.rightDelay) {
                Persister.instance.currentDevice.outputChannels[linkingTo].rightDelay = outputChannel.rightDelay;
                _timeoutLinkDelayRight = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE;
            } else if (_timeoutLinkDelayRight > 0) {
                _timeoutLinkDelayRight -= Time.deltaTime;
            } else if (_timeoutLinkDelayRight > -0.5f) {
                CrossoverOutDelayModifier.sendOutputDelayRightToDSPs(linkingTo, outputChannel.rightDelay, false);
                _timeoutLinkDelayRight = -1;
            }

            if (Persister.instance.currentDevice.outputChannels[linkingTo]._180degOnLeft != outputChannel._180degOnLeft) {
                Persister.instance.currentDevice.outputChannels[linkingTo]._180degOnLeft = outputChannel._180degOnLeft;
                _timeoutLink180degLeft = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE;
            } else if (_timeoutLink180degLeft > 0) {
                _timeoutLink180degLeft -= Time.deltaTime;
            } else if (_timeoutLink180degLeft > -0.5f) {
                CrossoverOutDelayModifier.sendOutput180degToDSP(((byte)outputChannel.linkTo), 0, outputChannel._180degOnLeft);
                _timeoutLink180degLeft = -1;
            }
            if (Persister.instance.currentDevice.outputChannels[linkingTo]._180degOnRight != outputChannel._180degOnRight) {
                Persister.instance.currentDevice.outputChannels[linkingTo]._180degOnRight = outputChannel._180degOnRight;
                _timeoutLink180degRight = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE;
            } else if (_timeoutLink180degRight > 0) {
                _timeoutLink180degRight -= Time.deltaTime;
            } else if (_timeoutLink180degRight > -0.5f) {
                CrossoverOutDelayModifier.sendOutput180degToDSP(((byte)outputChannel.linkTo), 1, outputChannel._180degOnRight);
                _timeoutLink180degRight = -1;
            }
        }
    }

    /// <summary>
    /// All-pass mirroring covers the channel state plus frequency, Q and order for bands 0 and 1 on
    /// each side, each with its own timer. These timers start at twice
    /// TIMEOUT_WAIT_UNTIL_RETRY_VALUE. In the senders, the arrays passed show that the first index
    /// is the side (0 left, 1 right) and the second is the band.
    /// </summary>
    private void updateAllPassLinking(byte linkingTo) {
        if (Persister.instance.currentDevice.outputChannels[linkingTo].APFChState != outputChannel.APFChState) {
            Persister.instance.currentDevice.outputChannels[linkingTo].APFChState = outputChannel.APFChState;
            _timeoutLinkAPFChState = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE * 2;
        } else if (_timeoutLinkAPFChState > 0) {
            _timeoutLinkAPFChState -= Time.deltaTime;
        } else if (_timeoutLinkAPFChState > -0.5f) {
            OutputAllPassModifier.sendAPFChannelToDSP(linkingTo, outputChannel.APFChState);
            _timeoutLinkAPFChState = -1;
        }

        if (Persister.instance.currentDevice.outputChannels[linkingTo].APFFreqLeft[0] != outputChannel.APFFreqLeft[0]) {
            Persister.instance.currentDevice.outputChannels[linkingTo].APFFreqLeft[0] = outputChannel.APFFreqLeft[0];
            _timeoutLinkAPFFreqBand0Left = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE * 2;
        } else if (_timeoutLinkAPFFreqBand0Left > 0) {
            _timeoutLinkAPFFreqBand0Left -= Time.deltaTime;
        } else if (_timeoutLinkAPFFreqBand0Left > -0.5f) {
            OutputAllPassModifier.sendAPFFreqToDSP(linkingTo, 0, 0, outputChannel.APFFreqLeft[0], false);
            _timeoutLinkAPFFreqBand0Left = -1;
        }
        if (Persister.instance.currentDevice.outputChannels[linkingTo].APFFreqLeft[1] != outputChannel.APFFreqLeft[1]) {
            Persister.instance.currentDevice.outputChannels[linkingTo].APFFreqLeft[1] = outputChannel.APFFreqLeft[1];
            _timeoutLinkAPFFreqBand1Left = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE * 2;
        } else if (_timeoutLinkAPFFreqBand1Left > 0) {
            _timeoutLinkAPFFreqBand1Left -= Time.deltaTime;
        } else if (_timeoutLinkAPFFreqBand1Left > -0.5f) {
            OutputAllPassModifier.sendAPFFreqToDSP(linkingTo, 0, 1, outputChannel.APFFreqLeft[1], false);
            _timeoutLinkAPFFreqBand1Left = -1;
        }

        if (Persister.instance.currentDevice.outputChannels[linkingTo].APFQLeft[0] != outputChannel.APFQLeft[0]) {
            Persister.instance.currentDevice.outputChannels[linkingTo].APFQLeft[0] = outputChannel.APFQLeft[0];
            _timeoutLinkAPFQBand0Left = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE * 2;
        } else if (_timeoutLinkAPFQBand0Left > 0) {
            _timeoutLinkAPFQBand0Left -= Time.deltaTime;
        } else if (_timeoutLinkAPFQBand0Left > -0.5f) {
            OutputAllPassModifier.sendAPF_QToDSP(linkingTo, 0, 0, outputChannel.APFQLeft[0]);
            _timeoutLinkAPFQBand0Left = -1;
        }
        if (Persister.instance.currentDevice.outputChannels[linkingTo].APFQLeft[1] != outputChannel.APFQLeft[1]) {
            Persister.instance.currentDevice.outputChannels[linkingTo].APFQLeft[1] = outputChannel.APFQLeft[1];
            _timeoutLinkAPFQBand1Left = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE * 2;
        } else if (_timeoutLinkAPFQBand1Left > 0) {
            _timeoutLinkAPFQBand1Left -= Time.deltaTime;
        } else if (_timeoutLinkAPFQBand1Left > -0.5f) {
            OutputAllPassModifier.sendAPF_QToDSP(linkingTo, 0, 1, outputChannel.APFQLeft[1]);
            _timeoutLinkAPFQBand1Left = -1;
        }

        if (Persister.instance.currentDevice.outputChannels[linkingTo].APFOrderOptionLeft[0] != outputChannel.APFOrderOptionLeft[0]) {
            Persister.instance.currentDevice.outputChannels[linkingTo].APFOrderOptionLeft[0] = outputChannel.APFOrderOptionLeft[0];
            _timeoutLinkAPFOrderBand0Left = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE * 2;
        } else if (_timeoutLinkAPFOrderBand0Left > 0) {
            _timeoutLinkAPFOrderBand0Left -= Time.deltaTime;
        } else if (_timeoutLinkAPFOrderBand0Left > -0.5f) {
            OutputAllPassModifier.sendAPFOrderToDSP(linkingTo, 0, 0, outputChannel.APFOrderOptionLeft[0]);
            _timeoutLinkAPFOrderBand0Left = -1;
        }
        if (Persister.instance.currentDevice.outputChannels[linkingTo].APFOrderOptionLeft[1] != outputChannel.APFOrderOptionLeft[1]) {
            Persister.instance.currentDevice.outputChannels[linkingTo].APFOrderOptionLeft[1] = outputChannel.APFOrderOptionLeft[1];
            _timeoutLinkAPFOrderBand1Left = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE * 2;
        } else if (_timeoutLinkAPFOrderBand1Left > 0) {
            _timeoutLinkAPFOrderBand1Left -= Time.deltaTime;
        } else if (_timeoutLinkAPFOrderBand1Left > -0.5f) {
            OutputAllPassModifier.sendAPFOrderToDSP(linkingTo, 0, 1, outputChannel.APFOrderOptionLeft[1]);
            _timeoutLinkAPFOrderBand1Left = -1;
        }

        // Right-side all-pass values are mirrored only for channels that are not mono.
        if (!outputChannel.isChMono) {
            if (Persister.instance.currentDevice.outputChannels[linkingTo].APFFreqRight[0] != outputChannel.APFFreqRight[0]) {
                Persister.instance.currentDevice.outputChannels[linkingTo].APFFreqRight[0] = outputChannel.APFFreqRight[0];
                _timeoutLinkAPFFreqBand0Right = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE * 2;
            } else if (_timeoutLinkAPFFreqBand0Right > 0) {
                _timeoutLinkAPFFreqBand0Right -= Time.deltaTime;
            } else if (_timeoutLinkAPFFreqBand0Right > -0.5f) {
                OutputAllPassModifier.sendAPFFreqToDSP(linkingTo, 1, 0, outputChannel.APFFreqRight[0], false);
                _timeoutLinkAPFFreqBand0Right = -1;
            }
            if (Persister.instance.currentDevice.outputChannels[linkingTo].APFFreqRight[1] != outputChannel.APFFreqRight[1]) {
                Persister.instance.currentDevice.outputChannels[linkingTo].APFFreqRight[1] = outputChannel.APFFreqRight[1];
                _timeoutLinkAPFFreqBand1Right = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE * 2;
            } else if (_timeoutLinkAPFFreqBand1Right > 0) {
                _timeoutLinkAPFFreqBand1Right -= Time.deltaTime;
            } else if (_timeoutLinkAPFFreqBand1Right > -0.5f) {
                OutputAllPassModifier.sendAPFFreqToDSP(linkingTo, 1, 1, outputChannel.APFFreqRight[1], false);
                _timeoutLinkAPFFreqBand1Right = -1;
            }

            if (Persister.instance.currentDevice.outputChannels[linkingTo].APFQRight[0] != outputChannel.APFQRight[0]) {
                Persister.instance.currentDevice.outputChannels[linkingTo].APFQRight[0] = outputChannel.APFQRight[0];
                _timeoutLinkAPFQBand0Right = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE * 2;
            } else if (_timeoutLinkAPFQBand0Right > 0) {
                _timeoutLinkAPFQBand0Right -= Time.deltaTime;
            } else if (_timeoutLinkAPFQBand0Right > -0.5f) {
                OutputAllPassModifier.sendAPF_QToDSP(linkingTo, 1, 0, outputChannel.APFQRight[0]);
                _timeoutLinkAPFQBand0Right = -1;
            }
            if (Persister.instance.currentDevice.outputChannels[linkingTo].APFQRight[1] != outputChannel.APFQRight[1]) {
                Persister.instance.currentDevice.outputChannels[linkingTo].APFQRight[1] = outputChannel.APFQRight[1];
                _timeoutLinkAPFQBand1Right = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE * 2;
            } else if (_timeoutLinkAPFQBand1Right > 0) {
                _timeoutLinkAPFQBand1Right -= Time.deltaTime;
            } else if (_timeoutLinkAPFQBand1Right > -0.5f) {
                OutputAllPassModifier.sendAPF_QToDSP(linkingTo, 1, 1, outputChannel.APFQRight[1]);
                _timeoutLinkAPFQBand1Right = -1;
            }

            if (Persister.instance.currentDevice.outputChannels[linkingTo].APFOrderOptionRight[0] != outputChannel.APFOrderOptionRight[0]) {
                Persister.instance.currentDevice.outputChannels[linkingTo].APFOrderOptionRight[0] = outputChannel.APFOrderOptionRight[0];
                _timeoutLinkAPFOrderBand0Right = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE * 2;
            } else if (_timeoutLinkAPFOrderBand0Right > 0) {
                _timeoutLinkAPFOrderBand0Right -= Time.deltaTime;
            } else if (_timeoutLinkAPFOrderBand0Right > -0.5f) {
                OutputAllPassModifier.sendAPFOrderToDSP(linkingTo, 1, 0, outputChannel.APFOrderOptionRight[0]);
                _timeoutLinkAPFOrderBand0Right = -1;
            }
            if (Persister.instance.currentDevice.outputChannels[linkingTo].APFOrderOptionRight[1] != outputChannel.APFOrderOptionRight[1]) {
                Persister.instance.currentDevice.outputChannels[linkingTo].APFOrderOptionRight[1] = outputChannel.APFOrderOptionRight[1];
                _timeoutLinkAPFOrderBand1Right = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE * 2;
            } else if (_timeoutLinkAPFOrderBand1Right > 0) {
                _timeoutLinkAPFOrderBand1Right -= Time.deltaTime;
            } else if (_timeoutLinkAPFOrderBand1Right > -0.5f) {
                OutputAllPassModifier.sendAPFOrderToDSP(linkingTo, 1, 1, outputChannel.APFOrderOptionRight[1]);
                _timeoutLinkAPFOrderBand1Right = -1;
            }
        }
    }

    /// <summary>
    /// Crossover mirroring. For most pairs the linked channel is treated as the adjacent band.
    /// Depending on which member linkTo points at, its high edge follows this channel's low edge
    /// (Lo2Hi), or its low edge follows this channel's high edge (Hi2Lo). For link9_10 on DM_810
    /// and link7_8 on DM_608, both frequencies are copied as they are.
    /// </summary>
    private void updateXOverLinking(byte linkingTo) {
        if (Persister.instance.currentDevice.name == StaticVars.DM_810) {
            if (MemoriesModifier.currentChLinking.link12_34 && linkingTo == 1) {
                copyXOverLinkParamsLo2Hi(linkingTo);
            } else if (MemoriesModifier.currentChLinking.link12_34 && linkingTo == 0) {
                copyXOverLinkParamsHi2Lo(linkingTo);
            }

            if (MemoriesModifier.currentChLinking.link56_78 && linkingTo == 2) {
                copyXOverLinkParamsLo2Hi(linkingTo);
            } else if (MemoriesModifier.currentChLinking.link56_78 && linkingTo == 3) {
                copyXOverLinkParamsHi2Lo(linkingTo);
            }

            if (MemoriesModifier.currentChLinking.link9_10 && (linkingTo == 4 || linkingTo == 5)) {
                Persister.instance.currentDevice.outputChannels[linkingTo].xoverLowFreq = outputChannel.xoverLowFreq;
                Persister.instance.currentDevice.outputChannels[linkingTo].xoverHighFreq = outputChannel.xoverHighFreq;
            }
        } else if (Persister.instance.currentDevice.name == StaticVars.DM_608) {
            if (MemoriesModifier.currentChLinking.link34_56 && linkingTo == 1) {
                copyXOverLinkParamsLo2Hi(linkingTo);
            }
            else if (MemoriesModifier.currentChLinking.link34_56 && linkingTo == 2)
            {
                copyXOverLinkParamsHi2Lo(linkingTo);
            }
            if (MemoriesModifier.currentChLinking.link7_8 && (linkingTo == 3 || linkingTo == 4)) {
                Persister.instance.currentDevice.outputChannels[linkingTo].xoverLowFreq = outputChannel.xoverLowFreq;
                Persister.instance.currentDevice.outputChannels[linkingTo].xoverHighFreq = outputChannel.xoverHighFreq;
            }
        }
        else
        {
            if (MemoriesModifier.currentChLinking.link12_34 && linkingTo == 1)
            {
                copyXOverLinkParamsLo2Hi(linkingTo);
            }
            else if (MemoriesModifier.currentChLinking.link12_34 && linkingTo == 0)
            {
                copyXOverLinkParamsHi2Lo(linkingTo);
            }
        }

        // Frequencies are sent on a change against the last value seen, not against this channel's
        // own, because the linked channel receives a derived value. The timer is armed for a fixed
        // 0.1 s only if a nonzero previous value existed. For example, going from 0 to 800 just
        // records 800, while a later change from 800 to 900 records 900 and arms the timer.
        if (Persister.instance.currentDevice.outputChannels[linkingTo].xoverLowFreq != _prevLinkedChXOverLowFreq[linkingTo]) {
            if (_prevLinkedChXOverLowFreq[linkingTo] != 0) {
                _timeoutLinkXOverLowFreq = 0.1f;
            }
            _prevLinkedChXOverLowFreq[linkingTo] = Persister.instance.currentDevice.outputChannels[linkingTo].xoverLowFreq;
        } else if (_timeoutLinkXOverLowFreq > 0) {
            _timeoutLinkXOverLowFreq -= Time.deltaTime;
        } else if (_timeoutLinkXOverLowFreq > -0.5f) {
            CrossoverOutDelayModifier.sendXOverLowFreqToDSPs(linkingTo, (int)Persister.instance.currentDevice.outputChannels[linkingTo].xoverLowFreq, false);
            _timeoutLinkXOverLowFreq = -1;
        }
        if (Persister.instance.currentDevice.outputChannels[linkingTo].xoverHighFreq != _prevLinkedChXOverHighFreq[linkingTo]) {
            if (_prevLinkedChXOverHighFreq[linkingTo] != 0) {
                _timeoutLinkXOverHighFreq = 0.1f;
            }
            _prevLinkedChXOverHighFreq[linkingTo] = Persister.instance.currentDevice.outputChannels[linkingTo].xoverHighFreq;
        } else if (_timeoutLinkXOverHighFreq > 0) {
            _timeoutLinkXOverHighFreq -= Time.deltaTime;
        } else if (_timeoutLinkXOverHighFreq > -0.5f) {
            CrossoverOutDelayModifier.sendXOverHighFreqToDSPs(linkingTo, (int)Persister.instance.currentDevice.outputChannels[linkingTo].xoverHighFreq, false);
            _timeoutLinkXOverHighFreq = -1;
        }
        // A change in either slope sends both slopes in one packet, taken from this channel's
        // values.
        if (Persister.instance.currentDevice.outputChannels[linkingTo].xoverLowSlope != outputChannel.xoverLowSlope) {
            Persister.instance.currentDevice.outputChannels[linkingTo].xoverLowSlope = outputChannel.xoverLowSlope;
            _timeoutLinkXOverLowSlope = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE;
        } else if (_timeoutLinkXOverLowSlope > 0) {
            _timeoutLinkXOverLowSlope -= Time.deltaTime;
        } else if (_timeoutLinkXOverLowSlope > -0.5f) {
            CrossoverOutDelayModifier.sendXOverSlopeToDSPs(linkingTo, outputChannel.xoverLowSlope, outputChannel.xoverHighSlope);
            _timeoutLinkXOverLowSlope = -1;
        }
        if (Persister.instance.currentDevice.outputChannels[linkingTo].xoverHighSlope != outputChannel.xoverHighSlope) {
            Persister.instance.currentDevice.outputChannels[linkingTo].xoverHighSlope = outputChannel.xoverHighSlope;
            _timeoutLinkXOverHighSlope = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE;
        } else if (_timeoutLinkXOverHighSlope > 0) {
            _timeoutLinkXOverHighSlope -= Time.deltaTime;
        } else if (_timeoutLinkXOverHighSlope > -0.5f) {
            CrossoverOutDelayModifier.sendXOverSlopeToDSPs(linkingTo, outputChannel.xoverLowSlope, outputChannel.xoverHighSlope);
            _timeoutLinkXOverHighSlope = -1;
        }
    }
    /// <summary>
    /// The linked low edge becomes this channel's high edge, and the linked high edge is kept at
    /// least twice that. Example: with this channel's high at 2000 and the linked high at 3000, the
    /// linked low becomes 2000; since 2000 &gt; 1500, the linked high rises to 4000, capped at
    /// cMaxXOverFreq.
    /// </summary>
    private void copyXOverLinkParamsHi2Lo(byte linkingTo)
    {
        Persister.instance.currentDevice.outputChannels[linkingTo].xoverLowFreq = outputChannel.xoverHighFreq;
        if (outputChannel.xoverHighFreq > Persister.instance.currentDevice.outputChannels[linkingTo].xoverHighFreq / 2f)
        {
            Persister.instance.currentDevice.outputChannels[linkingTo].xoverHighFreq = 2f * outputChannel.xoverHighFreq;
            if (Persister.instance.currentDevice.outputChannels[linkingTo].xoverHighFreq > CrossoverOutDelayModifier.cMaxXOverFreq)
            {
                Persister.instance.currentDevice.outputChannels[linkingTo].xoverHighFreq = CrossoverOutDelayModifier.cMaxXOverFreq;
            }
        }
        // When this channel's high edge exceeds 3500, the linked low edge is held at 3500. For
        // example, a high edge of 5000 gives a linked low of 3500.
        if (outputChannel.xoverHighFreq > 3500f)
        {
            Persister.instance.currentDevice.outputChannels[linkingTo].xoverLowFreq = 3500f;
        }
    }
    /// <summary>
    /// The linked high edge becomes this channel's low edge, and the linked low edge is kept at
    /// most half of that. Example: with this channel's low at 400 and the linked low at 300, the
    /// linked high becomes 400; since 400 &lt; 600, the linked low drops to 200, floored at
    /// cMinXOverFreq.
    /// </summary>
    private void copyXOverLinkParamsLo2Hi(byte linkingTo)
    {
        Persister.instance.currentDevice.outputChannels[linkingTo].xoverHighFreq = outputChannel.xoverLowFreq;
        if (outputChannel.xoverLowFreq < 2f * Persister.instance.currentDevice.outputChannels[linkingTo].xoverLowFreq)
        {
            Persister.instance.currentDevice.outputChannels[linkingTo].xoverLowFreq = outputChannel.xoverLowFreq / 2f;
            if (Persister.instance.currentDevice.outputChannels[linkingTo].xoverLowFreq < CrossoverOutDelayModifier.cMinXOverFreq)
            {
                Persister.instance.currentDevice.outputChannels[linkingTo].xoverLowFreq = CrossoverOutDelayModifier.cMinXOverFreq;
            }
        }
        // When this channel's low edge is below 100, the linked high edge is raised to 100. For
        // example, a low edge of 60 gives a linked high of 100, and the linked low becomes 30 or
        // cMinXOverFreq, whichever is higher.
        if (outputChannel.xoverLowFreq < 100f)
        {
            Persister.instance.currentDevice.outputChannels[linkingTo].xoverHighFreq = 100f;
        }
    }

    /// <summary>
    /// EQ mirroring. Bypass has its own timer. Band gains (graphic or parametric, chosen by
    /// EQObject.eqType), the link state, PEQ Q values and PEQ frequencies each copy into the linked
    /// model. Each change arms a countdown of four times TIMEOUT_WAIT_UNTIL_RETRY_VALUE, after
    /// which all bands of that kind go out in one call.
    /// </summary>
    private void updateEQLinking(byte linkingTo) {
        if (Persister.instance.currentDevice.outputChannels[linkingTo].EQBypass != outputChannel.EQBypass) {
            Persister.instance.currentDevice.outputChannels[linkingTo].EQBypass = outputChannel.EQBypass;
            _timeoutLinkEQBypass = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE;
        } else if (_timeoutLinkEQBypass > 0) {
            _timeoutLinkEQBypass -= Time.deltaTime;
        } else if (_timeoutLinkEQBypass > -0.5f) {
            EQBaseController.sendEQBypassToDSP(linkingTo, outputChannel.EQBypass);
            _timeoutLinkEQBypass = -1;
        }

        if (EQObject.eqType != StaticVars.EQ_IS_PEQ_BAND) {
            // For each band, a left difference is copied before the right side is checked, so a
            // band changed on both sides takes two calls. Every copy restarts the shared
            // countdown.
            for (int i = 0; i < StaticVars.EQ_PARAMS_IN_PRESET; i++) {
                if (Persister.instance.currentDevice.outputChannels[linkingTo].EQValuesLeft[i] != outputChannel.EQValuesLeft[i]) {
                    Persister.instance.currentDevice.outputChannels[linkingTo].EQValuesLeft[i] = outputChannel.EQValuesLeft[i];
                    _timeoutLinkEQValues = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE * 4;
                } else if (Persister.instance.currentDevice.outputChannels[linkingTo].EQValuesRight[i] != outputChannel.EQValuesRight[i]) {
                    Persister.instance.currentDevice.outputChannels[linkingTo].EQValuesRight[i] = outputChannel.EQValuesRight[i];
                    _timeoutLinkEQValues = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE * 4;
                }
            }
        } else {
            for (int i = 0; i < StaticVars.PEQ_PARAMS; i++) {
                if (Persister.instance.currentDevice.outputChannels[linkingTo].PEQValuesLeft[i] != outputChannel.PEQValuesLeft[i]) {
                    Persister.instance.currentDevice.outputChannels[linkingTo].PEQValuesLeft[i] = outputChannel.PEQValuesLeft[i];
                    _timeoutLinkEQValues = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE * 4;
                } else if (Persister.instance.currentDevice.outputChannels[linkingTo].PEQValuesRight[i] != outputChannel.PEQValuesRight[i]) {
                    Persister.instance.currentDevice.outputChannels[linkingTo].PEQValuesRight[i] = outputChannel.PEQValuesRight[i];
                    _timeoutLinkEQValues = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE * 4;
                }
            }
        }

        // A change of link state also rearms the band countdown, because the sent data depends on
        // it.
        if (Persister.instance.currentDevice.outputChannels[linkingTo].EQLinkState != outputChannel.EQLinkState) {
            Persister.instance.currentDevice.outputChannels[linkingTo].EQLinkState = outputChannel.EQLinkState;
            _timeoutLinkEQValues = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE * 4;
        }

        // The side that is sent matches the link state: left values for EQ_LINK_NO or EQ_LINK_YES,
        // right values otherwise.
        if (_timeoutLinkEQValues > 0) {
            _timeoutLinkEQValues -= Time.deltaTime;
        } else if (_timeoutLinkEQValues > -0.5f) {
            if (EQObject.eqType != StaticVars.EQ_IS_PEQ_BAND) {
                if (outputChannel.EQLinkState == StaticVars.EQ_LINK_NO || outputChannel.EQLinkState == StaticVars.EQ_LINK_YES) {
                    EQBaseController.sendEQAllBandsToDSP(linkingTo, outputChannel.EQValuesLeft, outputChannel.EQLinkState, false);
                } else {
                    EQBaseController.sendEQAllBandsToDSP(linkingTo, outputChannel.EQValuesRight, outputChannel.EQLinkState, false);
                }
            } else {
                // A PEQ send is skipped while a PEQ slider or Q bubble is being moved. The timer
                // still returns to -1, so that pending send waits until another change arms it.
                if (!EQBaseController._movingPEQSlider && !EQBaseController._movingQbubble) {
                    if (outputChannel.EQLinkState == StaticVars.EQ_LINK_NO || outputChannel.EQLinkState == StaticVars.EQ_LINK_YES) {
                        EQBaseController.sendPEQAllBandsToDSP(linkingTo, outputChannel.PEQValuesLeft, outputChannel.EQLinkState, false);
                    } else {
                        EQBaseController.sendPEQAllBandsToDSP(linkingTo, outputChannel.PEQValuesRight, outputChannel.EQLinkState, false);
                    }
                }
            }
            _timeoutLinkEQValues = -1;
        }

        // PEQ Q values use their own shared timer, with the same left-before-right copying and the
        // same side selection as the band gains.
        if (EQObject.eqType == StaticVars.EQ_IS_PEQ_BAND) {
            for (int i = 0; i < StaticVars.PEQ_PARAMS; i++) {
                if (Persister.instance.currentDevice.outputChannels[linkingTo].QValuesLeft[i] != outputChannel.QValuesLeft[i]) {
                    Persister.instance.currentDevice.outputChannels[linkingTo].QValuesLeft[i] = outputChannel.QValuesLeft[i];
                    _timeoutLinkPEQQValues = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE * 4;
                } else if (Persister.instance.currentDevice.outputChannels[linkingTo].QValuesRight[i] != outputChannel.QValuesRight[i]) {
                    Persister.instance.currentDevice.outputChannels[linkingTo].QValuesRight[i] = outputChannel.QValuesRight[i];
                    _timeoutLinkPEQQValues = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE * 4;
                }
            }
        }

        if (_timeoutLinkPEQQValues > 0) {
            _timeoutLinkPEQQValues -= Time.deltaTime;
        } else if (_timeoutLinkPEQQValues > -0.5f) {
            if (!EQBaseController._movingPEQSlider && !EQBaseController._movingQbubble) {
                if (outputChannel.EQLinkState == StaticVars.EQ_LINK_NO || outputChannel.EQLinkState == StaticVars.EQ_LINK_YES) {
                    EQBaseController.sendPEQAllQFilterToDSP(linkingTo, outputChannel.QValuesLeft, outputChannel.EQLinkState);
                } else {
                    EQBaseController.sendPEQAllQFilterToDSP(linkingTo, outputChannel.QValuesRight, outputChannel.EQLinkState);
                }
            }
            _timeoutLinkPEQQValues = -1;
        }

        // PEQ frequencies use a third shared timer and follow the same rules.
        if (EQObject.eqType == StaticVars.EQ_IS_PEQ_BAND) {
            for (int i = 0; i < StaticVars.PEQ_PARAMS; i++) {
                if (Persister.instance.currentDevice.outputChannels[linkingTo].PEQFrequencyLeft[i] != outputChannel.PEQFrequencyLeft[i]) {
                    Persister.instance.currentDevice.outputChannels[linkingTo].PEQFrequencyLeft[i] = outputChannel.PEQFrequencyLeft[i];
                    _timeoutLinkPEQFreqValues = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE * 4;
                } else if (Persister.instance.currentDevice.outputChannels[linkingTo].PEQFrequencyRight[i] != outputChannel.PEQFrequencyRight[i]) {
                    Persister.instance.currentDevice.outputChannels[linkingTo].PEQFrequencyRight[i] = outputChannel.PEQFrequencyRight[i];
                    _timeoutLinkPEQFreqValues = StaticVars.TIMEOUT_WAIT_UNTIL_RETRY_VALUE * 4;
                }
            }
        }
        if (_timeoutLinkPEQFreqValues > 0) {
            _timeoutLinkPEQFreqValues -= Time.deltaTime;
        } else if (_timeoutLinkPEQFreqValues > -0.5f) {
            if (!EQBaseController._movingPEQSlider && !EQBaseController._movingQbubble) {
                if (outputChannel.EQLinkState == StaticVars.EQ_LINK_NO || outputChannel.EQLinkState == StaticVars.EQ_LINK_YES) {
                    EQBaseController.sendPEQAllFreqsToDSP(linkingTo, outputChannel.PEQFrequencyLeft, outputChannel.EQLinkState);
                } else {
                    EQBaseController.sendPEQAllFreqsToDSP(linkingTo, outputChannel.PEQFrequencyRight, outputChannel.EQLinkState);
                }
            }
            _timeoutLinkPEQFreqValues = -1;
        }
    }

    /// <summary>
    /// Copies every setting to the linked channel one command at a time. Each time the timer runs
    /// out, it is reset to 0.5 s, _linkParamIndex advances, and the matching LINK_PARAM_ case sends
    /// one parameter from this channel to linkTo. The first index with no matching case ends the
    /// run.
    /// </summary>
    private void copyParamsToLinkedCh() {
        if (_timeoutLinkCopyingParams > 0) {
            _timeoutLinkCopyingParams -= Time.deltaTime;
        } else if (_timeoutLinkCopyingParams > -0.5f) {
            _timeoutLinkCopyingParams = 0.5f;
            _linkParamIndex++;
            switch (_linkParamIndex) {
                case StaticVars.LINK_PARAM_LEVEL:
                    // The wait dialog is shown in this step, with empty labels on both buttons.
                    pleaseWaitMessage.Show(JsonController.GetText(TextID.dont_close_app, "Please wait and don't close the app..."), "", "");
                    sendOutputLevelToDSPs((byte)outputChannel.linkTo, outputChannel.levelLeft, outputChannel.levelRight, false);
                    break;
                case StaticVars.LINK_PARAM_INVERT_LEFT:
                    CrossoverOutDelayModifier.sendOutput180degToDSP((byte)outputChannel.linkTo, 0, outputChannel._180degOnLeft);
                    break;
                case StaticVars.LINK_PARAM_INVERT_RIGHT:
                    CrossoverOutDelayModifier.sendOutput180degToDSP((byte)outputChannel.linkTo, 1, outputChannel._180degOnRight);
                    break;
                case StaticVars.LINK_PARAM_MONO:
                    sendOutputMonoToDSPs((byte)outputChannel.linkTo, outputChannel.monoOn);
                    break;
                case StaticVars.LINK_PARAM_SUMMING:
                    sendChannelSummingToDSPs((byte)outputChannel.linkTo, outputChannel.inputSummingChannels);
                    break;
                case StaticVars.LINK_PARAM_ACR3:
                    sendACR3LevelToHardware((byte)outputChannel.linkTo, outputChannel.ACR3LevelOn);
                    break;
                case StaticVars.LINK_PARAM_MUTE:
                    sendOutputMuteToDSP((byte)outputChannel.linkTo, outputChannel.muteOnLeft, outputChannel.muteOnRight);
                    break;
                case StaticVars.LINK_PARAM_ACC_THRES:
                    AccuBassModifier.sendAccubassThresholdToDSPs((byte)outputChannel.linkTo, outputChannel.accubassThres, false);
                    break;
                case StaticVars.LINK_PARAM_ACC_GAIN:
                    AccuBassModifier.sendAccubassLevelToDSPs((byte)outputChannel.linkTo, outputChannel.accubassLevel, false);
                    break;
                case StaticVars.LINK_PARAM_ACC_BYPASS:
                    AccuBassModifier.sendAccubassBypassToDSPs((byte)outputChannel.linkTo, outputChannel.accubassBypassOn);
                    break;
                case StaticVars.LINK_PARAM_DELAY_LEFT:
                    CrossoverOutDelayModifier.sendOutputDelayLeftMonoToDSPs((byte)outputChannel.linkTo, outputChannel.leftDelay, false);
                    break;
                case StaticVars.LINK_PARAM_DELAY_RIGHT:
                    CrossoverOutDelayModifier.sendOutputDelayRightToDSPs((byte)outputChannel.linkTo, outputChannel.rightDelay, false);
                    break;
                // The crossover frequencies are read from the linked channel's model, as in
                // updateXOverLinking, rather than from this channel.
                case StaticVars.LINK_PARAM_XOVER_LOFREQ:
                    byte linkingTo = (byte)outputChannel.linkTo;
                    CrossoverOutDelayModifier.sendXOverLowFreqToDSPs(linkingTo, (int)Persister.instance.currentDevice.outputChannels[linkingTo].xoverLowFreq, false);
                    break;
                case StaticVars.LINK_PARAM_XOVER_HIFREQ:
                    byte linkingTo1 = (byte)outputChannel.linkTo;
                    CrossoverOutDelayModifier.sendXOverHighFreqToDSPs(linkingTo1, (int)Persister.instance.currentDevice.outputChannels[linkingTo1].xoverHighFreq, false);
                    break;
                case StaticVars.LINK_PARAM_XOVER_SLOPES:
                    CrossoverOutDelayModifier.sendXOverSlopeToDSPs((byte)outputChannel.linkTo, outputChannel.xoverLowSlope, outputChannel.xoverHighSlope);
                    break;
                case StaticVars.LINK_PARAM_APF_ON:
                    OutputAllPassModifier.sendAPFChannelToDSP((byte)outputChannel.linkTo, outputChannel.APFChState);
                    break;
                case StaticVars.LINK_PARAM_APF_LF_FREQ:
                    OutputAllPassModifier.sendAPFFreqToDSP((byte)outputChannel.linkTo, 0, 0, outputChannel.APFFreqLeft[0], false);
                    break;
                case StaticVars.LINK_PARAM_APF_RF_FREQ:
                    OutputAllPassModifier.sendAPFFreqToDSP((byte)outputChannel.linkTo, 1, 0, outputChannel.APFFreqRight[0], false);
                    break;
                case StaticVars.LINK_PARAM_APF_LB_FREQ:
                    OutputAllPassModifier.sendAPFFreqToDSP((byte)outputChannel.linkTo, 0, 1, outputChannel.APFFreqLeft[1], false);
                    break;
                case StaticVars.LINK_PARAM_APF_RB_FREQ:
                    OutputAllPassModifier.sendAPFFreqToDSP((byte)outputChannel.linkTo, 1, 1, outputChannel.APFFreqRight[1], false);
                    break;
                case StaticVars.LINK_PARAM_APF_LF_Q:
                    OutputAllPassModifier.sendAPF_QToDSP((byte)outputChannel.linkTo, 0, 0, outputChannel.APFQLeft[0]);
                    break;
                case StaticVars.LINK_PARAM_APF_RF_Q:
                    OutputAllPassModifier.sendAPF_QToDSP((byte)outputChannel.linkTo, 1, 0, outputChannel.APFQRight[0]);
                    break;
                case StaticVars.LINK_PARAM_APF_LB_Q:
                    OutputAllPassModifier.sendAPF_QToDSP((byte)outputChannel.linkTo, 0, 1, outputChannel.APFQLeft[1]);
                    break;
                case StaticVars.LINK_PARAM_APF_RB_Q:
                    OutputAllPassModifier.sendAPF_QToDSP((byte)outputChannel.linkTo, 1, 1, outputChannel.APFQRight[1]);
                    break;
                case StaticVars.LINK_PARAM_APF_LF_ORDER:
                    OutputAllPassModifier.sendAPFOrderToDSP((byte)outputChannel.linkTo, 0, 0, outputChannel.APFOrderOptionLeft[0]);
                    break;
                case StaticVars.LINK_PARAM_APF_RF_ORDER:
                    OutputAllPassModifier.sendAPFOrderToDSP((byte)outputChannel.linkTo, 1, 0, outputChannel.APFOrderOptionRight[0]);
                    break;
                case StaticVars.LINK_PARAM_APF_LB_ORDER:
                    OutputAllPassModifier.sendAPFOrderToDSP((byte)outputChannel.linkTo, 0, 1, outputChannel.APFOrderOptionLeft[1]);
                    break;
                case StaticVars.LINK_PARAM_APF_RB_ORDER:
                    OutputAllPassModifier.sendAPFOrderToDSP((byte)outputChannel.linkTo, 1, 1, outputChannel.APFOrderOptionRight[1]);
                    break;
                // Graphic EQ sides are sent with EQ_LINK_NO for the left and EQ_LINK_RIGHT for the
                // right, then once more with the real link state. The PEQ steps below do the same
                // for the parametric set. A step for the EQ type not in use sends nothing but
                // still takes its half-second slot.
                case StaticVars.LINK_PARAM_EQ_LEFT:
                    if (EQObject.eqType != StaticVars.EQ_IS_PEQ_BAND) {
                        EQBaseController.sendEQAllBandsToDSP((byte)outputChannel.linkTo, outputChannel.EQValuesLeft, StaticVars.EQ_LINK_NO, false);
                    }
                    break;
                case StaticVars.LINK_PARAM_EQ_RIGHT:
                    if (EQObject.eqType != StaticVars.EQ_IS_PEQ_BAND) {
                        EQBaseController.sendEQAllBandsToDSP((byte)outputChannel.linkTo, outputChannel.EQValuesRight, StaticVars.EQ_LINK_RIGHT, false);
                    }
                    break;
                case StaticVars.LINK_PARAM_EQ_LINKSTATE:
                    if (EQObject.eqType != StaticVars.EQ_IS_PEQ_BAND) {
                        if (outputChannel.EQLinkState == StaticVars.EQ_LINK_NO || outputChannel.EQLinkState == StaticVars.EQ_LINK_YES) {
                            EQBaseController.sendEQAllBandsToDSP((byte)outputChannel.linkTo, outputChannel.EQValuesLeft, outputChannel.EQLinkState, false);
                        } else {
                            EQBaseController.sendEQAllBandsToDSP((byte)outputChannel.linkTo, outputChannel.EQValuesRight, outputChannel.EQLinkState, false);
                        }
                    }
                    break;
                case StaticVars.LINK_PARAM_PEQ_LEFT:
                    if (EQObject.eqType == StaticVars.EQ_IS_PEQ_BAND) {
                        EQBaseController.sendPEQAllBandsToDSP((byte)outputChannel.linkTo, outputChannel.PEQValuesLeft, StaticVars.EQ_LINK_NO, false);
                    }
                    break;
                case StaticVars.LINK_PARAM_PEQ_RIGHT:
                    if (EQObject.eqType == StaticVars.EQ_IS_PEQ_BAND) {
                        EQBaseController.sendPEQAllBandsToDSP((byte)outputChannel.linkTo, outputChannel.PEQValuesRight, StaticVars.EQ_LINK_RIGHT, false);
                    }
                    break;
                case StaticVars.LINK_PARAM_PEQ_LINKSTATE:
                    if (EQObject.eqType == StaticVars.EQ_IS_PEQ_BAND) {
                        if (outputChannel.EQLinkState == StaticVars.EQ_LINK_NO || outputChannel.EQLinkState == StaticVars.EQ_LINK_YES) {
                            EQBaseController.sendPEQAllBandsToDSP((byte)outputChannel.linkTo, outputChannel.PEQValuesLeft, outputChannel.EQLinkState, false);
                        } else {
                            EQBaseController.sendPEQAllBandsToDSP((byte)outputChannel.linkTo, outputChannel.PEQValuesRight, outputChannel.EQLinkState, false);
                        }
                    }
                    break;
                default:
                    // Ends the sequence: the timer, flag and index go back to idle, and the shared
                    // wait dialog is hidden.
                    _timeoutLinkCopyingParams = -1;
                    sendingLinkedParamsInProgress = false;
                    _linkParamIndex = -1;

                    pleaseWaitMessage.Hide();
                    break;
            }
        }
    }

    /*  ADS Section Below************************************/
    private byte getADSOutputRoutingCode(byte outputIndex)
    {
        // Maps a dropdown index to its hardware routing code through named constants, one case for
        // each of the 23 list entries. Any index without a case yields ADS_ROUTE_UNDEFINED.
        switch (outputIndex)
        {
            case StaticVars.ADS_OUT_CHANNEL_NOT_USED:
                return StaticVars.ADS_ROUTE_CHANNEL_NOT_USED;
            case StaticVars.ADS_OUT_FL_FRONT_FULL_RANGE:
                return StaticVars.ADS_ROUTE_FL_FRONT_FULL_RANGE;
            case StaticVars.ADS_OUT_FR_FRONT_FULL_RANGE:
                return StaticVars.ADS_ROUTE_FR_FRONT_FULL_RANGE;
            case StaticVars.ADS_OUT_FL_FRONT_TWEETER:
                return StaticVars.ADS_ROUTE_FL_FRONT_TWEETER;
            case StaticVars.ADS_OUT_FRONT_RIGHT_TWEETER:
                return StaticVars.ADS_ROUTE_FR_FRONT_TWEETER;
            case StaticVars.ADS_OUT_FRONT_LEFT_MID:
                return StaticVars.ADS_ROUTE_FL_FRONT_MID;
            case StaticVars.ADS_OUT_FR_FRONT_MID:
                return StaticVars.ADS_ROUTE_FR_FRONT_MID;
            case StaticVars.ADS_OUT_FL_FRONT_MID_HI:
                return StaticVars.ADS_ROUTE_FL_FRONT_MID_HI;
            case StaticVars.ADS_OUT_FR_FRONT_MID_HI:
                return StaticVars.ADS_ROUTE_FR_FRONT_MID_HI;
            case StaticVars.ADS_OUT_FRONT_LEFT_WOOFER:
                return StaticVars.ADS_ROUTE_FL_FRONT_WOOFER;
            case StaticVars.ADS_OUT_FRONT_RIGHT_WOOFER:
                return StaticVars.ADS_ROUTE_FR_FRONT_WOOFER;
            case StaticVars.ADS_OUT_REAR_LEFT_FULL_RANGE:
                return StaticVars.ADS_ROUTE_RL_FRONT_FULL_RANGE;
            case StaticVars.ADS_OUT_REAR_RIGHT_FULL_RANGE:
                return StaticVars.ADS_ROUTE_RR_FRONT_FULL_RANGE;
            case StaticVars.ADS_OUT_REAR_LEFT_TWEETER:
                return StaticVars.ADS_ROUTE_RL_FRONT_TWEETER;
            case StaticVars.ADS_OUT_REAR_RIGHT_TWEETER:
                return StaticVars.ADS_ROUTE_RR_FRONT_TWEETER;
            case StaticVars.ADS_OUT_REAR_LEFT_WOOFER:
                return StaticVars.ADS_ROUTE_RL_FRONT_WOOFER;
            case StaticVars.ADS_OUT_REAR_RIGHT_WOOFER:
                return StaticVars.ADS_ROUTE_RR_FRONT_WOOFER;
            case StaticVars.ADS_OUT_CENTER_FULL_RANGE:
                return StaticVars.ADS_ROUTE_CENTER_FRONT_FULL_RANGE;
            case StaticVars.ADS_OUT_CENTER_TWEETER:
                return StaticVars.ADS_ROUTE_CENTER_FRONT_TWEETER;
            case StaticVars.ADS_OUT_CENTER_WOOFER:
                return StaticVars.ADS_ROUTE_CENTER_FRONT_WOOFER;
            case StaticVars.ADS_OUT_SUW_WOOFER:
                return StaticVars.ADS_ROUTE_SUB_WOOFER;
            case StaticVars.ADS_OUT_LEFT_SUW_WOOFER:
                return StaticVars.ADS_ROUTE_LEFT_SUB_WOOFER;
            case StaticVars.ADS_OUT_RIGHT_SUW_WOOFER:
                return StaticVars.ADS_ROUTE_RIGHT_SUB_WOOFER;
        }
        return StaticVars.ADS_ROUTE_UNDEFINED;
    }

    /// <summary>
    /// Packet: the command, the channel, then the left and right mute states as 0 or 1 through
    /// Convert.ToByte.
    /// </summary>
    public static void sendOutputMuteToDSP(byte chNumber, bool muteLeft, bool muteRight) {
        CommManager.sendDataToHardware(new[] { StaticVars.CMD_WRITE_SUMMING_MUTE_LEFTRIGHT, chNumber, Convert.ToByte(muteLeft), Convert.ToByte(muteRight) });//SUMMING
    }

    /// <summary>
    /// Packet: the command, the channel, then 0 or 1 for the ACR3 level control.
    /// </summary>
    public static void sendACR3LevelToHardware(byte chNumber, bool ACR3Level) {
        CommManager.sendDataToHardware(new[] { StaticVars.CMD_WRITE_SUMMING_OUT_CONTROL, chNumber, Convert.ToByte(ACR3Level) });
    }

    /// <summary>
    /// Packet: the command, the channel, then 0 or 1 for mono.
    /// </summary>
    public static void sendOutputMonoToDSPs(byte chNumber, bool monoOn) {
        CommManager.sendDataToHardware(new[] { StaticVars.CMD_WRITE_SUMMING_MONO, chNumber, Convert.ToByte(monoOn) });
    }

    /// <summary>
    /// Convenience overload for this panel's own channel and current model levels.
    /// </summary>
    private void sendOutputLevelToDSPs(bool mustWaitForResponse) {
        sendOutputLevelToDSPs(outputChannel.chNumber, outputChannel.levelLeft, outputChannel.levelRight, mustWaitForResponse);
    }
    /// <summary>
    /// Sends both side levels as bytes. Nothing is sent while Persister reports a transmission in
    /// progress, or when an acknowledgement is required and the last command was not received. In
    /// those cases the update is dropped with a log line, not queued. Each level is scaled linearly
    /// so that OUTCH_LEVEL_MAX maps to 0 and a level of 0 maps to 255. For example, half of
    /// OUTCH_LEVEL_MAX gives 0.5 × 255 = 127.5, truncated to 127.
    /// </summary>
    public static void sendOutputLevelToDSPs(byte chNumber, float levelLeft, float levelRight, bool mustWaitForResponse) {
        if ((!Persister.instance.txInProgress) &&
        ((mustWaitForResponse && CommManager.wasLastCmdReceivedSuccessfully) || (!mustWaitForResponse))) {
            CommManager.sendDataToHardware(new[] { StaticVars.CMD_WRITE_SUMMING_OUT_GAIN,
                chNumber,
                (Byte)(255.0 * ((levelLeft - StaticVars.OUTCH_LEVEL_MAX) / -StaticVars.OUTCH_LEVEL_MAX)),
                (Byte)(255.0 * ((levelRight - StaticVars.OUTCH_LEVEL_MAX) / -StaticVars.OUTCH_LEVEL_MAX))});
        } else {
            Debug.Log("ERROR!!! sendOutputLevelToDSPs() missed!");
        }
    }

    /// <summary>
    /// Encodes the summing string as five bytes, 255 for an enabled input and 0 otherwise; only the
    /// first five inputs are considered. For example, inputs 0 and 2 enabled gives 255, 0, 255, 0,
    /// 0.
    /// </summary>
    public static void sendChannelSummingToDSPs(byte chNumber, string inputSumming) {
        byte[] summedCh = new byte[5];
        for (byte i = 0; i < 5; i++) {
            if (OutputChannel.IsInputChannelEnabled(i, inputSumming)) {
                summedCh[i] = 255;
            } else {
                summedCh[i] = 0;
            }
        }
        CommManager.sendDataToHardware(new[] { StaticVars.CMD_WRITE_OUT_CH_SUMMING, chNumber, summedCh[0], summedCh[1], summedCh[2], summedCh[3], summedCh[4] });
    }

    /// <summary>
    /// Packet: the command, the pair's LINK_*_INDEX, then 0 or 1 for the link state.
    /// </summary>
    public static void sendChLinkToHardware(byte linkIndex, bool linkState) {
        CommManager.sendDataToHardware(new[] {
            StaticVars.CMD_WRITE_CHANNEL_LINKING,
            linkIndex,
            Convert.ToByte(linkState)});
    }

    //ADS
    private void sendADSOutputRoutingToHardware(byte outCh, byte outputRoutingCode, bool isRightCh) {
        // Packet: the command, the output channel, the side (0 left, 1 right), then the routing
        // code from getADSOutputRoutingCode.
        CommManager.sendDataToHardware(new[] {
            StaticVars.CMD_WRITE_ADS_MAESTRO_OUTPUT_ROUTING,
            outCh,
            Convert.ToByte(isRightCh),
            outputRoutingCode});
    }

}
