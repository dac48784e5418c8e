/*
 * Shows a row or column of items inside an inner holder control that is moved to scroll them.
 * Scrolling can come from the scroll bar, the mouse wheel, or dragging an item when
 * DragControlsToScroll is on. The bar, the wheel and the drag callbacks all turn their input into
 * a target offset, ScrollInPx. A background thread started by the constructor eases the holder's
 * applied offset toward that target every 30 ms. The same thread fades two edge shades in or out
 * while content is hidden beyond either end. AddItem and RemoveItem re-stack the items after each
 * change and resize the holder to fit them.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using JalnoNor.Graphics;

namespace JalnoNor.Controls
{
    public class DXScrollingContainer : RectangularPatch
    {
        DXControl Container;
        public Orientation Orientation { get; private set; }
        /// <summary>
        /// Returns a fresh array, so changing it does not add or remove items.
        /// </summary>
        public DXControl[] Items
        {
            get
            {
                return Container.DXControls.ToArray();
            }
        }
        public bool DragControlsToScroll {  get; set; }
        RectangularPatch shade1, shade2;
        DXScrollBar sb;

        /// <summary>
        /// Positive wheel deltas lower the factor toward the start and negative ones raise it. The
        /// result is clamped to 0..1 before it is handed to the bar, which then updates ScrollInPx
        /// through its change event.
        /// </summary>
        private void DXScrollingContainer_OnMouseWheel(object sender, MouseEventArgs e)
        {
            float sf = sb.ScrollFactor;
            // One wheel notch (Delta 1) moves the factor by 100/5000 = 0.02.
            int delta = -e.Delta*100;
            sf = Math.Max(Math.Min(delta / 5000f + sf, 1), 0);
            sb.ScrollFactor = sf;
        }
        /// <summary>
        /// Unknown controls are ignored. The drag hookup is undone only when DragControlsToScroll
        /// is on at removal time.
        /// </summary>
        public void RemoveItem(DXControl dXControl)
        {
            if (Container.DXControls.Contains(dXControl))
            {
                Container.RemoveDXControl(dXControl);
                resetContainerAndControlsLocations();
                if(DragControlsToScroll)
                {
                    dXControl.OnDragStarted -=  Control_OnDragStarted;
                    dXControl.RemoveDragging();
                }
            }
        }
        public int ItemPad { get; set; }
        /// <summary>
        /// The control is first placed at 0,0, so a lone first item sits at the holder's origin.
        /// The relayout then places every later item after its predecessor.
        /// </summary>
        public DXControl AddItem(DXControl control)
        {
            Container.AddDXControl(control);
            control.Anchor = Orientation == 0 ? AnchorStyles.Top : AnchorStyles.Left;
            control.VisualStates.SetLocation(0, 0, true);
            resetContainerAndControlsLocations();
            if(DragControlsToScroll)
            {
                control.OnDragStarted +=Control_OnDragStarted;
                if (this.Orientation == Orientation.Horizontal)
                    control.SetupDragging((X, dx, ddx) =>
                    {
                        // A holder no shorter than the view's side is needed for dragging to
                        // scroll; a shorter one leaves the view unchanged.
                        if (Container.Width < Width)
                            return 0;
                        // dx is added to the holder's position at drag start, so it is treated as
                        // the total drag distance. near and far are where the holder's start and
                        // end edges would land.
                        float near = ContainerAtDragStart.X + dx;
                        float far = ContainerAtDragStart.X + dx + Container.Width;
                        // Clamps so the holder never leaves a gap at either end. With view 300,
                        // holder 900, start at -500 and dx -200: near is -700 and far 200, which
                        // is below 300, so near becomes -600 and far 300. The factor is then
                        // 600/600 = 1.
                        if (near > 0)
                        {
                            far -= near;
                            near = 0;
                        }
                        if (far < Width)
                        {
                            near += Width - far;
                            far = Width;
                        }
                        sb.ScrollFactor = -near / (Container.Width - Width);
                        ScrollInPx = -sb.ScrollFactor * (Container.Width - Width);
                        // Setting the applied offset equal to the target makes the drag move the
                        // holder at once. Without it, the smoothing loop would ease it there
                        // later.
                        appliedScrollPx = ScrollInPx;
                        Container.VisualStates.SetLeft(ScrollInPx, true);
                        return 0;
                    }, (Y, dy, ddy) =>
                    {
                        return 0;
                    }, false);
                else
                    control.SetupDragging((X, dx, ddx) =>
                    {
                        return 0;
                    }, (Y, dy, ddy) =>
                    {
                        // Same clamping as the horizontal case, on the vertical axis.
                        if (Container.Height < Height)
                            return 0;
                        float near = ContainerAtDragStart.Y + dy;
                        float far = ContainerAtDragStart.Y + dy + Container.Height;
                        if (near > 0)
                        {
                            far -= near;
                            near = 0;
                        }
                        if (far < Height)
                        {
                            near += Height - far;
                            far = Height;
                        }
                        sb.ScrollFactor = -near / (Container.Height - Height);
                        ScrollInPx = -sb.ScrollFactor * (Container.Height - Height);
                        appliedScrollPx = ScrollInPx;
                        Container.VisualStates.SetTop(ScrollInPx, true);
                        return 0;
                    }, false);
            }
            return control;
        }
        /// <summary>
        /// Holder position captured when any item's drag starts; the drag callbacks measure from
        /// it.
        /// </summary>
        PointF ContainerAtDragStart;
        private void Control_OnDragStarted(object sender, MouseEventArgs e)
        {
            ContainerAtDragStart = new PointF(Container.Left, Container.Top);
        }
        /// <summary>
        /// Item 0 keeps its place. Each later item goes right after or below its predecessor plus
        /// ItemPad, with its other coordinate at 0. E.g. items 50 long with ItemPad 5 sit at 0, 55
        /// and 110.
        /// </summary>
        private void resetContainerAndControlsLocations()
        {
            for (int i = 1; i < Container.DXControls.Count; i++)
            {
                Container.DXControls[i].VisualStates.SetLocation(Orientation == 0 ? 0 : Container.DXControls[i - 1].Right + ItemPad,
                    Orientation == Orientation.Horizontal ? 0 : Container.DXControls[i - 1].Bottom + ItemPad, true);
            }
            // The holder grows along the stacking axis to the last item's edge and keeps the
            // view's size across it. The size is kept as it is when no items are left.
            if (Container.DXControls.Count > 0)
                Container.VisualStates.SetSize((Orientation == 0 ? Width : Container.DXControls.Last().Right),
                    (Orientation == Orientation.Horizontal ? Height : Container.DXControls.Last().Bottom), true);
            // Centres the items across the stacking axis inside the holder.
            if (Orientation == Orientation.Horizontal)
                Container.CenterAllignCentersHorizontally(Container.DXControls.ToArray());
            else
                Container.CenterAllignCentersVertically(Container.DXControls.ToArray());
            // When the holder outgrows the view on the compared side, the factor goes back to 0.
            // The setter ignores this if the factor is already 0, so ScrollInPx is left as it was.
            if ((Orientation == 0 ? Container.Height : Container.Width) > (Orientation == 0 ? Height : Width))
            {
                sb.ScrollFactor = 0;
            }
        }
        /// <summary>
        /// Smallest side given to the items holder when it is not clipped to the view; the
        /// relayout grows it to fit the items.
        /// </summary>
        const float RISINGFIX = 1;
        /// <summary>
        /// Items outside the view are not drawn. Read while the holder is made, so only the
        /// default applies to it.
        /// </summary>
        public bool OverflowHidden { get; set; } = true;
        public DXScrollingContainer(SharedResources themedResources, float left, float top, float width, float height, Orientation orientation) :
            this("scrolling container", themedResources, new VisualState(left, top, width, height, 1), orientation)
        {
        }
        /// <summary>
        /// itemPad is the gap between items; shadeSize is the depth of the two edge shades that
        /// fade in while content is hidden beyond an edge (0 gives none).
        /// </summary>
        public DXScrollingContainer(string name, SharedResources themedResources, float left, float top, float width, float height, Orientation orientation, float itemPad = 0, float shadeSize = 0) :
            this(name, themedResources, new VisualState(left, top, width, height, 1), orientation, itemPad, shadeSize)
        {
        }
        public DXScrollingContainer(string name, SharedResources themedResources, VisualState state, Orientation orientation = Orientation.Vertical, float itemPad = 0, float shadeSize = 0) :
            base(name, themedResources, state)
        {
            Orientation = orientation;
            // A fractional pad is truncated, e.g. 4.7 becomes 4.
            ItemPad = (int)itemPad;
            Container = AddDXControl(new RectangularPatch("scrolling container items holder",
                themedResources, new VisualState(0, 0, OverflowHidden ? Width : RISINGFIX, OverflowHidden ? Height : RISINGFIX, 1)));
            Container.ClipDrawingOutsideParent = OverflowHidden;

            // The bar is created with this container as its target, so it takes the view's size.
            // Its anchors keep it on the bottom or right edge when the view is resized.
            sb = DXScrollBar.Create(themedResources, this, orientation);
            sb.Anchor = Orientation == Orientation.Horizontal ? AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom : AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
            AddDXControl(sb);
            sb.OnScrollFactorChanged += (s, e) =>
            {
                // The factor 0..1 maps onto the part of the holder that does not fit in the view.
                float hidden = Orientation == Orientation.Horizontal ? Container.Width - Width : Container.Height - Height;
                // E.g. view height 200, holder 800, factor 0.25: hidden is 600 and ScrollInPx
                // becomes -150. A holder that fits gives an offset of 0.
                ScrollInPx = hidden > 0 ? -sb.ScrollFactor * hidden : 0;
            };

            bool horizontal = Orientation == Orientation.Horizontal;
            // The start shade lies along the first edge and the end shade along the opposite edge,
            // each shadeSize deep. Neither takes mouse clicks or moves.
            shade1 = new RectangularPatch("shade start", themedResources,
                new VisualState(0, 0, horizontal ? shadeSize : Width, horizontal ? Height : shadeSize, 0))
            {
                CanReceiveMouseClick = false,
                CanReceiveMouseMove = false,
                Anchor = horizontal ? AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Bottom : AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top
            };
            shade2 = new RectangularPatch("shade end", themedResources,
                new VisualState(horizontal ? Width - shadeSize : 0, horizontal ? 0 : Height - shadeSize, horizontal ? shadeSize : Width, horizontal ? Height : shadeSize, 0))
            {
                CanReceiveMouseClick = false,
                CanReceiveMouseMove = false,
                Anchor = horizontal ? AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom : AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom
            };
            AddDXControl(shade1);
            AddDXControl(shade2);

            CanReceiveMouseScroll = true;
            OnMouseWheel += DXScrollingContainer_OnMouseWheel;

            // Eases the holder towards ScrollInPx at about 33 Hz for as long as the process lives.
            new System.Threading.Thread(() =>
            {
                while (true)
                {
                    System.Threading.Thread.Sleep(30);
                    smoothScrollLoop();
                }
            }) { IsBackground = true }.Start();
        }
        /// <summary>
        /// Offset the holder is eased toward: 0 at the start and negative as content scrolls.
        /// appliedScrollPx is the offset currently applied to the holder.
        /// </summary>
        public float ScrollInPx { get;  set; }
        float appliedScrollPx = 0;
        void smoothScrollLoop()
        {
            // Each tick closes 20% of the remaining gap. From 0 toward -100 the steps are -20,
            // -16, -12.8 and so on, stopping once a step is under 0.5 px.
            float scrollby = ScrollInPx - appliedScrollPx;
            scrollby *= 0.2f;
            // The start shade fades in once more than 5 px are scrolled past the start. Its
            // opacity changes by 0.2 per tick either way.
            if (appliedScrollPx < -5) shade1.CurrentVisualState.Opacity += 0.2f;
            else shade1.CurrentVisualState.Opacity -= 0.2f;
            // The end shade fades in while the view's far edge, shifted by the offset, is more
            // than 5 px short of the holder's end. E.g. view 200, holder 800 and offset -300 give
            // 500 < 795.
            if ((Orientation == Orientation.Horizontal ? Width : Height) - appliedScrollPx < (Orientation == Orientation.Horizontal ? Container.Width : Container.Height) - 5)
                shade2.CurrentVisualState.Opacity += 0.2f;
            else shade2.CurrentVisualState.Opacity -= 0.2f;
            if (Parent != null)
            {
                // Each tick the shades take the parent's face colour.
                shade1.CurrentVisualState.FaceColor = Parent.CurrentVisualState.FaceColor;
                shade2.CurrentVisualState.FaceColor = Parent.CurrentVisualState.FaceColor;
            }
            if (Math.Abs(scrollby) >= 0.5)
            {
                appliedScrollPx += scrollby;
                if (Orientation == Orientation.Vertical)
                    Container.VisualStates.SetTop(appliedScrollPx, true);
                else
                    Container.VisualStates.SetLeft(appliedScrollPx, true);
                NeedsToRedraw = true;
            }
        }
    }
}
