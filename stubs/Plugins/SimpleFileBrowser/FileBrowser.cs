// Stand-in for yasirkula's Simple File Browser (v1 API): the load dialog takes the path a person types on standard input.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace SimpleFileBrowser
{
    /// <summary>The dialog prints a prompt and reads lines from Console.In on a background task, so the engine loop keeps running;
    /// it answers on the main thread in a later frame. A path that is not an existing file (folder in folder mode) passing the
    /// filters is refused and asked again; an empty line or the end of input cancels.</summary>
    public class FileBrowser : MonoBehaviour
    {
        public delegate void OnSuccess(string path);
        public delegate void OnCancel();

        static FileBrowser host;
        static string[] extensions = new string[0];
        static bool showAllFiles = true;
        Task<string> answer;
        OnSuccess onSuccess;
        OnCancel onCancel;

        public static bool IsOpen => host != null && host.answer != null;

        public static void SetFilters(bool showAllFilesFilter, params string[] filters)
        {
            showAllFiles = showAllFilesFilter;
            extensions = (filters ?? new string[0]).Where(f => !string.IsNullOrEmpty(f)).Select(f => (f.StartsWith(".") ? f : "." + f).ToLowerInvariant()).ToArray();
        }

        /// <summary>Opens the load dialog; false when a dialog is already open.</summary>
        public static bool ShowLoadDialog(OnSuccess onSuccess, OnCancel onCancel, bool folderMode = false, string initialPath = null, string title = "Load", string loadButtonText = "Select")
        {
            if (IsOpen) return false;
            string dir = string.IsNullOrEmpty(initialPath) || !Directory.Exists(initialPath) ? Directory.GetCurrentDirectory() : initialPath;
            string[] exts = showAllFiles || extensions.Length == 0 ? new string[0] : extensions;
            Console.WriteLine($"[FileBrowser] {title}: type the path of a {(folderMode ? "folder" : "file" + (exts.Length > 0 ? " (" + string.Join(", ", exts) + ")" : ""))}"
                + $" (relative to {dir}) and press Enter to {loadButtonText}; an empty line cancels.");
            if (host == null) host = new GameObject("SimpleFileBrowserCanvas") { hideFlags = HideFlags.HideAndDontSave }.AddComponent<FileBrowser>();
            host.onSuccess = onSuccess;
            host.onCancel = onCancel;
            host.answer = Task.Run(() => Ask(dir, folderMode, exts));
            return true;
        }

        static string Ask(string dir, bool folderMode, string[] exts)
        {
            for (string line; !string.IsNullOrWhiteSpace(line = Console.In.ReadLine());)
            {
                string path = Path.GetFullPath(Path.Combine(dir, line.Trim().Trim('"')));
                bool ok = folderMode ? Directory.Exists(path) : File.Exists(path) && (exts.Length == 0 || exts.Contains(Path.GetExtension(path).ToLowerInvariant()));
                if (ok) return path;
                Console.WriteLine($"[FileBrowser] not a{(folderMode ? " folder" : "n existing file" + (exts.Length > 0 ? " of " + string.Join(", ", exts) : ""))}: {path}; type another path, or an empty line to cancel.");
            }
            return null;
        }

        void Update()
        {
            if (answer == null || !answer.IsCompleted) return;
            string path = answer.IsFaulted ? null : answer.Result;
            answer = null;
            if (path != null) onSuccess?.Invoke(path);
            else onCancel?.Invoke();
        }
    }
}
