/*
 * Records quantity values as rows of a table: a serial-number column on the left, one column per
 * quantity, a scroll bar and a right panel of buttons. Columns come from quantities dropped on the
 * drop zone or from new manual quantities made on the hardware object. Each new column is wired so
 * that a row-removal request from it removes that row from the serial column and from all data
 * columns, and its save request writes it to a CSV file. Taking an entry appends one cell to every
 * column. A background thread, running while the table is on a page, eases the scroll toward
 * ScrollInPx and takes timed entries. Sessions store one node per column holding the quantity's
 * index, and are resumed by rebuilding the columns from those indices.
 */
using JalnoNor.Controls;
using JalnoNor.Controls.Quantity;
using JalnoNor.Forms;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Widgets.Plotting;
using JalnoNor.Wizard;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
namespace JalnoNor.Widgets.ManualQuantityValue
{
    public class ManualDataTable : RectangularPatch, IPhysLoggerWidget
    {
        #region Member Varaibles

        /// <summary>
        /// Data columns in left-to-right order. Index 0 is the x column for GetSaveTargets, and
        /// ResetSizes lays them out in this order.
        /// </summary>
        List<Column> DataColumns;
        SrNoColumn srNoColumn;
        DXControl RightPanel;
        float rightpanelWidth;

        float padding;
        DropZone newQDropZone;
        RectangularPatch saveAll;
        RectangularPatch addManualEntryColumn, takeManualEntry, setupTimedEntry,eraseEntryB;
        DXScrollBar scrollBar;

        RectangularPatch atLeastOneQLabel;
        /// <summary>
        /// Holds the timed-entry settings as string properties: "period" in seconds, "count" of
        /// entries left (0 means no limit), and "auto", which is "1" while automatic entry runs.
        /// </summary>
        SoftLoggerTerminalQuantity timedEntryPeriodQ;
        PhysLoggerHW HW;
        #endregion

        #region Public Properties


        /// <summary>
        /// The value in pixels by which current values must be scrolled
        /// </summary>
        public float ScrollInPx { get; set; }


        /// <summary>
        /// Scroll offset actually applied to the columns; smoothScrollLoop moves it toward
        /// ScrollInPx.
        /// </summary>
        float appliedScrollPx;

        #endregion

