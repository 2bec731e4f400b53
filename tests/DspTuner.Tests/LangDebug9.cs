using UnityEngine;
namespace DspTuner.Tests;
public class LangDebug9
{
    [Fact]
    public void Dump()
    {
        var lines = new List<string>();
        Application.logMessageReceived += (m, s, t) => { if (t != LogType.Log || m.Contains("lang") || m.Contains("found")) lines.Add(t + ": " + m); };
        using var app = new App(UnitLink.Usb);
        App.Run(10f);
        App.Pick(App.Find<HeaderPanel>().ToolsDropdown, "    Spanish");
        App.Run(10f);
        foreach (var t in new[]{typeof(Persister),typeof(USB_FTDI),typeof(CommManager),typeof(BluetoothManager),typeof(JSONReader),typeof(LogReportManager),typeof(ChangeLanguage),typeof(HeaderPanel),typeof(FWBinaryManager)})
            lines.Add(t.Name + " " + UnityEngine.Object.FindObjectsOfType(t).Length);
        lines.Add("alive " + Persister.instance.hardwareIsAlive + " state " + CommManager.currentState);
        lines.Add(string.Join("|", App.Find<HeaderPanel>().ToolsDropdown.options.Select(o => o.text)));
        lines.Add("exc " + Player.Exceptions.Count);
        File.WriteAllLines("/tmp/lang9/dump.txt", lines);
    }
}
