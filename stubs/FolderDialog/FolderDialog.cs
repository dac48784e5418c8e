// Stand-in for the FolderDialog library (file and folder pickers, not served here): hands each
// dialog on to the desktop's zenity file chooser. Only the members the program calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace FolderDialog.Bll
{
    public class FolderDialog
    {
        /// <summary>The chosen folder, or "" when the dialog was cancelled.</summary>
        public string Path { get; private set; } = "";

        public bool ShowDialog()
        {
            var select = new Select();
            Path = select.ShowOpenFolderDialog("", "") ? select.Selected : "";
            return Path != "";
        }

        public class Select
        {
            public string Selected { get; private set; } = "";

            public bool ShowDialog(bool selectFolder) =>
                selectFolder ? ShowOpenFolderDialog("", "") : ShowOpenFileDialog("", "", "");

            public bool ShowOpenFileDialog(string filter, string title, string startDirectory) =>
                Run(title, startDirectory, filter, "--file-selection");

            public bool ShowOpenFolderDialog(string title, string startFolder) =>
                Run(title, startFolder, "", "--file-selection", "--directory");

            public bool ShowSaveFileDialog(string filter, string title, string startDirectory) =>
                Run(title, startDirectory, filter, "--file-selection", "--save", "--confirm-overwrite");

            bool Run(string title, string start, string filter, params string[] mode)
            {
                var psi = new ProcessStartInfo("zenity") { RedirectStandardOutput = true, UseShellExecute = false };
                foreach (var m in mode) psi.ArgumentList.Add(m);
                if (!string.IsNullOrEmpty(title)) psi.ArgumentList.Add("--title=" + title);
                if (!string.IsNullOrEmpty(start))
                    psi.ArgumentList.Add("--filename=" + (start.EndsWith("/") ? start : start + "/"));
                foreach (var f in ZenityFilters(filter)) psi.ArgumentList.Add("--file-filter=" + f);
                try
                {
                    using var p = Process.Start(psi);
                    string output = p.StandardOutput.ReadToEnd().Trim();
                    p.WaitForExit();
                    if (p.ExitCode != 0 || output == "") return false;
                    Selected = output;
                    return true;
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    Console.WriteLine("zenity is not installed: no file chooser can be shown.");
                    return false;
                }
            }

            /// <summary>"Name|*.a;*.b|Other|*.*" becomes "Name | *.a *.b", "Other | *".</summary>
            static IEnumerable<string> ZenityFilters(string filter)
            {
                if (string.IsNullOrEmpty(filter)) yield break;
                var parts = filter.Split('|');
                for (int i = 0; i + 1 < parts.Length; i += 2)
                    yield return parts[i] + " | " + parts[i + 1].Replace(";", " ").Replace("*.*", "*");
            }
        }
    }
}