        /// <summary>
        /// An empty table: the serial-number column, a drop zone that turns dropped quantities into
        /// columns, the scroll bar, and a right panel with the table's buttons.
        /// </summary>
        public ManualDataTable(string name, SharedResources themedResources, PhysLoggerHW hw, float left, float top, float width, float height) : base(name, themedResources, new VisualState(left, top, width, height, 1))
        {
            PhysLoggerMath.PhysLoggerAction.CreateWidget.Register(SharedResources, ClassID, Left, Top, Width, Height);
            HW = hw;
            DataColumns = new List<Column>();
            padding = 10;
            rightpanelWidth = 130;

            timedEntryPeriodQ = new SoftLoggerTerminalQuantity(SharedResources, HW);
            timedEntryPeriodQ.Title = MultilingualText.Parse(SharedResources, "Timed entry");
            // Defaults are one entry per second, no count limit, and automatic entry off.
            timedEntryPeriodQ.setPropertyValue("period", "1");
            timedEntryPeriodQ.setPropertyValue("count", "0");
            timedEntryPeriodQ.setPropertyValue("auto", "0");
            timedEntryPeriodQ.Visual = new TimedEntryPeriodQuantityVisualGenerator(SharedResources, timedEntryPeriodQ);

            RightPanel = new DXControl("right panel", SharedResources, Width - rightpanelWidth, 0, rightpanelWidth, Height)
            {
                Anchor = AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom
            };
            RectangularPatch makeButton(string text, Color faceColor, Color textColor)
            {
                // Buttons stack downward in creation order. The first sits at top 10 and each
                // later one 50 px lower (40 px high plus a 10 px gap).
                float top = RightPanel.DXControls.Count == 0 ? 10 : RightPanel.DXControls.Last().Bottom + 10;
                var b = new RectangularPatch(text, SharedResources, new VisualState()
                {
                    Left = 5,
                    Top = top,
                    Width = rightpanelWidth - 10,
                    Height = 40,
                    Radius = 6,
                    FaceColor = faceColor,
                    BorderColor = Color.LightGray,
                    BorderThickness = 1,
                    Text = new DXString(SharedResources, text, 18, false) { Color = textColor }
                })
                {
                    Cursor = Cursors.Hand
                };
                b.VisualStates.SetupMouseHover(VisualPresets.Levitate);
                b.VisualStates.SetupMouseClick(VisualPresets.Levitate);
                RightPanel.AddDXControl(b);
                return b;
            }
            takeManualEntry = makeButton("Take entry", SharedResources.GetColor("messagebox ok text"), Color.White);
            takeManualEntry.OnClick += TakeManualEntry_OnClick;
            addManualEntryColumn = makeButton("Add column", Color.White, Color.Black);
            addManualEntryColumn.OnClick += AddManualEntryColumn_OnClick;
            setupTimedEntry = makeButton("Timed entry", Color.White, Color.Black);
            setupTimedEntry.OnClick += SetupTimedEntry_OnClick;
            eraseEntryB = makeButton("Clear data", Color.White, Color.Black);
            eraseEntryB.OnClick += EraseEntryB_OnClick;
            saveAll = makeButton("Save all", Color.White, Color.Black);
            saveAll.OnClick += (s, e) => SaveAll();
            AddDXControl(RightPanel);

            scrollBar = DXScrollBar.Create(SharedResources, Width, Height, Orientation.Vertical);
            // Placed just left of the right panel with a 6 px gap.
            scrollBar.VisualStates.SetLeft(Width - rightpanelWidth - scrollBar.Width - 6);
            scrollBar.VisualStates.SetTop(0);
            scrollBar.Anchor = AnchorStyles.Bottom | AnchorStyles.Right | AnchorStyles.Top;
            scrollBar.OnScrollFactorChanged += ScrollBar_OnScrollFactorChanged;
            AddDXControl(scrollBar);

            // The serial column must exist before the prompt label below, which is placed at its
            // right edge.
            AddSrNoColumn(Height);

            // Covers the table area to the left of the right panel.
            newQDropZone = AddDropZone("add new q", new RectangleF(0, 0, Width - rightpanelWidth, Height), null);
            newQDropZone.Anchor = AnchorStyles.All;
            newQDropZone.OnCheckPackageForAdvertisementRequest += (s, e) =>
            {
                // Each quantity may fill one column only.
                if (e.Control is QuantityVisual qv && !DataColumns.Any(c => c.DroppedQuantity == qv.Quantity))
                    e.Response = DropResult.Accept;
            };
            newQDropZone.OnPackageDropped += (s, e) =>
            {
                // A dropped quantity becomes a live column. Its row-removal handler removes the
                // row from the serial column and from every data column, this one included.
                var q = ((QuantityVisual)e.Control).Quantity;
                var column = AddQuantityColumn(q.Title, Height);
                column.OnRequestToRemoveRow += (index) =>
                {
                    srNoColumn.RemoveEntryAt(index);
                    foreach (var c in DataColumns)
                    {
                        c.RemoveEntryAt(index);
                    }
                };
                column.OnSaveRequest += (s2, e2) => { SaveColumn(column); };
                // DropQuantity runs after the column is already in DataColumns, so its Count > 0
                // check holds and the new column is padded with "--" for the existing rows.
                DropQuantity(q, column);
            };

            atLeastOneQLabel = new RectangularPatch("at least one q", SharedResources, new VisualState
            {
                Left = srNoColumn.Right + padding,
                Top = 0,
                Width = Width - rightpanelWidth - scrollBar.Width - 12 - srNoColumn.Right - padding,
                Height = Height,
                Radius = 5,
                BorderThickness = 1,
                BorderColor = (ThemedColor)Color.Gray,
                Text = new DXString(SharedResources, "Drop a quantity on me or add a column to begin", 20)
                {
                    Color = (ThemedColor)Color.Gray
                }
            });
            // The prompt takes no clicks or mouse moves over the table area.
            atLeastOneQLabel.CanReceiveMouseClick = false;
            atLeastOneQLabel.CanReceiveMouseMove = false;
            atLeastOneQLabel.Anchor = AnchorStyles.All;
            AddDXControl(atLeastOneQLabel);

            // One background thread eases the scrolling and takes the timed entries; it runs
            // while the table is on a page.
            Thread t = null;
            OnAdded += (s, e) =>
            {
                // Adding the table again while the thread runs starts no second thread.
                if (t != null) return;
                t = new Thread(() =>
                {
                    DateTime lastEntry = DateTime.Now;
                    try
                    {
                        while (true)
                        {
                            // Each pass lasts about 30 ms, which sets the pace of the scroll
                            // easing and the resolution of the timed period.
                            Thread.Sleep(30);
                            smoothScrollLoop();
                            timedEntryLoop(ref lastEntry);
                        }
                    }
                    catch (ThreadInterruptedException)
                    {
                    }
                });
                t.IsBackground = true;
                t.Start();
            };
            OnRemoved += (s, e) =>
            {
                // Interrupting ends the loop through the caught ThreadInterruptedException;
                // clearing t lets the next OnAdded start a fresh thread.
                t?.Interrupt();
                t = null;
            };
        }

