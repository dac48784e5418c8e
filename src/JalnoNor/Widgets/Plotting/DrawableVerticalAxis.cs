using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using JalnoNor.Graphics;
using JalnoNor.PhysLoggerMath.Quantity;

namespace JalnoNor.Widgets.Plotting
{
    /// <summary>
    /// The y axis of a plot, drawn on the left of the plot area. It shows any number of series,
    /// all in the axis's selected unit.
    /// </summary>
    public class DrawableVerticalAxis : DrawableAxis
    {
        public List<DataSeries> DataSeries { get; private set; } = new List<DataSeries>();

        public DrawableVerticalAxis(SharedResources sharedResources) : base(sharedResources)
        {
        }

        public override IEnumerable<DataSeries> ShownSeries => DataSeries;

        /// <summary>
        /// Width taken by the widest tick label plus the rotated title.
        /// </summary>
        public override float Thickness(DXFont font)
        {
            return font.Height * 5 + 16;
        }

        /// <summary>
        /// True when the tick labels and title go on the right of the plot area.
        /// </summary>
        protected virtual bool OnRight => false;

        public override void Draw(HybridGraphics g, RectangleF plotArea, DXFont font)
        {
            Color axisColor = SharedResources.GetColor("text");
            Pen axisPen = new Pen(axisColor, 2);
            Pen gridPen = new Pen(Color.FromArgb(40, axisColor), 1);

            float axisX = OnRight ? plotArea.Right : plotArea.Left;
            float dir = OnRight ? 1 : -1;
            g.DrawLine(axisPen, axisX, plotArea.Top, axisX, plotArea.Bottom);

            float[] ticks = GetTicks(Math.Max(2, (int)(plotArea.Height / (font.Height * 2.5f))));
            foreach (float t in ticks)
            {
                float y = plotArea.Bottom - (t - Minimum) / (Maximum - Minimum) * plotArea.Height;
                g.DrawLine(gridPen, plotArea.Left, y, plotArea.Right, y);
                g.DrawLine(axisPen, axisX, y, axisX + 6 * dir, y);
                DXString label = MakeText(FormatTick(t), font, axisColor);
                RectangleF size = g.MeasureString(label);
                g.DrawString(label, OnRight ? axisX + 8 : axisX - 8 - size.Width, y - size.Height / 2);
            }

            string title = (DataSeries.Count == 0 ? "Drop quantities on the plot" : string.Join(", ", DataSeries.Select(ds => MultilingualText.Parse(SharedResources, ds.BindingQuantity.Symbol).ActiveString))) + UnitSuffix;
            DXString titleS = MakeText(title, font, axisColor);
            RectangleF tsz = g.MeasureString(titleS);
            float centerY = plotArea.Top + plotArea.Height / 2;
            if (OnRight)
                g.DrawString(titleS, axisX + Thickness(font) - 4, centerY - tsz.Width / 2, 90);
            else
                g.DrawString(titleS, axisX - Thickness(font) + 4, centerY + tsz.Width / 2, -90);
        }
    }
}
