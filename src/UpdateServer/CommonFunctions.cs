/*
 * Checks for a newer release of the installed application. GetApplicationSummary reads the
 * installed summary for its version, then on a background thread downloads projects.txt from
 * Repository and starts one thread per listed project root. Each thread fetches its project's
 * summary; one whose AppID matches the installed one fills the shared ProjectSummary and sets
 * every per-project event. The coordinating thread waits on all those events, then calls
 * onCompleted or onFailed. Summaries are plain text whose lines read "name = value", parsed by
 * getParamFromSummary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using SkiaSharp;
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Net.Mime;

namespace UpdateServer
{
    public static class CommonFunctions
    {
        /// <summary>
        /// The update server repository: its projects.txt lists the project roots to look in. Set
        /// from the "update server" app setting.
        /// </summary>
        public static string Repository = "https://github.com/sampleowner/ZenvoVexUpdateServer";
        /// <summary>
        /// A GitHub address is read from raw.githubusercontent.com; any other address is read as it is.
        /// </summary>
        public static string RawUrl(string root)
        {
            if (!root.Contains("github.com")) return root;
            return "https://raw.githubusercontent.com" + root.Substring(root.IndexOf("github.com") + "github.com".Length);
        }
        internal static string getProjectSumamry(string projectRoot)
        {
            // Blocks the caller until the read finishes; an exception from the async read surfaces
            // as an AggregateException thrown by Wait.
            Task<string> task = getProjectSumamryAsync(projectRoot);
            task.Wait();
            return task.Result;
        }
        /// <summary>
        /// A rooted path such as "C:\\..." or "/opt/..." is treated as a local folder; anything else
        /// is treated as a URL.
        /// </summary>
        internal static async Task<string> getProjectSumamryAsync(string projectRoot)
        {
            // A local root reads PackageUpdates/Summary.txt under it and lets errors such as a
            // missing file propagate. A remote root swallows download errors and returns an empty
            // string instead.
            if (Path.IsPathRooted(projectRoot))
            {
                // Local location
                return File.ReadAllText(Path.Combine(projectRoot, "PackageUpdates", "Summary.txt"));
            }
            HttpClientHandler clientHandler = new HttpClientHandler();

            using (HttpClient client = new HttpClient(clientHandler))
            {
                string summary = "";
                try
                {
                    // Tries "Summary.txt" first, then "summary.txt"; if both downloads fail, the
                    // empty string stays as the result.
                    summary = await client.GetStringAsync(getSummaryFileUri(projectRoot, true));
                }
                catch (Exception e)
                {
                    try
                    {
                        summary = await client.GetStringAsync(getSummaryFileUri(projectRoot, false));
                    }
                    catch (Exception ex)
                    {
                        // that's it, we can't find the summary
                    }
                }
                return summary;
            }
        }
        static string getSummaryFileUri(string projectRoot, bool useCap = true)
        {
            string summaryUrl = RawUrl(projectRoot) + (useCap ? "/Summary.txt" : "/summary.txt");
            // Turns a browser tree address into raw form, e.g. ".../a/b/tree/master/x" becomes
            // ".../a/b/master/x".
            summaryUrl = summaryUrl.Replace("tree/master", "master");
            return summaryUrl;
        }
        public static string getParamFromSummary(string summary, string param, string defaultV = "--")
        {
            // Matching ignores spaces and case and tests each line as a prefix. So "Current
            // Version" matches the line "currentversion = 5", but also any longer name that starts
            // the same way, and the first such line wins.
            param = param.Replace(" ", "").ToLower();
            // Splitting on both CR and LF with empties removed handles CRLF, bare LF and blank
            // lines alike.
            List<string> lines = summary.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            string data = lines.Find(line => line.ToString().Replace(" ", "").ToLower().StartsWith(param));
            if (data != null)
                return data.Split(new char[] { '=' }, 2)[1].Trim().Replace(Nouns.LineBreak, "\r\n");
            return defaultV;
        }
        static string getIconUri(string projectRoot, bool useCap = true)
        {
            string iconUrl = RawUrl(projectRoot) + (useCap ? "/Icon.png" : "/icon.png");
            iconUrl = iconUrl.Replace("tree/master", "master");
            return iconUrl;
        }
        internal static SKImage getIcon(string projectRoot)
        {
            // A local icon comes from PackageUpdates/Icon.png and any error gives null. A remote
            // icon tries Icon.png, then icon.png, and gives null when both downloads fail.
            if (Path.IsPathRooted(projectRoot))
            {
                // Local location
                try
                {
                    SKImage img = SKImage.FromBitmap(SKBitmap.Decode(Path.Combine(projectRoot, "PackageUpdates", "Icon.png")));
                    return img;
                }
                catch
                {
                    return null;// can't find the Icon.png on specified location
                }
            }
            
            using (var webClient = new WebClient())
            {
                MemoryStream iconStream = null;
                try
                {
                    iconStream = new MemoryStream(webClient.DownloadData(getIconUri(projectRoot, true)));
                }
                catch
                {

                    try
                    {
                        iconStream = new MemoryStream(webClient.DownloadData(getIconUri(projectRoot, false)));
                    }
                    catch (Exception e)
                    {
                        return null;// can't find the Icon.png on specified location
                    }
                }
                SKImage img = SKImage.FromBitmap(SKBitmap.Decode(iconStream));
                return img;
            }
        }
        /// <summary>
        /// Filled by GetApplicationSummary: CurrentVersion comes from the installed summary and the
        /// rest from the matching project; fields left unset stay null or 0.
        /// </summary>
        public class ProjectSummary
        {
            public int CurrentVersion { get; set; }
            public string WhatsNew { get; set; }
            public string LastUpdated { get; set; }
            public string About { get; set; }
            public string Company { get; set; }
            public string Title { get; set; }
            public string AppID { get; set; }
            public SKImage Icon { get; set; }
            public int LatestVersion { get; set; }
        }
        /// <summary>
        /// Reads the installed summary synchronously and then returns immediately. The lookup of
        /// projects runs on a background thread, and exactly one of the callbacks is invoked from
        /// there; a failed project-list download (no server reachable) calls onFailed.
        /// </summary>
        public static void GetApplicationSummary(string installationRoot, Action<ProjectSummary> onCompleted, Action<ProjectSummary> onFailed)
        {
            ProjectSummary projectSummary = new ProjectSummary();
            string currentSummary = "";
            StringBuilder logBuilder = new StringBuilder();
            try
            {
                currentSummary = getProjectSumamry(installationRoot);
                // If the installed summary cannot be read or its CurrentVersion is missing or not
                // numeric, onFailed runs on the caller's thread and nothing else starts. A missing
                // value gives "--", which int.Parse rejects.
                projectSummary.CurrentVersion = int.Parse(getParamFromSummary(currentSummary, Args.CurrentVersion, "--"));
            }
            catch
            {
                onFailed(projectSummary);
                return;
            }
            // atLeastOneSucceeded and projectSummary are shared between the project threads and
            // the coordinating thread that reads them after the waits.
            bool atLeastOneSucceeded = false;
            ManualResetEvent allDone = new ManualResetEvent(false);
            List<ManualResetEvent> mres = new List<ManualResetEvent>();
            List<Thread> threads = new List<Thread>();
            Thread main = new Thread(new ThreadStart(() => {
                // projects.txt is read from the master branch of Repository; each non-empty line
                // is one project root, either a local path or a URL.
                string projectsUrl = RawUrl(Repository) + "/master/projects.txt";
                using (var webClient = new WebClient())
                {
                    // Ugly fix to avoid being booted out by Github, may throw random string errors
                    ServicePointManager.Expect100Continue = true;
                    // These ServicePointManager settings are process-wide, so they apply to every
                    // later request, not only this download.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    string projects = "";
                    try
                    {
                        projects = webClient.DownloadString(projectsUrl);
                    }
                    catch (WebException e)
                    {
                        // no internet connection
                        onFailed?.Invoke(projectSummary);
                        return;
                    }
                    string[] projectsArray = projects.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < projectsArray.Length; i++)
                    {
                        // Each iteration declares its own projectRoot and mre, so each thread's
                        // lambda captures only its own project's values.
                        var projectRoot = projectsArray[i];
                        {
                            // One event per project. The coordinator's wait ends only when each
                            // event is set, so every exit path of the thread must call Set.
                            ManualResetEvent mre = new ManualResetEvent(false);
                            mres.Add(mre);
                            Thread thr = new Thread(new ThreadStart(() =>
                            {
                                string newSummary = "";
                                // Up to 20 attempts 30 ms apart, retried only when the read
                                // throws. A remote root that returns an empty string ends the loop
                                // at once, because that is not an exception.
                                for (int i = 0; i < 20; i++)
                                {
                                    try
                                    {
                                        newSummary = CommonFunctions.getProjectSumamry(projectRoot); // sleep if you fail
                                        break;
                                    }
                                    catch
                                    {
                                        Thread.Sleep(30);
                                    }
                                }
                                // An empty summary, whether all 20 tries threw or the remote files
                                // were missing, ends this project with no result.
                                if (newSummary == "")
                                {
                                    mre.Set();
                                    return;
                                }
                                try
                                {
                                    // Projects are matched by AppID. If both summaries lack it,
                                    // both read "--" and count as a match.
                                    if (getParamFromSummary(currentSummary, Args.AppID, "--") != getParamFromSummary(newSummary, Args.AppID, "--"))
                                    {
                                        mre.Set();
                                        return; // these are different products. Thread terminayed. 
                                    }
                                    SKImage Icon = getIcon(projectRoot);

                                    // This is it, found what we are looking for
                                    projectSummary.Icon = Icon;
                                    // A missing or non-numeric version here throws in int.Parse,
                                    // and the catch below drops this project. Icon, assigned just
                                    // before, stays set on the shared summary.
                                    projectSummary.LatestVersion = int.Parse(getParamFromSummary(newSummary, Args.CurrentVersion, "--"));
                                    projectSummary.AppID = getParamFromSummary(newSummary, Args.AppID, "--");
                                    projectSummary.Title = getParamFromSummary(newSummary, Args.ApplicationTitle, "--");
                                    projectSummary.Company = getParamFromSummary(newSummary, Args.Company, "--");
                                    projectSummary.About = getParamFromSummary(newSummary, Args.About, "--");
                                    projectSummary.WhatsNew = getParamFromSummary(newSummary, Args.WhatsNew, "--");
                                    // CurrentVersion is re-read from the installed summary,
                                    // falling back to its Version entry. Convert.ToInt16 accepts
                                    // only -32768 to 32767 and throws above that, which also lands
                                    // in the catch.
                                    projectSummary.CurrentVersion = Convert.ToInt16(getParamFromSummary(currentSummary, Args.CurrentVersion, getParamFromSummary(currentSummary, Args.Version, "--")));
                                    projectSummary.LastUpdated = getParamFromSummary(newSummary, Args.LastUpdated, "--");
                                    // Set only after every field assignment above has succeeded,
                                    // so a thread that failed partway never marks success.
                                    atLeastOneSucceeded = true;

                                    // Every thread in the threads list except the current one is
                                    // interrupted, and all events are set so the coordinator stops
                                    // waiting as soon as a project matches.
                                    foreach (var _thread in threads)
                                    {
                                        if (Thread.CurrentThread.ManagedThreadId == _thread.ManagedThreadId) continue; // we need tht thread to live for completion
                                        _thread.Interrupt();
                                    }
                                    foreach (var _mre in mres)
                                    {
                                        _mre.Set();
                                    }
                                }
                                catch
                                {
                                }
                                // Reached after a match, a caught error or a normal finish;
                                // setting an event that is already set has no further effect.
                                mre.Set();
                            }));
                            thr.Start();
                        }

                    }
                }
                // Waits on the events in list order; each event was added by the loop above before
                // its thread started.
                foreach (var mre in mres)
                {
                    mre.WaitOne();
                }
                allDone.Set();
                // When no project completed every assignment, onFailed still receives the shared
                // summary, which may hold partial values from a thread that failed midway.
                if (atLeastOneSucceeded)
                    onCompleted?.Invoke(projectSummary);
                else
                    onFailed?.Invoke(projectSummary);
            }));
            main.Start();
        }
    }
}
