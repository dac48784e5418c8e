/*
 * LivePlots is a widget that holds a vertical stack of XYPlot children sharing one X axis and X
 * series, and forwards incoming data to them. Data IDs arrive through FeedData and go to every
 * plot unless playback is paused. AddNewPlotter and SplitPlots rebuild or extend the stack and
 * divide the widget's height among the plots, while SetXSource and AddYSource bind quantities and
 * record each change through WidgetChange. SaveSession and ResumeSession write and read plot
 * counts, unit choices and quantity indexes as DataSaver nodes. SaveData builds a save dialog from
 * the pairs that GetSaveTargets gathers, and most changes raise OnStateChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using JalnoNor.Hardware;
using JalnoNor.Graphics;
using SkiaSharp;
using static JalnoNor.PhysLoggerMath.PhysLoggerAction;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Controls;
using JalnoNor.Forms;
using System.Text;
using JalnoNor.Wizard;

namespace JalnoNor.Widgets.Plotting
{
    public class LivePlots : DXControl, IPhysLoggerWidget
    {
        #region Subclasses

        /// <summary>
        /// Event payload for Y quantity changes; the defaults of null and -1 mean the value was not
        /// set, and the forwarded removal event leaves SeriesIndex at -1.
        /// </summary>
        public class XYPlotEventArgs : EventArgs
        {
            public LoggerTerminalQuantity Quantity { get; set; } = null;
            public int PlotIndex { get; set; } = -1;
            public int SeriesIndex { get; internal set; } = -1;
        }

        public delegate void XYPlotEventHandler(object sender, XYPlotEventArgs e);

        public event XYPlotEventHandler OnYQuantityAdded;

        public event XYPlotEventHandler OnYQuantityRemoved;

        public event EventHandler OnStateChanged;

        public bool IgnoreStateChanges { get; set; }

        public event EventHandler RequestToRemoveTheWidget;

        #endregion

        #region Overrides

        public List<XYPlot> xYPlotters { get; private set; }

        /// <summary>
        /// While true, FeedData returns at once, so the data IDs that arrive during the pause never
        /// reach the plots.
        /// </summary>
        private bool isPaused;

        public UIExtension UIExtension { get; set; } = null;

        #endregion

        #region Implementation of IWidget
        public EventHandler AddAfterRequest;

        /// <summary>
        /// An empty group of plots; AddNewPlotter adds the first plot.
        /// </summary>
        public LivePlots(string name, SharedResources themedResources, PhysLoggerHW hw, float left, float top, float width, float height) : base(name, themedResources, new VisualState(left, top, width, height))
        {
            // Creation is registered with the class ID and the initial bounds; the plot list
            // starts empty, so the widget shows nothing until AddNewPlotter or ResumeSession adds
            // plots.
            CreateWidget.Register(SharedResources, ClassID, Left, Top, Width, Height);
            HW = hw;
            xYPlotters = new List<XYPlot>();
        }


        public WidgetClass ClassID
        {
            get
            {
                return WidgetClass.LivePlots;
            }
        }

        public void PausePlayback()
        {
            isPaused = true;
        }

        public void ResumePlayback()
        {
            isPaused = false;
        }
        #endregion

        #region Data Saving

        public void SaveData()
        {
            // The targets are copied into a local list so that the dialog's closures and the empty
            // check all work on one snapshot.
            List<KeyValuePair<DataSeries, DataSeries>> allSaveTargets = new List<KeyValuePair<DataSeries, DataSeries>>();
            foreach (KeyValuePair<DataSeries, DataSeries> target in GetSaveTargets())
                allSaveTargets.Add(target);

            // With nothing plotted, the user gets an informational message and no save dialog.
            if (allSaveTargets.Count == 0)
                DXMessageBox.Build(this.SharedResources,
                    DXMessageBox.Style.Inform, false)
                    .SetTitle("Oh oh...", false)
                    .SetMessage("You need to plot a quantity before you can save data using this option.", false)
                    .AddButton("OK", DXMessageBox.ButtonStyle.OK, true)
                    .ShowDialog(800);
            else
            {
                DXMessageBox msgbox = DXMessageBox.Build(this.SharedResources, DXMessageBox.Style.Inform, false)
                .SetTitle("Save Data", false)
                .SetMessage("Select a dataset to be saved", false);
                // Keeps one representative key series for each distinct binding quantity; each
                // representative heads one bordered panel in the dialog.
                List<DataSeries> groups = new List<DataSeries>();
                foreach (var pair in allSaveTargets)
                {
                    if (groups.Find(pp => pp.BindingQuantity == pair.Key.BindingQuantity) == null)
                        groups.Add(pair.Key);
                }

                foreach (var x in groups)
                {
                    // The panel's border takes the color of the group's quantity so that the user
                    // can match the panel to the plotted curve.
                    RectangularPatch dxControl = new RectangularPatch(x?.ToString() + "group", SharedResources, new VisualState()
                    {
                        Width = 400,
                        BorderColor = (ThemedColor)x.BindingQuantity.Color,
                        BorderThickness = 3,
                        Radius = 8,
                    });


                    // Each group's selection starts with all of its pairs. The Include/Exclude
                    // toggles edit this list, and the two group save buttons read it when they are
                    // clicked, not when the dialog is built.
                    List<KeyValuePair<DataSeries, DataSeries>> selectedPairs =
                    allSaveTargets.FindAll(ds => ds.Key.BindingQuantity == x.BindingQuantity).ToList();  // <= include all by default

                    RectangularPatch b;
                    foreach (var pair in allSaveTargets.FindAll(ds => ds.Key.BindingQuantity == x.BindingQuantity))
                    {
                        float offset = 5;
                        // Rows stack downward: the first row sits 5 units from the top, and each
                        // later row starts at the bottom edge of the previous child.
                        if (dxControl.DXControls.Count > 0) offset = dxControl.DXControls.Last().Bottom;
                        DXControl subgroup = new DXControl(pair.ToString(), SharedResources, new VisualState()
                        {
                            Left = 5,
                            Top = offset,
                            Width = dxControl.Width - 10,
                            Height = 32
                        });

                        RectangularPatch p = new RectangularPatch("t", SharedResources, new VisualState()
                        {
                            Width = 350,
                            Height = subgroup.Height,
                            Text = new DXString(SharedResources, pair.Key.Title + " vs " + pair.Value.Title, 22, false) { Color = (ThemedColor)pair.Value.BindingQuantity.Color }
                        });
                        p.ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnRight;

                        FoldableButton indSave = new FoldableButton("b", SharedResources, new PointF(subgroup.Width - (subgroup.Height - 4), 2), new SizeF(160, subgroup.Height - 4 - 3), SharedResources.GetColor("messagebox ok text"), new DXString(SharedResources, "Save Individually", 22, false), FoldableButton.FoldingStyle.FoldToLeft, 5);

                        FoldableButton outfold = new FoldableButton("b", SharedResources, new PointF(subgroup.Width - 50 - (subgroup.Height - 4) / 2, 4), new SizeF(120, subgroup.Height - 4 - 6), Color.Gray, new DXString(SharedResources, "Include", 22, false), FoldableButton.FoldingStyle.FoldToRight, 5);

                        // The button's original face color is kept so that the included state can
                        // restore it after the excluded state has painted the face white.
                        Color colorBkp = (Color)outfold.CurrentVisualState.FaceColor;


                        outfold.VisualStates.SetBorderThickness(3);
                        outfold.VisualStates.SetBorderColor(colorBkp);



                        outfold.OnClick += (s2, e2) =>
                        {
                            // The branch is chosen from the label on the current visual state. A
                            // label of "Exclude" means the pair is included, so the click removes
                            // the pair from the selection and switches the button back to the
                            // Include look.
                            if (outfold.CurrentVisualState.Text.Text == "Exclude")
                            {
                                outfold.VisualStates.SetText("Include");
                                outfold.VisualStates.SetText(Color.Black);
                                outfold.VisualStates.SetFaceColor(Color.White);
                                outfold.VisualStates.NormalVisualState.Text.Text = "";

                                selectedPairs.Remove(pair);
                            }
                            else
                            {
                                outfold.VisualStates.SetText("Exclude");
                                outfold.VisualStates.SetText(Color.White);
                                outfold.VisualStates.SetFaceColor(colorBkp);
                                outfold.VisualStates.NormalVisualState.Text.Text = "";

                                // The Contains check keeps the selection free of duplicates,
                                // because the pair is already present when the initial NotifyClick
                                // below runs this branch.
                                if (!selectedPairs.Contains(pair))
                                    selectedPairs.Add(pair);
                            }
                        };

                        indSave.OnClick += (s2, e2) =>
                        {
                            string defaultSaveLocation_ = SharedResources.GetSavedDataLocation();
                            // Saves only this pair's key series against its value series, using
                            // the save location read at click time.
                            pair.Key.SaveAgainst(SharedResources, defaultSaveLocation_, pair.Value);
                        };

                        // must be the last one after all onclick assignments!
                        outfold.NotifyClick();
                        outfold.VisualStates.CurrentVisualState.Text.Text = "";

                        subgroup.AddDXControl(p);
                        subgroup.AddDXControl(indSave);
                        subgroup.AddDXControl(outfold);

                        dxControl.AddDXControl(subgroup);
                    }

                    // The "Save all" button sits below the last row, 8 units down, and is 36 units
                    // narrower so that the companion button fits beside it.
                    b = new RectangularPatch("b", SharedResources, new VisualState()
                    {
                        Left = 5,
                        Width = dxControl.Width - 10 - 36,
                        Height = 32,
                        Top = dxControl.DXControls.Last().Bottom + 8,
                        Text = new DXString(SharedResources, "Save all", 22, false),
                        Radius = 6,
                    });

                    b.VisualStates.SetupMouseHover(
                        VisualPresets.EnlargeWithBorder);
                    b.VisualStates.SetupMouseClick(
                        VisualPresets.EnlargeWithBorder);

                    b.OnClick += (se, ee) =>
                    {
                        string defaultSaveLocation_ = SharedResources.GetSavedDataLocation();
                        // Saves the group's representative series against every selected value
                        // series in a single SaveAgainst call.
                        x.SaveAgainst(SharedResources, defaultSaveLocation_, selectedPairs.Select(ds => ds.Value).ToArray());
                    };

                    FoldableButton b2 = new FoldableButton("indSave", SharedResources, new PointF(b.Right + 8, b.Top - 3),
                        new SizeF(150, b.Height - 7), Color.White, new DXString(SharedResources, "Save individually", 22, false), FoldableButton.FoldingStyle.FoldToRight, radius: 6);
                    b2.OnClick += (se, ee) =>
                    {
                        string defaultSaveLocation_ = SharedResources.GetSavedDataLocation();
                        // Unlike "Save all", this makes one SaveAgainst call for each selected
                        // pair, all into the same location.
                        for (int i = 0; i < selectedPairs.Count; i++)
                            x.SaveAgainst(SharedResources, defaultSaveLocation_, selectedPairs[i].Value);
                    };

                    dxControl.AddDXControl(b2);
                    dxControl.AddDXControl(b);
                    // b is added after b2, so Last() is the "Save all" button; the panel grows to
                    // the bottom of that button plus a 5-unit margin.
                    dxControl.VisualStates.SetHeight(dxControl.DXControls.Last().Bottom + 5, true);
                    msgbox.AddMessageBoxControl(dxControl);
                }


                msgbox.ShowDialog(800);
            }
        }

        /// <summary>
        /// Concatenates every plot's save targets in plot order; the same key quantity can appear
        /// from several plots, and SaveData merges these by binding quantity.
        /// </summary>
        public List<KeyValuePair<DataSeries, DataSeries>> GetSaveTargets()
        {
            List<KeyValuePair<DataSeries, DataSeries>> targets = new List<KeyValuePair<DataSeries, DataSeries>>();
            foreach (XYPlot plot in xYPlotters)
            {
                foreach (KeyValuePair<DataSeries, DataSeries> target in plot.GetSaveTargets())
                    targets.Add(target);
            }

            return targets;
        }

        #endregion

        #region Replot

        /// <summary>
        /// Merges the Y series of all plots, without duplicates, and redistributes them over up to
        /// four fresh plots that reuse the first plot's X series and axis. Nothing happens if there
        /// are no plots or the first plot has no X series.
        /// </summary>
        public void SplitPlots()
        {
            if (xYPlotters.Count == 0) return;
            if (xYPlotters[0].XSeries == null) return;

            // The flag stays raised for the whole rebuild, and a single OnStateChanged is raised
            // at the end.
            IgnoreStateChanges = true;

            DataSeries x = xYPlotters[0].XSeries;
            DrawableHorizontalAxis axis = xYPlotters[0].XAxis;

            List<DataSeries> ys = new List<DataSeries>();
            foreach (var plot in xYPlotters)
            {
                foreach (var s in plot.YAxis.DataSeries)
                {
                    // Series are de-duplicated by binding quantity, so the same quantity plotted
                    // on two plots comes back only once; the first occurrence wins.
                    if (ys.Select(s_ => s_.BindingQuantity).Contains(s.BindingQuantity))
                        continue;
                    else
                        ys.Add(s);
                }

                RemoveDXControl(plot);
                // Each old plot is detached from the control tree and its quantity subscriptions
                // are cleared before the list is emptied.
                plot.ClearQuantitySubscriptions();
            }
            xYPlotters.Clear();

            for (int i = 0; i < Math.Min(ys.Count, 4); ++i)
            {
                // The list is empty on the first pass, so AddNewPlotter makes a new axis, and
                // SetXAxis then replaces it with the saved one; its second argument is true only
                // when the X unit type is Time.
                AddNewPlotter();
                xYPlotters.Last().SetXAxis(axis, x.BindingQuantity.Unit.Type == UnitCollection.UnitTypesEnum.Time);
                xYPlotters.Last().SetXSource(x);
            }
            // Series are dealt round-robin. For example, six series make four plots: series 0 to 3
            // go to plots 0 to 3, and series 4 and 5 go to plots 0 and 1.
            for (int i = 0; i < ys.Count; ++i)
                xYPlotters[i % 4].AddYSource(ys[i]);

            IgnoreStateChanges = false;
            OnStateChanged?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Appends one plot that reuses an existing X axis and X series if any plot has one, then
        /// re-lays out all plots to share the height.
        /// </summary>
        public void AddNewPlotter()
        {
            DrawableHorizontalAxis axis = null;
            DataSeries x = null;
            // The loop keeps the last non-null axis, and the next loop does the same for the X
            // series; a new axis is made only when no plot has one.
            foreach (var axis_ in xYPlotters.Select(xyp => xyp.XAxis))
            {
                if (axis_ != null) axis = axis_;
            }
            foreach (var x_ in xYPlotters.Select(xyp => xyp.XSeries))
            {
                if (x_ != null) x = x_;
            }
            if (axis == null)
                axis = new DrawableHorizontalAxis(SharedResources);

            var xyPlot = new XYPlot("xy plot " + (xYPlotters.Count + 1).ToString(), SharedResources, leftPaneWidth, 0, Width - leftPaneWidth, Height)
            {
                Font = SharedResources.GetSharedFont(26, "ARIAL"),
                Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top,
            };
            // The plot's state changes are re-raised with the plot itself as the sender.
            xyPlot.OnStateChanged += (object s, EventArgs e) =>
            {
                OnStateChanged?.Invoke(s, e);
            };
            xyPlot.SetXAxis(axis, true);

            if (x != null) xyPlot.SetXSource(x);

            xYPlotters.Add(xyPlot);

            float yAlloc = Height;


            // Height is split evenly with 15-unit gaps between plots. For example, Height 1000
            // with 3 plots gives (1000 - 30) / 3 ≈ 323.3 each, placed at tops 0, 338.3 and 676.7.
            yAlloc = (Height - 15 * (xYPlotters.Count - 1)) / xYPlotters.Count;

            for (int i = 0; i < xYPlotters.Count; ++i)
            {
                xYPlotters[i].VisualStates.SetTop((yAlloc + 15) * i, true);
                xYPlotters[i].VisualStates.SetSize(
                    xYPlotters[i].Width,
                    yAlloc, true);
                xYPlotters[i].ResetAxisBounds();
            }
            // The plot is added to the control tree only after all plots, the new one included,
            // have been resized.
            AddDXControl(xyPlot);
            OnStateChanged?.Invoke(this, new EventArgs());
        }

        public override void AfterPaint(HybridGraphics g, StringBuilder debugS)
        {
            base.AfterPaint(g, debugS);

            g.DrawLine(Pens.Black, Width, Height - 150, Width, Height);
            g.DrawLine(Pens.Black, Width, Height, Width - 60, Height);
        }

        public void SetXSource(LoggerTerminalQuantity q, int index = -1)
        {
            // An index of -1 applies the quantity to every plot, and a nonnegative index applies
            // it to that plot only. Any other negative value changes no plot, but the event and
            // the change record below still happen.
            if (index == -1)
            {
                foreach (var xyp in xYPlotters)
                    xyp.SetXSource(q);
            }
            else if (index >= 0)
            {
                xYPlotters[index].SetXSource(q);
            }
            OnStateChanged?.Invoke(this, new EventArgs());


            // Each call adds another removal handler, and the handler passes the removal on to
            // every plot.
            q.OnRemovedFromHW += (LoggerTerminalQuantity qRem) => OnQuantityRemovedFromHW(qRem);

            // The change is recorded with the quantity's QIndex and the plot index, so the same
            // call can be replayed later.
            DataSaver s = new DataSaver("set x source");
            s.Args["q index"] = q.QIndex.ToString();
            s.Args["index"] = index.ToString();
            WidgetChange.Register(SharedResources, ObjectID, s);
        }

        /// <summary>
        /// Defaults to the first plot; a negative index skips the plot but still raises the state
        /// event, subscribes and records the change.
        /// </summary>
        public void AddYSource(LoggerTerminalQuantity q, int index = 0)
        {
            if (index >= 0)
                xYPlotters[index].AddYSource(q);
            OnStateChanged?.Invoke(this, new EventArgs());

            q.OnRemovedFromHW += (LoggerTerminalQuantity qRem) => OnQuantityRemovedFromHW(qRem);

            DataSaver s = new DataSaver("add y source");
            s.Args["q index"] = q.QIndex.ToString();
            s.Args["index"] = index.ToString();
            WidgetChange.Register(SharedResources, ObjectID, s);
        }
        #endregion

        public override void OnPaint(HybridGraphics hyg, StringBuilder debugS)
        {
            base.OnPaint(hyg, debugS);
            // The redraw request is cleared only after the base paint has drawn the children.
            NeedsToRedraw = false;
        }

        #region Implementation of IPhysLoggerWidget

        private string defName = "fig";

        void IPhysLoggerWidget.FeedData(uint dataID)
        {
            if (isPaused) return;

            for (int i = 0; i < xYPlotters.Count; ++i)
                xYPlotters[i].FeedData(dataID);
        }

        public DXControl AsDXControl()

        {
            return this;
        }

        /// <summary>
        /// Widths of 500 and above are accepted.
        /// </summary>
        public bool IsWidthValid(float v)
        {
            if (v < 500) return false;
            return true;
        }


        public bool IsHeightValid(float v)
        {
            // Unlike the width check, a height of exactly 500 is rejected.
            return v > 500;

        }


        /// <summary>
        /// Uses the same even split as AddNewPlotter; with no plots the division has no effect
        /// because the loop body never runs.
        /// </summary>
        public void NotifyUserResized()
        {
            float yAlloc = Height;
            yAlloc = (Height - 15 * (xYPlotters.Count - 1)) / xYPlotters.Count;

            for (int i = 0; i < xYPlotters.Count; ++i)
            {
                xYPlotters[i].VisualStates.SetTop((yAlloc + 15) * i, true);
                xYPlotters[i].VisualStates.SetSize(
                    xYPlotters[i].Width,
                    yAlloc, true);
                xYPlotters[i].ResetAxisBounds();
            }
            foreach (XYPlot plot in xYPlotters) plot.ResetAxisBounds();
        }

        public void NotifyTimeStopped()
        {
        }

        /// <summary>
        /// Deactivates the X and Y binding quantities for each plot, passing the plot as the user
        /// being removed.
        /// </summary>
        public void NotifyWidgetRemoved()
        {
            foreach (var xyp in xYPlotters)
            {
                xyp.XSeries?.BindingQuantity.DeactivateFor(xyp);
                foreach (var ys_ in xyp.YAxis.DataSeries)
                    ys_?.BindingQuantity.DeactivateFor(xyp);
            }
        }

        public int UIExtensionSharedQuantityStackUserIndex { get; set; }
        public int UIExtensionOutputQuantityUserIndex { get; set; }

        public void SaveSharedUIQStackUserID(int uIExtensionUserIndex)
        {
            UIExtensionSharedQuantityStackUserIndex = uIExtensionUserIndex;
        }

        public int GetSharedUIQStackSaveID()
        {
            return UIExtensionSharedQuantityStackUserIndex;
        }

        public void SaveOutputQuantittiesUserID(int uIExtensionUserIndex)
        {
            UIExtensionOutputQuantityUserIndex = uIExtensionUserIndex;
        }

        public int GetOutputQuantitiesSaveID()
        {
            return UIExtensionOutputQuantityUserIndex;
        }

        public void SaveSession(DataSaver ds)
        {
            // The UI extension indexes are written only while an extension is attached, and
            // ResumeSession reads them only when the first key is present.
            if (UIExtension != null)
            {
                ds.Args["UIExtensionSharedQuantitiesUserIndex"] = UIExtensionSharedQuantityStackUserIndex.ToString();
                ds.Args["UIExtensionOutputQuantitiesUserIndex"] = UIExtensionOutputQuantityUserIndex.ToString();
            }

            ds.Args["plots count"] = xYPlotters.Count.ToString();

            if (xYPlotters.Count > 0)
            {
                // X information comes from the first plot only, since all plots share one X
                // source; "-1" marks a plot without an X series.
                ds.Args["x q index"] = xYPlotters.Count == 0 ? "-1" : (xYPlotters[0].XSeries == null ? "-1" : xYPlotters[0].XSeries.BindingQuantity.QIndex.ToString());
                ds.Args["selected x unit type"] = xYPlotters.Count == 0 ? "null" : (xYPlotters[0].XSeries == null ? "-1" : xYPlotters[0].XAxis.UnitOptions.Type.ToString());
                ds.Args["selected x unit symbol"] = xYPlotters.Count == 0 ? "null" : (xYPlotters[0].XSeries == null ? "-1" : xYPlotters[0].XAxis.UnitOptions.Selected.Symbol);
                for (int i = 0; i < xYPlotters.Count; ++i)
                {

                    // Each plot gets a child node named "plot i", holding its Y unit choice and
                    // one QIndex per Y series under "y q j index".
                    DataSaver xys = new DataSaver("plot " + i.ToString());
                    xys.Args["y q count"] = xYPlotters[i].YAxis.DataSeries.Count.ToString();
                    xys.Args["selected y unit type"] = xYPlotters[i].YAxis.UnitOptions.Type.ToString();
                    xys.Args["selected y unit symbol"] = xYPlotters[i].YAxis.UnitOptions.Selected.Symbol;
                    for (int j = 0; j < xYPlotters[i].YAxis.DataSeries.Count; ++j)
                    {
                        xys.Args["y q " + j.ToString() + " index"] = xYPlotters[i].YAxis.DataSeries[j].BindingQuantity.QIndex.ToString();

                        if (UIExtension != null)
                            xys.Args["uiextension y stack q " + j.ToString() + " index"] = UIExtension.FindExistingSharedComStackQuantity(xYPlotters[i].YAxis.DataSeries[j].BindingQuantity).QIndex.ToString();
                    }

                    ds.Nodes.Add(xys);
                }
            }
        }

        public void ResumeSession(DataSaver ds)
        {
            if (ds.Args.ContainsKey("UIExtensionSharedQuantitiesUserIndex"))
            {
                UIExtensionSharedQuantityStackUserIndex = int.Parse(ds.Args["UIExtensionSharedQuantitiesUserIndex"]);
                UIExtensionOutputQuantityUserIndex = int.Parse(ds.Args["UIExtensionOutputQuantitiesUserIndex"]);
            }


            // Plots are recreated one at a time, and each new plot gets its saved units and Y
            // series before the next one is added.
            for (int i = 0; i < int.Parse(ds.Args["plots count"]); ++i)
            {
                AddNewPlotter();
                string selectedTypeStrX = ds.Args["selected x unit type"];
                string selectedSymbolX = ds.Args["selected x unit symbol"];
                // The saved X unit is applied only when one was saved, it differs from the axis's
                // current type, and it is not Unitless.
                if (selectedTypeStrX != "null" && selectedTypeStrX != "-1")
                {
                    UnitCollection.UnitTypesEnum type = (UnitCollection.UnitTypesEnum)Enum.Parse(typeof(UnitCollection.UnitTypesEnum), selectedTypeStrX);

                    if (xYPlotters.Last().XAxis.UnitOptions.Type != type && type != UnitCollection.UnitTypesEnum.Unitless)
                        xYPlotters.Last().XAxis.UnitOptions = UnitCollection.Create(type, selectedSymbolX);
                }

                // The node for this plot is looked up by the same "plot i" name that SaveSession
                // writes.
                XYPlot xyp = xYPlotters[i];
                DataSaver pn = ds.FindNode("plot " + i.ToString());
                for (int j = 0; j < int.Parse(pn.Args["y q count"]); ++j)
                {
                    // The Y unit settings are read again for each series, but they are the same
                    // for all series of one plot.
                    string selectedTypeStrY = pn.Args["selected y unit type"];
                    string selectedSymbolY = pn.Args["selected y unit symbol"];
                    if (selectedTypeStrY != "null")
                    {
                        UnitCollection.UnitTypesEnum type = (UnitCollection.UnitTypesEnum)Enum.Parse(typeof(UnitCollection.UnitTypesEnum), selectedTypeStrY);

                        if (xYPlotters.Last().YAxis.UnitOptions.Type != type && type != UnitCollection.UnitTypesEnum.Unitless)
                            xYPlotters.Last().YAxis.UnitOptions = UnitCollection.Create(type, selectedSymbolY);
                    }


                    int qYIndex = int.Parse(pn.Args["y q " + j.ToString() + " index"]);

                    // Negative indexes are skipped; the others index the hardware's quantity list
                    // directly.
                    if (qYIndex >= 0)
                    {
                        xyp.AddYSource(HW.quantities.Qs[qYIndex]);

                        // The new series is converted to the axis's selected unit, and the axis is
                        // told so that its labels follow.
                        xyp.YAxis.DataSeries.Last().ChangeUnits(xyp.YAxis.UnitOptions.Selected);
                        (xyp.YAxis as DrawableVerticalAxisRight).NotifyAxisUnitChanged();
                    }
                }
            }

            // The X source is restored last, through SetXSource with -1, so it reaches every
            // recreated plot and also records the change.
            if (ds.Args.ContainsKey("x q index"))
            {
                int xqIndex = int.Parse(ds.Args["x q index"]);
                if (xqIndex >= 0)
                    SetXSource(HW.quantities.Qs[xqIndex], -1);
            }
        }

        /// <summary>
        /// Hardware whose quantity list is indexed by QIndex values in ResumeSession and
        /// AttachToExternalUI.
        /// </summary>
        private PhysLoggerHW HW;

        /// <summary>
        /// Links the widget to an external UI: it shares the first hardware quantity, makes it the
        /// X source of every plot, and relays Y quantity changes to the extension.
        /// </summary>
        public void AttachToExternalUI(UIExtension uIExtension)
        {
            UIExtension = uIExtension;

            //add x quantity as a shared quantity
            UIExtension.GetSharedComStackQuantity(this.HW.quantities.Qs[0], this);

            SetXSource(HW.quantities.Qs[0], -1);

            //forward events from this widget
            foreach (var xyp in xYPlotters)
            {
                // The plot index is looked up when the event fires, so it follows the plot's
                // current position. Only the plots present at this call are wired.
                xyp.OnYQuantityAdded += (object s, XYPlotEventArgs e) =>
                {
                    //forward the event outside of this widget
                    OnYQuantityAdded?.Invoke(this, new XYPlotEventArgs()
                    {
                        Quantity = e.Quantity,
                        PlotIndex = xYPlotters.IndexOf(xyp),
                        SeriesIndex = e.SeriesIndex
                    });
                };

                xyp.OnYQuantityRemoved += (object s, XYPlotEventArgs e) =>
                {
                    //forward the event outside of this widget
                    OnYQuantityRemoved?.Invoke(this, new XYPlotEventArgs()
                    {
                        Quantity = e.Quantity,
                        PlotIndex = xYPlotters.IndexOf(xyp)
                    });
                };
            }

            //receive events from this widget
            OnYQuantityAdded += (object s, XYPlotEventArgs e) =>
            {
                uIExtension.GetSharedComStackQuantity(this.HW.quantities.Qs[0], this);
                // Keys are built from the plot and series indexes. For example, plot 1 with series
                // 0 gives source "y1f1" and prop "t1s0", the prop carrying the quantity's symbol.
                uIExtension.SetSourceQuantity(this, e.Quantity, "y" + e.PlotIndex.ToString() + "f" + (e.SeriesIndex + 1).ToString());
                uIExtension.SetWidgetProp(this, "t" + e.PlotIndex.ToString() + "s" + e.SeriesIndex.ToString(), e.Quantity.Symbol);
            };
            OnYQuantityRemoved += (object s, XYPlotEventArgs e) =>
            {
                // Removal uses only the plot index, "y" plus the plot number, with no series
                // suffix.
                uIExtension.RemoveSourceQuantity(this, e.Quantity, "y" + e.PlotIndex.ToString());
            };
        }

        public void AddedToPage(WidgetHolder widgetHolder, bool forceDontAddToExtension)
        {
        }

        internal void ClearData()
        {
            foreach (XYPlot xyp in xYPlotters) xyp.ClearData();
        }

        #endregion
        #region Implementation of IQuantityReceiver
        /// <summary>
        /// The removal is passed on to every plot, so each plot handles the quantities it uses.
        /// </summary>
        public void OnQuantityRemovedFromHW(LoggerTerminalQuantity q)
        {
            foreach (XYPlot xyp in xYPlotters)
            {
                xyp.OnQuantityRemovedFromHW(q);
            }
        }

        public void OnDeviceRemovedFromHW(PhysInstrumentDevice d)
        {
        }
        #endregion

        #region Hide Display
        /// <summary>
        /// Horizontal offset of each new plot from the widget's left edge; each plot's width is the
        /// widget's width minus this value.
        /// </summary>
        private float leftPaneWidth;
        #endregion
    }
}
