/*
 * Builds a scroll bar whose draggable handle turns its place along the track into a ScrollFactor
 * between 0 and 1, and reports each change through OnScrollFactorChanged. Create sizes the bar and
 * handle from the target's width and height and wires the handle's mouse events. Mouse-down
 * records where the handle and pointer are. Mouse-move then clamps and moves the handle and sets
 * ScrollFactor, and mouse-up ends the drag. SetScroll and the ScrollFactor setter work the other
 * way, placing the handle from a factor. Both read Target, which is the bar's parent, so the bar
 * must be added to a control before either is called.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using JalnoNor.Graphics;

namespace JalnoNor.Controls
{
    public class DXScrollBar : RectangularPatch
    {
        public Orientation Orientation { get; private set; }
        /// <summary>
        /// The draggable handle child. Its inset of 2 from the bar's start is the zero point of
        /// every factor calculation below.
        /// </summary>
        public DXControl scrollH;

        /// <summary>
        /// A vertical bar starts 18 wide and a horizontal
        /// one 18 tall; the other side is set later from the target.
        /// </summary>
        private DXScrollBar(string name, SharedResources themedResources, Orientation orientation) :
            base(name, themedResources, new VisualState(0, 0, orientation == Orientation.Vertical ? 18 : 0, orientation == Orientation.Horizontal ? 18 : 0, 1))
        {
            Orientation = orientation;
        }

        public event EventHandler OnScrollFactorChanged;

        public DXControl Target { get { return Parent; } }
        /// <summary>
        /// Drag state shared by the handle's event handlers: set on mouse-down, read on every
        /// mouse-move while the drag lasts, and cleared on mouse-up.
        /// </summary>
        private bool scrollIsDown = false;
        private PointF mouseDownAt;
        private float VAtDown = 0;
        /// <summary>
        /// Reads the target's size once, at creation time.
        /// </summary>
        public static DXScrollBar Create(SharedResources ThemedResources, DXControl target, Orientation orientation)
        {
            return Create(ThemedResources, target.Width, target.Height, orientation);
        }

        /// <summary>
        /// The drag handler captures targetWidth and targetHeight. It keeps using these values
        /// after a later resize of the target.
        /// </summary>
        public static DXScrollBar Create(SharedResources ThemedResources, float targetWidth, float targetHeight, Orientation orientation)
        {
            DXScrollBar sb = new DXScrollBar("scroll bar", ThemedResources, orientation);
            sb.VisualStates.SetLocation(orientation == 0 ? targetWidth - 14 : 0, orientation == Orientation.Horizontal ? targetHeight - 14 : 0); // 10 + 2 + 2 to both sides
            sb.VisualStates.SetSize(orientation == 0 ? sb.Width - 4 : targetWidth, orientation == Orientation.Horizontal ? sb.Height - 4 : targetHeight); // 10 + 2 + 2 to both sides
            sb.VisualStates.SetRadius(-1);
            sb.VisualStates.SetFaceColor(Color.FromArgb(20, 0, 0, 0));
            // The handle is 10 thick and 20% of the target's length along the track, e.g. 40 for a
            // target 200 long.
            sb.scrollH = sb.AddDXControl(new RectangularPatch("scroll handle", ThemedResources, new VisualState
            {
                Left = 2,
                Top = 2,
                Width = orientation == 0 ? 10 : targetWidth * 0.2f,
                Height = orientation == Orientation.Horizontal ? 10 : targetHeight * 0.2f,
                FaceColor = Color.FromArgb(80, 150, 150, 150),
                Radius = -1
            }) { ZOrder = 10 });
            sb.scrollH.VisualStates.SetupMouseHover(VisualPresets.Levitate);
            sb.scrollH.VisualStates.MouseHoverState.FaceColor = Color.FromArgb(220, 150, 150, 150);
            sb.scrollH.VisualStates.SetupMouseClick(VisualPresets.Levitate);
            sb.scrollH.OnMouseMove += (s, e) =>
            {
                if (sb.scrollIsDown)
                {
                    sb._needsToRedraw = true;
                    float newTop = 0;
                    // The new position is the handle's position at mouse-down plus the pointer's
                    // travel since then along the track axis. It is then clamped to the range 2 to
                    // length - 2 - handle length.
                    newTop = orientation == 0 ? sb.VAtDown + sb.MousePosition.Y - sb.mouseDownAt.Y : sb.VAtDown + sb.MousePosition.X - sb.mouseDownAt.X;
                    if (newTop < 2)
                        newTop = 2;
                    float maximumTop = orientation == 0 ? targetHeight - 2 - sb.scrollH.Height : targetWidth - 2 - sb.scrollH.Width;
                    if (newTop > maximumTop)
                        newTop = maximumTop;
                    // Moving by the difference from the current position, with 0 on the other
                    // axis, changes only the track-axis coordinate.
                    float d = newTop - (orientation == 0 ? sb.scrollH.Top : sb.scrollH.Left);
                    sb.scrollH.VisualStates.IncrementLocation(orientation == 0 ? 0 : d, orientation == Orientation.Horizontal ? 0 : d);
                    // Maps positions 2..length-handle-2 onto 0..1. With a target 200 long and a
                    // handle 40 long, position 80 gives (80-2)/156 = 0.5, and the clamped maximum
                    // 158 gives 1.
                    sb.ScrollFactor = orientation == 0 ? (sb.scrollH.Top - 2) / (targetHeight - sb.scrollH.Height - 4) : (sb.scrollH.Left - 2) / (targetWidth - sb.scrollH.Width - 4);
                }
            };
            sb.scrollH.OnMouseDown += (s, e) =>
            {
                sb.VAtDown = orientation == 0 ? sb.scrollH.Top : sb.scrollH.Left;
                sb.scrollIsDown = true;
                sb.mouseDownAt = sb.MousePosition;
            };
            sb.scrollH.OnMouseUp += (s, e) =>
            {
                sb.scrollIsDown = false;
            };
            return sb;
        }

        /// <summary>
        /// Places the handle at 2 + sf times the free track length and keeps its other coordinate.
        /// It raises OnScrollFactorChanged even when sf equals the current factor, unlike the
        /// setter.
        /// </summary>
        public void SetScroll(float sf)
        {
            scrollH.VisualStates.SetLocation(Orientation == 0 ? scrollH.Left : sf * (Target.Width - scrollH.Width - 4) + 2, Orientation == Orientation.Horizontal ? scrollH.Top : sf * (Target.Height - scrollH.Height - 4) + 2,
               true);
            _sf = sf;
            OnScrollFactorChanged?.Invoke(this, new EventArgs());
        }
        public float _sf = 0;
        public float ScrollFactor
        {
            get
            {
                return _sf;
            }
            set
            {
                // An unchanged value neither moves the handle nor raises OnScrollFactorChanged.
                // This also holds for setting 0 when the factor is already 0.
                if (_sf == value)
                    return;
                _sf = value;
                // Places the handle using the target's current size, not the size captured in
                // Create. The cross-axis coordinate is reset to 2.
                scrollH.VisualStates.SetLocation(2 + _sf * (Orientation == 0 ? 0 : Target.Width - scrollH.Width - 4), 2 + _sf * (Orientation == Orientation.Horizontal ? 0 : Target.Height - scrollH.Height - 4), false);
                OnScrollFactorChanged?.Invoke(this, new EventArgs());
            }
        }
    }
}
