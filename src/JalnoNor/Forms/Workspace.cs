using System;
using System.Collections.Generic;
using System.IO;
using JalnoNor.Hardware;
using JalnoNor.Wizard;
using static JalnoNor.SharedResources;

namespace JalnoNor.Forms
{
    /// <summary>
    /// The running workspace: the session of the logger the main form works with (the console's
    /// ConnectedHW, set once the logger is opened) and the layout files (.pll) saved from it.
    /// </summary>
    public static class Workspace
    {
        static string tag = "Workspace";
        static List<Project> runningPLLs = null;

        internal static PhysLoggerHW HW => Hardware.PhysLoggerConsole.ConnectedHW;

        /// <summary>
        /// The session file the main form rewrites on every state change, e.g.
        /// &lt;root&gt;/Sessions/SessionID_42.plf.
        /// </summary>
        internal static string SessionFile => Path.Combine(HW.SharedResources.GetDataLocationRoot(), "Sessions", "SessionID_" + HW.SessionID.ToString() + ".plf");

        /// <summary>
        /// Lists the layout files saved from the workspace, oldest first (&lt;root&gt;/Settings/workspace.plf).
        /// </summary>
        internal static string WorkspaceFile => Path.Combine(HW.SharedResources.GetDataLocationRoot(), "Settings", "workspace.plf");

        /// <summary>
        /// Layout files saved from the workspace, oldest first. Read from the workspace file on
        /// first use, so layouts saved in earlier runs are kept.
        /// </summary>
        public static List<Project> RunningPLLs
        {
            get
            {
                if (runningPLLs == null) runningPLLs = PLLExtensions.ReadWorkspaceFile();
                return runningPLLs;
            }
        }

        /// <summary>
        /// Makes a local template from the latest saved layout that can still be read: its session
        /// goes to &lt;root&gt;/LocalTemplates/&lt;32-hex id&gt;/session.plf with the template
        /// args the templates step lists (title and short title are the file name). Layouts that
        /// cannot be read are skipped and reported in errors; false when no template was made.
        /// </summary>
        public static bool CreateProjectFromRunningPLLs(out List<string> errors)
        {
            errors = new List<string>();
            if (RunningPLLs.Count == 0)
            {
                errors.Add("No workspace layout has been saved yet. Save the workspace layout first.");
                return false;
            }
            for (int i = RunningPLLs.Count - 1; i >= 0; i--)
            {
                Project project = RunningPLLs[i];
                DataSaver ds;
                try
                {
                    ds = project.Read();
                }
                catch (Exception e)
                {
                    errors.Add(project.Location + ": " + e.Message);
                    continue;
                }
                try
                {
                    string title = Path.GetFileNameWithoutExtension(project.Location);
                    string id = "";
                    Random rd = new Random();
                    for (int b = 0; b < 16; b++)
                        id += rd.Next(0, 256).ToString("X2");
                    ds.Args["template id"] = id;
                    ds.Args["template title"] = title;
                    ds.Args["template short title"] = title;
                    ds.Args["template details"] = "[[NULL]]";

                    string dir = Path.Combine(HW.SharedResources.GetDataLocationRoot(), "LocalTemplates", id);
                    Directory.CreateDirectory(dir);
                    ds.Save(Path.Combine(dir, "session.plf"));
                    EventLogs.LogEvent(EventLogs.LogType.AppEvent, tag, "Template " + id + " made from " + project.Location);
                    return true;
                }
                catch (Exception e)
                {
                    errors.Add(project.Location + ": " + e.Message);
                    return false;
                }
            }
            return false;
        }
    }
}