        /// <summary>
        /// With automatic entry on, takes an entry every "period" seconds. A positive "count" is
        /// counted down with each entry, and automatic entry stops when it reaches 0.
        /// </summary>
        void timedEntryLoop(ref DateTime lastEntry)
        {
            // While automatic entry is off, lastEntry keeps following the clock, so the first
            // entry after switching it on comes one full period later.
            if (timedEntryPeriodQ.getPropertyValue("auto") != "1")
            {
                lastEntry = DateTime.Now;
                return;
            }
            float period;
            // A missing, unparsable, zero or negative period falls back to 1 second.
            if (!float.TryParse(timedEntryPeriodQ.getPropertyValue("period"), out period) || period <= 0) period = 1;
            if ((DateTime.Now - lastEntry).TotalSeconds < period) return;
            lastEntry = DateTime.Now;
            // With no columns the period still restarts, but no row is taken.
            if (DataColumns.Count == 0) return;

            // Runs on the background thread and calls the same handler as the Take entry button.
            TakeManualEntry_OnClick(this, null);

            int count;
            // A count of 3 gives three entries (3, 2, 1, 0), and at 0 auto is set to "0". A count
            // that starts at 0 never counts down, so entries go on until auto is switched off.
            if (int.TryParse(timedEntryPeriodQ.getPropertyValue("count"), out count) && count > 0)
            {
                count--;
                timedEntryPeriodQ.setPropertyValue("count", count.ToString());
                if (count == 0) timedEntryPeriodQ.setPropertyValue("auto", "0");
            }
        }

        /// <summary>
        /// Saves the whole table to one file: the first column against all the others.
        /// </summary>
        void SaveAll()
        {
            // GetSaveTargets is empty unless there are at least two columns; a single column is
            // saved alone instead.
            var targets = GetSaveTargets();
            if (targets.Count > 0)
                targets[0].Key.SaveAgainst(SharedResources, SharedResources.GetSavedDataLocation(), targets.Select(t => t.Value).ToArray());
            else if (DataColumns.Count == 1)
                SaveColumn(DataColumns[0]);
            else
                DXMessageBox.Build(SharedResources, DXMessageBox.Style.Inform)
                               .SetTitle("Oh oh...")
                               .SetMessage("You need to add a column and take some entries first.")
                               .AddButton("OK", DXMessageBox.ButtonStyle.OK, true)
                               .ShowDialog(800);
        }

