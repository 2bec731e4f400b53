/*
 * Drives the help menu, the About box, the bug report form and the session log files against a
 * running app, with a local cloud service that records what it is sent. Each test builds an App in
 * a using block, acts through App.Pick, App.Key and button onClick handlers, and then checks UI
 * state, CommManager.currentState, files under the DMSmartLogs folder and CloudService.Received.
 * The constructor starts the service and puts its address in DSP_CLOUD_URL, and Dispose clears the
 * variable and stops the service. xUnit makes a new instance for each test, so every test gets its
 * own service.
 */
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DspTuner.Tests;

/// <summary>Help and About, the bug report form and its upload, session logs.</summary>
public class ReportTests : IDisposable
{
    /// <summary>
    /// Runs before the test body creates its App, so the address is already in the environment when
    /// the app starts.
    /// </summary>
    public ReportTests() => Environment.SetEnvironmentVariable("DSP_CLOUD_URL", CloudService.Start());

    public void Dispose()
    {
        // Clears the variable before stopping the service, so a later test never finds the address
        // of a stopped service.
        Environment.SetEnvironmentVariable("DSP_CLOUD_URL", null);
        CloudService.Stop();
    }

    [Fact]
    public void HelpOpensUrlsAndAboutShowsVersionsOffline()
    {
        // No UnitLink is given, so no unit is connected and the About texts below show their
        // offline values.
        using var app = new App();
        Dropdown help = App.Find<HeaderPanel>().HelpDropdown;

        App.Pick(help, "Videos");
        App.Pick(help, "Privacy policy");
        App.Pick(help, "Help");
        // The list keeps the URLs in the order they were opened, so the expected array follows the
        // three picks above.
        Assert.Equal(new[] {
            "https://www.youtube.com/user/DspVendorCar/",
            "https://www.dsp-vendor.example/terms-and-privacy/",
            "http://www.dsp-vendor.example/downloads/car/current/dm-series/dm-series-manual.pdf" }, Application.openedURLs);

        App.Pick(help, "About");
        AboutMenuModifier about = App.Find<AboutMenuModifier>();
        Assert.True(about.ContainerBox.activeSelf);
        Assert.Equal("Bundle version: 1.0 (No DSP connected)", about.textVersion.text);
        // The build text is compared with the string form of BuildDate, not with a fixed date.
        Assert.Equal("App build: " + BuildDate.ToString(), about.textBuildDate.text);
        Assert.Equal("DSP firmware version: N/A", about.textFirmwareVersion.text);
        Assert.Equal("AC-BT24 firmware version: N/A", about.textBT24FirmwareVersion.text);
        Assert.False(about.BetaReleasePanel.gameObject.activeSelf);
        // Passing true lets GetComponentInChildren also search inactive children; the first button
        // found under the box is the one that closes it.
        about.ContainerBox.GetComponentInChildren<Button>(true).onClick.Invoke();
        Assert.False(about.ContainerBox.activeSelf);
    }

    [Fact]
    public void AboutShowsTheUnitsFirmwareOnline()
    {
        using var app = new App(UnitLink.Usb);
        // Fails the test if the USB link has not reached Online within the limit.
        Assert.True(Player.RunUntil(() => CommManager.currentState == CommManager.States.Online, 10));
        Persister.instance.EnableAWSFeatures = false;

        App.Pick(App.Find<HeaderPanel>().HelpDropdown, "About");
        AboutMenuModifier about = App.Find<AboutMenuModifier>();
        Assert.Equal("Bundle version: 1.0.2.14", about.textVersion.text);
        // StartsWith is used because more text follows the version number.
        Assert.StartsWith("DSP firmware version: v2.14 ", about.textFirmwareVersion.text);
        // Unlike the offline test, the beta release panel is shown once a unit is online.
        Assert.True(about.BetaReleasePanel.gameObject.activeSelf);
    }

