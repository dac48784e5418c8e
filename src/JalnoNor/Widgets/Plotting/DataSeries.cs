using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using JalnoNor.Forms;
using JalnoNor.Graphics;
using JalnoNor.PhysLoggerMath.Quantity;

namespace JalnoNor.Widgets.Plotting
{
    /// <summary>
    /// The values recorded from one quantity for a plot, in the unit of the series. Sample i was
    /// taken at data id IDOffset + i, which is how series started at different times are lined up.
    /// </summary>
    public class DataSeries
    {
        public LoggerTerminalQuantity BindingQuantity { get; private set; }

        /// <summary>
        /// The axis this series is shown on.
        /// </summary>
        public DrawableAxis AxisAssociation { get; set; }

        /// <summary>
        /// Recorded values, in Unit.
        /// </summary>
        public List<float> Data { get; private set; } = new List<float>();

        /// <summary>
        /// Data id of the first sample.
        /// </summary>
        public long IDOffset { get; private set; } = 0;

        /// <summary>
        /// Unit the values are recorded in; the binding quantity's selected unit at first.
        /// </summary>
        public UnitCollection.IUnit Unit { get; private set; }

        /// <summary>
        /// Hidden series keep recording but are not drawn.
        /// </summary>
        public bool Visible { get; set; } = true;

        public float Min { get; private set; } = float.MaxValue;
        public float Max { get; private set; } = float.MinValue;

        long lastDataID = -1;

        public DataSeries(LoggerTerminalQuantity bindingQuantity, DrawableAxis axisAssociation)
        {
            BindingQuantity = bindingQuantity;
            AxisAssociation = axisAssociation;
            Unit = bindingQuantity.Unit?.Selected;
        }

        public int Count => Data.Count;

        public float this[int index] => Data[index];

        /// <summary>
        /// Title of the bound quantity with the unit of the series.
        /// </summary>
        public string Title
        {
            get
            {
                string title = BindingQuantity.TitleForUI;
                if (Unit != null && BindingQuantity.Unit.Type != UnitCollection.UnitTypesEnum.Unitless)
                    title += " (" + Unit.Symbol + ")";
                return title;
            }
        }

        public override string ToString()
        {
            return Title;
        }

        /// <summary>
        /// Records the bound quantity's present value for dataID. A data id already recorded last
        /// is skipped, so a series shared by several plots is recorded once.
        /// </summary>
        public void Feed(uint dataID)
        {
            lock (Data)
            {
                if (dataID == lastDataID) return;
                // The value comes in the quantity's selected unit and is converted to the unit of
                // the series when they differ.
                float v = BindingQuantity.getValue();
                UnitCollection.IUnit qUnit = BindingQuantity.Unit?.Selected;
                if (Unit != null && qUnit != null && !ReferenceEquals(Unit, qUnit))
                    v = Unit.TF(qUnit.ITF(v));
                if (Data.Count == 0) IDOffset = dataID;
                lastDataID = dataID;
                Data.Add(v);
                if (v < Min) Min = v;
                if (v > Max) Max = v;
            }
        }

        public void Clear()
        {
            lock (Data)
            {
                Data.Clear();
                IDOffset = 0;
                lastDataID = -1;
                Min = float.MaxValue;
                Max = float.MinValue;
            }
        }

        /// <summary>
        /// Converts the recorded values to another unit of the same kind.
        /// </summary>
        public void ChangeUnits(UnitCollection.IUnit unit)
        {
            if (unit == null) return;
            lock (Data)
            {
                if (Unit != null && !ReferenceEquals(Unit, unit))
                {
                    for (int i = 0; i < Data.Count; i++)
                        Data[i] = unit.TF(Unit.ITF(Data[i]));
                }
                Unit = unit;
                Min = Data.Count == 0 ? float.MaxValue : Data.Min();
                Max = Data.Count == 0 ? float.MinValue : Data.Max();
            }
        }

