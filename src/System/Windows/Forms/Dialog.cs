/*
 * File and folder dialogs with a WinForms-style ShowDialog that delegates to FolderDialog.Bll's
 * Select. On confirmation, the chosen path is copied from Select.Selected into FileName or
 * SelectedPath and OK is returned; otherwise the result is Cancel. The base Dialog returns OK
 * without showing anything.
 */
using System;
using System.Linq;
using System.Security.AccessControl;
using FolderDialog.Bll;

namespace System.Windows.Forms
{
    public class Dialog
    {
        public virtual DialogResult ShowDialog()
        {
            return DialogResult.OK;
        }
    }

    public class OpenFileDialog : Dialog
    {
        public String Title { get; set; }
        public string Filter { get; set; }
        public string FileName { get; set; }

        public override DialogResult ShowDialog()
        {
            FolderDialog.Bll.FolderDialog.Select select = new FolderDialog.Bll.FolderDialog.Select();
            // The open-file dialog always starts from an empty initial location, whereas
            // SaveFileDialog passes InitialDirectory.
            if (select.ShowOpenFileDialog(Filter, Title, ""))
            {
                FileName = select.Selected;
                return DialogResult.OK;
            }
            return DialogResult.Cancel;
        }
    }
    public class FolderBrowserDialog : Dialog
    {
        public string SelectedPath { get; set; }
        public string Description { get; set; }
        public string Title { get; set; }
        public override DialogResult ShowDialog()
        {
            FolderDialog.Bll.FolderDialog.Select select = new FolderDialog.Bll.FolderDialog.Select();
            // SelectedPath is both the starting folder and, after OK, the result; after Cancel it
            // keeps its earlier value.
            if (select.ShowOpenFolderDialog(Title, SelectedPath))
            {
                SelectedPath = select.Selected;
                return DialogResult.OK;
            }
            return DialogResult.Cancel;
        }
    }
    public class SaveFileDialog : Dialog
    {
        public String Title { get; set; }
        public string Filter { get; set; }
        public string FileName { get; set; }
        public string InitialDirectory { get; set; } = "";
        public override DialogResult ShowDialog()
        {
            FolderDialog.Bll.FolderDialog.Select select = new FolderDialog.Bll.FolderDialog.Select();
            // InitialDirectory defaults to an empty string, so an unset property is never passed
            // as null.
            if (select.ShowSaveFileDialog(Filter, Title, this.InitialDirectory))
            {
                FileName = select.Selected;
                return DialogResult.OK;
            }
            return DialogResult.Cancel;
        }

    }
}
