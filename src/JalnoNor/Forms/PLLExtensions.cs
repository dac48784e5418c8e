using System;
using System.Collections.Generic;
using System.IO;
using JalnoNor.Wizard;
using static JalnoNor.SharedResources;

namespace JalnoNor.Forms
{
    /// <summary>
    /// Reads and writes the workspace file, the list of layout files (.pll) saved from the
    /// workspace: one "pll" node per layout holding its location.
    /// </summary>
    public static class PLLExtensions
    {
        static string tag = "Workspace";

        /// <summary>
        /// Rewrites the workspace file from plls, in their order. Without a connected logger there
        /// is no workspace root and nothing is written.
        /// </summary>
        public static void UpdateWorkspaceFile(this List<Project> plls)
        {
            if (Workspace.HW == null) return;
            try
            {
                DataSaver ds = new DataSaver("workspace");
                foreach (Project p in plls)
                {
                    DataSaver node = new DataSaver("pll");
                    node.Args["location"] = p.Location;
                    ds.Nodes.Add(node);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(Workspace.WorkspaceFile));
                ds.Save(Workspace.WorkspaceFile);
            }
            catch (Exception e)
            {
                EventLogs.LogEvent(EventLogs.LogType.Exception_Handled, tag, "Workspace file not written: " + e.Message);
            }
        }

        /// <summary>
        /// The layouts listed in the workspace file; empty when there is no logger, no file yet or
        /// the file cannot be read. Listing a layout does not save it again.
        /// </summary>
        internal static List<Project> ReadWorkspaceFile()
        {
            List<Project> plls = new List<Project>();
            if (Workspace.HW == null) return plls;
            try
            {
                DataSaver ds = DataSaver.Read(Workspace.WorkspaceFile);
                if (ds == null) return plls;
                foreach (DataSaver node in ds.Nodes)
                    if (node.Args.ContainsKey("location"))
                        plls.Add(Project.Listed(node.Args["location"]));
            }
            catch (Exception e)
            {
                EventLogs.LogEvent(EventLogs.LogType.Exception_Handled, tag, "Workspace file not read: " + e.Message);
            }
            return plls;
        }
    }
}
