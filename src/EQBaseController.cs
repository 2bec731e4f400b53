/*
 * Drives the equalizer panel for one output channel. It mirrors the channel's gain lists into UI
 * sliders: either 30 graphic bands, or 10 parametric bands placed at every third of 30 slider
 * slots. Users can edit gains, centre frequencies and Q by keyboard, drag, text fields or a
 * freehand draw area, and changes go to the DSP as short byte commands through CommManager. The
 * link state picks which side's lists are read and written: Left for Link_Off and Link_On, Right
 * for Link_Even. Update handles keyboard edits every frame, and every slidersUpdateTime seconds it
 * repositions PEQ sliders, redraws the response curve and copies slider values back into the
 * channel. Initialize must follow Awake before Update or the button handlers do any work, since
 * channel, eq and the message boxes are unset until then.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

/// <summary>
/// One instance serves one output channel at a time. EQObject.eqType and the two drag flags below
/// are static, so every instance shares them.
/// </summary>
public class EQBaseController : MonoBehaviour {
	public RTABaseController outputRTA = null;
	public PopupEQ_RTA popupPanel;
	public Transform SlidersContainer;
	public Transform LinesContainer;
	public Transform PEQSlidersContainer;
	public Transform PEQCurveLimits;
	public Transform PEQCurveYLimits;
	public Image LeftQBubble;
	public Image RightQBubble;
	public Text tapToExpand;
	public Text EQLabel;
	public Button muteBtn;
	public Button flatBtn;
	public Button drawEQBtn;
	public Button bypassBtn;
	public Button autoEQBtn;
	public Button bands10Btn;
	public Button bands14Btn;
	public Button bands30Btn;
	public Button DrawEQArea;
	public Button oddEQBtn;
	public Button linkEQBtn;
	public Button evenEQBtn;
	public Text dB_Text;
	public Slider QFilterSlider;
	public InputField QFilterText;
	public InputField FrequencyInputText;

	[HideInInspector]
	public static bool _movingPEQSlider = false; 
  	[HideInInspector]
	public static bool _movingQbubble = false; 
	/// <summary>
	/// Number of plotted points. Frequency starts at 25 Hz and is multiplied by 1.029200527 per
	/// point, and 233 steps (k = 0..232) stay below 20 kHz, so this count exactly fills the rows
	/// PEQcurve_dB_response writes.
	/// </summary>
	private static int freqToPlot = 233;
	/// <summary>
	/// Filled in Awake in child order, so a list index equals the child index and the band number.
	/// A child without a Slider adds null.
	/// </summary>
	private List<Slider> sliders = new List<Slider>();
	/// <summary>
	/// Always 30 slots. In PEQ mode only slots 1, 4, 7, …, 28 are shown and map to the 10 PEQ list
	/// entries through GetPEQValuesIdx.
	/// </summary>
	private List<Slider> PEQsliders = new List<Slider>();
	[HideInInspector]
	public EQObject eq;
	[HideInInspector]
	public OutputChannel channel;
	public bool isEQExpandedPopup = false;
	/// <summary>
	/// There are 59 entries, and a 30-band slider i uses ISOBands[2*i]. For example, band 0 is 25
	/// Hz, band 16 is 1000 Hz and band 29 is 20000 Hz.
	/// </summary>
	public static double[] ISOBands = {25, 28, 31.5, 35.5, 40, 45, 50, 56, 63, 71, 80, 89, 100, 112, 125, 141.5, 160, 180, 200, 225, 250, 283, 315, 350, 400, 450, 500, 565, 630, 710, 800, 900, 1000, 1130, 1250, 1425, 1600, 1800, 2000, 2260, 2500, 2850, 3150, 3600, 4000, 4500, 5000, 5700, 6300, 7200, 8000, 9000, 10000, 11400, 12500, 14400, 16000, 18100, 20000};
	/// <summary>
	/// Default centre frequencies that the flat reset writes back, one per PEQ band.
	/// </summary>
	public static double[] ISOPEQBands = {31.5, 63, 125, 250, 500, 1000, 2000, 4000, 8000, 16000};
	/// <summary>
	/// Period of the heavy refresh in Update: curve, slider positions, value copy-back and band
	/// enabling.
	/// </summary>
	public float slidersUpdateTime = 0.05f;
	private float timer = 0;
	private UILineRenderer lineRend = null;
    private bool handlersResized = false;
    /// <summary>
    /// A zero vector means not measured yet. ResizeSlidersHandlers sets it from the first handle it
    /// finds, and the selected handle is drawn at 1.3 times this scale.
    /// </summary>
    private Vector3 originalHandleScale = new Vector3 (0, 0, 0);
	/// <summary>
	/// Number of Catmull-Rom segments inserted between consecutive curve points.
	/// </summary>
	public int curveSegments = 4;
	public MessageBox messageBoxPrefab;
	private MessageBox flatEQMessage;
	private MessageBox autoEQMessage;
	private MessageBox acceptAutoEQMessage;
	private MessageBox errorAutoEQMessage;
	private MessageBox enquireLinkedEQMessage;
	/// <summary>
	/// Throttles draw-mode sends. A pointer down arms sending, and UpdateValues sends all bands
	/// once _drawEQParametersTimeout passes 0.15. Sending is disarmed by the first send that
	/// happens after the pointer is released.
	/// </summary>
	private bool _sendingDrawEQToHW = true;
	private float _drawEQParametersTimeout = 0f;
	/// <summary>
	/// Pointer flags set by the pointer-down and pointer-up handlers and read on each refresh to
	/// drive drags.
	/// </summary>
	private bool _pointerDownOnDrawEQArea = false;
	private bool _pointerDownEQSlider = false;
	private bool _pointerDownLeftQbubble = false;
	private bool _pointerDownRightQbubble = false;
	/// <summary>
	/// These choose which slider set the arrow keys and value listeners act on, and whether the dB
	/// label is shown.
	/// </summary>
	private bool _isEQSelected = false;
	private bool _isPEQSelected = false;
	private bool _isQFilterSelected = false;
	/// <summary>
	/// Screen x positions recorded for drags: where the press started and where the pointer is now.
	/// They stay −1 until the first drag.
	/// </summary>
	private float _movePEQPointerLocationX = -1;
	private float _startPEQPointerLocationX = -1;
	private float _moveQbubblePointerLocationX = -1;
	private float _moveQbubblePointerLocationX_Prev = -1;
	private float _startQbubblePointerLocationX = -1;
	private float _startQbubblePointerLocationXSecondBubble = -1;
	/// <summary>
	/// Focus state of each text field on the previous frame. A true here while the field is now
	/// unfocused means an edit just ended.
	/// </summary>
	private bool QFilterTextWasFocused = false;
    private bool FrequencyInputTextWasFocused = false;
	/// <summary>
	/// Rows are the 233 plotted frequencies. Column 0 holds the switch term, columns 1–10 the PEQ
	/// bands and column 11 the high-pass term. dBToPlot holds the sum of each row.
	/// </summary>
	private double[,] dBCalcResult;
	private double[] dBToPlot;
	/// <summary>
	/// _runAutoEQ keeps processAutoEQ running from Update. _autoEQSamplingRunning marks step 4 so
	/// the countdown does not block sampling there.
	/// </summary>
	private bool _autoEQSamplingRunning = false;
	private bool _runAutoEQ = false;
	private float _autoEQSamplingTime = 0f;
	private float[] _prevEQValues;
	/// <summary>
	/// Per-band sum, and later mean, of the output RTA during sampling. _prevEQValues keeps the
	/// gains from before the run so a refusal can undo it.
	/// </summary>
	private float[] _outputRTAAverage;
	private float _autoEQStateMachineTimeout;
	private int _numRTASamples;
	/// <summary>
	/// Current auto-EQ step, 0 to 8. Each step sets _autoEQStateMachineTimeout, the wait before the
	/// next step runs.
	/// </summary>
	private int _autoEQStateMachine = 0;

	/// <summary>
	/// The layout groups stay off while the panel is hidden, and Initialize turns them back on to
	/// rebuild the slider arrangement.
	/// </summary>
	private void OnDisable()	{
		SlidersContainer.GetComponent<LayoutGroup>().enabled = false;
		PEQSlidersContainer.GetComponent<LayoutGroup> ().enabled = false;
    }

	/// <summary>
	/// Binds the panel to a channel and its EQ state, loads the sliders from the channel's lists
	/// and creates the five message boxes under the root canvas. The flat, auto-EQ and link buttons
	/// rely on these boxes. The error box gets no delegates, so its button only closes it.
	/// </summary>
	public void Initialize(OutputChannel outputChannel, EQObject eqObject) {
		eq = eqObject;
		channel = outputChannel;
		SlidersContainer.GetComponent<LayoutGroup>().enabled = true; // Reconstruct Group
		PEQSlidersContainer.GetComponent<LayoutGroup> ().enabled = true; // Reconstruct Group
		// −1 means no PEQ band is selected. Slot 1 is the first PEQ slot (value index 0), and it
		// is chosen because UpdateQFilterUIElements indexes the Q lists through GetPEQValuesIdx
		// and needs a real slot.
		if (EQObject.eqType == EQObject.equalizerType.eq_10_peq_bands) {
			if (eq.lastPEQSliderUsedIdx == -1) {
				eq.lastPEQSliderUsedIdx = 1;
			}
			UpdateQFilterUIElements ();
		}
		UpdateEQSliders();
		EnableBands();
		flatEQMessage = Instantiate(messageBoxPrefab);
		flatEQMessage.gameObject.transform.SetParent (transform.root, false);
		flatEQMessage.setRightBtnDelegate(yesBtnflatEQMessage);
		autoEQMessage = Instantiate(messageBoxPrefab);
		autoEQMessage.gameObject.transform.SetParent (transform.root, false);
		autoEQMessage.setRightBtnDelegate(yesBtnAutoEQMessage);
		autoEQMessage.setLeftBtnDelegate(noBtnAutoEQMessage);
		acceptAutoEQMessage = Instantiate(messageBoxPrefab);
		acceptAutoEQMessage.gameObject.transform.SetParent (transform.root, false);
		acceptAutoEQMessage.setRightBtnDelegate(yesBtnAcceptAutoEQMessage);
		acceptAutoEQMessage.setLeftBtnDelegate(noBtnAcceptAutoEQMessage);
		errorAutoEQMessage= Instantiate(messageBoxPrefab);
		errorAutoEQMessage.gameObject.transform.SetParent (transform.root, false);
		enquireLinkedEQMessage = Instantiate(messageBoxPrefab);
		enquireLinkedEQMessage.gameObject.transform.SetParent (transform.root, false);
		enquireLinkedEQMessage.setRightBtnDelegate(yesBtnEnquireLinkedEQMessage);
		// Clearing the scroll-bar selection lets Update apply arrow keys to the EQ again.
		if (Persister.instance != null) {
			Persister.instance._isSelectedOutVerticalScrollBar = false;
		}
	}

	/// <summary>
	/// Also stores the output RTA. Auto EQ reads outputRTA.rta.rtaData in step 4, and Maximize
	/// passes it to the popup, so auto EQ needs this overload.
	/// </summary>
	public void Initialize(OutputChannel outputChannel, EQObject eqObject, RTABaseController outputRTA) {
		this.outputRTA = outputRTA;
		Initialize(outputChannel, eqObject);
	}
	/// <summary>
	/// Sets up the parts that don't depend on a channel: the auto-EQ buffers, the line renderer,
	/// the slider lists and all button and slider listeners. The listeners act on whichever channel
	/// and eq are current when they fire.
	/// </summary>
	private void Awake() {
		if (_outputRTAAverage == null) {
			_outputRTAAverage = new float[30];
			_prevEQValues = new float[30];
		}
		lineRend = LinesContainer.gameObject.GetComponent<UILineRenderer>();
		GetSliders();
		GetPEQSliders();
		// Only asks for confirmation. The reset itself runs in yesBtnflatEQMessage.
		flatBtn.onClick.AddListener(() => {
			flatEQMessage.Show(JsonController.GetText(TextID.reset_eq_settings, "Are you sure you'd like to reset the current EQ settings?"), 
			                   JsonController.GetText(TextID.no, "No"), JsonController.GetText(TextID.yes, "Yes"));
		});

		// Turning draw mode on also selects the 30-band set, so the arrow keys and the dB label
		// act on it.
		if (drawEQBtn != null) {
			drawEQBtn.onClick.AddListener (() => {
				eq.drawEQEnabled = !eq.drawEQEnabled;
				if (eq.drawEQEnabled) {
					_isEQSelected = true;
					if (Persister.instance != null) {
						Persister.instance._isSelectedOutVerticalScrollBar = false;
					}
				}
			});
		}
		muteBtn.onClick.AddListener(() => {
			// Link_Off toggles only the left mute and Link_Even only the right; Link_On toggles
			// the left and copies its new state to the right. The DSP always receives both flags.
			if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off)) {
				channel.muteOnLeft = !channel.muteOnLeft;
			} else if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Even)) {
				channel.muteOnRight = !channel.muteOnRight;
			} else if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
				bool muteOn = !channel.muteOnLeft;
				channel.muteOnLeft = muteOn;
				channel.muteOnRight = muteOn;
			}
			Persister.instance.memParamChanged = true;
			SummingModifier.sendOutputMuteToDSP (channel.chNumber, channel.muteOnLeft, channel.muteOnRight);
        });

		bypassBtn.onClick.AddListener(() => {
			channel.EQBypass = !channel.EQBypass;
			Persister.instance.memParamChanged = true;
			sendEQBypassToDSP();
		});

		// yesBtnAutoEQMessage clears this box's delegates to show its wait message, so they are
		// rebound here before each new prompt.
		if (autoEQBtn != null) {
			autoEQBtn.onClick.AddListener(() => {
				eq.autoEQOn = !eq.autoEQOn;
				if (eq.autoEQOn) {
					autoEQMessage.Show(JsonController.GetText(TextID.auto_eq_message, "Optimal results are obtained when:\n- Pink noise is played through the speakers.\n- Output RTA is NOT clipping.\n- RTA shows sufficient level.\nAlso, EQ will be changed to 30-band mode and Linked mode.\n\nWould you like to continue?"), 
					                   JsonController.GetText(TextID.no, "No"), JsonController.GetText(TextID.yes, "Yes"));
					autoEQMessage.setRightBtnDelegate(yesBtnAutoEQMessage);
					autoEQMessage.setLeftBtnDelegate(noBtnAutoEQMessage);
				}
			});
		}
		// EQObject.eqType is static, so switching here changes the mode for every controller. The
		// PEQ selection is defaulted to slot 1 so the Q controls always have a valid band.
		if (bands10Btn != null) {
			bands10Btn.onClick.AddListener(() => {
				EQObject.eqType = EQObject.equalizerType.eq_10_peq_bands;
				UpdateEQSliders();
				EnableBands();
				if (eq.lastPEQSliderUsedIdx == -1) {
					eq.lastPEQSliderUsedIdx = 1;
				}
				EnableQFiltersAndSliders (true);
				sendEQTypeToDSP ((byte)EQObject.equalizerType.eq_10_peq_bands, channel.chNumber);
			});
			// This listener is only registered when bands10Btn exists.
			bands30Btn.onClick.AddListener(() => {
				EQObject.eqType = EQObject.equalizerType.eq_30_bands;
				UpdateEQSliders();
				EnableBands();
				EnableQFiltersAndSliders (false);
				sendEQTypeToDSP ((byte)EQObject.equalizerType.eq_30_bands, channel.chNumber);
			});
		}

		// The single-band commands carry the link state in their last byte. Resending one band
		// (the selected PEQ slot, or EQ band 0) therefore reports the new state to the DSP, after
		// the sliders have been reloaded from that side's lists.
		if (oddEQBtn != null) {
			oddEQBtn.onClick.AddListener (() => {
				channel.EQLinkState = (byte)(OutputChannel.EQLinkStates.Link_Off);
				Persister.instance.memParamChanged = true;
				UpdateEQSliders ();
				if (EQObject.eqType == EQObject.equalizerType.eq_10_peq_bands) {
					sendPEQBandToDSP (eq.lastPEQSliderUsedIdx, false);
				} else {
					sendEQBandToDSP (0, false);
				}
			});

			// Builds the channel pair for the prompt. The general rule maps chNumber 0 to channels
			// 1 and 2. If the channel is already linked, the click does nothing.
			linkEQBtn.onClick.AddListener (() => {
				int odd;
				int even;
				if (Persister.instance.currentDeviceIndex == StaticVars.DEVICE_DM_608 && channel.chNumber == 3) {
					odd = 7;
					even = 8;
				} else {
					odd = 2 * channel.chNumber + 1;
					even = 2 * channel.chNumber + 2;
				}
				// The prompt names the side currently shown, which is the side
				// yesBtnEnquireLinkedEQMessage copies from.
				if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off)) {
					enquireLinkedEQMessage.Show(JsonController.GetText(TextID.copy_settings_odd_channel, "Would you like to copy settings from the channel ") + odd + "? " + JsonController.GetText(TextID.copy_settings_channel_additional_message, "Also the lowest output level will be assigned to the stereo level.")
					                   , JsonController.GetText(TextID.no, "No"), JsonController.GetText(TextID.yes, "Yes"));
				} else if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Even)) {
					enquireLinkedEQMessage.Show(JsonController.GetText(TextID.copy_settings_odd_channel, "Would you like to copy settings from the channel ") + even + "? " + JsonController.GetText(TextID.copy_settings_channel_additional_message, "Also the lowest output level will be assigned to the stereo level.")
						, JsonController.GetText(TextID.no, "No"), JsonController.GetText(TextID.yes, "Yes"));
				}
			});

			evenEQBtn.onClick.AddListener (() => {
				channel.EQLinkState = (byte)(OutputChannel.EQLinkStates.Link_Even);
				Persister.instance.memParamChanged = true;
				UpdateEQSliders ();
				if (EQObject.eqType == EQObject.equalizerType.eq_10_peq_bands) {
					sendPEQBandToDSP (eq.lastPEQSliderUsedIdx, false);
				} else {
					sendEQBandToDSP (0, false);
				}
			});
		}
        
		// Each PEQ slider's change applies the firing slider's value to the selected band
		// (eq.lastPEQSliderUsedIdx), but only while a PEQ slider is selected.
		foreach (Transform t in PEQSlidersContainer) {
			Slider PEQslider = t.GetComponentInChildren<Slider>();
			if (PEQslider != null) {
				PEQslider.onValueChanged.AddListener((float value) => { 
					if (_isPEQSelected) {
						if (eq.lastPEQSliderUsedIdx != -1 && !channel.EQBypass) {
							int tempBand = eq.lastPEQSliderUsedIdx;
							// Rounds to the nearest 0.5 dB, with ties away from zero. For example,
							// 3.74 gives 7.48, which rounds to 7, so 3.5; 3.75 gives 7.5, which
							// rounds to 8, so 4.0.
							float newValue = (float)(Math.Round(PEQslider.value * 2, MidpointRounding.AwayFromZero) / 2);
							if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off) ||
								channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
								if (newValue > 12.0f) {
									newValue = 12.0f;
								}
								channel.PEQValuesLeft [GetPEQValuesIdx (tempBand)] = newValue;
							}
							else {
								if (newValue > 12.0f) {
									newValue = 12.0f;
								}
								channel.PEQValuesRight [GetPEQValuesIdx (tempBand)] = newValue;
							}
							// Writing back the rounded value fires this listener again with a
							// value that no longer changes. SliderChanged then records the band
							// and sends it to the DSP.
							PEQsliders [tempBand].value = newValue;
							SliderChanged (tempBand, true);
						}
					}
				});
			}
		}

		// Same flow for the 30-band sliders. Draw mode is excluded because there UpdateValues
		// sends all bands together in throttled batches.
		foreach (Transform t in SlidersContainer) {
			Slider slider = t.GetComponentInChildren<Slider>();
			if (slider != null) {
				slider.onValueChanged.AddListener((float value) => { 
					if (_isEQSelected) {
						if (eq.lastSliderUsedIdx != -1 && !channel.EQBypass && !eq.drawEQEnabled) {	
							int tempBand = eq.lastSliderUsedIdx;
							float newValue = (float)(Math.Round(slider.value * 2, MidpointRounding.AwayFromZero) / 2);
							if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off) ||
								channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
								if (newValue > 12.0f) {
									newValue = 12.0f;
								}
								channel.EQValuesLeft [tempBand] = newValue;
							}
							else {
								if (newValue > 12.0f) {
									newValue = 12.0f;
								}
								channel.EQValuesRight [tempBand] = newValue;
							}
							sliders [tempBand].value = newValue;
							SliderChanged (tempBand, false);
						}
					}
				});
			}
		}
		if (tapToExpand != null) {
			tapToExpand.text = JsonController.GetText(TextID.tap_to_expand, "Tap to expand"); 
		}
		if (dB_Text != null) {
			dB_Text.gameObject.SetActive (false);
		}
    }

    /// <summary>
    /// Each frame: arrow-key edits, a throttled refresh, the draw area, auto EQ, button colours and
    /// text-field commits, in that order.
    /// </summary>
    private void Update() {
		if (channel == null || eq == null) {
			return;
		}
		// While the output view's vertical scroll bar holds the selection, arrow keys go to it
		// instead of the EQ.
		bool _isSelectedOutVerticalScrollBar = false;
		if (Persister.instance != null) {
			_isSelectedOutVerticalScrollBar = Persister.instance._isSelectedOutVerticalScrollBar;
		}
		if (_isEQSelected && !_isSelectedOutVerticalScrollBar && eq.lastSliderUsedIdx != -1) {
			float newValue = 0;
			// Up and Down step the selected band by 0.5 dB within ±12 dB on the side the link
			// state selects. Setting the slider fires its listener, which sends the band to the
			// DSP.
			if (Input.GetKeyDown (KeyCode.UpArrow)) {
				int EQBand = eq.lastSliderUsedIdx;
				if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off) ||
						channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
					newValue = channel.EQValuesLeft [EQBand];
					newValue += 0.5f;
					if (newValue > 12.0f) {
						newValue = 12.0f;
					}
					channel.EQValuesLeft [EQBand] = newValue;
				} else {
					newValue = channel.EQValuesRight [EQBand];
					newValue += 0.5f;
					if (newValue > 12.0f) {
						newValue = 12.0f;
					}
					channel.EQValuesRight [EQBand] = newValue;
				}
				sliders [EQBand].value = newValue;
			} else if (Input.GetKeyDown (KeyCode.DownArrow)) {
				int EQBand = eq.lastSliderUsedIdx;
				if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off) ||
					channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
					newValue = channel.EQValuesLeft [EQBand];
					newValue -= 0.5f;
					if (newValue < -12.0f) {
						newValue = -12.0f;
					}
					channel.EQValuesLeft [EQBand] = newValue;
				} else {
					newValue = channel.EQValuesRight [EQBand];
					newValue -= 0.5f;
					if (newValue < -12.0f) {
						newValue = -12.0f;
					}
					channel.EQValuesRight [EQBand] = newValue;
				}
				sliders [EQBand].value = newValue;
			}
		}
		// Same ±0.5 dB keyboard stepping for the selected PEQ band. It is skipped while either
		// drag is in progress.
		if (_isPEQSelected && !_movingPEQSlider && !_movingQbubble && !_isSelectedOutVerticalScrollBar) {
			float newValue = 0;
			if (Input.GetKeyDown (KeyCode.UpArrow)) {
				int PEQBand = eq.lastPEQSliderUsedIdx;
				if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off) ||
					channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
					newValue = channel.PEQValuesLeft [GetPEQValuesIdx (PEQBand)];
					newValue += 0.5f;
					if (newValue > 12.0f) {
						newValue = 12.0f;
					}
					channel.PEQValuesLeft [GetPEQValuesIdx (PEQBand)] = newValue;
				} else {
					newValue = channel.PEQValuesRight [GetPEQValuesIdx (PEQBand)];
					newValue += 0.5f;
					if (newValue > 12.0f) {
						newValue = 12.0f;
					}
					channel.PEQValuesRight [GetPEQValuesIdx (PEQBand)] = newValue;
				}
				PEQsliders [PEQBand].value = newValue;
			} else if (Input.GetKeyDown (KeyCode.DownArrow)) {
				int PEQBand = eq.lastPEQSliderUsedIdx;
				if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off) ||
					channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
					newValue = channel.PEQValuesLeft [GetPEQValuesIdx (PEQBand)];
					newValue -= 0.5f;
					if (newValue < -12.0f) {
						newValue = -12.0f;
					}
					channel.PEQValuesLeft [GetPEQValuesIdx (PEQBand)] = newValue;
				} else {
					newValue = channel.PEQValuesRight [GetPEQValuesIdx (PEQBand)];
					newValue -= 0.5f;
					if (newValue < -12.0f) {
						newValue = -12.0f;
					}
					channel.PEQValuesRight [GetPEQValuesIdx (PEQBand)] = newValue;
				}
				PEQsliders [PEQBand].value = newValue;
			}
		}
		// Left and Right arrows change Q by 0.5 within 0.25–30 for the selected bubble. An even
		// lastQFilterSliderUsedIdx means the left bubble, where Right subtracts and Left adds. An
		// odd index means the right bubble, where the directions are reversed.
		if (_isQFilterSelected) {
			if (eq.lastQFilterSliderUsedIdx != -1 && !_movingPEQSlider) {
				float newValue = 0.0f;
				int qFilterSliderIdx = eq.lastQFilterSliderUsedIdx;
				if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off) ||
					channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
					newValue = channel.QValuesLeft [GetPEQValuesIdx (eq.lastPEQSliderUsedIdx)];
				} else {
					newValue = channel.QValuesRight [GetPEQValuesIdx (eq.lastPEQSliderUsedIdx)];
				}
				if (Input.GetKeyDown (KeyCode.RightArrow)) {
					bool isLeftBubble;
					if ((qFilterSliderIdx % 2) == 0) { // Left QBubble
						isLeftBubble = true;
						newValue -= 0.5f;
						if (newValue < 0.25f) {
							newValue = 0.25f;
						}
					} else { // Right QBubble
						isLeftBubble = false;
						newValue += 0.5f;
						if (newValue > 30f) {
							newValue = 30f;
						}
					}
					if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off) ||
						channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
						channel.QValuesLeft [GetPEQValuesIdx (eq.lastPEQSliderUsedIdx)] = newValue;
					}
					else {
						channel.QValuesRight [GetPEQValuesIdx (eq.lastPEQSliderUsedIdx)] = newValue;
					}
					if (isLeftBubble) {
						if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off) ||
							channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
							channel.QValuesLeft [GetPEQValuesIdx (eq.lastPEQSliderUsedIdx)] = newValue;
						}
						else {
							channel.QValuesRight [GetPEQValuesIdx (eq.lastPEQSliderUsedIdx)] = newValue;
						}
					} else {
						if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off) ||
							channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
							channel.QValuesLeft [GetPEQValuesIdx (eq.lastPEQSliderUsedIdx)] = newValue;
						}
						else {
							channel.QValuesRight [GetPEQValuesIdx (eq.lastPEQSliderUsedIdx)] = newValue;
						}
					}
				} else if (Input.GetKeyDown (KeyCode.LeftArrow)) {
					bool isLeftBubble;
					if ((qFilterSliderIdx % 2) == 0) { // Left QBubble
						isLeftBubble = true;
						newValue += 0.5f;
						if (newValue > 30f) {
							newValue = 30f;
						}
					} else { // Right QBubble
						isLeftBubble = false;
						newValue -= 0.5f;
						if (newValue < 0.25f) {
							newValue = 0.25f;
						}
					}
					if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off) ||
						channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
						channel.QValuesLeft [GetPEQValuesIdx (eq.lastPEQSliderUsedIdx)] = newValue;
					}
					else {
						channel.QValuesRight [GetPEQValuesIdx (eq.lastPEQSliderUsedIdx)] = newValue;
					}
					if (isLeftBubble) {
						if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off) ||
							channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
							channel.QValuesLeft [GetPEQValuesIdx (eq.lastPEQSliderUsedIdx)] = newValue;
						}
						else {
							channel.QValuesRight [GetPEQValuesIdx (eq.lastPEQSliderUsedIdx)] = newValue;
						}
					} else {
						if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off) ||
							channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
							channel.QValuesLeft [GetPEQValuesIdx (eq.lastPEQSliderUsedIdx)] = newValue;
						}
						else {
							channel.QValuesRight [GetPEQValuesIdx (eq.lastPEQSliderUsedIdx)] = newValue;
						}
					}
				}
			}
		}
		// Subtracting the period instead of zeroing keeps roughly one refresh per
		// slidersUpdateTime. At 60 fps with 0.05 s, that is one refresh every three or four
		// frames.
		timer += Time.deltaTime;
		if (timer > slidersUpdateTime) {
			// Handle scaling needs measured handle rects, so it runs once at the first refresh.
			if (!handlersResized) {
				ResizeSlidersHandlers();
				handlersResized = true;
			}
			// While a press is held in PEQ mode, the selected slider or the pressed Q bubble
			// follows the pointer. The new frequency or Q is only computed on release.
			if (EQObject.eqType == EQObject.equalizerType.eq_10_peq_bands) {
				if (eq.drawEQEnabled == false && !channel.EQBypass) {
					if (_pointerDownEQSlider) {
						UpdatePEQFrequency ();
					}
					if (_pointerDownLeftQbubble) {
						UpdateQfactor (true);
					}
					if (_pointerDownRightQbubble) {
						UpdateQfactor (false);
					}
				}
				// Outside a drag, PEQ sliders snap back to their stored frequencies. During a drag
				// this is skipped so the dragged slider stays under the pointer.
				if (!_movingPEQSlider && !_movingQbubble) {
					EnableQFiltersAndSliders (true);
					setPEQFrequencySliderPosition ();

				}
			} else {
				EnableQFiltersAndSliders (false);
			}
			if (!_movingPEQSlider && !_movingQbubble) {
				UpdateCurve ();
			}
			// Copies slider values into the channel lists, moves the dB label and runs the
			// draw-mode send throttle.
			UpdateValues();
			// Enable or disable the sliders
			if (!_movingPEQSlider && !_movingQbubble) {
				EnableBands();
			}
			timer -= slidersUpdateTime;

		}
		// Move sliders while drawing EQ mode is ON
		if (EQObject.eqType != EQObject.equalizerType.eq_10_peq_bands) {
			if (_pointerDownOnDrawEQArea && DrawEQArea != null) {
				double newValue;
				Vector3 relativeMousePos;
				double height = DrawEQArea.GetComponent<RectTransform> ().rect.height;
				double mouseX = Input.mousePosition.x;
				// Vertical offset of the pointer from the draw area's position.
				relativeMousePos.y = Input.mousePosition.y - DrawEQArea.transform.position.y;
				float barWidth = DrawEQArea.GetComponent<RectTransform> ().rect.width / 30;
				int sliderBand = 0;
				if (EQObject.eqType == EQObject.equalizerType.eq_10_peq_bands) {
					sliderBand = 1;
				}
				foreach (Slider slider in SlidersContainer.GetComponentsInChildren<Slider>()) {
					float leftLimit = slider.transform.position.x;
					float rightLimit = slider.transform.position.x + barWidth;
					if (mouseX > leftLimit && mouseX < rightLimit && IsBandEnabled(sliderBand)) {
						// Twice the offset as a fraction of the height, times 12 dB. For example,
						// a quarter of the height above the reference gives 12 × 2 × 0.25 = 6 dB.
						newValue = 12 * (2 * relativeMousePos.y / height);
						sliders [sliderBand].value = (float)newValue;
					}
					if (EQObject.eqType == EQObject.equalizerType.eq_10_peq_bands) {
						sliderBand += 3;
					} else {
						sliderBand++;
					}
				}
			}
		}
		if (EQObject.eqType != EQObject.equalizerType.eq_10_peq_bands) {
			if (DrawEQArea != null) {
				if (eq.drawEQEnabled == true) {
					DrawEQArea.gameObject.SetActive (true);
				} else {
					DrawEQArea.gameObject.SetActive (false);
				}
			}
		}
		// The auto-EQ button and its state machine only run in 30-band mode while the hardware
		// answers. If the hardware stops answering, a running sequence pauses where it is.
		if (EQObject.eqType != EQObject.equalizerType.eq_10_peq_bands) {
			if (autoEQBtn != null) {
				if (Persister.instance.hardwareIsAlive) {
					autoEQBtn.gameObject.SetActive (true);
					if (_runAutoEQ) {
						processAutoEQ ();
					}
				} else {
					autoEQBtn.gameObject.SetActive (false);
				}
				if (eq.autoEQOn == true) {
					autoEQBtn.image.color = StaticVars.UI_BLUE;
				} else {
					autoEQBtn.image.color = Color.black;
				}
			}
		}

		// Button colours are refreshed here, but not during drags.
		if (!_movingPEQSlider && !_movingQbubble) {
			if (drawEQBtn != null) {
				if (eq.drawEQEnabled == true) {
					drawEQBtn.image.color = StaticVars.UI_BLUE;
				} else {
					drawEQBtn.image.color = Color.black;
				}
			}
			if (channel.EQBypass == true) {
				bypassBtn.image.color = StaticVars.UI_BLUE;
			} else {
				bypassBtn.image.color = Color.black;
			}

			if (bands10Btn != null) {
				if (EQObject.eqType == EQObject.equalizerType.eq_10_peq_bands) {
					bands10Btn.image.color = StaticVars.UI_BLUE;
				} else {
					bands10Btn.image.color = Color.black;
				}
				if (EQObject.eqType == EQObject.equalizerType.eq_30_bands) {
					bands30Btn.image.color = StaticVars.UI_BLUE;
				} else {
					bands30Btn.image.color = Color.black;
				}
			}
		}
		// Odd, link and even buttons are shown only for stereo channels. For chNumber 0 they read
		// "1", "1-2" and "2", and the active link state is highlighted.
		if (oddEQBtn != null && !_movingPEQSlider && !_movingQbubble) {
			if (!channel.isChMono) {
				oddEQBtn.gameObject.SetActive (true);
				linkEQBtn.gameObject.SetActive (true);
				evenEQBtn.gameObject.SetActive (true);
				oddEQBtn.GetComponentInChildren<Text> ().text = (2 * channel.chNumber + 1).ToString ();
				linkEQBtn.GetComponentInChildren<Text> ().text = (2 * channel.chNumber + 1).ToString () + "-" + (2 * channel.chNumber + 2).ToString ();
				evenEQBtn.GetComponentInChildren<Text> ().text = (2 * channel.chNumber + 2).ToString ();
				if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off)) {
					oddEQBtn.image.color = StaticVars.UI_BLUE;
				} else {
					oddEQBtn.image.color = Color.black;
				}
				if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
					linkEQBtn.image.color = StaticVars.UI_BLUE;
				} else {
					linkEQBtn.image.color = Color.black;
				}
				if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Even)) {
					evenEQBtn.image.color = StaticVars.UI_BLUE;
				} else {
					evenEQBtn.image.color = Color.black;
				}
			} else {
				oddEQBtn.gameObject.SetActive (false);
				linkEQBtn.gameObject.SetActive (false);
				evenEQBtn.gameObject.SetActive (false);
			}
		}
		// Mute status
		if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off)) {
			if (channel.muteOnLeft == true) {
				muteBtn.image.color = StaticVars.UI_BLUE;
			} else {
                muteBtn.image.color = Color.black;
            }
		} else if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Even)) {
			if (channel.muteOnRight == true) {
				muteBtn.image.color = StaticVars.UI_BLUE;
			} else {
				muteBtn.image.color = Color.black;
			}
		} else if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
			if (channel.muteOnLeft == true) {
				muteBtn.image.color = StaticVars.UI_BLUE;
			} else {
				muteBtn.image.color = Color.black;
			}
		}
		// Frequency input texts
		if (!_movingPEQSlider && !_movingQbubble) {
			try {
				if (!QFilterText.isFocused && QFilterTextWasFocused) { // Q factor input text
					// Parse uses the current culture; a "Q" left from the displayed "2.87Q" form is
					// dropped first. Other text throws, is caught below and logged, and the stored
					// value is left as it was.
					float filter = float.Parse(QFilterText.text.Replace("Q", ""));
					// Out-of-range Q is clamped rather than rejected. For example, 45 becomes 30
					// and 0.1 becomes 0.25.
					if (filter < 0.25f) {
						filter = 0.25f;
					} else if (filter > 30f) {
						filter = 30f;
					}
					if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off) ||
						channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
						channel.QValuesLeft [GetPEQValuesIdx (eq.lastPEQSliderUsedIdx)] = filter;
					}
					else {
						channel.QValuesRight [GetPEQValuesIdx (eq.lastPEQSliderUsedIdx)] = filter;
					}
					this.UpdateQFilterUIElements ();
					this.sendQFilterToDSP (eq.lastPEQSliderUsedIdx, false);
				} 
				if (!FrequencyInputText.isFocused && FrequencyInputTextWasFocused) { //Frequency input text
					// A unit left from the displayed "1.0kHz" or "800.0Hz" forms is read as such.
					string freqText = FrequencyInputText.text;
					// Parsing examples: "1.5kHz" gives 1500 and "800Hz" or a bare "800" gives 800.
					// Text with another unit throws and is caught below.
					float freq = freqText.EndsWith("kHz") ? float.Parse(freqText.Replace("kHz", "")) * 1000 : float.Parse(freqText.Replace("Hz", ""));
					if (freq < 25f) {
						freq = 25f;
					} else if (freq > 20000f) {
						freq = 20000f;
					}
					if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off) ||
						channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
						channel.PEQFrequencyLeft [GetPEQValuesIdx (eq.lastPEQSliderUsedIdx)] = freq;
					}
					else {
						channel.PEQFrequencyRight [GetPEQValuesIdx (eq.lastPEQSliderUsedIdx)] = freq;
					}
					// Rewrites the field in the display form, which Parse above reads back. For
					// example, 1500 becomes "1.5kHz" and 800 becomes "800.0Hz".
					string text;
					if (freq >= 1000) {
						freq /= 1000;
						text = freq.ToString ("0.0") + "kHz";
					} else {
						text = freq.ToString ("0.0") + "Hz";
					}
					FrequencyInputText.text = text;
					this.sendPEQFreqToDSP (eq.lastPEQSliderUsedIdx);
				}
			} catch (Exception e) {
				Debug.Log (e.Message);
			}
		}
		// These are updated after the commit checks so the frame that loses focus still sees true.
		// The update happens only in the Output view or the expanded popup, so commits are
		// detected only there.
		if (ViewSelectorPanel.currentView == ViewSelectorPanel.ActiveView.Output || isEQExpandedPopup) {
			QFilterTextWasFocused = QFilterText.isFocused;
			FrequencyInputTextWasFocused = FrequencyInputText.isFocused;
		}
	}

	/// <summary>
	/// Resets the shown side (or both sides when linked) to flat. All 30 graphic gains are zeroed,
	/// and in PEQ mode each PEQ band also gets its ISOPEQBands frequency, Q 2.87 and 0 dB. The flat
	/// command is sent only while the hardware answers, but local values are reset either way.
	/// </summary>
	private void yesBtnflatEQMessage() {
		if (Persister.instance.hardwareIsAlive) {
			Persister.instance.memParamChanged = true;
			MemoriesModifier.avoid_memParamChanged_SetTrue (0.750f, false);
			sendSetEQFlatToDSP ();
		}
		if (channel != null) {
			// Both slider lists must hold at least 30 entries.
			for (int i = 0; i < 30; i++) {
				sliders [i].value = 0;
				PEQsliders [i].value = 0;
				if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off)) {
					channel.EQValuesLeft [i] = 0;
				} else if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Even)) {
					channel.EQValuesRight [i] = 0;
				} else if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
					channel.EQValuesLeft [i] = 0;
					channel.EQValuesRight [i] = 0;
				}
			}
			if (EQObject.eqType == EQObject.equalizerType.eq_10_peq_bands) {
				// ISOPEQBands has 10 entries, so this loop relies on PEQ_PARAMS being at most 10.
				for (int i = 0; i < StaticVars.PEQ_PARAMS; i++) {
					if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off)) {
						channel.PEQFrequencyLeft [i] = (float)ISOPEQBands [i];
						channel.QValuesLeft [i] = 2.87f;
						channel.PEQValuesLeft [i] = 0f;
					} else if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Even)) {
						channel.PEQFrequencyRight [i] = (float)ISOPEQBands [i];
						channel.QValuesRight [i] = 2.87f;
						channel.PEQValuesRight [i] = 0f;
					} else if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
						channel.PEQFrequencyLeft [i] = (float)ISOPEQBands [i];
						channel.PEQFrequencyRight [i] = (float)ISOPEQBands [i];
						channel.QValuesLeft [i] = 2.87f;
						channel.QValuesRight [i] = 2.87f;
						channel.PEQValuesLeft [i] = 0f;
						channel.PEQValuesRight [i] = 0f;
					}
				}
			}
		}
	}

	/// <summary>
	/// Accepting keeps the new gains. The prompt's delegates are restored for the next run because
	/// the wait message had cleared them.
	/// </summary>
	private void yesBtnAcceptAutoEQMessage() {
		// Back to initial message
		autoEQMessage.setRightBtnDelegate(yesBtnAutoEQMessage);
		autoEQMessage.setLeftBtnDelegate(noBtnAutoEQMessage);
	}

	/// <summary>
	/// Refusing restores the gains captured when the run started. They are written to both sides
	/// because the run forced Link_On, then sent and reloaded into the sliders.
	/// </summary>
	private void noBtnAcceptAutoEQMessage() {
		// Back to initial message
		autoEQMessage.setRightBtnDelegate(yesBtnAutoEQMessage);
		autoEQMessage.setLeftBtnDelegate(noBtnAutoEQMessage);
		for (int i = 0; i < StaticVars.EQ_PARAMS_IN_PRESET; i++) {
			channel.EQValuesLeft [i] = _prevEQValues [i];
			channel.EQValuesRight [i] = _prevEQValues [i];
		}
		sendEQAllBandsToDSP (false);
		MemoriesModifier.avoid_memParamChanged_SetTrue (0.750f, false);
		UpdateEQSliders ();
	}

	/// <summary>
	/// Copies everything from the shown side to the other: graphic and PEQ gains, PEQ frequencies,
	/// Q and mute. It then sets both output levels to the lower one (for example, −3 and −6 both
	/// become −6), switches to Link_On and sends the result.
	/// </summary>
	private void yesBtnEnquireLinkedEQMessage() {
		Persister.instance.memParamChanged = true;
		if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off)) {
			for (int i = 0; i < StaticVars.EQ_PARAMS_IN_PRESET; i++) {
				channel.EQValuesRight [i] = channel.EQValuesLeft [i];
			}
			for (int i = 0; i < StaticVars.PEQ_PARAMS; i++) {
				channel.PEQValuesRight[i] = channel.PEQValuesLeft[i];
				channel.PEQFrequencyRight[i] = channel.PEQFrequencyLeft[i];
				channel.QValuesRight[i] = channel.QValuesLeft[i];
				this.UpdateQFilterUIElements();
			}
			channel.muteOnRight = channel.muteOnLeft;
		} else if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Even)) {
			for (int i = 0; i < StaticVars.EQ_PARAMS_IN_PRESET; i++) {
				channel.EQValuesLeft [i] = channel.EQValuesRight [i];
			}
			for (int i = 0; i < StaticVars.PEQ_PARAMS; i++) {
				channel.PEQValuesLeft[i] = channel.PEQValuesRight[i];
				channel.PEQFrequencyLeft[i] = channel.PEQFrequencyRight[i];
				channel.QValuesLeft[i] = channel.QValuesRight[i];
				this.UpdateQFilterUIElements();
			}
			channel.muteOnLeft = channel.muteOnRight;
		}
		// Assign the lowest level to the output channel
		if (channel.levelLeft > channel.levelRight) {
			channel.levelLeft = channel.levelRight;
		} else if (channel.levelRight > channel.levelLeft) {
			channel.levelRight = channel.levelLeft;
		}
		SummingModifier.updateLevelSliders = true;
		// Do the linking
		channel.EQLinkState = (byte)(OutputChannel.EQLinkStates.Link_On);
		UpdateEQSliders();
		// Send Channel's DATA to the 2 DSPs
		StartCoroutine("sendEQLinkedDataToDSPs");
	}

	/// <summary>
	/// Sends level, mute, graphic gains and PEQ gains in that order, each followed by a 0.2 s wait,
	/// so the sequence takes 0.8 s. All four read the Left lists with Link_On.
	/// </summary>
	IEnumerator sendEQLinkedDataToDSPs() {
		for (int i = 0; i < 4; i++) {
			if (i == 0) {
				SummingModifier.sendOutputLevelToDSPs(channel.chNumber, channel.levelLeft, channel.levelRight, false);
			} else if (i == 1) {
				SummingModifier.sendOutputMuteToDSP(channel.chNumber, channel.muteOnLeft, channel.muteOnRight);
			} else if (i == 2) {
				sendEQAllBandsToDSP(channel.chNumber, channel.EQValuesLeft, (byte)OutputChannel.EQLinkStates.Link_On, false);
			} else if (i == 3) {
				sendPEQAllBandsToDSP(channel.chNumber, channel.PEQValuesLeft, (byte)OutputChannel.EQLinkStates.Link_On, false);
			}
			yield return new WaitForSeconds (0.2f);
		}
	}

	/// <summary>
	/// Starts a run: resets the counters, zeroes the RTA sums and stores the left gains for a
	/// possible undo. The wait message has no delegates and empty button labels.
	/// </summary>
	private void yesBtnAutoEQMessage() {
		_runAutoEQ = true;
		_autoEQSamplingTime = 0;
		_autoEQStateMachine = 0;
		_numRTASamples = 0;
		_autoEQStateMachineTimeout = 0f;
		for (int i=0; i<30; i++) {
			_outputRTAAverage [i] = 0f;
			_prevEQValues [i] = channel.EQValuesLeft [i];
		}
		autoEQMessage.setRightBtnDelegate(null);
		autoEQMessage.setLeftBtnDelegate(null);
		autoEQMessage.Show(JsonController.GetText(TextID.dont_close_app, "Please wait and don't close the app..."),
			"", "");
	}

	/// <summary>
	/// Declining turns the auto-EQ toggle back off.
	/// </summary>
	private void noBtnAutoEQMessage() {
		eq.autoEQOn = false;
	}

	/// <summary>
	/// Called each frame while _runAutoEQ is set. Steps: 0 bypass AccuBass, 1 force 30 bands, 2
	/// force Link_On and resend gains, 3 set the RTA time constant, 4 sample, 5 send new gains, 6
	/// restore the RTA response time, 7 restore AccuBass, 8 ask the user to accept. The waits
	/// between steps add up to about 10.6 s plus the 2 s of sampling.
	/// </summary>
	private void processAutoEQ() {
		// While a wait is pending, the countdown runs and the step is skipped. Step 4 is exempt
		// because _autoEQSamplingRunning keeps it sampling every frame.
		if (_autoEQStateMachineTimeout > 0f && !_autoEQSamplingRunning) {
			_autoEQStateMachineTimeout -= Time.deltaTime;
			return;
		}

		switch (_autoEQStateMachine) {
		case 0:
			// AccuBass is touched only if it was not already bypassed, so step 7 restores only
			// what this step changed.
			if (!channel.accubassBypassOn) {
				AccuBassModifier.sendAccubassBypassToDSPs (channel.chNumber, true);
			}
			_autoEQStateMachineTimeout = 1f;
			_autoEQStateMachine++;
			break;
		case 1:
			sendEQTypeToDSP ((byte)EQObject.equalizerType.eq_30_bands, channel.chNumber);
			EQObject.eqType = EQObject.equalizerType.eq_30_bands;
			EnableBands ();
			_autoEQStateMachineTimeout = 2f;
			_autoEQStateMachine++;
			break;
		case 2:
			channel.EQLinkState = (byte)(OutputChannel.EQLinkStates.Link_On);
			sendEQAllBandsToDSP (false);
			StartCoroutine ("sendPEQAllBandsGainToDSPs");
			_autoEQStateMachineTimeout = 2f;
			_autoEQStateMachine++;
			break;
		case 3:
			RTABaseController.sendRTA_RMS_TC_ToDSPs (10, true);
			_autoEQStateMachineTimeout = 0.5f;
			_autoEQStateMachine++;
			break;
		// Adds one RTA frame per Update to each band's sum. Once more than 2 s have passed, the
		// sums become means.
		case 4:
			_autoEQSamplingRunning = true;
			_autoEQSamplingTime += Time.deltaTime;
			_numRTASamples++;
			for (int i=0; i<30; i++) {
				_outputRTAAverage [i] += outputRTA.rta.rtaData [i];
			}
			if (_autoEQSamplingTime > 2f) {
				bool exitAutoEQ = false;
				double avgOutputRTA = 0;
				int numSamplesInBW = 0;
				for (int i=0; i<30; i++) {
					_outputRTAAverage[i] /= _numRTASamples;
					int idx = 2 * i;
					// The reference level is the mean over the bands whose centre lies within the
					// crossover range.
					if (ISOBands [idx] >= channel.xoverLowFreq && ISOBands [idx] <= channel.xoverHighFreq) {
						avgOutputRTA += _outputRTAAverage [i];
						numSamplesInBW++;
					}
				}
				if (numSamplesInBW != 0) {
					avgOutputRTA /= numSamplesInBW;
				} else {
					autoEQMessage.Hide();
					errorAutoEQMessage.Show(JsonController.GetText(TextID.no_eq_bands_included, "No EQ bands are included within the XOver freqs.\nPlease change the XOver freqs and try again."),
						"", JsonController.GetText(TextID.ok, "OK"));
					exitAutoEQ = true;
					_autoEQStateMachine = 0;
					eq.autoEQOn = false;
					_runAutoEQ = false;
					_autoEQStateMachineTimeout = 1f;
				}
				if (!exitAutoEQ) {
					for (int i = 0; i < 30; i++) {
						float newGain = 0f; 
						if (avgOutputRTA != 0) {
							if (_outputRTAAverage [i] != 0) {
								// The correction is 20·log10(reference ÷ band). A band at half the
								// reference gains about +6.02 dB, and one at double loses about
								// 6.02 dB. A band with a zero mean gets no change.
								newGain = (float)(20 * Math.Log10 (avgOutputRTA / _outputRTAAverage [i]));
							} else {
								newGain = 0f;
							}
						} else {
							autoEQMessage.Hide();
							errorAutoEQMessage.Show(JsonController.GetText(TextID.no_eq_bands_included, "There was an error while calculating the Auto EQ values.\n\nPlease check there is audio signal at the input and that pink noise is playing.\n\n" +
								"Auto EQ process aborted!"), "", JsonController.GetText(TextID.ok, "OK"));
							exitAutoEQ = true;
						}
						if (!exitAutoEQ) {
							int idx = 2 * i;
							float BWfactor = 1.4f;
							// A correction is applied only if the band's whole span, from centre ÷
							// 1.4 to centre × 1.4, lies within the crossover. With a 100–10000 Hz
							// crossover, the 125 Hz band (89 Hz low edge) is skipped, 160 Hz (114
							// Hz) is corrected, 6300 Hz (8820 Hz high edge) is corrected and 8000
							// Hz (11200 Hz) is skipped.
							if (ISOBands [idx] / BWfactor >= channel.xoverLowFreq && ISOBands [idx] * BWfactor <= channel.xoverHighFreq) {
								channel.EQValuesLeft [i] +=  newGain;
								channel.EQValuesRight [i] +=  newGain;
							} else {
								Debug.Log ("Out of freq. >> " + ISOBands[idx]);
							}
							// The result is added to the existing gain and clamped to ±12 dB using
							// the left value, and the clamped value is written to both sides.
							if (channel.EQValuesLeft [i] > 12.0f) {
								channel.EQValuesLeft [i] = 12.0f;
								channel.EQValuesRight [i] = 12.0f;
							} else if (channel.EQValuesLeft [i] < -12.0f) {
								channel.EQValuesLeft [i] = -12.0f;
								channel.EQValuesRight [i] = -12.0f;
							}
							MemoriesModifier.avoid_memParamChanged_SetTrue (0.750f, false);
							UpdateEQSliders ();
						}
					}
				}
				if (!exitAutoEQ) {
					_autoEQSamplingRunning = false;
					_autoEQSamplingTime = 0;
					_autoEQStateMachineTimeout = 1f;
					_autoEQStateMachine++;
				} else {
					// An aborted run ends sampling and undoes steps 3 and 0 as steps 6 and 7 do.
					eq.autoEQOn = false;
					_runAutoEQ = false;
					_autoEQSamplingRunning = false;
					RTABaseController.sendRTAResponseTimeToHardware (true);
					if (!channel.accubassBypassOn) {
						AccuBassModifier.sendAccubassBypassToDSPs (channel.chNumber, false);
					}
				}
			}
			break;
		case 5:
			sendEQAllBandsToDSP (false);
			StartCoroutine ("sendPEQAllBandsGainToDSPs");
			_autoEQStateMachineTimeout = 2.5f;
			_autoEQStateMachine++;
			break;
		case 6:
			RTABaseController.sendRTAResponseTimeToHardware (true);
			_autoEQStateMachineTimeout = 0.5f;
			_autoEQStateMachine++;
			break;
		case 7:
			if (!channel.accubassBypassOn) {
				AccuBassModifier.sendAccubassBypassToDSPs (channel.chNumber, false);
			}
			_autoEQStateMachineTimeout = 0.1f;
			_autoEQStateMachine++;
			break;
		case 8:
			eq.autoEQOn = false;
			autoEQMessage.Hide ();
			_runAutoEQ = false;
			acceptAutoEQMessage.Show (JsonController.GetText (TextID.accept_eq_settings, "Do you accept the new EQ settings?"), 
				JsonController.GetText (TextID.no, "No"), JsonController.GetText (TextID.yes, "Yes"));
			break;
		default: 
			break;
		}
	}

	/// <summary>
	/// Records the clicked band as the selection. In PEQ mode it also shows that band's Q.
	/// </summary>
	public void sliderEQOnClick(int bandIdx) {
		if (EQObject.eqType == EQObject.equalizerType.eq_10_peq_bands) {
			eq.lastPEQSliderUsedIdx = bandIdx;
			this.UpdateQFilterUIElements();
		} else {
			eq.lastSliderUsedIdx = bandIdx;
		}
	}

	/// <summary>
	/// Selecting a slider makes its set the target of arrow keys and value listeners and takes the
	/// selection away from the scroll bar.
	/// </summary>
	public void sliderEQOnSelect(int bandIdx) {
		if (Persister.instance != null) {
			Persister.instance._isSelectedOutVerticalScrollBar = false;
		}
		if (EQObject.eqType == EQObject.equalizerType.eq_10_peq_bands) {
			eq.lastPEQSliderUsedIdx = bandIdx;
			_isEQSelected = false;
			_isPEQSelected = true;
		} else {
			eq.lastSliderUsedIdx = bandIdx;
			_isEQSelected = true;
			_isPEQSelected = false;
		}
	}

	/// <summary>
	/// A deselect that happens on the same frame as a Left or Right arrow press keeps the selection
	/// flags and the dB label.
	/// </summary>
	public void sliderEQOnDeselect() {
		bool isKeyRightPressed = Input.GetKeyDown (KeyCode.RightArrow);
		bool isKeyLeftPressed = Input.GetKeyDown (KeyCode.LeftArrow);
		if (!isKeyRightPressed && !isKeyLeftPressed) {
			_isEQSelected = false;
			_isPEQSelected = false;
			dB_Text.gameObject.SetActive (false);
		}
	}

	/// <summary>
	/// While this stays set, each refresh calls UpdatePEQFrequency. sliderPEQPointerUp and
	/// sendPEQBandToDSP clear it.
	/// </summary>
	public void sliderEQPointerDown() {
		_pointerDownEQSlider = true;
	}

	public void leftQbubblePointerDown() {
		_pointerDownLeftQbubble = true;
	}

	/// <summary>
	/// Releasing a bubble turns the drag into a Q value and sends it.
	/// </summary>
	public void leftQbubblePointerUp() {
		_pointerDownLeftQbubble = false;
		calcQfactorMovingBubbles ();
	}

	public void rightQbubblePointerDown() {
		_pointerDownRightQbubble = true;
	}

	public void rightQbubblePointerUp() {
		_pointerDownRightQbubble = false;
		calcQfactorMovingBubbles ();
	}

	/// <summary>
	/// A new press re-arms the draw-mode send throttle in UpdateValues.
	/// </summary>
	public void PointerDownOnDrawEQArea() {
		_pointerDownOnDrawEQArea = true;
		_sendingDrawEQToHW = true;
	}

	public void PointerUpOnDrawEQArea() {
		_pointerDownOnDrawEQArea = false;
	}

	/// <summary>
	/// Turns the released bubble's position into a Q value. The bubble's frequency f is mirrored
	/// geometrically about the centre fc as fc²/f, and Q = fc ÷ the gap between f and its mirror.
	/// For example, fc 1000 Hz with the bubble at 707 Hz gives a mirror of 1414 Hz and Q ≈ 1.41.
	/// </summary>
	private void calcQfactorMovingBubbles() {
		if (EQObject.eqType == EQObject.equalizerType.eq_10_peq_bands) {
			if (_movingQbubble) {
				// A click without movement leaves Q as it is, but the value is still sent below.
				if (_startQbubblePointerLocationX != _moveQbubblePointerLocationX) {
					double newFrequency = calcFrequencyFromPosition (_moveQbubblePointerLocationX);
					double equalizerFrequency;
					if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off) ||
						channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
						equalizerFrequency = channel.PEQFrequencyLeft [GetPEQValuesIdx (eq.lastPEQSliderUsedIdx)];
					}
					else {
						equalizerFrequency = channel.PEQFrequencyRight [GetPEQValuesIdx (eq.lastPEQSliderUsedIdx)];
					}
					double mirrorFrequency = Math.Pow (equalizerFrequency, 2) / newFrequency;
					double newQValue;
					if (mirrorFrequency > newFrequency) {
						newQValue = (equalizerFrequency) / (mirrorFrequency - newFrequency);
					} else {
						newQValue = (equalizerFrequency) / (newFrequency - mirrorFrequency);
					}
					// A bubble released exactly on the centre gives an infinite Q, which is
					// clamped to 30.
					if (newQValue < 0.25) {
						newQValue = 0.25;
					} else if (newQValue > 30) {
						newQValue = 30;
					}

					if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off) ||
						channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
						channel.QValuesLeft [GetPEQValuesIdx (eq.lastPEQSliderUsedIdx)] = (float)newQValue;
					}
					else {
						channel.QValuesRight [GetPEQValuesIdx (eq.lastPEQSliderUsedIdx)] = (float)newQValue;
					}
				}
				_movingQbubble = false;
				UpdateQFilterUIElements();
				this.sendQFilterToDSP (eq.lastPEQSliderUsedIdx, false);
			}
		}
	}

	private void GetSliders(){
		foreach (Transform t in SlidersContainer) {
			this.sliders.Add(t.GetComponentInChildren<Slider>());
		}
	}

	private void GetPEQSliders() {
		foreach (Transform t in PEQSlidersContainer) {
			this.PEQsliders.Add(t.GetComponentInChildren<Slider>());
		}
	}
	/// <summary>
	/// Gives every handle in both containers one shared scale, measured from the first handle
	/// found. The y scale is the x scale times width ÷ height, so a 20×10 handle at scale 1 gets a
	/// y scale of 2.
	/// </summary>
	private void ResizeSlidersHandlers() {
		foreach (Transform t in SlidersContainer) {
			Slider slider = t.GetComponentInChildren<Slider>();
			if (slider != null) {
				if (originalHandleScale == new Vector3 (0, 0, 0)) {
					float width = slider.handleRect.rect.width;
					float height = slider.handleRect.rect.height;
					float ratio = width / height;
					Vector3 newScale = slider.handleRect.localScale;
					newScale.y = newScale.x * ratio;
					originalHandleScale = newScale;
				}
				slider.handleRect.localScale = originalHandleScale;
			}
		}
		foreach (Transform t in PEQSlidersContainer) {
			Slider PEQslider = t.GetComponentInChildren<Slider>();
			if (PEQslider != null) {
				if (originalHandleScale == new Vector3 (0, 0, 0)) {
					float width = PEQslider.handleRect.rect.width;
					float height = PEQslider.handleRect.rect.height;
					float ratio = width / height;
					Vector3 newScale = PEQslider.handleRect.localScale;
					newScale.y = newScale.x * ratio;
					originalHandleScale = newScale;
				}
				PEQslider.handleRect.localScale = originalHandleScale;
			}
		}
	}
		
	/// <summary>
	/// Records the band as the selection and sends its gain. The send is skipped under bypass or
	/// draw mode, and for PEQ also during a drag, because the release path sends then.
	/// </summary>
	private void SliderChanged(int idx, bool wasCallFromPEQ){
		if (wasCallFromPEQ) {
			eq.lastPEQSliderUsedIdx = idx;
			if (idx != -1 && !channel.EQBypass && !eq.drawEQEnabled && !_movingPEQSlider && !_movingQbubble) {
				sendPEQBandToDSP (idx, false);
			}
		} else {
			eq.lastSliderUsedIdx = idx;
			if (idx != -1 && !channel.EQBypass && !eq.drawEQEnabled) {
				sendEQBandToDSP (idx, false);
			}
		}
	}

	/// <summary>
	/// Loads slider values from the side the link state selects. Empty lists leave sliders
	/// unchanged, and PEQ slots that hold no band are set to 0. Setting a value fires the slider's
	/// listener.
	/// </summary>
	private void UpdateEQSliders(){
		for (int i=0; i<sliders.Count; i++){
			if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off) ||
				channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
				if (channel.EQValuesLeft.Count != 0) {
					sliders [i].value = channel.EQValuesLeft [i];
				}
			} else {
				if (channel.EQValuesRight.Count != 0) {
					sliders [i].value = channel.EQValuesRight [i];
				}
			}
		}

		for (int i = 0; i < PEQsliders.Count; i++) {
			if (GetPEQValuesIdx (i) != -1) {
				if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off) ||
					channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
					if (channel.PEQValuesLeft.Count != 0) {
						PEQsliders [i].value = channel.PEQValuesLeft [GetPEQValuesIdx (i)];
					}
				} else {
					if (channel.PEQValuesRight.Count != 0) {
						PEQsliders [i].value = channel.PEQValuesRight [GetPEQValuesIdx (i)];
					}
				}
			} else {
				PEQsliders [i].value = 0f;
			}
		}
	}

	/// <summary>
	/// Disables and greys the Q controls under bypass. It shows the selected PEQ band's Q rounded
	/// to two places with a "Q" suffix, for example 2.87 as "2.87Q", which the commit in Update
	/// strips again.
	/// </summary>
	private void UpdateQFilterUIElements() {
		QFilterText.interactable = !channel.EQBypass;
		if (!QFilterText.interactable) {
			QFilterText.image.color = Color.gray;
		} else {
			QFilterText.image.color = Color.black;
		}
		QFilterSlider.interactable = !channel.EQBypass;
		if (eq.lastPEQSliderUsedIdx != -1) {
			float newValue = 0.0f;
			if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off) ||
				channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
				newValue = channel.QValuesLeft [GetPEQValuesIdx (eq.lastPEQSliderUsedIdx)];
			} else {
				newValue = channel.QValuesRight [GetPEQValuesIdx (eq.lastPEQSliderUsedIdx)];
			}
			QFilterText.text = Math.Round (newValue, 2).ToString ();
			QFilterText.text += "Q";
			QFilterSlider.value = newValue;
		}
	}

	/// <summary>
	/// The reverse of UpdateEQSliders: copies each slider's value into the channel lists, writing
	/// both sides under Link_On. It also enlarges the selected handle and places the dB label above
	/// it, with text such as "1.0kHz / 3.5".
	/// </summary>
	private void UpdateValues() {
		if (EQObject.eqType == EQObject.equalizerType.eq_10_peq_bands) {
			for (int i = 0; i < PEQsliders.Count; i++) {
				if (GetPEQValuesIdx (i) != -1) {
					if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off)) {
						channel.PEQValuesLeft [GetPEQValuesIdx (i)] = PEQsliders [i].value;
					} else if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Even)) {
						channel.PEQValuesRight [GetPEQValuesIdx (i)] = PEQsliders [i].value;
					} else if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
						float newValue = PEQsliders [i].value;
						channel.PEQValuesLeft [GetPEQValuesIdx (i)] = newValue;
						channel.PEQValuesRight [GetPEQValuesIdx (i)] = newValue;
					}
				}
				if (i == eq.lastPEQSliderUsedIdx) {
					PEQsliders [i].handleRect.localScale = originalHandleScale * 1.3f;
					if (dB_Text != null && _isPEQSelected) {
						dB_Text.gameObject.SetActive (true);
						float valueXpos = PEQsliders [i].transform.position.x;
						// The label sits one handle width plus 4 units above the handle.
						float valueYpos = PEQsliders [i].handleRect.position.y + PEQsliders [i].handleRect.rect.width + 4;
						dB_Text.transform.position = new Vector3 (valueXpos, valueYpos);
						double frequency;
						if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off) ||
							channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
							frequency = channel.PEQFrequencyLeft [GetPEQValuesIdx (eq.lastPEQSliderUsedIdx)];
						}
						else {
							frequency = channel.PEQFrequencyRight [GetPEQValuesIdx (eq.lastPEQSliderUsedIdx)];
						}
						string frequencyLabel;
						if (frequency >= 1000) {
							frequency /= 1000;
							frequencyLabel = frequency.ToString ("0.0") + "kHz";
						} else {
							frequencyLabel = frequency.ToString ("0.0") + "Hz";
						}
						dB_Text.text = frequencyLabel + " / " + PEQsliders [i].value.ToString ("0.0");
						FrequencyInputText.transform.position = new Vector3 (PEQsliders [i].transform.position.x, FrequencyInputText.transform.position.y);
						FrequencyInputText.text = frequencyLabel;
						UpdateQFilterUIElements ();
					} else if (dB_Text != null) {
						dB_Text.gameObject.SetActive (false);
					}
				} else {
					PEQsliders [i].handleRect.localScale = originalHandleScale;
				}
			}
		} else {
			for (int i = 0; i < sliders.Count; i++) {
				if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off) && channel.EQValuesLeft.Count != 0) {
					channel.EQValuesLeft [i] = sliders [i].value;
				} else if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Even) && channel.EQValuesRight.Count != 0) {
					channel.EQValuesRight [i] = sliders [i].value;
				} else if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
					float newValue = sliders [i].value;
					if (channel.EQValuesLeft.Count != 0) {
						channel.EQValuesLeft [i] = newValue;
					}
					if (channel.EQValuesRight.Count != 0) {
						channel.EQValuesRight [i] = newValue;
					}
				}
				if (i == eq.lastSliderUsedIdx) {
					sliders [i].handleRect.localScale = originalHandleScale * 1.3f;
					if (dB_Text != null && _isEQSelected) {
						dB_Text.gameObject.SetActive (true);
						float valueXpos = sliders [i].transform.position.x;
						float valueYpos = sliders [i].handleRect.position.y + sliders [i].handleRect.rect.width + 4;
						dB_Text.transform.position = new Vector3 (valueXpos, valueYpos);
						double frequency;
						// A 30-band label uses ISOBands[2*i]. For example, band 0 reads "25.0Hz"
						// and band 16 reads "1.0kHz".
						int idx = 2 * i;
						frequency = EQBaseController.ISOBands [idx];
						string frequencyLabel;
						if (frequency >= 1000) {
							frequency /= 1000;
							frequencyLabel = frequency.ToString ("0.0") + "kHz";
						} else {
							frequencyLabel = frequency.ToString ("0.0") + "Hz";
						}
						dB_Text.text = frequencyLabel + " / " + sliders [i].value.ToString ("0.0");
					} else if (dB_Text != null) {
						dB_Text.gameObject.SetActive (false);
					}
				} else {
					sliders [i].handleRect.localScale = originalHandleScale;
				}
			}
		}
		if (eq.drawEQEnabled) {
			// The counter grows by one frame's deltaTime per refresh, not per refresh period. At
			// 60 fps with 0.05 s refreshes, it passes 0.15 after about nine refreshes, which is
			// roughly half a second.
			if (_sendingDrawEQToHW && _drawEQParametersTimeout > 0.15f) {
				Debug.Log ("Sending Draw EQ data...");
				sendEQAllBandsToDSP (false);
				_drawEQParametersTimeout = 0f;
				if (!_pointerDownOnDrawEQArea) {
					_sendingDrawEQToHW = false;
				}
			} else {
				_drawEQParametersTimeout += Time.deltaTime;
			}
		}

		if (EQObject.eqType != EQObject.equalizerType.eq_10_peq_bands) {
			if (drawEQBtn != null) {
				if (channel.EQBypass == true) {
					drawEQBtn.gameObject.SetActive (false);
					eq.drawEQEnabled = false;
				} else {
					drawEQBtn.gameObject.SetActive (true);
				}
			}
		} else { // 10_PEQ_BANDS
			if (ViewSelectorPanel.currentView == ViewSelectorPanel.ActiveView.Output || isEQExpandedPopup) {
				drawEQBtn.gameObject.SetActive (false);
				eq.drawEQEnabled = false;
				autoEQBtn.gameObject.SetActive(false);
				eq.autoEQOn = false;
			}
		}
	}

	public void Maximize() {
		popupPanel.gameObject.SetActive (true);
		popupPanel.ShowEQ (this, outputRTA);
	}

    /// <summary>
    /// In PEQ mode only slots 1, 4, …, 28 stay active, and the Q bubbles are placed around the
    /// selected band. In 30-band mode every slider is active.
    /// </summary>
    private void EnableBands() {
		if (eq != null) {
			if (EQObject.eqType == EQObject.equalizerType.eq_10_peq_bands) {
				for (int i = 0; i < PEQsliders.Count; i++) {
					PEQsliders [i].gameObject.SetActive (IsBandEnabled (i));
				}
				if (eq.lastPEQSliderUsedIdx != -1) {
					calcCutoffFrequencies ();
				}
			} else { // EQObject.equalizerType.eq_30_bands
				for (int i = 0; i < sliders.Count; i++) {
					sliders [i].gameObject.SetActive (IsBandEnabled (i));
				}
			}
		}
    }

	/// <summary>
	/// Places the bubbles at the band edges fc·(√(1+1/(4Q²)) ∓ 1/(2Q)). For Q = √2 and fc = 1000 Hz
	/// this gives about 707 and 1414 Hz. Their product is always fc², which matches the mirror rule
	/// in calcQfactorMovingBubbles.
	/// </summary>
	private void calcCutoffFrequencies() {
		double equalizerFrequency;
		double qValue;
		if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off) ||
			channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
			equalizerFrequency = channel.PEQFrequencyLeft [GetPEQValuesIdx (eq.lastPEQSliderUsedIdx)];
			qValue = channel.QValuesLeft [GetPEQValuesIdx (eq.lastPEQSliderUsedIdx)];
		}
		else {
			equalizerFrequency = channel.PEQFrequencyRight [GetPEQValuesIdx (eq.lastPEQSliderUsedIdx)];
			qValue = channel.QValuesRight [GetPEQValuesIdx (eq.lastPEQSliderUsedIdx)];
		}
		double cutoffFq = Math.Sqrt (1 + 1 / (4 * Math.Pow (qValue, 2)));
		double cutoffQ = 1 / (2 * qValue);
		double lowCutoffFrequency = equalizerFrequency * (cutoffFq - cutoffQ);
		double highCutoffFrequency = equalizerFrequency * (cutoffFq + cutoffQ);
        float position = calcPositionFromFrequency(lowCutoffFrequency);
        LeftQBubble.transform.position = new Vector3(position, LeftQBubble.transform.position.y);
        position = calcPositionFromFrequency(highCutoffFrequency);
        RightQBubble.transform.position = new Vector3(position, RightQBubble.transform.position.y);
	}

    /// <summary>
    /// Reads the static eqType. In PEQ mode it is true only for slots 1 + 3k with k from 0 to 9,
    /// and in 30-band mode for every band.
    /// </summary>
    public static bool IsBandEnabled(int bandId) {
		if (EQObject.eqType == EQObject.equalizerType.eq_10_peq_bands) {
			switch (bandId) {
			case 1:
			case 4:
			case 7:
			case 10:
			case 13:
			case 16:
			case 19:
			case 22:
			case 25:
			case 28:
				return true;
			default:
				return false;
			}
		}
		else {
			return true;
		}
    }

	/// <summary>
	/// A true state means PEQ mode: the PEQ container is shown and the 30-band one hidden, or the
	/// reverse for false. Q controls are hidden on the dashboard (outside the popup) and under
	/// bypass. In that case the frequency field keeps its previous visibility.
	/// </summary>
	private void EnableQFiltersAndSliders(bool state) {
		if ((ViewSelectorPanel.currentView == ViewSelectorPanel.ActiveView.Dashboard && !isEQExpandedPopup) ||
			channel.EQBypass) {
			QFilterSlider.gameObject.SetActive (false);
			QFilterText.gameObject.SetActive (false);
		} else {
			QFilterSlider.gameObject.SetActive(state);
			QFilterText.gameObject.SetActive (state);
			FrequencyInputText.gameObject.SetActive (state);
		}
		PEQSlidersContainer.gameObject.SetActive (state);
		SlidersContainer.gameObject.SetActive (!state);
		if (!channel.EQBypass) {
			float LeftLimit = calcxLeftLimit ();
			float RightLimit = calcxRightLimit ();
			// A bubble at or beyond the curve edge is hidden. The positions are compared as
			// truncated ints, so a bubble clamped exactly to the edge counts as at it.
			if ((int)(LeftQBubble.transform.position.x) <= (int)(LeftLimit)) {
				LeftQBubble.enabled = false;
			} else {
				LeftQBubble.enabled = state;
			}
			if ((int)(RightQBubble.transform.position.x) >= (int)(RightLimit)) {
				RightQBubble.enabled = false;
			} else {
				RightQBubble.enabled = state;
			}
		} else {
			LeftQBubble.enabled = false;
			RightQBubble.enabled = false;
		}
	}

	/// <summary>
	/// Maps a PEQ slot to its list index, (slot − 1) ÷ 3, so slot 13 gives 4. Any other slot gives
	/// −1, so callers that index lists with the result must pass a PEQ slot.
	/// </summary>
	private int GetPEQValuesIdx(int peqSliderIdx) {
		if (peqSliderIdx == 1) {
			return 0;
		}
		if (peqSliderIdx == 4) {
			return 1;
		}
		if (peqSliderIdx == 7) {
			return 2;
		}
		if (peqSliderIdx == 10) {
			return 3;
		}
		if (peqSliderIdx == 13) {
			return 4;
		}
		if (peqSliderIdx == 16) {
			return 5;
		}
		if (peqSliderIdx == 19) {
			return 6;
		}
		if (peqSliderIdx == 22) {
			return 7;
		}
		if (peqSliderIdx == 25) {
			return 8;
		}
		if (peqSliderIdx == 28) {
			return 9;
		}
		return -1;
	}

	/// <summary>
	/// On the first refresh of a press it records the pointer x. A drag starts only if that press
	/// lies within one slider width of the selected slider. Once started, the slider and the
	/// frequency field follow the pointer until release.
	/// </summary>
	private void UpdatePEQFrequency() {
		if (!_movingPEQSlider) {
			_startPEQPointerLocationX = Input.mousePosition.x;
		}
		float PEQsliderSize = PEQsliders [eq.lastPEQSliderUsedIdx].GetComponent<RectTransform>().rect.width;
		float leftLimit = PEQsliders [eq.lastPEQSliderUsedIdx].transform.position.x - PEQsliderSize;
		float rightLimit = PEQsliders [eq.lastPEQSliderUsedIdx].transform.position.x + PEQsliderSize;
		if (_movingPEQSlider || (!_movingPEQSlider && _startPEQPointerLocationX >= leftLimit && _startPEQPointerLocationX <= rightLimit)) { // Getting the PEQ slider
			if (!_movingPEQSlider) {
				_movingPEQSlider = true;
			}
			_movePEQPointerLocationX = Input.mousePosition.x;
			PEQsliders [eq.lastPEQSliderUsedIdx].transform.position = new Vector3 (_movePEQPointerLocationX, PEQsliders [eq.lastPEQSliderUsedIdx].transform.position.y);
			FrequencyInputText.transform.position = new Vector3 (_movePEQPointerLocationX, FrequencyInputText.transform.position.y);
		}
	}

	/// <summary>
	/// Starts a bubble drag only if the press lies within one bubble width of that bubble. The
	/// dragged bubble cannot pass the other one and stays within the curve's x limits. The other
	/// bubble moves the same distance the opposite way: dragging the left bubble 30 px left moves
	/// the right one 30 px right.
	/// </summary>
	private void UpdateQfactor(bool isLeftQbubble) {
		if (!_movingQbubble) {
			_startQbubblePointerLocationX = Input.mousePosition.x;
			if (isLeftQbubble) {
				_startQbubblePointerLocationXSecondBubble = RightQBubble.transform.position.x;
			} else {
				_startQbubblePointerLocationXSecondBubble = LeftQBubble.transform.position.x;
			}
		}
		float bubbleSize = LeftQBubble.GetComponent<RectTransform>().rect.width;
		float leftLimit, rightLimit;
		if (isLeftQbubble) {
			leftLimit = LeftQBubble.transform.position.x - bubbleSize;
			rightLimit = LeftQBubble.transform.position.x + bubbleSize;
		} else {
			leftLimit = RightQBubble.transform.position.x - bubbleSize;
			rightLimit = RightQBubble.transform.position.x + bubbleSize;
		}
		float xLimitLeft = calcxLeftLimit ();
		float xLimitRight = calcxRightLimit ();
		if (_movingQbubble || (!_movingQbubble && _startQbubblePointerLocationX >= leftLimit && _startQbubblePointerLocationX <= rightLimit)) {
			if (!_movingQbubble) {
				_movingQbubble = true;
			}
			float newPosition;
			if (isLeftQbubble && Input.mousePosition.x > RightQBubble.transform.position.x) { // Left Bubble bouncing to the Right Bubble X pos
				newPosition = RightQBubble.transform.position.x;
			} else if (!isLeftQbubble && Input.mousePosition.x < LeftQBubble.transform.position.x) { // Right Bubble bouncing to the Left Bubble X pos
				newPosition = LeftQBubble.transform.position.x;
			} else {
				newPosition = Input.mousePosition.x;
			}
			if (newPosition > xLimitRight) {
				newPosition = xLimitRight;
			} else if (newPosition < xLimitLeft) {
				newPosition = xLimitLeft;
			}
			if (newPosition != _moveQbubblePointerLocationX_Prev) { // to improve performance
				_moveQbubblePointerLocationX = newPosition;
                // The x axis is logarithmic in frequency (a constant ratio per step), so equal and
                // opposite pixel moves keep the two bubbles geometrically symmetric about the
                // centre.
                float movingBubble = _startQbubblePointerLocationXSecondBubble + ((_moveQbubblePointerLocationX - _startQbubblePointerLocationX) * -1);
				if (movingBubble > xLimitRight) {
					movingBubble = xLimitRight;
				} else if (movingBubble < xLimitLeft) {
					movingBubble = xLimitLeft;
				}

				if (isLeftQbubble) {
					LeftQBubble.transform.position = new Vector3(_moveQbubblePointerLocationX, LeftQBubble.transform.position.y);
					RightQBubble.transform.position = new Vector3(movingBubble, RightQBubble.transform.position.y);
				} else {
					RightQBubble.transform.position = new Vector3(_moveQbubblePointerLocationX, RightQBubble.transform.position.y);
					LeftQBubble.transform.position = new Vector3(movingBubble, LeftQBubble.transform.position.y);
				}
				_moveQbubblePointerLocationX_Prev = _moveQbubblePointerLocationX;
			}
		}
	}

    /// <summary>
    /// Moves each PEQ slot (3i + 1) to the x of its stored frequency. In the Output view or popup,
    /// the frequency field follows the selected slot, or slot 1 when none is selected.
    /// </summary>
    private void setPEQFrequencySliderPosition() {
        {
            float frequency;
            float position;
            for (int i = 0; i < StaticVars.PEQ_PARAMS; i++) {
                if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off) ||
                    channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
                    frequency = channel.PEQFrequencyLeft[i];
                } else {
                    frequency = channel.PEQFrequencyRight[i];
                }
                position = calcPositionFromFrequency(frequency);
                PEQsliders[(i * 3) + 1].transform.position = new Vector3(position, PEQsliders[(i * 3) + 1].transform.position.y);
            }
        }
        if (ViewSelectorPanel.currentView == ViewSelectorPanel.ActiveView.Output || isEQExpandedPopup) {
            if (eq.lastPEQSliderUsedIdx != -1) {
                FrequencyInputText.transform.position = new Vector3(PEQsliders[eq.lastPEQSliderUsedIdx].transform.position.x, FrequencyInputText.transform.position.y);
            } else {
                FrequencyInputText.transform.position = new Vector3(PEQsliders[1].transform.position.x, FrequencyInputText.transform.position.y);
            }
        }
    }

	/// <summary>
	/// GetWorldCorners fills bottom-left, top-left, top-right and bottom-right in that order.
	/// corners[1].x is therefore the curve's left edge, corners[2].x its right edge, and in the two
	/// methods below corners[1].y the top and corners[0].y the bottom.
	/// </summary>
	private float calcxLeftLimit() {
		RectTransform CanvasRT = PEQCurveLimits.GetComponent<RectTransform> ();
		Vector3[] corners = new Vector3[4];
		CanvasRT.GetWorldCorners (corners);
		return corners [1].x;
	}

	private float calcxRightLimit() {
		RectTransform CanvasRT = PEQCurveLimits.GetComponent<RectTransform> ();
		Vector3[] corners = new Vector3[4];
		CanvasRT.GetWorldCorners (corners);
		return corners [2].x;
	}

	private float calcyTopLimit() {
		RectTransform CanvasRT = PEQCurveYLimits.GetComponent<RectTransform> ();
		Vector3[] corners = new Vector3[4];
		CanvasRT.GetWorldCorners (corners);
		return corners [1].y;
	}

	private float calcyBottomLimit() {
		RectTransform CanvasRT = PEQCurveYLimits.GetComponent<RectTransform> ();
		Vector3[] corners = new Vector3[4];
		CanvasRT.GetWorldCorners (corners);
		return corners [0].y;
	}

    /// <summary>
    /// In PEQ mode the curve is the computed response at 233 points spread evenly across the curve
    /// area. In 30-band mode it joins the handles of the active sliders. Both are smoothed with
    /// Catmull-Rom and set on the line renderer, which is grey, or UI_GRAY under bypass.
    /// </summary>
    private void UpdateCurve() {
        List<Vector3> sliderPos = new List<Vector3>();
        List<Vector3> posList;
        Vector3 pos;
        if (EQObject.eqType == EQObject.equalizerType.eq_10_peq_bands) {
            for (int i = 0; i < PEQsliders.Count; i++) {
                PEQsliders[i].interactable = !channel.EQBypass;
            }
            PEQcurve_dB_response();
            float valueYScale;
            if (ViewSelectorPanel.currentView == ViewSelectorPanel.ActiveView.Dashboard && !isEQExpandedPopup) {
                valueYScale = SlidersContainer.GetComponent<RectTransform>().rect.height / 1.5f;
            } else { //eqview expanded popup or Output tab
                valueYScale = DrawEQArea.GetComponent<RectTransform>().rect.height / 1.5f;
                FrequencyInputText.interactable = !channel.EQBypass;
            }
            int eqMaxHeight = 15;
            double bias;
            if (ViewSelectorPanel.currentView == ViewSelectorPanel.ActiveView.Dashboard && !isEQExpandedPopup) {
                bias = PEQsliders[0].handleRect.position.y;
            } else { //eqview expanded popup or Output tab
                bias = LeftQBubble.transform.position.y;
            }
            float xLimitLeft = calcxLeftLimit();
            float xLimitRight = calcxRightLimit();
            float yLimitTop = calcyTopLimit();
            float yLimitBottom = calcyBottomLimit();
            float incX = (xLimitRight - xLimitLeft) / freqToPlot;
            float xPointer = xLimitLeft;
            for (int i = 0; i < freqToPlot; i++) {
                // y = 0 dB line + dB × (height ÷ 1.5) ÷ 15, clamped to the curve's y limits. For a
                // 300-unit area that is about 13.3 units per dB, so +12 dB sits 160 units above
                // the 0 dB line.
                float yPointer = (float)(bias + (dBToPlot[i]) * valueYScale / eqMaxHeight);
                if (yPointer > yLimitTop) {
                    yPointer = yLimitTop;
                }
                if (yPointer < yLimitBottom) {
                    yPointer = yLimitBottom;
                }
                // Points are computed in world space and converted into the line container's local
                // space, which the renderer draws in.
                pos = LinesContainer.transform.InverseTransformPoint(xPointer, yPointer, 0);
                sliderPos.Add(pos);
                xPointer += incX;
            }
            posList = Interpolate.NewCatmullRom(sliderPos.ToArray(), curveSegments, false).ToList();
        } else {
            for (int i = 0; i < sliders.Count; i++) {
                sliders[i].interactable = !channel.EQBypass;
                if (sliders[i].gameObject.activeSelf) {
                    pos = LinesContainer.transform.InverseTransformPoint(sliders[i].handleRect.position);
                    sliderPos.Add(pos);
                }
            }
            posList = Interpolate.NewCatmullRom(sliderPos.ToArray(), curveSegments, false).ToList();
        }

		Vector2[] points = new Vector2[posList.Count];
		for (int i = 0; i < posList.Count; i++) {
			points[i] = new Vector2(posList[i].x, posList[i].y);
		}
		lineRend.enabled = false;
		lineRend.Points = points;
		if (channel.EQBypass) {
			lineRend.color = StaticVars.UI_GRAY;
		} else {
			lineRend.color = Color.gray;
		}
		lineRend.enabled = true;
	}

	/// <summary>
	/// The release always sends the final Q without waiting for an acknowledgement.
	/// </summary>
	public void sliderQFilterMainPointerUp() {
		this.sendQFilterToDSP (eq.lastPEQSliderUsedIdx, false);
	}

	public void sliderQFilterMainOnClick() {
		updateQFilterMainSlider ();
	}

	public void sliderQFilterMainDrag() {
		updateQFilterMainSlider ();
	}

	public void sliderQFilterMainMove() {
		updateQFilterMainSlider ();
	}

	/// <summary>
	/// While dragging, Q is clamped to 0.25–30, stored and sent with mustWaitForResponse true. The
	/// send is therefore skipped unless the previous command was acknowledged, which limits traffic
	/// during the drag. The release handler then sends the final value unconditionally.
	/// </summary>
	private void updateQFilterMainSlider() {
		if (!Persister.instance.txInProgress) {
			Persister.instance.memParamChanged = true;
			float newValue = QFilterSlider.value;
			if (newValue < 0.25f) {
				newValue = 0.25f;
			}
			if (newValue > 30.0f) {
				newValue = 30.0f;
			}
			if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off) || channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
				channel.QValuesLeft [GetPEQValuesIdx (eq.lastPEQSliderUsedIdx)] = newValue;
			} else {
				channel.QValuesRight [GetPEQValuesIdx (eq.lastPEQSliderUsedIdx)] = newValue;
			}
			UpdateQFilterUIElements ();
			this.sendQFilterToDSP (eq.lastPEQSliderUsedIdx, true);
		}
	}

    /// <summary>
    /// Sums each filter's magnitude in dB at 233 log-spaced frequencies. Cascaded filters multiply,
    /// so their dB values add.
    /// </summary>
    private void PEQcurve_dB_response() {
		dBCalcResult = new double[freqToPlot, 10 + 2];
		dBToPlot = new double[freqToPlot];
		double frequency;

		double[] A1 = new double[10];
		double[] w1 = new double[10];
		double gain, centreFrequency, q;
		for (int i = 0; i < StaticVars.PEQ_PARAMS; i++) {
			if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off) ||
				channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
				centreFrequency = channel.PEQFrequencyLeft [i];
				gain = channel.PEQValuesLeft [i];
			} else {
				centreFrequency = channel.PEQFrequencyRight [i];
				gain = channel.PEQValuesRight [i];
			}
			// A is the linear amplitude of |gain|. For example, 6 dB gives A ≈ 1.995.
			A1 [i] = Math.Pow (10, Math.Abs (gain) / 20);
			w1 [i] = 2.0f * Math.PI * centreFrequency;
		}

		frequency = 25.0f;  //start
		double w2 = 2.0f * Math.PI * 100000.0f; //end
		double ug2 = 0.7;
		double numer2 = w2 / ug2;
		double Bswpow2 = Math.Pow (w2, 2);
		double w1_2 = 2.0f * Math.PI * 0.0f;
		double ug1 = 0.7;
		double numer1 = w1_2 / ug1;
		double Bswpow1 = Math.Pow (w1_2, 2);
		int xaxis = 0;
		while (frequency < 20000.0f) {
			double wA = 2.0f * Math.PI * frequency;

			// SWITCH
			double Nswitchrealpart = Bswpow2 - Math.Pow (wA, 2);
			double Nswitchimgpart = wA * numer2;
			double Nswitch = Math.Sqrt (Math.Pow (Nswitchrealpart, 2) + Math.Pow (Nswitchimgpart, 2));
			double One = Bswpow2 / Nswitch;
			double dBSw = 40 * Math.Log10 (One);
			dBCalcResult [xaxis, 0] = dBSw;

			for (int j = 0; j < StaticVars.PEQ_PARAMS; j++) {
				if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off) ||
					channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
					gain = channel.PEQValuesLeft [j];
					q = channel.QValuesLeft [j];
				} else {
					gain = channel.PEQValuesRight [j];
					q = channel.QValuesRight [j];
				}
				// Peaking-filter magnitude. At the centre, boost gives A and cut (numerator and
				// denominator swapped) gives 1/A, so the curve reaches ±|gain| there and tends to
				// 0 dB away from it.
				if (gain >= 0) {
					double EQnumpowreal = Math.Pow (Math.Pow (w1 [j], 2) - Math.Pow (wA, 2), 2) + Math.Pow (A1 [j] * wA * w1 [j] / q, 2);
					double EQdenpowreal = Math.Pow (Math.Pow (w1 [j], 2) - Math.Pow (wA, 2), 2) + Math.Pow (w1 [j] * wA / q, 2);
					double Histosreal = Math.Sqrt (EQnumpowreal / EQdenpowreal);
					double dBeq = 20.0f * Math.Log10 (Histosreal);
					dBCalcResult [xaxis, j + 1] = dBeq;
				} else {
					double EQnumpowreal = Math.Pow (Math.Pow (w1 [j], 2) - Math.Pow (wA, 2), 2) + Math.Pow (w1 [j] * wA / q, 2);
					double EQdenpowreal = Math.Pow (Math.Pow (w1 [j], 2) - Math.Pow (wA, 2), 2) + Math.Pow (A1 [j] * wA * w1 [j] / q, 2);
					double Histosreal = Math.Sqrt (EQnumpowreal / EQdenpowreal);
					double dBeq = 20.0f * Math.Log10 (Histosreal);
					dBCalcResult [xaxis, j + 1] = dBeq;
				}
			}

			// High Pass Filter
			double Bpassrealpart = Bswpow1 - Math.Pow (wA, 2);
			double Bpassimgpart = wA * numer1;
			double Bpass = Math.Sqrt (Math.Pow (Bpassrealpart, 2) + Math.Pow (Bpassimgpart, 2));
			double One2 = Math.Pow (wA, 2) / Bpass;
			double dBHp = 40.0f * Math.Log10 (One2);
			dBCalcResult [xaxis, 11] = dBHp;

			// xaxis
			frequency *= 1.029200527;
			xaxis++;
		}

		for (xaxis = 0; xaxis < freqToPlot; xaxis++) {
			for (int j = 0; j < 12; j++) {
				dBToPlot [xaxis] += dBCalcResult [xaxis, j];
			}
		}
	}

	/// <summary>
	/// Sends the shown side's 30 gains. A link state other than the three known ones sends nothing.
	/// </summary>
	public void sendEQAllBandsToDSP(bool mustWaitForResponse){
		if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off) || 
			channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
			sendEQAllBandsToDSP (channel.chNumber, channel.EQValuesLeft, channel.EQLinkState, mustWaitForResponse);
		} else if(channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Even)){
			sendEQAllBandsToDSP (channel.chNumber, channel.EQValuesRight, channel.EQLinkState, mustWaitForResponse);
		}
	}

	public void sendPEQAllBandsToDSP(bool mustWaitForResponse){
		if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off) || 
			channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
			sendPEQAllBandsToDSP (channel.chNumber, channel.PEQValuesLeft, channel.EQLinkState, mustWaitForResponse);
		} else if(channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Even)){
			sendPEQAllBandsToDSP (channel.chNumber, channel.PEQValuesRight, channel.EQLinkState, mustWaitForResponse);
		}
	}

	/// <summary>
	/// Skipped with a log line while a transfer is in progress, or when an acknowledgement is
	/// required but the last command was not acknowledged. The packet has 33 bytes: command,
	/// channel, link state and 30 gain bytes, so EQ_PARAMS_IN_PRESET must be at least 30.
	/// </summary>
	public static void sendEQAllBandsToDSP(byte chNumber, List<float> EQValues, byte EQLinkState,
		bool mustWaitForResponse) {
		if (!Persister.instance.txInProgress) {
			if ((mustWaitForResponse && CommManager.wasLastCmdReceivedSuccessfully) ||
				!mustWaitForResponse) {
				Debug.Log ("sendEQAllBandsToDSP() called!");
				Persister.instance.memParamChanged = true;
				byte[] EQsChangedValues = new byte[StaticVars.EQ_PARAMS_IN_PRESET];
				for (byte i = 0; i < StaticVars.EQ_PARAMS_IN_PRESET; i++) {
					// Maps −12…+12 dB onto 0…255 and truncates. So −12 gives 0, 0 gives 127 (from
					// 127.5), +3.5 gives 164 and +12 gives 255.
					EQsChangedValues[i] = (byte)(255 * ((EQValues [i] + 12) / 24));
				}
				byte[] hardwareBuffer = new byte[33]
				{
					(byte)CmdType.CmdType_setEQGains, chNumber, EQLinkState,
					EQsChangedValues[0], EQsChangedValues[1], EQsChangedValues[2], EQsChangedValues[3], EQsChangedValues[4],
					EQsChangedValues[5], EQsChangedValues[6], EQsChangedValues[7], EQsChangedValues[8], EQsChangedValues[9],
					EQsChangedValues[10], EQsChangedValues[11], EQsChangedValues[12], EQsChangedValues[13], EQsChangedValues[14],
					EQsChangedValues[15], EQsChangedValues[16], EQsChangedValues[17], EQsChangedValues[18], EQsChangedValues[19],
					EQsChangedValues[20], EQsChangedValues[21], EQsChangedValues[22], EQsChangedValues[23], EQsChangedValues[24],
					EQsChangedValues[25], EQsChangedValues[26], EQsChangedValues[27], EQsChangedValues[28], EQsChangedValues[29] 
				};
				CommManager.sendDataToHardware (hardwareBuffer);
				return;
			}
		}
		Debug.Log ("ERROR!!! sendEQAllBandsToDSP() missed!");
	}

	/// <summary>
	/// Same encoding as the 30-band block. The packet has 13 bytes: command, channel, link state
	/// and 10 PEQ gains.
	/// </summary>
	public static void sendPEQAllBandsToDSP(byte chNumber, List<float> PEQValues, byte EQLinkState,
		bool mustWaitForResponse) {
		if (!Persister.instance.txInProgress) {
			if ((mustWaitForResponse && CommManager.wasLastCmdReceivedSuccessfully) ||
				!mustWaitForResponse) {
				Debug.Log ("sendPEQAllBandsToDSP() called!");
				Persister.instance.memParamChanged = true;
				byte[] PEQsChangedValues = new byte[StaticVars.PEQ_PARAMS];
				for (byte i = 0; i < StaticVars.PEQ_PARAMS; i++) {
					PEQsChangedValues[i] = (byte)(255 * ((PEQValues[i] + 12) / 24));
				}
				byte[] hardwareBuffer = new byte[13]
				{
					(byte)CmdType.CmdType_setPEQGains, chNumber, EQLinkState,
					PEQsChangedValues[0], PEQsChangedValues[1], PEQsChangedValues[2], PEQsChangedValues[3], PEQsChangedValues[4],
					PEQsChangedValues[5], PEQsChangedValues[6], PEQsChangedValues[7], PEQsChangedValues[8], PEQsChangedValues[9]
				};
				CommManager.sendDataToHardware (hardwareBuffer);
				return;
			}
		}
		Debug.Log ("ERROR!!! sendPEQAllBandsToDSP() missed!");
	}

    /// <summary>
    /// On release, draw mode sends the whole curve and normal mode sends just the released band.
    /// </summary>
    public void sliderEQPointerUp(int eqBand) {
		if (!channel.EQBypass) {
			if (eq.drawEQEnabled) {
				sendEQAllBandsToDSP (false);
			} else {
				sendEQBandToDSP (eqBand, false);
			}
		}
    }

	public void sendEQBandToDSP(int eqBand, bool mustWaitForResponse){
		if (!Persister.instance.txInProgress) {
			if ((mustWaitForResponse && CommManager.wasLastCmdReceivedSuccessfully) ||
				!mustWaitForResponse) {
				Debug.Log ("sendEQBandToDSP() called!");
				byte EQGainValue = 0;
				Persister.instance.memParamChanged = true;
				float hwVal = 0f;
				if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off) || 
					channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
					hwVal = channel.EQValuesLeft [eqBand];
				} else if(channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Even)){
					hwVal = channel.EQValuesRight [eqBand];
				}
				// Same 0…255 mapping as the block command. Unlike the block commands, the link
				// state goes last here.
				EQGainValue = (byte)(255 * ((hwVal + 12) / 24));
				byte[] hardwareBuffer = new byte[5]
				{
					(byte)CmdType.CmdType_setEQGain, channel.chNumber, (byte)eqBand, EQGainValue, channel.EQLinkState
				};
				CommManager.sendDataToHardware (hardwareBuffer);
				return;
			}
		}
		Debug.Log ("ERROR!!! sendEQBandToDSP() missed!");
	}

	public void sliderPEQPointerUp(int peqBand) {
		if (!channel.EQBypass) {
			sendPEQBandToDSP (peqBand, false);
		}
		// The release ends the press and the drag even when the send above was skipped.
		_pointerDownEQSlider = false;
		_movingPEQSlider = false;
	}

	/// <summary>
	/// Sends the slot's gain under its list index, so slot 7 goes out as 2. Unless a transfer is in
	/// progress, it also ends any frequency drag: the release x becomes the stored frequency, which
	/// is sent after 1 s.
	/// </summary>
	public void sendPEQBandToDSP(int peqBand, bool mustWaitForResponse){
		if (!Persister.instance.txInProgress) {
			if ((mustWaitForResponse && CommManager.wasLastCmdReceivedSuccessfully) ||
				!mustWaitForResponse) {
				Debug.Log ("sendPEQBandToDSP() called!");
				byte PEQGainValue = 0;
				Persister.instance.memParamChanged = true;
				float hwVal = 0f;
				if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off) || 
					channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
					hwVal = channel.PEQValuesLeft [GetPEQValuesIdx (peqBand)];
				} else if(channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Even)){
					hwVal = channel.PEQValuesRight [GetPEQValuesIdx (peqBand)];
				}
				PEQGainValue = (byte)(255 * ((hwVal + 12) / 24));
				byte[] hardwareBuffer = new byte[5]
				{
					(byte)CmdType.CmdType_setPEQGain, channel.chNumber, (byte)GetPEQValuesIdx (peqBand), PEQGainValue, channel.EQLinkState
				};
				CommManager.sendDataToHardware (hardwareBuffer);
			} else {
				Debug.Log ("ERROR!!! sendPEQBandToDSP() missed!");
			}
			if (_pointerDownEQSlider) {
				_pointerDownEQSlider = false;
			}
			if (_movingPEQSlider) {
				if (_startPEQPointerLocationX != _movePEQPointerLocationX) {
					double newFrequency = calcFrequencyFromPosition (_movePEQPointerLocationX);
					if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off) ||
						channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
						channel.PEQFrequencyLeft [GetPEQValuesIdx (peqBand)] = (float)newFrequency;
					} else {
						channel.PEQFrequencyRight [GetPEQValuesIdx (peqBand)] = (float)newFrequency;
					}
				}
				_movingPEQSlider = false;
				StartCoroutine (sendPEQFreqToDSP_coroutine (peqBand));
			}
		}
	}

	/// <summary>
	/// Walks the plot grid from the left limit, moving (width ÷ 233) per step and multiplying the
	/// frequency by 1.029200527, until it passes x. The result rounds up to the next grid point:
	/// 99.5 steps in gives 25·1.0292^100 ≈ 445 Hz. It never exceeds 20000.
	/// </summary>
	private double calcFrequencyFromPosition(float _newxPosition) {
		float xLimitLeft = calcxLeftLimit ();
		float valueXScale = (calcxRightLimit () - xLimitLeft) / freqToPlot;
		float xPointer = xLimitLeft;
		double frequency = 25.0f;
		while ((frequency <= 20000.0f) && (_newxPosition > xPointer)){
			xPointer += valueXScale;
			frequency *= 1.029200527;
		}
		if (frequency > 20000f) {
			frequency = 20000f;
		}
		return frequency;
	}

	/// <summary>
	/// Inverse of calcFrequencyFromPosition: returns the grid point at or just below the frequency.
	/// 1000 Hz runs the loop 129 times and steps back once, giving left + 128 steps. Below 25 Hz
	/// the loop never runs, so the result lies one step left of the left limit.
	/// </summary>
	private float calcPositionFromFrequency(double _newFrequency) {
		float xLimitLeft = calcxLeftLimit ();
		float valueXScale = (calcxRightLimit () - xLimitLeft) / freqToPlot;
        float xPointer = xLimitLeft;
        double frequency = 25d;
		while ((_newFrequency >= frequency)){
			xPointer += valueXScale;
			frequency *= 1.029200527d;
		}
        xPointer -= valueXScale;
		return xPointer;
	}

	/// <summary>
	/// The stored frequency is read when the second is up, not when the coroutine starts.
	/// </summary>
	IEnumerator sendPEQFreqToDSP_coroutine(int _eqBand) {
		yield return new WaitForSeconds (1);
		sendPEQFreqToDSP (_eqBand);
	}

	IEnumerator sendPEQAllBandsGainToDSPs() {
		yield return new WaitForSeconds (0.2f);
		sendPEQAllBandsToDSP (false);
	}

	private void sendSetEQFlatToDSP() {
		sendSetEQFlatToDSP (channel.chNumber, channel.EQLinkState);
	}

	public static void sendSetEQFlatToDSP(byte chNumber, byte linkState) {
		byte[] hardwareBuffer = new byte[3]
		{
			(byte)CmdType.CmdType_setEQFlat, chNumber, linkState
		};
		CommManager.sendDataToHardware (hardwareBuffer, true);
	}

	private void sendEQBypassToDSP(){
		sendEQBypassToDSP (channel.chNumber, channel.EQBypass);
    }

	public static void sendEQBypassToDSP(byte chNumber, bool EQBypass) {
		byte[] hardwareBuffer = new byte[3]
		{
			(byte)CmdType.CmdType_setEQBypass, chNumber, Convert.ToByte (EQBypass)
		};
		CommManager.sendDataToHardware (hardwareBuffer);
	}

	public static void sendEQTypeToDSP(byte eqType, byte chNumber) {
		byte[] hardwareBuffer = new byte[3]
		{
			(byte)CmdType.CmdType_setEQType, chNumber, eqType
		};
		CommManager.sendDataToHardware (hardwareBuffer);
	}

	/// <summary>
	/// Convert.ToInt32 rounds to the nearest integer with ties to even, so 440.5 becomes 440. The
	/// result is then clamped to 25–20000 Hz before sending.
	/// </summary>
	public void sendPEQFreqToDSP(int eqBand){
		Debug.Log ("sendPEQFreqToDSP() called!");
		Persister.instance.memParamChanged = true;
		int PEQFreq = 0;
		if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off) || 
			channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
			PEQFreq = Convert.ToInt32 (channel.PEQFrequencyLeft [GetPEQValuesIdx (eqBand)]);
		} else {
			PEQFreq = Convert.ToInt32 (channel.PEQFrequencyRight [GetPEQValuesIdx (eqBand)]);
		}
		if (PEQFreq < 25f) {
			PEQFreq = 25;
		} else if (PEQFreq > 20000f) {
			PEQFreq = 20000;
		}
		sendPEQFreqToDSP (channel.chNumber, (byte)eqBand, PEQFreq, channel.EQLinkState);
	}

	public static void sendPEQFreqToDSP(byte chNumber, byte eqBand, int PEQFreq, byte linkState) {
		if (!Persister.instance.txInProgress) {
			// Buffer.BlockCopy copies the ushort in the platform's byte order. On little-endian
			// hardware 1000 (0x03E8) goes out as 0xE8, 0x03.
			ushort[] freqValueTemp = new ushort[1] { (ushort)PEQFreq };
			byte[] freqValue = new byte[2];
			Buffer.BlockCopy (freqValueTemp, 0, freqValue, 0, 2);
			byte[] hardwareBuffer = new byte[6]
			{
				(byte)CmdType.CmdType_setPEQFreq, chNumber, eqBand, freqValue[0], freqValue[1], linkState
			};
			CommManager.sendDataToHardware (hardwareBuffer);
		} else {
			Debug.Log ("ERROR!!! sendPEQFreqToDSP() missed!");
		}
	}

	/// <summary>
	/// Packs all 10 frequencies, truncated to ushort, two bytes each in platform order. With the
	/// command, channel and link state this makes a 23-byte packet.
	/// </summary>
	public static void sendPEQAllFreqsToDSP(byte chNumber, List<float> PEQFreq, byte linkState) {
		if (!Persister.instance.txInProgress) {
			Debug.Log ("sendPEQAllFreqsToDSP() called!");
			Persister.instance.memParamChanged = true;
            byte[] hardwareBuffer = new byte[20];
			for (byte i = 0; i < StaticVars.PEQ_PARAMS; i++){
				ushort[] tempBuffer = new ushort[1]{ (ushort)PEQFreq[i] };
				byte[] freqValue = new byte[2];
				Buffer.BlockCopy (tempBuffer, 0, freqValue, 0, 2);
				hardwareBuffer [i * 2] = freqValue[0];
				hardwareBuffer [(i * 2) + 1] = freqValue[1];
			}
			byte[] hardwareBufferTmp = new byte[23]
			{
				(byte)CmdType.CmdType_setPEQFreqBlock, chNumber, linkState,
				hardwareBuffer[0], hardwareBuffer[1], hardwareBuffer[2], hardwareBuffer[3], hardwareBuffer[4],
				hardwareBuffer[5], hardwareBuffer[6], hardwareBuffer[7], hardwareBuffer[8], hardwareBuffer[9],
				hardwareBuffer[10], hardwareBuffer[11], hardwareBuffer[12], hardwareBuffer[13], hardwareBuffer[14],
				hardwareBuffer[15], hardwareBuffer[16], hardwareBuffer[17], hardwareBuffer[18], hardwareBuffer[19]
			};
			CommManager.sendDataToHardware (hardwareBufferTmp);
		} else {
			Debug.Log ("ERROR!!! sendPEQAllFreqsToDSP() missed!");
		}
	}

	public void sendQFilterToDSP(int eqBand, bool mustWaitForResponse) {
		Debug.Log ("sendQFilterToDSP() called!");
		Persister.instance.memParamChanged = true;
		float QFilter = 0.0f;
		if (channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_Off) || 
			channel.EQLinkState == (byte)(OutputChannel.EQLinkStates.Link_On)) {
			QFilter = channel.QValuesLeft [GetPEQValuesIdx (eqBand)];
		} else {
			QFilter = channel.QValuesRight [GetPEQValuesIdx (eqBand)];
		}
		sendQFilterToDSP (channel.chNumber, (byte)eqBand, QFilter, channel.EQLinkState, mustWaitForResponse);
	}

	public static void sendQFilterToDSP(byte chNumber, byte eqBand, float QFilter, byte linkState,
		bool mustWaitForResponse) {
		if (!Persister.instance.txInProgress) {
			if ((mustWaitForResponse && CommManager.wasLastCmdReceivedSuccessfully) ||
				!mustWaitForResponse) {
				// Maps Q as (Q − 0.25) ÷ 30 × 65535, truncated. So 0.25 gives 0, 2.87 gives 5723
				// and 30 gives 64988.
				ushort[] tmpBuffer = new ushort[1]{ (ushort)(((QFilter - 0.25f) / 30.0f) * 65535f) };
				byte[] QFilterBuffer = new byte[2];
				Buffer.BlockCopy (tmpBuffer, 0, QFilterBuffer, 0, 2);
				byte[] hardwareBuffer = new byte[6]
				{
					(byte)CmdType.CmdType_setPEQQFilter, chNumber, eqBand, QFilterBuffer[0], QFilterBuffer[1], linkState
				};
				CommManager.sendDataToHardware (hardwareBuffer);
				return;
			}
		}
		Debug.Log ("ERROR!!! sendQFilterToDSP() missed!");
	}

	/// <summary>
	/// Uses the same Q encoding as sendQFilterToDSP for all 10 bands, two bytes each, in a 23-byte
	/// packet.
	/// </summary>
	public static void sendPEQAllQFilterToDSP(byte chNumber, List<float> QFilter, byte linkState) {
		if (!Persister.instance.txInProgress) {
			Persister.instance.memParamChanged = true;
            byte[] hardwareBuffer = new byte[20];
			for (byte i = 0; i < StaticVars.PEQ_PARAMS; i++){
				ushort[] tempBuffer = new ushort[1]{ (ushort)(((QFilter[i] - 0.25f) / 30.0f) * 65535.0f) };
				byte[] PEQQFilter = new byte[2];
				Buffer.BlockCopy (tempBuffer, 0, PEQQFilter, 0, 2);
				hardwareBuffer [i * 2] = PEQQFilter[0];
				hardwareBuffer [(i * 2) + 1] = PEQQFilter[1];
			}
			byte[] hardwareBufferTemp = new byte[23]
			{
				(byte)CmdType.CmdType_setPEQQFilterBlock, chNumber, linkState,
                hardwareBuffer[0], hardwareBuffer[1], hardwareBuffer[2], hardwareBuffer[3], hardwareBuffer[4],
				hardwareBuffer[5], hardwareBuffer[6], hardwareBuffer[7], hardwareBuffer[8], hardwareBuffer[9],
				hardwareBuffer[10], hardwareBuffer[11], hardwareBuffer[12], hardwareBuffer[13], hardwareBuffer[14],
				hardwareBuffer[15], hardwareBuffer[16], hardwareBuffer[17], hardwareBuffer[18], hardwareBuffer[19]
			};
			CommManager.sendDataToHardware (hardwareBufferTemp);
		} else {
			Debug.Log ("ERROR!!! sendPEQAllQFilterToDSP() missed!");
		}
	}
}
