/*
 * Holds the resources the forms and controls share. These are user settings stored as key=value
 * lines in a preferences file, the data and screenshot folders, and cached images, fonts, colors,
 * sounds and multilingual strings. It also holds the animation engine, number formatting, a
 * length-prefixed TCP client for the community server, a file-based watchdog and an asynchronous
 * event log. The DXForm constructor must run first, since it sets the settings path, opens the
 * audio context and fills the caches that later lookups index directly. AnimateInto queues
 * animations and globalAnimationsTick advances them whenever NotifyAnimatorTick raises
 * OnAnimatorTick.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using JalnoNor.Forms;
using JalnoNor.Graphics;
using JalnoNor.Controls;
using System.Drawing;
using JalnoNor.PhysLoggerMath;
using System.Text;
using Microsoft.Win32;
using JalnoNor.Wizard;

namespace JalnoNor
{
    /// <summary>
    /// A class holding all interchangable resources
    /// </summary>
    public class SharedResources
    {
        /// <summary>
        /// Path of the file holding the user preferences.
        /// </summary>
        public string SettingsFile { get; private set; }

        /// <summary>
        /// Unit prefixes placed so that the letter at index i scales by 10^((i-5)*3), with the
        /// space at index 5 meaning no prefix: 'k' at 6 gives 10^3, 'm' at 4 gives 10^-3 and 'u' at
        /// 3 gives 10^-6. ParseNumber and roundedFrac both rely on this layout, so inserting or
        /// moving a character shifts every scale.
        /// </summary>
        static string prefixes = "fpnum kMGTP";

        /// <summary>
        /// Created once in the DXForm constructor; every cached WaveAudioSource is opened through
        /// it, so MakeSoundsCache and PlayAudioAsync need it to be set first.
        /// </summary>
        private OpenALAudioContext audContext;
        /// <summary>
        /// Static, so at most one watchdog thread exists per process; BeginWatchDog returns early
        /// while it is non-null, and the thread clears it when it ends.
        /// </summary>
        private static Thread wdThread;

        /// <summary>
        /// Lets the user pick a folder, showing the dialog on a separate STA thread while the
        /// caller blocks until that thread signals an outcome. A folder that passes IsValidDataDir
        /// is returned. Cancelling the dialog, or choosing Cancel on the not-writable message,
        /// returns starting unchanged. Choosing Retry loops and reopens the same dialog object,
        /// which still holds the last selection.
        /// </summary>
        public string GetLocation(string starting)
        {
            FolderBrowserDialog dialog = new FolderBrowserDialog();
            dialog.SelectedPath = starting;
            bool isValid = false;
            while (!isValid)
            {
                // A fresh event each round, so a Set from a previous round cannot release this
                // round's wait.
                System.Threading.ManualResetEvent mre = new System.Threading.ManualResetEvent(false);
                string ret = "";
                bool retry = false;

                var th = new System.Threading.Thread(() =>
                {
                    if (dialog.ShowDialog() == DialogResult.OK)
                    {
                        if (!IsValidDataDir(dialog.SelectedPath))
                        {
                            if (MessageBox.Show("PhysLogger cannot write in the selected directory. May be, you don't have permission to write the selected location or it may be corrupted."
                                , "Oh oh...",
                                MessageBoxButtons.RetryCancel,
                                MessageBoxIcon.Information,
                                MessageBoxDefaultButton.Button1) == DialogResult.Cancel)
                            {
                                ret = starting;
                                mre.Set();
                            }
                            else
                            {
                                retry = true;
                                mre.Set();
                            }
                        }
                        else
                        {
                            isValid = true;
                            ret = dialog.SelectedPath;
                            mre.Set();
                        }
                    }
                    else
                    {
                        ret = starting;
                        mre.Set();
                    }
                });

                // Folder dialogs need a single-threaded apartment, which is why the dialog gets
                // its own thread rather than running on the caller's.
                th.ApartmentState = System.Threading.ApartmentState.STA;
                th.Start();

                // Every branch of the dialog thread calls Set exactly once, so this wait always
                // returns after the dialog and any message box have closed, with ret and retry
                // already written.
                mre.WaitOne();

                if (!retry) return ret;
            }

            return starting;
        }
        /// <summary>
        /// Probes writability by creating the folder if it is missing, then writing and deleting an
        /// empty file named tt inside it. Any exception shows an error box and gives false. An
        /// empty dir skips creation and probes the working directory instead, because combining an
        /// empty path with tt yields just tt.
        /// </summary>
        public bool IsValidDataDir(string dir)
        {
            try
            {
                if (!Directory.Exists(dir) && dir != "") Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "tt"), "");
                File.Delete(Path.Combine(dir, "tt"));
            }
            catch
            {
                JalnoNor.Forms.DXMessageBox.Build(this, DXMessageBox.Style.Error)
                    .SetMessage("The location \"" + dir + "\" is inaccessible.")
                    .SetTitle("Oops!")
                    .AddButton("OK", DXMessageBox.ButtonStyle.OK)
                    .ShowDialog(800);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Filled from the stored data location by the DXForm constructor; it stays empty on an
        /// instance built with the parameterless constructor.
        /// </summary>
        string saveDataLocation = "";
        public string GetSavedDataLocation()
        {
            return saveDataLocation;
        }
        public void SetSavedDataLocation(string location)
        {
            // A location that fails the probe is dropped after IsValidDataDir has shown its error,
            // so the previous location and the stored setting stay unchanged.
            if (!IsValidDataDir(location)) return;
            saveDataLocation = location;
            SaveAppSetting("data location", location);
        }


        string screenShotLoc = "";
        public void SetScreenShotsLocation(string location)
        {
            // Same rule as the data location: only a location that passes the probe is kept and
            // persisted.
            if (!IsValidDataDir(location)) return;
            screenShotLoc = location;
            SaveAppSetting("screenshot location", location);
        }
        /// <summary>
        /// Opens the folder of the saved data in the system's file browser.
        /// </summary>
        public void OpenSavedData()
        {
            // UseShellExecute makes the operating system open the folder in its default file
            // browser instead of trying to start it as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(GetSavedDataLocation()) { UseShellExecute = true });
        }
        /// <summary>
        /// Reports whether the screenshot location accepts a write, by creating and deleting
        /// testFile.txt there; any exception gives false. The data location is not probed here.
        /// </summary>
        public bool CheckDirectoryStructure()
        {
            try
            {
                File.WriteAllText(Path.Combine(GetScreenShotsLocation(), "testFile.txt"), "");
                File.Delete(Path.Combine(GetScreenShotsLocation(), "testFile.txt"));
                return true;
            }
            catch
            {

            }
            return false;
        }
        public string GetScreenShotsLocation() { return screenShotLoc; }
        public Size WindowSize { get; set; }
        /// <summary>
        /// A cache for all images provided by any files in the directory or directories indicated
        /// </summary>
        public Dictionary<string, DXImage> DXImageCache { get; private set; } = new Dictionary<string, DXImage>();
        /// <summary>
        /// Theme folder name under visuals that GetDXImage searches first; GetColor also uses it as
        /// the key into ColorCache, and ChangeVisualTheme replaces it.
        /// </summary>
        string currentVisualsTheme = "default";
        /// <summary>
        /// Fonts keyed first by upper-cased family name, then by pixel height, filled lazily by
        /// GetSharedFont and emptied by TransferOwnership.
        /// </summary>
        Dictionary<string, Dictionary<int, JalnoNor.Graphics.DXFont>> FontsCache = new Dictionary<string, Dictionary<int, DXFont>>();
        /// <summary>
        /// Subfolder of sounds that MakeSoundsCache preloads from.
        /// </summary>
        private string currentSoundsTheme = "default";
        /// <summary>
        /// Wave sources keyed by lower-case file name without extension, preloaded by
        /// MakeSoundsCache and extended on demand by PlayAudioAsync.
        /// </summary>
        private Dictionary<string, OpenALAudioContext.WaveAudioSource> SoundsCache = new Dictionary<string, OpenALAudioContext.WaveAudioSource>();
        /// <summary>
        /// The loaded sounds, by key.
        /// </summary>
        public Dictionary<string, OpenALAudioContext.WaveAudioSource> Sounds => SoundsCache;
        /// <summary>
        /// An internal key-value pair data container shared globally to prevent strings omission
        /// Note that the recurring calls to this cache will impact rendering performance
        /// </summary>
        public Dictionary<string, string[]> StringsCache { get; private set; } = new Dictionary<string, string[]>();
        /// <summary>
        /// Colors cache. Easy access memory. The key is the color name
        /// </summary>
        Dictionary<string, Dictionary<string, Color>> ColorCache = new Dictionary<string, Dictionary<string, Color>>();
        /// <summary>
        /// List of actions performed by the user thus for the current session
        /// </summary>
        public List<PhysLoggerAction> SessionActions = new List<PhysLoggerAction>();
        /// <summary>
        /// Names the log session and points the four EventLogs directories at Feedback subfolders
        /// of the data root, and does nothing else. It loads no settings, strings, sounds or
        /// colors, so an instance built only by this constructor, such as the one from None, cannot
        /// serve those lookups.
        /// </summary>
        public SharedResources()
        {
            // The session name prefixes every log, crash, map and diagnostics file written during
            // this run.
            EventLogs.SessionName = DateTime.Now.ToString("yyyy-MM-dd hh.mm.ss");
            EventLogs.CrashReportsDirectory = Path.Combine(GetDataLocationRoot(), "Feedback", "Crashes");
            EventLogs.GeneralLogsDirectory = Path.Combine(GetDataLocationRoot(), "Feedback", "Logs");
            EventLogs.ControlMapsDirectory = Path.Combine(GetDataLocationRoot(), "Feedback", "ControlMap");
            EventLogs.DiagnosticsLogsDirectory = Path.Combine(GetDataLocationRoot(), "Feedback", "Diagnostics");
        }
        public JalnoNor.Graphics.HybridGraphics Graphics { get; internal set; }
        /// <summary>
        /// Order matters here. SettingsFile must be set before any GetAppSetting call, since those
        /// read and write that file; the audio context must exist before MakeSoundsCache; and
        /// MakeStringsCache must fill SupportedLanguages before the saved language is matched. Each
        /// GetAppSetting call that finds no stored value writes its default back, so a first run
        /// fills the preferences file with these defaults.
        /// </summary>
        public SharedResources(DXForm parent) : this()
        {
            SettingsFile = Path.Combine(GetDataLocationRoot(), "Settings", "preferences.plf");

            saveDataLocation = GetAppSettingString("data location",
                Path.Combine(GetDataLocationRoot(), "Data"));

            screenShotLoc = GetAppSettingString("screenshot location",
                Path.Combine(GetDataLocationRoot(), "Screenshots"));

            // A stored value that is not an integer makes int.Parse throw here and aborts
            // construction.
            SignificantFiguresAfterDecimal = GetAppSettingInt("significant figures", 3);
            SignificantFiguresAfterDecimalForFiles = GetAppSettingInt("significant figures for files", 2);

            SoundsEnabled = GetAppSettingBool("sounds", true);

            // The current static values act as defaults and are written back when absent, so
            // changing the field initializers changes what a first run stores.
            CommunityServer = GetAppSettingString("community server", CommunityServer);
            UpdateServer.CommonFunctions.Repository = GetAppSettingString("update server", UpdateServer.CommonFunctions.Repository);

            audContext = OpenALAudioContext.Create();

            // The root, data and screenshot folders are created if missing; the two user folders
            // come from settings and are not probed for writability at this point.
            ConfirmDirectoryExists(GetDataLocationRoot());
            ConfirmDirectoryExists(saveDataLocation);
            ConfirmDirectoryExists(screenShotLoc);

            MakeStringsCache();
            MakeSoundsCache();

            // A saved name that matches no language's ToString leaves the first language, which
            // MakeStringsCache chose.
            string lang = GetAppSettingString("language", "English (US)");
            foreach (var item in SupportedLanguages)
                if (lang == item.ToString()) SelectedLanguage = item;

            // Parsed case-sensitively, so the stored text must match an enum name exactly, while
            // the file format below passes true to ignore case, which is how its default none maps
            // to None. An unknown name throws ArgumentException.
            NumberFormat = (SharedResources.NumberFormatting)Enum.Parse(
                typeof(SharedResources.NumberFormatting),
                GetAppSettingString("number format",
                    SharedResources.NumberFormatting.Suffix.ToString())
                );
            NumberFormatForFiles = (SharedResources.NumberFormatting)Enum.Parse(
                typeof(SharedResources.NumberFormatting), GetAppSettingString("number format for files", "none"), true);

            // Animations advance only when the owner calls NotifyAnimatorTick, which raises this
            // event.
            OnAnimatorTick += globalAnimationsTick;

            // Only the default and dark themes get color tables; GetColor indexes ColorCache by
            // the current theme name, so any other name throws KeyNotFoundException there.
            ColorCache["default"] = MakeColorCache("default");
            ColorCache["dark"] = MakeColorCache("dark");

            ParentForm = parent;
        }
        /// <summary>
        /// Preloads every .wav in sounds/&lt;current sound theme&gt;, relative to the working
        /// directory, keyed by lower-case file name without extension, so a request for Click finds
        /// click.wav. A missing folder makes Directory.GetFiles throw, which aborts the
        /// constructor.
        /// </summary>
        void MakeSoundsCache()
        {
            foreach (var fileName in Directory.GetFiles(Path.Combine("sounds", currentSoundsTheme), "*.wav"))
            {
                string key = Path.GetFileNameWithoutExtension(fileName).ToLower();
                SoundsCache[key] = audContext.Open(fileName);
            }
        }
        /// <summary>
        /// Runs MultilingualText.DecodeUniversalText on name twice and passes the first and second
        /// elements of its result to the MultilingualText constructor.
        /// </summary>
        internal MultilingualText DecodeUniversalText(string name)
        {
            return new MultilingualText(this,
            MultilingualText.DecodeUniversalText(name)[0],
            MultilingualText.DecodeUniversalText(name)[1]);
        }
        /// <summary>
        /// An object just to avoid exceptions when a resources is optional.
        /// </summary>
        public static SharedResources None
        {
            // Each access builds a new instance through the parameterless constructor, so two
            // reads never return the same object.
            get => new SharedResources();
        }

        /// <summary>
        /// Overwrites the watchdog file in the Documents folder with three lines: the executable
        /// path, the current tick count and the session name. The loop in BeginWatchDog calls this
        /// every period, so the tick line shows how recently the process was alive.
        /// </summary>
        public static void FeedWatchDog()
        {
            File.WriteAllText(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PhysLoggerWatchDog.plf"),
                System.Windows.Forms.Application.ExecutablePath + "\n" + DateTime.Now.Ticks.ToString() + "\n" + EventLogs.SessionName);
        }
        /// <summary>
        /// Starts at most one background thread. It writes the watchdog file, starts the process
        /// named CrashFormApp once, then rewrites the file every timeout milliseconds. StopWatchDog
        /// interrupts the sleep; the thread then deletes the file, clears wdThread and exits, so a
        /// later call can start a new one. If the first write or the process start throws, the
        /// error is logged, wdThread is cleared and no loop runs.
        /// </summary>
        public static void BeginWatchDog(int timeout)
        {
            if (wdThread != null) return;
            wdThread = new Thread(() =>
            {
                try
                {
                    FeedWatchDog();
                    System.Diagnostics.Process.Start("CrashFormApp");
                    EventLogs.LogEvent(EventLogs.LogType.Debug, "WatchDog", "WatchDog started");
                    while (true)
                    {
                        try
                        {
                            FeedWatchDog();
                            Thread.Sleep(timeout);
                        }
                        catch (ThreadInterruptedException)
                        {
                            try
                            {
                                // On a requested stop the file is removed, so no tick is left
                                // behind once the loop has ended.
                                File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PhysLoggerWatchDog.plf"));
                            }
                            catch (FileNotFoundException)
                            {
                            }
                            wdThread = null;
                            return;
                        }
                    }
                }
                catch (Exception)
                {
                    EventLogs.LogEvent(EventLogs.LogType.Exception_Handled, "WatchDog", "WatchDog cannot be started");
                }
                wdThread = null;
            });
            wdThread.Start();
        }
        public static void StopWatchDog()
        {
            // Interrupt wakes the watchdog thread out of Thread.Sleep with
            // ThreadInterruptedException; with no watchdog running, the null check makes this a
            // no-op.
            wdThread?.Interrupt();
        }

        /// <summary>
        /// host:port of the community server; set from the "community server" app setting.
        /// </summary>
        public static string CommunityServer = "community.example:8081";
        /// <summary>
        /// Returns only the status string of the exchange and discards the body; an empty string
        /// means the connection or the status read failed.
        /// </summary>
        public static string GetResponseFromCommunityServer(string com, bool silent = false)
        {
            byte[] response;
            string resp = GetResponseFromCommunityServer(com, out response, null, silent);
            return resp;
        }
        /// <summary>
        /// Returns the body only when the server's status is exactly yes; any other status, or a
        /// failed exchange, gives null.
        /// </summary>
        public static byte[] GetDataFromCommunityServer(string com, bool silent = false)
        {
            byte[] response;
            if (GetResponseFromCommunityServer(com, out response, null, silent) == "yes") return response;
            return null;
        }
        /// <summary>
        /// Reads one length-prefixed message: a four-byte Int32 length decoded by BitConverter,
        /// then that many bytes. Gives null if the four length bytes do not arrive in time.
        /// </summary>
        private static byte[] RecieveBytes(Socket s)
        {
            byte[] lengthBytes = RecieveBytes(s, 4);
            if (lengthBytes == null) return lengthBytes;
            int length = BitConverter.ToInt32(lengthBytes, 0);
            return RecieveBytes(s, length);
        }
        /// <summary>
        /// Loops until bytesToReceive bytes have arrived, copying each partial read into place at
        /// the received offset; a zero-byte read pauses 30 ms before the next try. Ten seconds
        /// after the start the loop stops, and a short buffer is returned as null, never partially
        /// filled. A length of 0 skips the loop and returns an empty array.
        /// </summary>
        private static byte[] RecieveBytes(Socket s, int bytesToReceive)
        {
            byte[] buffer = new byte[bytesToReceive];
            int received = 0;
            DateTime start = DateTime.Now;
            while (received < bytesToReceive)
            {
                byte[] chunk = new byte[bytesToReceive - received];
                int count = s.Receive(chunk, chunk.Length, SocketFlags.None);
                if (count > 0) Buffer.BlockCopy(chunk, 0, buffer, received, count);
                received += count;
                if (count == 0) Thread.Sleep(30);
                if ((DateTime.Now - start).TotalMilliseconds > 10000) break;
            }
            if (received < bytesToReceive) return null;
            return buffer;
        }
        /// <summary>
        /// Sends one request and reads two length-prefixed replies: a status, decoded as UTF-8 and
        /// returned, and a body placed in response. For com ab and a 3-byte payload the request is
        /// 13 bytes: bytes 0-3 hold 2, bytes 4-5 the command, bytes 6-9 hold 3 and bytes 10-12 the
        /// payload. A refused connection or missing status returns an empty string with response
        /// null; any other exception hides the wait bar and is rethrown.
        /// </summary>
        public static string GetResponseFromCommunityServer(string com, out byte[] response, byte[] payload, bool silent = false)
        {
            // A null payload is sent as length 0 with no payload bytes.
            if (payload == null) payload = new byte[0];
            AsyncProcessWaitBar waitBar = null;
            if (!silent)
            {
                waitBar = AsyncProcessWaitBar.Show("Getting response from PhysLogger Community Server", "Please wait...");
            }
            string resp = "";
            try
            {
                byte[] request = new byte[8 + com.Length + payload.Length];
                Buffer.BlockCopy(BitConverter.GetBytes(com.Length), 0, request, 0, 4);
                Buffer.BlockCopy(BitConverter.GetBytes(payload.Length), 0, request, com.Length + 4, 4);
                Buffer.BlockCopy(new UTF8Encoding().GetBytes(com), 0, request, 4, com.Length);
                Buffer.BlockCopy(payload, 0, request, 8 + com.Length, payload.Length);
                using (Socket socket = new Socket(SocketType.Stream, ProtocolType.Tcp))
                {
                try
                {
                    // CommunityServer is split at ':' into host and port; a value without a port
                    // makes the indexer throw, and the outer catch rethrows that after hiding the
                    // wait bar.
                    socket.Connect(CommunityServer.Split(':')[0], int.Parse(CommunityServer.Split(':')[1]));
                }
                catch (SocketException)
                {
                    waitBar?.Hide();
                    response = null;
                    return "";
                }
                socket.Send(request);
                byte[] status = RecieveBytes(socket);
                if (status == null)
                {
                    waitBar?.Hide();
                    response = null;
                    return "";
                }
                // The body read can still time out after a good status, which leaves response null
                // alongside a non-empty status string.
                response = RecieveBytes(socket);
                resp = new UTF8Encoding().GetString(status);
                }
            }
            catch (Exception)
            {
                waitBar?.Hide();
                throw;
            }
            waitBar?.Hide();
            return resp;
        }

        /// <summary>
        /// Returns the qDef.plf definition from the folder that GetQDefRoot finds for cid, or null
        /// when no folder matches.
        /// </summary>
        public DataSaver GetQDef(byte cid)
        {
            string root = GetQDefRoot(cid);
            if (root is null) return null;
            return DataSaver.Read(Path.Combine(root, "qDef.plf"));
        }
        /// <summary>
        /// Tries the relative folder named quantitites first, then the quantities folder under the
        /// data root; each call also searches the relative quantities folder before its given root.
        /// </summary>
        public string GetQDefRoot(byte cid)
        {
            string root = GetQDefRoot(cid, "quantitites");
            if (root != null) return root;
            return GetQDefRoot(cid, Path.Combine(GetDataLocationRoot(), "quantities"));
        }
        /// <summary>
        /// Checks the relative quantities folder, then quantitiesRoot, and returns the first
        /// subfolder whose qDef.plf has an id argument equal to cid. Subfolders without the file,
        /// with a file DataSaver.Read returns as null, or without an id are skipped. A non-numeric
        /// id makes int.Parse throw. When several folders match, the order from
        /// Directory.GetDirectories decides which wins.
        /// </summary>
        public string GetQDefRoot(byte cid, string quantitiesRoot)
        {
            foreach (string dir in new string[] { "quantities", quantitiesRoot })
            {
                if (!Directory.Exists(dir)) continue;
                foreach (string qDir in Directory.GetDirectories(dir))
                {
                    string defFile = Path.Combine(qDir, "qDef.plf");
                    if (!File.Exists(defFile)) continue;
                    DataSaver def = DataSaver.Read(defFile);
                    if (def == null) continue;
                    if (!def.Args.ContainsKey("id")) continue;
                    if (int.Parse(def.Args["id"]) != cid) continue;
                    return qDir;
                }
            }
            return null;
        }
        /// <summary>
        /// True when either user folder is missing, when the data location setup flag is absent or
        /// false, or when any check throws. An absent flag is also written back as False by
        /// GetAppSettingBool.
        /// </summary>
        public bool IsFirstTimeUsage()
        {
            try
            {
                if (!Directory.Exists(GetSavedDataLocation()) || !Directory.Exists(GetScreenShotsLocation())) return true;
                return !GetAppSettingBool("data location setup", false);
            }
            catch
            {
                return true;
            }
        }
        /// <summary>
        /// Places Screenshots and Data under selected and marks setup as done. The flag is saved
        /// even when a setter rejected its location, and in that case the previous location stays
        /// in effect.
        /// </summary>
        public void InitializeUserDataDirectories(string selected)
        {
            SetScreenShotsLocation(Path.Combine(selected, "Screenshots"));
            SetSavedDataLocation(Path.Combine(selected, "Data"));
            SaveAppSetting("data location setup", true.ToString());
        }
        /// <summary>
        /// Returns the Documents subfolder, creating it when missing. If that throws, the root
        /// comes from the value named root under the current user's registry key, and the user is
        /// asked for a folder when that value is empty; the result is written back so later calls
        /// reuse it. Any failure in this fallback is rethrown as an Exception about writing
        /// permission. Every call repeats the directory check.
        /// </summary>
        public string GetDataLocationRoot()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PhysLogger");
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                    EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Created: " + path);
                }
            }
            catch
            {
                EventLogs.LogEvent(EventLogs.LogType.Exception_Handled, tag, "Failed to create: " + path + ", revert to registry");
                try
                {
                    RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\PhysLogger", RegistryKeyPermissionCheck.ReadWriteSubTree);
                    if (key == null) key = Registry.CurrentUser.CreateSubKey("Software\\PhysLogger", RegistryKeyPermissionCheck.ReadWriteSubTree);
                    path = (string)key.GetValue("root");
                    // The dialog runs on its own STA thread and reports back through path: null
                    // means still open, a folder means OK, and an empty string means cancelled.
                    // The loop below polls every 30 ms until path is no longer null.
                    if (string.IsNullOrEmpty(path))
                    {
                        path = null;
                        var th = new Thread(() =>
                        {
                            FolderBrowserDialog dialog = new FolderBrowserDialog();
                            dialog.Description = "PhysLogger cannot write in the Documents folder. Kindly specify an alternative directory to continue.";
                            if (dialog.ShowDialog() == DialogResult.OK) path = dialog.SelectedPath;
                            else path = "";
                        });
                        th.TrySetApartmentState(ApartmentState.STA);
                        th.Start();
                        while (true)
                        {
                            Thread.Sleep(30);
                            if (path != null) break;
                        }
                    }
                    EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Got root path from reg: " + path);
                    // After a cancel, the empty path makes CreateDirectory throw, and the outer
                    // catch turns that into the permission exception, so the method never returns
                    // an empty root.
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                        EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Created: " + path);
                    }
                    try
                    {
                        key.SetValue("root", path);
                    }
                    catch
                    {
                        EventLogs.LogEvent(EventLogs.LogType.Exception, tag, "Failed to write in the reg: " + path + ", terminating");
                        throw new Exception("PhysLogger needs the permission to write in the user registry tree.");
                    }
                }
                catch (Exception ex)
                {
                    EventLogs.LogEvent(EventLogs.LogType.Exception, tag, "Failed to create: " + path + ", terminating");
                    throw new Exception("PhysLogger needs writing permission: " + ex.Message);
                }
            }
            return path;
        }
        /// <summary>
        /// Reverses encodeSetting after trimming: C&lt;$collon$&gt;\x&lt;$equal$&gt;1 decodes back
        /// to C:\x=1.
        /// </summary>
        public static string decodeSetting(string str)
        {
            return str.Trim().Replace("<$comma$>", ",").Replace("<$equal$>", "=").Replace("<$collon$>", ":").Replace("<$lb$>", "\n").Replace("<$cr$>", "\r");
        }
        /// <summary>
        /// Replaces the characters that would break the key=value line format with placeholders
        /// after trimming, so a=b:c is stored as a&lt;$equal$&gt;b&lt;$collon$&gt;c and a
        /// multi-line value stays on one line. The trim drops leading and trailing whitespace,
        /// including line breaks at either end.
        /// </summary>
        public static string encodeSetting(string str)
        {
            return str.Trim().Replace(",", "<$comma$>").Replace("=", "<$equal$>").Replace(":", "<$collon$>").Replace("\n", "<$lb$>").Replace("\r", "<$cr$>");
        }
        public void SetAppSetting(string stag, object svalue) => SaveAppSetting(stag, svalue);
        /// <summary>
        /// Rewrites the whole preferences file. Every key=value line is decoded into a dictionary
        /// with lower-cased keys, the lower-cased stag is set to svalue.ToString(), and all pairs
        /// are encoded and written back. Synchronized locks on this instance, so this and
        /// GetAppSettingString never interleave reads and writes of the file. A line without '='
        /// makes Split(...)[1] throw, and two lines with the same key make ToDictionary throw.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] // input events run on threads of their own
        public void SaveAppSetting(string stag, object svalue)
        {
            if (!Directory.Exists(Path.GetDirectoryName(SettingsFile))) Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            if (!File.Exists(SettingsFile)) File.WriteAllText(SettingsFile, "");
            var settings = File.ReadAllLines(SettingsFile)
                .Select((line) => new KeyValuePair<string, string>(
                    decodeSetting(line.Split('=')[0].Trim().ToLower()),
                    decodeSetting(line.Split('=')[1].Trim())))
                .ToDictionary((item) => item.Key, (item) => item.Value);
            // Keys are lowered when read and when written, so Data Location and data location name
            // the same entry.
            settings[stag.ToLower()] = svalue.ToString();
            File.WriteAllLines(SettingsFile, settings.Select((kvp) => encodeSetting(kvp.Key) + "=" + encodeSetting(kvp.Value)));
        }
        /// <summary>
        /// Returns the value stored under tag, creating the settings folder and an empty file first
        /// if needed. A missing tag is written with defaultValue and that default is returned, so
        /// any setting asked for once ends up in the file. tag is compared as given against keys
        /// lowered on reading, so it must be lower case to match. Monitor locks are re-entrant, so
        /// the nested SaveAppSetting call runs while this method holds the lock.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)] // input events run on threads of their own
        public string GetAppSettingString(string tag, string defaultValue = "")
        {
            if (!Directory.Exists(Path.GetDirectoryName(SettingsFile))) Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            if (!File.Exists(SettingsFile)) File.WriteAllText(SettingsFile, "");
            try
            {
                var settings = File.ReadAllLines(SettingsFile)
                    .Select((line) => new KeyValuePair<string, string>(
                        decodeSetting(line.Split('=')[0].Trim().ToLower()),
                        decodeSetting(line.Split('=')[1].Trim())))
                    .ToDictionary((item) => item.Key, (item) => item.Value);
                if (settings.ContainsKey(tag)) return settings[tag];
                SaveAppSetting(tag, defaultValue);
                return defaultValue;
            }
            catch (FileNotFoundException)
            {
                // Recreates an empty file if it vanished between the existence check and the read,
                // and returns the default without storing it.
                FileStream fs = File.Create(SettingsFile);
                fs.Close();
                return defaultValue;
            }
        }
        /// <summary>
        /// Finds a free file name in location, passes its full path to p and returns true.
        /// Characters the OS rejects in paths, plus ':', '/' and '\', become '_', and a message box
        /// is built whose Save button reruns this method with the edited name. On a write failure
        /// the user is shown a folder editor and false is returned; its Save button reruns the
        /// method with the new folder, so p may be called later from that button.
        /// </summary>
        internal bool GetAutoFileName(string location, string desiredFileName, string ext, Action<string> p)
        {
            List<char> invalidChars = Path.GetInvalidPathChars().ToList()
                .FindAll((ic) => desiredFileName.ToList().Any((fc) => fc == ic)).ToList();
            if (desiredFileName.Contains(":")) invalidChars.Add(':');
            if (desiredFileName.Contains("/")) invalidChars.Add('/');
            if (desiredFileName.Contains("\\")) invalidChars.Add('\\');
            foreach (char ic in invalidChars)
                desiredFileName = desiredFileName.Replace(ic, '_');
            if (invalidChars.Count > 0)
            {
                DXTextBoxWrapper fNameEditor = new DXTextBoxWrapper("fname edit", this, default(PointF), new SizeF(400, 30), Color.Transparent,
                    new DXString(this, desiredFileName, 24, false), FoldableButton.FoldingStyle.None, 0, null, default(PointF));
                DXMessageBox.Build(this, DXMessageBox.Style.Error, false)
                    .SetTitle("Cannot save the file", false)
                    .SetMessage("This file name contains some characters that your OS does not allow. Kindly choose a different file name.", false)
                    .AddMessageBoxControl(fNameEditor)
                    .AddButton("Save", DXMessageBox.ButtonStyle.OK, () =>
                    {
                        GetAutoFileName(location, fNameEditor.Text, ext, p);
                    }, true)
                    .AddButton("Cancel", DXMessageBox.ButtonStyle.Cancel, true);
            }
            try
            {
                if (!Directory.Exists(location)) Directory.CreateDirectory(location);
                string suffix = "";
                int count = 0;
                // Appends " 0", " 1" and so on until the name is free: with log.csv and log 0.csv
                // present, desired name log with ext .csv yields log 1.csv.
                while (File.Exists(Path.Combine(location, desiredFileName + suffix + ext)))
                    suffix = " " + count++;
                // Writing and deleting an empty file proves the folder accepts the write before
                // the path is handed to p; a failure here leads to the catch below.
                File.WriteAllText(Path.Combine(location, desiredFileName + suffix + ext), "");
                File.Delete(Path.Combine(location, desiredFileName + suffix + ext));
                p(Path.Combine(location, Path.Combine(location, desiredFileName + suffix + ext)));
                return true;
            }
            catch
            {
                RectangularPatch dirEditorB = new RectangularPatch("dir edit", this, new VisualState(0, 0, 700, 30, 1)
                {
                    Text = new DXString(this, location, 24, false),
                    Radius = -1
                });
                dirEditorB.VisualStates.SetupMouseHover(VisualPresets.Levitate, null, null);
                dirEditorB.VisualStates.SetupMouseClick(VisualPresets.Levitate, null, null);
                DXMessageBox.Build(this, DXMessageBox.Style.Error, false)
                    .SetTitle("PhysLogger cannot write", false)
                    .SetMessage("PhysLogger cannot save in the selected directory. Kindly choose a different one.", false)
                    .AddMessageBoxControl(dirEditorB)
                    .AddButton("Save", DXMessageBox.ButtonStyle.OK, () =>
                    {
                        GetAutoFileName(dirEditorB.CurrentVisualState.Text.Text, desiredFileName, ext, p);
                    }, true)
                    .AddButton("Cancel", DXMessageBox.ButtonStyle.Cancel, true)
                    .ShowDialog(true);
                // Clicking the folder editor opens a folder dialog on a separate STA thread and
                // copies the chosen folder into the editor's text, which the Save button then
                // reads.
                dirEditorB.OnClick += (s, e) =>
                {
                    var th = new Thread(() =>
                    {
                        FolderBrowserDialog dialog = new FolderBrowserDialog() { SelectedPath = dirEditorB.CurrentVisualState.Text.Text };
                        if (dialog.ShowDialog() == DialogResult.OK)
                        {
                            dirEditorB.VisualStates.SetText(dialog.SelectedPath);
                        }
                    });
                    th.TrySetApartmentState(ApartmentState.STA);
                    th.Start();
                };
                return false;
            }
        }
        /// <summary>
        /// A stored value bool.Parse cannot read, such as yes, throws FormatException; a missing
        /// one is first stored as True or False.
        /// </summary>
        public bool GetAppSettingBool(string tag, bool defaultValue = false)
        {
            return bool.Parse(GetAppSettingString(tag, defaultValue.ToString()));
        }
        /// <summary>
        /// Same pattern as GetAppSettingBool: a missing value is stored as the default's text, and
        /// a non-integer stored value throws FormatException.
        /// </summary>
        public int GetAppSettingInt(string tag, int defaultValue = 0)
        {
            return int.Parse(GetAppSettingString(tag, defaultValue.ToString()));
        }
        public float GetScreenScale()
        {
            float dpi = 96;
            try
            {
                dpi = (int)Registry.GetValue("HKEY_CURRENT_USER\\Control Panel\\Desktop\\WindowMetrics", "AppliedDPI", 0);
            }
            catch
            {
                // Reached when the WindowMetrics read throws, for example when the key is absent
                // and the null result cannot be unboxed to int; the theme manager's value is
                // parsed instead, defaulting to 96.
                dpi = int.Parse((string)Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\ThemeManager", "LastLoadedDPI", "96"));
            }
            float scale = dpi / 96f;
            scale = 1.25f;
            return scale;
        }
        public void ArchieveFont(DXFont font)
        {
        }
        /// <summary>
        /// Returns one shared DXFont per upper-cased family and height, created on first request,
        /// so arial and ARIAL share one entry; TransferOwnership empties this cache.
        /// </summary>
        public DXFont GetSharedFont(int size, string family = "ARIAL")
        {
            family = family.ToUpper();
            if (!FontsCache.ContainsKey(family)) FontsCache[family] = new Dictionary<int, DXFont>();
            if (!FontsCache[family].ContainsKey(size))
            {
                FontsCache[family][size] = new DXFont(this) { FontFamily = family };
                FontsCache[family][size].ChangeFontHeight(size);
            }
            return FontsCache[family][size];
        }
        /// <summary>
        /// This method returns an image which has been compined from a list of existing DXImage
        /// instances
        /// </summary>
        public DXImage GetDXImage(float padding, DXImageCollage.OrientationEnum orientation, DXImageCollage.ImageAnchor anchor, params DXImage[] images)
        { return DXImageCollage.Create(padding, orientation, anchor, images); }
        /// <summary>
        /// This method returns an image which has been compined from a the specified directory
        /// flies
        /// </summary>
        public DXImage GetDXImage(float padding, DXImageCollage.OrientationEnum orientation, DXImageCollage.ImageAnchor anchor, params string[] names)
        { return DXImageCollage.Create(padding, orientation, anchor, names.Select(name => GetDXImage(name)).ToArray()); }
        /// <summary>
        /// Builds a menu tile showing the named image, which levitates when hovered and pressed.
        /// </summary>
        public RectangularPatch MakeMenuIcon(string imageName)
        {
            // The tile is 30 pixels wider and taller than its image, so a 64x64 image gives a
            // 94x94 tile.
            var icon = GetDXImage(imageName);
            var tile = new RectangularPatch(imageName + "_MenuIcon", this, new VisualState(0, 0, icon.Width + 30, icon.Height + 30)
            {
                Image = icon,
                FaceColor = Color.White,
                Radius = 10,
                Text = new DXString(this, "", 10)
            })
            {
                Cursor = Cursors.Hand,
                ImageAllignment = RectangularPatch.ContentAllignment.Center_ImageOnTop
            };
            tile.VisualStates.SetupMouseHover(VisualPresets.Levitate, this);
            tile.VisualStates.SetupMouseClick(VisualPresets.Levitate, this);
            return tile;
        }
        /// <summary>
        /// Tries to retreive the requested image from the file
        /// </summary>
        public DXImage TryGetDXImage(string name)
        {
            // Returns null instead of letting GetDXImage's exception for a missing extension-less
            // name reach the caller.
            try
            {
                return GetDXImage(name);
            }
            catch
            {
            }
            return null;
        }
        /// <summary>
        /// Retrieves the required image from the current visual theme and caches it for future efficient access
        /// </summary>
        public DXImage GetDXImage(string name, string root = null)
        {
            // Under root, which defaults to visuals in the working directory, the search order is
            // a folder named name in the current theme, a file in the current theme, a file in
            // default, then a file directly in root. The cache key ignores both root and theme, so
            // the first image found for a name is reused until ChangeVisualTheme or
            // TransferOwnership clears the cache.
            if (root is null) root = Path.Combine(Directory.GetCurrentDirectory(), "visuals");
            // Lower-casing makes cache keys ignore case; the file lookups use the lowered name as
            // well.
            name = name.ToLower();
            if (DXImageCache.ContainsKey(name))
            {
                return DXImageCache[name];
            }
            else
            {
                if (Directory.Exists(Path.Combine(root, currentVisualsTheme, name))) DXImageCache[name] = DXImage.FromFile(Path.Combine(root, currentVisualsTheme, name)); else
                if (File.Exists(Path.Combine(root, currentVisualsTheme, name))) DXImageCache[name] = DXImage.FromFile(Path.Combine(root, currentVisualsTheme, name)); else
                if (File.Exists(Path.Combine(root, Path.Combine("default", name)))) DXImageCache[name] = DXImage.FromFile(Path.Combine(root, "default", name)); else
                    if (File.Exists(Path.Combine(root, name))) DXImageCache[name] = DXImage.FromFile(Path.Combine(root, name)); else
                    if (!name.Contains(".")) {
                        DXImage image = GetDXImage(name + ".png", root);
                        if (image == null) image = GetDXImage(name + ".jpg", root);
                        if (image != null) DXImageCache[name] = image;
                    }
                    else return null;
                if (!DXImageCache.ContainsKey(name)) throw new Exception("Image \"" + name + "\" not cached. Make sure it is being copied to output");
                return DXImageCache[name];
            }
        }
        /// <summary>
        /// Runs on every OnAnimatorTick. It updates the smoothed frame time and merges queued
        /// additions and removals into Animations under the list's lock. It then advances each
        /// animation by whole steps and applies the mixed state to its control. A finished
        /// animation snaps to Target, reports completion and is queued for removal on the next
        /// tick, so the list being iterated is never changed during the loop.
        /// </summary>
        void globalAnimationsTick(object sender, EventArgs e)
        {
            // Milliseconds since the previous tick, capped at 50, with a gap under 1 ms counted as
            // 10. The average then moves 10 percent toward it in integer arithmetic: with the
            // average at 30 and a 50 ms gap, (30*90 + 50*10)/100 gives 32.
            int multiplier = (int)(DateTime.Now - lastAnimatorTick).TotalMilliseconds;
            if (multiplier < 1) multiplier = 10;
            else if (multiplier > 50) multiplier = 50;
            AverageScreenRefreshDuration = (AverageScreenRefreshDuration * 90 + multiplier * 10) / 100;

            // Other threads copy the list under its lock while the tick changes it here.
            lastAnimatorTick = DateTime.Now; lock (Animations) { for (int i = 0; i < AnimationsToAdd.Count; i++) Animations.Add(AnimationsToAdd[i]); AnimationsToAdd.Clear();
            foreach (var item in AnimationsToRemove) Animations.Remove(item); AnimationsToRemove.Clear(); }
            foreach (var ani in Animations)
            {
                if (ani is null) continue;
                int backup = ani.CurrentStep;
                // Steps due since the last increment, rounded: 65 ms after it with a 30 ms period
                // gives round(2.17) = 2 steps. The time mark moves only when at least one step is
                // taken, so gaps shorter than half a period build up instead of being lost.
                int multiActual = (int)Math.Round((DateTime.Now - ani.LastStepIncrementAt).TotalMilliseconds / ani.SetTickPeriod);
                ani.CurrentStep += multiActual;
                if (multiActual > 0) ani.LastStepIncrementAt = DateTime.Now;

                // Reaching or passing Steps finishes the animation. An animation with 0 Steps,
                // made from a duration shorter than the average frame time, finishes on its first
                // tick.
                if (ani.CurrentStep >= ani.Steps)
                {
                    ani.CurrentStep = ani.Steps;
                    VisualState backupCurrent = ani.Target.Clone();
                    // The size difference between the final state and the control's current state
                    // is passed to IncrementAnchorPositions before the collection's state is
                    // replaced with a clone of Target.
                    float lx = backupCurrent.Width - ani.Link.CurrentVisualState.Width;
                    float ly = backupCurrent.Height - ani.Link.CurrentVisualState.Height;
                    ani.Collection.IncrementAnchorPositions(lx, ly);
                    ani.Collection.CurrentVisualState = ani.Target.Clone();

                    ani.Target.NotifyAniamtionComplete();

                    AnimationsToRemove.Add(ani);
                    ani.Link.NeedsToRedraw = true;
                }
                else
                {
                    // The fraction uses the step from before this tick's increment: with Steps 10
                    // and a previous step of 4, amount is 4/9, about 0.44. While the current step
                    // is 0 or 1 the amount is forced to 0. That also covers Steps of 1, where the
                    // division would be by zero.
                    float amount = (float)backup / (float)(ani.Steps - 1);
                    if (ani.CurrentStep <= 1)
                        amount = 0;
                    // The mix starts from StartBackup, the clone taken when the animation was
                    // queued, so later changes to the live Start state do not move the path.
                    VisualState backupCurrent = ani.StartBackup.MixStates(ani.Target, amount, ani.MixType);
                    float lx = backupCurrent.Width - ani.Link.CurrentVisualState.Width;
                    float ly = backupCurrent.Height - ani.Link.CurrentVisualState.Height;
                    ani.Collection.IncrementAnchorPositions(lx, ly);
                    ani.Collection.CurrentVisualState = backupCurrent.Clone();
                    if (ani.Link is RectangularPatch)
                    {
                        RectangularPatch p = (RectangularPatch)ani.Link;
                        p.NotifySizeIncremented(lx, ly);
                    }
                    // OnRefreshRequested fires only after intermediate steps; a finished animation
                    // reports through Target.NotifyAniamtionComplete instead.
                    ani.NotifyRefreshed();
                    ani.Target.NotifyAniamtionStep();
                    ani.Link.NeedsToRedraw = true;
                }
            }
        }

        /// <summary>
        /// Orphans all animations initialized by the specified control and apply the change
        /// to their Start, Target, and StartBackup VisualStates.
        /// </summary>
        /// <param name="relativeToNormal">If true, The change will be applied relative to the Normal VisualState instead of overwriting</param>
        public void UnderAnimationSetLocation(DXControl control, PointF newDefaultLocation, bool relativeToNormal)
        {
            // Works on a snapshot taken under the lock, so the tick can keep merging additions
            // meanwhile. For each animation of control, the offset is the new location minus the
            // Normal state's position, so moving from Left 100 to X 130 gives lx 30. Start, Target
            // and StartBackup are shifted by that offset, or set to the location when
            // relativeToNormal is false. This happens only when they are separate objects: a state
            // that is the control's Normal, Current, hover or down state is left alone.
            List<Animation> animsClone; lock (Animations) animsClone = Animations.ToList();
            for (int i = 0; i < animsClone.Count; i++)
            {
                if (!(i < animsClone.Count)) return;
                Animation ani = animsClone[i];
                if (ani is null) continue;
                if (ani.Link != control) continue;
                float lx = newDefaultLocation.X - ani.Link.VisualStates.NormalVisualState.Left;
                float ly = newDefaultLocation.Y - ani.Link.VisualStates.NormalVisualState.Top;

                if (ani.Start != ani.Link.VisualStates.NormalVisualState && ani.Start != ani.Link.VisualStates.CurrentVisualState && ani.Start != ani.Link.VisualStates.MouseHoverState && ani.Start != ani.Link.VisualStates.MouseDownState)
                {
                    if (relativeToNormal)
                    {
                        ani.Start.Left += lx;
                        ani.Start.Top += ly;
                    }
                    else
                    {
                        ani.Start.Left = newDefaultLocation.X;
                        ani.Start.Top = newDefaultLocation.Y;
                    }
                }
                if (ani.Target != ani.Link.VisualStates.NormalVisualState && ani.Target != ani.Link.VisualStates.CurrentVisualState && ani.Target != ani.Link.VisualStates.MouseHoverState && ani.Target != ani.Link.VisualStates.MouseDownState)
                {
                    if (relativeToNormal)
                    {
                        ani.Target.Left += lx;
                        ani.Target.Top += ly;
                    }
                    else
                    {
                        ani.Target.Left = newDefaultLocation.X;
                        ani.Target.Top = newDefaultLocation.Y;
                    }
                }
                if (ani.StartBackup != ani.Link.VisualStates.NormalVisualState && ani.StartBackup != ani.Link.VisualStates.CurrentVisualState && ani.StartBackup != ani.Link.VisualStates.MouseHoverState && ani.StartBackup != ani.Link.VisualStates.MouseDownState)
                {
                    if (relativeToNormal)
                    {
                        ani.StartBackup.Left += lx;
                        ani.StartBackup.Top += ly;
                    }
                    else
                    {
                        ani.StartBackup.Left = newDefaultLocation.X;
                        ani.StartBackup.Top = newDefaultLocation.Y;
                    }
                }
            }
        }

        /// <summary>
        /// Orphans all animations initialized by the specified control and apply the change
        /// to their Start, Target, and StartBackup VisualStates.
        /// </summary>
        /// <param name="relativeToNormal">If true, The change will be applied relative to the Normal VisualState instead of overwriting</param>
        public void UnderAnimationSetSize(DXControl control, SizeF newDefaultSize, bool relativeToNormal)
        {
            // Same rules as UnderAnimationSetLocation, applied to width and height: going from a
            // Normal width of 200 to 260 gives dd 60, so each separate animation state grows by
            // 60, or is set to 260 when relativeToNormal is false.
            List<Animation> animsClone; lock (Animations) animsClone = Animations.ToList();
            for (int i = 0; i < animsClone.Count; i++)
            {
                if (!(i < animsClone.Count)) return;
                Animation ani = animsClone[i];
                if (ani is null) continue;
                if (ani.Link != control) continue;
                float dd = newDefaultSize.Width - ani.Link.VisualStates.NormalVisualState.Width;
                float dh = newDefaultSize.Height - ani.Link.VisualStates.NormalVisualState.Height;
                if (ani.Start != ani.Link.VisualStates.NormalVisualState && ani.Start != ani.Link.VisualStates.CurrentVisualState && ani.Start != ani.Link.VisualStates.MouseHoverState && ani.Start != ani.Link.VisualStates.MouseDownState)
                {
                    if (relativeToNormal)
                    {
                        ani.Start.Width += dd;
                        ani.Start.Height += dh;
                    }
                    else
                    {
                        ani.Start.Width = newDefaultSize.Width;
                        ani.Start.Height = newDefaultSize.Height;
                    }
                }
                if (ani.Target != ani.Link.VisualStates.NormalVisualState && ani.Target != ani.Link.VisualStates.CurrentVisualState && ani.Target != ani.Link.VisualStates.MouseHoverState && ani.Target != ani.Link.VisualStates.MouseDownState)
                {
                    if (relativeToNormal)
                    {
                        ani.Target.Width += dd;
                        ani.Target.Height += dh;
                    }
                    else
                    {
                        ani.Target.Width = newDefaultSize.Width;
                        ani.Target.Height = newDefaultSize.Height;
                    }
                }
                if (ani.StartBackup != ani.Link.VisualStates.NormalVisualState && ani.StartBackup != ani.Link.VisualStates.CurrentVisualState && ani.StartBackup != ani.Link.VisualStates.MouseHoverState && ani.StartBackup != ani.Link.VisualStates.MouseDownState)
                {
                    if (relativeToNormal)
                    {
                        ani.StartBackup.Width += dd;
                        ani.StartBackup.Height += dh;
                    }
                    else
                    {
                        ani.StartBackup.Width = newDefaultSize.Width;
                        ani.StartBackup.Height = newDefaultSize.Height;
                    }
                }
            }
        }
        /// <summary>
        /// Live animations stepped by the tick. Entries join through AnimationsToAdd and leave
        /// through AnimationsToRemove, and the tick merges both at its start while holding this
        /// list's lock.
        /// </summary>
        List<Animation> Animations = new List<Animation>();
        List<Animation> AnimationsToAdd = new List<Animation>();
        List<Animation> AnimationsToRemove = new List<Animation>();
        /// <summary>
        /// Time of the previous tick, read by the next tick to measure the frame gap for
        /// AverageScreenRefreshDuration.
        /// </summary>
        DateTime lastAnimatorTick = DateTime.Now;
        /// <summary>
        /// For accurate animations
        /// </summary>
        public int AverageScreenRefreshDuration { get; private set; } = 30;

        /// <summary>
        /// Moves the resources to another form: every cached image is disposed, and the image and
        /// font caches are emptied so they reload on next use.
        /// </summary>
        internal void TransferOwnership(DXForm dXForm)
        {
            ParentForm = dXForm;
            foreach (var image in DXImageCache) image.Value.Dispose();
            DXImageCache.Clear();
            FontsCache.Clear();
        }
        /// <summary>
        /// Queues an animation of collection toward end, split into duration /
        /// AverageScreenRefreshDuration whole steps: 300 ms at 30 ms gives 10 steps, one per
        /// expected frame. An animation already running for the same control is set to its last
        /// step, so the next tick finishes it. Start is the live current state and StartBackup a
        /// clone of it, which the tick mixes from.
        /// </summary>
        public void AnimateInto(VisualStateCollection collection, VisualState end, VisualState.MixType mt, int duration)
        {
            if (Animations.Find((anim) => anim != null && anim.Link == collection.Link) != null)
            {
                List<Animation> animsClone; lock (Animations) animsClone = Animations.ToList();
                var anim = animsClone.FindAll(a => a != null).Find((anim) => anim.Link == collection.Link);
                if (anim != null) anim.CurrentStep = anim.Steps;
            }
            // Under the lock the tick takes to move the added animations, so none is lost between its
            // copy and its clear.
            lock (Animations) AnimationsToAdd.Add(new Animation()
            {
                Link = collection.Link,
                Start = collection.CurrentVisualState,
                StartBackup = collection.CurrentVisualState.Clone(),
                Target = end,
                Collection = collection,
                Steps = duration / AverageScreenRefreshDuration,
                SetTickPeriod = AverageScreenRefreshDuration,
                LastStepIncrementAt = DateTime.Now,
                MixType = mt,
                CurrentStep = 0
            });
        }

        public void ConfirmDirectoryExists(string dir)
        {
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
        }

        /// <summary>
        /// Each call drives one round of globalAnimationsTick, which the DXForm constructor
        /// subscribes to this event.
        /// </summary>
        public void NotifyAnimatorTick()
        {
            if (OnAnimatorTick != null) OnAnimatorTick(this, EventArgs.Empty);
        }
        public event EventHandler OnAnimatorTick;
        public JalnoNor.Forms.DXForm ParentForm { get; private set; }
        string tag = "ThemedResources";
        public event EventHandler LanguageChanged;
        /// <summary>
        /// Every set, even one to the same language, is logged and raises LanguageChanged.
        /// </summary>
        public JalnoNor.Graphics.Language SelectedLanguage
        {
            get => _selectedLanguageIndex;
            internal set
            {
                _selectedLanguageIndex = value;
                EventLogs.LogEvent(EventLogs.LogType.AppEvent, tag, "Selected language changed to " + SelectedLanguage?.ToString());
                LanguageChanged?.Invoke(this, new EventArgs());
            }
        }
        private JalnoNor.Graphics.Language _selectedLanguageIndex;

        public JalnoNor.Graphics.Language[] SupportedLanguages { get; private set; }
        public JalnoNor.Graphics.Language[] Languages => SupportedLanguages;
        public int SignificantFiguresAfterDecimal { get; set; }
        public int SignificantFiguresAfterDecimalForFiles { get; set; }
        public enum NumberFormatting { Exponents, None, Suffix }
        /// <summary>
        /// Formats for display with the display figure count and format; files have their own pair
        /// of settings.
        /// </summary>
        public string FormatNumber(float N)
        {
            return FormatNumber(N, SignificantFiguresAfterDecimal, NumberFormat);
        }
        public NumberFormatting NumberFormat { get; set; } = NumberFormatting.None;
        public NumberFormatting NumberFormatForFiles { get; set; } = NumberFormatting.None;
        /// <summary>
        /// Plain numbers parse directly. Otherwise the first prefix letter found in v, searched in
        /// the order of prefixes, is removed and scales the rest: 2.5k becomes 2.5 * 10^3 = 2500
        /// and 4u becomes 4 * 10^-6. The search is case-sensitive, so M means 10^6 and m means
        /// 10^-3. Text with no prefix letter, or that still fails to parse, gives 0.
        /// </summary>
        internal float ParseNumber(string v)
        {
            float a;
            try
            {
                a = float.Parse(v);
                return a;
            }
            catch (Exception)
            {
                // Let's go the hard way
                try
                {
                    for (int i = 0; i < prefixes.Length; i++)
                    {
                        if (prefixes[i] == ' ') continue;
                        if (v.Contains(prefixes[i]))
                        {
                            float n = float.Parse(v.Replace(prefixes[i] + "", ""));
                            a = (float)(Math.Pow(10, (i - 5) * 3) * n);
                            return a;
                        }
                    }
                }
                catch
                {
                    a = 0;
                    return a;
                }
            }
            a = 0;
            return a;
        }

        /// <summary>
        /// Converts a float to a significant figure formatted string with the fix exponent notation
        /// </summary>
        /// <param name="N">The number to convert</param>
        /// <param name="significantFigure">The number of anny significant digits towards the left</param>
        public static string FormatNumber(float N, int significantFigure, NumberFormatting format)
        {
            // ToString("E3") of 12345 gives 1.235E+004. The mantissa is kept and the exponent
            // reparsed, giving 1.235e4, while a zero exponent is dropped, so 1.5 gives just 1.500.
            if (format == NumberFormatting.Exponents)
            {
                string r = N.ToString("E" + significantFigure);
                string f = r.Split('E')[0];
                string exp = r.Split('E')[1];
                if (int.Parse(exp) != 0) return f + "e" + int.Parse(exp);
                return f;
            }
            else if (format == NumberFormatting.None)
            {
                // Fixed decimals with trailing zeros trimmed, then a bare point: 2.5 with 3
                // figures becomes 2.500 and then 2.5, and 3.000 becomes 3.
                string r = N.ToString("F" + significantFigure);
                if (r.Contains(".")) { r = r.TrimEnd('0'); r = r.TrimEnd('.'); }
                if (r.Length == 0) r = "0";
                return r;
            }
            return roundedFrac(N, significantFigure);
        }
        /// <summary>
        /// Scales the magnitude by 1000 until it lies in [1, 1000), moving the prefix index down
        /// from 5 toward 0 or up toward 10. It then formats with the given decimals, trims trailing
        /// zeros and appends the prefix letter. 12345 with 3 figures becomes 12.345 at index 6 and
        /// returns 12.345k; 0.0005 is multiplied twice to 500 at index 3 and returns 500u. Values
        /// beyond f or P stay unscaled past those ends.
        /// </summary>
        private static string roundedFrac(float number,int significantFigures)
        {
            bool neg = number < 0;
            if (neg) number = -number;
            if (number == 0) return "0";
            int currentIndex = 5;
            while (number < 1 && currentIndex > 0)
            {
                number *= 1000;
                currentIndex--;
            }
            while (number >= 1000 && currentIndex < 10)
            {
                number /= 1000;
                currentIndex++;
            }
            if (neg) number *= -1;
            string ret = number.ToString("F" + significantFigures);
            if (ret.Contains('.')) 
            {
                // The fractional part loses trailing zeros and then a bare point: 12.300 keeps .3,
                // and 12.000 keeps nothing.
                string extra = ret.Substring(ret.IndexOf('.')).TrimEnd(new char[]{'0', '.'});
                ret = ret.Substring(0, ret.IndexOf('.')) + extra;
            }
            // Index 5 is the unprefixed range, so magnitudes from 1 up to below 1000 get no
            // letter.
            if (currentIndex != 5) ret += prefixes[currentIndex];
            return ret;
        }

        public event ThemeEventHandler OnThemeChanged;
        public delegate void ThemeEventHandler(object sender, ThemeEventArgs e);
        public class ThemeEventArgs : EventArgs { public string Name { get; set; } }
        public int TotalLanguages { get; internal set; }

        /// <summary>
        /// Preloads every png and every subfolder name found in each theme folder under visuals.
        /// Each name goes through GetDXImage, which resolves it only against the current theme,
        /// default and the visuals root, so a name found only in another theme throws.
        /// </summary>
        public void BuildCache()
        {
            foreach (var theme in Directory.GetDirectories("visuals"))
            {
                foreach (var fileName in Directory.GetFiles(theme, "*.png").Select((f) => Path.GetFileNameWithoutExtension(f))) GetDXImage(fileName);
                foreach (var dir in Directory.GetDirectories(theme).Select((f) => Path.GetFileNameWithoutExtension(f))) GetDXImage(dir);
            }
        }
        internal void NotifyThemeChanged()
        {
            OnThemeChanged?.Invoke(this, new ThemeEventArgs() { Name = currentVisualsTheme });
        }
        /// <summary>
        /// Always updated with the latest mouse position
        /// </summary>
        public PointF MousePosition { get; set; }
        /// <summary>
        /// Changes the current visuals theme and invalidates the DXImage cache
        /// </summary>
        internal void ChangeVisualTheme(string name)
        {
            // Only images are cleared: colors are already cached per theme, and fonts are left as
            // they are.
            currentVisualsTheme = name;
            DXImageCache.Clear();
            NotifyThemeChanged();
        }

        /// <summary>
        /// Adds a number present in the list character key set to the end of the designated character key pattern
        /// </summary>
        /// <param name="index">0=A, 1=B, 2=C, 3=a, 4=b, 5=c, 6=I, 7=II, 8=III, 9=i, 10=ii, 11=iii</param>
        public MultilingualText AddListNumber(MultilingualText text, int index)
        {
            // On first use, splits each language's space-separated entry under list characters
            // into entries list character 0, 1, 2 and so on, each value prefixed with a space. The
            // list characters entry must therefore exist, with one value per supported language.
            if(!StringsCache.ContainsKey("list character 0"))
            {
                for (int i = 0; i < StringsCache["list characters"][0].Split(' ').Length; i++)
                {
                    string[] lchars = new string[SupportedLanguages.Length];
                    for (int j = 0; j < lchars.Length; j++)
                    {
                        string l = StringsCache["list characters"][j];
                        string s = " " + l.Split(' ')[i];
                        lchars[j] = s;
                    }
                    StringsCache["list character " + i] = lchars;
                }
            }
            StandardText listCharacter = new StandardText(this, "list character " + index);
            // A StandardText gets a new cache entry key+index joining each language's text, a
            // space and the list character, which already starts with a space; so key title with
            // index 1 creates title+1. Any other text is combined through MultilingualText.Add.
            if (text is StandardText)
            {
                string[] strs = new string[SupportedLanguages.Length];
                for (int i = 0; i < strs.Length; i++)
                    strs[i] = StringsCache[((StandardText)text).Key][i] + " " + StringsCache["list character " + index][i];
                StringsCache[((StandardText)text).Key + '+' + index] = strs;
                return new StandardText(this, ((StandardText)text).Key + '+' + index);
            }
            return MultilingualText.Add(text, listCharacter);
        }

        /// <summary>
        /// The text type follows how many strings the key holds: none gives an empty text, one is
        /// parsed, two become a two-string text, and more become a StandardText that looks the key
        /// up per language. A missing key makes the dictionary indexer throw.
        /// </summary>
        public MultilingualText GetDXText(string key)
        {
            if (StringsCache == null) MakeStringsCache();
            string[] strs = StringsCache[key];
            if (strs.Length == 0) return MultilingualText.Empty(this);
            if (strs.Length == 1) return MultilingualText.Parse(this, strs[0]);
            if (strs.Length == 2) return new MultilingualText(this, strs[0], strs[1]);
            return new StandardText(this, key);
        }
        /// <summary>
        /// Builds every cache entry as an array aligned with SupportedLanguages. Each line key=a;b
        /// of default.plf supplies the first entries, split at ';'. Each language from index 2 on
        /// adds its own value from &lt;Filename&gt;.plf, or an empty string when that file lacks
        /// the key. Text after // is treated as a comment and blank lines are skipped. The finished
        /// dictionary is swapped in at the end, so readers never see a half-filled cache.
        /// </summary>
        private void MakeStringsCache()
        {
            Dictionary<string, string[]> actualCache = new Dictionary<string, string[]>();

            List<Language> languages = new List<Language>();

            //read suppported languages
            foreach (var line in File.ReadAllLines(Path.Combine("languages", "SupportedLanguages.plf")))
            {
                // Each SupportedLanguages.plf line is Filename,DisplayText,IsRTL; a line with
                // fewer fields or a non-boolean third field throws.
                string[] dat = line.Split(',');
                Language l = new Language() { Filename = dat[0], DisplayText = dat[1], IsRTL = bool.Parse(dat[2]) };
                languages.Add(l);
            }

            SupportedLanguages = languages.ToArray();

            // Falls back to the first listed language so SelectedLanguage is never null after
            // loading; the constructor then matches the saved name.
            if (SelectedLanguage == null)
            {
                SelectedLanguage = SupportedLanguages[0];
            }

            //=== load strings ===
            var defaultLanguage = File.ReadAllLines(Path.Combine("languages", "default.plf")).ToList();
            var lconverts = new Dictionary<Language, Dictionary<string, string>>();
            foreach (var line in defaultLanguage)
            {
                //make sure it is not a comment, trim the comment
                string l = (line);
                if (l.Contains("//")) l = l.Substring(0, l.IndexOf("//")).Trim();
                if (l == "") continue;
                string key = l.Split('=')[0];
                for (int i = 2 /* Ignore English Strings, we already have them*/; i < SupportedLanguages.Length; i++)
                {
                    if (!lconverts.ContainsKey(SupportedLanguages[i]))
                        lconverts[SupportedLanguages[i]] = new Dictionary<string, string>();
                    lconverts[SupportedLanguages[i]][key] = "";
                }
            }
            foreach (var pair in lconverts)
            {
                Language currL = pair.Key;
                var keyValues = pair.Value;

                var StringsLocalized = File.ReadAllLines(Path.Combine("languages", currL.Filename + ".plf")).ToList();
                foreach (var st in StringsLocalized)
                {
                    string l = (st);
                    if (l.Contains("//")) l = l.Substring(0, l.IndexOf("//")).Trim();
                    if (l == "") continue;
                    string key = l.Split('=')[0];
                    string val = l.Split('=')[1];
                    keyValues[key] = val;
                }
            }

            foreach (var line in defaultLanguage)
            {
                string l = (line);
                if (l.Contains("//")) l = l.Substring(0, l.IndexOf("//")).Trim();
                if (l == "") continue;
                string key = l.Split('=')[0];
                var sarray = l.Split('=')[1].Split(';').ToList();
                for (int i = 2 /* Ignore English Strings, we already have them*/; i < SupportedLanguages.Length; i++)
                    sarray.Add(lconverts[SupportedLanguages[i]][key]);
                actualCache[key] = sarray.ToArray();
            }
            StringsCache = actualCache;
        }
        /// <summary>
        /// Reads visuals/&lt;name&gt;/colors.plf, one key=value per non-blank line. Comma values
        /// list A,R,G,B or R,G,B: 128,255,0,0 reverses to 0,0,255,128, giving alpha 128 and red
        /// 255. Hex values may start with 0x or # and are read from the right: #80FF0000 gives
        /// alpha 0x80 and red 0xFF, while six digits keep alpha at 255.
        /// </summary>
        private static Dictionary<string, Color> MakeColorCache(string name)
        {
            Dictionary<string, Color> c = new Dictionary<string, Color>();

            foreach (var pair in File.ReadAllLines(Path.Combine("visuals", name, "colors.plf"))
                .Select((l) => l.Trim() == "" ? null : l.Split('=')))
            {
                if (pair == null) continue;
                string key = pair[0].Trim();
                string val = pair[1].Trim();

                int A = 255;
                int R = 0; int G = 0; int B = 0;
                val = val.ToLower();
                if (val.Contains(","))
                {
                    var ints = val.Split(',').Reverse().Select((p) => int.Parse(p)).ToArray();
                    if (ints.Length == 4) A = ints[3];
                    R = ints[2]; G = ints[1]; B = ints[0];
                }
                else
                {
                    val = val.Replace("0x", "").Replace("#", "");
                    if (val.Length >= 8) A = int.Parse(val.Substring(val.Length - 8, 2), System.Globalization.NumberStyles.HexNumber);
                    R = int.Parse(val.Substring(val.Length - 6, 2), System.Globalization.NumberStyles.HexNumber);
                    G = int.Parse(val.Substring(val.Length - 4, 2), System.Globalization.NumberStyles.HexNumber);
                    B = int.Parse(val.Substring(val.Length - 2, 2), System.Globalization.NumberStyles.HexNumber);
                }

                c[key] = Color.FromArgb(A, R, G, B);
            }

            return c;
        }
        /// <summary>
        /// Looks in the current theme first, then default; an id absent from both, or a current
        /// theme without a color table, makes the dictionary indexer throw KeyNotFoundException.
        /// </summary>
        public Color GetColor(string id)
        {
            if (ColorCache[currentVisualsTheme].ContainsKey(id)) return ColorCache[currentVisualsTheme][id];
            else return ColorCache["default"][id];

        }

        /// <summary>
        /// Marks the file or directory for deletion on the next application startup
        /// <param name="paths">each path is checked separeted</param>
        /// </summary>
        public void MarkForDeletion(params string[] paths)
        {
            // Appends the paths, one per line, to the to remove.plf list in the data root for
            // CleanUpUpdateFiles to act on; a write failure is ignored.
            if (paths == null) return;
            if (paths.Length == 0) return;
            try
            {
                File.AppendAllLines(Path.Combine(GetDataLocationRoot(), "to remove.plf"), paths);
                foreach (string path in paths) EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Marked for deletion: " + path);
            }
            catch
            {
            }

        }
        /// <summary>
        /// Deletes each listed file, or folder with its contents, and then the list itself; paths
        /// already gone are skipped. An exception stops the pass and leaves the list in place, so
        /// the remaining entries are retried on a later call.
        /// </summary>
        public void CleanUpUpdateFiles()
        {
            if (File.Exists(Path.Combine(GetDataLocationRoot(), "to remove.plf")))
            {
                try
                {
                    foreach (var file in File.ReadAllLines(Path.Combine(GetDataLocationRoot(), "to remove.plf")))
                    {
                        if (File.Exists(file))
                        {
                            File.Delete(file);
                            EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "File deleted: " + file);
                        }

                        if (Directory.Exists(file))
                        {
                            Directory.Delete(file, true);
                            EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Directory: " + file);
                        }
                    }
                    File.Delete(Path.Combine(GetDataLocationRoot(), "to remove.plf"));
                }
                catch
                {
                }
            }
        }

        internal void UpdateSplashScreens()
        {
            UpdateCommunityDataDirectory("SplashScreens", "get splash names", "get splash data");
        }
        internal void UpdateTemplates()
        {
            UpdateCommunityDataDirectory("CommunityTemplates", "get template ids", "get template data");
        }

        /// <summary>
        /// Syncs a folder under the data root with the server. nameCommand returns
        /// newline-separated names, and each missing file is fetched with dataCommand plus a space
        /// and the name; zips are also extracted into a folder named after them. An empty answer,
        /// from a failed exchange, or the answer no changes nothing. Unlisted png files and folders
        /// are only marked for deletion, while unlisted zips are deleted at once. With a.png and
        /// b.zip listed, a.png, b.zip and folder b are kept.
        /// </summary>
        private void UpdateCommunityDataDirectory(string dir, string nameCommand, string dataCommand)
        {
            string dataLocation = Path.Combine(GetDataLocationRoot(), dir);
            ConfirmDirectoryExists(dataLocation);
            string resp = GetResponseFromCommunityServer(nameCommand, silent: true);

            if (String.IsNullOrEmpty(resp)) return;
            if (resp == "no") return;

            string[] serverSplashNames = resp.Split(new char[] { '\n' },
                    StringSplitOptions.RemoveEmptyEntries);


            foreach (var sp in serverSplashNames)
            {
                // Names that would resolve outside dataLocation, such as ..\x, are skipped before
                // anything is fetched or written.
                if (!IsInsideDirectory(dataLocation, Path.Combine(dataLocation, sp))) continue;
                if (!File.Exists(Path.Combine(dataLocation, sp)))
                {
                    byte[] spData = GetDataFromCommunityServer(dataCommand + " " + sp, silent: true);
                    if (spData == null) continue;
                    File.WriteAllBytes(Path.Combine(dataLocation, sp), spData);
                    if (Path.GetExtension(sp).ToLower() == ".zip")
                    {
                        string zipLocation = Path.Combine(dataLocation, sp);
                        string extractLocation = Path.Combine(dataLocation, Path.GetFileNameWithoutExtension(sp));
                        System.IO.Compression.ZipFile.ExtractToDirectory(zipLocation, extractLocation);
                    }
                }
            }

            foreach (var currFile in Directory.GetFiles(dataLocation, "*.png"))
            {
                // Matching against the server list ignores case because both sides are lowered.
                if (!serverSplashNames.Select((sp) => sp.ToLower()).ToList().Contains(Path.GetFileName(currFile).ToLower()))
                {
                    MarkForDeletion(currFile);
                }
            }

            foreach (var currFile in Directory.GetFiles(dataLocation, "*.zip"))
            {
                if (!serverSplashNames.Select((sp) => sp.ToLower()).ToList().Contains(Path.GetFileName(currFile).ToLower()))
                {
                    File.Delete(currFile);
                }
            }

            foreach (var currDir in Directory.GetDirectories(dataLocation))
            {
                // A folder is kept when its name plus .zip is listed, pairing each extracted
                // folder with its archive.
                if (!serverSplashNames.Select((sp) => sp.ToLower()).ToList().Contains(Path.GetFileName(currDir + ".zip").ToLower()))
                {
                    MarkForDeletion(currDir);
                }
            }
        }

        /// <summary>
        /// Both paths are made absolute and the base gets a trailing separator, so base C:\data
        /// accepts C:\data\a.png but not C:\data2\a.png; the comparison ignores case.
        /// </summary>
        private static bool IsInsideDirectory(string baseDir, string path)
        {
            string basePath = Path.GetFullPath(baseDir);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString())) basePath += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        public void AddUserAction(PhysLoggerAction action)
        {
            SessionActions.Add(action);
        }
        /// <summary>
        /// Stores the strings cache under a shared resources node: one node per key, holding a key
        /// argument and a numbered argument for each language string. Numbering starts at 1,
        /// because key is already in Args when the first count is taken.
        /// </summary>
        internal void SaveStateData(DataSaver ds)
        {
            DataSaver sh = new DataSaver("shared resources");
            DataSaver s_cache = new DataSaver("strings cache");
            foreach (var pair in StringsCache)
            {
                DataSaver dd = new DataSaver(pair.Key);
                dd.Args["key"] = pair.Key;
                foreach (var str in pair.Value)
                {
                    dd.Args[dd.Args.Count.ToString()] = str;
                }

                s_cache.Nodes.Add(dd);
            }
            sh.Nodes.Add(s_cache);

            ds.Nodes.Add(sh);
            
        }
        /// <summary>
        /// Restores the entries written by SaveStateData into StringsCache, overwriting matching
        /// keys and keeping the rest; the strings are taken in the order Args enumerates them, with
        /// key skipped.
        /// </summary>
        internal void ResumeSessionData(DataSaver session)
        {
            DataSaver sh = session.FindNode("shared resources");
            DataSaver s_cache = sh.FindNode("strings cache");
            foreach (DataSaver str in s_cache.Nodes)
            {
                string key = str.Args["key"];
                List<string> strs = new List<string>();
                foreach (var item in str.Args)
                {
                    if (item.Key == "key") continue;
                    strs.Add(item.Value);
                }
                StringsCache[key] = strs.ToArray();
            }
        }

        /// <summary>
        /// Returns at once when sounds are off or the key is null or empty, logging the latter. An
        /// uncached key is looked up as a .wav file under root, and cached once opened; a key that
        /// is not found is logged and dropped. A non-null owner blocks further calls for that same
        /// owner while Rewind and Play run.
        /// </summary>
        public void PlayAudioAsync(object owner, string key, string root = null)
        {
            if (!SoundsEnabled) return;
            if (string.IsNullOrEmpty(key))
            {
                EventLogs.LogEvent(EventLogs.LogType.Exception, tag, "audio key invalid: " + (key is null ? "null" : "empty"));
                return;
            }
            if (root is null) root = "sounds";
            key = key.ToLower();
            OpenALAudioContext.WaveAudioSource aud = null;
            if (!SoundsCache.ContainsKey(key))
            {
                if (Directory.Exists(Path.Combine(root, currentSoundsTheme, key + ".wav"))) SoundsCache[key] = audContext.Open(Path.Combine(root, currentSoundsTheme, key + ".wav"));
                else if (File.Exists(Path.Combine(root, "default", key + ".wav"))) SoundsCache[key] = audContext.Open(Path.Combine(root, "default", key + ".wav"));
                else if (File.Exists(Path.Combine(root, key + ".wav"))) SoundsCache[key] = audContext.Open(Path.Combine(root, key + ".wav"));
                else
                {
                    EventLogs.LogEvent(EventLogs.LogType.Exception, tag, "Audio file not found. Make sure it is being copied to output: " + key);
                    return;
                }
            }
            if (!SoundsCache.ContainsKey(key))
            {
                EventLogs.LogEvent(EventLogs.LogType.Exception, tag, "Audio not cached. Make sure it is being copied to output: " + key);
            }

            aud = SoundsCache[key];
            if (!SoundsCache.ContainsKey(key))
            {
                try
                {
                    SoundsCache[key] = audContext.Open(Path.Combine("sounds", key + ".wav"));
                }
                catch
                {
                    EventLogs.LogEvent(EventLogs.LogType.Exception, tag, "Audio file not found: " + key);
                    return;
                }
            }

            try
            {
                if (owner != null)
                {
                    // Owners are found with List.Contains, which compares by Equals.
                    if (soundEventOwners.Contains(owner)) return;
                    else soundEventOwners.Add(owner);
                }
                aud.Rewind();
                aud.Play();
                soundEventOwners.Remove(owner);
            }
            catch
            {
                EventLogs.LogEvent(EventLogs.LogType.Exception, tag, "Audio could not be played: key = " + key);
            }
        }
        public bool SoundsEnabled { get; set; } = true;
        List<object> soundEventOwners = new List<object>();
        long objectIDSeed = 0;
        /// <summary>
        /// Post-increment, so the first call returns 0 and each later call returns one more.
        /// </summary>
        public long GetNewObjectIDSeed() => objectIDSeed++;
        /// <summary>
        /// Tracks animations
        /// </summary>
        public class Animation
        {
            /// <summary>
            /// Total number of steps permitted for the animation. e.g. If the animation is 50 steps
            /// in order to complete a mix of 50% towards the target state, the current step 25 must
            /// be reached. if the mix type is linear, 30% mix is permitted at 15 steps.
            /// </summary>
            public int Steps { get; set; } = -1;
            /// <summary>
            /// The control which is to be formatted visually
            /// </summary>
            public DXControl Link { get; set; }
            /// <summary>
            /// The state to shift towards
            /// </summary>
            public VisualState Target { get; set; }
            /// <summary>
            /// The starting state at which the animation began
            /// Despite the name, this state might have been changed since the start of the animation.
            /// Use the StartBackup instead.
            /// </summary>
            public VisualState Start { get; set; }
            /// <summary>
            /// The controller class of the state
            /// </summary>
            public VisualStateCollection Collection { get; set; }
            /// <summary>
            /// The time taken in total for the animations in milliseconds
            /// </summary>
            public int Duration { get; set; }

            /// <summary>
            /// The type of conversion method used when the animation is being executed
            /// </summary>
            public VisualState.MixType MixType { get; set; }

            /// <summary>
            /// The position of the animation for the current shift
            /// </summary>
            public int CurrentStep { get; set; }
            /// <summary>
            /// Backup for the original animation start to use in place of Start
            /// </summary>
            public VisualState StartBackup { get; internal set; }
            /// <summary>
            /// The time of the current timer
            /// </summary>
            public int SetTickPeriod { get; internal set; }
            /// <summary>
            /// Set whenever the tick adds steps; the next step count is measured from this moment.
            /// </summary>
            public DateTime LastStepIncrementAt { get; internal set; }
            public event EventHandler OnRefreshRequested;
            public void NotifyRefreshed()
            {
                OnRefreshRequested?.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// Static logging and diagnostics. LogEvent queues entries for a background writer that
        /// appends them to the session log. The Generate methods write control maps, diagnostics
        /// and crash reports into the directories the SharedResources constructor sets, and
        /// ZipTheFiles bundles the newest of these for feedback.
        /// </summary>
        public class EventLogs
        {
            private class LogListEntry
            {
                public LogType LogType { get; set; }
                public string Tag { get; set; }
                public string LogInfo { get; set; }
            }
            /// <summary>
            /// Gets a list of the recorded asynchronous logs to present to the user
            /// </summary>
            public static List<string> LogListForDisplay { get; private set; } = new List<string>();
            /// <summary>
            /// Created by the first LogEvent call and kept for the rest of the process.
            /// </summary>
            private static Thread AsyncLogger = null;
            /// <summary>
            /// Thread-safe queue between LogEvent callers and the single writer thread.
            /// </summary>
            private static System.Collections.Concurrent.BlockingCollection<LogListEntry> AsyncLogList = new System.Collections.Concurrent.BlockingCollection<LogListEntry>();
            public enum LogType
            {
                AppEvent, Exception, Exception_Handled, Debug
            }
            /// <summary>
            /// Prefix of every file name written here, set by the SharedResources constructor.
            /// </summary>
            public static string SessionName;
            public static string GeneralLogsDirectory;
            public static string CrashReportsDirectory;
            public static string ControlMapsDirectory;
            public static string DiagnosticsLogsDirectory;
            /// <summary>
            /// ControlMap logs the hierarchy of the visible controls of each form with their positions
            /// </summary>
            public static void GenerateControlMap(List<IMultiDXForms> forms)
            {
                // Each form becomes a node of the map and each visible control a child node with
                // its x and y; forms whose AsDxForm gives null are skipped. The file is named
                // after the session, so each call rewrites it.
                DataSaver root = new DataSaver("Control Map");
                foreach (var form in forms)
                {
                    if (form.AsDxForm() == null) continue;
                    DataSaver ds = new DataSaver(form.AsDxForm().Name);
                    root.Nodes.Add(ds);
                    _MapControls(form.AsDxForm().DXControls, ds);
                }
                if (!Directory.Exists(ControlMapsDirectory)) Directory.CreateDirectory(ControlMapsDirectory);
                root.Save(Path.Combine(ControlMapsDirectory, SessionName + " map.plf"));
            }
            /// <summary>
            /// Each element writes its own data into ds, then every inner element gets a child node
            /// named by its ToString, recursively.
            /// </summary>
            private static void ExtractDiagnosticData(IDiagnosable dx, DataSaver ds)
            {
                dx.WriteDiagnosticData(ds);
                foreach (IDiagnosable ix in dx.GetInnerElements)
                {
                    DataSaver ds2 = new DataSaver(ix.ToString());
                    ExtractDiagnosticData(ix, ds2);
                    ds.Nodes.Add(ds2);
                }
            }
            /// <summary>
            /// Diagnostics logs the values of the controls (like sliders). Each control
            /// writes its own data
            /// </summary>
            public static void GenerateDiagnostics(List<IMultiDXForms> forms)
            {
                DataSaver root = new DataSaver("diagnostics");

                foreach (var form in forms)
                {
                    if (form.AsDxForm() == null) continue;
                    DataSaver ds = new DataSaver(form.AsDxForm().Name);
                    root.Nodes.Add(ds);
                    ExtractDiagnosticData(form.AsDxForm(), ds);
                }
                if (!Directory.Exists(DiagnosticsLogsDirectory)) Directory.CreateDirectory(DiagnosticsLogsDirectory);
                root.Save(Path.Combine(DiagnosticsLogsDirectory, SessionName + " diagnostics.plf"));
            }
            private static void _MapControls(List<DXControl> list, DataSaver ds)
            {
                if (list == null) return;
                foreach (var c in list)
                {
                    // A hidden control is left out together with all of its children, even visible
                    // ones.
                    if (c.IsVisible())
                    {
                        DataSaver cDS = new DataSaver(c.Name);
                        cDS.Args["x"] = c.CurrentVisualState.Left.ToString();
                        cDS.Args["y"] = c.CurrentVisualState.Top.ToString();
                        ds.Nodes.Add(cDS);
                        _MapControls(c.DXControls, cDS);
                    }
                }
            }
            /// <summary>
            /// Collects the five newest general logs and the newest crash report, control map and
            /// diagnostics file, plus extraFile when it is not empty. These are copied with a
            /// userinfo.txt of name, email and description into a tempzip folder beside the logs
            /// folder, which is zipped to crash.zip next to it. Returns the zip path. A copy
            /// throwing IOException, such as a name already copied, is skipped, and an empty crash,
            /// map or diagnostics folder makes First throw.
            /// </summary>
            public static string ZipTheFiles(string uname, string email, string description, string extraFile)
            {
                // The old temp folder and zip go first, because ZipFile.CreateFromDirectory throws
                // when the destination zip already exists.
                RemoveTempFiles();
                var files = new DirectoryInfo(GeneralLogsDirectory).GetFiles().OrderByDescending(f => f.LastWriteTime);

                List<string> strs = new List<string>();
                int c = 0;
                foreach (var f in files) { if (c++ < 5) strs.Add(f.FullName); else break; }
                strs.Add(new DirectoryInfo(CrashReportsDirectory).GetFiles().OrderByDescending(f => f.LastWriteTime).First().FullName);
                strs.Add(new DirectoryInfo(ControlMapsDirectory).GetFiles().OrderByDescending(f => f.LastWriteTime).First().FullName);
                strs.Add(new DirectoryInfo(DiagnosticsLogsDirectory).GetFiles().OrderByDescending(f => f.LastWriteTime).First().FullName);
                if (extraFile != "") strs.Add(extraFile);
                string b = GeneralLogsDirectory + "\\" + ".." + "\\" + "tempzip";
                Directory.CreateDirectory(b);
                foreach (string str in strs)
                {
                    try
                    {
                        File.Copy(str, b + "\\" + str.Split('\\').Last());
                    }
                    catch (IOException) { }
                }
                string temp = "";
                temp += "Name: " + uname + "\r\n";
                temp += "Email: " + email + "\r\n";
                temp += "Description: " + description + "\r\n";
                File.WriteAllText(b + "\\" + "userinfo.txt", temp);
                ZipFile.CreateFromDirectory(b, b + "\\" + ".." + "\\" + "crash.zip");
                return b + "\\" + ".." + "\\" + "crash.zip";
            }
            private static void RemoveTempFiles()
            {
                try
                {
                    File.Delete(GeneralLogsDirectory + "\\" + ".." + "\\" + "crash.zip");
                    Directory.Delete(GeneralLogsDirectory + "\\" + ".." + "\\" + "tempzip", true);
                }
                catch
                {
                }
            }
            /// <summary>
            /// One crash file per session: each call replaces it with a header line followed by ex.
            /// </summary>
            public static void GenerateCrashReport(String ex)
            {
                string crashLocation = CrashReportsDirectory;
                if (!Directory.Exists(crashLocation)) Directory.CreateDirectory(crashLocation);
                string path = Path.Combine(crashLocation, SessionName + " crash.plf");
                File.WriteAllText(path, "[CRASH LOG]\n");
                File.AppendAllText(path, ex);
            }
            /// <summary>
            /// Builds one bracketed line: the time as yy.MM.HH.mm.ss plus zero-padded milliseconds,
            /// then the type, tag and text, ending in a line break. obj, when given, must be a
            /// DateTime and replaces the current time; any other type makes the cast throw.
            /// </summary>
            private static string formatString(LogType logType, string tag, string logInfo, object obj = null)
            {
                string str = "";
                if (obj == null) str = "[" + DateTime.Now.ToString("yy.MM.HH.mm.ss.") + DateTime.Now.Millisecond.ToString().PadLeft(3, '0') + "]";
                else str = "[" + ((DateTime)obj).ToString("yy.MM.HH.mm.ss.") + ((DateTime)obj).Millisecond.ToString().PadLeft(3, '0') + "]";
                str += " [" + logType.ToString() + "]";
                str += " [" + tag + "]";
                str += " [" + logInfo + "]";
                str += "\n";
                return str;
            }
            /// <summary>
            /// Appends one entry to the session log, writing an APP LOG header with the start time
            /// from ZennoZo_Test.Program_DNC when the file is new. Pending system resource entries
            /// from Program_DNC are written first, then cleared. Every line is also added to
            /// LogListForDisplay. All exceptions are swallowed, so logging never interrupts the
            /// caller.
            /// </summary>
            public static void LogEventBlocking(LogType logType, string tag, String logInfo)
            {
                try
                {
                    if (!Directory.Exists(GeneralLogsDirectory)) Directory.CreateDirectory(GeneralLogsDirectory);
                    string path = Path.Combine(GeneralLogsDirectory, SessionName + " log.plf");
                    if (!File.Exists(path)) File.AppendAllText(path, "[APP LOG]\n" + formatString(LogType.AppEvent, "App Started", "Application started running", ZennoZo_Test.Program_DNC.startTime));

                    if (ZennoZo_Test.Program_DNC.SystemResourcesLogEntries.Count > 0)
                    {
                        try
                        {
                            foreach (var item in ZennoZo_Test.Program_DNC.SystemResourcesLogEntries)
                            {
                                File.AppendAllText(path, formatString(LogType.AppEvent, "SystemResources", item));
                                LogListForDisplay.Add(item);
                            }
                            ZennoZo_Test.Program_DNC.SystemResourcesLogEntries.Clear();
                        }
                        catch
                        {
                        }
                    }
                    string fstr = formatString(logType, tag, logInfo);
                    File.AppendAllText(path, fstr);
                    LogListForDisplay.Add(fstr);
                }
                catch
                {
                }
            }
            /// <summary>
            /// Only queues the entry. The first call also starts a background thread, which polls
            /// every 100 ms while the queue is empty and writes entries one at a time through
            /// LogEventBlocking, in arrival order. Being a background thread, it does not keep the
            /// process alive.
            /// </summary>
            public static void LogEvent(LogType logType, string tag, String logInfo)
            {
                AsyncLogList.Add(new LogListEntry()
                {
                    LogType = logType,
                    Tag = tag,
                    LogInfo = logInfo
                });
                if (AsyncLogger is null)
                {
                    AsyncLogger = new Thread(() =>
                    {
                        while (true)
                        {
                            try
                            {
                                while (!(AsyncLogList.Count > 0)) Thread.Sleep(100);
                                var entry = AsyncLogList.Take();
                                LogEventBlocking(entry.LogType, entry.Tag, entry.LogInfo);
                            }
                            catch (ThreadInterruptedException)
                            {
                                return;
                            }
                        }
                    })
                    { IsBackground = true };
                    AsyncLogger.Start();
                }
            }
        }
    }
}
