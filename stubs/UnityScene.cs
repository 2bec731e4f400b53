// Stand-in for the Unity engine: UnityEngine.SceneManagement. Scenes are C# builder methods registered
// by name (RegisterScene is an extra). LoadScene happens at the end of the frame: every object not kept
// by DontDestroyOnLoad is destroyed, the builder runs with messages held back (so it can add components
// and wire their fields as a scene file would), then Awake/OnEnable run for the new scene's objects.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        static readonly List<(string name, Action build)> scenes = new List<(string, Action)>();
        static int pendingIndex = -1;

        /// <summary>Extra: makes a scene known by name; its build index is the order of registration.</summary>
        public static void RegisterScene(string name, Action build)
        {
            int i = scenes.FindIndex(s => s.name == name);
            if (i >= 0) scenes[i] = (name, build);
            else scenes.Add((name, build));
        }

        public static void LoadScene(string sceneName)
        {
            int i = scenes.FindIndex(s => s.name == sceneName);
            if (i < 0) Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
            else pendingIndex = i;
        }

        internal static void LoadPending()
        {
            if (pendingIndex < 0) return;
            int index = pendingIndex;
            pendingIndex = -1;
            Engine.DestroyObjects(Engine.Roots().Where(g => !g.dontDestroyOnLoad && !g.isPrefabRoot).ToList());
            Engine.deferDepth++;
            try { scenes[index].build(); }
            finally { Engine.deferDepth--; }
            foreach (var root in Engine.Roots()) Engine.Refresh(root);
            Engine.ProcessDestroyQueue();
        }

        internal static void ClearState()
        {
            pendingIndex = -1;
        }
    }
}
