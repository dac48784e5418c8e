using System;
using System.Collections.Generic;
using System.Drawing;
using JalnoNor.Graphics;
using JalnoNor.PhysLoggerMath.Quantity;

namespace JalnoNor.Widgets.Plotting
{
    /// <summary>
    /// The x axis of a plot, drawn under the plot area. One axis object can be shared by several
    /// plots, so that they all show the same x range.
    /// </summary>
    public class DrawableHorizontalAxis : DrawableAxis
    {
        /// <summary>
        /// The x series shown on this axis.
        /// </summary>
        public DataSeries DataSeries { get; set; }

        /// <summary>
        /// A time axis spans exactly from the first to the last sample, so the newest data always
        /// reaches the right edge.
        /// </summary>
        public bool IsTimeAxis { get; set; }

        public DrawableHorizontalAxis(SharedResources sharedResources) : base(sharedResources)
        {
        }

        public override IEnumerable<DataSeries> ShownSeries
        {
            get
            {
                if (DataSeries != null) yield return DataSeries;
            }
        }

        public override void ResetBounds()
        {
            if (IsTimeAxis && DataSeries != null && DataSeries.Count > 1)
                SetBounds(DataSeries.Min, DataSeries.Max, 0);
            else
                base.ResetBounds();
        }

        public override float Thickness(DXFont font)
        {
            return font.Height * 2 + 16;
        }

        public override void Draw(HybridGraphics g, RectangleF plotArea, DXFont font)
        {
            Color axisColor = SharedResources.GetColor("text");
            Pen axisPen = new Pen(axisColor, 2);
            Pen gridPen = new Pen(Color.FromArgb(40, axisColor), 1);

            g.DrawLine(axisPen, plotArea.Left, plotArea.Bottom, plotArea.Right, plotArea.Bottom);

            float[] ticks = GetTicks(Math.Max(2, (int)(plotArea.Width / (font.Height * 5))));
            foreach (float t in ticks)
            {
                float x = plotArea.Left + (t - Minimum) / (Maximum - Minimum) * plotArea.Width;
                g.DrawLine(gridPen, x, plotArea.Top, x, plotArea.Bottom);
                g.DrawLine(axisPen, x, plotArea.Bottom, x, plotArea.Bottom + 6);
                DXString label = MakeText(FormatTick(t), font, axisColor);
                RectangleF size = g.MeasureString(label);
                g.DrawString(label, x - size.Width / 2, plotArea.Bottom + 8);
            }

            string title = (DataSeries == null ? "Drop a quantity here" : DataSeries.BindingQuantity.TitleForUI) + UnitSuffix;
            DXString titleS = MakeText(title, font, axisColor);
            RectangleF ts = g.MeasureString(titleS);
            g.DrawString(titleS, plotArea.Left + plotArea.Width / 2 - ts.Width / 2, plotArea.Bottom + 10 + font.Height);
        }
    }
}
