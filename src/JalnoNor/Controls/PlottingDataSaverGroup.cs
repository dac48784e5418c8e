/*
 * Shows a table panel: one column for the x series shared by all pairs, plus one drop column per
 * pair, each listing the first few rows and the last row of its series. The user drags quantity
 * visuals into the drop columns. Every drop or clear changes a column's DroppedQuantity and then
 * calls SetData, which rebuilds the text of all columns from those fields alone, aligning each y
 * series to x by IDOffset. Each column's Save button writes one pair against the x series, and the
 * panel's save button writes every shown y series against it.
 */
using JalnoNor.Controls.Quantity;
using JalnoNor.Forms;
using JalnoNor.Graphics;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Widgets;
using JalnoNor.Widgets.Plotting;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Policy;
using System.Text;
using System.Windows.Forms;
using System.Drawing;

namespace JalnoNor.Controls
{
    public class PlottingDataSaverGroup : RectangularPatch
    {
        /// <summary>
        /// Each pair is an x series (Key) with a y series (Value); the code takes the x series from
        /// the first pair and finds y series by their BindingQuantity.
        /// </summary>
        List<KeyValuePair<DataSeries, DataSeries>> GroupPairs;
        List<LoggerTerminalQuantity> DroppableQuantities => GroupPairs.Select(gp => gp.Value.BindingQuantity).ToList();
        static readonly string tag = "PlottingDataSaverGroup";
        List<Column> Columns = new List<Column>();
        float lastColumnControlLeft = 0;
        float commonColumnWidth = 0;
        public PlottingDataSaverGroup(string name, SharedResources themedResources, VisualState vs, List<KeyValuePair<DataSeries, DataSeries>> groupPairs) : base(name, themedResources, vs)
        {
            this.GroupPairs = groupPairs;
            DataSeries xSeries = groupPairs[0].Key;

            {
                //Setup the x column
                lastColumnControlLeft = 10;
                // The width less a 10-unit margin on each side is split equally between the x
                // column and one column per pair, for example Width 620 with 3 pairs gives 600 / 4
                // = 150 each.
                commonColumnWidth = (Width - 20) / (GroupPairs.Count + 1);
                // With Top 10 and height Height - 60, the columns end at Height - 50, leaving room
                // for the 30-high save button placed 10 below them.
                AddColumn("x column", Height - 60);

                for (int i = 0; i < GroupPairs.Count; i++)
                {
                    var column = AddColumn(i.ToString(), Height - 60);
                    // Clearing a column only empties its DroppedQuantity; SetData then redraws the
                    // whole table without that quantity.
                    column.RemoveColumnRequest += (s, e) =>
                    {
                        column.DroppedQuantity = null;
                        SetData();
                    };
                    column.SaveRequest += (s, e) =>
                    {
                        var loc = SharedResources.GetSavedDataLocation();
                        if (loc != "")
                        {
                            // The save button saves the pair of the quantity currently dropped in
                            // this column, and nothing when the column is empty.
                            var pair = GroupPairs.Find(gp => column.DroppedQuantity != null && gp.Value.BindingQuantity == column.DroppedQuantity);
                            // List.Find returns a default KeyValuePair when nothing matches, whose
                            // Value is null, so an empty column saves nothing.
                            if (pair.Value != null)
                                groupPairs[0].Key.SaveAgainst(SharedResources, loc, pair.Value);
                        }
                    };
                    // The drop zone is inset 2 units inside the column on every side.
                    var dz = column.AddDropZone(i.ToString() + " dz", new RectangleF(2, 2, column.Width - 4, column.Height - 4), null);
                    dz.OnCheckPackageForAdvertisementRequest += (s, e) =>
                    {
                        if (e.Control is QuantityVisual)
                        {
                            // Accepts a dragged quantity only if some pair has this x quantity as
                            // its Key and the dragged quantity as its Value.
                            if (groupPairs.FindAll(ds=>ds.Key.BindingQuantity == xSeries.BindingQuantity).FindAll(ds=>ds.Value.BindingQuantity == ((QuantityVisual)e.Control).Quantity).Count > 0)
                                e.Response = DropResult.Accept;
                        }
                    };
                    dz.OnPackageDropped += (s, e) =>
                    {
                        var q = ((QuantityVisual)e.Control).Quantity;
                        // A quantity may sit in only one column, so it is removed from any column
                        // that already holds it before it is placed here.
                        foreach (var c in Columns)
                        {
                            if (c.DroppedQuantity == q) c.DroppedQuantity = null;
                        }
                        DropQuantity(q, column);
                    };
                }

                // Must run after all columns exist, because SetData loops over Columns and looks
                // up the x column by its DroppedQuantity, which DropQuantity sets just before
                // calling SetData.
                DropQuantity(xSeries.BindingQuantity, Columns[0]);
            }
            

            var btnSave = new RectangularPatch("save all", themedResources, new VisualState()
            {
                Width = 200,
                Height = 30,
                Top = Columns.Last().Bottom+10,
                Text = new DXString(SharedResources, "Save the table", 26),
                Radius = -1,
            });
            AddDXControl(btnSave);
            DistributeHorizontally(btnSave);

            btnSave.VisualStates.SetupMouseHover(VisualPresets.Levitate);
            btnSave.VisualStates.SetupMouseClick(VisualPresets.Levitate);

            btnSave.OnClick += (s, e) =>
            {
                if(Columns.FindAll(n=>n.DroppedQuantity!=null).Count ==0)
                {
                    DXMessageBox.Build(SharedResources, DXMessageBox.Style.Inform, false).SetTitle("Oh oh...", false).SetMessage("You need to add at least one quantity in a the data table above.", false).AddButton("OK", DXMessageBox.ButtonStyle.OK, true).ShowDialog(800);
                    return;
                }
                var loc = SharedResources.GetSavedDataLocation();
                var others = new List<DataSeries>();
                // The y series are gathered in column order, skipping empty columns and the x
                // quantity, and then all are saved against the x series in one call.
                foreach(var c in Columns.FindAll(cc=>cc.DroppedQuantity!= null && cc.DroppedQuantity!=groupPairs[0].Key.BindingQuantity))
                {
                    others.Add(GroupPairs.Find(gp=>gp.Value.BindingQuantity == c.DroppedQuantity).Value);
                }
                groupPairs[0].Key.SaveAgainst(SharedResources, loc, others.ToArray());
                SharedResources.EventLogs.LogEvent(SharedResources.EventLogs.LogType.AppEvent, tag, "Saved all plots");
            };
        }

