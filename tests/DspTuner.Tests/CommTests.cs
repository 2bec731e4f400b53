/*
 * End-to-end tests of the app talking to a simulated processor unit over USB or Bluetooth. Each
 * test starts an App, usually waits in Online until the unit is alive and its parameters are read,
 * then works the controls and checks both the UI and the packets or parameters the unit holds.
 * Private helpers type into fields, press arrow keys, hold memory buttons, pick Tools entries and
 * fill input boxes, each running frames afterwards so the app can react. Unit-side changes, such
 * as unplugging, a remote preset pick or a remote level, check that the UI follows. Each test ends
 * by asserting that no frame raised an exception.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DspTuner.Tests;

/// <summary>Talking to the processor over USB and Bluetooth.</summary>
public class CommTests
{
    /// <summary>Frames until the unit answers alive, its parameters are read and the please-wait box is gone.</summary>
    private static ProcessorUnit Online()
    {
        // The second argument bounds the wait; a false result fails the test rather than hanging
        // it.
        Assert.True(Player.RunUntil(() => Persister.instance.hardwareIsAlive, 30));
        Assert.True(Player.RunUntil(() => CommManager.currentState == CommManager.States.Online && !BaseChannelModifier.updateInProgress, 10));
        // A further half second of frames lets the UI settle on what was read.
        App.Run();
        return ProcessorUnit.Current;
    }

    [Fact]
    public void UsbConnectSendsHelloReadsTheUnitAndShrinksTheProductList()
    {
        using var app = new App(UnitLink.Usb, "DM-68");
        HeaderPanel header = App.Find<HeaderPanel>();
        ProcessorUnit unit = ProcessorUnit.Current;
        // Set before Online so the app reads them in its first read; MemoryNames and Preset are
        // zero-based, so index 2 shows as memory 3.
        unit.Pin = "4321";
        unit.MemoryNames[2] = "Club";
        unit.Preset = 2;
        Online();

        // The first packet the unit receives must be the single byte 49.
        Assert.Equal(new byte[] { 49 }, unit.Received[0]);
        Assert.True(unit.Alive);
        Assert.False(header.HWConnectionStatusLabel.enabled);
        Assert.Equal("ledAccuBassActive", header.bluetoothStatusImage.sprite.name);
        // Once the unit is read, the product list holds only the unit's own product.
        Assert.Single(header.ProductDropdown.options);
        Assert.Equal("DM-68", header.ProductDropdown.captionText.text);
        Assert.Equal("4321", Persister.instance.hardwarePIN);
        Assert.Equal("Club", App.Find<MemoriesModifier>().textMem3.text);
        Assert.Equal(StaticVars.UI_GRAY, App.Find<MemoriesModifier>().memory3Btn.image.color);
        Assert.Empty(Player.Exceptions);
    }

    /// <summary>Clicks into the field, types, then clicks elsewhere so the field loses focus.</summary>
    private static void Type(InputField field, string text)
    {
        field.ActivateInputField();
        App.Run(0.1f);
        // The text is set while the field is active; clearing the selection afterwards ends the
        // edit, so the field's end-edit handling sees it.
        field.text = text;
        EventSystem.current.SetSelectedGameObject(null);
        App.Run(0.1f);
    }

    /// <summary>Selects the slider and presses the arrow key.</summary>
    private static void Arrow(Slider slider, KeyCode key)
    {
        // Only the selected object receives the arrow key's move.
        EventSystem.current.SetSelectedGameObject(slider.gameObject);
        App.Key(key);
        App.Run(0.1f);
    }

    private static void ShowOutput()
    {
        // The output panel must be showing before its modifiers are used.
        App.Find<ViewSelectorPanel>().outputViewBtn.onClick.Invoke();
        App.Run();
    }

    [Fact]
    public void BleScanFillsThePickerOkConnectsAndTheRememberedChoiceReconnectsNextStart()
    {
        // Not disposed: next reuses its folder and deletes it in its own Dispose.
        var first = new App(UnitLink.Ble, "DM-810");
        BluetoothDeviceList picker = App.Find<BluetoothDeviceList>();
        Assert.True(Player.RunUntil(() => picker.ContainerBox.activeSelf, 20));
        Assert.Equal(new[] { "AP-DSP-BT00001" }, picker.DevicesList.options.Select(o => o.text));
        Assert.Equal("1", picker.DeviceCountNro.text);
        // Turned on before OK so the chosen device is remembered for the restart below.
        picker.AutoconnectToggle.isOn = true;
        picker.OkButton.onClick.Invoke();
        Assert.True(Player.RunUntil(() => Persister.instance.hardwareIsAlive, 30));
        App.Run(3);
        Assert.Equal("DM-810", App.Find<HeaderPanel>().ProductDropdown.captionText.text);
        // Some packet starting with 50 must have reached the unit.
        Assert.Contains(ProcessorUnit.Current.Received, p => p[0] == 50);
        PlayerPrefs.Save(); // as the engine does when the app quits

        // Same folder and kept unit act as a restart: the saved choice reconnects without showing
        // the picker.
        using var next = new App(UnitLink.Ble, keepUnit: true, folder: first.Folder);
        Assert.True(Player.RunUntil(() => Persister.instance.hardwareIsAlive, 30));
        Assert.False(App.Find<BluetoothDeviceList>().ContainerBox.activeSelf);
        Assert.True(BluetoothManager.instance.isConnected());
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void InputGainSliderTypedValueArrowKeysAndMuteReachTheUnitAndTheClipLedFollowsIt()
    {
        using var app = new App(UnitLink.Usb);
        ProcessorUnit unit = Online();
        InputGainModifier gain = App.Find<InputGainModifier>("InputPanel/InputGain");

        // A slider value of 3 is shown with one decimal and a dB suffix.
        gain.inputGainSlider.value = 3;
        App.Run();
        Assert.Equal("3.0dB", gain.gainText.text);
        Assert.Equal(3, unit.InputGainDb(0), 0);
        Assert.Equal("ledMILCInactive", gain.milcLED.sprite.name);
        Sprite led = gain.milcLED.sprite;
        App.Run();
        Assert.Same(led, gain.milcLED.sprite); // made once per LED state, not every frame

        unit.InputLevelDb = 4; // 4 + 3 dB is past the unit's clip threshold
        App.Run();
        Assert.Equal("ledMILCActive", gain.milcLED.sprite.name);

        // Typed -19.5 with 4 dB input gives -15.5, below the clip threshold, so the LED goes off
        // again.
        Type(gain.gainText, "-19.5");
        Assert.Equal(-19.5f, gain.inputGainSlider.value);
        Assert.Equal("-19.5dB", gain.gainText.text);
        Assert.Equal(-19.5, unit.InputGainDb(0), 0);
        Assert.Equal("ledMILCInactive", gain.milcLED.sprite.name);

        // -20 is the floor: the first left press goes 0.5 down to it, the second stays there.
        Arrow(gain.inputGainSlider, KeyCode.LeftArrow);
        Assert.Equal(-20f, gain.inputGainSlider.value);
        Arrow(gain.inputGainSlider, KeyCode.LeftArrow);
        Assert.Equal(-20f, gain.inputGainSlider.value);
        Arrow(gain.inputGainSlider, KeyCode.RightArrow);
        Assert.Equal(-19.5f, gain.inputGainSlider.value);
        // Third byte at -19.5 dB: 255 * (0.5 / 32) = 3.98, cast to byte gives 3.
        Assert.Equal(new byte[] { 2, 0, (byte)(255d * (0.5 / 32)) }, unit.Param(2, 0));

        gain.muteBtn.onClick.Invoke();
        App.Run();
        Assert.True(unit.InputMuted(0));
        Assert.Equal(StaticVars.UI_BLUE, gain.muteBtn.image.color);
        // Muting does not stop a typed gain from reaching the unit.
        Type(gain.gainText, "1.5dB"); // the unit left in the text
        Assert.Equal(1.5, unit.InputGainDb(0), 0);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void SummingLevelsMutesMonoAndAcr3ReachTheUnitAndLevelsFollowTheRemote()
    {
        using var app = new App(UnitLink.Usb);
        ProcessorUnit unit = Online();
        ShowOutput();
        SummingModifier summing = App.Find<SummingModifier>("OutputPanel/Summing");

        // The second child of the input channel container is input 2.
        Button input2 = summing.inputChannelsCont.transform.GetChild(1).GetComponent<Button>();
        input2.onClick.Invoke();
        App.Run();
        Assert.Equal(StaticVars.UI_BLUE, input2.image.color);
        Assert.Equal(255, unit.Param(28, 0)[3]);

        summing.levelStereoSlider.value = -6;
        // The level is checked after a faked pointer release, as a drag would end.
        App.PointerUp(summing.levelStereoSlider);
        App.Run();
        // Both sides of channel 0 get the same stereo level.
        Assert.Equal(-6, unit.OutputLevelDb(0, false), 0);
        Assert.Equal(-6, unit.OutputLevelDb(0, true), 0);

        Type(summing.levelStereoText, "-12");
        Assert.Equal(-12f, summing.levelStereoSlider.value);
        Assert.Equal(-12, unit.OutputLevelDb(0, true), 0);
        // From -12 one right press adds 0.5, giving -11.5.
        Arrow(summing.levelStereoSlider, KeyCode.RightArrow);
        Assert.Equal("-11.5dB", summing.levelStereoText.text);
        Assert.Equal(-11.5, unit.OutputLevelDb(0, false), 0);
        Type(summing.levelStereoText, "-10.0dB"); // the unit left in the text
        Assert.Equal(-10, unit.OutputLevelDb(0, false), 0);

        summing.muteStereoBtn.onClick.Invoke();
        summing.monoBtn.onClick.Invoke();
        summing.ACR3LevelBtn.onClick.Invoke();
        App.Run();
        // Mute, mono and ACR3 each land as their own parameter on channel 0.
        Assert.Equal(new byte[] { 25, 0, 1, 1 }, unit.Param(25, 0));
        Assert.Equal(new byte[] { 27, 0, 1 }, unit.Param(27, 0));
        Assert.Equal(new byte[] { 26, 0, 1 }, unit.Param(26, 0));
        Assert.Equal(StaticVars.UI_BLUE, summing.muteStereoBtn.image.color);

        App.Run(3); // the hold-off after the last edit
        // Integer math: 255 * 30 / 60 = 7650 / 60 = 127, which the slider must show as -30 at
        // whole-dB precision.
        unit.RemoteLevel = (byte)(255 * 30 / 60);
        App.Run();
        Assert.Equal(-30f, summing.levelStereoSlider.value, 0);
        Assert.Equal("-30.0dB", summing.levelStereoText.text);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void LinkAsksAndYesCopiesEveryParameterToThePartnerUnderAPleaseWaitBoxAndPressingAgainUnlinks()
    {
        using var app = new App(UnitLink.Usb);
        ProcessorUnit unit = Online();
        ShowOutput();
        SummingModifier summing = App.Find<SummingModifier>("OutputPanel/Summing");
        summing.monoBtn.onClick.Invoke();
        summing.ACR3LevelBtn.onClick.Invoke();
        App.Find<AccuBassModifier>("OutputPanel/AccuBass").levelSlider.value = 0.5f;
        App.Run();
        // Channel 1 holds no parameter 40 at index 2 before linking.
        Assert.Null(unit.Param(40, 1, 2));

        summing.linkBtn.onClick.Invoke();
        App.Run();
        // The right button confirms the overwrite of channels 3-4.
        App.Box("This will overwrite ch 3-4 settings").rightButton.onClick.Invoke();
        App.Run(1);
        // One second in, a please-wait box covers the copy.
        Assert.Contains(App.Boxes(), b => b.messageToShow.text.StartsWith("Please wait"));
        // The copy can take many frames, so the static flag is polled until it clears.
        Assert.True(Player.RunUntil(() => !SummingModifier.sendingLinkedParamsInProgress, 30));
        App.Run();
        Assert.DoesNotContain(App.Boxes(), b => b.messageToShow.text.StartsWith("Please wait"));
        Assert.Equal(new byte[] { 29, StaticVars.LINK_12_34_INDEX, 1 }, unit.Param(29, 0));
        Assert.Equal(new byte[] { 27, 1, 1 }, unit.Param(27, 1));
        // The AccuBass level 0.5 set on channel 0 arrives on channel 1 as 127, as 255 * 0.5 =
        // 127.5 truncates.
        Assert.Equal(127, unit.Param(11, 1)[2]);
        // Everything after the parameter and channel bytes must match between the two channels.
        Assert.Equal(unit.Param(24, 0).Skip(2), unit.Param(24, 1).Skip(2));
        // 1000 split big-endian: 1000 >> 8 = 3 and 1000 & 0xFF = 232.
        Assert.Equal(new byte[] { 40, 1, 1, 0, 1000 >> 8, 1000 & 0xFF }, unit.Param(40, 1, 2));
        Assert.Equal(StaticVars.UI_BLUE, summing.linkBtn.image.color);

        // Both under the remote: a level set on 1-2 still reaches 3-4.
        Assert.Equal(new byte[] { 26, 1, 1 }, unit.Param(26, 1));
        summing.levelStereoSlider.value = -30;
        App.PointerUp(summing.levelStereoSlider);
        App.Run(3);
        // -30 dB on 1-2 arrives on 3-4 as 127 on both sides, the same value the remote level of
        // 30/60 gave.
        Assert.Equal(new byte[] { 24, 1, 127, 127 }, unit.Param(24, 1));

        // A second press unlinks at once, without a confirm box.
        summing.linkBtn.onClick.Invoke();
        App.Run();
        Assert.Empty(App.Boxes());
        Assert.Equal(new byte[] { 29, StaticVars.LINK_12_34_INDEX, 0 }, unit.Param(29, 0));
        Assert.Equal(Color.black, summing.linkBtn.image.color);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void AdsRoutingDropdownsShowWithOfflineEditingOrAnAdsMaestroUnitAndReachIt()
    {
        using var app = new App(UnitLink.Usb, "DM-810 ADS");
        ShowOutput();
        SummingModifier summing = App.Find<SummingModifier>("OutputPanel/Summing");
        // Before any unit is online, routing dropdowns are hidden and input channel buttons shown.
        Assert.False(summing.ADSRoutingLeft.gameObject.activeSelf);
        Assert.True(summing.inputChannelsCont.gameObject.activeSelf);
        Persister.instance.isADSMaestroOfflineEditingOn = true; // an inspector setting
        App.Run(0.1f);
        // The offline-editing flag alone shows the routing dropdowns; clearing it hides them
        // again.
        Assert.True(summing.ADSRoutingLeft.gameObject.activeSelf);
        Persister.instance.isADSMaestroOfflineEditingOn = false;
        App.Run(0.1f);
        Assert.False(summing.ADSRoutingRight.gameObject.activeSelf);

        // Online with an ADS unit, both routing dropdowns show and the input channel buttons are
        // hidden.
        ProcessorUnit unit = Online();
        Assert.True(summing.ADSRoutingLeft.gameObject.activeSelf);
        Assert.True(summing.ADSRoutingRight.gameObject.activeSelf);
        Assert.False(summing.inputChannelsCont.gameObject.activeSelf);
        App.Pick(summing.ADSRoutingRight, "Front Left Tweeter");
        // The picked route is sent as parameter 32 on channel 0, index 1.
        Assert.Equal(new byte[] { 32, 0, 1, StaticVars.ADS_ROUTE_FL_FRONT_TWEETER }, unit.Param(32, 0, 1));
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void AccuBassLevelThresholdAndBypassReachTheUnitAndTheLedFollowsIt()
    {
        using var app = new App(UnitLink.Usb);
        ProcessorUnit unit = Online();
        ShowOutput();
        AccuBassModifier accuBass = App.Find<AccuBassModifier>("OutputPanel/AccuBass");
        unit.InputLevelDb = -10;

        accuBass.levelSlider.value = 0.5f;
        accuBass.thresholdSlider.value = 1f;
        App.Run();
        // Level 0.5 becomes 127 and threshold 1 becomes 255, both by scaling to 255.
        Assert.Equal(new byte[] { 11, 0, 127 }, unit.Param(11, 0));
        Assert.Equal(new byte[] { 10, 0, 255 }, unit.Param(10, 0));
        // With -10 dB input and these settings the unit reports AccuBass active, and the LED
        // matches.
        Assert.True(unit.AccuBassActive(0));
        Assert.Equal("ledAccuBassActive", accuBass.accubassLED.sprite.name);
        Sprite led = accuBass.accubassLED.sprite;
        App.Run();
        Assert.Same(led, accuBass.accubassLED.sprite); // made once per LED state, not every frame

        accuBass.bypassBtn.onClick.Invoke();
        App.Run();
        Assert.Equal(new byte[] { 23, 0, 1 }, unit.Param(23, 0));
        Assert.Equal(StaticVars.UI_BLUE, accuBass.bypassBtn.image.color);
        // Bypass turns the LED inactive even though the level and threshold are unchanged.
        Assert.Equal("ledAccuBassInactive", accuBass.accubassLED.sprite.name);
        Assert.Empty(Player.Exceptions);
    }

    /// <summary>Presses the mouse on the memory button, holds it for seconds and lets go.</summary>
    private static void Press(Button memory, float seconds)
    {
        // The mouse is down one frame before the pointer-down event and stays down for seconds:
        // 0.2 s acts as a tap, 2.5 s as a hold.
        Input.SetMouseButton(0, true);
        Player.Step();
        App.PointerDown(memory);
        App.Run(seconds);
        Input.SetMouseButton(0, false);
        App.Run(0.1f);
    }

    [Fact]
    public void MemoriesFollowTheRemoteRecallOnTapAskFirstOverwriteOnHoldAndRenameOnDoubleTap()
    {
        using var app = new App(UnitLink.Usb);
        ProcessorUnit unit = ProcessorUnit.Current;
        // Presets is zero-based, so index 1 is memory 2.
        unit.Presets[1][(2, 0, 0)] = new byte[] { 2, 0, 207 }; // +6 dB stored in memory 2
        Online();
        MemoriesModifier memories = App.Find<MemoriesModifier>();
        InputGainModifier gain = App.Find<InputGainModifier>("InputPanel/InputGain");

        // The remote's preset pick reaches the app: memory 2 turns gray and the slider shows its
        // stored 6 dB.
        unit.SelectPresetOnRemote(1);
        App.Run(3);
        Assert.Equal(StaticVars.UI_GRAY, memories.memory2Btn.image.color);
        Assert.Equal(6f, gain.inputGainSlider.value);

        // Without unsaved edits a tap recalls memory 1 directly, no box asked.
        Press(memories.memory1Btn, 0.2f);
        App.Run(3);
        Assert.Equal(0, unit.Preset);
        Assert.Equal(0f, gain.inputGainSlider.value);
        Assert.Equal(StaticVars.UI_GRAY, memories.memory1Btn.image.color);

        // This unsaved edit makes the next tap ask before discarding it; the left button accepts.
        gain.inputGainSlider.value = 4;
        Press(memories.memory2Btn, 0.2f);
        App.Box("Current changes will be discarded").leftButton.onClick.Invoke();
        App.Run(3);
        Assert.Equal(1, unit.Preset);
        Assert.Equal(6f, gain.inputGainSlider.value);

        gain.inputGainSlider.value = -10;
        // A hold asks to overwrite; after yes, memory 4 stores the current gain and becomes the
        // unit's preset 3.
        Press(memories.memory4Btn, 2.5f);
        App.Box("overwrite memory location 4?").rightButton.onClick.Invoke();
        App.Run();
        Assert.Equal(3, unit.Preset);
        Assert.Equal(unit.Param(2, 0), unit.Presets[3][(2, 0, 0)]);
        Assert.Equal(StaticVars.UI_GRAY, memories.memory4Btn.image.color);

        // Two clicks in a row act as a double tap, hiding the label and showing its input field.
        App.Click(memories.textMem3);
        App.Click(memories.textMem3);
        Assert.False(memories.textMem3.gameObject.activeSelf);
        Type(memories.inputField_mem3, "Club");
        Assert.Equal("Club", memories.textMem3.text);
        Assert.Equal("Club", unit.MemoryNames[2]);
        Assert.Empty(Player.Exceptions);
    }

    /// <summary>Picks a Tools entry; a harmless one first, since the dropdown fires only on a change.</summary>
    private static void Tools(string entry)
    {
        // The Tools dropdown keeps the last picked entry, so picking the same one twice in a row
        // would not fire.
        Dropdown tools = App.Find<HeaderPanel>().ToolsDropdown;
        App.Pick(tools, "Language...");
        App.Pick(tools, entry);
    }

    /// <summary>Types text into the input box on screen and presses its OK.</summary>
    private static void Enter(string text)
    {
        // Single requires exactly one active input box at that moment.
        InputBoxModifier form = UnityEngine.Object.FindObjectsOfType<InputBoxModifier>().Single(f => f.gameObject.activeInHierarchy);
        form.inputFieldText.text = text;
        form.OkButton.onClick.Invoke();
        App.Run(0.1f);
    }

    [Fact]
    public void ResetHardwareSettingsAsksThePinThenConfirmsAndResetsTheUnitAndItsPin()
    {
        using var app = new App(UnitLink.Usb);
        ProcessorUnit unit = ProcessorUnit.Current;
        unit.Pin = "4321";
        Online();
        InputGainModifier gain = App.Find<InputGainModifier>("InputPanel/InputGain");
        gain.inputGainSlider.value = 5;
        App.Run();

        Dropdown tools = App.Find<HeaderPanel>().ToolsDropdown;
        App.Pick(tools, "Reset hardware settings..."); // the menu's first entry, picked first
        Assert.Equal("Please enter PIN:", UnityEngine.Object.FindObjectsOfType<InputBoxModifier>().Single(f => f.gameObject.activeSelf).promptText.text);
        App.Pick(tools, "Reset hardware settings..."); // again while the PIN form shows: still no way past it
        Assert.Empty(App.Boxes());
        // A wrong PIN brings the error box and leaves the unit's PIN as it was.
        Enter("1234");
        App.Box("Wrong PIN!").centerButton.onClick.Invoke();
        Assert.Equal("4321", unit.Pin);

        // The dropdown still holds this entry, so Tools steps away to another first.
        Tools("Reset hardware settings...");
        Enter("4321");
        App.Box("reset H/W to factory settings").rightButton.onClick.Invoke();
        // After the reset: command {15, 1} was received, the PIN is back to 1234 and gain back to
        // zero on both sides.
        App.Run(5);
        Assert.Contains(unit.Received, p => p.SequenceEqual(new byte[] { 15, 1 }));
        Assert.Equal("1234", unit.Pin);
        Assert.Equal("1234", Persister.instance.hardwarePIN);
        Assert.Equal(0, unit.InputGainDb(0), 0);
        Assert.Equal(0f, gain.inputGainSlider.value);
        Assert.Empty(App.Boxes());
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void ChangePinAsksTheCurrentOneThenTheNewOneTwiceAndAMismatchIsRefused()
    {
        using var app = new App(UnitLink.Usb);
        ProcessorUnit unit = Online();

        // A unit whose Pin was not set accepts 1234 as its current PIN.
        Tools("Change PIN...");
        Enter("1234");
        Enter("9876");
        Enter("9876");
        Assert.NotNull(App.Box("PIN has been changed successfully!"));
        App.Run();
        Assert.Equal("9876", unit.Pin);

        // The new PIN typed twice must match; 1111 then 2222 is refused and the old PIN stays.
        Tools("Change PIN...");
        Enter("9876");
        Enter("1111");
        Enter("2222");
        Assert.NotNull(App.Box("PINs don't match!"));
        App.Run();
        Assert.Equal("9876", unit.Pin);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void ScanForDevicesOpensThePickerAgain()
    {
        using var app = new App(UnitLink.Ble);
        BluetoothDeviceList picker = App.Find<BluetoothDeviceList>();
        Assert.True(Player.RunUntil(() => picker.ContainerBox.activeSelf, 20));
        picker.CancelButton.onClick.Invoke();
        App.Run();
        Assert.False(picker.ContainerBox.activeSelf);

        // The picker is cancelled, then after 8 s Scan for devices opens it again with the same
        // device.
        App.Run(8);
        App.Pick(App.Find<HeaderPanel>().ToolsDropdown, "Scan for devices...");
        Assert.True(picker.ContainerBox.activeSelf);
        Assert.Equal("AP-DSP-BT00001", picker.DevicesList.captionText.text);
        picker.OkButton.onClick.Invoke();
        Online();
        Assert.True(BluetoothManager.instance.isConnected());
        Assert.Empty(App.Boxes());
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void ScanForDevicesWithNothingFoundOpensAnEmptyPicker()
    {
        using var app = new App();
        // No unit is plugged, so after 9 s the scan yields an empty picker.
        App.Run(9);
        App.Pick(App.Find<HeaderPanel>().ToolsDropdown, "Scan for devices...");
        BluetoothDeviceList picker = App.Find<BluetoothDeviceList>();
        Assert.True(picker.ContainerBox.activeSelf);
        Assert.Empty(picker.DevicesList.options);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void AutoConnectToAudioStreamerIsConfirmedSentAndTheEntryFlips()
    {
        using var app = new App(UnitLink.Ble);
        BluetoothDeviceList picker = App.Find<BluetoothDeviceList>();
        Assert.True(Player.RunUntil(() => picker.ContainerBox.activeSelf, 20));
        picker.OkButton.onClick.Invoke();
        ProcessorUnit unit = Online();
        Dropdown tools = App.Find<HeaderPanel>().ToolsDropdown;
        // While connected over Bluetooth the Tools menu has no Scan for devices entry.
        Assert.DoesNotContain(tools.options, o => o.text == "Scan for devices...");

        Tools("Enable auto-connect to audio streamer");
        App.Box("requires restarting the application").rightButton.onClick.Invoke();
        App.Run();
        // The last packet starting with 48 carries 1, and the Tools entry flips to Disable.
        Assert.Equal(new byte[] { 48, 1 }, unit.Received.Last(p => p[0] == 48));
        Assert.True(unit.AutoConnect);
        Assert.Contains(tools.options, o => o.text == "Disable auto-connect to audio streamer");
        Assert.DoesNotContain(tools.options, o => o.text == "Enable auto-connect to audio streamer");
        Assert.Empty(Player.Exceptions);
    }

    /// <summary>Holds Cmd+A+C for a frame and lets go.</summary>
    private static void CmdAC()
    {
        // All three keys are held across two frames, then released together.
        foreach (KeyCode key in new[] { KeyCode.LeftCommand, KeyCode.A, KeyCode.C }) Input.SetKey(key, true);
        Player.Step();
        Player.Step();
        foreach (KeyCode key in new[] { KeyCode.LeftCommand, KeyCode.A, KeyCode.C }) Input.SetKey(key, false);
        App.Run(0.1f);
    }

    [Fact]
    public void CmdACRenamesTheBluetoothModuleBehindTheMasterPinUpToSevenCharacters()
    {
        using var app = new App(UnitLink.Usb);
        ProcessorUnit unit = Online();
        CmdAC();
        // Without the master PIN the shortcut opens no input box.
        Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<InputBoxModifier>(), f => f.gameObject.activeSelf);

        Persister.instance.masterPINWasEntered = true; // the gate the master PIN opens
        CmdAC();
        // Seven characters are accepted; the eight-character name below is refused and the old
        // name stays.
        Enter("BT12345");
        App.Box("name successfully changed").centerButton.onClick.Invoke();
        App.Run();
        Assert.Equal("BT12345", unit.BtName);

        CmdAC();
        Enter("BT123456");
        Assert.NotNull(App.Box("can't have more than 7 characters"));
        App.Run();
        Assert.Equal("BT12345", unit.BtName);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void LostConnectionShowsTheOfflineMessageAndOkReconnectsAndReadsTheUnitAgain()
    {
        using var app = new App(UnitLink.Usb);
        ProcessorUnit unit = Online();
        HeaderPanel header = App.Find<HeaderPanel>();
        InputGainModifier gain = App.Find<InputGainModifier>("InputPanel/InputGain");

        ProcessorUnit.Unplug();
        // After 5 s without the unit, the app marks it not alive and shows the offline label.
        App.Run(5);
        Assert.False(Persister.instance.hardwareIsAlive);
        Assert.True(header.HWConnectionStatusLabel.enabled);
        unit.Presets[0][(2, 0, 0)] = new byte[] { 2, 0, 207 }; // +6 dB stored on the unit meanwhile
        App.Box("Connection with hardware has been lost!").centerButton.onClick.Invoke();
        App.Run(1);
        Assert.Empty(App.Boxes()); // the notice shows once per loss
        ProcessorUnit.Plug(UnitLink.Usb);
        Online();
        App.Run(3);
        Assert.False(header.HWConnectionStatusLabel.enabled);
        // The reconnect reads the unit again, so the 6 dB stored meanwhile reaches the slider.
        Assert.Equal(6f, gain.inputGainSlider.value);

        // Offline again, a product pick asks; back on a port of another serial number, it connects.
        ProcessorUnit.Unplug();
        App.Run(5);
        App.Box("Connection with hardware has been lost!").centerButton.onClick.Invoke();
        // Picking another product while offline asks first; the left button accepts.
        header.ProductDropdown.value = 2;
        App.Run();
        App.Box("Changing product").leftButton.onClick.Invoke();
        unit.SerialNumber = "CY00AB12";
        ProcessorUnit.Plug(UnitLink.Usb);
        Online();
        // The new serial number is recorded once the unit connects on the new port.
        Assert.Equal("CY00AB12", Persister.instance.HWSerialNumber);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void LostBluetoothLinkIsReleasedAndScanForDevicesReconnects()
    {
        using var app = new App(UnitLink.Ble);
        BluetoothDeviceList picker = App.Find<BluetoothDeviceList>();
        Assert.True(Player.RunUntil(() => picker.ContainerBox.activeSelf, 20));
        picker.OkButton.onClick.Invoke();
        Online();

        ProcessorUnit.Unplug();
        App.Run(8);
        App.Box("Connection with hardware has been lost!").centerButton.onClick.Invoke();
        // the link was unsubscribed, then the interface let go and started again
        string log = File.ReadAllText(Path.Combine(Application.persistentDataPath, "DMSmartLogs", "logSession-1.txt"));
        Assert.Contains("Enterred DeInitialize (2)!", log);
        ProcessorUnit.Plug(UnitLink.Ble);
        // The plugged unit is found only through a new scan from the Tools menu.
        App.Run(2);
        App.Pick(App.Find<HeaderPanel>().ToolsDropdown, "Scan for devices...");
        picker.OkButton.onClick.Invoke();
        Online();
        Assert.True(BluetoothManager.instance.isConnected());
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void LostConnectionWithUnsavedEditsSendsThemBackOnReconnect()
    {
        using var app = new App(UnitLink.Usb);
        ProcessorUnit unit = Online();
        InputGainModifier gain = App.Find<InputGainModifier>("InputPanel/InputGain");
        // This edit is not stored on the unit before the link drops.
        gain.inputGainSlider.value = 5;
        App.Run();

        ProcessorUnit.Unplug();
        App.Run(5);
        unit.SelectPresetOnRemote(0); // the unit restarts from its stored preset
        App.Box("Connection with hardware has been lost!").centerButton.onClick.Invoke();
        ProcessorUnit.Plug(UnitLink.Usb);
        Assert.True(Player.RunUntil(() => Persister.instance.hardwareIsAlive, 30));
        App.Run(10);
        // After reconnecting, the app sends the 5 dB edit back, so unit and slider both show it.
        Assert.Equal(5, unit.InputGainDb(0), 0);
        Assert.Equal(5f, gain.inputGainSlider.value);
        Assert.Empty(Player.Exceptions);
    }
}