        private void SaveColumn(Column column)
        {
            if (column.DataPoints.Count == 0)
                DXMessageBox.Build(SharedResources, DXMessageBox.Style.Inform)
                               .SetTitle("Oh oh...")
                               .SetMessage("You need to take some entries first.")
                               .AddButton("OK", DXMessageBox.ButtonStyle.OK, true)
                               .ShowDialog(800);
            else
            { 
                var exportDir = SharedResources.GetSavedDataLocation();
                var localC = column;
                // The file is named after the quantity's title and placed in the saved-data
                // folder.
                string file = Path.Combine(exportDir, localC.DroppedQuantity.Title.ActiveString);

                string autoFileName = file;

                // Finds a free name: Title.csv, then Title_0.csv, Title_1.csv and so on.
                for (int i = 0; File.Exists(autoFileName + ".csv") ; autoFileName = file + "_" + i++) ;
             
                autoFileName += ".csv";

                var fs = File.OpenWrite(autoFileName);
                var sR = new StreamWriter(fs);


                // The header is "Sr. No." followed by the title with commas turned into
                // underscores, an underscore and the unit symbol, e.g. "Sr. No.,Force_N".
                sR.WriteLine("Sr. No.," + MultilingualText.Parse(SharedResources,(string)column.DroppedQuantity.Title).ActiveString.Replace(",", "_") + "_"
                    + column.DroppedQuantity.Unit.Selected.Symbol);
                // Writes one line per serial row, numbered from 1, followed by this column's cell
                // text. It relies on the column having a cell for every serial row.
                for (int index = 0; index < srNoColumn.DataPoints.Count; index++)
                {
                    sR.Write((index + 1).ToString() + ", ");

                    sR.WriteLine((column.DataPoints[index] as DXTextBoxWrapper).Text);
                    
                }
                    sR.Flush();
                fs.Flush(); fs.Close();


                DXMessageBox.Build(SharedResources, DXMessageBox.Preset.DataSaved, autoFileName).ShowNotification(600);

            }
        }

        private void EraseEntryB_OnClick(object sender, MouseEventArgs e)
        {
            // With no columns there is nothing to clear.
            if (DataColumns.Count <= 0) return;
            // The same button toggles: outside erase mode it asks how to clear, and in erase mode
            // it removes the curtains.
            if (!srNoColumn.IsErasing)

                DXMessageBox.Build(SharedResources, DXMessageBox.Style.Question)
                            .SetTitle("Clear Data")
                            .SetMessage("Which entries do you want to clear?")
                            .AddButton("i will manually erase rows", DXMessageBox.ButtonStyle.OK, () =>
                            {
                                srNoColumn.StartErasing();
                                foreach (var c in DataColumns)
                                {
                                    c.StartErasing();
                                }
                            }, true)
                            .AddButton("clear the whole table", DXMessageBox.ButtonStyle.Extra, () =>
                            {

                                // Removing row 0 until the serial column is empty clears every
                                // row, since each removal shifts the remaining rows up by one
                                // index.
                                while (srNoColumn.DataPoints.Count > 0)
                                {
                                    srNoColumn.RemoveEntryAt(0);
                                    foreach (var c in DataColumns)
                                    {
                                        c.RemoveEntryAt(0);
                                    }
                                }
                            }, true)
                            .ShowDialog(800);

            else
            {
                srNoColumn.CancelErasing();
                foreach (var q in DataColumns) q.CancelErasing();


            }
        }

        private void SetupTimedEntry_OnClick(object sender, MouseEventArgs e)
        {
           timedEntryPeriodQ.Visual.MakeEditor().ShowDialog(false);
        }

        void smoothScrollLoop()
        {

            // Each pass closes a fifth of the remaining gap. Going from 0 toward -100, the applied
            // offset moves to -20, -36, -48.8 and so on, and stops once a step falls under half a
            // pixel.
            float d= ScrollInPx - appliedScrollPx;

            d *= 0.2f;

            if (Math.Abs(d) >= 0.5)
            {
                appliedScrollPx += d;

                srNoColumn.SetScroll(appliedScrollPx);

                foreach (var cl in DataColumns)
                {
                    cl.SetScroll(appliedScrollPx);
                }

                NeedsToRedraw = true;
            }
           
        }
        private void ScrollBar_OnScrollFactorChanged(object sender, EventArgs e)
        {
            // Without data columns the scroll target is left as it was.
            if (DataColumns.Count > 0)
            {
                // Content height is the serial container's height plus 10 px; the scrollable range
                // is whatever exceeds the visible parent.
                float hc = srNoColumn.DataContainer.Height + 10;
                float hp = srNoColumn.DataContainer.Parent.Height;

                float hd = hc - hp;

                // A 500 px container gives hc 510; in a 300 px parent hd is 210, and a scroll
                // factor of 0.5 sets ScrollInPx to -105. Content that fits leaves the table
                // unscrolled.
                if (hd > 0)
                    ScrollInPx = -scrollBar.ScrollFactor * hd;
                else
                    ScrollInPx = 0;


            }
        }

