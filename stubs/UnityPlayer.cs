// Stand-in for the Unity engine: the frame player (an extra, non-Unity class), Time and the paths the
// player is set up with. A frame: advance the clock and input, Start for new behaviours, Update,
// coroutines, LateUpdate, end-of-frame coroutines, pending destroys, then a pending scene load.
// Frames never sleep; the host decides the pace.
using System;
using System.Collections.Generic;
using System.IO;
using SimpleFileBrowser;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Player
    {
        static string dataPath, persistentDataPath, playerPrefsPath;
        static bool inFrame;

        /// <summary>Application.dataPath: the folder holding Resources/. Default: $UNITY_DATA_PATH, else the program's folder.</summary>
        public static string DataPath
        {
            get => dataPath ?? Environment.GetEnvironmentVariable("UNITY_DATA_PATH") ?? AppContext.BaseDirectory.TrimEnd('/', '\\');
            set => dataPath = value;
        }

        /// <summary>Application.persistentDataPath. Default: $UNITY_PERSISTENT_DATA_PATH, else ~/.config/unity3d/DspTuner.</summary>
        public static string PersistentDataPath
        {
            get => persistentDataPath ?? Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", "DspTuner");
            set => persistentDataPath = value;
        }

        /// <summary>The PlayerPrefs file (JSON). Default: $UNITY_PLAYERPREFS_PATH, else PlayerPrefs.json in PersistentDataPath.</summary>
        public static string PlayerPrefsPath
        {
            get => playerPrefsPath ?? Environment.GetEnvironmentVariable("UNITY_PLAYERPREFS_PATH") ?? Path.Combine(PersistentDataPath, "PlayerPrefs.json");
            set => playerPrefsPath = value;
        }

        /// <summary>The fixed Time.deltaTime of every frame (default 1/60 s).</summary>
        public static float DeltaTime { get; set; } = 1f / 60f;

        /// <summary>Set by Application.Quit.</summary>
        public static bool QuitRequested { get; internal set; }

        /// <summary>Every exception passed to Debug.LogException (the engine logs those thrown by messages and coroutines).</summary>
        public static List<Exception> Exceptions { get; } = new List<Exception>();

        /// <summary>A GameObject in no scene: neither it nor anything parented under it gets messages; Instantiate clones it into the scene.</summary>
        public static GameObject NewPrefab(string name) => new GameObject(name) { isPrefabRoot = true };

        /// <summary>Destroys every object (DontDestroyOnLoad and prefabs too) and clears coroutines, clock, input, pending loads,
        /// file dialog, selection and opened URLs; reloads PlayerPrefs from the file. Registered scenes stay.</summary>
        public static void Reset()
        {
            Engine.Clear();
            Coroutines.Clear();
            SceneManager.ClearState();
            Time.Clear();
            Input.Clear();
            EventSystem.ClearState();
            FileBrowser.ClearState();
            Resources.ClearCache();
            PlayerPrefs.Reload();
            Application.openedURLs.Clear();
            Exceptions.Clear();
            QuitRequested = false;
            DeltaTime = 1f / 60f;
        }

        public static void Step(int frames = 1)
        {
            if (inFrame) throw new InvalidOperationException("Player.Step called from inside a frame.");
            for (int i = 0; i < frames; i++)
            {
                inFrame = true;
                try { Frame(); }
                finally { inFrame = false; }
            }
        }

        static void Frame()
        {
            Time.Advance(DeltaTime);
            Input.BeginFrame();
            Engine.RunStarts();
            Engine.RunUpdates(false);
            Coroutines.Resume(false);
            Engine.RunUpdates(true);
            Coroutines.Resume(true);
            Engine.ProcessDestroyQueue();
            SceneManager.LoadPending();
        }

        /// <summary>Runs as many frames as fit in the given time.</summary>
        public static void RunFor(float seconds) => Step((int)Math.Ceiling(seconds / DeltaTime - 1e-4));

        /// <summary>Runs frames until the condition holds (checked before each frame) or maxSeconds of frame time pass.</summary>
        public static bool RunUntil(Func<bool> condition, float maxSeconds)
        {
            int frames = (int)Math.Ceiling(maxSeconds / DeltaTime - 1e-4);
            for (int i = 0; i < frames; i++)
            {
                if (condition()) return true;
                Step();
            }
            return condition();
        }
    }

    public static class Time
    {
        internal static double timeExact;
        static float delta = 1f / 60f;

        public static float time => (float)timeExact;
        public static float deltaTime => delta;
        public static float unscaledTime => (float)timeExact;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            delta = dt;
            timeExact += dt;
            frameCount++;
        }

        internal static void Clear()
        {
            timeExact = 0;
            frameCount = 0;
            delta = 1f / 60f;
        }
    }
}
