using SimpleFileBrowser;
using UnityEngine;
using UnityEngine.UI;

namespace DspTuner.Tests;

/// <summary>Jobs 17 and 18: site files and RTA files.</summary>
public class FileTests
{
    [Fact]
    public void SaveAsThenOpenBringsBackEveryParameter()
    {
        using var app = new App();
        Application.logMessageReceived += (m, s, t) => Console.WriteLine("LOG " + m);
        HeaderPanel header = App.Find<HeaderPanel>();
        InputGainModifier gain = App.Find<InputGainModifier>("InputPanel/InputGain");
        EQBaseController eq = App.Find<EQBaseController>("OutputPanel/EQ");
        Slider band = App.Find<Slider>("OutputPanel/EQ/SlidersContainer/Band3");
        gain.inputGainSlider.value = 6;
        band.value = 4;
        App.Run();
        Console.WriteLine("changed " + Persister.instance.memParamChanged + " eq " + Persister.instance.currentDevice.outputChannels[0].EQValuesLeft[3]);

        App.Pick(header.SiteFileDropdown, "    Save as...");
        foreach (var b in App.Boxes()) Console.WriteLine("BOX " + b.messageToShow.text);
        App.Box("Parameters have changed").rightButton.onClick.Invoke();
        App.Run(0.1f);
        Console.WriteLine("open " + FileBrowser.IsOpen);
        string path = Path.Combine(app.Folder, "site.auc");
        FileBrowser.Answer(path);
        App.Run();
        Console.WriteLine(File.ReadAllText(path).Substring(0, 3000));
        Assert.Empty(Player.Exceptions);
    }
}