    [Fact]
    public void BugReportFormTabsBetweenFieldsAndSubmitWritesAndUploadsTheLogs()
    {
        using var app = new App();
        LogReportForm form = App.Find<LogReportForm>();
        App.Pick(App.Find<HeaderPanel>().HelpDropdown, "Send bug report");
        Assert.True(form.ContainerBox.activeSelf);
        // Opening the form puts focus on the first name field.
        Assert.Same(form.FirstName.gameObject, EventSystem.current.currentSelectedGameObject);

        form.FirstName.text = "Ada";
        App.Key(KeyCode.Tab);
        Assert.Same(form.LastName.gameObject, EventSystem.current.currentSelectedGameObject);
        form.LastName.text = "Lovelace";
        // Shift stays held until it is released further down, so the next two Tabs go backwards.
        // Shift+Tab on the first name wraps to Detail, so the order is first, last, detail and it
        // wraps both ways.
        Input.SetKey(KeyCode.LeftShift, true);
        App.Key(KeyCode.Tab);
        Assert.Same(form.FirstName.gameObject, EventSystem.current.currentSelectedGameObject);
        App.Key(KeyCode.Tab);
        Assert.Same(form.Detail.gameObject, EventSystem.current.currentSelectedGameObject);
        Input.SetKey(KeyCode.LeftShift, false);
        form.Detail.text = "EQ resets";
        App.Key(KeyCode.Tab);
        Assert.Same(form.FirstName.gameObject, EventSystem.current.currentSelectedGameObject);

        // Saved so the test can check that the upload returns to the state it started from.
        CommManager.States before = CommManager.currentState;
        form.SubmitBtn.onClick.Invoke();
        Assert.False(form.ContainerBox.activeSelf);
        // Submit closes the form at once and sets the waiting state; the upload then finishes as
        // Player.Step advances frames.
        Assert.Equal(CommManager.States.WaitingForAWSService, CommManager.currentState);
        // SpinUntil calls the lambda again and again, stepping the player each time, for up to
        // 5000 ms.
        Assert.True(SpinWait.SpinUntil(() => { Player.Step(); return CommManager.currentState != CommManager.States.WaitingForAWSService; }, 5000));
        Assert.Equal(before, CommManager.currentState);

        string bugReport = File.ReadAllText(Path.Combine(app.Folder, "DMSmartLogs", "bugReportForm.txt"));
        // The saved form puts each field on its own line, with two spaces after "Last name:", and
        // ends with the details text.
        Assert.Contains("First name: Ada\nLast name:  Lovelace\n", bugReport);
        Assert.EndsWith("Details:\nEQ resets", bugReport);
        List<CloudService.Request> uploads = CloudService.Received;
        // Single requires exactly one upload of the form, and the uploaded text must match the
        // file on disk.
        Assert.Equal(bugReport, uploads.Single(r => r.Path.EndsWith("/bugReportForm.txt")).Text);
        // The uploaded session log already contains the UploadFilesToAWS() entry, so that line is
        // written before the log is sent.
        Assert.Contains("UploadFilesToAWS()", uploads.Single(r => r.Path.EndsWith("/logSession-1.txt")).Text);
    }

    [Fact]
    public void CancelClosesTheFormWithoutWritingAndAFailedUploadReturnsToItsState()
    {
        using var app = new App();
        LogReportForm form = App.Find<LogReportForm>();
        App.Pick(App.Find<HeaderPanel>().HelpDropdown, "Send bug report");
        form.CancelBtn.onClick.Invoke();
        Assert.False(form.ContainerBox.activeSelf);
        Assert.False(File.Exists(Path.Combine(app.Folder, "DMSmartLogs", "bugReportForm.txt")));

        // With the service stopped the upload has to fail; the second Stop in Dispose runs after
        // this one.
        CloudService.Stop();
        CommManager.States before = CommManager.currentState;
        CommManager.UploadFilesToAWS();
        Assert.True(SpinWait.SpinUntil(() => { Player.Step(); return CommManager.currentState != CommManager.States.WaitingForAWSService; }, 5000));
        Assert.Equal(before, CommManager.currentState);
        // The failure is written to the session log instead of ending the test with an exception.
        Assert.Contains("UploadFilesToAWS: the cloud service failed", File.ReadAllText(Path.Combine(app.Folder, "DMSmartLogs", "logSession-1.txt")));
    }

    [Fact]
    public void SessionLogCyclesAfterTwentyAndHoldsTheHeaderThenTheLogLines()
    {
        string folder = null;
        // beforeStart runs before the app starts, seeding the session counter at 20 and leaving an
        // old log in slot 1.
        using var app = new App(beforeStart: () =>
        {
            PlayerPrefs.SetInt("latest_debug_session", 20);
            folder = Path.Combine(Application.persistentDataPath, "DMSmartLogs");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "logSession-1.txt"), "an old session\n");
        });
        Debug.Log("a line of this session");

        // A counter of 20 wraps to 1 rather than going to 21, and session 1's old file is
        // overwritten.
        Assert.Equal(1, PlayerPrefs.GetInt("latest_debug_session"));
        string log = File.ReadAllText(Path.Combine(folder, "logSession-1.txt"));
        Assert.StartsWith("DM Smart DSP - Environment variables\n", log);
        Assert.DoesNotContain("an old session", log);
        // The header, which holds Version=1.0, comes before any line logged during the session.
        Assert.True(log.IndexOf("Version=1.0\n") < log.IndexOf("a line of this session\n"));
        Assert.Contains("Entering StartProcess()\n", log);

        // A line that can't be appended is reported once, and the log goes on when it can be again.
        string file = Path.Combine(folder, "logSession-1.txt");
        File.Delete(file);
        // A directory with the log file's name makes the next append fail.
        Directory.CreateDirectory(file);
        Debug.Log("a line that can't be written");
        Directory.Delete(file);
        Debug.Log("a later line");
        // Only the later line is in the file: the failed line is dropped, and the next write
        // creates the file again.
        Assert.Equal("a later line\n", File.ReadAllText(file));
    }
}