        private void TakeManualEntry_OnClick(object sender, MouseEventArgs e)
        {

            // The serial cell gets the next row number, e.g. "4" when three rows exist.
            srNoColumn.FeedData( (srNoColumn.DataPoints.Count + 1).ToString() );

            foreach (var column in DataColumns)
            {
                // Every column, live or manual, records the quantity's current value formatted as
                // text.
                column.FeedData( SharedResources.FormatNumber(column.DroppedQuantity.getValue()));
            }

            // In ScrollBar_OnScrollFactorChanged a scroll factor of 1 maps to the full range -hd,
            // the bottom of the table, where the new row is.
            scrollBar.SetScroll(1);
        }


        void DropQuantity(LoggerTerminalQuantity q, Column column)
        {


            // Hides the start prompt once a column holds a quantity.
            atLeastOneQLabel.VisualStates.SetOpacity(0);
            column.DroppedQuantity = q;

            // Paired with the DeactivateFor call in RemoveColumn.
            q.ActivateFor(this);

            // Pads the new column with "--" for each existing row, so every column keeps the
            // serial column's row count.
            if (DataColumns.Count > 0)
            {
                for (int i = 0; i < srNoColumn.DataPoints.Count; i++)
                    column.FeedData("--");
            }

        }

        void AddSrNoColumn(float height)
        {
            // The serial column sits at left 0 and top 10 and is 65 px wide.
            srNoColumn = new SrNoColumn("sr no", SharedResources,0,10,65,height);
            AddDXControl(srNoColumn);
            AddDXControl(srNoColumn);
            ResetSizes();
        }

        private void AddManualEntryColumn_OnClick(object sender, MouseEventArgs e)
        {
            
            // A manual column gets a new quantity made on the hardware object, with a default
            // title, the symbol "x" and the class ID of a manually changeable quantity.
            var q = HW.MakeNewQuantity(ClassIDs.Defined.TerminalQuantity, true);
            q.Title = MultilingualText.Parse(SharedResources, "User Quantity");
            q.Symbol = "x";
            q.ClassID = ClassIDs.Defined.ManuallyChangableQuantity;
            q.Visual = QuantityVisualGenerator.Create(SharedResources, q);

            var column=AddManualQuantityColumn(q.Title, Height);


            column.OnRequestToRemoveRow += (index) =>
            {
                    srNoColumn.RemoveEntryAt(index);
                   foreach (var column in DataColumns)
                   {
                       column.RemoveEntryAt(index);
                   }
            };


            column.OnSaveRequest+=
                (s2, e2) => { SaveColumn(column); };

            DropQuantity(q, column);

        }

        ManualValueColumn AddManualQuantityColumn(string name, float height)
        {
            var column = new ManualValueColumn(name, SharedResources, 0, 0, height);

            column.RemoveColumnRequest +=
            (s, e) => { RemoveColumn(column); };

            AddDXControl(column);
            DataColumns.Add(column);
            ResetSizes();

            return column;
        }
        QuantityColumn AddQuantityColumn(string name, float height)
        {
            var column = new QuantityColumn(name,SharedResources, 0,0, height, true);

            column.RemoveColumnRequest +=(s, e) => { RemoveColumn(column); };
 
            AddDXControl(column);
            DataColumns.Add(column);
            ResetSizes();

            

            return column;

        }
        void RemoveColumn(Column c)
        {
            // A manual column's quantity was made on the hardware object for that column, so it is
            // also removed from the hardware.
            c.DroppedQuantity.DeactivateFor(this);

            if (c is ManualValueColumn)
                HW.RemoveQuantity(c.DroppedQuantity);

            RemoveDXControl(c);
            DataColumns.Remove(c);

    
            ResetSizes();

            // When the last column goes, the prompt reappears and every serial row is removed, so
            // the next column starts from an empty table.
            if (DataColumns.Count == 0)
            {
                atLeastOneQLabel.VisualStates.SetOpacity(1);
                while (srNoColumn.DataPoints.Count > 0) srNoColumn.RemoveEntryAt(0);
            }
        }