        /// <summary>
        /// Setting DroppedQuantity is what counts: SetData first resets every column to "--" and
        /// then redraws each filled column from its quantity.
        /// </summary>
        private void DropQuantity(LoggerTerminalQuantity q, Column column)
        {
            column.ImageHolder.VisualStates.SetImage(SharedResources.GetDXImage("q_icon_" + q.ClassID));
            column.Title.VisualStates.SetText(q.TitleWithUnit);
            column.DroppedQuantity = q;
            SetData();
        }

        /// <summary>
        /// Rebuilds every column's text from the DroppedQuantity fields, so it can be called after
        /// any change to them.
        /// </summary>
        private void SetData()
        {
            foreach (var c in Columns)
            {
                c.Data.VisualStates.SetText("--");
                c.ImageHolder.VisualStates.SetImage(SharedResources.GetDXImage("q_icon_empty"));

                c.Title.VisualStates.SetText("--");
                c.RemoveIcon.CurrentVisualState.Opacity = 0;
                c.SaveIcon.CurrentVisualState.Opacity = 0;
            }

            var xSeries = GroupPairs[0].Key;
           
            // Lists the distinct y quantities now shown, in column order, excluding the x
            // quantity.
            var distQs = Columns.Select(c=>c.DroppedQuantity).ToList().FindAll(q=>q!=null && q!=xSeries.BindingQuantity).Distinct();
            List<DataSeries> ySeriesList = new List<DataSeries>();
            foreach(var q in distQs)
            {
                ySeriesList.Add(GroupPairs.Find(pair=>pair.Value.BindingQuantity == q).Value);
            }

            var startI = 0;
            var startX = 0f;
            // For a time axis, rows start at the first x sample covered by any shown y series, and
            // times are shown relative to it. For example, x IDOffset 100 with y offsets 130 and
            // 120 gives startI 20, and x values are shown minus xSeries[20]. Other axes start at
            // row 0 with raw values.
            if (xSeries.AxisAssociation.UnitOptions.Type == PhysLoggerMath.Quantity.UnitCollection.UnitTypesEnum.Time)
            {
                if (ySeriesList.Count > 0)
                    startI = (int)(ySeriesList.Min(vy => vy.IDOffset) - xSeries.IDOffset);
                startX = xSeries[startI];
            }
            var sz = 1;
            var singleLimitCounter = 0;
            var sbX = new StringBuilder();
            List<StringBuilder> sbYList = new List<StringBuilder>();
            for (int i = 0; i < ySeriesList.Count; i++) sbYList.Add(new StringBuilder());
            // singleLimitCounter lets rows startI, startI + 1 and startI + 2 through and then
            // jumps i to Count - 2, so the loop's increment lands on the last row. For example,
            // with 100 samples and startI 0 the rows are 0, 1, 2 and 99. Fewer samples simply end
            // at the last row.
            for (int i = startI; i < xSeries.Data.Count; i += sz)
            {
                var trueI = i;
                string vx = "";
                // A row before the start of the x series leaves its x cell blank.
                if (trueI >= 0)
                    vx = SharedResources.FormatNumber(xSeries[trueI] - startX);
                // The last row gets three dot lines in front of it to mark the skipped rows; the y
                // cells do the same, so the rows stay level.
                if (i == xSeries.Data.Count - 1)
                    vx = ".\n.\n.\n" + vx;
                sbX.AppendLine(vx);

                if (ySeriesList.Count > 0)
                {
                    for (int ySeriesI = 0; ySeriesI < ySeriesList.Count; ySeriesI++)
                    {
                        var vysCorrected = ySeriesList[ySeriesI];
                        // Maps this x row to the y series' own index, for example trueI 20, x
                        // offset 100 and y offset 120 give ci 0; an index outside the y series
                        // gives a blank cell.
                        var ci = trueI + (int)(xSeries.IDOffset - vysCorrected.IDOffset);
                        var vy = "";
                        if (ci >= 0 && ci < vysCorrected.Count)
                            vy = vysCorrected[ci].ToString();
                        if (i == xSeries.Data.Count - 1)
                            vy = ".\n.\n.\n" + vy;
                        sbYList[ySeriesI].AppendLine(vy);
                    }
                }

                if (i == xSeries.Data.Count - 1)
                {
                    break;
                }

                if (singleLimitCounter++ > 1)
                {
                    i = xSeries.Data.Count - 1 - 1;
                }
            }
            // The x column is found by its quantity, not by position.
            Columns.Find(c=>c.DroppedQuantity== xSeries.BindingQuantity).Data.VisualStates.SetText(sbX.ToString());
            Columns.Find(c => c.DroppedQuantity == xSeries.BindingQuantity).ImageHolder.VisualStates.SetImage(SharedResources.GetDXImage("q_icon_" + xSeries.BindingQuantity.ClassID));
            Columns.Find(c => c.DroppedQuantity == xSeries.BindingQuantity).Title.VisualStates.SetText(xSeries.BindingQuantity.TitleWithUnit);
            // Clear and Save are made visible only on columns that show a y series.
            for (int i = 0; i < ySeriesList.Count; i++)
            {
                Columns.Find(c => c.DroppedQuantity == ySeriesList[i].BindingQuantity).Data.VisualStates.SetText(sbYList[i].ToString());
                Columns.Find(c => c.DroppedQuantity == ySeriesList[i].BindingQuantity).ImageHolder.VisualStates.SetImage(SharedResources.GetDXImage("q_icon_" + ySeriesList[i].BindingQuantity.ClassID));
                Columns.Find(c => c.DroppedQuantity == ySeriesList[i].BindingQuantity).Title.VisualStates.SetText(ySeriesList[i].BindingQuantity.TitleWithUnit);
                Columns.Find(c => c.DroppedQuantity == ySeriesList[i].BindingQuantity).RemoveIcon.CurrentVisualState.Opacity = 1;
                Columns.Find(c => c.DroppedQuantity == ySeriesList[i].BindingQuantity).SaveIcon.CurrentVisualState.Opacity = 1;
            }
        }

