// Stand-in for SimpleFileBrowser's FileBrowser (the file dialog). No window: a Wait...Dialog coroutine
// opens the dialog and waits until whoever plays the user answers with FileBrowser.Answer(paths) or
// FileBrowser.Cancel() (extras); then Success and Result are set and the coroutine ends.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SimpleFileBrowser
{
    public static class FileBrowser
    {
        public enum PickMode { Files = 0 }

        public class Filter
        {
            public readonly HashSet<string> extensions;

            public Filter(string name, string extension) : this(name, new[] { extension }) { }
            /// <summary>
            /// The name is dropped in this stub, while the library's Filter keeps it in a name
            /// field.
            /// </summary>
            public Filter(string name, params string[] extensions)
            {
                this.extensions = new HashSet<string>(extensions.Select(e => e.ToLowerInvariant()));
            }
        }

        public static bool Success { get; private set; }
        public static string[] Result { get; private set; }
        public static bool IsOpen { get; private set; }
        public static IReadOnlyList<Filter> Filters { get; private set; } = new Filter[0];

        /// <summary>
        /// showAllFilesFilter is ignored here, while the library adds an "All Files" filter when it
        /// is true.
        /// </summary>
        public static void SetFilters(bool showAllFilesFilter, params Filter[] filters)
        {
            Filters = filters.ToArray();
        }

        public static bool SetDefaultFilter(string defaultFilter) =>
            defaultFilter == null || Filters.Any(f => f.extensions.Contains(defaultFilter.ToLowerInvariant()));

        /// <summary>
        /// Every argument is ignored here, while the library uses them to set up its dialog.
        /// </summary>
        public static IEnumerator WaitForLoadDialog(PickMode pickMode, bool allowMultiSelection = false, string initialPath = null,
            string initialFilename = null, string title = "Load", string loadButtonText = "Select") =>
            Wait();

        public static IEnumerator WaitForSaveDialog(PickMode pickMode, bool allowMultiSelection = false, string initialPath = null,
            string initialFilename = null, string title = "Save", string saveButtonText = "Save") =>
            Wait();

        static IEnumerator Wait()
        {
            if (IsOpen)
            {
                Debug.LogError("Error: Multiple dialogs are not allowed!");
                yield break;
            }
            IsOpen = true;
            Success = false;
            Result = null;
            while (IsOpen) yield return null;
        }

        /// <summary>Extra: the user picks these paths (Result, as given) and confirms.</summary>
        public static void Answer(params string[] paths)
        {
            if (!IsOpen) throw new System.InvalidOperationException("No file dialog is open.");
            Success = true;
            Result = paths;
            IsOpen = false;
        }

        /// <summary>Extra: the user cancels the dialog.</summary>
        public static void Cancel()
        {
            if (!IsOpen) throw new System.InvalidOperationException("No file dialog is open.");
            Success = false;
            Result = null;
            IsOpen = false;
        }

        internal static void ClearState()
        {
            IsOpen = Success = false;
            Result = null;
            Filters = new Filter[0];
        }
    }
}