        #region Widget Interface
        public int UIExtensionSharedQuantityStackUserIndex { get; set; }
        public int UIExtensionOutputQuantityUserIndex { get; set; }
        public UIExtension UIExtension { get; set; }
        public WidgetClass ClassID => WidgetClass.ManualDataTable;
        public bool IgnoreStateChanges { get; set; }

        public event EventHandler OnStateChanged;
        public event EventHandler RequestToRemoveTheWidget;

        void ResetSizes()
        {

            float thisX = 0;
            // The width left after the serial column and padding, the scroll bar with its 12 px
            // margin, the right panel, and one padding between each pair of columns is split
            // evenly. Width 1000, serial 65, padding 10, scroll bar 20, panel 130 and 2 columns
            // give (1000-75-32-130-10-10)/2 = 371.5.
            float colWidth = (Width- (srNoColumn.Width+padding) - (scrollBar.Width+12) - rightpanelWidth -padding -padding*(DataColumns.Count-1))/ DataColumns.Count;

            foreach (var c in DataColumns)
            {
                // Columns start just right of the serial column and its padding, each next one a
                // column width plus a padding further along.
                c.VisualStates.SetLeft(thisX + srNoColumn.Width + padding);
                c.VisualStates.SetWidth(colWidth);
                thisX = thisX + colWidth + padding;
                c.VisualStates.SetTop(0);
                c.VisualStates.SetHeight(Height);
            }

            srNoColumn.VisualStates.SetTop(0);
            srNoColumn.VisualStates.SetHeight(Height);


        }
        #region Not necessary here

        public void AddedToPage(WidgetHolder widgetHolder, bool forceDontAddToExtension)
        {
           
        }

        public void AttachToExternalUI(UIExtension uiExtension)
        {
        }

        /// <summary>
        /// This is called everytime to update quantity values on the widget.
        /// It is called every time the device publishes a data update event.
        /// </summary>
        public void FeedData(uint dataID)
        {
            // Only QuantityColumn cells receive live values; other columns are left unchanged.
            foreach (var c in DataColumns)
            {
                if(c is QuantityColumn)
                    ((QuantityColumn)c).FeedLiveValue(SharedResources.FormatNumber(c.DroppedQuantity.getValue()));
            }
        }

    

        public int GetOutputQuantitiesSaveID()
        {
            return 0;
        }

        public int GetSharedUIQStackSaveID()
        {
            return 0;
        }

        /// <summary>
        /// The table accepts heights above 200 px and widths above 400 px.
        /// </summary>
        public bool IsHeightValid(float v)
        {
            return (v>200);
           
        }

        public bool IsWidthValid(float v)
        {
            return (v > 400);
        }

        public void NotifyTimeStopped()
        {
        }

        public void NotifyUserResized()
        {
            ResetSizes();
        }

        public void NotifyWidgetRemoved()
        {
            // Stops automatic entry so the background loop takes no rows while columns are
            // removed. A copy is iterated because RemoveColumn shrinks DataColumns.
            timedEntryPeriodQ.setPropertyValue("auto", "0");
            foreach (var c in DataColumns.ToArray()) RemoveColumn(c);
        }

        public void OnQuantityRemovedFromHW(LoggerTerminalQuantity q)
        {
            // Removing a quantity from the hardware removes its column, if there is one.
            var column = DataColumns.Find((c) => c.DroppedQuantity == q);
            if (column != null) RemoveColumn(column);
        }

        public void SaveOutputQuantittiesUserID(int uIExtensionUserIndex)
        {
        }

        public void SaveSession(DataSaver ds)
        {

            foreach(Column c in DataColumns)
            {
                
                var colNode = new DataSaver("column");
                ds.Nodes.Add(colNode);

                // Each column is stored only by its kind and the quantity's QIndex; cell values
                // are not saved.
                colNode.Args["is manual column"] = (c is ManualValueColumn).ToString();
                colNode.Args["q index"] = c.DroppedQuantity.QIndex.ToString();



            }
        }

