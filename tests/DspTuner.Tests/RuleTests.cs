/*
 * Checks the rules the screens depend on: a command sent over USB reaching the simulated unit byte
 * for byte and being acknowledged, the product configuration that JSONReader loads, text lookup
 * with a fallback, MessageBox button layouts, and the order kept by a range slider's two handles.
 * Each test starts its own App, and only the framing test connects a unit.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DspTuner.Tests;

/// <summary>The rules the screens rest on: framing, the device list, texts, message boxes, range sliders.</summary>
public class RuleTests
{
    [Fact]
    public void UsbFramingCarriesSpecialBytesToTheUnitWhichChecksAndAcknowledges()
    {
        using var app = new App(UnitLink.Usb);
        // Sending only starts once the unit is alive.
        Assert.True(Player.RunUntil(() => Persister.instance.hardwareIsAlive, 15));
        ProcessorUnit unit = ProcessorUnit.Current;
        // Removes what the unit received while connecting, so the Single check below sees only
        // this command.
        unit.Received.Clear();

        byte[] command = new byte[26];
        // The first byte is what the Single filter below matches on; bytes 2 to 5 come back as the
        // characters of memory name 1, and the other 20 bytes stay zero.
        command[0] = 30; command[1] = 1; command[2] = 0x12; command[3] = 0x13; command[4] = 0x7D; command[5] = (byte)'A';
        CommManager.sendDataToHardware(command, true);
        // Gives the app time to send the command and handle the acknowledgement.
        App.Run(0.2f);

        // The unit must hold exactly the bytes that were sent, once any framing is removed.
        Assert.Equal(command, unit.Received.Single(p => p[0] == 30));
        Assert.True(CommManager.wasLastCmdReceivedSuccessfully);
        Assert.Equal("\u0012\u0013}A", unit.MemoryNames[1]);
    }

    [Fact]
    public void ConfigHoldsTheProductsWithTheirChannelsAndPairs()
    {
        using var app = new App();
        List<Device> devices = JSONReader.instance.devices;
        Device dm608 = devices[StaticVars.DEVICE_DM_608];
        Assert.Equal(StaticVars.DM_608, dm608.name);
        Assert.Equal(new[] { "1-2", "3-4", "5-6", "7", "8" }, dm608.outputChannels.Select(c => c.chTitle));
        Device dm810 = devices.First(d => d.name == StaticVars.DM_810);
        Assert.Equal(new[] { "1-2", "3-4", "5-6", "7-8", "9", "10" }, dm810.outputChannels.Select(c => c.chTitle));
        // Every output channel of every device sums at most five inputs.
        Assert.All(devices, d => Assert.All(d.outputChannels, c => Assert.True(c.inputSummingChannels.Length <= 5)));
        // In the first pair, the first channel links to the second channel's number.
        Assert.Equal(dm810.outputChannels[1].chNumber, dm810.outputChannels[0].linkTo);
        // An index equal to Count is one past the end and gives null instead of throwing.
        Assert.Null(JSONReader.instance.readSpecificDevice(devices.Count));
        // The device it returns is a different object from the list entry.
        Assert.NotSame(devices[0], JSONReader.instance.readSpecificDevice(0));
    }

    [Fact]
    public void TextsComeFromTheLanguageFileElseTheCallersFallback()
    {
        using var app = new App();
        Assert.Equal("Yes", JsonController.GetText(TextID.yes, "fallback"));
        // With an unknown current language XX and EN as the prior one, the text still comes from a
        // language file.
        PlayerPrefs.SetString("prior_lang", "EN");
        PlayerPrefs.SetString("actual_lang", "XX");
        Assert.Equal("Yes", JsonController.GetText(TextID.yes, "fallback"));
        // An ID that has no entry gives back the caller's fallback.
        Assert.Equal("fallback", JsonController.GetText((TextID)9999, "fallback"));
    }

    [Fact]
    public void MessageBoxShowsTwoButtonsTheCentreOneOrNone()
    {
        using var app = new App();
        MessageBox box = HeaderPanel.messageBox;
        bool right = false;
        // Set before Show; the right button press below runs it and closes the box.
        box.setRightBtnDelegate(() => right = true);

        box.Show("two", "No", "Yes");
        Assert.True(box.leftButton.gameObject.activeSelf && box.rightButton.gameObject.activeSelf);
        Assert.False(box.centerButton.gameObject.activeSelf);
        box.rightButton.onClick.Invoke();
        Assert.True(right);
        Assert.False(box.gameObject.activeSelf);

        // With a single button text, only the centre button is shown, and it carries that text.
        box.Show("one", "OK");
        Assert.True(box.centerButton.gameObject.activeSelf);
        Assert.Equal("OK", box.centerButton.GetComponentInChildren<Text>().text);
        Assert.False(box.leftButton.gameObject.activeSelf || box.rightButton.gameObject.activeSelf);

        // With no button texts, the box opens with no buttons and stays open.
        box.Show("none");
        Assert.False(box.centerButton.gameObject.activeSelf || box.leftButton.gameObject.activeSelf);
        Assert.True(box.gameObject.activeSelf);
    }

    [Fact]
    public void RangeSlidersRejectMovesPastTheOtherHandle()
    {
        using var app = new App();
        // The crossover slider belongs to the output panel, so the output view is opened and run
        // before the slider is looked up.
        App.Find<ViewSelectorPanel>().outputViewBtn.onClick.Invoke();
        App.Run();
        DualSliderController range = App.Find<DualSliderController>("OutputPanel/Crossover/xoverSlider");
        // Max is set first, so 0.2 for min lies below it.
        range.maxSlider.value = 0.5f;
        range.minSlider.value = 0.2f;

        // 0.6 is past max 0.5, so it is rejected and min stays 0.2; 0.5, equal to max, is
        // accepted.
        range.minSlider.value = 0.6f;
        Assert.Equal(0.2f, range.minSlider.value);
        range.minSlider.value = 0.5f;
        Assert.Equal(0.5f, range.minSlider.value);
        range.maxSlider.value = 0.4f;
        Assert.Equal(0.5f, range.maxSlider.value);
        // 1.5 is above the slider's range and is clamped to 1.
        range.maxSlider.value = 1.5f;
        Assert.Equal(1f, range.maxSlider.value);
    }
}