        private Column AddColumn(string name, float height)
        {
            var column = new Column(name, SharedResources, lastColumnControlLeft, commonColumnWidth, height);
            AddDXControl(column);
            lastColumnControlLeft += commonColumnWidth;
            AddDXControl(column);
            Columns.Add(column);
            return column;
        }

        /// <summary>
        /// A bordered column laid out top to bottom: a 60-high image area holding the Save and
        /// Clear buttons, a 30-high title, and a data area filling the rest. Its buttons report
        /// through the RemoveColumnRequest and SaveRequest events.
        /// </summary>
        class Column : RectangularPatch
        {
            public event EventHandler RemoveColumnRequest;
            public event EventHandler SaveRequest;
            public LoggerTerminalQuantity DroppedQuantity;
            public RectangularPatch ImageHolder;
            public RectangularPatch Title;
            public RectangularPatch RemoveIcon;
            public RectangularPatch SaveIcon;
            public RectangularPatch Data;
            public Column(string name, SharedResources themedResources, float left, float w, float height) : base(name, themedResources, new VisualState()
            {
                Left = left,
                Width = w,
                Top = 10,
                Height = height,
                BorderColor = Color.LightGray,
                BorderThickness = 1f
            })
            {
                ImageHolder = new RectangularPatch("image holder", SharedResources, new VisualState()
                {
                    Left = 5,
                    Top = 0,
                    Width = 50,
                    Height = 60,
                    Image = SharedResources.GetDXImage("q_icon_empty")
                })
                {
                    ImageAllignment = RectangularPatch.ContentAllignment.Left_ImageOnLeft,
                };
                // Both buttons sit just right of the 50-wide image, at x 52, with Clear at y 6 and
                // Save at y 32.
                RemoveIcon = new FoldableButton("remove", SharedResources, new PointF(ImageHolder.Width + 2, 6), new SizeF(70, 20), Color.Red, new DXString(SharedResources, "Clear", 18)
                {
                    Color = Color.White,
                }, FoldableButton.FoldingStyle.FoldToLeft, 5);
                RemoveIcon.OnClick += (s, e) =>
                {
                    RemoveColumnRequest(this, new EventArgs());
                };
                SaveIcon = new FoldableButton("save", SharedResources, new PointF(ImageHolder.Width + 2, 32), new SizeF(70, 20), Color.White, new DXString(SharedResources, "Save", 18)
                {
                    Color = Color.Black,
                }, FoldableButton.FoldingStyle.FoldToLeft, 5);
                SaveIcon.OnClick += (s, e) =>
                {
                    SaveRequest(this, new EventArgs());
                };

                Title = new RectangularPatch("title", SharedResources, new VisualState()
                {
                    Top = ImageHolder.Bottom,
                    Height = 30,
                    Width = this.Width,
                    Text = new DXString(SharedResources, "Empty", 20)
                    {
                        Color = SharedResources.GetColor("text"),
                    },
                    BorderColor = Color.LightGray,
                    BorderThickness = 1f
                })
                {
                    ImageAllignment = RectangularPatch.ContentAllignment.Left_ImageOnLeft,
                    ImageToTextPadding=5
                };

                Data = new RectangularPatch("data", SharedResources, new VisualState()
                {
                    Left = 5,
                    Top = Title.Bottom,
                    Width = Title.Width,
                    Text = new DXString(SharedResources, "--", 20)
                    {
                        Color = SharedResources.GetColor("text"),
                    },
                    Height = this.Height - Title.Bottom
                })
                {
                    ImageAllignment = RectangularPatch.ContentAllignment.Left_ImageOnLeft,
                };
                ImageHolder.AddDXControl(SaveIcon,RemoveIcon);
                AddDXControl(ImageHolder);
                AddDXControl(Title,Data);

                ImageAllignment = RectangularPatch.ContentAllignment.Center_ImageOnTop;
                ImageToTextPadding = 5;
            }
        }
    }
}
