/*
 * Runs the application's top header bar: four dropdown menus (product, site file, tools, help), a
 * hardware connection indicator, and the PIN, reset, firmware-update and file dialogs behind them.
 * Menu picks come in through the dropdown value-change handlers, which match the shown caption
 * against localized text. Actions that need a user answer store the pending choice in private
 * flags, show a message or input box, and finish in the button delegate that box calls. Other
 * classes talk to the panel through public static fields, and Update checks and clears those
 * fields every frame. Most persistent state (file names, PIN, change flags, current device) lives
 * on Persister.instance, and the panel reads and writes it directly.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using SimpleFileBrowser;

/// <summary>
/// A MonoBehaviour placed once in the header. Its dialogs are created in InitPanel, so every
/// handler that touches pinForm, inputForm or the message boxes expects Start to have found
/// JSONReader.instance and run InitPanel first.
/// </summary>
public class HeaderPanel : MonoBehaviour
{

	/// <summary>
	/// Starts as an empty lambda so ChangeProduct can invoke it even when no class has subscribed.
	/// Subscribers receive the device that has just become current.
	/// </summary>
	public static Action<Device> onDeviceSelected = (Device selectedDevice) => {  };
	/// <summary>
	/// Acts as a one-shot gate for the "connection lost" box in Update. Update clears it after
	/// showing the box, and in this class only the OK handler of that box sets it again, which
	/// re-arms it for the next loss.
	/// </summary>
	public static bool mustShowHardwareOfflineMessage = false;
	/// <summary>
	/// -1 means nothing is pending. ChangeProduct stores an index here, and Update applies it to
	/// the product dropdown on the next frame and then resets it to -1.
	/// </summary>
	public static int newProductDropdownIndex = -1;
	/// <summary>
	/// Other code raises this flag when a site file's product does not match the connected
	/// hardware. Update shows the warning once, clears the current file name and then lowers the
	/// flag.
	/// </summary>
	public static bool mustShowFileNotLoadedWarning = false;
	/// <summary>
	/// Static counterpart of Persister.instance.mustUpdateToolsMenu. Update rebuilds the Tools menu
	/// once whenever either one is set.
	/// </summary>
	public static bool mustUpdateToolsMenu = false;

	private static string currentLang; 

	/// <summary>
	/// Prefab cloned twice in InitPanel: once for the PIN form and once for the generic text input
	/// form.
	/// </summary>
	public InputBoxModifier inputBoxPrefab;
	private InputBoxModifier pinForm;
	private InputBoxModifier inputForm;

	/// <summary>
	/// Each of the four menus is read through its caption text, not its index, because some entries
	/// appear or disappear depending on state.
	/// </summary>
	public Dropdown ProductDropdown;
	public Dropdown SiteFileDropdown;
	public Dropdown ToolsDropdown;
	public Dropdown HelpDropdown;

	/// <summary>
	/// Prefab cloned in InitPanel for every message box the panel shows. Each clone is parented to
	/// the scene root.
	/// </summary>
	public MessageBox messageBoxPrefab;
	private MessageBox resetHWSettingsMessage;
	private MessageBox paramsChangedMessage;
	private MessageBox autoconnetAudioStreamMessage;
	private MessageBox hardwareWentOffline;
	/// <summary>
	/// The generic boxes are static, so any code can reach them without a reference to the panel.
	/// Their button delegates are reassigned by each caller before showing, so a caller that leaves
	/// the old ones in place gets whatever delegate the last user set.
	/// </summary>
	public static MessageBox pleaseWaitMessage;
	public static MessageBox messageBox;

	/// <summary>
	/// The Bluetooth device picker opened by the "Scan for devices..." tools entry.
	/// </summary>
	public BluetoothDeviceList BTDeviceList;

	/// <summary>
	/// The first two flags tell resetDeviceSettings whether to send a reset and whether it should
	/// include the PIN. The rest record which menu action is waiting for an answer from a message
	/// box. The params-changed handlers read them and then clear all of them.
	/// </summary>
	private bool _mustResetHardwareSettings = false;
	private bool _mustResetPIN = false;
	private bool _newFileOptionWasSelected = false;
	private bool _openOptionWasSelected = false;
	private bool _shouldOpenSiteFileOpenDialog = false;
	private bool _shouldCreateNewFileAfterSave = false;
	private bool _saveOptionWasSelected = false;
	private bool _saveAsOptionWasSelected = false;
	private bool _openRTAOptionWasSelected = false;
	private bool _saveRTAOptionWasSelected = false;
	private bool _saveAsRTAOptionWasSelected = false;
	private bool _enableAudioStreamerAutoconnectWasSelected = false;
	private bool _disableAudioStreamerAutoconnectWasSelected = false;

	/// <summary>
	/// Holds the file browser result between the firmware file dialog and the confirm box, because
	/// updateFirmwareYesMessageBox runs later, from a button delegate.
	/// </summary>
	private string[] binaryPaths;
	private string[] dfuPaths;

	/// <summary>
	/// Shows the connection LED sprite. The label beside it is also used as the state marker in
	/// Update: while it is disabled, the connected layout has already been applied.
	/// </summary>
	public Image bluetoothStatusImage;
	public Text HWConnectionStatusLabel;

	/// <summary>
	/// Counts entries of the new PIN in the change-PIN flow. The first entry is stored and the
	/// second must match it. The Change PIN menu entry and the cancel handler set it back to 0.
	/// </summary>
	private byte _timesPINEntered;

	/// <summary>
	/// Without the JSON device data this scene cannot be built, so the panel switches to the
	/// "AppLoader" scene and never runs InitPanel.
	/// </summary>
	void Start()
	{
		if (JSONReader.instance == null)
		{
			SceneManager.LoadScene("AppLoader");
		}
		else
		{
			InitPanel();
		}
	}

	/// <summary>
	/// Awake runs before Start, so the language is known before any menu is built. When no
	/// preference has been saved, it falls back to "EN".
	/// </summary>
	void Awake(){
		if (PlayerPrefs.HasKey ("actual_lang")) {
			currentLang = PlayerPrefs.GetString("actual_lang");
		} else {
			currentLang = "EN";
		}

	}

	/// <summary>
	/// Polled every frame. It reacts to the connection state and to the static request flags set by
	/// other classes. Each request flag is cleared right after it is handled, so each request runs
	/// once.
	/// </summary>
	void Update ()
	{
		// A held key combination (left Command, A and C together), accepted only while connected
		// and after the master PIN has been entered, opens the Bluetooth name prompt. Its OK
		// button is wired to changeNameBluetoothDevice.
		if ( (Persister.instance != null) && (Persister.instance.hardwareIsAlive) && (Persister.instance.masterPINWasEntered) 
			&& Input.GetKey(KeyCode.LeftCommand) && Input.GetKey(KeyCode.A) && Input.GetKey(KeyCode.C))
		{
			inputForm.setOKBtnDelegate (changeNameBluetoothDevice);
			inputForm.setCancelBtnDelegate (null);
			inputForm.setPromptText (JsonController.GetText (TextID.bluetooth_serial_number, "Please enter the Bluetooth module serial number:\n(7 chars max)"));
			inputForm.Show ();
		}

		// The connection indicator switches only on transitions. The label's enabled state shows
		// which layout is active, so the sprite loading and repositioning below run once per
		// change, not every frame.
		if (Persister.instance != null) 
		{
			if (Persister.instance.hardwareIsAlive)
			{
				// The connected layout is applied only when either transport, USB or Bluetooth,
				// was chosen and reports connected. Until then the offline layout stays on screen,
				// even if the hardware is already marked alive.
				if (((USB_FTDI.instance != null && USB_FTDI.instance.wasSelected () && USB_FTDI.instance.isConnected ()) 
						|| (BluetoothManager.instance != null && BluetoothManager.instance.wasSelected () && BluetoothManager.instance.isConnected ())) 
					&& (this.HWConnectionStatusLabel.enabled))
				{
					Texture2D t = Resources.Load("ledAccuBassActive") as Texture2D;
					this.bluetoothStatusImage.sprite = Sprite.Create(t, new Rect(0, 0, t.width, t.height), Vector2.zero);
					this.HWConnectionStatusLabel.enabled = false;
					// Moves the product dropdown up to the site file dropdown's height. The X
					// position is kept.
					this.ProductDropdown.GetComponent<RectTransform> ().transform.position = new Vector3 (this.ProductDropdown.GetComponent<RectTransform> ().transform.position.x, this.SiteFileDropdown.GetComponent<RectTransform> ().transform.position.y);

					// Hiding the "Arrow" child removes the visual cue that the product list can be
					// opened while hardware is attached.
					foreach( RectTransform child in this.ProductDropdown.GetComponentsInChildren<RectTransform>()){
						if (child.name == "Arrow") {
							child.gameObject.SetActive (false);
						}
					}

					// A Tools rebuild requested through Persister is applied here only on the
					// frame when the connected layout is first applied.
					if (Persister.instance.mustUpdateToolsMenu) {
						updateToolsMenu ();
						Persister.instance.mustUpdateToolsMenu = false;
					}
				}
			}
			else if (!this.HWConnectionStatusLabel.enabled)
			{
				// Offline layout: inactive LED, label visible, and the product dropdown placed one
				// dropdown height above the panel's own position.
				Texture2D t = Resources.Load("ledAccuBassInactive") as Texture2D;
				this.bluetoothStatusImage.sprite = Sprite.Create(t, new Rect(0, 0, t.width, t.height), Vector2.zero);
				this.HWConnectionStatusLabel.enabled = true;
				this.ProductDropdown.GetComponent <RectTransform> ().transform.position = new Vector3(this.ProductDropdown.GetComponent<RectTransform> ().transform.position.x, this.GetComponent<RectTransform> ().transform.position.y + this.ProductDropdown.GetComponent<RectTransform> ().sizeDelta.y );

				// The status label is moved to line up horizontally with the product dropdown, and
				// the arrow is shown again.
				foreach( RectTransform child in this.ProductDropdown.GetComponentsInChildren<RectTransform>()){
					if (child.name == "Arrow") {
						child.gameObject.SetActive (true);
						this.HWConnectionStatusLabel.GetComponent<RectTransform> ().transform.position = new Vector3(this.ProductDropdown.GetComponent<RectTransform> ().transform.position.x , this.HWConnectionStatusLabel.GetComponent<RectTransform> ().transform.position.y );
					}
				}

				// Offline, the full device list comes back, in place of the single entry that
				// updateProductDropdownIndex may have left.
				loadProductNamesInDropdown();
			}
		}

		// The lost-connection check runs only when at least one transport manager exists.
		if ((USB_FTDI.instance != null ) || ( BluetoothManager.instance != null)) 
		{
			// Both conditions must hold. Because the flag is cleared here, the box is not shown
			// again on the next frames while the hardware stays offline.
			if (CommManager.didHardwareGoOffline () && mustShowHardwareOfflineMessage) {
				hardwareWentOffline.Show (JsonController.GetText (TextID.connection_hardware_lost, "Connection with hardware has been lost!\nPlease check your connections."), JsonController.GetText (TextID.ok, "OK"), "");
				mustShowHardwareOfflineMessage = false;
			}
		}

		// Applies an index stored by ChangeProduct. That method is static and so cannot reach the
		// dropdown itself.
		if (newProductDropdownIndex != -1) 
		{
			updateProductDropdownIndex (newProductDropdownIndex);
			newProductDropdownIndex = -1;
		}

		// The message is built from three localized parts, with the site file's product and the
		// hardware's product in parentheses between them.
		if (mustShowFileNotLoadedWarning) {
			messageBox.setLeftBtnDelegate (null);
			messageBox.setRightBtnDelegate (null);
			messageBox.Show (JsonController.GetText (TextID.file_not_loaded_warning_1, "The product specified in the site file") + " (" + Persister.instance.siteFileProduct + ") " + JsonController.GetText (TextID.file_not_loaded_warning_2, "doesn't match the hardware currently connected") + " (" + Persister.instance.hardwareProduct + ").\n\n" + JsonController.GetText (TextID.file_not_loaded_warning_3, "File loading aborted!"), JsonController.GetText (TextID.ok, "OK"), "");

			// Clearing the name removes the "Save" entry when updateSiteFileMenu rebuilds the
			// menu, because the rejected file must not be written over.
			Persister.instance.currentFileName = "";
			updateSiteFileMenu ();

			mustShowFileNotLoadedWarning = false;
		}

		// Clearing the flag after the rebuild means several requests made within one frame cause a
		// single rebuild.
		if (mustUpdateToolsMenu) {
			updateToolsMenu ();
			mustUpdateToolsMenu = false;
		}
	}

	/// <summary>
	/// Called once from Start. It fills the menus, creates all dialog instances from the prefabs,
	/// and then starts a fresh unnamed file.
	/// </summary>
	private void InitPanel()
	{
		// updateSiteFileMenu clears the options itself. It needs Persister.instance to decide
		// whether to add the Save entries.
		this.SiteFileDropdown.ClearOptions();
		updateSiteFileMenu();

		this.ToolsDropdown.ClearOptions();

		// HELP
		HelpDropdown.ClearOptions();

		// Product names come from JSONReader.instance.devices, in list order. Dropdown indexes
		// therefore equal device indexes, and ChangeProduct relies on that.
		loadProductNamesInDropdown();
		updateToolsMenu();

		List<string> HelpOptions = new List<string> ();
		HelpOptions.Add (JsonController.GetText (TextID.help, "Help"));
		HelpOptions.Add (JsonController.GetText (TextID.videos, "Videos"));
		HelpOptions.Add (JsonController.GetText (TextID.privacy_policy, "Privacy policy"));
		HelpOptions.Add (JsonController.GetText (TextID.about, "About"));
		HelpOptions.Add (JsonController.GetText (TextID.send_bug_report, "Send bug report") );
		HelpDropdown.AddOptions (HelpOptions);

		// The product dropdown's handler is added in code here. OnDestroy later removes all
		// listeners from all four dropdowns.
		ProductDropdown.onValueChanged.AddListener(delegate {
			this.OnValueChangedProductDropdown(ProductDropdown);
		});

		// Reset HW form
		resetHWSettingsMessage = Instantiate(this.messageBoxPrefab);
		// Passing false to SetParent keeps the prefab's local layout under the root, instead of
		// keeping its world position.
		resetHWSettingsMessage.gameObject.transform.SetParent(this.transform.root, false);
		resetHWSettingsMessage.setRightBtnDelegate(yesBtnResetHWSettingsMsg);

		// Params changed form
		paramsChangedMessage = Instantiate(this.messageBoxPrefab);
		paramsChangedMessage.gameObject.transform.SetParent(this.transform.root, false);
		paramsChangedMessage.setRightBtnDelegate(yesBtnParamsChangedMsg);
		paramsChangedMessage.setLeftBtnDelegate (noBtnParamsChangedMsg);

		// Audio streamer auto-connect form
		autoconnetAudioStreamMessage = Instantiate(this.messageBoxPrefab);
		autoconnetAudioStreamMessage.gameObject.transform.SetParent(this.transform.root, false);
		autoconnetAudioStreamMessage.setRightBtnDelegate(yesBtnAutoconnChangedMsg);
		autoconnetAudioStreamMessage.setLeftBtnDelegate (noBtnAutoconnChangedMsg);

		// message when hardware goes offline
		hardwareWentOffline = Instantiate(this.messageBoxPrefab);
		// The offline box gets only a left delegate. Update shows it with OK as the left label and
		// an empty right label.
		hardwareWentOffline.gameObject.transform.SetParent(this.transform.root, false);
		hardwareWentOffline.setLeftBtnDelegate (OKBtnHardwareWentOfflineMessage);

		// Disclaimer form (generic)
		messageBox = Instantiate(this.messageBoxPrefab);
		messageBox.gameObject.transform.SetParent(this.transform.root, false);

		// Please wait form (generic)
		pleaseWaitMessage = Instantiate(this.messageBoxPrefab);
		pleaseWaitMessage.gameObject.transform.SetParent(this.transform.root, false);

		// Validate PIN form
		pinForm = Instantiate(this.inputBoxPrefab);
		pinForm.gameObject.transform.SetParent(this.transform.root, false);
		pinForm.setOKBtnDelegate(changePINFormOKButton);
		pinForm.setCancelBtnDelegate(changePINFormCancelButton);
		pinForm.setPromptText(JsonController.GetText(TextID.enter_new_pin, "Please enter new PIN:") );

		// Generic Input form
		inputForm = Instantiate(this.inputBoxPrefab);
		inputForm.gameObject.transform.SetParent(this.transform.root, false);

		// Both flags are cleared so the createNewFile call below starts from a neutral state.
		// _mustResetHardwareSettings is still false at this point, so no reset command is sent at
		// startup.
		_newFileOptionWasSelected = false;
		_saveAsOptionWasSelected = false;
		createNewFile();
	}

	/// <summary>
	/// Rebuilds the product list with every known device, in the same order as
	/// JSONReader.instance.devices.
	/// </summary>
	private void loadProductNamesInDropdown()
	{
		this.ProductDropdown.ClearOptions();

		List<string> Products = new List<string>();
		for (int i=0; i<JSONReader.instance.devices.Count; i++)
		{
			Products.Add(JSONReader.instance.devices[i].name);
		}

		// Finally, add all the options to the Product dropdown
		this.ProductDropdown.AddOptions(Products);
	}

	/// <summary>
	/// Reads the text, closes the prompt, and accepts at most 7 characters. An empty entry is
	/// accepted and sent as a name made entirely of zero padding.
	/// </summary>
	private void changeNameBluetoothDevice()
	{
		string userInput = inputForm.getUserInput ();
		inputForm.Hide ();

		// Example: "ABC12" has length 5, so the success message is shown and the name is sent.
		// "ABCDEFGH" has length 8, so only the error message appears and nothing is sent.
		if (userInput.Length <= 7) 
		{
			messageBox.Show (JsonController.GetText (TextID.change_bluetooth_name_ok, "Bluetooth device's name successfully changed! Please, power cycle your hardware and restart the app in order to complete the process."), JsonController.GetText (TextID.ok, "OK"), "");

			// SEND SERIAL NO TO HARDWARE
			byte[] bluetoothDeviceName= System.Text.Encoding.ASCII.GetBytes (userInput);

			// ASCII encoding gives one byte per character; characters outside ASCII become '?'.
			// sendBluetoothDeviceNameToHardware pads the result to 7 bytes.
			sendBluetoothDeviceNameToHardware (bluetoothDeviceName);

		} 
		else 
		{
			messageBox.Show (JsonController.GetText (TextID.change_bluetooth_name_error, "ERROR!\nBluetooth device's name can't have more than 7 characters.\nDevice's name not updated!"), JsonController.GetText (TextID.ok, "OK"), "");
		}
	}


	//new file
	private void validatePINFormOKButtonNewFile()
	{
		// First step of a New request made while the hardware is alive. When the stored PIN is
		// null, the form just closes and no message is shown.
		String userInput = pinForm.getUserInput();
		Debug.Log("PIN entered");
		pinForm.Hide();

		if (Persister.instance.hardwarePIN != null) 
		{
			// A correct PIN leads to a Yes/No box. Yes calls
			// resetHardwareSettingsAndCreateNewFile, which sends a reset that keeps the PIN.
			if(Persister.instance.hardwarePIN.Equals(userInput))
			{
				messageBox.setLeftBtnDelegate (null);
				messageBox.setRightBtnDelegate (resetHardwareSettingsAndCreateNewFile);
				messageBox.Show (JsonController.GetText (TextID.validate_pin_ok, "This will reset the current hardware settings.\n\nAre you sure you'd like to continue?"), JsonController.GetText (TextID.no, "No"), JsonController.GetText (TextID.yes, "Yes"));
			}
			else
			{
				messageBox.Show (JsonController.GetText (TextID.validate_pin_wrong, "Wrong PIN!\nPlease try again."), JsonController.GetText (TextID.ok, "OK"), "");
			}
		}
	}

	private void validatePINFormCancelButtonNewFile()
	{
		// Cancel clears both delegates, so pressing OK on the notice does nothing else.
		pinForm.Hide();
		messageBox.setLeftBtnDelegate (null);
		messageBox.setRightBtnDelegate (null);
		messageBox.Show (JsonController.GetText (TextID.file_not_created, "File not created!"), JsonController.GetText (TextID.ok, "OK"), "");
	}

	//ResetHWSettings
	private void validatePINFormOKButtonResetHWSettings()
	{
		// Same PIN check as the New flow. Here a match opens resetHWSettingsMessage, whose Yes
		// handler resets the hardware and also sets the PIN back to "1234".
		String userInput = pinForm.getUserInput();
		Debug.Log("PIN entered");
		pinForm.Hide();

		if (Persister.instance.hardwarePIN != null)
		{
			if(Persister.instance.hardwarePIN.Equals(userInput))
			{
				Debug.Log("PIN is correct!");
				resetHWSettingsMessage.Show(JsonController.GetText(TextID.reset_hw_settings, "Are you sure you'd like to reset H/W to factory settings?\nThis will also reset the PIN to '1234'."), JsonController.GetText(TextID.no, "No"), JsonController.GetText(TextID.yes, "Yes"));
			}
			else
			{
				Debug.Log("PIN is wrong!");
				messageBox.Show(JsonController.GetText(TextID.validate_pin_wrong, "Wrong PIN!\nPlease try again."), JsonController.GetText(TextID.ok, "OK"), "");
			}
		}
	}

	private void validatePINFormCancelButtonResetHWSettings()
	{
		// Leaves the hardware untouched and says so.
		pinForm.Hide();
		messageBox.setLeftBtnDelegate (null);
		messageBox.setRightBtnDelegate (null);
		messageBox.Show (JsonController.GetText (TextID.hardware_settings_not_reset, "Hardware settings not reset!"), JsonController.GetText (TextID.ok, "OK"), "");
	}


	//Change PIN
	private void enterPINFormOKButton()
	{
		// First step of Change PIN. The menu handler has already asked the hardware for its PIN
		// through CommManager.getPINFromHW before showing this form.
		String userInput = pinForm.getUserInput();
		Debug.Log("PIN entered");
		pinForm.Hide();

		if (Persister.instance.hardwarePIN != null)
		{
			if(Persister.instance.hardwarePIN.Equals(userInput))
			{
				Debug.Log("PIN is correct!");
				// The same form is reused for the new PIN. Its OK button moves to
				// changePINFormOKButton, where _timesPINEntered decides whether this is the first
				// or the second entry.
				pinForm.setPromptText(JsonController.GetText(TextID.enter_new_pin, "Please enter new PIN:"));
				pinForm.setOKBtnDelegate(changePINFormOKButton);
				pinForm.Show();
			}
			else
			{
				Debug.Log("PIN is wrong!");
				messageBox.Show(JsonController.GetText(TextID.validate_pin_wrong, "Wrong PIN!\nPlease try again."), JsonController.GetText(TextID.ok, "OK"), "");
			}
		}
	}

	// this is used for entering the new PIN
	string _firstNewPIN = "";

	/// <summary>
	/// Two-entry confirmation. Entry one is kept in _firstNewPIN and the form is shown again. Entry
	/// two is compared with it using ordinal string equality.
	/// </summary>
	private void changePINFormOKButton()
	{
		String userInput = pinForm.getUserInput();
		Debug.Log("New PIN entered");
		pinForm.Hide();

		// The counter is a byte and starts at 0 from the menu handler, so the first OK makes it 1,
		// which is below 2.
		this._timesPINEntered ++;

		if (_timesPINEntered < 2) 
		{
			_firstNewPIN = userInput;
			pinForm.setPromptText (JsonController.GetText (TextID.enter_new_pin_again, "Please enter new PIN again:"));
			pinForm.Show ();
		} 
		else 
		{
			if (_firstNewPIN.Equals (userInput)) 
			{
				Debug.Log ("PIN was changed!!!");
				// The new PIN is stored locally before it is sent, so later PIN checks in this
				// session compare against it.
				Persister.instance.hardwarePIN = userInput;

				// SEND PIN TO HARDWARE
				byte[] newPIN = System.Text.Encoding.ASCII.GetBytes (userInput);

				sendPINToHardware (newPIN);

				messageBox.Show (JsonController.GetText (TextID.change_pin_ok, "PIN has been changed successfully!"), JsonController.GetText (TextID.ok, "OK"), "");
			} 
			else 
			{
				Debug.Log ("PIN incorrect!");
				// When the two entries differ, nothing is stored or sent.
				messageBox.Show (JsonController.GetText (TextID.pin_not_match, "PINs don't match! Please try again."), JsonController.GetText (TextID.ok, "OK"), "");
			}
		}
	}

	private void changePINFormCancelButton()
	{
		// Resets the counter and the OK delegate so the next time the form opens it starts again
		// at the first entry.
		pinForm.Hide();
		_timesPINEntered = 0;
		pinForm.setOKBtnDelegate(changePINFormOKButton);
	}


	/// <summary>
	/// Yes stores the current preset in memory and in hardware first, unless the prompt was about
	/// RTA memories, then runs the file action the user picked. The menu handler sets exactly one
	/// choice flag.
	/// </summary>
	private void yesBtnParamsChangedMsg()
	{
		// For the two RTA choices, the Yes answer only confirms overwriting, so the current preset
		// is not stored and memParamChanged stays as it was.
		if (!_openRTAOptionWasSelected && !_saveRTAOptionWasSelected)
		{
			Persister.instance.memParamChanged = false;
			MemoriesModifier.storePreset (MemoriesModifier.currentPreset);
			MemoriesModifier.storePresetInHardware ((byte)MemoriesModifier.currentPreset);
		}

		if (_newFileOptionWasSelected) 
		{
			// Without a file name the save dialog runs later, so New waits for it like Open.
			_shouldCreateNewFileAfterSave = String.IsNullOrEmpty (Persister.instance.currentFileName);
			// saveToFile writes straight away when a file name exists. In that case the new file
			// is created right after. Otherwise the save dialog's coroutine creates it once the
			// save succeeds.
			saveToFile ();
			if (!_shouldCreateNewFileAfterSave)
				createNewFile ();
		} 
		else if (_openOptionWasSelected) 
		{
			// The flag asks whichever save path runs to open the Open dialog after writing, either
			// saveToFile right away or the save dialog's coroutine later.
			_shouldOpenSiteFileOpenDialog = true;
			saveToFile ();
		} 
		else if (_saveOptionWasSelected) 
		{
			saveToFile ();
		} 
		else if (_saveAsOptionWasSelected) 
		{
			showSiteFileSaveDialog ();
		} 
		else if (_openRTAOptionWasSelected) 
		{
			showRTAFileOpenDialog ();
		} 
		else if (_saveRTAOptionWasSelected) 
		{
			saveRTAToFile ();
		} 
		else if (_saveAsRTAOptionWasSelected) 
		{
			showRTAFileSaveDialog ();
		} 

		// Every choice flag is cleared whichever branch ran, so a later box cannot act on an old
		// choice.
		_newFileOptionWasSelected = false;
		_openOptionWasSelected = false;
		_saveOptionWasSelected = false;
		_saveAsOptionWasSelected = false;
		_openRTAOptionWasSelected = false;
		_saveRTAOptionWasSelected = false;
		_saveAsRTAOptionWasSelected = false;
	}

	/// <summary>
	/// "No" skips storing the preset but still runs the chosen site file action. For the RTA
	/// choices it does nothing beyond clearing the flags.
	/// </summary>
	private void noBtnParamsChangedMsg()
	{
		if (_newFileOptionWasSelected) 
		{
			createNewFile ();
		} 
		else if (_openOptionWasSelected)  
		{
			showSiteFileOpenDialog ();
		}
		else if (_saveOptionWasSelected) 
		{
			// Save with "No" still writes the file, using the current in-memory parameters.
			saveToFile ();
		} 
		else if (_saveAsOptionWasSelected) 
		{
			showSiteFileSaveDialog ();
		} 

		_newFileOptionWasSelected = false;
		_openOptionWasSelected = false;
		_saveOptionWasSelected = false;
		_saveAsOptionWasSelected = false;
		_openRTAOptionWasSelected = false;
		_saveRTAOptionWasSelected = false;
		_saveAsRTAOptionWasSelected = false;
	}

	/// <summary>
	/// Runs after the restart warning is confirmed. It stores the setting, sends it to the
	/// hardware, and rebuilds Tools so the entry flips between Enable and Disable.
	/// </summary>
	private void yesBtnAutoconnChangedMsg() 
	{
		if (_disableAudioStreamerAutoconnectWasSelected) 
		{
			Persister.instance.streamAutoconnect = false;
			this.setAutoconnectcAudioStreamer (false);
			updateToolsMenu ();
		} 
		else if (_enableAudioStreamerAutoconnectWasSelected) 
		{
			Persister.instance.streamAutoconnect = true;
			this.setAutoconnectcAudioStreamer (true);
			updateToolsMenu ();
		} 

		_disableAudioStreamerAutoconnectWasSelected = false;
		_enableAudioStreamerAutoconnectWasSelected = false;
	}

	/// <summary>
	/// Declining only clears the pending choice. Nothing is sent.
	/// </summary>
	private void noBtnAutoconnChangedMsg()
	{
		_disableAudioStreamerAutoconnectWasSelected = false;
		_enableAudioStreamerAutoconnectWasSelected = false;
	}

	private void yesBtnResetHWSettingsMsg()
	{
		// Both flags are read later by resetDeviceSettings, which createNewFile calls. Setting
		// _mustResetPIN makes the PIN go back to "1234".
		_mustResetHardwareSettings = true;
		_mustResetPIN = true;
		MemoriesModifier.avoid_memParamChanged_SetTrue (1.5f, true);
		createNewFile();
	}

	private void OKBtnHardwareWentOfflineMessage()
	{
		// Tells the reconnect logic whether a preset recall is needed after reconnecting. That
		// depends on whether memory parameters had changed before the loss.
		if (Persister.instance.memParamChanged) {			
			Persister.instance.recallAfterLostConnection = true; // preset recall
		} else {
			Persister.instance.recallAfterLostConnection = false; // stored ready only information
		}
		// Re-arms the lost-connection box for the next time the hardware drops.
		mustShowHardwareOfflineMessage = true;

		// Reconnection is always requested through the USB manager here, whichever transport was
		// in use.
		USB_FTDI.instance.reconnectHardware (true);
	}


	private void updateSiteFileMenu()
	{
		// Section headers and the "--------" separator are entries too. The handler ignores them
		// because their captions match no action.
		this.SiteFileDropdown.ClearOptions();
		List<string> Files = new List<string>();
		Files.Add (JsonController.GetText (TextID.site_file_manager, "Site file manager"));
		Files.Add(JsonController.GetText(TextID._new, "    New") );
		Files.Add(JsonController.GetText(TextID.open, "    Open") );
		// "Save" is listed only when a site file name is known, and "Save RTA file" only when an
		// RTA file name is known. Entry positions therefore shift, which is why picks are matched
		// by caption text.
		if (!String.IsNullOrEmpty (Persister.instance.currentFileName)) {
			Files.Add (JsonController.GetText (TextID.save, "    Save"));
		}
		Files.Add(JsonController.GetText(TextID.save_as, "    Save as...") );
		Files.Add ("--------");
		Files.Add (JsonController.GetText (TextID.rta_file_manager, "RTA file manager"));
		Files.Add (JsonController.GetText (TextID.open_rta, "    Open RTA file..."));
		if (!string.IsNullOrEmpty (Persister.instance.currentRTAFileName)) {
			Files.Add (JsonController.GetText (TextID.save_rta, "    Save RTA file"));
		}
		Files.Add (JsonController.GetText (TextID.save_as_rta, "    Save as RTA file..."));
		this.SiteFileDropdown.AddOptions(Files);
	}

	//PRODUCT DROPDOWN
	private bool mustIgnoreNextProductChange = false;
	public void OnValueChangedProductDropdown(Dropdown target)
	{
		// in case hardware has gone offline
		if (target.value != Persister.instance.currentDeviceIndex) {

			// updateProductDropdownIndex sets this flag before it changes the value itself, so the
			// change made in code does not trigger the confirm box.
			if (mustIgnoreNextProductChange) 
			{
				mustIgnoreNextProductChange = false;
			}
			else 
			{
				messageBox.setLeftBtnDelegate (changeProductMessageNo);
				messageBox.setRightBtnDelegate (changeProductMessageYes);
				messageBox.Show (JsonController.GetText (TextID.change_product, "Changing product will reset current settings.\nWould you like to continue?"), JsonController.GetText (TextID.no, "No"), JsonController.GetText (TextID.yes, "Yes"));
			}
		}
		// Stored on every call, so the Yes delegate can read the index chosen before the box was
		// shown.
		potentialNewProduct = target.value;
	}

	private int potentialNewProduct;
	private void changeProductMessageYes()
	{
		// A product switch applies the device defaults and leaves the session without a file name,
		// so Save disappears from the menu.
		ChangeProduct(potentialNewProduct, true);
		Persister.instance.currentFileName = "";
		updateSiteFileMenu ();
	}

	private void changeProductMessageNo()
	{
		// Declining puts the dropdown back on the current device index.
		updateProductDropdownIndex (Persister.instance.currentDeviceIndex);
	}

	public void updateProductDropdownIndex( int index){

		// While alive, the list is cut down to the one current device. With a single option the
		// dropdown cannot hold an index above 0, so the value ends up at 0.
		if (Persister.instance.hardwareIsAlive) {
			// in case hardware has gone offline
			this.ProductDropdown.ClearOptions ();
			List<string> Product = new List<string> ();
			Product.Add (Persister.instance.currentDevice.name);
			this.ProductDropdown.AddOptions (Product);
			mustIgnoreNextProductChange = true;
		} else {
			mustIgnoreNextProductChange = false;
		}

		// Assigning a different value raises onValueChanged right away. That reaches
		// OnValueChangedProductDropdown while the ignore flag is still set.
		this.ProductDropdown.value = index;
		// Cleared when the assignment raised no change (same or clamped index), so the next real
		// pick is not swallowed.
		mustIgnoreNextProductChange = false;
	}

	/// <summary>
	/// Static, so code without a panel reference can switch devices. The dropdown is updated on the
	/// next frame through newProductDropdownIndex.
	/// </summary>
	public static void ChangeProduct (int productIdx, bool mustSetDefaultValues)
	{
		// When defaults are not requested, currentDevice is expected to be set already, and only
		// the index and the flags change.
		if (mustSetDefaultValues)
			Persister.instance.currentDevice = JSONReader.instance.devices [productIdx];

		// The cast keeps only the low 8 bits, so an index of 256 would be stored as 0.
		Persister.instance.currentDeviceIndex = (byte)productIdx;
		newProductDropdownIndex = productIdx;
		MemoriesModifier.mustUpdateMemoriesNamesTextBoxes = mustSetDefaultValues;
		Persister.instance.mustSetDefaultValues = mustSetDefaultValues;

		//Tell app that a different device has been selected!!
		onDeviceSelected (Persister.instance.currentDevice);
	}

	//SITE FILE DROPDOWN
	public void OnValueChangeSiteFileDropdown(Dropdown dropdown)
	{
		// Every pending choice is cleared first, so only the option picked now can be answered by
		// a later message box.
		this._newFileOptionWasSelected = false;
		this._openOptionWasSelected = false;
		this._saveOptionWasSelected = false;
		this._saveAsOptionWasSelected = false;
		this._openRTAOptionWasSelected = false;
		this._saveRTAOptionWasSelected = false;
		this._saveAsRTAOptionWasSelected = false;

		// NEW file
		if (dropdown.captionText.text == JsonController.GetText (TextID._new, "    New")) 
		{
			// suggest the user saving whatever is currently loaded
			if (Persister.instance.hardwareIsAlive) {
				// When the hardware is alive, New starts with PIN validation. When offline, it
				// goes straight to the unsaved-changes check.
				Debug.Log ("New file >> Showing PIN form...");
				pinForm.setOKBtnDelegate (validatePINFormOKButtonNewFile);
				pinForm.setCancelBtnDelegate (validatePINFormCancelButtonNewFile);
				pinForm.setPromptText (JsonController.GetText (TextID.enter_pin, "Please enter PIN:"));
				pinForm.Show ();
			} else {
				this.enquireParamsChanged ();
			}
		}
		// OPEN
		else if (dropdown.captionText.text == JsonController.GetText (TextID.open, "    Open")) 
		{
			// Only memory parameter changes trigger the prompt here. The prompt's wording depends
			// on whether Yes would also overwrite the open site file.
			if (Persister.instance.memParamChanged) 
			{
				_openOptionWasSelected = true;
				if (!String.IsNullOrEmpty (Persister.instance.currentFileName)) 
				{
					paramsChangedMessage.Show (JsonController.GetText (TextID.save_parameters_and_sitefile, "Parameters have changed!\n\nDo you wish to save them (doing so will overwrite current memory and the selected Site File)?"), JsonController.GetText (TextID.no, "No"), JsonController.GetText (TextID.yes, "Yes"));
				} 
				else 
				{
					paramsChangedMessage.Show (JsonController.GetText (TextID.save_parameters, "Parameters have changed!\n\nDo you wish to save them (doing so will overwrite current memory)?"), JsonController.GetText (TextID.no, "No"), JsonController.GetText (TextID.yes, "Yes"));
				}
			}
			else 
			{
				showSiteFileOpenDialog ();
			}
		} 
		// SAVE
		else if (dropdown.captionText.text == JsonController.GetText (TextID.save, "    Save")) 
		{
			// The Save entry exists only with a file name, but the name is checked again before
			// the file is written.
			if (!String.IsNullOrEmpty (Persister.instance.currentFileName)) 
			{
				Debug.Log ("currentFileName: "+Persister.instance.currentFileName);

				if (Persister.instance.memParamChanged) 
				{
					_saveOptionWasSelected = true;
					paramsChangedMessage.Show (JsonController.GetText (TextID.save_parameters_and_sitefile, "Parameters have changed!\n\nDo you wish to save them (doing so will overwrite current memory and the selected Site File)?"), JsonController.GetText (TextID.no, "No"), JsonController.GetText (TextID.yes, "Yes"));
				} 
				else 
				{
					// Save to file
					using (FileStream fs = new FileStream(Persister.instance.currentFileName, FileMode.Create))
					{
						Persister.instance.writeXMLFile (fs);
					}
				}
			}
		} // SAVE AS
		else 
		{
			if (dropdown.captionText.text == JsonController.GetText (TextID.save_as, "    Save as...")) 
			{
				if (Persister.instance.memParamChanged) 
				{
					// Save as always opens the dialog in the end. The prompt only decides whether
					// the preset is stored first.
					_saveAsOptionWasSelected = true;
					paramsChangedMessage.Show (JsonController.GetText (TextID.save_parameters, "Parameters have changed!\n\nDo you wish to save them (doing so will overwrite current memory)?"), JsonController.GetText (TextID.no, "No"), JsonController.GetText (TextID.yes, "Yes"));
				} 
				else 
				{
					showSiteFileSaveDialog ();
				}
			} 			
			// OPEN RTA FILE
			else if (dropdown.captionText.text == JsonController.GetText (TextID.open_rta, "    Open RTA file...")) 
			{
				// RTA opening asks first only when stored RTA memories have changed. Yes leads to
				// the open dialog without storing a preset.
				if (Persister.instance.memRTAStoredChange) 
				{
					_openRTAOptionWasSelected = true;
					paramsChangedMessage.Show (JsonController.GetText (TextID.open_rta_parameters, "Saved RTA memories have changed!\n\nDo you wish to continue (doing so will overwrite stored memories)"), JsonController.GetText (TextID.no, "No"), JsonController.GetText (TextID.yes, "Yes"));
				} 
				else 
				{
					showRTAFileOpenDialog ();
				}
			}
			// SAVE RTA FILE
			else if (dropdown.captionText.text == JsonController.GetText (TextID.save_rta, "    Save RTA file")) 
			{
				if (!String.IsNullOrEmpty (Persister.instance.currentRTAFileName)) 
				{
					Debug.Log ("currentRTAFileName: "+Persister.instance.currentRTAFileName);

					if (Persister.instance.memRTAStoredChange) 
					{
						_saveRTAOptionWasSelected = true;
						paramsChangedMessage.Show (JsonController.GetText (TextID.save_rta_parameters, "Saved RTA memories have changed!\n\nDo you wish to continue (doing so will overwrite current file)?"), JsonController.GetText (TextID.no, "No"), JsonController.GetText (TextID.yes, "Yes"));
					} 
					else 
					{
						// Save to file
						using (FileStream fs = new FileStream (Persister.instance.currentRTAFileName, FileMode.Create)) {
							Persister.instance.writeRTAXMLFile (fs);
						}
					}
				}
			}
			// SAVE AS RTA FILE
			else if (dropdown.captionText.text == JsonController.GetText (TextID.save_as_rta, "    Save as RTA file...")) 
			{
				// Save as RTA needs changed stored RTA memories. Without any, it only reports that
				// there is no memory stored.
				if (Persister.instance.memRTAStoredChange)
				{
					_saveAsRTAOptionWasSelected = true;
					showRTAFileSaveDialog ();
				}
				else 
				{
					messageBox.Show (JsonController.GetText (TextID.no_mem_stored_parameters, "There is no memory stored!"), JsonController.GetText (TextID.ok, "Ok"), "");
				}		
			}
		}
	}


	private void showSiteFileSaveDialog()
	{
		// The filter list and default extension are set before the coroutine starts, and the save
		// dialog then uses them.
		FileBrowser.SetFilters( true, new FileBrowser.Filter( "WelneVan files", ".auc" ) );
		FileBrowser.SetDefaultFilter( ".auc" );

		StartCoroutine( showSiteFileSaveDialogCoroutine() );
	}

	private IEnumerator showSiteFileSaveDialogCoroutine()
	{
		// The start folder is a "Documents" folder inside the system's MyDocuments path.
		string initialPath = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "Documents");

		// The suggested name is the product name without special characters, "--", then month, day
		// and year without zero padding. So month 1 day 12 and month 11 day 2 both give the digits
		// "112" before the year.
		yield return FileBrowser.WaitForSaveDialog( FileBrowser.PickMode.Files, false, initialPath, StaticVars.RemoveSpecialCharacters(Persister.instance.hardwareProduct) + "--" + DateTime.Today.Month.ToString()+DateTime.Today.Day.ToString()+DateTime.Today.Year.ToString(), JsonController.GetText (TextID.save_dialog_title, "Save WelneVan site file..."), "Save" );
		if (FileBrowser.Success) 
		{
			try 
			{
				using (FileStream fs = new FileStream(FileBrowser.Result[0], FileMode.Create))
				{
					Persister.instance.writeXMLFile (fs);
					// Stored only after writeXMLFile returns. If writing throws, the catch below
					// leaves the previous name in place.
					Persister.instance.currentFileName = FileBrowser.Result[0];

					// This completes an Open or a New that was waiting for this save.
					if (_shouldOpenSiteFileOpenDialog) 
					{
						_shouldOpenSiteFileOpenDialog = false;
						showSiteFileOpenDialog ();
					}
					if (_shouldCreateNewFileAfterSave) 
					{
						_shouldCreateNewFileAfterSave = false;
						// createNewFile sets the name just stored back to null, so the menu
						// rebuilt next has no Save entry.
						createNewFile ();
					}

					updateSiteFileMenu();

					// Both change flags are cleared only after a successful write.
					Persister.instance.globalParamChanged = false;
					Persister.instance.memParamChanged = false;
				}
			} 
			catch (Exception e) 
			{
				Debug.LogError ("Exception saving file: " + e);
			}
		}
		// A cancelled or failed save ends the waiting Open or New too.
		_shouldOpenSiteFileOpenDialog = false;
		_shouldCreateNewFileAfterSave = false;
	}

	private void showRTAFileSaveDialog()
	{
		FileBrowser.SetFilters( true, new FileBrowser.Filter( "RTA files", ".rta" ) );
		FileBrowser.SetDefaultFilter( ".rta" );

		StartCoroutine (showRTAFileSaveDialogCoroutine ());
	}

	private IEnumerator showRTAFileSaveDialogCoroutine()
	{
		string initialPath = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "Documents");

		// No default name is suggested for RTA files.
		yield return FileBrowser.WaitForSaveDialog( FileBrowser.PickMode.Files, false, initialPath, null, JsonController.GetText (TextID.save_rta_dialog_title, "Save RTA file..."), "Save" );
		if ( FileBrowser.Success )
		{
			try 
			{
				using (FileStream fs = new FileStream(FileBrowser.Result[0], FileMode.Create))
				{
					// Here the name is stored before writing, so it is kept even when
					// writeRTAXMLFile throws.
					Persister.instance.currentRTAFileName = FileBrowser.Result[0];
					Persister.instance.writeRTAXMLFile (fs);

					updateSiteFileMenu();
				}
			} 
			catch (Exception e) 
			{
				Debug.LogError ("Exception saving file: " + e);
			}
		}
	}

	private void showSiteFileOpenDialog()
	{
		FileBrowser.SetFilters( true, new FileBrowser.Filter( "WelneVan files", ".auc" ) );
		FileBrowser.SetDefaultFilter( ".auc" );

		StartCoroutine(showSiteFileOpenDialogCoroutine());
	}

	private IEnumerator showSiteFileOpenDialogCoroutine()
	{
		string initialPath = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "Documents");
		// Waits for the user to pick a site file. A cancelled dialog leaves the current file and
		// its flags unchanged.
		yield return FileBrowser.WaitForLoadDialog( FileBrowser.PickMode.Files, false, initialPath, null, JsonController.GetText (TextID.load_dialog_title, "Load WelneVan site file..."), "Select" );
		if (FileBrowser.Success) 
		{
			try 
			{
				Debug.Log("Path to site file: "+FileBrowser.Result[0]);

				// FileMode.Open throws when the file is missing. The catch then logs the error and
				// skips the remaining steps.
				using (FileStream fs = new FileStream(FileBrowser.Result[0], FileMode.Open))
				{
					// The file name and the cleared change flags follow a successful read, so the
					// loaded state counts as saved.
					Persister.instance.readXMLFile (fs);
					Persister.instance.currentFileName = FileBrowser.Result[0];
					
					updateSiteFileMenu();
					Persister.instance.globalParamChanged = false;
					Persister.instance.memParamChanged = false;
				}
			} 
			catch (Exception e) 
			{
				Debug.LogError ("Exception loading site file: " + e);
			}
		}
	}

	private void showRTAFileOpenDialog()
	{
		FileBrowser.SetFilters( true, new FileBrowser.Filter( "RTA files", ".rta" ) );
		FileBrowser.SetDefaultFilter( ".rta" );

		StartCoroutine (showRTAFileOpenDialogCoroutine ());
	}

	private IEnumerator showRTAFileOpenDialogCoroutine()
	{
		string initialPath = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "Documents");
		// The RTA open dialog reuses the site file title text. The ".rta" filter set before the
		// coroutine limits what can be picked.
		yield return FileBrowser.WaitForLoadDialog( FileBrowser.PickMode.Files, false, initialPath, null, JsonController.GetText (TextID.load_dialog_title, "Load WelneVan site file..."), "Select" );
		if (FileBrowser.Success)
		{
			try 
			{
				Debug.Log("Path to RTA file: "+FileBrowser.Result[0]);

				using (FileStream fs = new FileStream(FileBrowser.Result[0], FileMode.Open))
				{
					// The recall flag is raised before reading, so the RTA controller can act on
					// the newly loaded memories.
					RTABaseController.clearMemoryRecall = true;
					Persister.instance.readRTAXMLFile (fs);
					Persister.instance.currentRTAFileName = FileBrowser.Result[0];

					updateSiteFileMenu();
				}
			} 
			catch (Exception e) 
			{
				Debug.LogError ("Exception loading RTA file: " + e);
			}
		}
	}

	/// <summary>
	/// Used by the params-changed handlers. When a name is known it writes right away and then
	/// completes a pending Open. Without a name, the save dialog's coroutine finishes the job.
	/// </summary>
	private void saveToFile()
	{
		if (!String.IsNullOrEmpty (Persister.instance.currentFileName)) 
		{
			using (FileStream fs = new FileStream (Persister.instance.currentFileName, FileMode.Create)) 
			{
				Persister.instance.writeXMLFile (fs);

				if (_shouldOpenSiteFileOpenDialog) 
				{
					_shouldOpenSiteFileOpenDialog = false;
					showSiteFileOpenDialog ();
				}
			}
		} 
		else 
		{
			showSiteFileSaveDialog ();
		}
	}

	/// <summary>
	/// Same pattern for RTA files, without any pending follow-up action.
	/// </summary>
	private void saveRTAToFile()
	{
		if (!String.IsNullOrEmpty (Persister.instance.currentRTAFileName)) 
		{
			using (FileStream fs = new FileStream (Persister.instance.currentRTAFileName, FileMode.Create)) {
				Persister.instance.writeRTAXMLFile (fs);
			}
		} 
		else 
		{
			showRTAFileSaveDialog ();
		}
	}


	/// <summary>
	/// Resets the session to an unnamed file: no name, default memory names, then a hardware reset
	/// if one has been requested.
	/// </summary>
	private void createNewFile()
	{
		_newFileOptionWasSelected = false;
		Persister.instance.currentFileName = null;
		updateSiteFileMenu();

		//clear memory names
		if (Persister.instance.memoriesNames != null)
		{
			for (int i = 0; i < Persister.instance.memoriesNames.Length; i++)
				Persister.instance.memoriesNames[i] = JsonController.GetText (TextID.memory_lowercase, "Memory") + " " + (i + 1).ToString();
			
			MemoriesModifier.mustUpdateMemoriesNamesTextBoxes = true;
		}
		// Always called last. The reset it may send uses the flags set by the caller before
		// createNewFile ran.
		resetDeviceSettings();
	}

	private void resetHardwareSettingsAndCreateNewFile()
	{
		// The reset requested after a correct PIN keeps the current PIN, unlike the Tools menu
		// reset.
		_mustResetHardwareSettings = true;
		_mustResetPIN = false;
		enquireParamsChanged ();
	}

	private void enquireParamsChanged()
	{
		// Both memory and global changes count here. Any change sets the New choice and lets the
		// params-changed box decide.
		if (Persister.instance.memParamChanged || Persister.instance.globalParamChanged)
		{
			_newFileOptionWasSelected = true;
			paramsChangedMessage.Show(JsonController.GetText(TextID.save_parameters, "Parameters have changed!\n\nDo you wish to save them (doing so will overwrite current memory)?"), JsonController.GetText(TextID.no, "No"), JsonController.GetText(TextID.yes, "Yes"));
		}
		else
		{
			createNewFile ();
		}
	}

	//TOOLS DROPDOWN
	public void OnValueChangedToolsDropdown(Dropdown dropdown)
	{
		// RESET
		if (dropdown.captionText.text == JsonController.GetText(TextID.reset_hw_settings_menu, "Reset hardware settings...") ) 
		{
			//pin will be validated
			if ((!pinForm.isOnScreen()) && (Persister.instance.hardwareIsAlive))
			{
				// The PIN form opens only when it is not already on screen and the hardware is
				// alive.
				Debug.Log("Reset hardware settings >> Showing PIN form...");
				pinForm.setOKBtnDelegate(validatePINFormOKButtonResetHWSettings);
				pinForm.setCancelBtnDelegate(validatePINFormCancelButtonResetHWSettings);
				pinForm.setPromptText(JsonController.GetText(TextID.enter_pin, "Please enter PIN:"));
				pinForm.Show();
			}
			// Offline the reset is confirmed without a PIN; while the PIN form shows, nothing more.
			else if (!Persister.instance.hardwareIsAlive)
			{
				// The confirm box uses a shorter text than in the PIN flow, without the PIN reset
				// line.
				resetHWSettingsMessage.Show(JsonController.GetText(TextID.reset_hw_settings, "Are you sure you'd like to reset H/W to factory settings?"), JsonController.GetText(TextID.no, "No"), JsonController.GetText(TextID.yes, "Yes"));
			}
		}
		// CHANGE PIN
		else if (dropdown.captionText.text == JsonController.GetText (TextID.change_pin_menu, "Change PIN...")) 
		{
			if (!pinForm.isOnScreen()  && (Persister.instance.hardwareIsAlive)) 
			{
				Debug.Log ("Showing change PIN form...");
				// The current PIN is requested from the hardware before the form shows, so
				// enterPINFormOKButton can compare against it.
				CommManager.getPINFromHW ();
				_timesPINEntered = 0;
				pinForm.setOKBtnDelegate (enterPINFormOKButton);
				pinForm.setCancelBtnDelegate (changePINFormCancelButton);
				pinForm.setPromptText (JsonController.GetText (TextID.enter_current_pin, "Please enter current PIN:"));
				pinForm.Show ();
			}
		}
		//CHANGE OUTPUT DELAY UNIT 
		else if (dropdown.captionText.text == JsonController.GetText (TextID.change_output_delay_menu, "Change output delay unit (in > cm > mS)") ) 
		{
			// Each pick moves one step through the cycle: inches, then centimeters, then
			// milliseconds, then back to inches.
			if (CrossoverOutDelayModifier.delayUnit == CrossoverOutDelayModifier.DelayUnit.inches) {
				CrossoverOutDelayModifier.delayUnit = CrossoverOutDelayModifier.DelayUnit.centimeters;
			}
			else if (CrossoverOutDelayModifier.delayUnit == CrossoverOutDelayModifier.DelayUnit.centimeters) {
				CrossoverOutDelayModifier.delayUnit = CrossoverOutDelayModifier.DelayUnit.milliseconds;
			}
			else if (CrossoverOutDelayModifier.delayUnit == CrossoverOutDelayModifier.DelayUnit.milliseconds) {
				CrossoverOutDelayModifier.delayUnit = CrossoverOutDelayModifier.DelayUnit.inches;
			}
			// Sets a flag so the delay sliders redraw in the new unit.
			CrossoverOutDelayModifier.mustUpdateDelaySliders = true;

		}
		else if (dropdown.captionText.text == JsonController.GetText (TextID.english, "    English")) 
		{
			// The codes "EN", "CH" and "ES" are what ChangeLanguage receives, and Awake reads the
			// saved language from PlayerPrefs.
			ChangeLanguage.instance.ChangeSelectedLanguage ("EN");
		}
		else if (dropdown.captionText.text == JsonController.GetText (TextID.chinese, "    Chinese")) 
		{
			ChangeLanguage.instance.ChangeSelectedLanguage ("CH");
		}
		else if (dropdown.captionText.text == JsonController.GetText (TextID.spanish, "    Spanish")) 
		{
			ChangeLanguage.instance.ChangeSelectedLanguage ("ES");
		}
		// ENABLE APF
		else if (dropdown.captionText.text == JsonController.GetText (TextID.enable_apf_settings, "Enable All Pass Filter Settings")) 
		{
			Persister.instance.isAPFSettingsEnable = true;
			// The local flag and the hardware are updated together, then the menu swaps to the
			// opposite entry.
			CommManager.setAPFSettingsStatus(true);
			
			updateToolsMenu ();
		}
		// DISABLE APF
		else if (dropdown.captionText.text == JsonController.GetText (TextID.disable_apf_settings, "Disable All Pass Filter Settings")) 
		{
			Persister.instance.isAPFSettingsEnable = false;
			CommManager.setAPFSettingsStatus(false);
			updateToolsMenu ();
		}



		// UPDATE FIRMWARE
		if ((USB_FTDI.instance.wasSelected () ) && (USB_FTDI.instance.isConnected ())) 
		{
			// Firmware entries are handled only while USB was selected and is connected, the same
			// condition under which updateToolsMenu lists them.
			if (dropdown.captionText.text == JsonController.GetText (TextID.update_device_firmware, "Update device's firmware...") ) 
            {
				// Before flashing, the user must save a backup site file. The OK button runs
				// autosaveSettingOKMessageBox, which then continues to the binary picker.
				if (CommManager.currentState != CommManager.States.Off) 
				{
					messageBox.setLeftBtnDelegate (autosaveSettingOKMessageBox);
                    messageBox.setRightBtnDelegate(null);
                    messageBox.Show (JsonController.GetText (TextID.autosave_file_settings_and_cable_warn, "For safety, before proceeding with the firmware update, the device parameters will be saved in an external file."), JsonController.GetText (TextID.ok, "OK"), "");
				}
                else {
                    messageBox.setLeftBtnDelegate(null);
                    messageBox.setRightBtnDelegate(null);
                    messageBox.Show(JsonController.GetText(TextID.hardware_not_detected, "No hardware has been detected!"), JsonController.GetText(TextID.ok, "OK"), "");
                }			
			} 
            else if (dropdown.captionText.text == JsonController.GetText(TextID.update_BC127_firmware, "Update AC-BT24 firmware..."))
            {
                // The AC-BT24 update runs only while Persister reports the module as connected.
                if (Persister.instance.isBC127Connected)
                {
                    showBC127BinaryOpenDialog();
                }
                else {
                    messageBox.setLeftBtnDelegate(null);
                    messageBox.setRightBtnDelegate(null);
                    messageBox.Show(JsonController.GetText(TextID.hardware_not_detected, "No hardware has been detected!"), JsonController.GetText(TextID.ok, "OK"), "");
                }
            }
		}

		// BLUETOOTH SCAN 
		if (dropdown.captionText.text == JsonController.GetText (TextID.scan_bluetooth_devices, "Scan for devices...") ) 
		{
			// The Tools menu is rebuilt after the device list opens.
			BTDeviceList.show ();
			updateToolsMenu ();
		}

		// disable auto-connect
		if (BluetoothManager.instance.isConnected ()) 
		{
			if (dropdown.captionText.text == JsonController.GetText (TextID.disable_auto_connect_audio_streamer, "Disable auto-connect to audio streamer") ) 
			{
				// The choice is stored until the restart warning is answered, and
				// yesBtnAutoconnChangedMsg then reads it.
				_disableAudioStreamerAutoconnectWasSelected = true;
				autoconnetAudioStreamMessage.Show (JsonController.GetText (TextID.autoconnect_audio_streamer, "This action requires restarting the application and the device (power cycle). Do you wish to continue?"), JsonController.GetText (TextID.no, "No"), JsonController.GetText (TextID.yes, "Yes"));

			}
			else if (dropdown.captionText.text == JsonController.GetText (TextID.enable_auto_connect_audio_streamer, "Enable auto-connect to audio streamer") ) 
			{
				_enableAudioStreamerAutoconnectWasSelected = true;
				autoconnetAudioStreamMessage.Show (JsonController.GetText (TextID.autoconnect_audio_streamer, "This action requires restarting the application and the device (power cycle). Do you wish to continue?"), JsonController.GetText (TextID.no, "No"), JsonController.GetText (TextID.yes, "Yes"));

			}
		}

		// The menu rests on its "Language..." header, which has no action, so any entry can be
		// picked again: the dropdown reports a pick only when the value changes.
		dropdown.SetValueWithoutNotify (dropdown.options.FindIndex (o => o.text == JsonController.GetText (TextID.language, "Language...")));
	}
		
	private void autosaveSettingOKMessageBox()
	{
		// Same filter as a normal site file save, because the backup is a regular site file.
		FileBrowser.SetFilters( true, new FileBrowser.Filter( "WelneVan files", ".auc" ) );
		FileBrowser.SetDefaultFilter( ".auc" );

		StartCoroutine( autosaveSettingCoroutine() );
	}

	private IEnumerator autosaveSettingCoroutine()
	{
		string initialPath = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "Documents");

		// Suggests the same product and date based name as the normal save dialog.
		yield return FileBrowser.WaitForSaveDialog( FileBrowser.PickMode.Files, false, initialPath, StaticVars.RemoveSpecialCharacters(Persister.instance.hardwareProduct) + "--" + DateTime.Today.Month.ToString()+DateTime.Today.Day.ToString()+DateTime.Today.Year.ToString(), JsonController.GetText (TextID.save_dialog_title, "Save WelneVan site file..."), "Save" );
		if (FileBrowser.Success) {
			try {
				using (FileStream fs = new FileStream (FileBrowser.Result [0], FileMode.Create)) {
					Persister.instance.writeXMLFile (fs);
					Persister.instance.currentFileName = FileBrowser.Result [0];

					// The backup's path and a recall flag of 0 are saved to PlayerPrefs, so they
					// are kept after the hardware is flashed and the app restarts.
					PlayerPrefs.SetInt ("recallSiteFileSavedBeforeFWupdate", 0);
					PlayerPrefs.SetString ("SiteFileSavedBeforeFWupdate", Persister.instance.currentFileName);
					PlayerPrefs.Save();
						

					Persister.instance.globalParamChanged = false;
					Persister.instance.memParamChanged = false;
				}
				// The binary picker opens only when the backup was written without an exception.
				showFWBinaryOpenDialog ();
			} catch (Exception e) {
				Debug.LogError ("Exception saving file: " + e);
                messageBox.setLeftBtnDelegate(null);
                messageBox.setRightBtnDelegate(null);
                messageBox.Show(JsonController.GetText(TextID.autosave_file_settings_error, "The firmware update process can't continue without first saving settings."), JsonController.GetText(TextID.ok, "OK"), "");
            }
		} else {
            messageBox.setLeftBtnDelegate(null);
            messageBox.setRightBtnDelegate(null);
            messageBox.Show(JsonController.GetText(TextID.autosave_file_settings_error, "The firmware update process can't continue without first saving settings."), JsonController.GetText(TextID.ok, "OK"), "");
        }
	}

	private void showFWBinaryOpenDialog()
	{
		FileBrowser.SetFilters( true, new FileBrowser.Filter( "Firmware binary", ".bin" ) );
		FileBrowser.SetDefaultFilter( ".bin" );

		StartCoroutine(showFWBinaryOpenDialogCoroutine());
	}

	private IEnumerator showFWBinaryOpenDialogCoroutine()
	{
		// The binary picker starts in the application's Resources data folder, unlike the other
		// dialogs.
		string initialPath = Application.dataPath + "/Resources/";

		yield return FileBrowser.WaitForLoadDialog( FileBrowser.PickMode.Files, false, initialPath, null, JsonController.GetText (TextID.open_firmware_binary, "Open firmware binary..."), "Select" );
		if (FileBrowser.Success) { 

			binaryPaths = FileBrowser.Result;
			// Example: for the path ".../abc_v1.2.bin", the last "/" segment is "abc_v1.2.bin",
			// and the text before its first "_" is "abc". That text is shown for the user to
			// confirm.
			string [] pathParts = binaryPaths[0].Split(new string[]{"/"}, StringSplitOptions.None);

			string [] nameParts = pathParts[pathParts.Length-1].Split (new string[]{"_"}, StringSplitOptions.None);

			string productName = nameParts[0];

			messageBox.setLeftBtnDelegate (null);
			// Only Yes continues. No, on the left, has no delegate.
			messageBox.setRightBtnDelegate (updateFirmwareYesMessageBox);
			messageBox.Show (JsonController.GetText (TextID.firmware_autoupdate_confirmation, "Selecting the wrong hardware can lead to unexpected and dangerous results such as the unit getting bricked.") + "\n\n" + JsonController.GetText (TextID.model_selected, "Please confirm the hardware model that's been selected is correct: ") + productName, JsonController.GetText (TextID.no, "No"), JsonController.GetText (TextID.yes, "Yes"));
		}
	} 
			
	private void updateFirmwareYesMessageBox()
	{
		try 
		{
			Debug.Log("showFWBinaryOpenDialog() >> path: "+binaryPaths[0]);
			// Opening the file for reading makes a missing or unreadable path throw before the
			// update state is set, so the update is not started.
			using (FileStream fs = new FileStream(binaryPaths[0], FileMode.Open, FileAccess.Read))
			{
				FWBinaryManager.firmwarePath = binaryPaths[0];
				// Setting the state to sendUpdateCmd hands the update over to FWBinaryManager.
				FWBinaryManager.state = FWBinaryManager.UpdateState.sendUpdateCmd;

				string [] nameParts = FWBinaryManager.firmwarePath.Split(new string[]{"_"}, StringSplitOptions.None);

				PlayerPrefs.SetString("previous_FW_version", Persister.instance.hardwareFirmwareVersion);
				// The version is the text after the last "_" in the full path, minus its last four
				// characters. For "abc_v1.2.bin" that gives "v1.2".
				PlayerPrefs.SetString("current_FW_version", nameParts [nameParts.Length-1].Substring (0, nameParts [nameParts.Length-1].Length-4));
				PlayerPrefs.Save ();

				CommManager.sendNewInstallationEMail (1, 3, "");
			}
		} 
		catch (Exception e) 
		{
			Debug.LogError("Exception loading file: "+e);
		}
	}

    private void showBC127BinaryOpenDialog()
    {
        FileBrowser.SetFilters(true, new FileBrowser.Filter("Firmware files", ".dfu"));
        FileBrowser.SetDefaultFilter(".dfu");

        StartCoroutine(showBC127BinaryOpenDialogCoroutine());
    }

    private IEnumerator showBC127BinaryOpenDialogCoroutine()
    {
        string initialPath = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "Documents");

        yield return FileBrowser.WaitForLoadDialog(FileBrowser.PickMode.Files, false, initialPath, null, JsonController.GetText (TextID.open_firmware_binary, "Open DFU file..."), "Select");
        if (FileBrowser.Success) {
            string[] pathParts = FileBrowser.Result[0].Split(new string[] { "/" }, StringSplitOptions.None);
            string[] nameParts = pathParts[pathParts.Length - 1].Split(new string[] { "_" }, StringSplitOptions.None);
            // Version from the file name: take the text after the last '_', drop its first
            // character and its last three, then remove the dots. Example: "x_v1.2.3.dfu" gives
            // "1.2.3." and then 123.
            // A name without such a version gives 0, which no expected version matches.
            int.TryParse(nameParts[nameParts.Length - 1].Substring(1, nameParts[nameParts.Length - 1].Length - 4).Replace(".", ""), out int version);
            // The installed version string loses its first character and its dots. Example:
            // "v1.2.3" becomes 123.
            int installedVersion = int.Parse(Persister.instance.BC127FWVersion.Substring(1, Persister.instance.BC127FWVersion.Length - 1).Replace(".", ""));
            
            // The file must carry exactly the version the app expects, read from
            // BC127firmwareVersionFromFile the same way. It must also differ from the installed
            // version before the update is offered.
            if (int.Parse(Persister.instance.BC127firmwareVersionFromFile.Substring(1, Persister.instance.BC127firmwareVersionFromFile.Length - 1).Replace(".", "")) == version)
            {
                if (version != installedVersion)
                {
                    // The path is kept on Persister, because the Yes delegate runs later.
                    Persister.instance.BC127FWFilePath = FileBrowser.Result[0];

                    messageBox.setLeftBtnDelegate(null);
                    messageBox.setRightBtnDelegate(updateBC127YesMessageBox);
                    messageBox.Show(JsonController.GetText (TextID.BC127_update_confirmation,"Do you want to update the bluetooth device (AC-BT24) firmware?"), JsonController.GetText(TextID.no, "No"), JsonController.GetText(TextID.yes, "Yes"));

                }
                else
                {
                    messageBox.Show(JsonController.GetText(TextID.BC127_same_version_detected, "The firmware version of the selected file is the same as the one already installed."), JsonController.GetText(TextID.ok, "OK"), "");
                    messageBox.setLeftBtnDelegate(null);

                }
            }
            else
            {
                messageBox.Show(JsonController.GetText(TextID.BC127_different_version_detected, "AC-BT24 update can't continue.\nThe firmware version of the selected file doesn't match the one expected by the app."), JsonController.GetText(TextID.ok, "OK"), "");
                messageBox.setLeftBtnDelegate(null);
            }
        }
    }

    private void updateBC127YesMessageBox()
    {
        try
        {
            Debug.Log("showDFUFileOpenDialog() >> path: " + Persister.instance.BC127FWFilePath);
            // Same open-to-check step as for the main firmware. The update manager starts by
            // pinging the device.
            using (FileStream fs = new FileStream(Persister.instance.BC127FWFilePath, FileMode.Open, FileAccess.Read))
            {
                BC127UpdaterManager.dfuPath = Persister.instance.BC127FWFilePath;
                BC127UpdaterManager.state = BC127UpdaterManager.UpdateState.pingDevice;
            }
        }
        catch (Exception e)
        {
            Debug.LogError("Exception loading dfu file: " + e);
        }
    }

	// called to update menu - may need dynamically change options
	public void updateToolsMenu()
	{		
		// Rebuilds the Tools menu from the current state. Fixed entries come first, then the APF
		// toggle, then the firmware entries for USB, the scan entry while nothing is connected,
		// and the auto-connect toggle over Bluetooth.
		List<string> Tools = new List<string>();
		this.ToolsDropdown.ClearOptions();
		Tools.Add (JsonController.GetText (TextID.reset_hw_settings_menu, "Reset hardware settings..."));
		Tools.Add (JsonController.GetText (TextID.change_pin_menu, "Change PIN..."));
		Tools.Add (JsonController.GetText (TextID.language, "Language..."));	
		Tools.Add (JsonController.GetText (TextID.english, "    English"));	
		Tools.Add (JsonController.GetText (TextID.chinese, "    Chinese"));	
		Tools.Add (JsonController.GetText (TextID.spanish, "    Spanish"));	
		Tools.Add (JsonController.GetText (TextID.change_output_delay_menu, "Change output delay unit (in > cm > mS)"));	

		// Only one of the two APF entries appears: the one that would flip the current setting.
		if (!Persister.instance.isAPFSettingsEnable) {
			Tools.Add (JsonController.GetText (TextID.enable_apf_settings, "Enable All Pass Filter Settings")); 
		} else {
			Tools.Add (JsonController.GetText (TextID.disable_apf_settings, "Disable All Pass Filter Settings"));
		}

		if (USB_FTDI.instance.wasSelected () && (USB_FTDI.instance.isConnected ())) {
			Tools.Add (JsonController.GetText (TextID.update_device_firmware, "Update device's firmware..."));
            if (Persister.instance.EnableBC127FWUpdate)
            {
                Tools.Add(JsonController.GetText(TextID.update_BC127_firmware, "Update AC-BT24 firmware..."));
            }
		}

		// Scanning is offered only while neither Bluetooth nor USB reports a connection.
		if ( !BluetoothManager.instance.isConnected () && !USB_FTDI.instance.isConnected () ) {
			Tools.Add (JsonController.GetText (TextID.scan_bluetooth_devices, "Scan for devices..."));
		}

		// auto-connect has to be asked to TD 
		if ((Persister.instance != null) && (BluetoothManager.instance.isConnected ())) 
		{
			// The auto-connect entry likewise offers the opposite of the stored setting.
			if (!Persister.instance.streamAutoconnect) 
			{
				Tools.Add (JsonController.GetText (TextID.enable_auto_connect_audio_streamer, "Enable auto-connect to audio streamer") );
			}
			else 
			{
				Tools.Add (JsonController.GetText (TextID.disable_auto_connect_audio_streamer, "Disable auto-connect to audio streamer") );
			}
		}
		this.ToolsDropdown.AddOptions(Tools);
		// It rests on the "Language..." header, as after a pick, so the first entry can be picked.
		this.ToolsDropdown.SetValueWithoutNotify (Tools.IndexOf (JsonController.GetText (TextID.language, "Language...")));
	}

	// HELP
	public void OnValueChangeHelpDropdown(Dropdown dropdown)
	{
		//OPEN HTTP HELP 
		if (dropdown.captionText.text == JsonController.GetText (TextID.help, "Help"))
		{
			// Each Help entry opens an external page in the default browser, or shows the About or
			// bug report form.
			Application.OpenURL ("http://www.dsp-vendor.example/downloads/car/current/dm-series/dm-series-manual.pdf");
		}	
		//OPEN HTTP VIDEOS 
		else if (dropdown.captionText.text == JsonController.GetText (TextID.videos, "Videos")) 
		{
			Application.OpenURL ("https://www.youtube.com/user/DspVendorCar/");
		}
		//OPEN HTTP PRIVACY POLICY 
		else if (dropdown.captionText.text == JsonController.GetText (TextID.privacy_policy, "Privacy policy")) 
		{
			Application.OpenURL ("https://www.dsp-vendor.example/terms-and-privacy/");
		}
		// ABOUT
		else if (dropdown.captionText.text == JsonController.GetText (TextID.about, "About")) 
		{
			AboutMenuModifier.instance.Show ();
		} 
		else if (dropdown.captionText.text == JsonController.GetText (TextID.send_bug_report, "Send bug report")) 
		{
			LogReportForm.instance.Show ();
		}
	}


	void OnDestroy()
	{
		// Listeners added in code or in the Inspector are removed from all four dropdowns when the
		// panel is destroyed.
		ProductDropdown.onValueChanged.RemoveAllListeners();
		SiteFileDropdown.onValueChanged.RemoveAllListeners();
		ToolsDropdown.onValueChanged.RemoveAllListeners();
		HelpDropdown.onValueChanged.RemoveAllListeners();
	}


	// HW
	private void resetDeviceSettings ()
	{
		// The change flags are cleared in every case, so a new file starts out as unchanged.
		Persister.instance.memParamChanged = false;
		Persister.instance.globalParamChanged = false;

		// The reset is sent only when a caller requested it and the hardware is alive. Otherwise
		// _mustResetHardwareSettings stays set.
		if (this._mustResetHardwareSettings && Persister.instance.hardwareIsAlive)
		{
			pleaseWaitMessage.Show(JsonController.GetText(TextID.dont_close_app, "Please wait and don't close the app..."), "", "");
			// After the reset is sent, memParamChanged is cleared again, following the wait
			// message and the timed call on MemoriesModifier.
			MemoriesModifier.avoid_memParamChanged_SetTrue (1.0f,false);
			sendResetHWSettings(_mustResetPIN);	// reset + store in persister
			_mustResetHardwareSettings = false;
			Persister.instance.memParamChanged = false;
		}
	}


	// called from dropdown menu
	private void sendResetHWSettings (bool mustResetPIN)
	{
		if (mustResetPIN) {
			// The local PIN is set to "1234" only when the reset includes the PIN, matching the
			// text of the reset confirmation.
			Persister.instance.hardwarePIN = "1234";
		}

		// SEND RESET HW SETTINGS to hardware
		CommManager.sendDataToHardware (new byte[]{ 15, Convert.ToByte(mustResetPIN) }); 
	}

	public void setAutoconnectcAudioStreamer (bool value) 
	{
		// Two bytes: the leading value 48, then 1 to enable or 0 to disable auto-connect.
		CommManager.sendDataToHardware (new byte[]{ 48, Convert.ToByte(value) });

	}

	private void sendPINToHardware (byte[] PIN) 
	{
		// 25 bytes: the leading value 16 at index 0, then 24 PIN bytes. Example: "1234" fills
		// indexes 1 to 4 and zeros fill 5 to 24. A PIN longer than 24 characters is cut off after
		// 24.
		byte[] newPIN = new byte[25];
		newPIN [0] = 16;

		// always send 24 bytes (send eof missing characters)
		for (byte i = 0; i < 24; i++) {
			if (i < PIN.Length) {
				newPIN [i + 1] = PIN [i];
			} else {
				newPIN [i + 1] = 0x00;
			}
		}

		CommManager.sendDataToHardware (newPIN,true);
	}

	private void sendBluetoothDeviceNameToHardware(byte[] bluetoothDeviceName) {
		// 8 bytes: the leading value 45, then 7 name bytes. Example: "ABC" gives
		// 45,'A','B','C',0,0,0,0. Longer input never gets here, because changeNameBluetoothDevice
		// rejects it.
		byte[] btName = new byte[8];
		btName [0] = 45;

		// always send 7 bytes (send eof missing characters)
		for (byte i = 0; i < 7; i++) {
			if (i < bluetoothDeviceName.Length) {
				btName [i + 1] = bluetoothDeviceName [i];
			} else {
				btName [i + 1] = 0x00;
			}
		}

		CommManager.sendDataToHardware (btName,true);
	}

}
