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
        public enum PickMode { Files = 0, Folders = 1, FilesAndFolders = 2 }

        public class Filter
        {
            public readonly string name;
            public readonly HashSet<string> extensions;
            public readonly string defaultExtension;

            public Filter(string name, string extension) : this(name, new[] { extension }) { }
            public Filter(string name, params string[] extensions)
            {
                this.name = name;
                this.extensions = new HashSet<string>(extensions.Select(e => e.ToLowerInvariant()));
                defaultExtension = extensions.FirstOrDefault();
            }
            public override string ToString() => name + " (" + string.Join(", ", extensions) + ")";
        }

        public static bool Success { get; private set; }
        public static string[] Result { get; private set; }
        public static bool IsOpen { get; private set; }

        // What the open (or last) dialog was shown with; extras for the tester to check.
        public static bool DialogIsSave { get; private set; }
        public static PickMode DialogPickMode { get; private set; }
        public static string DialogInitialPath { get; private set; }
        public static string DialogInitialFilename { get; private set; }
        public static string DialogTitle { get; private set; }
        public static bool ShowAllFilesFilter { get; private set; } = true;
        public static IReadOnlyList<Filter> Filters { get; private set; } = new Filter[0];
        public static string DefaultFilter { get; private set; }

        public static void SetFilters(bool showAllFilesFilter, params Filter[] filters)
        {
            ShowAllFilesFilter = showAllFilesFilter;
            Filters = filters.ToArray();
        }

        public static void SetFilters(bool showAllFilesFilter, params string[] filters) =>
            SetFilters(showAllFilesFilter, filters.Select(f => new Filter(f, f)).ToArray());

        public static bool SetDefaultFilter(string defaultFilter)
        {
            bool known = defaultFilter == null || Filters.Any(f => f.extensions.Contains(defaultFilter.ToLowerInvariant()));
            if (known) DefaultFilter = defaultFilter;
            return known;
        }

        public static IEnumerator WaitForLoadDialog(PickMode pickMode, bool allowMultiSelection = false, string initialPath = null,
            string initialFilename = null, string title = "Load", string loadButtonText = "Select") =>
            Wait(false, pickMode, initialPath, initialFilename, title);

        public static IEnumerator WaitForSaveDialog(PickMode pickMode, bool allowMultiSelection = false, string initialPath = null,
            string initialFilename = null, string title = "Save", string saveButtonText = "Save") =>
            Wait(true, pickMode, initialPath, initialFilename, title);

        static IEnumerator Wait(bool save, PickMode pickMode, string initialPath, string initialFilename, string title)
        {
            if (IsOpen)
            {
                Debug.LogError("Error: Multiple dialogs are not allowed!");
                yield break;
            }
            IsOpen = true;
            Success = false;
            Result = null;
            DialogIsSave = save;
            DialogPickMode = pickMode;
            DialogInitialPath = initialPath;
            DialogInitialFilename = initialFilename;
            DialogTitle = title;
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
            IsOpen = Success = DialogIsSave = false;
            Result = null;
            DialogInitialPath = DialogInitialFilename = DialogTitle = DefaultFilter = null;
            ShowAllFilesFilter = true;
            Filters = new Filter[0];
        }
    }
}
