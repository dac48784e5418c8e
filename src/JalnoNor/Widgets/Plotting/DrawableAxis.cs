using System;
using System.Collections.Generic;
using System.Drawing;
using JalnoNor.Graphics;
using JalnoNor.PhysLoggerMath.Quantity;

namespace JalnoNor.Widgets.Plotting
{
    /// <summary>
    /// Common part of the plot axes: the units offered for the axis, the range shown, and the
    /// tick values. The drawing itself is done by the horizontal and vertical axes.
    /// </summary>
    public abstract class DrawableAxis
    {
        public SharedResources SharedResources { get; private set; }

        /// <summary>
        /// Units the axis offers; its Selected unit is the one the axis is labelled in.
        /// </summary>
        public UnitCollection UnitOptions { get; set; }

        public float Minimum { get; protected set; } = 0;
        public float Maximum { get; protected set; } = 1;

        /// <summary>
        /// The series whose values this axis shows.
        /// </summary>
        public abstract IEnumerable<DataSeries> ShownSeries { get; }

        protected DrawableAxis(SharedResources sharedResources)
        {
            SharedResources = sharedResources;
            UnitOptions = UnitCollection.Create(UnitCollection.UnitTypesEnum.Unitless);
        }

        /// <summary>
        /// Fits the range to the values of the shown series, with 5% room on both sides. With no
        /// values the range stays as it was; a single value gets a range of ±1 around it.
        /// </summary>
        public virtual void ResetBounds()
        {
            float min = float.MaxValue, max = float.MinValue;
            foreach (var ds in ShownSeries)
            {
                if (ds == null || !ds.Visible || ds.Count == 0) continue;
                min = Math.Min(min, ds.Min);
                max = Math.Max(max, ds.Max);
            }
            if (min > max) return;
            SetBounds(min, max, 0.05f);
        }

        protected void SetBounds(float min, float max, float margin)
        {
            if (float.IsNaN(min) || float.IsNaN(max) || float.IsInfinity(min) || float.IsInfinity(max)) return;
            if (max - min < 1e-12f)
            {
                min -= 1;
                max += 1;
            }
            float room = (max - min) * margin;
            Minimum = min - room;
            Maximum = max + room;
        }

        /// <summary>
        /// Tick values inside the range at a step of 1, 2 or 5 times a power of ten, with at most
        /// maxCount ticks.
        /// </summary>
        public float[] GetTicks(int maxCount)
        {
            if (maxCount < 2) maxCount = 2;
            double range = Maximum - Minimum;
            if (range <= 0 || double.IsNaN(range) || double.IsInfinity(range)) return new float[0];
            double rough = range / maxCount;
            double pow = Math.Pow(10, Math.Floor(Math.Log10(rough)));
            double step = pow * 10;
            foreach (double m in new double[] { 1, 2, 5, 10 })
            {
                if (pow * m >= rough)
                {
                    step = pow * m;
                    break;
                }
            }
            tickStep = step;
            List<float> ticks = new List<float>();
            for (double t = Math.Ceiling(Minimum / step) * step; t <= Maximum + step * 1e-6; t += step)
                ticks.Add(Math.Abs(t) < step * 1e-6 ? 0 : (float)t);
            return ticks.ToArray();
        }

        double tickStep = 1;

        /// <summary>
        /// A tick value written with as many decimals as the last tick step needs, in the number
        /// format chosen for the program.
        /// </summary>
        protected string FormatTick(float value)
        {
            int decimals = (int)Math.Min(6, Math.Max(0, -Math.Floor(Math.Log10(tickStep) + 1e-9)));
            return SharedResources.FormatNumber(value, decimals, SharedResources.NumberFormat);
        }

        /// <summary>
        /// Symbol of the selected unit in brackets, or nothing for unitless axes.
        /// </summary>
        public string UnitSuffix
        {
            get
            {
                if (UnitOptions == null || UnitOptions.Type == UnitCollection.UnitTypesEnum.Unitless || UnitOptions.Selected == null)
                    return "";
                return " (" + UnitOptions.Selected.Symbol + ")";
            }
        }

        /// <summary>
        /// Space the axis needs beside the plot area for its ticks and title.
        /// </summary>
        public abstract float Thickness(DXFont font);

        /// <summary>
        /// Draws the axis line, ticks, tick labels, grid lines and title around plotArea.
        /// </summary>
        public abstract void Draw(HybridGraphics g, RectangleF plotArea, DXFont font);

        protected DXString MakeText(string text, DXFont font, Color color)
        {
            return new DXString(SharedResources, "", font.Height) { Text = text, DXFont = font, Color = (ThemedColor)color };
        }
    }
}
