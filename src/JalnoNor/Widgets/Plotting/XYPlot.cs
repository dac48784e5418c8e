using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using JalnoNor.Controls;
using JalnoNor.Controls.Quantity;
using JalnoNor.Graphics;
using JalnoNor.PhysLoggerMath.Quantity;
using static JalnoNor.Widgets.Plotting.LivePlots;

namespace JalnoNor.Widgets.Plotting
{
    /// <summary>
    /// One plot: an x series against any number of y series, with the legends of the y series on
    /// the left, the x axis under the plot area and the y axis beside it. Quantities dropped on
    /// the plot area are added as y series; one dropped on the x axis becomes the x series.
    /// </summary>
    public class XYPlot : RectangularPatch
    {
        public event EventHandler OnStateChanged;
        public event XYPlotEventHandler OnYQuantityAdded;
        public event XYPlotEventHandler OnYQuantityRemoved;

        public DrawableHorizontalAxis XAxis { get; private set; }
        public DrawableVerticalAxis YAxis { get; private set; }
        public DataSeries XSeries { get; private set; }

        /// <summary>
        /// Font of the axis labels.
        /// </summary>
        public DXFont Font { get; set; }

        /// <summary>
        /// Width kept on the left for the legends of the y series.
        /// </summary>
        const float LegendWidth = 210;

        Dictionary<DataSeries, QuantityVisual> legends = new Dictionary<DataSeries, QuantityVisual>();
        List<Subscription> subscriptions = new List<Subscription>();
        DropZone yDropZone, xDropZone;

        public XYPlot(string name, SharedResources themedResources, float left, float top, float width, float height)
            : base(name, themedResources, new VisualState(left, top, width, height, 1))
        {
            Font = SharedResources.GetSharedFont(18, "ARIAL");
            XAxis = new DrawableHorizontalAxis(SharedResources);
            YAxis = new DrawableVerticalAxisRight(SharedResources);

            yDropZone = AddDropZone("y drop zone", PlotArea, null);
            yDropZone.OnCheckPackageForAdvertisementRequest += (s, e) =>
            {
                if (e.Control is QuantityVisual qv && !YAxis.DataSeries.Any(ds => ds.BindingQuantity == qv.Quantity))
                    e.Response = DropResult.Accept;
            };
            yDropZone.OnPackageDropped += (s, e) => AddYSource(((QuantityVisual)e.Control).Quantity);

            xDropZone = AddDropZone("x drop zone", XAxisArea, null);
            xDropZone.OnCheckPackageForAdvertisementRequest += (s, e) =>
            {
                if (e.Control is QuantityVisual qv && XSeries?.BindingQuantity != qv.Quantity)
                    e.Response = DropResult.Accept;
            };
            xDropZone.OnPackageDropped += (s, e) => SetXSource(((QuantityVisual)e.Control).Quantity);

            ResetAxisBounds();
        }

        /// <summary>
        /// The strip under the plot area that holds the x axis.
        /// </summary>
        RectangleF XAxisArea
        {
            get
            {
                RectangleF area = PlotArea;
                return new RectangleF(area.Left, area.Bottom, area.Width, Math.Max(1, Height - area.Bottom));
            }
        }

        /// <summary>
        /// The rectangle the series are drawn in, between the legends and the axes.
        /// </summary>
        public RectangleF PlotArea
        {
            get
            {
                bool yOnRight = YAxis is DrawableVerticalAxisRight;
                float left = LegendWidth + (yOnRight ? 10 : YAxis.Thickness(Font));
                float right = Width - (yOnRight ? YAxis.Thickness(Font) : 10);
                float top = 10;
                float bottom = Height - XAxis.Thickness(Font);
                return new RectangleF(left, top, Math.Max(1, right - left), Math.Max(1, bottom - top));
            }
        }

        /// <summary>
        /// Uses axis as the x axis. Several plots may share one axis object, and with it the x
        /// series. A time axis always spans from the first to the last sample.
        /// </summary>
        public void SetXAxis(DrawableHorizontalAxis axis, bool isTimeAxis)
        {
            XAxis = axis;
            XAxis.IsTimeAxis = isTimeAxis;
            if (XSeries != null)
            {
                XSeries.AxisAssociation = axis;
                if (axis.DataSeries == null) axis.DataSeries = XSeries;
            }
            ResetAxisBounds();
        }

        /// <summary>
        /// Uses axis as the y axis; the series already shown move to it.
        /// </summary>
        public void SetYAxis(DrawableVerticalAxis axis)
        {
            foreach (var ds in YAxis.DataSeries)
            {
                ds.AxisAssociation = axis;
                axis.DataSeries.Add(ds);
            }
            YAxis = axis;
            ResetAxisBounds();
        }

