using System;
using System.Threading;
using System.Windows.Forms;
using UpdateServer;
using static JalnoNor.SharedResources;
using static UpdateServer.CommonFunctions;

namespace JalnoNor.Forms
{
    /// <summary>
    /// Update checks for the settings pages, through UpdateServer.CommonFunctions: the summary of
    /// the installed application (Summary.txt of the installation) and the online one found
    /// through the update server's project list.
    /// </summary>
    public static class Updater
    {
        static string tag = "AppUpdate";

        public const int ARE_SUCCESSFULLY_OBTAINED = 0;
        public const int COULD_NOT_START = 1;

        /// <summary>
        /// The summary of the installed application, or null when it cannot be read. The latest
        /// version is not known from it, so it is set to the installed one.
        /// </summary>
        public static ProjectSummary ExtractExistingPJSummary()
        {
            try
            {
                string summary = CommonFunctions.getProjectSumamry(Application.StartupPath);
                if (string.IsNullOrEmpty(summary)) return null;
                ProjectSummary ps = new ProjectSummary();
                ps.Title = getParamFromSummary(summary, Args.ApplicationTitle, "");
                ps.Company = getParamFromSummary(summary, Args.Company, "");
                ps.About = getParamFromSummary(summary, Args.About, "");
                ps.AppID = getParamFromSummary(summary, Args.AppID, "");
                ps.WhatsNew = getParamFromSummary(summary, Args.WhatsNew, "");
                ps.LastUpdated = getParamFromSummary(summary, Args.LastUpdated, "");
                int version;
                if (int.TryParse(getParamFromSummary(summary, Args.CurrentVersion, getParamFromSummary(summary, Args.Version, "--")), out version))
                    ps.CurrentVersion = ps.LatestVersion = version;
                ps.Icon = CommonFunctions.getIcon(Application.StartupPath);
                return ps;
            }
            catch (Exception e)
            {
                EventLogs.LogEvent(EventLogs.LogType.Exception_Handled, tag, "Installed summary not read: " + e.GetBaseException().Message);
                return null;
            }
        }

        /// <summary>
        /// Starts the online check on its own thread and returns at once; onResult gets the summary
        /// GetApplicationSummary reports, found or not (a failed check has no Title). Returns
        /// ARE_SUCCESSFULLY_OBTAINED when the check was started, COULD_NOT_START otherwise.
        /// </summary>
        public static int TryGetUpdatedProjectSummaryThreaded(Action<ProjectSummary> onResult)
        {
            try
            {
                new Thread(() =>
                {
                    try
                    {
                        GetApplicationSummary(Application.StartupPath, onResult, onResult);
                    }
                    catch (Exception e)
                    {
                        EventLogs.LogEvent(EventLogs.LogType.Exception_Handled, tag, "Update check failed: " + e.GetBaseException().Message);
                    }
                }) { IsBackground = true }.Start();
                return ARE_SUCCESSFULLY_OBTAINED;
            }
            catch (Exception e)
            {
                EventLogs.LogEvent(EventLogs.LogType.Exception_Handled, tag, "Update check not started: " + e.Message);
                return COULD_NOT_START;
            }
        }
    }
}