        public void ResumeSession(DataSaver ds)
        {
            foreach (var colD in ds.Nodes)
            {
                if (colD.TagHead == "column")
                {
                    // The saved index selects the quantity from the hardware's list, so resuming
                    // relies on that list keeping the order it had when the session was saved.
                    var q = HW.quantities.Qs[int.Parse(colD.Args["q index"])];

                    var isManual = bool.Parse(colD.Args["is manual column"]);

                    if (isManual)
                    {
                        // Both branches rebuild the column with the same wiring as a new one, and
                        // DropQuantity pads it with "--" for existing serial rows.
                        var column = AddManualQuantityColumn(q.Title, Height);
                        column.OnRequestToRemoveRow += (index) =>
                        {
                            srNoColumn.RemoveEntryAt(index);
                            foreach (var c in DataColumns)
                            {
                                c.RemoveEntryAt(index);
                            }

                        };
                        column.OnSaveRequest +=
                            (s2, e2) => { SaveColumn(column); };
                        DropQuantity(q, column);
                    }
                    else
                    {
                        var column = AddQuantityColumn(q.Title, Height);
                        column.OnRequestToRemoveRow += (index) =>
                        {
                            srNoColumn.RemoveEntryAt(index);
                            foreach (var c in DataColumns)
                            {
                                c.RemoveEntryAt(index);
                            }

                        };
                        column.OnSaveRequest+=
                            (s2, e2) => { SaveColumn(column); };
                        DropQuantity(q, column);
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// This is to be used when this Data Table is being used in the Plotter. Don't mess with it.
        /// </summary>
        public List<KeyValuePair<DataSeries, DataSeries>> GetSaveTargets()
        {
            // Fewer than two columns give no pairs.
            if(DataColumns.Count <= 1)
                
                return new List<KeyValuePair<DataSeries, DataSeries>>();



            //The number of columns is atleast two.

            List<KeyValuePair<DataSeries, DataSeries>> targets = new List<KeyValuePair<DataSeries, DataSeries>>();

            // The first column's quantity becomes the shared x series, on a horizontal axis whose
            // unit options come from the quantity's unit type.
            var xQ = DataColumns[0].DroppedQuantity;
            var xAxis = new DrawableHorizontalAxis(SharedResources);
            xAxis.UnitOptions = UnitCollection.Create(xQ.Unit.Type);

            var xDS = new DataSeries(xQ, xAxis);
            xAxis.DataSeries = xDS;


            //Add all of the x data to the X Data Series
            foreach (DXControl cell in DataColumns[0].DataPoints)
            {
                
                try
                {
                    // If parsing a cell's text throws, 0 is stored instead, so the series keeps
                    // one value per cell.
                    xDS.Data.Add(SharedResources.ParseNumber((cell as DXTextBoxWrapper).Text));
                }
                catch
                {
                   
                    xDS.Data.Add(0);
                }
            }

            //Add all the data to the Y Data Series

            for (int i = 1; i < DataColumns.Count; i++)
            {
                var yQ = DataColumns[i].DroppedQuantity;
                var yAxis = new DrawableVerticalAxis(SharedResources);
                yAxis.UnitOptions = UnitCollection.Create(yQ.Unit.Type);

                var yDS = new DataSeries(yQ, yAxis);
                
                

                foreach (DXControl cell in DataColumns[i].DataPoints)
                {
                    try
                    {
                        yDS.Data.Add(SharedResources.ParseNumber((cell as DXTextBoxWrapper).Text));
                    }
                    catch
                    {
                       
                        yDS.Data.Add(0);
                    }
                }

                yAxis.DataSeries.Add(yDS);

                // Each later column yields one (x, y) pair, so n columns give n-1 pairs that all
                // share the same x series.
                targets.Add(new KeyValuePair<DataSeries, DataSeries>(xDS, yDS));


            }


            return targets;

        }
        public void SaveSharedUIQStackUserID(int uIExtensionUserIndex)
        {
        }

       

        #endregion
        internal void begin()
        {
   
        }

        public void OnDeviceRemovedFromHW(PhysInstrumentDevice d)
        {
            //Do nothing here... nothing is related to the devices here...
        }
    }
}