        /// <summary>
        /// Records q as the x series. When the x axis already shows a series of q (shared with
        /// another plot), that series is used.
        /// </summary>
        public void SetXSource(LoggerTerminalQuantity q)
        {
            if (XAxis.DataSeries != null && XAxis.DataSeries.BindingQuantity == q)
                SetXSource(XAxis.DataSeries);
            else
                SetXSource(new DataSeries(q, XAxis));
        }

        public void SetXSource(DataSeries x)
        {
            if (XSeries != null && XSeries.BindingQuantity != x.BindingQuantity)
                XSeries.BindingQuantity.DeactivateFor(this);
            XSeries = x;
            x.AxisAssociation = XAxis;
            XAxis.DataSeries = x;
            if (XAxis.UnitOptions == null || XAxis.UnitOptions.Type != x.BindingQuantity.Unit.Type)
                XAxis.UnitOptions = x.BindingQuantity.Unit.Clone();
            x.ChangeUnits(XAxis.UnitOptions.Selected);
            x.BindingQuantity.ActivateFor(this);
            subscribe(x.BindingQuantity);
            ResetAxisBounds();
            OnStateChanged?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Adds q as a y series, unless it is shown already.
        /// </summary>
        public void AddYSource(LoggerTerminalQuantity q)
        {
            if (YAxis.DataSeries.Any(ds => ds.BindingQuantity == q)) return;
            AddYSource(new DataSeries(q, YAxis));
        }

        public void AddYSource(DataSeries y)
        {
            if (YAxis.DataSeries.Contains(y)) return;
            y.AxisAssociation = YAxis;
            // The first series sets the units of the axis; later ones are converted to it when
            // they are of the same kind.
            if (YAxis.DataSeries.Count == 0 && (YAxis.UnitOptions == null || YAxis.UnitOptions.Type != y.BindingQuantity.Unit.Type))
                YAxis.UnitOptions = y.BindingQuantity.Unit.Clone();
            if (YAxis.UnitOptions.Type == y.BindingQuantity.Unit.Type)
                y.ChangeUnits(YAxis.UnitOptions.Selected);
            YAxis.DataSeries.Add(y);
            y.BindingQuantity.ActivateFor(this);
            subscribe(y.BindingQuantity);

            if (y.BindingQuantity.Visual != null)
            {
                QuantityVisual legend = y.BindingQuantity.Visual.MakePlottingLegend(y);
                legend.OnLegendDeleteRequest += (s, e) => RemoveYSource(y);
                lock (legends) legends[y] = legend;
                AddDXControl(legend);
            }
            ResetAxisBounds();
            OnYQuantityAdded?.Invoke(this, new XYPlotEventArgs() { Quantity = y.BindingQuantity, SeriesIndex = YAxis.DataSeries.Count - 1 });
            OnStateChanged?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Takes a y series off the plot, with its legend.
        /// </summary>
        public void RemoveYSource(DataSeries y)
        {
            int index = YAxis.DataSeries.IndexOf(y);
            if (index < 0) return;
            YAxis.DataSeries.RemoveAt(index);
            QuantityVisual legend;
            lock (legends)
            {
                if (legends.TryGetValue(y, out legend))
                    legends.Remove(y);
            }
            if (legend != null) RemoveDXControl(legend);
            if (XSeries?.BindingQuantity != y.BindingQuantity)
                y.BindingQuantity.DeactivateFor(this);
            ResetAxisBounds();
            OnYQuantityRemoved?.Invoke(this, new XYPlotEventArgs() { Quantity = y.BindingQuantity, SeriesIndex = index });
            OnStateChanged?.Invoke(this, new EventArgs());
        }

        void subscribe(LoggerTerminalQuantity q)
        {
            subscriptions.Add(q.OnPropertyChanged.Subscribe(null, "title", (a) => NeedsToRedraw = true));
            subscriptions.Add(q.OnPropertyChanged.Subscribe(null, "color", (a) => NeedsToRedraw = true));
        }

        /// <summary>
        /// Stops following the quantities of this plot: their property subscriptions are dropped
        /// and they are no longer kept active for it.
        /// </summary>
        public void ClearQuantitySubscriptions()
        {
            foreach (var s in subscriptions)
                s.EventManager.Unsubscribe(s);
            subscriptions.Clear();
            XSeries?.BindingQuantity.DeactivateFor(this);
            foreach (var ds in YAxis.DataSeries)
                ds.BindingQuantity.DeactivateFor(this);
        }

        /// <summary>
        /// Records the present values of the x and y quantities for dataID and updates the
        /// legends.
        /// </summary>
        public void FeedData(uint dataID)
        {
            XSeries?.Feed(dataID);
            foreach (var ds in YAxis.DataSeries.ToArray())
            {
                ds.Feed(dataID);
                QuantityVisual legend;
                lock (legends) legends.TryGetValue(ds, out legend);
                if (legend is QuantityVisualGenerator.PlottingLegend pl)
                    pl.NotifyValueChanged();
            }
            NeedsToRedraw = true;
        }

        public void ClearData()
        {
            XSeries?.Clear();
            foreach (var ds in YAxis.DataSeries)
                ds.Clear();
            ResetAxisBounds();
            NeedsToRedraw = true;
        }

        /// <summary>
        /// The x series paired with each y series, as offered for saving.
        /// </summary>
        public List<KeyValuePair<DataSeries, DataSeries>> GetSaveTargets()
        {
            List<KeyValuePair<DataSeries, DataSeries>> targets = new List<KeyValuePair<DataSeries, DataSeries>>();
            if (XSeries == null) return targets;
            foreach (var ds in YAxis.DataSeries)
                targets.Add(new KeyValuePair<DataSeries, DataSeries>(XSeries, ds));
            return targets;
        }

        /// <summary>
        /// A quantity removed from the hardware is taken off the plot.
        /// </summary>
        public void OnQuantityRemovedFromHW(LoggerTerminalQuantity q)
        {
            foreach (var ds in YAxis.DataSeries.FindAll(ds => ds.BindingQuantity == q))
                RemoveYSource(ds);
            if (XSeries != null && XSeries.BindingQuantity == q)
            {
                XSeries = null;
                if (XAxis.DataSeries?.BindingQuantity == q) XAxis.DataSeries = null;
                OnStateChanged?.Invoke(this, new EventArgs());
            }
            NeedsToRedraw = true;
        }

        /// <summary>
        /// Fits both axes to the recorded data and lays out the legends and drop zones for the
        /// present size.
        /// </summary>
        public void ResetAxisBounds()
        {
            XAxis.ResetBounds();
            YAxis.ResetBounds();

            RectangleF area = PlotArea;
            float legendTop = 5;
            List<QuantityVisual> shownLegends = new List<QuantityVisual>();
            lock (legends)
                foreach (var ds in YAxis.DataSeries)
                    if (legends.TryGetValue(ds, out var l)) shownLegends.Add(l);
            foreach (var legend in shownLegends)
            {
                legend.VisualStates.SetLocation(5, legendTop, true);
                legendTop += legend.Height + 5;
            }

            RectangleF xArea = XAxisArea;
            yDropZone.VisualStates.SetLocation(area.X, area.Y, true);
            yDropZone.VisualStates.SetSize(area.Width, area.Height, true);
            xDropZone.VisualStates.SetLocation(xArea.X, xArea.Y, true);
            xDropZone.VisualStates.SetSize(xArea.Width, xArea.Height, true);

            NeedsToRedraw = true;
        }

        public override void OnPaint(HybridGraphics g, StringBuilder debugS)
        {
            base.OnPaint(g, debugS);

            XAxis.ResetBounds();
            YAxis.ResetBounds();

            RectangleF area = PlotArea;
            XAxis.Draw(g, area, Font);
            YAxis.Draw(g, area, Font);

            if (XSeries == null) return;
            float xRange = XAxis.Maximum - XAxis.Minimum;
            float yRange = YAxis.Maximum - YAxis.Minimum;
            if (!(xRange > 0) || !(yRange > 0)) return;

            g.SetClippingRegion(area);
            foreach (var ds in YAxis.DataSeries.ToArray())
            {
                if (!ds.Visible) continue;
                PointF[] points;
                lock (XSeries.Data)
                    lock (ds.Data)
                    {
                        // Samples are paired by data id; at most about two points per pixel
                        // column are drawn.
                        int first = Math.Max(0, ds.IndexAlignedTo(XSeries, 0));
                        int last = Math.Min(ds.Count - 1, ds.IndexAlignedTo(XSeries, XSeries.Count - 1));
                        if (last - first < 1) continue;
                        int step = Math.Max(1, (int)((last - first) / (area.Width * 2)));
                        List<PointF> list = new List<PointF>();
                        for (int j = first; j <= last; j += step)
                        {
                            float x = XSeries[XSeries.IndexAlignedTo(ds, j)];
                            float y = ds[j];
                            if (float.IsNaN(x) || float.IsNaN(y) || float.IsInfinity(x) || float.IsInfinity(y)) continue;
                            list.Add(new PointF(area.Left + (x - XAxis.Minimum) / xRange * area.Width,
                                area.Bottom - (y - YAxis.Minimum) / yRange * area.Height));
                        }
                        points = list.ToArray();
                    }
                g.DrawLines(new Pen(ds.BindingQuantity.Color, Math.Max(1, ds.BindingQuantity.LineThickness)), points);
            }
            g.ResetClippingRegion();
        }
    }
}
