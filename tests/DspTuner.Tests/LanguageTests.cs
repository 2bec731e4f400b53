/*
 * Picks a language from the Tools menu and checks that MainScene is rebuilt with translated menu
 * text, that a single Persister and a single ChangeLanguage remain through the reload, and that a
 * Chinese reload keeps the USB unit alive.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DspTuner.Tests;

/// <summary>Tools → Language reloads MainScene in the chosen language.</summary>
public class LanguageTests
{
    [Fact]
    public void SpanishReloadsMainSceneTranslatedAndEnglishBringsItBack()
    {
        using var app = new App();
        HeaderPanel header = App.Find<HeaderPanel>();

        App.Pick(header.ToolsDropdown, "    Spanish");
        App.Run();
        // The reload creates a new HeaderPanel, so it is a different object from the one found
        // before; one Persister and one ChangeLanguage remain after the load.
        HeaderPanel spanish = App.Find<HeaderPanel>();
        Assert.NotSame(header, spanish);
        Assert.Contains(spanish.ToolsDropdown.options, o => o.text == "Buscar dispositivos...");
        Assert.Contains(spanish.SiteFileDropdown.options, o => o.text == "    Nuevo");
        Assert.Contains(spanish.HelpDropdown.options, o => o.text == "Ayuda");
        Assert.Single(UnityEngine.Object.FindObjectsOfType<Persister>());
        Assert.Single(UnityEngine.Object.FindObjectsOfType<ChangeLanguage>());

        // In Spanish the English entry reads '    Inglés', with the same four leading spaces.
        App.Pick(spanish.ToolsDropdown, "    Inglés");
        App.Run();
        HeaderPanel english = App.Find<HeaderPanel>();
        Assert.Contains(english.ToolsDropdown.options, o => o.text == "Scan for devices...");
        Assert.Contains(english.HelpDropdown.options, o => o.text == "Help");
        Assert.Empty(Player.Exceptions);
    }

    [Fact]
    public void ChineseReloadKeepsTheUsbConnection()
    {
        using var app = new App(UnitLink.Usb);
        // Ten seconds of frames let the unit come alive before the switch and again after the
        // reload. The link stays alive through the reload and the connection status label is
        // disabled.
        App.Run(10f);
        Assert.True(Persister.instance.hardwareIsAlive);

        App.Pick(App.Find<HeaderPanel>().ToolsDropdown, "    Chinese");
        App.Run(10f);
        HeaderPanel chinese = App.Find<HeaderPanel>();
        Assert.Contains(chinese.ToolsDropdown.options, o => o.text == "更新设备固件...");
        Assert.True(Persister.instance.hardwareIsAlive);
        Assert.False(chinese.HWConnectionStatusLabel.enabled);
        Assert.Empty(Player.Exceptions);
    }
}
