/*
 * Checks through the app's own controls that site files (.auc) and RTA files (.rta) save and load
 * their parameters, that unsaved edits prompt before Save, New and Open, and that opening a file
 * follows the file's product or is refused when it doesn't match a connected unit. Edit sets one
 * value in each of three places, Dialog picks a site-file menu entry, optionally answers the 'have
 * changed' prompt and then answers the file browser, and Snapshot turns the app state into one
 * string so that two moments can be compared. Each test builds its own App in a using block, and
 * most end by checking that Player.Exceptions is empty.
 */
using System.Xml.Linq;
using SimpleFileBrowser;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DspTuner.Tests;

/// <summary>Site files and RTA files.</summary>
public class FileTests
{
    /// <summary>Input gain, EQ band 4 of output 1-2 and the name of memory 2, through their controls.</summary>
    static void Edit(float gainDb, float bandDb, string memoryName)
    {
        // Each value is set in the view that owns it: the input view for the gain slider, then the
        // output view for the EQ band.
        ViewSelectorPanel views = App.Find<ViewSelectorPanel>();
        views.inputViewBtn.onClick.Invoke();
        App.Find<InputGainModifier>("InputPanel/InputGain").inputGainSlider.value = gainDb;
        views.outputViewBtn.onClick.Invoke();
        // Band3 is the fourth child slider, hence 'band 4' in the summary. It is selected before
        // its value changes and deselected afterwards, as a click and release would do, and
        // SaveAsThenOpenBringsBackEveryParameter reads the same path back to check 4 dB.
        Slider band = App.Find<Slider>("OutputPanel/EQ/SlidersContainer/Band3");
        EventSystem.current.SetSelectedGameObject(band.gameObject);
        band.value = bandDb;
        EventSystem.current.SetSelectedGameObject(null);
        MemoriesModifier memories = App.Find<MemoriesModifier>();
        // Two clicks on the memory 2 label come before the name is submitted through
        // inputField_mem2, and App.Run then lets the app apply all three edits.
        App.Click(memories.textMem2);
        App.Click(memories.textMem2);
        memories.inputField_mem2.SubmitText(memoryName);
        App.Run();
    }

    /// <summary>Picks a menu entry that opens a file dialog and answers it with path.</summary>
    static void Dialog(string entry, string path, string promptAnswer = null)
    {
        // Entry strings keep the four leading spaces of the dropdown's option text.
        App.Pick(App.Find<HeaderPanel>().SiteFileDropdown, entry);
        // With promptAnswer set, the 'have changed' box must appear before the browser: 'Yes'
        // takes its right button and any other text takes the left one. Without promptAnswer, the
        // browser has to open straight away, which the assertion below checks.
        if (promptAnswer != null)
        {
            MessageBox prompt = App.Box("have changed");
            (promptAnswer == "Yes" ? prompt.rightButton : prompt.leftButton).onClick.Invoke();
            App.Run(0.1f);
        }
        Assert.True(FileBrowser.IsOpen);
        FileBrowser.Answer(path);
        App.Run();
    }

    /// <summary>
    /// Joins the JSON of the current device, every memory, the channel linking and the memory
    /// names, so that two whole states compare with a single Assert.Equal or NotEqual.
    /// </summary>
    static string Snapshot() =>
        JsonUtility.ToJson(Persister.instance.currentDevice) + string.Join(",", MemoriesModifier.memories.Select(JsonUtility.ToJson))
        + JsonUtility.ToJson(MemoriesModifier.currentChLinking) + string.Join(",", Persister.instance.memoriesNames);

