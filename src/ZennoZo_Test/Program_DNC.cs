/*
 * Starts the desktop application. Main reads hardware figures on a background thread and stops
 * other processes with the same name once the user agrees. It then builds the main form and, while
 * an update thread and a folder-hiding thread run, fades a randomly chosen splash image in and
 * out. After that it shows the form on its own thread and blocks in Run until RunningForms is
 * empty. RunningForms is shared three ways: showForm adds each form, each form's thread removes
 * it, and HandleFatalException closes and clears it. The exception handlers attached in Main route
 * fatal errors to HandleFatalException, which writes reports and hands over to a crash program.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using JalnoNor;
using JalnoNor.Controls;
using JalnoNor.Forms;
using JalnoNor.Graphics;
using JalnoNor.Wizard;

using static JalnoNor.SharedResources;

namespace ZennoZo_Test
{
    /// <summary>
    /// Only Main creates an instance, after the splash folder is prepared. The instance owns the
    /// exception handlers and the list of shown forms.
    /// </summary>
    public class Program_DNC : IDiagnosable
    {

        /// <summary>
        /// Forms whose display thread is still running. Run returns only when this reaches zero, so
        /// a form left in the list keeps Main waiting.
        /// </summary>
        List<IMultiDXForms> RunningForms = new List<IMultiDXForms>();

        /// <summary>
        /// Set on every first-chance exception, including ones caught later, so it holds the most
        /// recently thrown exception rather than only fatal ones.
        /// </summary>
        private Exception LastException;

        /// <summary>
        /// Snapshot array of the running forms that implement IDiagnosable; forms that don't
        /// implement it are left out.
        /// </summary>
        public IDiagnosable[] GetInnerElements => RunningForms.FindAll(f => f is IDiagnosable).Select(f => (IDiagnosable) f).ToArray();

        /// <summary>
        /// Filled by the startup metrics thread, so entries appear only after that thread has read
        /// the metrics. The list stays empty if the thread fails before its first Add.
        /// </summary>
        public static List<string> SystemResourcesLogEntries = new List<string>();

        public static DateTime startTime;
        /// <summary>
        /// Source name passed with every event this class logs.
        /// </summary>
        static string tag = "program";

        public static void Main(string[] args)
        {
            startTime = DateTime.Now;

            // Hardware figures are read off the main thread, so slow wmic, bash or file reads in
            // SystemMetricsClient don't hold up the prompt and splash. Any failure is only printed
            // to the console.
            var t = new Thread(() =>
            {
                try
                {
                    
                    SystemMetricsClient client = new SystemMetricsClient();
                    SystemMetrics metrics = client.GetMetrics();

                    EventLogs.LogEvent(EventLogs.LogType.AppEvent, tag, "Startup health monitor thread started");
                    SystemResourcesLogEntries.Add("System: " + (metrics.IsUnix ? "Unix" : "Windows"));
                    SystemResourcesLogEntries.Add("Total TAM: " + metrics.TotalRAM);
                    SystemResourcesLogEntries.Add("Ram Available: " + metrics.FreeRAM);
                    SystemResourcesLogEntries.Add("CPU Name: " + metrics.CPUModelName);
                    SystemResourcesLogEntries.Add("CPU Frequency: " + metrics.CPUMHz);
                    SystemResourcesLogEntries.Add("CPU Family: " + metrics.CpuFamily);
                    SystemResourcesLogEntries.Add("CPU Vendor: " + metrics.VendorId);
                    SystemResourcesLogEntries.Add("CPU Cores: " + metrics.CPUCores);
                    // The install drive is matched by first character: a current directory of
                    // C:\App gives 'C', which matches the drive named C:\. The free space is
                    // divided by 1024 three times in integer arithmetic, so 53,687,091,200 bytes
                    // gives 50 GB and any part below 1 GB is dropped.
                    char rootDrive = Directory.GetCurrentDirectory()[0];
                    DriveInfo[] allDrives = DriveInfo.GetDrives();
                    foreach (DriveInfo d in allDrives)
                    {
                        if (d.Name[0] == rootDrive)
                            SystemResourcesLogEntries.Add("Free Space in install drive: " + (d.AvailableFreeSpace / 1024 / 1024 / 1024) + " GB");
                    }

                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            });
            t.Start();

            
            try
            {
                // A refusal by the user, or instances that survive killing, ends Main here before
                // any form, watchdog or further thread is created.
                if (!KillSimilarTasks(true))
                {
                    EventLogs.LogEvent(EventLogs.LogType.AppEvent, tag, "Couldn't kill similar tasks");
                    return;
                }

                MainForm form = new MainForm((SharedResources)null, false);

                EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Form object created");

                SharedResources.BeginWatchDog(5000);

                // Splash screens and templates are updated on this thread while the splash folder
                // below is listed and shown.
                var checkUpdates = new Thread(() => CheckForUpdates(form.SharedResources));
                checkUpdates.Start();

                string path = Path.Combine(form.SharedResources.GetDataLocationRoot(), "SplashScreens");
                form.SharedResources.CleanUpUpdateFiles();

                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                    EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Splash directory created");
                }

                // The default image is copied from the visuals folder under the current directory,
                // overwriting any earlier copy. This guarantees at least one PNG, so the random
                // pick below never gets an empty list. If the copy fails, the exception ends
                // Main's try block.
                File.Copy(Path.Combine("visuals", "DefaultSplash.png"), Path.Combine(path, "DefaultSplash.png"), true);
                List<string> list = Directory.GetFiles(path, "*.png").ToList();
                // With more PNGs than the default, the default is dropped so only the others are
                // candidates. For example, DefaultSplash.png and A.png leave just A.png, while
                // DefaultSplash.png alone stays. The name test is case-insensitive.
                if (list.Count > 1)//remove default
                    list.RemoveAll(ff => ff.ToLower().EndsWith("defaultsplash.png"));//remove default in greater count
                // Subdirectory paths of the splash folder are also passed to DXImage.FromFile and
                // join the same random pick.
                List<string> availableTemplates = Directory.GetDirectories(path).ToList();

                List<DXImage> allImages = new List<DXImage>();

                foreach (string item in list)
                    allImages.Add(DXImage.FromFile(item));
                foreach(string item in availableTemplates)
                    allImages.Add(DXImage.FromFile(item));


                // Random.Next excludes its upper bound, so with three images the index is 0, 1 or
                // 2.
                DXImage rand = allImages[new Random().Next(0, allImages.Count)];
                ZennoZo.DNCPort.GLFWSplash splash = ZennoZo.DNCPort.GLFWSplash.CreateWindow(rand);

                DXImagePanel panel = new DXImagePanel();

                var hideDirsThread = new Thread(() =>
                {
                    try
                    {
                        // All eight folders share one try block, so the first that fails, for
                        // example because it doesn't exist, leaves the later ones unhidden. Every
                        // error is discarded.
                        new DirectoryInfo(Path.Combine(form.SharedResources.GetDataLocationRoot(), "quantities")).Attributes = FileAttributes.Hidden;
                        new DirectoryInfo(Path.Combine(form.SharedResources.GetDataLocationRoot(), "Temp")).Attributes = FileAttributes.Hidden;
                        new DirectoryInfo(Path.Combine(form.SharedResources.GetDataLocationRoot(), "Sessions")).Attributes = FileAttributes.Hidden;
                        new DirectoryInfo(Path.Combine(form.SharedResources.GetDataLocationRoot(), "Settings")).Attributes = FileAttributes.Hidden;
                        new DirectoryInfo(Path.Combine(form.SharedResources.GetDataLocationRoot(), "SplashScreens")).Attributes = FileAttributes.Hidden;
                        new DirectoryInfo(Path.Combine(form.SharedResources.GetDataLocationRoot(), "CommunityTemplates")).Attributes = FileAttributes.Hidden;
                        new DirectoryInfo(Path.Combine(form.SharedResources.GetDataLocationRoot(), "LocalTemplates")).Attributes = FileAttributes.Hidden;
                        new DirectoryInfo(Path.Combine(form.SharedResources.GetDataLocationRoot(), "Feedback")).Attributes = FileAttributes.Hidden;
                    }
                    catch
                    {
                    }
                });
                hideDirsThread.Start();


                Program_DNC program = new Program_DNC();

                // Handlers are attached only here, so exceptions thrown earlier in Main reach
                // Main's own catch and never HandleFatalException.
                AppDomain.CurrentDomain.FirstChanceException += program.CurrentDomain_FirstChanceException;
                AppDomain.CurrentDomain.UnhandledException += program.CurrentDomain_UnhandledException;

                Thread.Sleep(100);//ugly fix for the drag problem
                // Fades in over 15 steps of 0.07 (0, 0.07 … 0.98, about 450 ms) and holds for 3 s.
                // It then fades out from 1 down to about 0.02, blocking the main thread for
                // roughly 4 s in all.
                for (float i = 0; i < 1; i += 0.07f)
                {
                    splash.Opacity = i;
                    Thread.Sleep(30);
                }
                Thread.Sleep(3000);
                for (float i = 1; i >= 0; i -= 0.07f)
                {
                    splash.Opacity = i;
                    Thread.Sleep(30);
                }
                splash.Close();


                EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Starting main form");

                // showForm gives the form its own thread. Run then keeps the main thread waiting
                // until every shown form has finished, and only then is the watchdog stopped.
                program.showForm(form);
                program.Run();
                SharedResources.StopWatchDog();

                EventLogs.LogEvent(EventLogs.LogType.AppEvent, tag, "ApplicationExiting");
            }
            catch (Exception e) { Console.WriteLine(e.ToString()); }
            // Runs whether the try block completed or an exception was caught and printed.
            EventLogs.LogEvent(EventLogs.LogType.AppEvent, tag, "ApplicationExiting");
        }


        /// <summary>
        /// Polls every 500 ms. The count drops as form threads remove themselves, or drops to zero
        /// at once when HandleFatalException clears the list. DebuggerStepThrough makes the
        /// debugger step over this loop.
        /// </summary>
        [DebuggerStepThrough]
        private void Run()
        {
            while (RunningForms.Count > 0) Thread.Sleep(500);
        }

        /// <summary>
        /// Splash screens are updated before templates, and a failure in the first skips the
        /// second. Every exception is logged as handled, and none leaves the thread.
        /// </summary>
        private static void CheckForUpdates(SharedResources themedResources)
        {
            EventLogs.LogEvent(EventLogs.LogType.AppEvent, tag, "Update check started");
            try
            {
                themedResources.UpdateSplashScreens();
                themedResources.UpdateTemplates();
                EventLogs.LogEvent(EventLogs.LogType.AppEvent, tag, "Update check ended");
            }
            catch
            {
                EventLogs.LogEvent(EventLogs.LogType.Exception_Handled, tag, "Update check failed");
            }
        }

        /// <summary>
        /// If there are multiple instances of the caller's task are running, it tries to close all but the current one
        /// </summary>
        /// <param name="askFirst">asks for the user's confirmation</param>
        /// <returns>True if there were no other tasks running or the user's permission was obtained and other tasks were closed
        ///         False if there were other tasks and the user refused to close them</returns>
        public static bool KillSimilarTasks(bool askFirst)
        {
            if (askFirst)
            {
                if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)//this is not going to work with .net core, as the component we are runing is not going to be called PhysLogger Anymore.
                {
                    EventLogs.LogEvent(EventLogs.LogType.AppEvent, tag, "Similar tasks running");

                    if (MessageBox.Show("It looks like either another instance of this application is already running or a previous session did not quit properly. Do you want to stop any running instances and start a new one?",
                         "Application alrady running", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1)
                        != System.Windows.Forms.DialogResult.Yes)
                        return false;
                }
            }
            // Runs whether or not askFirst is set. With askFirst false, every other process with
            // the same name is killed without a prompt, and the method returns true unless a Kill
            // call throws.
            Process curProc = Process.GetCurrentProcess();

            foreach (Process proc in Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName))
            {
                // The current process has the same name, so it is skipped by Id. WaitForExit
                // blocks until each killed process has ended before the next one is handled.
                if (proc.Id == curProc.Id) continue;


                proc.Kill();
                proc.WaitForExit();
            }

            // The count is checked again only when askFirst is true; any same-named process still
            // listed makes the method return false.
            if (askFirst)
                if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)
                {
                    MessageBox.Show("I could not close the running instances. This happens when a USB cable is plugged out without stopping PhysLogger. Kindly retry running the application or restart your computer");
                    return false;
                }
            return true;
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            HandleFatalException((Exception)e.ExceptionObject);
        }


        /// <summary>
        /// Sees every exception as it is thrown, before any catch runs. Only those whose message
        /// starts with "HRESULT" are treated as fatal; all others are just recorded.
        /// </summary>
        private void CurrentDomain_FirstChanceException(object sender, FirstChanceExceptionEventArgs eventArgs)
        {
            LastException = eventArgs.Exception;
            if (eventArgs.Exception.Message.StartsWith("HRESULT"))
            {
                HandleFatalException(LastException);
            }
        }

        /// <summary>
        /// Writes the crash log, crash report, control map and diagnostics, stops the watchdog and
        /// closes the forms. It then starts CrashFormApp and exits with code 0. If starting
        /// CrashFormApp fails, clearing RunningForms lets Run return so Main can finish.
        /// </summary>
        private void HandleFatalException(Exception ex)
        {
            try
            {
                EventLogs.LogEvent(EventLogs.LogType.Exception, tag, ex.GetType().Name + " => " + ex.Message);
                EventLogs.GenerateCrashReport(ex.ToString());

                EventLogs.GenerateControlMap(RunningForms);
                EventLogs.GenerateDiagnostics(RunningForms);
                // DataSaver writes the map and the diagnostics on its own thread; they are waited
                // for (at most 5 s, in case the fault is on that thread) before the process ends.
                System.Threading.Tasks.Task.Run(DataSaver.WaitForSaves).Wait(5000);

                EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Fatal Exception");
                // Unsubscribed so that an unhandled exception raised from here on doesn't run this
                // method again. The first-chance handler stays attached.
                AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
                // The first two lines of tempFile.plf in the Documents folder become the crash
                // program's arguments. If the file is missing or has fewer than two lines, the
                // exception lands in the outer catch, and the forms are neither closed nor is the
                // process exited here.
                string tempFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "tempFile.plf");
                string[] lines = File.ReadAllLines(tempFile);
                string arg1 = lines[0];
                string arg2 = lines[1];
                SharedResources.StopWatchDog();
                try
                {
                    // Iterates a copy because form threads remove themselves from RunningForms as
                    // they end. If a direct Close throws, it is retried through Invoke on the
                    // form's own thread.
                    foreach (IMultiDXForms form in RunningForms.ToArray())
                    {
                        try
                        {
                            ((Form)form).Close();
                        }
                        catch
                        {
                            ((Form)form).Invoke(new MethodInvoker(() =>
                            {
                                ((Form)form).Close();
                            }));
                        }
                    }

                }
                catch (Exception e)
                {
                    EventLogs.LogEvent(EventLogs.LogType.Exception, tag, e.ToString());
                }

                try
                {
                    // The temp file is deleted and the process exits only after CrashFormApp has
                    // started. A failed start is logged, and execution continues to the Clear
                    // below.
                    Process.Start("CrashFormApp", new[] { arg1, arg2 });
                    File.Delete(tempFile);
                    Environment.Exit(0);
                }
                catch (Exception e)
                {
                    EventLogs.LogEvent(EventLogs.LogType.Exception, tag, "Can't report the error to PhysLogger community server: " + e.ToString());
                }

                // Emptying the list ends Run's polling loop on the main thread.
                RunningForms.Clear();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

        }

        /// <summary>
        /// The form is added before its thread starts, so Run never sees an empty list in between.
        /// A form that raises OnShowFormRequest is taken from the sender, initialised with
        /// DXFormInit and shown the same way on a new thread. When ShowThis returns, the form is
        /// removed from RunningForms.
        /// </summary>
        private void showForm(IMultiDXForms f)
        {

            EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Starting form: " + f.ToString());
            RunningForms.Add(f);
            f.OnShowFormRequest += (object s, EventArgs e) =>
            { ((IMultiDXForms)s).DXFormInit();
              showForm((IMultiDXForms)s); };
            var t = new Thread(
                () =>
                {
                    f.ShowThis();
                    RunningForms.Remove(f);
                }
            );
            t.Start();
        }

        public void WriteDiagnosticData(DataSaver saver)
        {

        }
    }
}
