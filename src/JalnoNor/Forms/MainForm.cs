/*
 * Builds the main window of the desktop app: a form sized to the primary monitor, a hidden pop-up
 * with two extension options, a bottom pane of toolbar buttons, and the widget pages collection
 * above the pane. Every size and position comes from SharedResources.WindowSize, which is read
 * from the GLFW video mode before any control is created. The click handlers and the two tutorial
 * actions capture fields such as Pages, BottomPaneContainer and qPageIcon and read them only when
 * they fire. That is why the constructor can attach them first and create Pages last. Before any
 * layout the constructor feeds the watchdog and tries to start its process. At the end it wires
 * the pages' state and auto-save events and the form's closing and key events to handlers
 * elsewhere in the class.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using JalnoNor.Graphics;
using System.Threading;
using JalnoNor.Controls;
using System.IO;
using static UpdateServer.CommonFunctions;
using System.Net.Mime;
using System.Net.Mail;
using JalnoNor.Forms;

namespace JalnoNor.Forms
{
    public partial class MainForm : DXForm
    {
        #region internal member variables
        /// <summary>
        /// A public delegate field rather than an event, so code outside the class can both replace
        /// and invoke it; the constructor never raises it.
        /// </summary>
        public EventHandler OnFormLoaded;
        /// <summary>
        /// quantitiesHolder, Pages and AddNewExtensionsButton can only be set inside this class and
        /// stay null until the constructor reaches them; Pages is the last of them to be made.
        /// </summary>
        public QuantitiesHolder quantitiesHolder { get; private set; } = null;
        public WidgetPagesCollection Pages { get; private set; } = null;
        public DXControl AddNewExtensionsButton { get; private set; } = null;
        private Thread recordThread = null;
        private bool isRecording = false;
        private DXControl recordB;
        private DXControl playPauseB;
        private DXControl clearDataB;
        public DXVerticalTabsControl QMenu { get; private set; } = null;
        private bool qsListIsShowing = false;
        private bool AutoStartFireOnFirstDrop = false;
        private KeyEventArgs CurrentlyDownKey = null;
        /// <summary>
        /// Starts as an empty list rather than null, so it can be searched or added to without a
        /// null check.
        /// </summary>
        private List<string> alreadyShownNotification = new List<string>();
        private IContainer components = null;
        #endregion

        /// <summary>
        /// Chains to the main constructor with null themed resources and dontInit true, both handed
        /// straight on to the DXForm base constructor.
        /// </summary>
        public MainForm() : this(null, true) { }

        #region constructors

        /// <summary>
        /// These are fields rather than locals because the tutorial actions and click handlers read
        /// them after the constructor has returned.
        /// </summary>
        private RectangularPatch qPageIcon;
        private RectangularPatch BottomPaneContainer;
        public RectangularPatch scanTheBus;

        /// <summary>
        /// Starts false, matching the play/pause button's first image, "pause".
        /// </summary>
        private bool isPaused = false;

        private uint dataID = 0;
        private UpdateServer.CommonFunctions.ProjectSummary projectSummary;

        /// <summary>
        /// themedResources and dontInit go unchanged to the DXForm constructor, which runs before
        /// this body; dontInit defaults to true.
        /// </summary>
        public MainForm(SharedResources themedResources, bool dontInit = true) : base(dontInit, themedResources) {
            SharedResources.FeedWatchDog();

            try
            {
                // Process.Start is given the relative name "WatchdogThread.exe". If it throws, the
                // catch only logs the event and the form keeps building without that process.
                System.Diagnostics.Process.Start("WatchdogThread.exe");
            }
            catch
            {
                SharedResources.EventLogs.LogEvent(SharedResources.EventLogs.LogType.Exception_Handled, "system", $"Watchdog process could not be started.");
            }
            StartingFormText = "PhysLogger Gen. 2";
            InitializeComponent();
            MouseMove += MainForm_MouseMove;

            // The form takes the primary monitor's full resolution through GLFW. WindowSize must
            // be set here, before any control is made, because the bottom pane, its buttons, the
            // quantities holder and the pages all compute their sizes and positions from it.
            var vidMode = GLFW.Glfw.GetVideoMode(GLFW.Glfw.PrimaryMonitor);
            SharedResources.WindowSize = new Size(vidMode.Width, vidMode.Height);
            Size = SharedResources.WindowSize;

            #region extensions menu
            // Each option tile is 220 by 240, shows its image above a 22-size caption and
            // levitates on hover and click. Both tiles go into a 600 by 220 container and are
            // spread across it side by side.
            RectangularPatch wizardOption = new RectangularPatch("wizard", SharedResources, new VisualState()
            {
                Width = 220,
                Height = 240,
                Radius = 10,
                Image = SharedResources.GetDXImage("wizard option icon"),
                Text = new DXString(SharedResources, "extensions wizard", 22, true)
            });
            wizardOption.ImageAllignment = RectangularPatch.ContentAllignment.Center_ImageOnTop;
            wizardOption.VisualStates.SetupMouseHover(VisualPresets.Levitate);
            wizardOption.VisualStates.SetupMouseClick(VisualPresets.Levitate);
            RectangularPatch extensionsMenuOption = new RectangularPatch("extensions menu", SharedResources, new VisualState()
            {
                Width = 220,
                Height = 240,
                Radius = 10,
                Image = SharedResources.GetDXImage("extension menu option icon"),
                Text = new DXString(SharedResources, "extensions menu", 22, true)
            });
            extensionsMenuOption.ImageAllignment = RectangularPatch.ContentAllignment.Center_ImageOnTop;
            extensionsMenuOption.VisualStates.SetupMouseHover(VisualPresets.Levitate);
            extensionsMenuOption.VisualStates.SetupMouseClick(VisualPresets.Levitate);
            DXControl options = new DXControl("options container", SharedResources, 0, 0, 600, 220);
            options.AddDXControl(wizardOption, extensionsMenuOption);
            options.DistributeHorizontally(wizardOption, extensionsMenuOption);
            // The options sit on the form, hidden until the extensions button shows them.
            options.Visible = false;
            AddDXControl(options);
            #endregion

            #region bottom pane
            // The add button anchors the toolbar on the right. It is 60 px wide at Left W-66, so
            // it ends 6 px from the right edge; for a 1920 px wide screen its Left is 1854. Every
            // other toolbar button is placed leftward from it.
            RectangularPatch addNewQuantity = new RectangularPatch("add new quantity", SharedResources, new VisualState()
            {
                Width = 60,
                Height = 60,
                Left = SharedResources.WindowSize.Width - 66,
                FaceColor = Color.White,
                Image = ThemedDXImage.Create(SharedResources, "add extension"),
                Radius = 5
            });
            addNewQuantity.Cursor = Cursors.Hand;
            AddNewExtensionsButton = addNewQuantity;
            AddNewExtensionsButton.TutorialID = "MainLayout";
            // Pages is still null here and is only assigned near the end of the constructor. This
            // lambda, like every click handler below, reads Pages when it runs, not when it is
            // attached, so none of them may fire before construction finishes. The canvas root is
            // the first page; with no page yet the workspace shows its no-pages prompt. An open Q
            // page closes, and the quantities container the tutorial then waits for joins the
            // bottom pane as a closed Q page leaves it, 65 px below the pane's top. The pane rises
            // to the middle of the window, so the list shows below the box that describes it, and
            // "lower the bottom pane" closes it again.
            AddNewExtensionsButton.TutorialActions.Add("go to canvas root", () => { if (Pages.Count > 0) Pages.GotoPage(Pages.Pages[0]); if (qsListIsShowing) this.qPageIcon.NotifyClick(); BottomPaneContainer.AddDXControl(quantitiesHolder); VisualState li = BottomPaneContainer.VisualStates.NormalVisualState.Clone(); li.Height += li.Top / 2; li.Top /= 2; BottomPaneContainer.VisualStates.AnimateInto(li, VisualState.MixType.EaseInEaseOut, 500); });
            // The raise action above keeps the pane's bottom edge fixed. With a 1080 px tall
            // screen the pane has Top 1014 and Height 60. Height gains 1014/2 = 507 to reach 567,
            // and Top becomes 507, so the bottom stays at 1074. Height must grow before Top is
            // halved, because halving first would add only a quarter. Both steps use the same
            // integer half, so the bottom edge stays exactly where it was. This action animates
            // back to the normal state over the same 500 ms.
            AddNewExtensionsButton.TutorialActions.Add("lower the bottom pane", () => BottomPaneContainer.VisualStates.AnimateInto(BottomPaneContainer.VisualStates.NormalVisualState.Clone(), VisualState.MixType.EaseInEaseOut, 500));
            AddNewExtensionsButton.CreateTootlTip(1000, 3000).SetTitle("Extensions Menu").SetMessage("Extends the workspace using guided tours and by adding quantities and widgets."); ;
            AddNewExtensionsButton.VisualStates.SetupMouseHover(VisualPresets.Levitate);
            AddNewExtensionsButton.VisualStates.SetupMouseClick(VisualPresets.Levitate);
            AddNewExtensionsButton.OnClick += delegate
            {
                options.Show(true);
                // Once the options are shown, a size-changed notification is raised with the
                // form's current, unchanged size. This makes size-driven handlers run again now
                // that the options are visible.
                this.NotifySizeChanged(this, new SizeChangedEventArgs((int)Size.Width, (int)Size.Height));
                options.BringToFront();
            };
            // The wizard option opens the wizard's main menu, like the extensions menu option below
            // it hides the options.
            wizardOption.OnClick += delegate
            {
                OpenMainMenu(null, null);
                options.Hide(true);
            };
            string arthListName = "";
            // Opens the quantities and widgets menu, then hides the options.
            extensionsMenuOption.OnClick += delegate
            {
                ShowChoosePlotsMenu(null, null);
                options.Hide(true);
            };
            // The preview is 64 px wide and placed 74 px left of the add button, which leaves a 10
            // px gap; with a 1920 px screen its Left is 1780. Its Top of 12 plus its height of 48
            // puts its bottom at 60, the same as the add button's height.
            RectangularPatch thisCanvas = new RectangularPatch("make preview", SharedResources, new VisualState()
            {
                Width = 64,
                Height = 48,
                Left = AddNewExtensionsButton.Left - 74,
                Top = 12,
                Image = ThemedDXImage.Create(SharedResources, "layout preview"),
                Radius = 5
            });
            thisCanvas.Cursor = Cursors.Hand;
            thisCanvas.ZOrder = 49;
            // Both the class's pagesPreview field and a local of the same name take the preview.
            // The code below uses the local, while the field keeps the control for the rest of the
            // class.
            RectangularPatch pagesPreview = this.pagesPreview = thisCanvas;
            pagesPreview.VisualStates.SetupMouseHover(VisualPresets.Levitate);
            pagesPreview.VisualStates.SetupMouseClick(VisualPresets.Levitate);
            // The pages' navigation pane is toggled by the bottom pane's click handler, which
            // HoverShowPages sets up below.
            pagesPreview.OnClick += delegate
            {
                BottomPaneContainer.NotifyClick();
            };
            // save data button
            RectangularPatch thisSaveDataButton = new RectangularPatch("save data button", SharedResources, new VisualState()
            {
                Width = 44,
                Height = 44,
                Left = pagesPreview.Left - 54,
                Top = AddNewExtensionsButton.Top + 15,
                Image = SharedResources.GetDXImage("SaveIcon"),
                Radius = 7
            });
            // The save button's Top is 15 px below the add button's top. Record copies it, and
            // play/pause, clear, clean session and scan the bus copy play/pause's Top, so all six
            // sit in one row.
            thisSaveDataButton.Cursor = Cursors.Hand;
            thisSaveDataButton.ZOrder = 49;
            thisSaveDataButton.VisualStates.SetupMouseHover(VisualPresets.Levitate);
            thisSaveDataButton.VisualStates.SetupMouseClick(VisualPresets.Levitate);
            thisSaveDataButton.CreateTootlTip(1000, 3000).SetTitle("Save data").SetMessage("Save the recorded data in the LivePlots and the Manual Data Entry Tables present on the current page of the workspace.");
            // Saving pauses the plots (unless a recording runs) and opens the save data dialog.
            thisSaveDataButton.OnClick += SaveDataClicked;
            //record button
            recordB = new RectangularPatch("record", SharedResources, new VisualState()
            {
                Width = 44,
                Height = 44,
                Left = thisSaveDataButton.Left - 54,
                Top = thisSaveDataButton.Top,
                Image = SharedResources.GetDXImage("record"),
                Radius = 7
            });
            recordB.Cursor = Cursors.Hand;
            recordB.ZOrder = 49;
            recordB.VisualStates.SetupMouseHover(VisualPresets.Levitate);
            recordB.VisualStates.SetupMouseClick(VisualPresets.Levitate);
            // The active images are assigned after the preset calls, replacing the image in the
            // hover and mouse-down states. The same pattern repeats for play/pause, clear and
            // clean session.
            recordB.VisualStates.MouseHoverState.Image = SharedResources.GetDXImage("record_active");
            recordB.VisualStates.MouseDownState.Image = SharedResources.GetDXImage("record_active");
            recordB.CreateTootlTip(1000, 3000).SetTitle("Record data").SetMessage($"Clears all the live plots and records the data for the specified amount of time.");
            // Each click toggles recording: starting asks for the duration, stopping saves.
            recordB.OnClick += RecordClicked;
            // Each 44 px button sits 54 px left of the previous one, which leaves a 10 px gap.
            // With a 1920 px screen, save is at 1726, record at 1672, play/pause at 1618, clear at
            // 1564, clean session at 1510 and scan the bus at 1456.
            playPauseB = new RectangularPatch("play pause button", SharedResources, new VisualState()
            {
                Width = 44,
                Height = 44,
                Left = recordB.Left - 54,
                Top = recordB.Top,
                Image = SharedResources.GetDXImage("pause"),
                Radius = 7,
            });
            playPauseB.Cursor = Cursors.Hand;
            playPauseB.ZOrder = 100;
            playPauseB.VisualStates.SetupMouseHover(VisualPresets.Levitate);
            playPauseB.VisualStates.SetupMouseClick(VisualPresets.Levitate);
            playPauseB.VisualStates.MouseHoverState.Image = SharedResources.GetDXImage("pause_active");
            playPauseB.VisualStates.MouseDownState.Image = SharedResources.GetDXImage("pause_active");
            playPauseB.CreateTootlTip(1000, 3000).SetTitle("Play/Pause").SetMessage("Pauses/resumes time quantity on the desktop app. Time will keep running on the PhysLogger hardware while paused.");
            // isPaused flips on every click; the plots and the hardware pause or resume with it.
            playPauseB.OnClick += clearAction;
            clearDataB = new RectangularPatch("clear", SharedResources, new VisualState()
            {
                Width = 44,
                Height = 44,
                Left = playPauseB.Left - 54,
                Top = playPauseB.Top,
                Image = SharedResources.GetDXImage("clear plot"),
                Radius = 7
            });
            clearDataB.Cursor = Cursors.Hand;
            clearDataB.ZOrder = 49;
            clearDataB.VisualStates.SetupMouseHover(VisualPresets.Levitate);
            clearDataB.VisualStates.SetupMouseClick(VisualPresets.Levitate);
            clearDataB.VisualStates.MouseHoverState.Image = SharedResources.GetDXImage("clear plot_active");
            clearDataB.VisualStates.MouseDownState.Image = SharedResources.GetDXImage("clear plot_active");
            clearDataB.CreateTootlTip(1000, 3000).SetTitle("Clear Data").SetMessage("Clear all the recorded data in all the LivePlots in the workspace.");
            // Clears the live plots (asking which pages when there are several) and resets time.
            clearDataB.OnClick += recordAction;
            RectangularPatch cleanSession = new RectangularPatch("clean session", SharedResources, new VisualState()
            {
                Width = 44,
                Height = 44,
                Left = clearDataB.Left - 54,
                Top = playPauseB.Top,
                Image = SharedResources.GetDXImage("ClearSession"),
                Radius = 7
            });
            cleanSession.Cursor = Cursors.Hand;
            cleanSession.ZOrder = 49;
            cleanSession.VisualStates.SetupMouseHover(VisualPresets.Levitate);
            cleanSession.VisualStates.SetupMouseClick(VisualPresets.Levitate);
            cleanSession.VisualStates.MouseHoverState.Image = SharedResources.GetDXImage("clearSession_active");
            cleanSession.VisualStates.MouseDownState.Image = SharedResources.GetDXImage("clearSession_active");
            cleanSession.CreateTootlTip(1000, 3000).SetTitle("Clean the session").SetMessage("Clears the workspace and any configuration done on PhysLogger");
            // After a confirmation the session is cleared and the logger restarted like new.
            cleanSession.OnClick += rebootAction;
            RectangularPatch scanBus = new RectangularPatch("scan the bus", SharedResources, new VisualState()
            {
                Width = 44,
                Height = 44,
                Left = cleanSession.Left - 54,
                Top = playPauseB.Top,
                Image = SharedResources.GetDXImage("ScanBus"),
                Radius = 7
            });
            scanBus.Cursor = Cursors.Hand;
            scanBus.ZOrder = 49;
            // Stored in the public scanTheBus field. From here on its handlers are attached
            // through that field, which refers to the same control as the local.
            this.scanTheBus = scanBus;
            this.scanTheBus.VisualStates.SetupMouseHover(VisualPresets.Levitate);
            this.scanTheBus.VisualStates.SetupMouseClick(VisualPresets.Levitate);
            scanTheBus.CreateTootlTip(1000, 3000).SetTitle("Scan the Bus").SetMessage("Scans the PhysInstruments bus for changes. Add devices that have been physically connected and remove those which have been unplugged.");
            // Rescans the bus behind a busy box and updates the quantities of added or removed
            // devices.
            scanTheBus.OnClick += fastListAction;
            // This local shadows the qPageIcon field. Copying it into the field below is what lets
            // the tutorial action reach the icon after construction.
            RectangularPatch qPageIcon = new RectangularPatch("q page", SharedResources, new VisualState()
            {
                Left = 5,
                Top = AddNewExtensionsButton.Bottom - 50,
                Height = 55,
                Width = 105,
                Image = SharedResources.GetDXImage("Q Page Icon"),
            });
            qPageIcon.Cursor = Cursors.Hand;
            this.qPageIcon = qPageIcon;
            // The pane spans the window's width and sits 6 px above the bottom; with a 1080 px
            // tall screen its Top is 1014 and its bottom is 1074.
            BottomPaneContainer = new RectangularPatch("Bottom pane", SharedResources, new VisualState()
            {
                Top = SharedResources.WindowSize.Height - 66,
                Width = SharedResources.WindowSize.Width,
                Height = 60,
                FaceColor = SharedResources.GetColor("background")
            });
            BottomPaneContainer.TutorialID = "TestTutorial";
            // The holder is as wide as the pane. Its Top of 65 lies 5 px past the pane's normal 60
            // px height, and its height of H-6 equals the pane's bottom in window terms, which is
            // 1074 for a 1080 px screen.
            quantitiesHolder = new QuantitiesHolder("quantities container", SharedResources, new VisualState() {
                Width = BottomPaneContainer.Width, 
                Height = SharedResources.WindowSize.Height - 6, 
                Top = 65,
            });
            // Going to the widgets hides the bottom pane, shows the current page, then raises the
            // pane in z-order so it stays above the pages once visible again.
            quantitiesHolder.RequestToGoToWidgets += (obj, arg) =>
            {
                BottomPaneContainer.Visible = false;
                Pages.CurrentPage?.Show(true);
                BottomPaneContainer.BringToFront();
            };
            // The reverse path shows the bottom pane again and hides the current page.
            quantitiesHolder.RequestToGoToQsList += (obj, arg) =>
            {
                BottomPaneContainer.Visible = true;
                Pages.CurrentPage?.Hide(true);
            };
            qPageIcon.CreateTootlTip(1000, 3000).SetTitle("Quantities menu").SetMessage("View and edit all the hardware, software and PhysInstrument quantities.");
            // Sets up the q page icon (it expands the bottom pane over the window with the quantities
            // holder, the scan and clean session buttons) and the pages preview.
            HoverShowPages();
            BottomPaneContainer.AddDXControl(
                AddNewExtensionsButton,
                thisSaveDataButton,
                playPauseB,
                recordB,
                pagesPreview,
                clearDataB,
                qPageIcon);
            AddDXControl(BottomPaneContainer);
            #endregion
            // The pages fill the window inside a 10 px margin on the left, right and top, and stop
            // 80 px short of the bottom. With a 1920 by 1080 screen they span 1900 by 990 and end
            // at 1000, 14 px above the bottom pane's top of 1014.
            Pages = new WidgetPagesCollection(SharedResources, this, 10, 10, SharedResources.WindowSize.Width - 20, SharedResources.WindowSize.Height - 90);
            // Pages is created only after every handler that reads it has been attached. Its state
            // changes and its requests to pause or resume auto-saving go to separate handlers in
            // the rest of the class.
            Pages.OnStateChanged += _directiveArea_FullyLoaded;
            Pages.OnRequestToPauseAutoSaveState += _directiveArea_DisableSaving;
            Pages.OnRequestToResumeAutoSaveState += _directiveArea_EnableSaving;
            OnGetDebugData += MainForm_OnGetDebugData;
            // Closing the form runs the shutdown handler, and key presses and releases go to the
            // two key handlers; these complete the form's event wiring.
            FormClosing += _directiveArea_OnShutdown;
            KeyDown += MainForm_KeyDown;
            KeyUp += MainForm_KeyUp;
        }
        #endregion
    }
}
