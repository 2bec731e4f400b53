/*
 * Boots the app under test in the simulated engine and drives it as a user would. The constructor
 * points persistent data and PlayerPrefs at a fresh or reused folder, puts every recorded static
 * back to the value TakeStatics took at module load, readies the simulated unit, loads AppLoader
 * and runs one second of frames. Static helpers find components by hierarchy path, pick dropdown
 * options, press keys, send pointer events and list the message boxes on screen. Since statics and
 * the Player are shared by all tests, the assembly attribute runs tests one at a time.
 */
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DspTuner.Tests;

/// <summary>
/// Starts the app the way Program.Main does, in a folder of its own, and plays the user.
/// </summary>
public sealed class App : IDisposable
{
    /// <summary>
    /// A Guid in "N" format is 32 hex digits without hyphens, so each App gets its own empty folder
    /// unless the constructor is handed one.
    /// </summary>
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "dsptuner-" + Guid.NewGuid().ToString("N"));

    /// <summary>folder: start again in an earlier app's folder (its files and PlayerPrefs), as a restart.</summary>
    public App(UnitLink unitLink = UnitLink.None, string product = null, Action beforeStart = null, bool keepUnit = false, string folder = null)
    {
        if (folder != null) Folder = folder;
        Directory.CreateDirectory(Folder);
        Player.Reset();
        // Both paths are set before any scene loads, so everything the app writes, PlayerPrefs
        // included, lands inside Folder.
        Player.PersistentDataPath = Folder;
        Player.PlayerPrefsPath = Path.Combine(Folder, "prefs.json");
        Player.Reset();
        ResetStatics();
        // With keepUnit the unit from the earlier App stays known and is only unplugged, which a
        // restart in the same folder needs; otherwise it is forgotten.
        if (keepUnit) ProcessorUnit.Unplug(); else ProcessorUnit.Forget();
        if (unitLink != UnitLink.None) ProcessorUnit.Plug(unitLink, product);
        beforeStart?.Invoke();
        SceneManager.RegisterScene("AppLoader", SceneBuilder.BuildAppLoader);
        SceneManager.RegisterScene("MainScene", SceneBuilder.BuildMainScene);
        SceneManager.LoadScene("AppLoader");
        Player.RunFor(1f);
    }

    /// <summary>
    /// Filled once by TakeStatics and read by every App constructor; it is never cleared.
    /// </summary>
    private static readonly List<(FieldInfo field, object value)> firstStatics = new();

    /// <summary>
    /// Takes every static field of the app as a new process has it, before any test runs.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void TakeStatics()
    {
        // Generic type definitions are skipped because static fields of an open generic type
        // cannot be read.
        foreach (Type type in typeof(HeaderPanel).Assembly.GetTypes().Where(t => !t.IsGenericTypeDefinition))
        {
            // Running the class constructor first makes the recorded values those the static
            // initializers give, not default zeros.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                // Const and readonly fields are left out, so they are neither recorded nor reset.
                if (!field.IsLiteral && !field.IsInitOnly) firstStatics.Add((field, field.GetValue(null)));
            }
        }
    }

    /// <summary>
    /// Every static field of the app back to its first value; collections are copied anew.
    /// </summary>
    private static void ResetStatics()
    {
        foreach ((FieldInfo field, object value) in firstStatics)
        {
            object copy = value;
            // Array.Clone is shallow: the array is new, its elements are shared.
            if (value is Array array) copy = array.Clone();
            else if (value is System.Collections.IEnumerable items && value is not string) copy = Activator.CreateInstance(value.GetType(), items);
            field.SetValue(null, copy);
        }
    }

    public static T Find<T>(string path = null) where T : Component
    {
        // Passing true includes inactive objects; the first whose path ends with path is returned,
        // by plain string suffix.
        foreach (T c in UnityEngine.Object.FindObjectsOfType<T>(true))
        {
            if (path == null || PathOf(c.transform).EndsWith(path)) return c;
        }
        throw new InvalidOperationException("No " + typeof(T).Name + " at " + path);
    }

    /// <summary>
    /// Joins names from the root down, e.g. Canvas/InputPanel/InputGain.
    /// </summary>
    private static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

    public static void Run(float seconds = 0.5f) => Player.RunFor(seconds);

    public static void Pick(Dropdown dropdown, string caption)
    {
        int index = dropdown.options.FindIndex(o => o.text == caption);
        if (index < 0) throw new InvalidOperationException("No option " + caption);
        // The change handler fires only when index differs from the current value.
        dropdown.value = index;
        Run(0.1f);
    }

    /// <summary>The message boxes on screen, newest last.</summary>
    public static List<MessageBox> Boxes() =>
        UnityEngine.Object.FindObjectsOfType<MessageBox>().Where(b => b.gameObject.activeInHierarchy).ToList();

    /// <summary>
    /// Single throws when no visible box, or more than one, contains the text.
    /// </summary>
    public static MessageBox Box(string containing) =>
        Boxes().Single(b => b.messageToShow.text.Contains(containing));

    /// <summary>
    /// Each event goes straight to the component's object with a fresh PointerEventData, without
    /// any raycast.
    /// </summary>
    public static void PointerDown(Component c) => ExecuteEvents.Execute(c.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerDownHandler);
    public static void PointerUp(Component c) => ExecuteEvents.Execute(c.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerUpHandler);
    public static void Click(Component c) => ExecuteEvents.Execute(c.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);

    public static void Key(KeyCode key)
    {
        // The key is down for exactly one stepped frame and up for the next one.
        Input.SetKey(key, true);
        Player.Step();
        Input.SetKey(key, false);
        Player.Step();
    }

    public void Dispose()
    {
        Player.Reset();
        // A folder that cannot be deleted is left behind rather than failing the test.
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
