/*
 * Tests firmware updates started from the Tools menu against a simulated USB unit and a local
 * cloud service. They cover the processor image sent to the bootloader, with its progress and
 * reconnection; the refusal of an image larger than BootloaderCapacity; the start-up auto-update
 * prompt for a bundled image; and the Bluetooth module's DFU file with its version checks. The
 * constructor, run for each test, points DSP_CLOUD_URL at a newly started CloudService and Dispose
 * clears it, so the app's reports land in CloudService.Received and are checked by their reason=
 * lines. Online waits for the unit, Image and DfuFile write files that start with an FWVER:
 * header, and UploadUntil collects progress percentages until a final box appears.
 */
using SimpleFileBrowser;
using UnityEngine;

namespace DspTuner.Tests;

/// <summary>The processor's firmware over USB, the auto-update prompt, the Bluetooth module's DFU.</summary>
public class FirmwareTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own service, and the
    /// variable carries the address that CloudService.Start returns.
    /// </summary>
    public FirmwareTests() => Environment.SetEnvironmentVariable("DSP_CLOUD_URL", CloudService.Start());

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("DSP_CLOUD_URL", null);
        CloudService.Stop();
    }

    private static ProcessorUnit Online()
    {
        // Waits up to 15 s of frames for hardwareIsAlive, then runs 3 s more before returning the
        // current unit.
        Assert.True(Player.RunUntil(() => Persister.instance.hardwareIsAlive, 15));
        App.Run(3);
        return ProcessorUnit.Current;
    }

    /// <summary>A firmware image carrying its version, 600 bytes: packets of 252, 252 and 96.</summary>
    private static byte[] Image(string version)
    {
        // Bytes from 0 hold 'FWVER:' and the version, bytes 100 to 599 hold a repeating i * 13
        // pattern, and the rest stay zero. At 252 bytes a packet, 600 bytes go as 252, 252 and 96,
        // which the progress box shows as 42%, 84% and 100% (252/600, 504/600, 600/600).
        byte[] image = new byte[600];
        System.Text.Encoding.ASCII.GetBytes("FWVER:" + version).CopyTo(image, 0);
        for (int i = 100; i < image.Length; i++) image[i] = (byte)(i * 13);
        return image;
    }

    /// <summary>Tools → Update device's firmware: OK, the site file saved to site, the binary picked, Yes.</summary>
    private static void UpdateFirmware(string site, string bin)
    {
        App.Pick(App.Find<HeaderPanel>().ToolsDropdown, "Update device's firmware...");
        // 'For safety' closes with its centre button. The browser is then answered twice, first
        // with the path the site file is saved to and then with the binary to upload. The last box
        // asks to confirm the model, and Yes is its right button.
        App.Box("For safety").centerButton.onClick.Invoke();
        App.Run(0.1f);
        FileBrowser.Answer(site);
        App.Run(0.1f);
        FileBrowser.Answer(bin);
        App.Run(0.1f);
        App.Box("model that's been selected is correct: DM-46").rightButton.onClick.Invoke();
    }

    /// <summary>Frames until a box containing done shows; returns the percentages the progress box showed.</summary>
    private static List<string> UploadUntil(string done, float seconds)
    {
        // On each frame, finds a box whose text contains '%', takes its first line ending in '%'
        // and records it once, so the list holds distinct percentages in the order first seen. It
        // stops as soon as any box contains done and fails if the seconds run out first.
        List<string> progress = new List<string>();
        Assert.True(Player.RunUntil(() =>
        {
            MessageBox box = App.Boxes().FirstOrDefault(b => b.messageToShow.text.Contains("%"));
            string percent = box?.messageToShow.text.Split('\n').First(l => l.EndsWith("%"));
            if (percent != null && !progress.Contains(percent)) progress.Add(percent);
            return App.Boxes().Any(b => b.messageToShow.text.Contains(done));
        }, seconds));
        return progress;
    }

    [Fact]
    public void UpdateFirmwareSavesSiteFileUploadsReconnectsAndSendsTheSiteFileBack()
    {
        using var app = new App(UnitLink.Usb);
        ProcessorUnit unit = Online();
        App.Find<InputGainModifier>("InputPanel/InputGain").inputGainSlider.value = 6;
        App.Run();
        string site = Path.Combine(app.Folder, "before.auc");
        string bin = Path.Combine(app.Folder, "DM-46_v2.31.bin");
        File.WriteAllBytes(bin, Image("v2.31"));

        UpdateFirmware(site, bin);
        Assert.True(File.Exists(site));
        // The 600-byte image gives 42%, 84% and 100%. The unit holds exactly that image and is not
        // alive while it restarts.
        Assert.Equal(new[] { "42%", "84%", "100%" }, UploadUntil("updated successfully", 30));
        Assert.Equal(Image("v2.31"), unit.BootloaderImage);
        Assert.False(unit.Alive);

        // back alive with the new version, and the site file saved before the update sent again (+6 dB is 207)
        int sent = unit.Received.Count;
        // Only packets after the count taken above are searched, so the { 2, 0, 207 } found is a
        // resend after the update and not the edit made before it.
        Assert.True(Player.RunUntil(() => unit.Received.Skip(sent).Any(p => p.SequenceEqual(new byte[] { 2, 0, 207 })), 15));
        App.Run(5);
        // The please-wait box is still up while the site file is sent. The app reports the unit at
        // v2.31 and keeps before.auc as its current file.
        Assert.True(Persister.instance.sendingLoadedFileToHW);
        Assert.Contains(App.Boxes(), b => b.messageToShow.text.StartsWith("Please wait"));
        Assert.True(unit.Alive);
        Assert.Equal("v2.31", Persister.instance.hardwareFirmwareVersion);
        Assert.Equal(site, Persister.instance.currentFileName);
        App.Run(10);
        Assert.Equal(6, unit.InputGainDb(0), 0);
        // The cloud service receives an email report with reason=3 for this update.
        Assert.Contains("reason=3", CloudService.WaitFor(r => r.Path.EndsWith("email")).Text);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void ImageTooLargeForTheUnitIsNakedAndEndsInTheErrorBox()
    {
        using var app = new App(UnitLink.Usb);
        ProcessorUnit unit = Online();
        string bin = Path.Combine(app.Folder, "DM-46_v9.0.bin");
        // One byte more than BootloaderCapacity.
        File.WriteAllBytes(bin, new byte[ProcessorUnit.BootloaderCapacity + 1]);

        UpdateFirmware(Path.Combine(app.Folder, "before.auc"), bin);
        // The unit refuses the packets, so no image is stored and the upload ends in the firmware
        // error box.
        UploadUntil("error while upgrading the firmware", 5);
        Assert.Null(unit.BootloaderImage);
        App.Run(1); // the box stays up; the failure is reported once
        // Waiting for one reason=0 report and then 300 ms more shows that the error is reported a
        // single time, even though frames kept running while the box was up.
        Assert.NotNull(CloudService.WaitFor(r => r.Text.Contains("reason=0")));
        Thread.Sleep(300);
        Assert.Single(CloudService.Received, r => r.Text.Contains("reason=0"));
        App.Box("error while upgrading the firmware").centerButton.onClick.Invoke();
        App.Run();
        Assert.Empty(App.Boxes());
        // Closing the box leaves no boxes open and returns FWBinaryManager to idle.
        Assert.Equal(FWBinaryManager.UpdateState.idle, FWBinaryManager.state);
    }

    [Fact]
    public void AutoUpdatePromptListsTheBundledImageAndYesUploadsIt()
    {
        // A DM-608 unit gets the auto-update prompt once online, and its list holds the single
        // bundled image for that product.
        using var app = new App(UnitLink.Usb, "DM-608");
        ProcessorUnit unit = Online();
        FWAutoUpdateModifier prompt = App.Find<FWAutoUpdateModifier>();
        Assert.True(prompt.gameObject.activeSelf);
        Assert.Equal(new[] { "DM-608" }, prompt.FirmareList.options.Select(o => o.text));

        // OK hides the prompt and, after the model confirmation, uploads DM-608_v2.30.bin from
        // Resources. The report carries reason=2 followed by the product line.
        prompt.OkBtn.onClick.Invoke();
        App.Box("model that's been selected is correct: DM-608").rightButton.onClick.Invoke();
        Assert.False(prompt.gameObject.activeSelf);
        Assert.Equal(new[] { "42%", "84%", "100%" }, UploadUntil("updated successfully", 30));
        Assert.Equal(File.ReadAllBytes(Path.Combine(Application.dataPath, "Resources", "DM-608_v2.30.bin")), unit.BootloaderImage);
        Assert.Contains("reason=2\nproduct=DM-608", CloudService.WaitFor(r => r.Path.EndsWith("email")).Text);

        // After the restart the app reports v2.30, and the prompt stays hidden.
        Assert.True(Player.RunUntil(() => unit.Alive, 15));
        App.Run(3);
        Assert.Equal("v2.30", Persister.instance.hardwareFirmwareVersion);
        Assert.False(prompt.gameObject.activeSelf);
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void AutoUpdatePromptStaysHiddenWhenTheUnitRunsTheBundledVersion()
    {
        // The setup delegate sets the unit's firmware to v2.30, the bundled version, so no prompt
        // shows.
        using var app = new App(UnitLink.Usb, "DM-608", () => ProcessorUnit.Current.FirmwareVersion = "v2.30");
        Online();
        Assert.False(App.Find<FWAutoUpdateModifier>().gameObject.activeSelf);
    }

    /// <summary>An AC-BT24 image of the given size, carrying its version.</summary>
    private static string DfuFile(App app, string version, int size = 1877950)
    {
        // The file is zero-filled apart from the FWVER: header, and its name carries the version
        // as well.
        byte[] image = new byte[size];
        System.Text.Encoding.ASCII.GetBytes("FWVER:" + version).CopyTo(image, 0);
        string path = Path.Combine(app.Folder, "AC-BT24_" + version + ".dfu");
        File.WriteAllBytes(path, image);
        return path;
    }

    /// <summary>Tools → Update AC-BT24 firmware: the file picked, Yes.</summary>
    private static void UpdateBluetoothModule(string dfu)
    {
        App.Pick(App.Find<HeaderPanel>().ToolsDropdown, "Update AC-BT24 firmware...");
        FileBrowser.Answer(dfu);
        App.Run(0.1f);
        App.Box("Do you want to update the bluetooth device").rightButton.onClick.Invoke();
    }

    [Fact]
    public void UpdateBluetoothModuleFirmwareUploadsTheDfuFileWithProgress()
    {
        using var app = new App(UnitLink.Usb);
        ProcessorUnit unit = Online();
        string dfu = DfuFile(app, "v7.3.1", 938975);

        // A module expecting a longer image refuses the last packet; OK reconnects the processor.
        unit.DfuImageSize = 938976;
        // The module expects one byte more than the 938975-byte file, so the upload ends in the
        // AC-BT24 error box. Its OK brings the processor back online.
        UpdateBluetoothModule(dfu);
        UploadUntil("error while upgrading the AC-BT24 firmware", 150);
        App.Box("error while upgrading the AC-BT24 firmware").centerButton.onClick.Invoke();
        Assert.True(Player.RunUntil(() => unit.Alive, 15));
        App.Run(3);

        // The retry sends the file's length from its start.
        unit.DfuImageSize = 938975;
        UpdateBluetoothModule(dfu);
        // The retry reports every percentage from 0% to 100%, once each and in order, and the
        // module ends up with the whole file.
        List<string> progress = UploadUntil("AC-BT24 firmware was updated successfully", 150);
        Assert.Equal(Enumerable.Range(0, 101).Select(p => p + "%"), progress);
        Assert.Equal(File.ReadAllBytes(dfu), unit.DfuImage);
        Assert.False(unit.Alive);

        // The unit restarts after the update. OK on the success box lets it reconnect, and the app
        // then holds v7.3.1 as the module version.
        App.Box("AC-BT24 firmware was updated successfully").centerButton.onClick.Invoke();
        Assert.True(Player.RunUntil(() => unit.Alive, 15));
        App.Run(3);
        Assert.Equal("v7.3.1", Persister.instance.BC127FWVersion);
        Assert.Empty(Player.Exceptions);
    }

    [Theory]
    [InlineData("v7.4.0", "doesn't match the one expected by the app")]
    [InlineData("v7.3.1", "same as the one already installed")]
    public void BluetoothModuleFileOfAnUnexpectedOrTheInstalledVersionIsRefused(string version, string message)
    {
        // The setup delegate makes the module report v7.3.1. A v7.4.0 file is refused as not the
        // version the app expects, and a v7.3.1 file as the version already installed. Either box
        // closes with OK, the updater stays idle and no raw bytes reach the unit.
        using var app = new App(UnitLink.Usb, null, () => ProcessorUnit.Current.BtModuleVersion = "v7.3.1");
        ProcessorUnit unit = Online();

        App.Pick(App.Find<HeaderPanel>().ToolsDropdown, "Update AC-BT24 firmware...");
        FileBrowser.Answer(DfuFile(app, version));
        App.Run(0.1f);
        App.Box(message).centerButton.onClick.Invoke();
        App.Run();
        Assert.Empty(App.Boxes());
        Assert.Equal(BC127UpdaterManager.UpdateState.idle, BC127UpdaterManager.state);
        Assert.Empty(unit.ReceivedRaw);
    }
}
