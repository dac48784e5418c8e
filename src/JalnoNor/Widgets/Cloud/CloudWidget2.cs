/*
 * Shows a table of readings from a cloud logging device: a serial-number column on the left, one
 * column for each quantity dropped onto the widget, and a top panel with a settings icon, an
 * editable title and a start/pause icon. The constructor builds the controls. Then either begin (a
 * new widget) or ResumeSession (a restored one) sets CloudDevice and calls beginCommon, which
 * starts a background thread that adds a row every period milliseconds while isLogging is set.
 * Every device setting is read and written as a string property of CloudManager, so nothing that
 * touches it may run before CloudDevice is set. DataColumns is changed on the UI side under its
 * own lock, and the feed and scroll threads walk copies of it.
 */
using FolderDialog.Bll;
using JalnoNor.Controls;
using JalnoNor.Controls.Quantity;
using JalnoNor.Forms;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Wizard;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace JalnoNor.Widgets.Cloud
{
    public class CloudWidget2 : RectangularPatch, IPhysLoggerWidget
    {
        public bool IgnoreStateChanges { get; set; } = false;
        /// <summary>
        /// Numbers the rows. The count of its DataPoints is the row count, which the feed thread
        /// and DropQuantity both rely on.
        /// </summary>
        SrNoColumn srNoColumn;
        /// <summary>
        /// Columns in left-to-right order. ResetSizes lays them out in this order, and SaveSession
        /// stores them in this order. Adding and removing lock on the list itself.
        /// </summary>
        List<QuantityColumn> DataColumns = new List<QuantityColumn>();
        /// <summary>
        /// Height in pixels reserved for the top panel. The columns, the scroll bar and the
        /// placeholder label all start below it.
        /// </summary>
        float topPanelHeight = 70;
        DXControl TopPanel;
        DropZone newQDropZone;
        RectangularPatch ActiveIcon;
        DXTextBoxWrapper CloudTitle;
        RectangularPatch CloudConfigIcon;
        DXScrollBar scrollBar;
        RectangularPatch atLeastOneQLabel;
        JalnoNor.Hardware.PhysLoggerHW HW;
        /// <summary>
        /// Gap between columns, and between the serial-number column and the first quantity column,
        /// as used in ResetSizes.
        /// </summary>
        float padding = 10;
        /// <summary>
        /// Scroll offset actually applied to the columns. smoothScrollLoop moves it a step at a
        /// time toward ScrollInPx.
        /// </summary>
        float appliedScrollPx=0;
        /// <summary>
        /// Mirrors the device's "pause logging" property, where "0" means logging. The feed thread
        /// adds rows only while this is true.
        /// </summary>
        bool isLogging = false;
        /// <summary>
        /// Volatile because NotifyWidgetRemoved sets it on one thread while the feed thread polls
        /// it. Once it is set, the feed loop ends and is not restarted.
        /// </summary>
        volatile bool feedStopped = false;

        public CloudWidget2(string name, SharedResources themedResources, PhysLoggerHW HW, float left, float top, float width, float height) : base(name, themedResources, new VisualState(left, top, width, height, 1))
        {
            // Records the creation of this widget with its class and its initial position and
            // size.
            PhysLoggerMath.PhysLoggerAction.CreateWidget.Register
                (SharedResources, ClassID, Left, Top, Width, Height);

            this.HW = HW;
            TopPanel = new RectangularPatch("right panel", themedResources, 0, 0, Width, topPanelHeight);
            TopPanel.Anchor = AnchorStyles.Left | AnchorStyles.Right |
                              AnchorStyles.Top;

            CloudConfigIcon = new RectangularPatch("configure", this.SharedResources,
                new VisualState { Width = 85, Height = 65, 
                Image = this.SharedResources.GetDXImage("cloud widget"), Radius = 8, FaceColor = (ThemedColor) themedResources.GetColor("background") });
            CloudConfigIcon.Cursor = Cursors.Hand;
            // The title fills the space between the settings icon and the start/pause icon. If the
            // icon's right edge is at 85 and the widget is 600 wide, the title is 600 - 95 - 100 =
            // 405 wide.
            CloudTitle = new DXTextBoxWrapper("title", this.SharedResources, new PointF(CloudConfigIcon.Right + 10, 0),
                new SizeF(Width - (CloudConfigIcon.Right + 10) - 100, CloudConfigIcon.Height),
                Color.Transparent, new DXString(this.SharedResources, "", 30),
                FoldableButton.FoldingStyle.None, 0);
            CloudTitle.ImageAllignment = ContentAllignment.Fill_ImageOnRight;
            CloudTitle.Anchor = AnchorStyles.Left | AnchorStyles.Right |
                              AnchorStyles.Top;

            CloudConfigIcon.VisualStates.SetupMouseHover(VisualPresets.Levitate);
            CloudConfigIcon.VisualStates.SetupMouseClick(VisualPresets.Levitate, null);
            CloudConfigIcon.OnClick += CloudConfigIcon_OnClick;

            //cloud active
            ActiveIcon = new RectangularPatch("cloud log", this.SharedResources, 
                new VisualState { Width = 44, Height = 44, Left = Width - 49, Top = 5,
                    Image = this.SharedResources.GetDXImage("cloud_log"), Radius = 7 });
            ActiveIcon.Cursor = Cursors.Hand;
            ActiveIcon.Anchor = AnchorStyles.Right | AnchorStyles.Top;
            ActiveIcon.ZOrder = 49;

            ActiveIcon.VisualStates.SetupMouseHover(VisualPresets.Levitate);
            ActiveIcon.VisualStates.SetupMouseClick(VisualPresets.Levitate, null);
            ActiveIcon.VisualStates.MouseHoverState.Image = this.SharedResources.GetDXImage("cloud_log_active");
            ActiveIcon.VisualStates.MouseDownState.Image = this.SharedResources.GetDXImage("cloud_log_active");
            // Toggles logging. Pausing writes "pause logging" = "1" and clears isLogging, so the
            // feed thread stops adding rows while the rows already shown stay. Starting takes
            // several checks and ends in ady.
            ActiveIcon.OnClick += (s, e) =>
            {
                if (isLogging)
                {
                    CloudManager.setPropertyValue("pause logging", "1");
                    ActiveIcon.VisualStates.SetImage(this.SharedResources.GetDXImage("cloud_log"));
                    ActiveIcon.VisualStates.MouseHoverState.Image = this.SharedResources.GetDXImage("cloud_log_active");
                    ActiveIcon.VisualStates.MouseDownState.Image = this.SharedResources.GetDXImage("cloud_log_active");
                    isLogging = false;
                }
                else
                {
                    // Logging needs at least one column, since the feed thread adds no rows
                    // without one.
                    if (DataColumns.Count == 0)
                    {
                        DXMessageBox.Build(this.SharedResources, DXMessageBox.Style.Normal)
                                        .SetTitle("Something is missing...", false)
                                        .SetMessage("Before you can begin logging, you need to add some quantities to the " +
                                                    "table first.", false)
                                        .AddButton("OK", DXMessageBox.ButtonStyle.OK).ShowDialog(800);
                    }
                    else
                    {
                        // A "wifi status" other than "1" counts as not connected. The user can
                        // then go on to ady anyway, or open the settings dialog.
                        if (CloudManager.getPropertyValue("wifi status") != "1")
                        {
                            DXMessageBox.Build(this.SharedResources, DXMessageBox.Style.Inform)
                            .SetTitle("Something is not right...", false)
                            .SetMessage("PhysCloud is currently not connected to any network. If you are sure that the " +
                                        "network settings are correct, you may ignore this warning.", false)
                            .AddButton("My settings are correct", DXMessageBox.ButtonStyle.OK, ady)
                            .AddButton("Take me to the network settings", DXMessageBox.ButtonStyle.Extra, 
                            () => {
                                // Runs the same handler as a real click on the settings icon,
                                // which opens the network settings dialog.
                                CloudConfigIcon.NotifyClick();
                            })
                            .ShowDialog(800);
                            
                        }
                        else ady();
                    }
                    
                }
            };


            //dropzone
            newQDropZone = AddDropZone("add new q", 
                new RectangleF(0, 0, Width, Height),
                null);
            // The zone covers the whole widget, so a quantity can be dropped anywhere on it.
            newQDropZone.Anchor = AnchorStyles.All;
            newQDropZone.OnCheckPackageForAdvertisementRequest += (s, e) =>
            {
                if (e.Control is QuantityVisual && !isLogging)
                { 
                        // A quantity already shown in a column is refused, so each quantity
                        // appears at most once. New drops are also refused while logging, since
                        // the rows then being recorded would not line up, and when no cloud
                        // channel is free.
                        if (!DataColumns.Any(c => c.DroppedQuantity == ((QuantityVisual)e.Control).Quantity)
                            && CloudDevice.Quantities.Any(cq => cq.Usages.Count == 0 && cq != CloudManager))
                        e.Response = DropResult.Accept;
                }
            };
            // This one column is shared by the preview, cancel and drop handlers. The preview
            // creates it, a cancel removes it, and a completed drop only forgets it, so the column
            // stays in the table. A drag may come with no preview (after a drop the pointer still
            // counts as inside the hidden zone, so no enter comes): its leave removes nothing and
            // its drop adds the column.
            QuantityColumn column = null;
            // Creates the column and binds the quantity as soon as the dragged quantity hovers
            // over the zone. A null surrogate is passed here, while ResumeSession passes the saved
            // one.
            newQDropZone.OnDropPreviewRequested += (s, e) =>
            {
                var dp = (QuantityVisual)e.Control;
                var quantity = dp.Quantity;
                column = AddQuantityColumn(quantity.Title, Height);
                DropQuantity(quantity, null, column);
            };

            newQDropZone.OnDropPreviewCancel += (s, e) =>
            {
                if (column == null) return;
                RemoveColumn(column);
                column = null;
            };
            newQDropZone.OnPackageDropped += (s, e) =>
            {
                if (column == null)
                {
                    var quantity = ((QuantityVisual)e.Control).Quantity;
                    // The drag arrived without a preview, so the column is created and bound only
                    // now.
                    DropQuantity(quantity, null, AddQuantityColumn(quantity.Title, Height));
                }
                column = null;
            };
            TopPanel.AddDXControl(CloudConfigIcon, CloudTitle, ActiveIcon);
            AddDXControl(TopPanel);

            //scroll bar
            scrollBar = DXScrollBar.Create(themedResources, Width, Height - topPanelHeight, Orientation.Vertical);
            scrollBar.VisualStates.SetLeft(Width - scrollBar.Width - 6);
            scrollBar.VisualStates.SetTop(topPanelHeight);
            scrollBar.Anchor = AnchorStyles.Bottom | AnchorStyles.Right | AnchorStyles.Top;
            scrollBar.OnScrollFactorChanged += ScrollBar_OnScrollFactorChanged;
            AddDXControl(scrollBar);
            // The serial-number column has to be created before any call to ResetSizes, which
            // reads srNoColumn.Width.
            AddSrNoColumn(Height);
            ResetSizes();

            // A placeholder shown over the table area to the right of the 65-wide serial-number
            // column. DropQuantity hides it, and RemoveColumn shows it again once the last column
            // is gone.
            atLeastOneQLabel = new RectangularPatch("at least one q", themedResources,
                new VisualState
                {
                    Width = Width - 6 - 65,
                    Height = Height - topPanelHeight,
                    Left = 65,
                    Top = topPanelHeight,
                    Radius = 5,
                    BorderThickness = 1,
                    BorderColor = (ThemedColor)Color.Gray,
                    Text = new DXString(this.SharedResources, "Drop a quantity on me to begin")
                    {
                        Color = (ThemedColor)Color.Gray
                    }
                });
            atLeastOneQLabel.Anchor = AnchorStyles.All;
            AddDXControl(atLeastOneQLabel);
            //scroll thread
            Thread t = null;
            OnAdded += (s, e) =>
            {
                // The scroll thread is started only once per add. The removal handler clears it,
                // which ends its loop, so the next add starts a fresh one.
                if (t != null) return;
                t = new Thread(() =>
                {
                    // The loop keeps running only while t still refers to this thread. Clearing t,
                    // or starting a new thread, ends the old loop after at most one more 30 ms
                    // step.
                    while (t == Thread.CurrentThread)
                    {
                        Thread.Sleep(30);
                        smoothScrollLoop();
                    }
                });
                t.Start();
            };
            OnRemoved += (s, e) =>
            {
                t = null;
            };
        }

        /// <summary>
        /// Builds and shows the network settings dialog on a separate thread, so the device reads,
        /// each with a timeout of up to 10 seconds, don't hold up the UI. A busy box stays up while
        /// the dialog is built.
        /// </summary>
        private void CloudConfigIcon_OnClick(object sender, MouseEventArgs e)
        {
            new Thread(() =>
            {
                var wait = DXMessageBox.Build(this.SharedResources, DXMessageBox.Preset.Busy).ShowDialog(true);
                //construct settings dialog
                var cs = JalnoNor.Controls.Quantity.QuantityVisual.BeginEditor(this.SharedResources, CloudManager, 800, 575);
                cs.AddTitle("Configure PhysCloud");
                var networksList = new DXSelectionListBox("networks", this.SharedResources, 0, 0, 400, 150, 22);
                string selectedSSID = "";
                cs.AddCustomControlsWithLabel("Available networks", networksList);
                var rescanCommSend = cs.AddDeadCommSendField("Search for networks");

                // Fills the network list from a scan on the device. It shares the variable wait
                // with the outer thread: the first scan runs while that busy box is still up and
                // reuses it. A later rescan, once wait has been cleared, opens its own busy box
                // and closes it again.
                void createNetworksList()
                {
                    networksList.ClearItems();
                    networksList.AddItem("Searching...", null, false).CanReceiveMouseClick = false;
                    bool closeThisWait = false;
                    if (wait == null)
                    {
                        wait = DXMessageBox.Build(this.SharedResources, DXMessageBox.Preset.Busy).ShowDialog(true);
                        closeThisWait = true;
                    }
                    // "refssid" returns the number of networks found, waiting up to 10 s. A reply
                    // of "3" means ssid0, ssid1 and ssid2 are then read, each waiting up to 4 s.
                    string refScanRslt = CloudManager.getPropertyValue("refssid", 10000);
                    int refScans;
                    // An unreadable scan count is taken as no networks, so the list and any busy
                    // dialog opened here are still brought to an end.
                    try { refScans = int.Parse(refScanRslt); } catch { refScans = 0; }
                    List<string> ssids = new List<string>();
                    for (int i = 0; i < refScans; i++)
                    {
                        string ssid = CloudManager.getPropertyValue("ssid" + i, 4000);
                        ssids.Add(ssid);
                    }
                    // The currently configured network is kept only if the scan found it.
                    // Otherwise selectedSSID is emptied, and Save then refuses until a network is
                    // chosen.
                    selectedSSID = CloudManager.getPropertyValue("ssid");
                    networksList.ClearItems();
                    ssids = ssids.Distinct().ToList();//remove duplicates
                    if (!ssids.Contains(selectedSSID)) selectedSSID = "";
                    foreach (string ssid in ssids)
                    {
                        var listItem = networksList.AddItem(ssid, null, ssid == selectedSSID);
                        // Each item captures its own ssid. Selecting it sets the value that Save
                        // writes to the device.
                        listItem.OnSelected += (s2, e2) =>
                        {
                            selectedSSID = ssid;
                        };
                        listItem.ImageAllignment = ContentAllignment.Fill_ImageOnRight;
                        listItem.ImageToTextPadding = 20;
                    }
                    // A placeholder that cannot be clicked, so the empty list still explains
                    // itself and sets no SSID.
                    if (ssids.Count==0)
                    networksList.AddItem("No networks found", null, false).CanReceiveMouseClick = false;
                    if (closeThisWait)
                    {
                        wait.CloseDialog();
                        wait = null;
                    }
                }

   
                // Each rescan runs on its own thread, so the dialog stays responsive during the up
                // to 10 s scan.
                rescanCommSend.OnClick += (se, e2) =>
                {
                    new Thread(() =>
                    {
                        createNetworksList();
                    }).Start();
                };
                rescanCommSend.VisualStates.NormalVisualState.FaceColor = (ThemedColor)this.SharedResources.GetColor("background");
                rescanCommSend.VisualStates.NormalVisualState.Text.Color = (ThemedColor)this.SharedResources.GetColor("text");
                //read the current WiFi settings
                bool regularMode = CloudManager.getPropertyValue("wifi mode", 3000) == "1";
                string unameStr = CloudManager.getPropertyValue("user name", 3000);
                string pwdStr = CloudManager.getPropertyValue("password", 3000);
                // The first scan starts now and runs while the rest of the dialog is built.
                new Thread(() =>
                {
                    createNetworksList();
                }).Start();

                DXSelectionListBox networkModeListbox = (DXSelectionListBox)cs.AddOptionsListField("This WiFi uses", 100, false);
                var regularModeListItem = networkModeListbox.AddItem("an SSID and password", null, regularMode);
                var unameModeListItem = networkModeListbox.AddItem("a user name and passowrd", null, !regularMode);


                DXControl regModeFieldToContain = new DXControl("settings contrainer", this.SharedResources, 0, 0, 400, 300);


                var unameTB = cs.AddDeadPropertyEditField("User name", unameStr, false);
                var pwdTB = cs.AddDeadPropertyEditField("Password", pwdStr, false);

                // A semi-transparent cover of the same size as the user-name field. It is laid
                // over that field in SSID-and-password mode and removed when user-name mode is
                // chosen.
                RectangularPatch curtain = new RectangularPatch("curtain", this.SharedResources, new VisualState
                {
                    Width = unameTB.Width,
                    Height= unameTB.Height,
                    FaceColor = (ThemedColor)this.SharedResources.GetColor("background"),
                    Opacity = 0.8f
                });
                curtain.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
                if (regularMode) unameTB.AddDXControl(curtain);
                regularModeListItem.OnSelected += (s2, e2) =>
                {
                    unameTB.AddDXControl(curtain);
                };
                unameModeListItem.OnSelected += (s2, e2) =>
                {
                    unameTB.RemoveDXControl(curtain);
                };
                // Saving requires a network to have been picked from the scan list.
                cs.AddDeadCommSendField("Save and connect").OnClick += (s2, e2) =>
                {
                    if (selectedSSID=="")
                    {
                        DXMessageBox.Build(this.SharedResources, DXMessageBox.Style.Error)
                                    .SetTitle("Something is missing...", false)
                                    .SetMessage("Kindly set an SSID first", false)
                                    .AddButton("OK", DXMessageBox.ButtonStyle.OK).ShowDialog(800);
                        return;
                    }
                    var saveWait = DXMessageBox.Build(this.SharedResources, DXMessageBox.Preset.Busy).ShowDialog(true);
                    // Writes every setting with a 3 s timeout. The user name goes into both "user
                    // name" and "user id". The thread then asks the device to connect and polls
                    // "wifi status" once a second for up to 15 s.
                    new Thread(() =>
                    {
                        CloudManager.setPropertyValue("wifi mode", regularModeListItem.Selected ? "1" : "0", 3000);
                        CloudManager.setPropertyValue("ssid", selectedSSID, 3000);
                        CloudManager.setPropertyValue("user name", unameTB.Text, 3000);
                        CloudManager.setPropertyValue("user id", unameTB.Text, 3000);
                        CloudManager.setPropertyValue("password", pwdTB.Text, 3000);
                        CloudManager.setPropertyValue("connect now", "1", 3000);
                        DateTime now = DateTime.Now;
                        while ((DateTime.Now - now).TotalSeconds < 15)
                        {
                            if (CloudManager.getPropertyValue("wifi status") == "1")
                            { break; }
                            Thread.Sleep(1000);
                        }


                        // Status is checked again after the wait, since the loop may end by timing
                        // out. Either outcome closes the busy box.
                        if (CloudManager.getPropertyValue("wifi status")=="1")
                        {
                            //successfully connected
                            DXMessageBox.Build(this.SharedResources, DXMessageBox.Style.Inform)
                            .SetTitle("All done!")
                            .SetMessage("Successfully connected to the network")
                            .AddButton("OK", DXMessageBox.ButtonStyle.OK).ShowDialog(800);
                            saveWait.CloseDialog();
                        }
                        else
                        {
                            DXMessageBox.Build(this.SharedResources, DXMessageBox.Style.Inform)
                            .SetTitle("PhysCloud could not connect to your network")
                            .SetMessage("I want to")
                            .AddButton("modify the settings", DXMessageBox.ButtonStyle.OK, ()=> { saveWait.CloseDialog(); } )
                            .AddButton("continue anyway", DXMessageBox.ButtonStyle.Extra, () => { saveWait.CloseDialog(); })
                            .ShowDialog(800);
                        }

                    }).Start();
                };
                // The dialog is sized to its fields before it is shown.
                cs.Fit();
                cs.ShowDialog(true);
                // Clearing wait makes any later rescan open its own busy box.
                wait.CloseDialog();
                wait = null;
            }).Start();

        }

        /// <summary>
        /// Target scroll offset set by the scroll bar. It is zero or negative, with content moving
        /// up as it grows more negative.
        /// </summary>
        public float ScrollInPx { get; set; }=0;
        /// <summary>
        /// Called about every 30 ms by the scroll thread. Each call moves the applied offset by 20%
        /// of the remaining gap, and it stops once a step would be under 0.5 px. From 0 toward -100
        /// the offset goes to -20, then -36, then -48.8, and so on, settling within 2.5 px of the
        /// target.
        /// </summary>
        void smoothScrollLoop()
        {
            float diff = ScrollInPx - appliedScrollPx;
            diff *= 0.2f;
            if (Math.Abs(diff) >= 0.5)
            {
                string str = ToString();
                appliedScrollPx += diff;
                srNoColumn.SetScroll(appliedScrollPx);
                // A locked copy is walked because columns can be added or removed on the UI side
                // while this runs.
                foreach (var column in CopyLocked(DataColumns))
                {
                    column.SetScroll(appliedScrollPx);
                }
                // Setting the offset on the columns doesn't repaint by itself, so a redraw is
                // requested.
                NeedsToRedraw = true;
            }
        }

        /// <summary>
        /// Maps the scroll factor onto the part of the content that doesn't fit. With content 500
        /// tall (plus 10) and 330 visible, extra is 180, so a factor of 0.5 gives -90. Content that
        /// fits gives 0. With no columns the target is left unchanged.
        /// </summary>
        private void ScrollBar_OnScrollFactorChanged(object sender, EventArgs e)
        {
            if(DataColumns.Count>0)
            {
                float containerHeight = srNoColumn.DataContainer.Height +10;
                float visibleContainerHeight = srNoColumn.DataContainer.Parent.Height;
                float extra = containerHeight - visibleContainerHeight;
                if (extra > 0)
                    ScrollInPx = -scrollBar.ScrollFactor * (extra);
                else
                    ScrollInPx = 0;
            }
            
        }

        /// <summary>
        /// Binds the quantity to the column through CloudDevice. The column is already in
        /// DataColumns at this point, having been added by AddQuantityColumn.
        /// </summary>
        void DropQuantity(PhysLoggerMath.Quantity.LoggerTerminalQuantity q,
            PhysLoggerMath.Quantity.LoggerTerminalQuantity surrogate, QuantityColumn column)
        {
            atLeastOneQLabel.VisualStates.SetOpacity(0);
            column.SetupQuantityDataChannel(CloudDevice, q, surrogate);
            if(DataColumns.Count>0)
            {
                // Fills the new column with one "--" for each existing row, so its values line up
                // with the serial numbers. With 12 rows already logged, it gets 12 dashes.
                for (int i = 0; i < srNoColumn.DataPoints.Count; i++) column.FeedData("--");
            }
        }
        /// <summary>
        /// A 65-wide column at the left, starting 10 pixels below the top panel. ResetSizes then
        /// moves its top to the panel's bottom edge.
        /// </summary>
        void AddSrNoColumn(float height)
        {
            srNoColumn = new SrNoColumn("sr no", this.SharedResources, 0, topPanelHeight + 10, 65, height - topPanelHeight);
            AddDXControl(srNoColumn);
            AddDXControl(srNoColumn);
            ResetSizes();
        }
        /// <summary>
        /// Creates a column and lets it ask for its own removal. It is added under the list lock,
        /// and then every column's width is recomputed.
        /// </summary>
        QuantityColumn AddQuantityColumn(string name, float height)
        {
            QuantityColumn column = new QuantityColumn(name, this.SharedResources, topPanelHeight, 0, height - topPanelHeight);
            column.RemoveColumnRequest += (s, e) =>
            {
                RemoveColumn(column);
            };
            AddDXControl(column);
            lock (DataColumns) DataColumns.Add(column);

            ResetSizes();
            return column;
        }
        /// <summary>
        /// Besides removing the control and the list entry, this notifies the column and re-splits
        /// the width among the columns that remain. Removing the last column shows the placeholder
        /// again and clears the serial numbers, so the next run starts at 1. If logging was on, it
        /// also pauses it through the same toggle as a click, which writes "pause logging" = "1".
        /// </summary>
        void RemoveColumn(QuantityColumn c)
        {
            RemoveDXControl(c);
            lock (DataColumns) DataColumns.Remove(c);
            c.NotifyColumnRemoved();
            ResetSizes();
            if(DataColumns.Count==0)
            {
                atLeastOneQLabel.VisualStates.SetOpacity(1);
                srNoColumn.Clear();
                if (isLogging) ActiveIcon.NotifyClick();
            }
        }
        public int UIExtensionSharedQuantityStackUserIndex { get; set; }
        public int UIExtensionOutputQuantityUserIndex { get; set; }

        public UIExtension UIExtension { get; set; }
        /// <summary>
        /// Also passed to the creation record in the constructor.
        /// </summary>
        public WidgetClass ClassID => WidgetClass.CloudSetupWidget;

        public event EventHandler OnStateChanged;
        public event EventHandler RequestToRemoveTheWidget;
        /// <summary>
        /// Null until begin or ResumeSession assigns it.
        /// </summary>
        public PhysInstrumentDevice CloudDevice { get; private set; }
        /// <summary>
        /// Properties such as "period", "pause logging", "wifi status" and "cloud title" are all
        /// read and written through this quantity.
        /// </summary>
        LoggerTerminalQuantity CloudManager => CloudDevice.TryGetManager();

        /// <summary>
        /// Splits the width left after the serial-number column, the scroll bar area and the
        /// padding evenly among the columns. For an 800-wide widget with a 20-wide scroll bar and 3
        /// columns: (800 - 75 - 32 - 10 - 20) / 3 = 221. The lefts are then 75, 306 and 537. With
        /// no columns, only the serial-number column is placed.
        /// </summary>
        void ResetSizes()
        {
            float width = Width;
            float left = 0;
            float qwidth = (Width - (srNoColumn.Width + padding) - (scrollBar.Width + 12) - padding - padding * (DataColumns.Count - 1)) / DataColumns.Count;
            foreach (var column in DataColumns)
            {
                column.VisualStates.SetLeft(left + srNoColumn.Width + padding);
                column.VisualStates.SetWidth(qwidth);
                left += qwidth + padding;
                column.VisualStates.SetTop(topPanelHeight);
                column.VisualStates.SetHeight(Height - topPanelHeight);
            }
            srNoColumn.VisualStates.SetTop(topPanelHeight);
            srNoColumn.VisualStates.SetHeight(Height - topPanelHeight);

        }
        public void AddedToPage(WidgetHolder widgetHolder, bool forceDontAddToExtension)
        {
        }

        public void AttachToExternalUI(UIExtension uiExtension)
        {
            UIExtension = uiExtension;
        }

        /// <summary>
        /// Rows are added by the feed thread started in beginCommon, not by this call.
        /// </summary>
        public void FeedData(uint dataID)
        {
        }

        public int GetOutputQuantitiesSaveID()
        {
            return UIExtensionOutputQuantityUserIndex;
        }

        public int GetSharedUIQStackSaveID()
        {
            return UIExtensionSharedQuantityStackUserIndex;
        }

        /// <summary>
        /// Heights of 200 or less are rejected, as are widths of 400 or less below.
        /// </summary>
        public bool IsHeightValid(float v)
        {
            return v > 200;
        }

        public bool IsWidthValid(float v)
        {
            return v > 400;
        }

        public void NotifyTimeStopped()
        {
        }

        public void NotifyUserResized()
        {
            ResetSizes();
        }

        /// <summary>
        /// Stops the feed thread before the columns go. The columns are removed over a copy because
        /// RemoveColumn changes the list. Removing the last column also pauses logging on the
        /// device if it was active, before the manager's usages are cleared.
        /// </summary>
        public void NotifyWidgetRemoved()
        {
            feedStopped = true;
            foreach(var c in DataColumns.ToArray()) RemoveColumn(c);
            CloudManager.Usages.Clear();
        }

        public void OnQuantityRemovedFromHW(PhysLoggerMath.Quantity.LoggerTerminalQuantity q)
        {
            // FindAll returns a separate list, so removing columns while walking it is allowed.
            foreach (var c in DataColumns.FindAll(c => c.DroppedQuantity == q)) RemoveColumn(c);
        }

        public void SaveOutputQuantittiesUserID(int uIExtensionUserIndex)
        {
            UIExtensionOutputQuantityUserIndex = uIExtensionUserIndex;
        }
        /// <summary>
        /// Stores the title, the device's index in HW.Devices and, for each column in order, a
        /// child node "c0", "c1" and so on. Each node holds the QIndex of the dropped quantity and
        /// of its surrogate. ResumeSession reads back the same keys.
        /// </summary>
        public void SaveSession(DataSaver data)
        {
            data.Args["title"] = CloudTitle.Text;
            data.Args["d index"] = HW.Devices.IndexOf(CloudDevice).ToString();

            data.Args["columns count"] = DataColumns.Count.ToString();
            for (int i = 0; i < DataColumns.Count; i++)
            {
                DataSaver columnSaver = new DataSaver("c" + i);
                columnSaver.Args["q index"] = DataColumns[i].DroppedQuantity.QIndex.ToString();
                columnSaver.Args["surrogate index"] = DataColumns[i].SurrogateCloudQuantity.QIndex.ToString();
                data.Nodes.Add(columnSaver);
            }
        }

        public void ResumeSession(DataSaver data)
        {
            CloudTitle.Text = data.Args["title"];
            // The saved index is used as it stands, so the device list must be in the same order
            // as when the session was saved.
            CloudDevice = HW.Devices[int.Parse(data.Args["d index"])];
            // The device's stored title replaces the one from the saved session.
            CloudTitle.Text = CloudManager.getPropertyValue("cloud title", 3000);
            CloudTitle.OnTextChanged += (s, e) =>
            {
                CloudManager.setPropertyValue("cloud title", CloudTitle.Text, 3000);
                CloudTitle.Text = CloudManager.getPropertyValue("cloud title", 3000);
            };
            // An empty title on the device is replaced there with a default.
            if (CloudTitle.Text == "") CloudManager.setPropertyValue("cloud title", "PhsCloud");

            // Picks up logging that is still active on the device, so the feed thread resumes
            // adding rows without a new start.
            if (CloudManager.getPropertyValue("pause logging") == "0")
            {
                ActiveIcon.VisualStates.SetImage(this.SharedResources.GetDXImage("cloud_live"));
                isLogging = true;
            }
            int columnsCount = int.Parse(data.Args["columns count"]);
            for(int i=0;i<columnsCount;i++)
            {
                DataSaver columnData = data.FindNode("c" + i);
                // Columns are rebuilt in their saved order, each with its saved surrogate, so the
                // same cloud channels are bound again.
                var qToDrop = HW.quantities.Qs[int.Parse(columnData.Args["q index"])];
                var surrogate = HW.quantities.Qs[int.Parse(columnData.Args["surrogate index"])];
                var column = AddQuantityColumn(qToDrop.Title, Height);
                DropQuantity(qToDrop, surrogate, column);
            }
            // Runs last, after the columns exist, so the feed thread starts with the restored
            // table.
            beginCommon();
        }

        public void SaveSharedUIQStackUserID(int uIExtensionUserIndex)
        {
            UIExtensionSharedQuantityStackUserIndex = uIExtensionUserIndex;
        }

        /// <summary>
        /// Sets up a newly created widget for a device. It sets a default title and clears the
        /// "name" property of every quantity on the device by writing "null" to it.
        /// </summary>
        internal void begin(PhysLoggerMath.Quantity.PhysInstrumentDevice device)
        {
            CloudDevice = device;
            beginCommon();
            CloudManager.setPropertyValue("cloud title", "PhysCloud", 3000);
            CloudTitle.Text = "PhysCloud";
            if (CloudManager.getPropertyValue("pause logging") == "0")
            {
                ActiveIcon.VisualStates.SetImage(this.SharedResources.GetDXImage("cloud_live"));
                isLogging = true;
            }

            foreach(var q in CloudDevice.Quantities)
            {
                q.setPropertyValue("name", "null");
            }
        }

        private void beginCommon()
        {
            // Titles are cut to 25 characters before being written, so a 30-character title sends
            // its first 25. The box then shows whatever the device reports back.
            CloudTitle.OnTextChanged += (s, e) =>
            {
                string text = CloudTitle.Text;
                if (text.Length > 25) text = text.Substring(0, 25);
                CloudManager.setPropertyValue("cloud title", text, 3000);
                CloudTitle.Text = CloudManager.getPropertyValue("cloud title", 3000);
            };
            // A device that doesn't answer (unplugged since the session was saved) reads "" here;
            // the period is then the longest there is, so no reading is taken until it answers.
            if (!int.TryParse(CloudManager.getPropertyValue("period"), out int period)) period = int.MaxValue;
            // The feed thread reads the period variable captured here, so a change made on the
            // device takes effect on the next loop without a restart.
            CloudManager.OnPropertyChanged.Subscribe(null, "period", (PropertyChangeAction pe) =>
            {
                if (!int.TryParse(CloudManager.getPropertyValue("period"), out period)) period = int.MaxValue;
            });
            // A background thread, so it doesn't keep the program alive. It runs until feedStopped
            // is set and checks about every 100 ms while idle.
            new Thread(() => 
            {
                DateTime lastSample = DateTime.Now;
                while(!feedStopped)
                {
                    // A row is due once more than period milliseconds have passed since the last
                    // one. With period at int.MaxValue, this doesn't happen for about 24.8 days.
                    if ((DateTime.Now - lastSample).TotalMilliseconds > period && isLogging)
                    {
                        if (DataColumns.Count == 0)
                        {
                            Thread.Sleep(100);
                            continue;
                        }
                        lastSample = DateTime.Now;
                        // The serial number is the count of rows plus one, so rows are numbered
                        // from 1 in order. Every row gets exactly one value per column, which
                        // keeps all columns the same length. A column can be removed meanwhile, so
                        // a copy taken under the list's lock is walked.
                        srNoColumn.FeedData((srNoColumn.DataPoints.Count + 1).ToString());
                        foreach (var column in CopyLocked(DataColumns))
                        {
                            column.FeedData(SharedResources.FormatNumber(column.DroppedQuantity.getValue()));
                        }
                        // Scrolls to the end so the newest row stays in view.
                        scrollBar.SetScroll(1);

                    }
                    else
                    {
                        Thread.Sleep(100);
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void OnDeviceRemovedFromHW(PhysLoggerMath.Quantity.PhysInstrumentDevice d)
        {
            // Only the device this widget logs from triggers a request to remove the widget.
            if (d.Is(CloudDevice)) RequestToRemoveTheWidget?.Invoke(this, new EventArgs());
        }


        /// <summary>
        /// Asks for the logging period and starts logging. The box shows the device period divided
        /// by 1000, so 2500 shows as 2, and it accepts values from 5 to 3600. An unreadable period
        /// shows 0.
        /// </summary>
        void ady()
        {
            int.TryParse(CloudManager.getPropertyValue("period"), out int period);
            DXNumericUpdownWithUnit nud = new DXNumericUpdownWithUnit("logging period", this.SharedResources, 0, 0, 320, 80, 40,
                            this.SharedResources.GetSharedFont(24, "ARIAL"), UnitCollection.Create(UnitCollection.UnitTypesEnum.TimeUS_MS_O_H))
            {
                Minimum = 5,
                Maximum = 3600,
                Value = period / 1000,
                Prefix = "I want to log a reading every ",
                Format = "F0"
            };
            DXMessageBox.Build(this.SharedResources, DXMessageBox.Style.Normal)
                                                        .SetTitle("Start Logging")
                                                        .AddMessageBoxControl(nud)
                                                        .AddButton("Start logging", DXMessageBox.ButtonStyle.OK, () =>
                                                        {
                                                            ActiveIcon.VisualStates.SetImage(this.SharedResources.GetDXImage("cloud_live"));
                                                            // The chosen value is multiplied by 1000 before
                                                            // being written, so 10 is sent as "10000". Writing
                                                            // "pause logging" = "0" then starts logging on the
                                                            // device. Cancel changes nothing.
                                                            CloudManager.setPropertyValue("period", (nud.Value * 1000).ToString());
                                                            CloudManager.setPropertyValue("pause logging", "0");
                                                            isLogging = true;
                                                        }
                                                        )
                                                        .AddButton("Cancel", DXMessageBox.ButtonStyle.Cancel).ShowDialog(800);
        }
    }
}