        /// <summary>
        /// Index of the sample of this series taken with the same data id as sample
        /// otherIndex of other; it may fall outside this series.
        /// </summary>
        public int IndexAlignedTo(DataSeries other, int otherIndex)
        {
            return otherIndex + (int)(other.IDOffset - IDOffset);
        }

        ToolStripMenuItem contextMenuItem;

        /// <summary>
        /// Menu entry that hides the series from the plot or shows it again.
        /// </summary>
        public ToolStripMenuItem ContextMenuItem
        {
            get
            {
                SharedResources sr = BindingQuantity.SharedResources;
                string text = Visible ? "Hide from plot" : "Show on plot";
                if (contextMenuItem == null)
                {
                    var str = new DXString(sr, text, 20);
                    var ms = sr.Graphics.MeasureString(str);
                    contextMenuItem = new ToolStripMenuItem("visibility_Item", sr, new VisualState()
                    {
                        Text = str,
                        Width = ms.Width + 24,
                        Height = ms.Height + 12,
                        Radius = -1,
                    });
                    contextMenuItem.Cursor = Cursors.Hand;
                    contextMenuItem.VisualStates.SetupMouseHover(VisualPresets.Levitate);
                    contextMenuItem.VisualStates.SetupMouseClick(VisualPresets.Levitate);
                    contextMenuItem.Click += (s, e) => Visible = !Visible;
                }
                else
                    contextMenuItem.Text = text;
                return contextMenuItem;
            }
        }

        /// <summary>
        /// Writes this series and the given series to a new CSV file in folder: one column for this
        /// series, then one per other series, one row per sample of this series. Samples are
        /// lined up by data id; a series with no sample for a row leaves its cell empty. On a time
        /// axis the rows start at the earliest sample of the other series and time is counted
        /// from there, as the save dialog previews it. Numbers are written with the number format
        /// and significant figures chosen for files. A file name already taken gets a number
        /// appended.
        /// </summary>
        public string SaveAgainst(SharedResources sharedResources, string folder, params DataSeries[] others)
        {
            if (string.IsNullOrEmpty(folder)) return null;
            if (others == null) others = new DataSeries[0];

            string name = BindingQuantity.TitleForUI;
            foreach (var o in others)
                name += " - " + o.BindingQuantity.TitleForUI;
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            string file = Path.Combine(folder, name);
            string fileName = file;
            for (int i = 0; File.Exists(fileName + ".csv"); fileName = file + "_" + i++) ;
            fileName += ".csv";

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Join(",", new[] { this }.Concat(others).Select(ds => ds.Title.Replace(",", "_"))));
            lock (Data)
            {
                int startI = 0;
                float startX = 0;
                if (AxisAssociation?.UnitOptions?.Type == UnitCollection.UnitTypesEnum.Time && Data.Count > 0)
                {
                    if (others.Length > 0)
                        startI = (int)Math.Min(Data.Count - 1, Math.Max(0, others.Min(o => o.IDOffset) - IDOffset));
                    startX = Data[startI];
                }
                for (int i = startI; i < Data.Count; i++)
                {
                    sb.Append(format(sharedResources, Data[i] - startX));
                    foreach (var o in others)
                    {
                        sb.Append(",");
                        int j = o.IndexAlignedTo(this, i);
                        if (j >= 0 && j < o.Count)
                            sb.Append(format(sharedResources, o[j]));
                    }
                    sb.AppendLine();
                }
            }
            Directory.CreateDirectory(folder);
            File.WriteAllText(fileName, sb.ToString());

            DXMessageBox.Build(sharedResources, DXMessageBox.Preset.DataSaved, fileName).ShowNotification(600);
            return fileName;
        }

        static string format(SharedResources sharedResources, float v)
        {
            return SharedResources.FormatNumber(v, sharedResources.SignificantFiguresAfterDecimalForFiles, sharedResources.NumberFormatForFiles);
        }
    }
}
