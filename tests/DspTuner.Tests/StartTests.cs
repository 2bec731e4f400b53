/*
 * Checks what a fresh offline app shows and how the header and view selector change it: the
 * product dropdown filled from JSONReader, the menus, the offline status and startup log, a
 * product change confirmed or refused through a message box, and view and channel switches that
 * rebind the EQ controls to the chosen channel.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DspTuner.Tests;

/// <summary>The start, the product dropdown offline, views and panels.</summary>
public class StartTests
{
    [Fact]
    public void StartOpensMainSceneWithMenusProductAndOfflineLed()
    {
        using var app = new App();
        HeaderPanel header = App.Find<HeaderPanel>();

        // There is one option per configured device, and the first device is selected.
        Assert.Equal(JSONReader.instance.devices.Count, header.ProductDropdown.options.Count);
        Assert.Equal(JSONReader.instance.devices[0].name, header.ProductDropdown.captionText.text);
        Assert.Contains(header.SiteFileDropdown.options, o => o.text.Contains("New"));
        Assert.Contains(header.ToolsDropdown.options, o => o.text.Contains("Scan for devices"));
        // Five entries, matching the five picks made in ReportTests.
        Assert.Equal(5, header.HelpDropdown.options.Count);
        Assert.True(header.HWConnectionStatusLabel.enabled);
        Assert.False(Persister.instance.hardwareIsAlive);
        string log = File.ReadAllText(Path.Combine(app.Folder, "DMSmartLogs", "logSession-1.txt"));
        // Startup writes the selected model's name into the session log.
        Assert.Contains("DM Model=" + JSONReader.instance.devices[0].name, log);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void ProductChangeAsksAndYesLoadsDefaultsNoReverts()
    {
        using var app = new App();
        HeaderPanel header = App.Find<HeaderPanel>();
        InputGainModifier gain = App.Find<InputGainModifier>("InputPanel/InputGain");
        // The gain is moved off its default so a reload of the defaults can be seen.
        gain.inputGainSlider.value = 6;
        App.Run();

        // Changing the dropdown brings up the confirmation box, which appears once the app has
        // run.
        header.ProductDropdown.value = 2;
        App.Run();
        // The left button refuses the change, so both the device index and the dropdown go back to
        // 0.
        App.Box("Changing product").leftButton.onClick.Invoke();
        App.Run();
        Assert.Equal(0, Persister.instance.currentDeviceIndex);
        Assert.Equal(0, header.ProductDropdown.value);

        header.ProductDropdown.value = 2;
        App.Run();
        // The right button confirms: device 2 becomes current, the gain returns to its default,
        // and the channel list shows its input channels.
        App.Box("Changing product").rightButton.onClick.Invoke();
        App.Run();
        Device device = JSONReader.instance.devices[2];
        Assert.Equal(2, Persister.instance.currentDeviceIndex);
        Assert.Same(device, Persister.instance.currentDevice);
        Assert.Equal(device.default_gain_input, gain.inputGainSlider.value);
        Dropdown channels = App.Find<ViewSelectorPanel>().channelDropdown;
        Assert.Equal(device.inputChannels.Count, channels.options.Count);
    }

    [Fact]
    public void ViewSelectorSwitchesViewsAndChannels()
    {
        using var app = new App();
        ViewSelectorPanel views = App.Find<ViewSelectorPanel>();
        OutputPanel output = App.Find<OutputPanel>();
        DashboardPanel dashboard = App.Find<DashboardPanel>();

        views.outputViewBtn.onClick.Invoke();
        App.Run();
        Assert.True(output.gameObject.activeSelf);
        Assert.False(App.Find<InputPanel>().gameObject.activeSelf);
        Assert.Equal(ViewSelectorPanel.ActiveView.Output, ViewSelectorPanel.currentView);
        // The output view fills the channel dropdown with the device's output channels.
        Assert.Equal(Persister.instance.currentDevice.outputChannels.Count, views.channelDropdown.options.Count);

        views.channelDropdown.value = 1;
        App.Run();
        // Choosing entry 1 binds the output EQ to the second output channel.
        Assert.Same(Persister.instance.currentDevice.outputChannels[1], output.eq.channel);

        views.dashboardViewBtn.onClick.Invoke();
        App.Run();
        Assert.True(dashboard.gameObject.activeSelf);
        // After the view switch, the dashboard's left EQ follows the output channel chosen
        // earlier.
        Assert.Same(Persister.instance.currentDevice.outputChannels[1], dashboard.eqLeft.channel);

        views.outputViewBtn.onClick.Invoke();
        // The flag marks the output scrollbar as selected so the arrow key moves it; Up moves it
        // from 0.5 to 0.55, checked to 3 decimals.
        Persister.instance._isSelectedOutVerticalScrollBar = true;
        output.verticalScrollBar.value = 0.5f;
        App.Key(KeyCode.UpArrow);
        Assert.Equal(0.55f, output.verticalScrollBar.value, 3);
    }
}
