using System;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The host's part: registers the scenes, loads the first one and runs frames in real time, for
/// the number of seconds given as the first argument or until stopped.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        float seconds = args.Length > 0 ? float.Parse(args[0]) : float.PositiveInfinity;
        bool stopped = false;
        Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopped = true; };

        // DSP_CLOUD_STANDIN=port starts the cloud service stand-in in this process (point DSP_CLOUD_URL at it).
        if (Environment.GetEnvironmentVariable("DSP_CLOUD_STANDIN") != null) CloudService.Start(int.Parse(Environment.GetEnvironmentVariable("DSP_CLOUD_STANDIN")), System.IO.Path.Combine(Application.persistentDataPath, "CloudService"));

        SceneManager.RegisterScene("AppLoader", SceneBuilder.BuildAppLoader);
        SceneManager.RegisterScene("MainScene", SceneBuilder.BuildMainScene);
        SceneManager.LoadScene("AppLoader");

        while (!stopped && !Player.QuitRequested && Time.time < seconds)
        {
            Player.Step();
            Thread.Sleep((int)(Player.DeltaTime * 1000));
        }
        // Unity writes PlayerPrefs when the app quits (e.g. the device picker's remembered choice).
        PlayerPrefs.Save();
    }
}
