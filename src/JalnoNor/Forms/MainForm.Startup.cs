/*
 * Runs the main form's startup on background threads: one checks for an application update, and
 * another connects a logger and sets up the session. The connect sequence takes a real PhysLogger
 * found by the serial search, a virtual one when V is held, or one picked in a wizard after about
 * 15 seconds without a device. After a first-run data folder prompt, it reads the logger's session
 * and offers a choice. There is resume, start fresh or open a workspace file when data exists, a
 * straight move to the main menu when the logger is fresh, and clean-or-exit otherwise. Each
 * completed path registers the logger's quantities with quantitiesHolder and then subscribes the
 * HW handlers defined here. The shared state is the HW field, quantitiesHolder, Pages and the open
 * Dialogs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using FolderDialog.Bll;
using JalnoNor.Controls;
using JalnoNor.Controls.Quantity;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using static JalnoNor.Hardware.CommModule;
using JalnoNor.PhysLoggerMath;
using JalnoNor.PhysLoggerMath.Quantity;
using static JalnoNor.SharedResources;
using JalnoNor.Wizard;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using JalnoNor.Hardware.DataHandling;
using UpdateServer;
using static JalnoNor.Hardware.DataHandling.FileWriterComponent;
using static JalnoNor.Hardware.DataHandling.FileWriterComponent.CSVSaveSettings;
using System.Linq;
using static JalnoNor.PhysLoggerMath.Quantity.ClassIDs;

namespace JalnoNor.Forms
{
    public partial class MainForm : DXForm
    {
        /// <summary>
        /// Returns at once: the update check and the connect sequence each run on a thread of their
        /// own, so the form is usable while they work, and neither thread waits for the other.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e2)
        {
            // The update check runs alone so a slow or unreachable update source never delays the
            // logger connection below.
            new System.Threading.Thread(//do in async
                    () =>
                    {
                        // The callbacks below run on this thread (onFailed, when the installed
                        // summary can't be read) or on GetApplicationSummary's worker thread, so
                        // the result is stored on the form through this reference.
                        MainForm s = this;
                        string x = "AppUpdate";
                        // Every log entry from this thread uses the "AppUpdate" tag kept in x, so
                        // the check can be traced in the event log.
                        EventLogs.LogEvent(EventLogs.LogType.AppEvent, x, "App update thread started");
                        try
                        {
                            // The first callback receives the summary when the check completes and
                            // the second when it fails; only the first hands anything to
                            // AsyncUpdateCheck.
                            CommonFunctions.GetApplicationSummary(System.Windows.Forms.Application.StartupPath
                                    ,
                                    (projectSummary) =>
                                    {
                                        //the check completed: there may be an update
                                        EventLogs.LogEvent(EventLogs.LogType.AppEvent, x, projectSummary.CurrentVersion < projectSummary.LatestVersion ? "New update detected" : "Up to date");
                                        // AsyncUpdateCheck announces only a summary newer than the
                                        // installed version.
                                        s.projectSummary = projectSummary;
                                        // Invoke runs this empty delegate on the UI thread and
                                        // returns only after that thread has processed it.
                                        Invoke(new Action(() => { }));
                                        AsyncUpdateCheck(projectSummary);
                                    },
                                    (projectSummary) =>
                                    {
                                        // A failed check is only logged; the user sees nothing and
                                        // startup carries on.
                                        EventLogs.LogEvent(EventLogs.LogType.AppEvent, x, "Update check failed");
                                        // Same empty round trip to the UI thread as in the success
                                        // callback.
                                        Invoke(new Action(() => { }));
                                    });
                        }
                        catch
                        {
                        }
                    }
                ).Start();

            //
            //Open the PhysLogger Device
            //
            
            //Device could connect later while the wizard is opened.
            new System.Threading.Thread(() =>
            {
                Thread.Sleep(500);
                // Every entry of the connect sequence is logged under this tag.
                string tag = "LoadSequence";
                EventLogs.LogEvent(EventLogs.LogType.AppEvent, tag, "Load sequence started");
                
                // Asks the user to plug in a logger; the serial search is started right after this
                // call.
                DXMessageBox.Build(this.SharedResources, DXMessageBox.Style.Normal, false)
                    .SetTitle("lets begin", true)
                    .SetImage(@"connect a logger", false)
                    .SetMessage(@"connect physlogger", true)
                    .ShowDialog(true);

                // Starts the search; candidates arrive later through the two events hooked below,
                // possibly while the polling thread is running, and connectedDevice is the local
                // both sides share.
                var DI = SerialInstrumentFinder.BeginGet("PhysLogger", 2000000, false, 2000);
                SerialInstrumentFinder.Device connectedDevice = null;
                // The console's device list is replaced on each load, so it holds only what this
                // search reports, accepted and rejected candidates alike.
                Hardware.PhysLoggerConsole.Devices = new List<SerialInstrumentFinder.Device>();
                DI.OnOptionRejected += (s, d) =>
                {
                    // A rejected candidate is still listed, so the console can show it even though
                    // it is never opened.
                    Hardware.PhysLoggerConsole.Devices.Add(d);
                };
                DI.OnOptionReady += (s, d) =>
                {
                    // Only a ready device whose name is exactly "PhysLogger" becomes the one to
                    // open; if several match, the last one reported wins.
                    if (d.InstrumentName == "PhysLogger")
                    {
                        connectedDevice = d;
                        EventLogs.LogEvent(EventLogs.LogType.AppEvent, tag, "Connected a device");
                    }
                    // Ready devices of any name are listed, matching or not.
                    Hardware.PhysLoggerConsole.Devices.Add(d);
                };
                //establish availability
                new System.Threading.Thread(() =>
                {
                    // Polls once a second for at most 15 ticks, so the search gives up after about
                    // 15 seconds. Each tick first checks for a held V key and then for a found
                    // device.
                    for (int i = 0; i < 15; i++)
                    {
                        Thread.Sleep(1000);
                        // Holding V at the moment of a tick attaches a virtual logger. Because
                        // this check comes first, it wins even when a real device was found in the
                        // same second.
                        if (CurrentlyDownKey != null)
                            if (CurrentlyDownKey.KeyCode == System.Windows.Forms.Keys.V)
                            {
                                connectedDevice = new SerialInstrumentFinder.VirtualDevice()
                                {
                                    InstrumentName = this.SharedResources.GetDXText("virtual physllogger")
                                };
                                // HW is set here directly, so the wait for HW further down ends at
                                // once on this path.
                                HW = VirtualPhysLoggerHW.Create(this.SharedResources, connectedDevice);
                                EventLogs.LogEvent(EventLogs.LogType.AppEvent, tag, "Virtual PhysLogger attached");

                                DXMessageBox.Build(this.SharedResources, DXMessageBox.Style.Inform, true)
                                   .SetTitle("Virtual PhysLogger Connected", false)
                                   .SetMessage("A virtual PhysLogger has been attached to the session. To emulate virtual digital devices, use the \"emulate\" command in the console.", false)
                                   .ShowNotification(600);

                                HW.GetSession();


                                // Leaves the polling loop; connectedDevice is now non-null, so the
                                // wizard branch below is skipped.
                                break;
                            }
                        // A real device reported by OnOptionReady ends the polling early, for
                        // example on the third tick after about 3 seconds.
                        if (connectedDevice != null) break;
                    }

                    // Reached only when all 15 ticks passed with neither a matching device nor the
                    // V key, so the user picks a logger by hand.
                    if (connectedDevice == null)//no device found for 15 times, something wrong
                    {

                        // Closes every open box, including the plug-in prompt, before the wizard
                        // is shown.
                        foreach (var p in Dialogs)
                            p.CloseDialog();
                       
                        WizardHostControl W = new WizardHostControl(this.SharedResources);
                        // The endpoint step only marks where the selection wizard hands over to
                        // the main form.
                        DummyStep endPoint = new DummyStep(this.SharedResources);


                        SelectALoggerWizardStep selectALoggerStep = new SelectALoggerWizardStep(this.SharedResources);
                        // Once a logger is chosen, the select step moves on to this endpoint.
                        selectALoggerStep.ToTheMainFormStep = endPoint;

                        endPoint.OnStepLoaded += (s, e) =>
                        {
                            EventLogs.LogEvent(EventLogs.LogType.AppEvent, tag, "Show List of available devices");
                            // The wizard's chosen logger becomes HW, which releases the wait loop
                            // below.
                            HW = selectALoggerStep.HW;
                        };

                        // Shown first, so that a startup tutorial the step begins opens above it.
                        W.ShowDialog(true);
                        // The wizard starts at the logger selection step.
                        W.GoToStep(selectALoggerStep);
                    }
                    else
                    {
                        // Only a serial device is opened here; for other device kinds HW must
                        // already have been set above.
                        if (connectedDevice is SerialInstrumentFinder.SerialDevice)
                        {
                            DXMessageBox.Build(this.SharedResources, DXMessageBox.Style.Inform, true)
                                 .SetTitle("PhysLogger Found", false)
                                 .SetMessage("A PhysLogger device has been found and is being setup to be used.", false)
                                 .ShowNotification(600);

                            // Opening the real logger sets HW, so the wait below ends.
                            HW =PhysLoggerHW.OpenLogger(this.SharedResources, (SerialInstrumentFinder.SerialDevice)connectedDevice);
                        }
                        
                    }
                    //continues after either virtual PL or real PL is connected
                    while (HW == null)//wait for hw 
                        Thread.Sleep(500);

                    //first time usage, choose where the data is kept
                    while (this.SharedResources.IsFirstTimeUsage())
                    {
                        // The message box does not block, so the OK button sets this flag and the
                        // thread polls it every 30 ms before it opens the folder picker. A click
                        // outside the box leaves it open, as only OK goes on.
                        bool done = false;
                        DXMessageBox.Build(this.SharedResources, DXMessageBox.Style.Inform, false)
                            .SetTitle("setup data location title", true)
                            .SetMessage("setup data location msg", true)
                            .SetImage(DXImageCollage.Create(20f, DXImageCollage.OrientationEnum.Horizontal, DXImageCollage.ImageAnchor.Center,
                                new DXImage[]
                                {
                                    this.SharedResources.GetDXImage("SaveIcon"),
                                    this.SharedResources.GetDXImage("screenshot"),
                                    this.SharedResources.GetDXImage("resume")
                                }), false)
                            .AddButton(this.SharedResources.GetDXText("ok"), DXMessageBox.ButtonStyle.OK, () =>
                            {
                                done = true;
                            }, true)
                            .ShowDialog(true);
                        while (!done)
                            Thread.Sleep(30);

                        var folderSelect = new FolderDialog.Bll.FolderDialog.Select();
                        // Directories are initialized only from a confirmed choice; on cancel
                        // nothing is written and the loop condition is checked again.
                        if (folderSelect.ShowDialog(true))
                            this.SharedResources.InitializeUserDataDirectories(folderSelect.Selected);
                    }

                    EventLogs.LogEvent(EventLogs.LogType.Debug, "MainForm", "Logger HW created");

                    // From here on the console works with the same HW instance as the form.
                    Hardware.PhysLoggerConsole.ConnectedHW = HW;
                    // Firing stays stopped while the session is chosen; the resume, fresh, menu
                    // and clean paths call beginFire only after their quantities are registered.
                    HW.stopFire(true);

                    // These two handlers are attached before any choice is made. The five other HW
                    // events are attached only at the end of a completed path.
                    HW.QuantitiesUpdated += HW_QuantitiesUpdated;
                    HW.OnStateChanged += HW_OnStateChanged;

                    // The session is read once, and its Data and IsFresh pick the branch. Data
                    // present offers the three tiles, no data on a fresh logger goes to the menu,
                    // and no data on a used logger asks to clean or exit.
                    var session = HW.GetSession();
                    // Each of the three tiles is 220 by 240 with corner radius 10 and its image
                    // above a 22-size caption, and each levitates on hover and on click.
                    var rPatch = new RectangularPatch("resume", this.SharedResources,
                        new VisualState
                        {
                            Width = 220,
                            Height =240,
                            Radius = 10,
                            Image = this.SharedResources.GetDXImage("resume session"),
                            Text = new JalnoNor.Graphics.DXString(this.SharedResources, "resume where left", 22)
                        });
                    rPatch.ImageAllignment = RectangularPatch.ContentAllignment.Center_ImageOnTop;
                    var resumeSession = rPatch;
                    resumeSession.VisualStates.SetupMouseHover(VisualPresets.Levitate);
                    resumeSession.VisualStates.SetupMouseClick(VisualPresets.Levitate);


                    var freshStatePatch = new RectangularPatch ("start fresh", this.SharedResources,
                        new VisualState
                        {
                            Width = 220,
                            Height = 240,
                            Radius = 10,
                            Image = this.SharedResources.GetDXImage("start new session"),
                            Text = new JalnoNor.Graphics.DXString(this.SharedResources, "start new session", 22)
                        });
                    freshStatePatch.ImageAllignment = RectangularPatch.ContentAllignment.Center_ImageOnTop;
                    var startFresh = freshStatePatch;

                    startFresh.VisualStates.SetupMouseHover(VisualPresets.Levitate);
                    startFresh.VisualStates.SetupMouseClick(VisualPresets.Levitate);

                    var openWorkSpacePatch = new RectangularPatch("open existing", this.SharedResources,
                        new VisualState
                        {
                            Width = 220,
                            Height =240,
                            Radius = 10,
                            Image = this.SharedResources.GetDXImage("open workspace session"),
                            Text = new JalnoNor.Graphics.DXString(this.SharedResources, "Open from file", 22, false)
                        });
                    openWorkSpacePatch .ImageAllignment = RectangularPatch.ContentAllignment.Center_ImageOnTop;
                    var openWorkSpace = openWorkSpacePatch;

                    openWorkSpace.VisualStates.SetupMouseHover(VisualPresets.Levitate);
                    openWorkSpace.VisualStates.SetupMouseClick(VisualPresets.Levitate);
                    

                    // One wizard host serves the fresh, menu and clean paths, which all show it
                    // and go to the main menu step.
                    WizardHostControl wizardHost = new WizardHostControl(this.SharedResources);
                    // The chosen layout is applied on a new thread. A busy box is shown while
                    // ApplyLayoutAtWizardEnd runs and is closed after it returns.
                    wizardHost.OnLayoutSetupCompleted += (s, e) =>
                    {
                        new System.Threading.Thread(() =>
                        {
                            DXMessageBox bus = DXMessageBox.Build(this.SharedResources,
                                                                                    DXMessageBox.Preset.Busy)
                                                                                    .ShowDialog(800);

                            ApplyLayoutAtWizardEnd(e.LayoutSetup);

                            bus.CloseDialog();
                        }).Start();
                    };
                    //check to see if data exists
                    if (session.Data != null)
                    {
                        // Only the event is logged here; the user is asked to pick a tile further
                        // down.
                        EventLogs.LogEvent(EventLogs.LogType.AppEvent, tag, "Resumable logger detected");
                        
                        
                        //there is session data spotted, ask to resume or to start anew
                        foreach (var p in Dialogs)
                            p.CloseDialog();

                        // An 800 by 220 strip holds the three tiles, which DistributeHorizontally
                        // spaces across its width.
                        var option_container = new DXControl("options container", this.SharedResources, 0, 0, 800,
                            220);

                        option_container.AddDXControl(new[]
                        {
                            resumeSession,
                            startFresh,
                            openWorkSpace
                        });
                        option_container.DistributeHorizontally(new[]
                        {
                            resumeSession,
                            startFresh,
                            openWorkSpace
                        });

                        // Opening a workspace file replaces the logger's data with the file's
                        // template, and the user may save the current session first.
                        openWorkSpace.OnClick += (s, e) =>
                        {
                            var ofd = new System.Windows.Forms.OpenFileDialog();
                            ofd.Title = "Open a workspace";
                            ofd.Filter = "PhysLogger File (*.plf)|*.plf";
                            // The file dialog runs on its own thread, which is set to STA before
                            // Start because WinForms common dialogs require a single-threaded
                            // apartment.
                            Thread td = new Thread(()=>
                            {
                                if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                                {
                                    try
                                    {
                                        // A failed read throws into the catch at the end, which
                                        // reports that the file is not a valid workspace.
                                        JalnoNor.Wizard.DataSaver openDS = JalnoNor.Wizard.DataSaver.Read(ofd.FileName);
                                        // Only files whose "is workspace file" entry parses as
                                        // true are accepted. A "False" value throws explicitly,
                                        // and a value that bool.Parse cannot read also throws, so
                                        // both reach the invalid-file message.
                                        if (!bool.Parse(openDS.Args["is workspace file"]))
                                            throw new Exception();
                                        // Any error while preparing the question is swallowed, and
                                        // the click then has no visible effect.
                                        try
                                        {
                                            bool resumable = HW.GetSession().IsFresh;
                                            new System.Threading.Thread(() =>
                                            {
                                                System.Threading.Thread.Sleep(300);
                                                // Three answers are offered: open the file directly,
                                                // save the current session first, or cancel and keep
                                                // the logger as it is.
                                                DXMessageBox.Build(this.SharedResources, DXMessageBox.Style.Question, false)
                                                    .SetTitle("Choose an option", false)
                                                    .SetMessage("Opening a new workspace will clear the data already present the connected PhysLogger.", false)
                                                    .AddButton("Just open the file", DXMessageBox.ButtonStyle.OK,
                                                    () =>
                                                    {
                                                        //just open the file
                                                        EventLogs.LogEvent(EventLogs.LogType.AppEvent, tag, "Just open session from file");
                                                        // The template is named after the file without its
                                                        // extension; for example, lab1.plf becomes "lab1".
                                                        ApplyUserTemplate(Path.GetFileNameWithoutExtension(ofd.FileName), true, openDS);
                                                        // The five HW events are attached only once the
                                                        // workspace template is applied.
                                                        HW.OnNotificationReceived += HW_OnNotificationReceived;
                                                        HW.OnHWQuantityAdded += HW_OnHWQuantityAdded;
                                                        HW.OnHWQuantityRemoved += HW_OnHWQuantityRemoved;
                                                        HW.OnHWDeviceRemoved += HW_OnHWDeviceRemoved;
                                                        HW.OnHWDisconnected += HW_OnHWDisconnected;
                                                    }, true)
                                                    .AddButton("Save existing and open the workspace", DXMessageBox.ButtonStyle.Extra, () =>
                                                    {
                                                        // The save dialog also needs an STA thread, so it
                                                        // runs on one of its own that is started only after
                                                        // its apartment state is set.
                                                        Thread saveThread = new Thread(() =>
                                                        {

                                                            var sfd = new System.Windows.Forms.SaveFileDialog();
                                                            sfd.Title = "Save the workspace"; sfd.Filter = "PhysLogger File (*.plf)|*.plf";
                                                            System.Windows.Forms.DialogResult result = sfd.ShowDialog();
                                                            // Cancelling the save dialog ends this answer
                                                            // completely: nothing is saved and the workspace is
                                                            // not opened.
                                                            if (result == System.Windows.Forms.DialogResult.OK)
                                                            {
                                                                // Marks the saved file as a workspace.
                                                                // true.ToString() writes "True", which bool.Parse
                                                                // accepts, so this file passes the check when it is
                                                                // opened later.
                                                                session.Data.Args["is workspace file"] = true.ToString();
                                                                session.Data.Save(sfd.FileName);

                                                                DXMessageBox.Build(this.SharedResources, DXMessageBox.Preset.WorkspaceSaved, sfd.FileName)
                                                                    .ShowNotification(600);

                                                                // The chosen workspace is applied only after the
                                                                // current session has been saved.
                                                                ApplyUserTemplate(Path.GetFileNameWithoutExtension(ofd.FileName), true, openDS);
                                                                EventLogs.LogEvent(EventLogs.LogType.AppEvent, tag, "Save and open session from file");
                                                                HW.OnNotificationReceived += HW_OnNotificationReceived;
                                                                HW.OnHWQuantityAdded += HW_OnHWQuantityAdded;
                                                                HW.OnHWQuantityRemoved += HW_OnHWQuantityRemoved;
                                                                HW.OnHWDeviceRemoved += HW_OnHWDeviceRemoved;
                                                                HW.OnHWDisconnected += HW_OnHWDisconnected;
                                                            }
                                                        });
                                                        saveThread.TrySetApartmentState (ApartmentState.STA);
                                                        saveThread.Start();
                                                    }, true)
                                                    .AddButton("Cancel", DXMessageBox.ButtonStyle.Cancel, true)
                            .ShowDialog(1000);
                                            }).Start();
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    catch
                                    {
                                        // Shown when the file cannot be read or is not marked as a
                                        // workspace.
                                        DXMessageBox.Build(this.SharedResources, DXMessageBox.Style.Inform, false)
                                           .SetTitle("Something is wrong...", false)
                                           .SetMessage("This is not a valid PhysLogger workspace file.", false)
                                           .AddButton("OK", DXMessageBox.ButtonStyle.OK, true)
                                           .ShowDialog(800);
                                        EventLogs.LogEvent(EventLogs.LogType.AppEvent, tag, "Not a valid session file");
                                    }
                                }
                            });
                            td.TrySetApartmentState (ApartmentState.STA); td.Start();

                        };

                        //resume
                        resumeSession.OnClick += (s, e) =>
                        {
                            // Resume restores the logger and the pages from the stored session
                            // data without clearing the device.
                            EventLogs.LogEvent(EventLogs.LogType.AppEvent, tag, "Resume session begin");
                            //resume data
                            foreach (var p in Dialogs)
                                p.CloseDialog();

                            // The busy box covers the restore, and the Dialogs loops further down
                            // close it.
                            DXMessageBox.Build(this.SharedResources, DXMessageBox.Preset.Busy)
                                                                            .ShowDialog(800);

                            // Automatic saving of state changes stays off from here until every
                            // quantity is registered, and it is turned back on below.
                            HW.AutoSaveStateChanges = false;
                            this.SharedResources.ResumeSessionData(session.Data);
                            // The logger starts from the stored data, unlike the other paths,
                            // which call begin with no argument.
                            HW.begin(session.Data);
                            // Firing is turned off for every quantity before the pages are
                            // restored; beginFire is called after Pages.ResumeState.
                            for (int i = 0; i < HW.quantities.Qs.Count; i++)
                                HW.DeactivateQuantityFire(HW.quantities.Qs[i], true) ;
                            EventLogs.LogEvent(EventLogs.LogType.AppEvent, tag, "HW begin complete");
                            //
                            //Pages
                            //
                            Pages.ResumeState(session.Data, HW);
                            EventLogs.LogEvent(EventLogs.LogType.AppEvent, tag, "UI resume complete");

                            HW.beginFire();

                            // The first seven entries of Qs are the logger's own quantities, so
                            // this loop expects at least seven entries or indexing throws.
                            for (int i = 0; i < 7; i++)
                            {
                                var q = HW.quantities.Qs[i];
                                // One of these is shown only if it has a visual that is not a
                                // NullQuantityVisualGenerator, has no parent device, and has a
                                // QIndex below 7.
                                if(q.Visual != null)
                                    if(q.Visual is NullQuantityVisualGenerator)
                                    { }else
                                        if(q.ParentDevice == null)
                                            if(q.QIndex < 7)
                                                quantitiesHolder.AddHWQuantity(q);
                            }

                            // Every entry from index 7 onward is added with no filter; for
                            // example, with 10 entries, indexes 7, 8 and 9 are added.
                            for(int i =7; i < HW.quantities.Qs.Count; i++)
                                quantitiesHolder.AddQuantity(HW.quantities.Qs[i]);


                            // Restore is finished, so later state changes are saved automatically
                            // again.
                            HW.AutoSaveStateChanges = true;

                            //workspace setup
                            foreach (var p in Dialogs)
                                p.CloseDialog();


                            // The five HW events are attached only once the restored quantities
                            // are in place.
                            HW.OnNotificationReceived += HW_OnNotificationReceived;
                            HW.OnHWQuantityAdded += HW_OnHWQuantityAdded;
                            HW.OnHWQuantityRemoved += HW_OnHWQuantityRemoved;
                            HW.OnHWDeviceRemoved += HW_OnHWDeviceRemoved;
                            HW.OnHWDisconnected += HW_OnHWDisconnected;

                        };

                        

                        //start fresh
                        startFresh.OnClick += (s, e) =>
                        {
                            // Starting fresh discards the stored session, both its file and the
                            // data on the logger.
                            EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Starting a fresh session");

                            //delete the removed session data
                            var DE = Path.Combine(this.SharedResources.GetDataLocationRoot(), "Sessions", "SessionID_" + session.ID.ToString() + ".plf");
                            if (File.Exists(DE))
                                File.Delete(DE);

                            foreach (var p in Dialogs)
                                p.CloseDialog();

                            DXMessageBox.Build(this.SharedResources, DXMessageBox.Preset.Busy)
                                                                            .ShowDialog(800);
                            // Clears the session, resets the device and waits one second before it
                            // starts again with a new session ID.
                            HW.ClearSession();
                            HW.HWReset(true);
                            Thread.Sleep(1000);
                            HW.begin();
                            HW.SetNewSessionID();
                            // The logger is marked fresh only when no devices are attached.
                            // Otherwise the session file is written and each attached device is
                            // announced.
                            if(HW.Devices.Count == 0)
                            HW.MarkLoggerAsFresh();
                            else
                            {
                                HW.NotifyUIStateChanged();
                                foreach (var d in HW.Devices)
                                {
                                    // One notice is shown per attached device. The article follows
                                    // the name's first letter, so "Accelerometer" reads An
                                    // "Accelerometer" and "Thermometer" reads A "Thermometer".
                                    DXMessageBox.Build(this.SharedResources, DXMessageBox.Style.Inform, true)
                                                 .SetTitle("New Device", false)
                                                 .SetMessage("A" + (d.ParseName().ToLower().StartsWith("a") ? "n \"" : " \"") + 
                                                                                d.ParseName() + "\" has been added to the workspace.", false)
                                                 .ShowNotification(600);
                                }
                            }

                                // Unlike resume, this scan covers the whole of Qs with the same
                                // filter, so QIndex below 7 alone limits which entries go in as
                                // hardware quantities.
                                foreach (var q in HW.quantities.Qs)
                                {
                                    if (q.Visual != null)
                                        if (q.Visual is NullQuantityVisualGenerator)
                                        { }
                                        else
                                        if (q.ParentDevice == null)
                                            if (q.QIndex < 7)
                                                quantitiesHolder.AddHWQuantity(q);
                                }
                                // Entries from index 7 onward are then added through AddQuantity,
                                // as on the resume path.
                                for (int i = 7; i < HW.quantities.Qs.Count; i++)
                                    quantitiesHolder.AddQuantity(HW.quantities.Qs[i]);



                            foreach (var p in Dialogs)
                                p.CloseDialog();

                            //back to  wizard, fresh
                            wizardHost.ShowDialog(false);
                            // Firing starts just before the main menu step is opened.
                            HW.beginFire();
                            wizardHost.GoToStep(new MainMenuWizardStep(this.SharedResources, HW));

                            // The five HW events are attached after the menu is reached, as on the
                            // other paths.
                            HW.OnNotificationReceived += HW_OnNotificationReceived;
                            HW.OnHWQuantityAdded += HW_OnHWQuantityAdded;
                            HW.OnHWQuantityRemoved += HW_OnHWQuantityRemoved;
                            HW.OnHWDeviceRemoved += HW_OnHWDeviceRemoved;
                            HW.OnHWDisconnected += HW_OnHWDisconnected;
                        };

                        //ask
                        {
                            // The three tiles are placed inside this question box, and their
                            // OnClick handlers above decide what happens next.
                            var notif = DXMessageBox.Build(this.SharedResources, DXMessageBox.Style.Question)
                                                             .SetTitle("choose an option", true)
                                                             .SetMessage("can resume", true)
                                                             .AddMessageBoxControl(option_container)
                                                             .ShowDialog(true);
                        }
                    }
                    else
                    {
                        // A fresh logger with no session data goes straight to the main menu,
                        // without a clear or reset.
                        if(session.IsFresh)
                        {
                            EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "No session to resume, skip to menu");
                            //go to main menu
                            foreach (var p in Dialogs)
                                p.CloseDialog();

                            DXMessageBox.Build(this.SharedResources, DXMessageBox.Preset.Busy)
                                                                            .ShowDialog(800);
                            // The logger starts without stored data, and its new session ID
                            // replaces whatever it had before.
                            HW.begin();
                            HW.SetNewSessionID();
                            // Same rule as starting fresh: the logger is marked fresh only when no
                            // devices are attached, and otherwise the UI is told the state
                            // changed.
                            if(HW.Devices.Count == 0)
                            HW.MarkLoggerAsFresh();
                            else HW.NotifyUIStateChanged();

                            // The filter for the logger's own quantities is the same as on the
                            // fresh path.
                            foreach (var q in HW.quantities.Qs)
                            {
                                if (q.Visual != null)
                                    if (q.Visual is NullQuantityVisualGenerator)
                                    { }
                                    else
                                        if (q.ParentDevice == null)
                                            if (q.QIndex < 7)
                                                quantitiesHolder.AddHWQuantity(q);
                            }
                            for (int i = 7; i < HW.quantities.Qs.Count; i++)
                                quantitiesHolder.AddQuantity(HW.quantities.Qs[i]);

                            foreach (var p in Dialogs)
                                p.CloseDialog();

                            wizardHost.ShowDialog(true);
                            // Firing starts only after the quantities are registered and the
                            // wizard is shown.
                            HW.beginFire();
                            wizardHost.GoToStep(new MainMenuWizardStep(this.SharedResources, HW));

                            // The five HW events are attached once the menu is reached.
                            HW.OnNotificationReceived += HW_OnNotificationReceived;
                            HW.OnHWQuantityAdded += HW_OnHWQuantityAdded;
                            HW.OnHWQuantityRemoved += HW_OnHWQuantityRemoved;
                            HW.OnHWDeviceRemoved += HW_OnHWDeviceRemoved;
                            HW.OnHWDisconnected += HW_OnHWDisconnected;
                        }
                        else
                        {
                            // A used logger without resumable data belongs to another setup, so
                            // the user may clean it or exit.
                            EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Import session from logger");

                            DXMessageBox.Build(
                                this.SharedResources, DXMessageBox.Style.Question, false)
                                .SetTitle("Some thing is out of its place", false)
                                .SetMessage("This PhysLogger has been configured to be used with some other setup. " +
                                "To use it for this session, we must clean it which means that it won't be able to resume when taken back."
                                , false)
                                .AddButton("Clean it and use it", DXMessageBox.ButtonStyle.OK,
                                () =>
                                {
                                    foreach (var p in Dialogs)
                                        p.CloseDialog();

                                    DXMessageBox.Build(this.SharedResources, DXMessageBox.Preset.Busy)
                                                                            .ShowDialog(800);

                                    // Same clearing as start fresh, but begin follows the reset
                                    // with no one-second pause.
                                    HW.ClearSession();
                                    HW.HWReset(true);

                                    HW.begin();
                                    HW.SetNewSessionID();
                                    if(HW.Devices.Count == 0)
                                    HW.MarkLoggerAsFresh();
                                    else HW.NotifyUIStateChanged();

                                    foreach (var q in HW.quantities.Qs)
                                    {
                                        if (q.Visual != null)
                                            if (q.Visual is NullQuantityVisualGenerator)
                                            { }
                                            else
                                                if (q.ParentDevice == null)
                                                    if (q.QIndex < 7)
                                                        quantitiesHolder.AddHWQuantity(q);
                                    }
                                    // Each AddQuantity is wrapped on its own, so a quantity that
                                    // throws is skipped and the rest are still added.
                                    for (int i = 7; i < HW.quantities.Qs.Count; i++)
                                        try
                                        {
                                            quantitiesHolder.AddQuantity(HW.quantities.Qs[i]);
                                        }
                                        catch { }

                                    foreach (var p in Dialogs)
                                        p.CloseDialog();

                                    foreach (var p in Dialogs)
                                        p.CloseDialog();

                                    wizardHost.ShowDialog(false);
                                    // Firing begins right before the main menu step is opened.
                                    HW.beginFire();
                                    wizardHost.GoToStep(new MainMenuWizardStep(this.SharedResources, HW));

                                    // The five HW events are attached after the clean path
                                    // completes.
                                    HW.OnNotificationReceived += HW_OnNotificationReceived;
                                    HW.OnHWQuantityAdded += HW_OnHWQuantityAdded;
                                    HW.OnHWQuantityRemoved += HW_OnHWQuantityRemoved;
                                    HW.OnHWDeviceRemoved += HW_OnHWDeviceRemoved;
                                    HW.OnHWDisconnected += HW_OnHWDisconnected;

                                }, true)
                                .AddButton("Exit", DXMessageBox.ButtonStyle.Cancel,
                                () =>
                                {
                                    // Refusing to clean the logger ends the application.
                                    Exit();
                                }, true)
                                .ShowDialog(true);
                        }
                    }
                }).Start();
            }).Start();
        }
        /// <summary>
        /// Tells the user about the newer version found by the update check of MainForm_Load; it
        /// can be installed from the settings ("check for updates"). A summary that is not newer
        /// than the installed version shows nothing.
        /// </summary>
        private void AsyncUpdateCheck(UpdateServer.CommonFunctions.ProjectSummary summary)
        {
            if (!(summary.CurrentVersion < summary.LatestVersion))
                return;
            // The notice shows the summary's LastUpdated value, then WhatsNew on a second line.
            DXMessageBox.Build(this.SharedResources, DXMessageBox.Style.Inform, true)
                .SetTitle("Update PhysLogger", false)
                .SetMessage("Updates are available (" + summary.LastUpdated + ")\n" + summary.WhatsNew, false)
                .ShowNotification(600);
        }
        /// <summary>
        /// Raised by HW after a path has subscribed. The new quantity goes into the holder with
        /// none of the filtering the startup paths apply.
        /// </summary>
        private void HW_OnHWQuantityAdded(LoggerTerminalQuantity q)
        {
            quantitiesHolder.AddQuantity(q);
        }

        /// <summary>
        /// The quantity leaves the holder first, then every widget on every page is told, so that
        /// none keeps using it. The extension whose unit it was goes with it.
        /// </summary>
        private void HW_OnHWQuantityRemoved(LoggerTerminalQuantity q)
        {
            quantitiesHolder.RemoveQuantity(q);
            foreach (var p in Pages.Pages)
                foreach (var w in p.Widgets)
                    w.OnQuantityRemovedFromHW(q);
            // With no default extension, the ?. operator makes the right side null, so nothing is
            // dropped.
            if (q == Pages.DefaultUIExtension?.BaseQuantity)
                Pages.DropUIExtension();
        }

        /// <summary>
        /// Each page's widget list is copied with ToList before the loop, so a widget's handler can
        /// change p.Widgets without breaking the iteration.
        /// </summary>
        private void HW_OnHWDeviceRemoved(PhysInstrumentDevice d)
        {
            foreach (var p in Pages.Pages)
                foreach (var w in p.Widgets.ToList())
                    w.OnDeviceRemovedFromHW(d);
        }

        /// <summary>
        /// canResume decides between a box offering to reconnect and one that can only exit the
        /// application.
        /// </summary>
        private void HW_OnHWDisconnected(bool canResume)
        {
           if (canResume)
            {
                // The box is declared null first so the Retry callback can refer to it; ?. covers
                // a click that arrives before the assignment.
                DXMessageBox mainQuestion = null;
                mainQuestion = DXMessageBox.Build(this.SharedResources, DXMessageBox.Style.Error, false)
                                                                      .SetTitle("Something went wrong...", false)
                                                                      .SetMessage("PhysLogger was probably unplugged from your system. " +
                                                                      "If you have taken all the data you needed, you can continue without it."
                                                                      + " Otherwise, make sure that it is plugged back before you close this warning. "
                                                                      , false)
                                                                      .AddButton("Retry", DXMessageBox.ButtonStyle.OK, () =>
                                                                      {
                                                                          bool ok = false;
                                                                          try
                                                                          {
                                                                              // An exception from RetryConnection counts as a
                                                                              // failed retry.
                                                                              ok = HW.CommModule.RetryConnection();
                                                                          }
                                                                          catch { }

                                                                          // The box closes only after a successful
                                                                          // reconnection; after a failure it stays open, so
                                                                          // the user can try again.
                                                                          if (ok)
                                                                              mainQuestion?.CloseDialog();
                                                                          
                                                                      }, false)
                                                                      .AddButton("Continue without PhysLogger", DXMessageBox.ButtonStyle.Extra,()=> { }, true)
                                                                      .ShowDialog(true);
            }
            else
            {
                // A disconnect that cannot be resumed leaves Exit as the only answer.
                DXMessageBox.Build(this.SharedResources, DXMessageBox.Style.Error, false)
                                                                 .SetTitle("Something went wrong...", false)
                                                                 .SetMessage("PhysLogger was probably unplugged from your system amid something critical" +
                                                                 " and we must exit."
                                                                 + " If you have not unplugged it, kindly make sure that all USB connections are tight before you restart the application"
                                                                 , false)
                                                                 .AddButton("Exit", DXMessageBox.ButtonStyle.OK, () =>
                                                                 {
                                                                     Exit();
                                                                 }, true)
                                                                 .ShowDialog(true);
            }
        }
        /// <summary>
        /// Builds a box with the translated title and text and returns it without showing it, so
        /// the caller decides when it appears.
        /// </summary>
        private DXMessageBox MakeAvailableDevicesMessage()
        {
            var message = DXMessageBox.Build(this.SharedResources, DXMessageBox.Style.Inform, false)
                                                                      .SetTitle("physintruments connected", true)
                                                                      .SetMessage("physintruments connected detail", true);
            foreach(var p in HW.Devices)
            {
                if(p.Quantities.Find(x=> (Defined) x.ClassID == Defined.PhysWattManager) != null)
                {
                }else
                if (p.Quantities.Find(x => (Defined)x.ClassID == Defined.CloudHeader) != null)
                {
                    continue;
                }else
                {
                    if (this.SharedResources.GetQDef((byte)p.Quantities[0].ClassID.ID) == null)
                    {
                    }
                    else
                    {
                    }
                }
            }



            return message;
        }
    }
}
