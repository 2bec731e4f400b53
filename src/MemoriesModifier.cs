/*
 * Manages four preset memory slots: a short click on a slot button recalls it, a press held past 2
 * seconds offers to overwrite it with the current settings, and a double click on its label opens
 * a name field. The static memories list holds one snapshot per slot. storePreset copies the live
 * channel parameters of Persister.instance.currentDevice into a snapshot, and recallPreset copies
 * a snapshot back. OnPointerDown records the press, Update measures how long it is held, and
 * OnPointerUp or the confirmation dialogs act on it. Changes go to the connected hardware as short
 * byte arrays through CommManager. A countdown stops the hardware's own preset reports from
 * overriding a local selection for a few seconds after it is made.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using UnityEngine.UI;

public class MemoriesModifier : MonoBehaviour {

	/// <summary>
	/// Slot buttons for indexes 0 to 3; updateMemorySelection paints the selected one UI_GRAY and
	/// the rest UI_DARK.
	/// </summary>
	public Button memory1Btn, memory2Btn, memory3Btn, memory4Btn;

	/// <summary>
	/// Name editors for the four slots; they are activated only by a double click in
	/// enableMemoryInputField, and Start wires their end-of-edit listeners.
	/// </summary>
	public InputField inputField_mem1, inputField_mem2, inputField_mem3,inputField_mem4;
	/// <summary>
	/// Labels that show each slot's name; a label is hidden while its input field is being edited
	/// and shown again when editing ends with empty text.
	/// </summary>
	public Text textMem1, textMem2, textMem3,textMem4;

	public MessageBox messageBoxPrefab;
	/// <summary>
	/// Two separate instances of the same prefab, made in Start: one confirms an overwrite, the
	/// other confirms discarding unsaved changes.
	/// </summary>
	private MessageBox overwriteMemMessageBox, paramChangedMessageBox;



	[HideInInspector]
	public static List<Memory> memories = new List<Memory>();
	[HideInInspector]
	public static int currentPreset = 0;
    [HideInInspector]
    public static float ignorePresetFromHWTimeOut = -1;

    /// <summary>
    /// Request flag: the next Update copies Persister.instance.memoriesNames into the labels and
    /// then clears it.
    /// </summary>
    public static bool mustUpdateMemoriesNamesTextBoxes = false;

	/// <summary>
	/// Live channel-link state; storePreset copies it into a snapshot's chLinking and recallPreset
	/// copies it back.
	/// </summary>
	public static ChLinking currentChLinking;

	/// <summary>
	/// Slot under a press that is still being handled, or -1; set by OnPointerDown and reset to -1
	/// when the click or dialog is finished.
	/// </summary>
	private int cursorIsOnMemBtn = -1;
	/// <summary>
	/// Slot kept while the discard dialog is open, so yesBtnParamChangedCallback knows which slot
	/// to recall.
	/// </summary>
	private int cursorWasOnMemBtn = -1;
	/// <summary>
	/// startTime is set on pointer down; Update recomputes elapsedTime every frame, and OnPointerUp
	/// reads it to tell a click under 2 seconds from a long press.
	/// </summary>
	private float startTime, elapsedTime;

    // Use this for initialization
    void Start () {

		// storePreset and recallPreset read and write this object, so it must be created before
		// either of them runs.
		currentChLinking = new ChLinking();

		// Slot 1 starts highlighted, which matches the initial currentPreset of 0.
		memory1Btn.image.color = StaticVars.UI_GRAY;
		memory2Btn.image.color = StaticVars.UI_DARK;
		memory3Btn.image.color = StaticVars.UI_DARK;
		memory4Btn.image.color = StaticVars.UI_DARK;

		overwriteMemMessageBox = Instantiate(messageBoxPrefab);
		paramChangedMessageBox = Instantiate(messageBoxPrefab);

		// Passing false to SetParent keeps each box's local layout relative to the new root
		// parent.
		overwriteMemMessageBox.gameObject.transform.SetParent(transform.root, false);
		paramChangedMessageBox.gameObject.transform.SetParent(transform.root, false);

		// On the overwrite box the left button means No and the right means Yes, matching the
		// order of texts passed to Show in Update.
		overwriteMemMessageBox.setLeftBtnDelegate(noBtnOverwriteMemCallback);
		overwriteMemMessageBox.setRightBtnDelegate(yesBtnOverwriteMemCallback);

		// On the discard box the sides are reversed: the left button means Yes and the right means
		// No, matching the Yes-first texts passed to Show in OnPointerUp.
		paramChangedMessageBox.setRightBtnDelegate(noBtnParamChangedCallback);
		paramChangedMessageBox.setLeftBtnDelegate(yesBtnParamChangedCallback);


		// Each listener ignores the submitted string, reads the field's text directly and passes
		// its own fixed slot index.
		this.inputField_mem1.onEndEdit.AddListener ((a) => {
			OnEndEditMemoryInputField (inputField_mem1, 0);
		});
		this.inputField_mem2.onEndEdit.AddListener ((a) => {
			OnEndEditMemoryInputField (inputField_mem2, 1);
		});
		this.inputField_mem3.onEndEdit.AddListener ((a) => {
			OnEndEditMemoryInputField (inputField_mem3, 2);
		});
		this.inputField_mem4.onEndEdit.AddListener ((a) => {
			OnEndEditMemoryInputField (inputField_mem4, 3);
		});
	}
	
	// Update is called once per frame
	void Update () {

        // The snapshots are built only once, and only after Persister.instance exists; the count
        // check stops the list from being refilled on later frames.
        if (!GameObject.ReferenceEquals(Persister.instance, null) && memories.Count == 0)
        {
            // check if memories collection is empty
                                                                        // if yes, fill memories with 4 presets
            for (int i = 0; i < Memory.cMaxMemoryPresets; i++)
            {
                Memory memory = new Memory();

                // Each snapshot is initialised before it is added, so later code never meets a
                // Memory that has not been through init.
                memory.init();

                memories.Add(memory);
            }
        }
        

        // Recomputed every frame, even when no button is pressed; it only has meaning while
        // cursorIsOnMemBtn is 0 or more.
        elapsedTime = Time.time - startTime;

		// For example, a press at 10.0 s that is still held at 12.1 s gives an elapsed time of
		// 2.1, so the overwrite box opens; a release at 11.5 s gives 1.5 and takes the click path
		// below.
		if ((elapsedTime > 2f) && (cursorIsOnMemBtn >= 0) && (Input.GetMouseButton (0))) {
			// show save preset warning/message
			overwriteMemMessageBox.Show (JsonController.GetText(TextID.override_memory,"Are you sure you wish to overwrite memory location ") + (cursorIsOnMemBtn + 1) + "?", 
                JsonController.GetText(TextID.not_override, "No, do not overwrite"), 
                JsonController.GetText(TextID.yes_override, "Yes, overwrite settings"));
		} else if (!(Input.GetMouseButton (0)) && (cursorIsOnMemBtn >= 0)) {
			// If the button is released after the 2-second mark, OnPointerUp does nothing, so
			// cursorIsOnMemBtn stays set until a dialog button resets it and this branch keeps
			// calling it each frame.
			OnPointerUp (cursorIsOnMemBtn); // pointer was released before its time
		}


		// treat memory presets and names received from H/W
		if (!GameObject.ReferenceEquals(Persister.instance, null) && (Persister.instance.hardwareIsAlive == true) && (!Persister.instance.sendingLoadedFileToHW))
		{
			// if new preset is received, must update current preset to H/W state
            if (Persister.instance.presetFromHW != currentPreset && ignorePresetFromHWTimeOut < 0)
            {
                // A reported preset is acted on only when it differs from currentPreset and no
                // local selection countdown is running.
                Debug.Log("Updating preset received from ACR-3!");

                // - set timeOut of 2s to avoid pop-up message when applying new preset from H/W 
                avoid_memParamChanged_SetTrue(2.0f, true);
                                                               

                Debug.Log("New preset received from H/W: " + Persister.instance.presetFromHW + ", current preset was: " + currentPreset);
                // currentPreset takes the reported value even when it is out of slot range, so the
                // inequality check stops firing again for the same report.
                currentPreset = Persister.instance.presetFromHW;
                if(currentPreset < Memory.cMaxMemoryPresets) // received 4 or 5 indicates 'EE/custom preset'
                {
                    // Applies the snapshot to the live device and asks the device selector to
                    // refresh; updateMemorySelection then sets currentPreset to the same value and
                    // moves the highlight.
                    MemoriesModifier.recallPreset(currentPreset);
                    ViewSelectorPanel.mustUpdateSelectedDevice = true;

                    updateMemorySelection(currentPreset);
                }
                
            } else if(ignorePresetFromHWTimeOut >= 0)
            {
                // Once the value drops below zero, hardware reports are accepted again.
                ignorePresetFromHWTimeOut -= Time.deltaTime;
            }
		}


		// update preset names in GUI
		if(mustUpdateMemoriesNamesTextBoxes)
		{
            // A name equal to the localized default, such as "Memory 2" for index 1, counts as
            // unnamed: the field text is cleared and the label is shown.
            string memoryText = JsonController.GetText(TextID.memory_lowercase, "Memory");
            if (Persister.instance.memoriesNames[0] == memoryText + " 1") { inputField_mem1.text = ""; textMem1.gameObject.SetActive(true); }
            if (Persister.instance.memoriesNames[1] == memoryText + " 2") { inputField_mem2.text = ""; textMem2.gameObject.SetActive(true); }
            if (Persister.instance.memoriesNames[2] == memoryText + " 3") { inputField_mem3.text = ""; textMem3.gameObject.SetActive(true); }
            if (Persister.instance.memoriesNames[3] == memoryText + " 4") { inputField_mem4.text = ""; textMem4.gameObject.SetActive(true); }

            // The labels are always overwritten afterwards, default names included.
            textMem1.text = Persister.instance.memoriesNames[0];
            textMem2.text = Persister.instance.memoriesNames[1];
            textMem3.text = Persister.instance.memoriesNames[2];
            textMem4.text = Persister.instance.memoriesNames[3];

            mustUpdateMemoriesNamesTextBoxes = false;
		}

	}


	// flag an update in progress, to avoid triggering 'param changed' effect when reading H/W
	public static void avoid_memParamChanged_SetTrue(float forHowLong, bool showMessage = false)
	{
		// When no hardware is connected, this method changes nothing.
		if(Persister.instance.hardwareIsAlive)
		{
			// The longest timeout wins: a current 1.0 raised by a request of 3.0 becomes 3.0,
			// while a current 5.0 stays 5.0 against a request of 2.0. showMessage is overwritten
			// on every call.
			if(CommManager.updateInProgress.timeout < forHowLong) // take the longest in progress
				CommManager.updateInProgress.timeout = forHowLong;

            CommManager.updateInProgress.showMessage = showMessage;

			// Also raises the channel modifiers' own flag, so their parameter-changed handling is
			// held back as well.
			BaseChannelModifier.updateInProgress = true;
		}
	}


	/// <summary>
	/// UI entry point; it behaves the same as OnPointerClick.
	/// </summary>
	public void clickOnTextBox(int memoryIndex)
	{
		// only way to get into input field mode
		enableMemoryInputField (memoryIndex);
	}

	/// <summary>
	/// Empty text leaves the stored name unchanged and only brings the label back. Non-empty text
	/// is saved into memoriesNames, copied to the label, marked as a global change and sent to the
	/// hardware.
	/// </summary>
	private void OnEndEditMemoryInputField(InputField memNameField, int memoryIndex)
	{
		if (memNameField.text == "") // go back to 'normal' Text-Box
		{
            if (memoryIndex == 0) textMem1.gameObject.SetActive(true);
			else if (memoryIndex == 1) textMem2.gameObject.SetActive(true);
			else if (memoryIndex == 2) textMem3.gameObject.SetActive(true);
			else if (memoryIndex == 3) textMem4.gameObject.SetActive(true);
		} else
		{
			Persister.instance.memoriesNames[memoryIndex] = memNameField.text;
		
			if (memoryIndex == 0) textMem1.text = memNameField.text;
			else if (memoryIndex == 1) textMem2.text = memNameField.text;
			else if (memoryIndex == 2) textMem3.text = memNameField.text;
			else if (memoryIndex == 3) textMem4.text = memNameField.text;

			// Marks the global parameters as changed after a rename.
			Persister.instance.globalParamChanged = true;
			// tell H/W about new name
			sendPresetNameToMCU(memNameField.text, (byte) memoryIndex);
		}
	}

    /// <summary>
    /// Opens the name editor only if this is the second click within the double-click threshold.
    /// </summary>
    public void OnPointerClick(int memNumber)
    {
		enableMemoryInputField (memNumber);
    }

    /// <summary>
    /// Selection uses cursorIsOnMemBtn; memNumber is used only to remember the slot for the discard
    /// dialog. Unsaved changes with a short click open that dialog, and a press of 2 seconds or
    /// more does nothing here.
    /// </summary>
    public void OnPointerUp(int memNumber)
    {
			// The dialog's Yes callback does the recall later, so the press index is cleared now.
			if ((elapsedTime < 2) && Persister.instance.memParamChanged)
			{
				cursorIsOnMemBtn = -1;
				cursorWasOnMemBtn = memNumber;
				paramChangedMessageBox.Show ( JsonController.GetText(TextID.discard_changes, "Current changes will be discarded.\n\nWould you like to continue?"), 
                    JsonController.GetText(TextID.yes_discard, "Yes, discard my settings"), 
                    JsonController.GetText(TextID.not_discard, "No, do not continue"));				
			} else if (elapsedTime < 2) {
				// Clicking the slot that is already selected only clears the press state, with no
				// recall.
				if (currentPreset != cursorIsOnMemBtn)
				{
                    Debug.Log("Setting ignorePresetFromHWTimeOut...");
                    // Six seconds outlasts the 3-second update flag below, so the hardware's own
                    // report of the new preset is not treated as a new selection.
                    ignorePresetFromHWTimeOut = 6f;

                    // The highlight is set first because it also sets currentPreset, which the
                    // send below reads.
                    updateMemorySelection (cursorIsOnMemBtn);
					recallPreset (cursorIsOnMemBtn);
					ViewSelectorPanel.mustUpdateSelectedDevice = true;

					if (Persister.instance.hardwareIsAlive) {
                        avoid_memParamChanged_SetTrue(3.0f, true);
                        
                        // true becomes byte 1 in the message through Convert.ToByte.
                        sendPresetNumberToHW ((byte)currentPreset, true);
                        Debug.Log("Sending preset nbr: " + currentPreset);
					}

					cursorIsOnMemBtn = cursorWasOnMemBtn = -1;
					Persister.instance.memParamChanged = false;
				} else {
					cursorIsOnMemBtn = cursorWasOnMemBtn = -1;
				}
			}
    }

    /// <summary>
    /// Only records the press; Update and OnPointerUp decide between click and long press.
    /// </summary>
    public virtual void OnPointerDown(int memNumber)
    {
		startTime = Time.time;

		cursorIsOnMemBtn = memNumber;
    }

	private void enableMemoryInputField(int memoryIndex)
	{
		// A double click is detected through the shared lastClickTime. With a threshold of 0.3,
		// clicks at 5.0 s and 5.2 s differ by 0.2 and open the editor; a single click only records
		// its time.
		if((Time.time - Persister.instance.lastClickTime) < Persister.instance.doubleClickThreshold)
		{
			// make the input text field visible and stop this text box making distraction text
			if (memoryIndex == 0) { textMem1.gameObject.SetActive(false); inputField_mem1.ActivateInputField();	}
			else if (memoryIndex == 1) { textMem2.gameObject.SetActive(false); inputField_mem2.ActivateInputField(); }
			else if (memoryIndex == 2) { textMem3.gameObject.SetActive(false); inputField_mem3.ActivateInputField(); }
			else if (memoryIndex == 3) { textMem4.gameObject.SetActive(false); inputField_mem4.ActivateInputField(); }
		}
		// Updated on every call, so each click is measured against the one before it.
		Persister.instance.lastClickTime = Time.time;
	}


	/// <summary>
	/// Also sets currentPreset; an index outside 0 to 3 still sets it but leaves every button
	/// colour unchanged.
	/// </summary>
	private void updateMemorySelection(int memoryIdx)
	{
		currentPreset = memoryIdx;

		if (memoryIdx == 0)
		{
			memory1Btn.image.color = StaticVars.UI_GRAY;
			memory2Btn.image.color = StaticVars.UI_DARK;
			memory3Btn.image.color = StaticVars.UI_DARK;
			memory4Btn.image.color = StaticVars.UI_DARK;
		} else if (memoryIdx == 1)
		{
			memory1Btn.image.color = StaticVars.UI_DARK;
			memory2Btn.image.color = StaticVars.UI_GRAY;
			memory3Btn.image.color = StaticVars.UI_DARK;
			memory4Btn.image.color = StaticVars.UI_DARK;
		} else if (memoryIdx == 2)
		{
			memory1Btn.image.color = StaticVars.UI_DARK;
			memory2Btn.image.color = StaticVars.UI_DARK;
			memory3Btn.image.color = StaticVars.UI_GRAY;
			memory4Btn.image.color = StaticVars.UI_DARK;
		} else if (memoryIdx == 3)
		{
			memory1Btn.image.color = StaticVars.UI_DARK;
			memory2Btn.image.color = StaticVars.UI_DARK;
			memory3Btn.image.color = StaticVars.UI_DARK;
			memory4Btn.image.color = StaticVars.UI_GRAY;
		}
	}

	/// <summary>
	/// Saves into the local snapshot first, then selects the slot, then pushes to the hardware,
	/// which does nothing when no hardware is connected.
	/// </summary>
	private void yesBtnOverwriteMemCallback()
	{
		storePreset (cursorIsOnMemBtn);
		updateMemorySelection(cursorIsOnMemBtn);
		storePresetInHardware((byte) cursorIsOnMemBtn);

		cursorIsOnMemBtn = -1;
		Persister.instance.memParamChanged = false;
	}

	/// <summary>
	/// Sends three messages in order: store the current parameters into the slot, store all
	/// presets, then select the slot with the recall byte set to 0, since the device already holds
	/// these settings.
	/// </summary>
	public static void storePresetInHardware(byte memory)
	{
		if(Persister.instance.hardwareIsAlive)
		{
            avoid_memParamChanged_SetTrue(3.0f, true);
			sendStoreCurrentParamsIntoMemoryToHW(memory);
			sendStoreAllPresetsToHW();
			sendPresetNumberToHW(memory, false);
		}
	}

	/// <summary>
	/// Cancelling the overwrite only clears the press state.
	/// </summary>
	private void noBtnOverwriteMemCallback()
	{
		cursorIsOnMemBtn = -1;
		cursorWasOnMemBtn = -1;
	}

	/// <summary>
	/// Uses the slot saved in OnPointerUp. Unlike the click path, it recalls even when that slot is
	/// already current.
	/// </summary>
	private void yesBtnParamChangedCallback()
	{
		updateMemorySelection (cursorWasOnMemBtn);
		recallPreset (cursorWasOnMemBtn);

		if(Persister.instance.hardwareIsAlive)
		{
            avoid_memParamChanged_SetTrue(3.0f, true);

            Debug.Log("Setting ignorePresetFromHWTimeOut...");
            ignorePresetFromHWTimeOut = 6f;

            sendPresetNumberToHW((byte)cursorWasOnMemBtn, true);
		}

		// The selector refresh and the flag clearing happen even when no hardware is connected.
		ViewSelectorPanel.mustUpdateSelectedDevice = true;
        cursorWasOnMemBtn = -1;
		Persister.instance.memParamChanged = false;
	}

	/// <summary>
	/// Declining keeps the unsaved changes and the current slot.
	/// </summary>
	private void noBtnParamChangedCallback()
	{
		cursorWasOnMemBtn = -1;
		cursorIsOnMemBtn = -1;
	}

	/// <summary>
	/// Copies field by field from the current device into memories[presetIdx], pairing the n-th
	/// channel with the n-th entry. memories must already be filled and must have at least as many
	/// channel entries as the device has channels.
	/// </summary>
	public static void storePreset(int presetIdx)
	{
		Device currentDevice = Persister.instance.currentDevice;

		int idx = 0, i;

		foreach(InputChannel inputChannel in currentDevice.inputChannels)
		{
			memories [presetIdx].inputChannelMemories [idx].inputGain = inputChannel.inputGain;
			memories [presetIdx].inputChannelMemories [idx].left180DegOn = inputChannel.left180DegOn;
			memories [presetIdx].inputChannelMemories [idx].right180DegOn = inputChannel.right180DegOn;
			memories [presetIdx].inputChannelMemories [idx].mono180degOn = inputChannel.mono180degOn;
			memories [presetIdx].inputChannelMemories [idx].leftDelay = inputChannel.leftDelay;
			memories [presetIdx].inputChannelMemories [idx].rightDelay = inputChannel.rightDelay;
			memories [presetIdx].inputChannelMemories [idx].monoDelay = inputChannel.monoDelay;
			memories [presetIdx].inputChannelMemories [idx].muteOn = inputChannel.muteOn;
            memories[presetIdx].inputChannelMemories[idx].chName = inputChannel.chName;

            idx++;
		}

		int idxOut = 0;

		foreach (OutputChannel outputChannel in currentDevice.outputChannels)
		{
			memories [presetIdx].outputChannelMemories [idxOut].levelLeft = outputChannel.levelLeft;
			memories [presetIdx].outputChannelMemories [idxOut].levelRight = outputChannel.levelRight;
			memories [presetIdx].outputChannelMemories [idxOut].monoOn = outputChannel.monoOn;
			memories [presetIdx].outputChannelMemories [idxOut].muteOnLeft = outputChannel.muteOnLeft;
			memories [presetIdx].outputChannelMemories [idxOut].muteOnRight = outputChannel.muteOnRight;
			memories [presetIdx].outputChannelMemories [idxOut]._180degOnLeft = outputChannel._180degOnLeft;
			memories [presetIdx].outputChannelMemories [idxOut]._180degOnRight = outputChannel._180degOnRight;
			memories [presetIdx].outputChannelMemories [idxOut].accubassBypassOn = outputChannel.accubassBypassOn;
			memories [presetIdx].outputChannelMemories [idxOut].ACR3LevelOn = outputChannel.ACR3LevelOn;
			memories [presetIdx].outputChannelMemories [idxOut].inputSummingChannels = outputChannel.inputSummingChannels;
			memories [presetIdx].outputChannelMemories [idxOut].accubassLevel = outputChannel.accubassLevel;

			memories [presetIdx].outputChannelMemories [idxOut].accubassThres = outputChannel.accubassThres;

			memories [presetIdx].outputChannelMemories [idxOut].xoverHighFreq = outputChannel.xoverHighFreq;
			memories [presetIdx].outputChannelMemories [idxOut].xoverLowFreq = outputChannel.xoverLowFreq;
			memories [presetIdx].outputChannelMemories [idxOut].xoverHighSlope = outputChannel.xoverHighSlope;
			memories [presetIdx].outputChannelMemories [idxOut].xoverLowSlope = outputChannel.xoverLowSlope;
			memories [presetIdx].outputChannelMemories [idxOut].leftDelay = outputChannel.leftDelay;
			memories [presetIdx].outputChannelMemories [idxOut].rightDelay = outputChannel.rightDelay;
			memories [presetIdx].outputChannelMemories [idxOut].monoDelay = outputChannel.monoDelay;

			memories [presetIdx].outputChannelMemories [idxOut].EQBypass = outputChannel.EQBypass;
			memories [presetIdx].outputChannelMemories [idxOut].EQLinkState = outputChannel.EQLinkState;
			// Array parameters are copied element by element into the snapshot's existing arrays
			// rather than by replacing the arrays: EQ_PARAMS_IN_PRESET EQ values, two all-pass
			// sets and PEQ_PARAMS parametric values per side.
			for (i = 0; i < StaticVars.EQ_PARAMS_IN_PRESET; i++)
			{
				memories [presetIdx].outputChannelMemories [idxOut].EQValuesLeft [i] = outputChannel.EQValuesLeft [i];
				memories [presetIdx].outputChannelMemories [idxOut].EQValuesRight [i] = outputChannel.EQValuesRight [i];
			}

			memories [presetIdx].outputChannelMemories [idxOut].APFChState = outputChannel.APFChState;
			for (i = 0; i < 2; i++)
			{
				memories [presetIdx].outputChannelMemories [idxOut].APFFreqLeft [i] = outputChannel.APFFreqLeft [i];
				memories [presetIdx].outputChannelMemories [idxOut].APFFreqRight [i] = outputChannel.APFFreqRight [i];
				memories [presetIdx].outputChannelMemories [idxOut].APFQLeft [i] = outputChannel.APFQLeft [i];
				memories [presetIdx].outputChannelMemories [idxOut].APFQRight [i] = outputChannel.APFQRight [i];
				memories [presetIdx].outputChannelMemories [idxOut].APFOrderOptionLeft [i] = outputChannel.APFOrderOptionLeft [i];
				memories [presetIdx].outputChannelMemories [idxOut].APFOrderOptionRight [i] = outputChannel.APFOrderOptionRight [i];
			}

			for (i = 0; i < StaticVars.PEQ_PARAMS; i++)
			{
				memories [presetIdx].outputChannelMemories [idxOut].PEQFrequencyLeft [i] = outputChannel.PEQFrequencyLeft [i];
				memories [presetIdx].outputChannelMemories [idxOut].PEQFrequencyRight [i] = outputChannel.PEQFrequencyRight [i];
				memories [presetIdx].outputChannelMemories [idxOut].QValuesLeft [i] = outputChannel.QValuesLeft [i];
				memories [presetIdx].outputChannelMemories [idxOut].QValuesRight [i] = outputChannel.QValuesRight [i];
				memories [presetIdx].outputChannelMemories [idxOut].PEQValuesLeft [i] = outputChannel.PEQValuesLeft [i];
				memories [presetIdx].outputChannelMemories [idxOut].PEQValuesRight [i] = outputChannel.PEQValuesRight [i];
			}

            memories[presetIdx].outputChannelMemories[idxOut].chName = outputChannel.chName;

            // output routing is shared by all presets
            for (i = 0; i < Memory.cMaxMemoryPresets; i++)
            {
                // This writes into every slot, not just presetIdx, so storing one slot also
                // changes the routing that the other slots recall.
                memories[i].outputChannelMemories[idxOut].ADSOutputRoutingLeft = outputChannel.ADSOutputRoutingLeft;
                memories[i].outputChannelMemories[idxOut].ADSOutputRoutingRight = outputChannel.ADSOutputRoutingRight;
            }

			idxOut++;

		} // foreach (OutputChannel outputChannel in currentDevice.outputChannels)


		// The link flags come from the static currentChLinking, not from the device.
		memories[presetIdx].chLinking.link12_34 = MemoriesModifier.currentChLinking.link12_34;
		memories[presetIdx].chLinking.link56_78 = MemoriesModifier.currentChLinking.link56_78;
		memories[presetIdx].chLinking.link9_10 = MemoriesModifier.currentChLinking.link9_10;
		memories[presetIdx].chLinking.link34_56 = MemoriesModifier.currentChLinking.link34_56;
		memories[presetIdx].chLinking.link7_8 = MemoriesModifier.currentChLinking.link7_8;

		// Storing counts as saving, so the unsaved-changes prompt will not appear until something
		// changes again.
		Persister.instance.memParamChanged = false;
	}

	/// <summary>
	/// Does the reverse of storePreset. If Update has not yet filled memories, it does nothing. It
	/// sends nothing to the hardware; its callers do that.
	/// </summary>
	public static void recallPreset(int presetIdx)
	{
		if (memories.Count > 0)
		{
			Device currentDevice = Persister.instance.currentDevice;

			int idx = 0;

			foreach (InputChannel inputChannel in currentDevice.inputChannels)
			{
				inputChannel.inputGain = memories [presetIdx].inputChannelMemories [idx].inputGain;

				inputChannel.muteOn = memories [presetIdx].inputChannelMemories [idx].muteOn;

				inputChannel.mono180degOn = memories [presetIdx].inputChannelMemories [idx].mono180degOn;
				inputChannel.left180DegOn = memories [presetIdx].inputChannelMemories [idx].left180DegOn;
				inputChannel.right180DegOn = memories [presetIdx].inputChannelMemories [idx].right180DegOn;

				inputChannel.monoDelay = memories [presetIdx].inputChannelMemories [idx].monoDelay;
				inputChannel.leftDelay = memories [presetIdx].inputChannelMemories [idx].leftDelay;
				inputChannel.rightDelay = memories [presetIdx].inputChannelMemories [idx].rightDelay;
                inputChannel.chName = memories[presetIdx].inputChannelMemories[idx].chName;

                idx++;
			}

			int idxOut = 0;

			foreach (OutputChannel outputChannel in currentDevice.outputChannels)
			{
				outputChannel.levelLeft = memories [presetIdx].outputChannelMemories [idxOut].levelLeft;
				outputChannel.levelRight = memories [presetIdx].outputChannelMemories [idxOut].levelRight;
				outputChannel.ACR3LevelOn = memories [presetIdx].outputChannelMemories [idxOut].ACR3LevelOn;
				outputChannel.monoOn = memories [presetIdx].outputChannelMemories [idxOut].monoOn;
				outputChannel.muteOnLeft = memories [presetIdx].outputChannelMemories [idxOut].muteOnLeft;
				outputChannel.muteOnRight = memories [presetIdx].outputChannelMemories [idxOut].muteOnRight;
				outputChannel._180degOnLeft = memories [presetIdx].outputChannelMemories [idxOut]._180degOnLeft;
				outputChannel._180degOnRight = memories [presetIdx].outputChannelMemories [idxOut]._180degOnRight;
				outputChannel.inputSummingChannels = memories [presetIdx].outputChannelMemories [idxOut].inputSummingChannels;

				outputChannel.accubassBypassOn = memories [presetIdx].outputChannelMemories [idxOut].accubassBypassOn;
				outputChannel.accubassLevel = memories [presetIdx].outputChannelMemories [idxOut].accubassLevel;

				outputChannel.accubassThres = memories [presetIdx].outputChannelMemories [idxOut].accubassThres;

				outputChannel.xoverHighFreq = memories [presetIdx].outputChannelMemories [idxOut].xoverHighFreq;
				outputChannel.xoverLowFreq = memories [presetIdx].outputChannelMemories [idxOut].xoverLowFreq;
				outputChannel.xoverHighSlope = memories [presetIdx].outputChannelMemories [idxOut].xoverHighSlope;
				outputChannel.xoverLowSlope = memories [presetIdx].outputChannelMemories [idxOut].xoverLowSlope;
				outputChannel.leftDelay = memories [presetIdx].outputChannelMemories [idxOut].leftDelay;
				outputChannel.rightDelay = memories [presetIdx].outputChannelMemories [idxOut].rightDelay;
				outputChannel.monoDelay = memories [presetIdx].outputChannelMemories [idxOut].monoDelay;

				outputChannel.EQBypass = memories [presetIdx].outputChannelMemories [idxOut].EQBypass;
				outputChannel.EQLinkState = memories [presetIdx].outputChannelMemories [idxOut].EQLinkState;
				for (int i = 0; i < StaticVars.EQ_PARAMS_IN_PRESET; i++)
				{
					outputChannel.EQValuesLeft [i] = memories [presetIdx].outputChannelMemories [idxOut].EQValuesLeft [i];
					outputChannel.EQValuesRight [i] = memories [presetIdx].outputChannelMemories [idxOut].EQValuesRight [i];
				}

				outputChannel.APFChState = memories [presetIdx].outputChannelMemories [idxOut].APFChState;
				for (int i = 0; i < 2; i++)
				{
					outputChannel.APFFreqLeft [i] = memories [presetIdx].outputChannelMemories [idxOut].APFFreqLeft [i];
					outputChannel.APFFreqRight [i] = memories [presetIdx].outputChannelMemories [idxOut].APFFreqRight [i];
					outputChannel.APFQLeft [i] = memories [presetIdx].outputChannelMemories [idxOut].APFQLeft [i];
					outputChannel.APFQRight [i] = memories [presetIdx].outputChannelMemories [idxOut].APFQRight [i];
					outputChannel.APFOrderOptionLeft [i] = memories [presetIdx].outputChannelMemories [idxOut].APFOrderOptionLeft [i];
					outputChannel.APFOrderOptionRight [i] = memories [presetIdx].outputChannelMemories [idxOut].APFOrderOptionRight [i];
				}

				for (int i = 0; i < StaticVars.PEQ_PARAMS; i++)
				{
					outputChannel.PEQFrequencyLeft [i] = memories [presetIdx].outputChannelMemories [idxOut].PEQFrequencyLeft [i];
					outputChannel.PEQFrequencyRight [i] = memories [presetIdx].outputChannelMemories [idxOut].PEQFrequencyRight [i];
					outputChannel.QValuesLeft [i] = memories [presetIdx].outputChannelMemories [idxOut].QValuesLeft [i];
					outputChannel.QValuesRight [i] = memories [presetIdx].outputChannelMemories [idxOut].QValuesRight [i];
					outputChannel.PEQValuesLeft [i] = memories [presetIdx].outputChannelMemories [idxOut].PEQValuesLeft [i];
					outputChannel.PEQValuesRight [i] = memories [presetIdx].outputChannelMemories [idxOut].PEQValuesRight [i];
				}

                // Routing is recalled per slot, but storePreset keeps it equal in all slots.
                outputChannel.ADSOutputRoutingLeft = memories[presetIdx].outputChannelMemories[idxOut].ADSOutputRoutingLeft;
                outputChannel.ADSOutputRoutingRight = memories[presetIdx].outputChannelMemories[idxOut].ADSOutputRoutingRight;

                outputChannel.chName = memories[presetIdx].outputChannelMemories[idxOut].chName;

                idxOut++;

			} // foreach (OutputChannel outputChannel in currentDevice.outputChannels)

			currentChLinking.link12_34 = memories[presetIdx].chLinking.link12_34;
			currentChLinking.link56_78 = memories[presetIdx].chLinking.link56_78;
			currentChLinking.link9_10 = memories[presetIdx].chLinking.link9_10;
			currentChLinking.link34_56 = memories[presetIdx].chLinking.link34_56;
			currentChLinking.link7_8 = memories[presetIdx].chLinking.link7_8;

			// After a recall the live settings match the snapshot, so the unsaved-changes flag is
			// cleared.
			Persister.instance.memParamChanged = false;
		}
	}


	/// <summary>
	/// Three-byte message: fixed code 13, the slot index, then 0 or 1 for mustRecallPreset.
	/// </summary>
	public static void sendPresetNumberToHW(byte preset, bool mustRecallPreset)
	{
		byte[] byteArray = new byte[3];

		byteArray[0] = 13;
        byteArray[1] = preset;
		byteArray[2] = System.Convert.ToByte(mustRecallPreset);
        
        CommManager.sendDataToHardware(byteArray, true);
	}

    /// <summary>
    /// One-byte message carrying only code 19.
    /// </summary>
    public static void sendRecallPresetToHW()
    {
        byte[] byteArray = new byte[1];
        byteArray[0] = 19;
        CommManager.sendDataToHardware(byteArray, true);
    }

    /// <summary>
    /// Two-byte message: fixed code 18 followed by the slot index.
    /// </summary>
    public static void sendStoreCurrentParamsIntoMemoryToHW(byte memory)
	{
		byte[] byteArray = new byte[2];

		byteArray[0] = 18;

        byteArray[1] = memory;

        CommManager.sendDataToHardware(byteArray, true);
	}

	/// <summary>
	/// One-byte message carrying only code 14.
	/// </summary>
	public static void sendStoreAllPresetsToHW()
	{
        byte[] byteArray = new byte[1];

        byteArray[0] = 14;

        CommManager.sendDataToHardware(byteArray, true);
	}

	/// <summary>
	/// 26-byte message: code 30, the slot index, then 24 name bytes. The name is ASCII-encoded, cut
	/// at 24 bytes and zero-padded, so "Live" fills 4 bytes followed by 20 zeros.
	/// </summary>
	public static void sendPresetNameToMCU(string memoryName, byte memoryIdx)
	{
		byte[] byteArr = new byte[26];
		byteArr [0] = 30;
		byteArr [1] = memoryIdx;
		byte[] nameBytes = System.Text.Encoding.ASCII.GetBytes (memoryName);
		for (int i = 0; i < (26 - 2); i++)
		{
			if (i < nameBytes.Length)
			{
				byteArr [i + 2] = nameBytes [i];
			}
			else
			{
				byteArr[ i + 2] = 0x00;
			}
		}

		// Sent with the same second argument, true, as every other message here.
		CommManager.sendDataToHardware (byteArr, true);
	}
}
