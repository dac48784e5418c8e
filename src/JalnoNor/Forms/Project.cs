using System;
using System.IO;
using JalnoNor.Hardware;
using JalnoNor.Wizard;
using static JalnoNor.SharedResources;

namespace JalnoNor.Forms
{
    /// <summary>
    /// A workspace layout file (.pll): a copy of the running session (hardware state, quantities,
    /// pages and widgets) marked "is workspace file", the same form the workspace save and open
    /// buttons use, so it opens again through ApplyUserTemplate.
    /// </summary>
    public class Project
    {
        static string tag = "Workspace";

        public string Location { get; private set; }

        /// <summary>
        /// Saves the running workspace as a layout file at location. The running workspace is the
        /// session file of the connected logger, which is rewritten on every state change. A
        /// failure (no logger, nothing recorded yet, a folder that cannot be written) is logged
        /// and shown; the project is still made, so the caller's list stays as it expects.
        /// </summary>
        public Project(string location)
        {
            Location = location;
            PhysLoggerHW hw = Workspace.HW;
            if (hw == null)
            {
                EventLogs.LogEvent(EventLogs.LogType.Exception_Handled, tag, "No logger connected, layout not saved: " + location);
                return;
            }
            try
            {
                DataSaver ds = DataSaver.Read(Workspace.SessionFile);
                if (ds == null)
                {
                    DXMessageBox.Build(hw.SharedResources, DXMessageBox.Style.Inform, false)
                        .SetTitle("Something is missing...", false)
                        .SetMessage("You haven't made any changes to the workspace yet. There is nothing to be saved.", false)
                        .AddButton("OK", DXMessageBox.ButtonStyle.OK, true)
                        .ShowDialog(800);
                    return;
                }
                ds.Args["is workspace file"] = true.ToString();
                // DataSaver writes on its own thread, so the file is created here first: a folder
                // that cannot be written fails now, inside this try.
                File.WriteAllText(location, "");
                ds.Save(location);
                DXMessageBox.Build(hw.SharedResources, DXMessageBox.Preset.WorkspaceSaved, location, false).ShowNotification(600);
            }
            catch (Exception e)
            {
                EventLogs.LogEvent(EventLogs.LogType.Exception_Handled, tag, "Layout not saved: " + location + ", " + e.Message);
                DXMessageBox.Build(hw.SharedResources, DXMessageBox.Style.Inform, false)
                    .SetTitle("Something is wrong...", false)
                    .SetMessage("PhysLogger could not save the workspace layout. Kindly select a directory where you have the permission to write.", false)
                    .AddButton("OK", DXMessageBox.ButtonStyle.OK, true)
                    .ShowDialog(800);
            }
        }

        Project() { }

        /// <summary>
        /// A layout file already on disk (listed in the workspace file or being opened); nothing is
        /// saved.
        /// </summary>
        internal static Project Listed(string location) => new Project() { Location = location };

        /// <summary>
        /// Reads the layout back. Throws when the file is missing or is not a PhysLogger workspace
        /// file.
        /// </summary>
        public DataSaver Read()
        {
            DataSaver ds = DataSaver.Read(Location);
            if (ds == null) throw new FileNotFoundException("The layout file is missing.", Location);
            if (!ds.Args.ContainsKey("is workspace file") || !bool.Parse(ds.Args["is workspace file"]))
                throw new Exception("This is not a PhysLogger workspace layout file.");
            return ds;
        }
    }
}