    [Fact]
    public void SaveAsThenOpenBringsBackEveryParameter()
    {
        using var app = new App();
        string path = Path.Combine(app.Folder, "site.auc");
        // +6 dB input gain, +4 dB on the fourth output band and 'Bass' as memory 2's name; these
        // are the values checked after reopening.
        Edit(6, 4, "Bass");
        // Linking asks whether to overwrite a channel. The right button accepts, and 25 seconds of
        // frames pass before anything is saved.
        Button link = App.Find<SummingModifier>("OutputPanel/Summing").linkBtn;
        link.onClick.Invoke();
        App.Run();
        App.Box("This will overwrite ch").rightButton.onClick.Invoke();
        App.Run(25);
        // The fresh edits make Save as ask 'have changed' first, answered Yes. After that the file
        // has a name, so a plain Save entry appears in the menu.
        Dialog("    Save as...", path, "Yes");
        string saved = Snapshot();
        Assert.True(MemoriesModifier.currentChLinking.link12_34);
        Assert.Contains(App.Find<HeaderPanel>().SiteFileDropdown.options, o => o.text == "    Save");

        // Every saved value is changed and the second link click undoes the link. The state then
        // goes to other.auc, so the Open below finds nothing unsaved and shows no prompt.
        Edit(-3, -2, "Treble");
        link.onClick.Invoke();
        App.Run();
        Dialog("    Save as...", Path.Combine(app.Folder, "other.auc"), "Yes");
        Assert.NotEqual(saved, Snapshot());
        Dialog("    Open", path);

        // Reopening site.auc brings the snapshot back and clears memParamChanged. The slider, the
        // memory label, the link button colour and the input gain are then read on screen, the
        // gain only after returning to the input view.
        Assert.Equal(saved, Snapshot());
        Assert.False(Persister.instance.memParamChanged);
        Assert.Equal(4, App.Find<Slider>("OutputPanel/EQ/SlidersContainer/Band3").value);
        Assert.Equal("Bass", App.Find<MemoriesModifier>().textMem2.text);
        Assert.Equal(StaticVars.UI_BLUE, link.image.color);
        App.Find<ViewSelectorPanel>().inputViewBtn.onClick.Invoke();
        Assert.Equal(6, App.Find<InputGainModifier>("InputPanel/InputGain").inputGainSlider.value);
        Assert.Empty(Player.Exceptions);
    }

    /// <summary>
    /// Reads the first element of the given section and returns its InputChannel child. Device and
    /// Memory are read separately, so the live value and the stored preset can be told apart
    /// through their inputGain attributes.
    /// </summary>
    static XElement Saved(string path, string section) =>
        XElement.Load(path).Elements(section).First().Element("InputChannel");

