using System;
using System.Net.Http;
using static JalnoNor.SharedResources;

namespace JalnoNor.Forms
{
    /// <summary>
    /// The update server repository that UpdateServer.CommonFunctions reads (projects.txt, then
    /// each project's Summary.txt and Icon.png).
    /// </summary>
    public static class Repo_Control
    {
        public static class Server
        {
            static string tag = "AppUpdate";

            /// <summary>
            /// The project list of the repository, e.g. https://github.com/owner/repo becomes
            /// https://raw.githubusercontent.com/owner/repo/master/projects.txt, and any other
            /// address http://host:port becomes http://host:port/master/projects.txt.
            /// </summary>
            public static string ProjectsUrl
            {
                get
                {
                    string repo = UpdateServer.CommonFunctions.Repository;
                    return UpdateServer.CommonFunctions.RawUrl(repo) + "/master/projects.txt";
                }
            }

            /// <summary>
            /// True when the project list can be downloaded within 5 s. Any failure (no network,
            /// unknown host, an error status) counts as not responding and is logged.
            /// </summary>
            public static bool Responding
            {
                get
                {
                    try
                    {
                        using (HttpClient client = new HttpClient() { Timeout = TimeSpan.FromSeconds(5) })
                        using (HttpResponseMessage response = client.GetAsync(ProjectsUrl).Result)
                        {
                            if (!response.IsSuccessStatusCode)
                                EventLogs.LogEvent(EventLogs.LogType.Exception_Handled, tag, "Update server answered " + (int)response.StatusCode);
                            return response.IsSuccessStatusCode;
                        }
                    }
                    catch (Exception e)
                    {
                        EventLogs.LogEvent(EventLogs.LogType.Exception_Handled, tag, "Update server not responding: " + e.GetBaseException().Message);
                        return false;
                    }
                }
            }
        }
    }
}