    [Fact]
    public void SaveAndNewAskWhenParametersChangedYesStoresThePresetFirst()
    {
        using var app = new App();
        HeaderPanel header = App.Find<HeaderPanel>();
        Slider gain = App.Find<InputGainModifier>("InputPanel/InputGain").inputGainSlider;
        string path = Path.Combine(app.Folder, "site.auc");
        // A new app has no edits, so Save as opens the browser with no prompt and gives the file
        // its name.
        Dialog("    Save as...", path);

        gain.value = 6;
        // Save asks about the 'selected Site File'. The left button writes the device at +6 dB but
        // leaves the first Memory at 0.
        App.Pick(header.SiteFileDropdown, "    Save");
        App.Box("selected Site File").leftButton.onClick.Invoke();
        App.Run();
        Assert.Equal("6", Saved(path, "Device").Attribute("inputGain").Value);
        Assert.Equal("0", Saved(path, "Memory").Attribute("inputGain").Value);

        gain.value = 3;
        // 'Site file manager' is picked between the two Save picks. The right button then stores
        // the preset, so Memory holds 3.
        App.Pick(header.SiteFileDropdown, "Site file manager");
        App.Pick(header.SiteFileDropdown, "    Save");
        App.Box("selected Site File").rightButton.onClick.Invoke();
        App.Run();
        Assert.Equal("3", Saved(path, "Memory").Attribute("inputGain").Value);

        // Edit marks parameters as changed, so New asks 'have changed'. Yes stores the preset into
        // the named site.auc before resetting, which puts gain 1 and the name Bass into the file
        // and returns memory 2's label to 'Memory 2'. After the reset, Save is no longer in the
        // menu.
        Edit(1, 0, "Bass");
        App.Pick(header.SiteFileDropdown, "    New");
        App.Box("have changed").rightButton.onClick.Invoke();
        App.Run();
        Assert.Equal("1", Saved(path, "Memory").Attribute("inputGain").Value);
        Assert.Equal("Bass", XElement.Load(path).Elements("Memory").ElementAt(1).Attribute("name").Value);
        Assert.Equal("Memory 2", App.Find<MemoriesModifier>().textMem2.text);
        Assert.DoesNotContain(header.SiteFileDropdown.options, o => o.text == "    Save");

        // With no file name, New waits for the save dialog, so the file keeps the edits.
        Edit(2, 0, "Kick");
        string other = Path.Combine(app.Folder, "other.auc");
        // Here Yes opens the browser, which Dialog checks, and other.auc receives gain 2 and the
        // name Kick while the screen's memory 2 label is reset.
        Dialog("    New", other, "Yes");
        Assert.Equal("2", Saved(other, "Memory").Attribute("inputGain").Value);
        Assert.Equal("Kick", XElement.Load(other).Elements("Memory").ElementAt(1).Attribute("name").Value);
        Assert.Equal("Memory 2", App.Find<MemoriesModifier>().textMem2.text);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void NewWhileOnlineAsksThePinAndResetsTheUnit()
    {
        // UnitLink.Usb plugs in a simulated unit. Up to 15 s of frames wait for the link to be
        // Online, and 3 s more follow.
        using var app = new App(UnitLink.Usb);
        Player.RunUntil(() => CommManager.currentState == CommManager.States.Online, 15);
        App.Run(3);
        Slider gain = App.Find<InputGainModifier>("InputPanel/InputGain").inputGainSlider;
        gain.value = 6;
        App.Run(3);
        // After the +6 dB edit, the unit's live InputGain entry for channel 0 holds 207 in byte 2,
        // read the same way in FileOpenedWhileOnlineIsSentToTheUnit.
        Assert.Equal(207, ProcessorUnit.Current.Live[(ProcessorUnit.Cmd.InputGain, 0, 0)][2]);

        App.Pick(App.Find<HeaderPanel>().SiteFileDropdown, "    New");
        // New while online first asks for a PIN through the one InputBoxModifier on screen. It
        // then asks to reset the hardware, where the right button accepts, and finally asks 'have
        // changed', where the left button declines saving.
        InputBoxModifier pin = UnityEngine.Object.FindObjectsOfType<InputBoxModifier>().Single(b => b.isOnScreen());
        pin.inputFieldText.text = "1234";
        pin.OkButton.onClick.Invoke();
        App.Run(0.1f);
        App.Box("reset the current hardware settings").rightButton.onClick.Invoke();
        App.Run(0.1f);
        App.Box("have changed").leftButton.onClick.Invoke();
        App.Run(5);

        // Five seconds of frames let the reset happen: the unit got a ResetHW command and the
        // slider is back at 0 dB.
        Assert.Contains(ProcessorUnit.Current.Received, r => r[0] == ProcessorUnit.Cmd.ResetHW);
        Assert.Equal(0, gain.value);
        Assert.Empty(Player.Exceptions);
    }

    /// <summary>
    /// Changing the product raises a 'Changing product' confirmation, accepted with its right
    /// button. The index counts into JSONReader.instance.devices, which the tests below compare
    /// against.
    /// </summary>
    static void ChangeProduct(int index)
    {
        App.Find<HeaderPanel>().ProductDropdown.value = index;
        App.Run();
        App.Box("Changing product").rightButton.onClick.Invoke();
        App.Run();
    }

    [Fact]
    public void OpeningAFileOfflineSelectsItsProduct()
    {
        using var app = new App();
        string path = Path.Combine(app.Folder, "other.auc");
        // The file is saved with product 2 and the app is switched back to product 0, so opening
        // the file has to change the product.
        ChangeProduct(2);
        Dialog("    Save as...", path);
        ChangeProduct(0);

        // Opening selects device 2 itself (the same object), updates the caption and sizes the
        // channel list to its input channel count, all without the 'Changing product'
        // confirmation.
        Dialog("    Open", path);
        Device device = JSONReader.instance.devices[2];
        Assert.Same(device, Persister.instance.currentDevice);
        Assert.Equal(device.name, App.Find<HeaderPanel>().ProductDropdown.captionText.text);
        Assert.Equal(device.inputChannels.Count, App.Find<ViewSelectorPanel>().channelDropdown.options.Count);
        Assert.DoesNotContain(App.Boxes(), b => b.messageToShow.text.Contains("Changing product"));
    }

    [Fact]
    public void FileForAnotherProductThanTheConnectedUnitIsRefused()
    {
        using var app = new App();
        HeaderPanel header = App.Find<HeaderPanel>();
        string path = Path.Combine(app.Folder, "other.auc");
        ChangeProduct(2);
        Dialog("    Save as...", path);

        // Plugging in a unit of product 0 makes the app follow the unit's product once it is
        // online.
        ProcessorUnit.Plug(UnitLink.Usb, JSONReader.instance.devices[0].name);
        Player.RunUntil(() => CommManager.currentState == CommManager.States.Online, 15);
        Assert.Equal(JSONReader.instance.devices[0].name, Persister.instance.currentDevice.name);
        // The file names product 2, so Open shows a 'doesn't match' box quoting that name in
        // parentheses. The device stays product 0 and no file is taken, so Save stays absent.
        Dialog("    Open", path);

        Assert.Contains("(" + JSONReader.instance.devices[2].name + ") doesn't match", App.Box("doesn't match").messageToShow.text);
        Assert.Equal(JSONReader.instance.devices[0].name, Persister.instance.currentDevice.name);
        Assert.DoesNotContain(header.SiteFileDropdown.options, o => o.text == "    Save");
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void FileOpenedWhileOnlineIsSentToTheUnit()
    {
        using var app = new App(UnitLink.Usb);
        Player.RunUntil(() => CommManager.currentState == CommManager.States.Online, 15);
        App.Run(3);
        Slider gain = App.Find<InputGainModifier>("InputPanel/InputGain").inputGainSlider;
        string path = Path.Combine(app.Folder, "site.auc");
        // The file is saved at +6 dB (207 on the unit) and the gain is then moved to -3 dB (135),
        // so a later 207 can only come from the file.
        gain.value = 6;
        App.Run();
        Dialog("    Save as...", path, "Yes");
        App.Run(3);
        gain.value = -3;
        App.Run();
        Assert.Equal(135, ProcessorUnit.Current.Live[(ProcessorUnit.Cmd.InputGain, 0, 0)][2]);

        // The -3 dB edit makes Open ask 'have changed', and No discards the edit. 'Please wait'
        // shows while sendingLoadedFileToHW is set, and the loop waits up to 30 s for that flag to
        // clear.
        Dialog("    Open", path, "No");
        Assert.True(App.Box("Please wait").gameObject.activeSelf);
        Player.RunUntil(() => !Persister.instance.sendingLoadedFileToHW, 30);

        // The loaded value reaches both the live setting and preset 0, every box has closed and
        // nothing is marked as changed.
        Assert.Equal(207, ProcessorUnit.Current.Live[(ProcessorUnit.Cmd.InputGain, 0, 0)][2]);
        Assert.Equal(207, ProcessorUnit.Current.Presets[0][(ProcessorUnit.Cmd.InputGain, 0, 0)][2]);
        Assert.Empty(App.Boxes());
        Assert.False(Persister.instance.memParamChanged);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void RtaMemoriesGoThroughAnRtaFile()
    {
        using var app = new App(UnitLink.Usb);
        Player.RunUntil(() => CommManager.currentState == CommManager.States.Online, 15);
        App.Run(3);
        RTABaseController rta = App.Find<RTABaseController>("InputPanel/InputRTA");
        string path = Path.Combine(app.Folder, "room.rta");
        // Bar 5's level is kept before memory 0 is stored, and the RTA file is saved with memory 0
        // stored and memory 1 not.
        float stored = rta.bars[5].fillAmount;
        rta.storeMemoryBtns[0].onClick.Invoke();
        Dialog("    Save as RTA file...", path);

        // The unit's input level is lowered by 10 dB and memories 0 and 1 are stored again, so
        // recalling memory 0 now matches the live bars.
        ProcessorUnit.Current.InputLevelDb = -10;
        App.Run(3);
        rta.storeMemoryBtns[0].onClick.Invoke();
        rta.storeMemoryBtns[1].onClick.Invoke();
        rta.recallMemoryBtns[0].onClick.Invoke();
        App.Run(0.1f);
        Assert.True(rta.memoryBars[5].gameObject.activeSelf);
        Assert.Equal(rta.bars[5].fillAmount, rta.memoryBars[5].fillAmount);

        // Open asks first because the memories changed, answered Yes. Loading hides the memory
        // bars. Memory 1 recalls nothing because the file held none, and memory 0 brings back the
        // stored level, which now differs from the live bar.
        Dialog("    Open RTA file...", path, "Yes");
        Assert.False(rta.memoryBars[5].gameObject.activeSelf);
        rta.recallMemoryBtns[1].onClick.Invoke();
        App.Run(0.1f);
        Assert.False(rta.memoryBars[5].gameObject.activeSelf);
        rta.recallMemoryBtns[0].onClick.Invoke();
        App.Run(0.1f);
        Assert.True(rta.memoryBars[5].gameObject.activeSelf);
        Assert.Equal(stored, rta.memoryBars[5].fillAmount);
        Assert.NotEqual(stored, rta.bars[5].fillAmount);
        Assert.Equal(StaticVars.UI_BLUE, rta.recallMemoryBtns[0].image.color);
        Assert.Empty(Player.Exceptions);
    }
}
