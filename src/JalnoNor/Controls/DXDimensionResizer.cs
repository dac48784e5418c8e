/*
 * Draggable handles around a control let the user move, resize or delete it, and each drag step
 * snaps to a grid. A ResizerContainer builds the handles requested by a flags value and lays them
 * out around the given bounds. Each handle acts on the container's own parent. During a drag, a
 * handle computes a snapped step and asks the container whether it may apply it; the container
 * raises a Check…Request event, and its handlers can veto the step through Answer. If the step is
 * allowed, the handle changes the target's visual state and raises the matching OnUser…Incremented
 * event. Double-clicking any handle raises OnUserDeleted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using SkiaSharp;
namespace JalnoNor.Controls
{	public class DXDimensionResizer: JalnoNor.Graphics.RectangularPatch
	{
		/// <summary>
		/// These are bit flags. Each of the four edges takes one bit, and each corner ORs its two
		/// edges, so a TopLeft handle also tests true for Left and for Top. Positives is
		/// Right|Bottom. AllEdges, AllCorners and AllResizers share the value 15, so passing any of
		/// them to ResizerContainer yields all four edges and all four corners. Move and Delete sit
		/// in separate high bits, and All adds both of them to 15.
		/// </summary>
		public enum ResizeTarget
		{
			Left=1, 
			Top=2, 
			Right=4, 
			Bottom=8, 
			TopLeft=1+2, 
			TopRight=4+2, 
			BottomLeft=1+8, 
			BottomRight=4+8, 
			Move=256, 
			Delete=512, 
			Positives=12,
			AllEdges=15,
			AllCorners=15,
			AllResizers=15,
			All=15+256+512,
		}
		/// <summary>
		/// The flags this handle acts on; the shown code sets them only in the constructor.
		/// </summary>
		public ResizeTarget TargetProperty { get; private set; }
		public ResizerContainer ParentContainer
		{
			get
			{
				// If the handle's parent is a control of another type, this cast throws.
				return (ResizerContainer)Parent;
			}
		}

		public JalnoNor.Graphics.DXControl Target
		{
			get
			{
				// The control being edited is the container's parent, two levels above the handle.
				// Every increment below writes to that control's visual states.
				return Parent.Parent;
			}
		}
		/// <summary>
		/// The grid step, in the same units as MousePosition. A drag axis acts only once its offset
		/// from the anchor exceeds this step.
		/// </summary>
		float gs;
		/// <summary>
		/// The anchor for drag offsets. It is set on mouse down and, on each axis, moves to the
		/// pointer only when a step is applied on that axis.
		/// </summary>
		PointF mouseDownAt;
		/// <summary>
		/// Move events are ignored unless the button went down on this handle; mouse up clears the
		/// flag.
		/// </summary>
		bool mouseIsDown;
		/// <summary>
		/// Places the handle at handleBounds, relative to the container, and wires its mouse
		/// events. Mouse down records the anchor, a move applies steps, mouse up ends the drag, and
		/// a double click asks the container to delete the target.
		/// </summary>
		public DXDimensionResizer(string name, SharedResources themedResources, RectangleF handleBounds, ResizeTarget targetProperty, float gridSize, ResizerContainer parent)
			:base(name, themedResources, new JalnoNor.Graphics.VisualState()
			{
				Left = handleBounds.X,
				Top = handleBounds.Y,
				Width = handleBounds.Width,
				Height = handleBounds.Height,
				Opacity = 1,
			})
		{

			gs = gridSize;

			this.TargetProperty = targetProperty;

			OnMouseMove += DXDimensionResizer_OnMouseMove;
			OnMouseDown += (s, e) =>
			{
				mouseIsDown = true;
				mouseDownAt = MousePosition;
			};
			OnMouseDoubleClick += (s, e) =>
			{
				((ResizerContainer)this.Parent).DeleteTarget();
			};
			OnMouseUp += (s, e) => mouseIsDown = false;
		}

		/// <summary>
		/// Only an applied step moves the anchor. A vetoed or too-small offset therefore keeps
		/// growing with further movement until it passes a check.
		/// </summary>
		private void DXDimensionResizer_OnMouseMove(object sender, MouseEventArgs e)
		{
			if (!mouseIsDown) return;
			PointF newMouseLoc = MousePosition;
			// This local copies the gs field, so the step is the gridSize that was passed.
			float gs = this.gs;

			{
				JalnoNor.Graphics.DXControl parent = ((JalnoNor.Graphics.DXControl)sender).Parent;
				float dx = 0;
				float dy = 0;
				// An axis does nothing until the pointer is more than one grid step from the
				// anchor.
				if (Math.Abs(newMouseLoc.X - mouseDownAt.X) > gs)
				{
					// Snapping reduces only the integer part of the offset modulo the grid and
					// keeps the fraction. With gs 10, an offset of 23.7 gives (int)23.7 % 10 = 3,
					// so dx = 20.7. An offset of -23.7 gives -23 % 10 = -3, so dx = -20.7.
					dx = newMouseLoc.X - mouseDownAt.X - (int)(newMouseLoc.X - mouseDownAt.X) % gs;
					// Left is tested before Right and Move, so a handle holding both horizontal
					// edge flags acts only as Left. Move applies only when neither horizontal edge
					// flag is set.
					if (TargetProperty.HasFlag(ResizeTarget.Left))
					{
						// Moving the left edge shifts Left by dx and Width by -dx, so the right
						// edge stays put. Both checks must pass before either change is made.
						if (!ParentContainer.CheckWidthIncrement(-dx))
							dx = 0;
						else if (ParentContainer.CheckLeftIncrement(dx))
						{
							incLeft(dx);
							incWidth(-dx);
						}
						else
							dx = 0;
					}
					else if (TargetProperty.HasFlag(ResizeTarget.Right))
					{
						// For the right edge only the width changes, and Left stays as it is.
						if (!ParentContainer.CheckWidthIncrement(dx))
							dx = 0;
						else
						{
							incWidth(dx);
						}
					}
					else if (TargetProperty.HasFlag(ResizeTarget.Move))
					{
						// The mover shifts the whole control and leaves its size untouched.
						if (!ParentContainer.CheckLeftIncrement(dx))
							dx = 0;
						else
						{
							incLeft(dx);
						}

					}
				}
				if (Math.Abs(newMouseLoc.Y - mouseDownAt.Y) > gs)
				{

					dy = newMouseLoc.Y - mouseDownAt.Y - (int)(newMouseLoc.Y - mouseDownAt.Y) % gs;
					// The vertical axis follows the same order. Top shifts by dy and Height by
					// -dy, which keeps the bottom edge fixed.
					if (TargetProperty.HasFlag(ResizeTarget.Top))
					{
						if (!ParentContainer.CheckHeightIncrement(-dy))
							dy = 0;
						else if (ParentContainer.CheckTopIncrement(dy))
						{
							incTop(dy);
							incHeight(-dy);
						}
						else
							dy = 0;
					}
					else if (TargetProperty.HasFlag(ResizeTarget.Bottom))
					{
						if (!ParentContainer.CheckHeightIncrement(dy))
							dy = 0;
						else
						{
							incHeight(dy);
						}

					}
					else if (TargetProperty.HasFlag(ResizeTarget.Move))
					{
						if (!ParentContainer.CheckTopIncrement(dy))
							dy = 0;
						else
						{
							incTop(dy);
						}

					}
				}
				// The anchor resets only on an axis that moved. The other axis keeps its anchor,
				// so its offset still accumulates.
				if (dx != 0)
				{
					mouseDownAt = new PointF(MousePosition.X, mouseDownAt.Y);
				}
				if (dy != 0)
				{
					mouseDownAt = new PointF(mouseDownAt.X, MousePosition.Y);
				}

			}
			// This is set on every move while the button is down, even when no step was applied.
			NeedsToRedraw = true;
			
		}

        /// <summary>
        /// Each inc method writes to the target first and then raises the container's notification,
        /// so listeners see the value after the change.
        /// </summary>
        public void incLeft(float dx)
        {
            Target.VisualStates.IncrementLeft(dx);

			ParentContainer.NotifyUserLeftIncrement();
        }
		public void incTop(float dy)
		{
			Target.VisualStates.IncrementTop(dy);

			ParentContainer.NotifyUserTopIncrement();
        }
		public void incWidth(float dx)
		{
			Target.VisualStates.IncrementWidth(dx, true);

			ParentContainer.NotifyUserWidthIncrement();
		}
		public void incHeight(float dy)
		{
			Target.VisualStates.IncrementHeight(dy, true);

			ParentContainer.NotifyUserHeightIncrement();
		}
	}
	/// <summary>
	/// The signature of the Check…Request events. Handlers read DV and may set Answer.
	/// </summary>
	public delegate void _1DDimensionChangeHandler(ResizerContainer sender, _1dDimensionChangeEventArgs e);
	public delegate void _2DDimensionChangeHandler(JalnoNor.Graphics.RectangularPatch sender, _2dDimensionChangeEventArgs e);
	public class _2dDimensionChangeEventArgs
	{
		public _2dDimensionChangeEventArgs()
		{
		}

		public float DX { get; set; }
		public float DY { get; set; }
	}
	/// <summary>
	/// Carries a proposed step to the check handlers. Answer starts true, so a check with no
	/// subscribers passes. Every handler receives the same object, so the last handler to write
	/// Answer decides.
	/// </summary>
	public class _1dDimensionChangeEventArgs
	{
		public _1dDimensionChangeEventArgs()
		{
		}

		public float DV { get; set; } = 0;
		public bool Answer { get; set; } = true;
	}
	/// <summary>
	/// Holds the handles as its children, while the control it edits is its own parent. The check
	/// and notify members are how handles reach code outside this pair.
	/// </summary>
	public class ResizerContainer: JalnoNor.Graphics.DXControl
	{
		DXDimensionResizer rightresizer;
		DXDimensionResizer leftresizer;
		DXDimensionResizer topResizer;
		DXDimensionResizer bottomResizer;
		DXDimensionResizer topright;
		DXDimensionResizer topleft;
		DXDimensionResizer bottomright;
		DXDimensionResizer bottomleft;
		DXDimensionResizer mover;
		DXDimensionResizer deleter;

		/// <summary>
		/// Raised before a step is applied; a handler vetoes the step by setting Answer to false.
		/// </summary>
		public event _1DDimensionChangeHandler? CheckLeftIncrementRequest;
		public event _1DDimensionChangeHandler? CheckTopIncrementRequest;
		public event _1DDimensionChangeHandler? CheckWidthIncrementRequest;
		public event _1DDimensionChangeHandler? CheckHeightIncrementRequest;
		public bool CheckLeftIncrement(float dx)
		{
			// A zero step passes without raising the event.
			if (dx == 0) return true;
			var args = new _1dDimensionChangeEventArgs() { DV = dx };
			CheckLeftIncrementRequest?.Invoke(this, args);
			return args.Answer;

		}
		public bool CheckTopIncrement(float dy)
		{
			if (dy == 0) return true;
			var args = new _1dDimensionChangeEventArgs() { DV = dy };
			CheckTopIncrementRequest?.Invoke(this, args);
			return args.Answer;
		}
		public bool CheckWidthIncrement(float dx)
		{
			if (dx == 0) return true;
			var args = new _1dDimensionChangeEventArgs() { DV = dx };
			CheckWidthIncrementRequest?.Invoke(this, args);
			return args.Answer;
        }
		public bool CheckHeightIncrement(float dy)
		{
			if (dy == 0) return true;
			var args = new _1dDimensionChangeEventArgs() { DV = dy };
			CheckHeightIncrementRequest?.Invoke(this, args);
			return args.Answer;
		}

		/// <summary>
		/// Raised after a handle has changed the target. OnUserDeleted is raised by a double click
		/// on any handle.
		/// </summary>
		public event EventHandler? OnUserTopIncremented;
		public event EventHandler? OnUserLeftIncremented;
		public event EventHandler? OnUserDeleted;
		public event EventHandler? OnUserWidthIncremented;
		public event EventHandler? OnUserHeightIncremented;
        internal void NotifyUserHeightIncrement()
        {
            OnUserHeightIncremented?.Invoke(this, new EventArgs());
        }

        internal void NotifyUserWidthIncrement()
        {
            OnUserWidthIncremented?.Invoke(this, new EventArgs());
        }

        internal void NotifyUserTopIncrement()
		{
			OnUserTopIncremented?.Invoke(this, new EventArgs());
		}

		internal void NotifyUserLeftIncrement()
		{
			OnUserLeftIncremented?.Invoke(this, new EventArgs());
		}

		

		internal void DeleteTarget()
		{
			OnUserDeleted?.Invoke(this, new EventArgs());
		}
		/// <summary>
		/// Every handle the constructor created, in creation order: edges, then corners, then
		/// mover, then deleter.
		/// </summary>
		public List<DXDimensionResizer> AllResizers = new List<DXDimensionResizer>();
		public ResizerContainer(string name, SharedResources themedResources, RectangleF handleBounds, DXDimensionResizer.ResizeTarget directions, float gridSize)
			: base(name, themedResources, new JalnoNor.Graphics.VisualState(0, 0, 0, 0, 1))
		{
			// th is the thickness of edge handles and cwh the side of the corner squares. Edge
			// handles are centred on their edge and stop cwh/2 short of each corner, while corners
			// are centred on the corner points. With 100x60 bounds, for example, the left handle
			// is (-5, 8, 10, 44) and the top-left corner is (-8, -8, 16, 16).
			float th = 10;
			float cwh = 16;
			if (directions.HasFlag(DXDimensionResizer.ResizeTarget.Left))
			{
				leftresizer = new DXDimensionResizer("left resizer", SharedResources, new RectangleF(-th / 2, cwh / 2, th, handleBounds.Height - cwh), DXDimensionResizer.ResizeTarget.Left, gridSize, this);
				leftresizer.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Top;
				AddDXControl(leftresizer);
				AllResizers.Add(leftresizer);
			}
			if (directions.HasFlag(DXDimensionResizer.ResizeTarget.Right))
			{
				rightresizer = new DXDimensionResizer("right resizer", SharedResources, new RectangleF(handleBounds.Width - th / 2, cwh / 2, th, handleBounds.Height - cwh), DXDimensionResizer.ResizeTarget.Right, gridSize, this);
				rightresizer.Anchor = AnchorStyles.Bottom | AnchorStyles.Right | AnchorStyles.Top;
				AddDXControl(rightresizer);
				AllResizers.Add(rightresizer);
			}
			if (directions.HasFlag(DXDimensionResizer.ResizeTarget.Top))
			{
				topResizer = new DXDimensionResizer("top resizer", SharedResources, new RectangleF(cwh / 2, -th / 2, handleBounds.Width - cwh, th), DXDimensionResizer.ResizeTarget.Top, gridSize, this);
				topResizer.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
				AddDXControl(topResizer);
				AllResizers.Add(topResizer);
			} 
			if (directions.HasFlag(DXDimensionResizer.ResizeTarget.Bottom))
			{
				bottomResizer = new DXDimensionResizer("bottom resizer", SharedResources, new RectangleF(cwh / 2, handleBounds.Height - th / 2, handleBounds.Width - cwh, th), DXDimensionResizer.ResizeTarget.Bottom, gridSize, this);
				bottomResizer.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
				AddDXControl(bottomResizer);
				AllResizers.Add(bottomResizer);
			}
			// HasFlag needs both bits, so a corner appears only when both of its edges were
			// requested, and requesting both edges always adds that corner.
			if (directions.HasFlag(DXDimensionResizer.ResizeTarget.TopLeft))
			{
				topleft = new DXDimensionResizer("top left resizer", SharedResources, new RectangleF(-cwh / 2, -cwh / 2, cwh, cwh), DXDimensionResizer.ResizeTarget.TopLeft, gridSize, this);
				topleft.Anchor = (AnchorStyles.Left | AnchorStyles.Top);
				AddDXControl(topleft);
				AllResizers.Add(topleft);
			}
			if (directions.HasFlag(DXDimensionResizer.ResizeTarget.TopRight))
			{
				topright = new DXDimensionResizer("top right resizer", SharedResources, new RectangleF(-cwh / 2 + handleBounds.Width, -cwh / 2, cwh, cwh), DXDimensionResizer.ResizeTarget.TopRight, gridSize, this);
				topright.Anchor = (AnchorStyles.Right | AnchorStyles.Top);
				AddDXControl(topright);
				AllResizers.Add(topright);
			}
			if (directions.HasFlag(DXDimensionResizer.ResizeTarget.BottomLeft))
			{
				bottomleft = new DXDimensionResizer("bottom left resizer", SharedResources, new RectangleF(-cwh / 2, -cwh / 2 + handleBounds.Height, cwh, cwh), DXDimensionResizer.ResizeTarget.BottomLeft, gridSize, this);
				bottomleft.Anchor =(AnchorStyles.Bottom | AnchorStyles.Left);
				AddDXControl(bottomleft);
				AllResizers.Add(bottomleft);
			}
			if (directions.HasFlag(DXDimensionResizer.ResizeTarget.BottomRight))
			{
				bottomright = new DXDimensionResizer("bottom right resizer", SharedResources, new RectangleF(-cwh / 2 + handleBounds.Width, -cwh / 2 + handleBounds.Height, cwh, cwh), DXDimensionResizer.ResizeTarget.BottomRight, gridSize, this);
				bottomright.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
				AddDXControl(bottomright);
				AllResizers.Add(bottomright);
			}
			if (directions.HasFlag(DXDimensionResizer.ResizeTarget.Move))
			{
				// The mover covers the full bounds, and the deleter is a 60x60 square centred in
				// them.
				mover = new DXDimensionResizer("mover", SharedResources, new RectangleF(000, 000, handleBounds.Width, handleBounds.Height), DXDimensionResizer.ResizeTarget.Move, gridSize, this);
				mover.Anchor = (AnchorStyles.All);
				AddDXControl(mover);
				AllResizers.Add(mover);
			}
			if (directions.HasFlag(DXDimensionResizer.ResizeTarget.Delete))
			{
				deleter = new DXDimensionResizer("deleter", SharedResources, new RectangleF(handleBounds.Width / 2 - 30, handleBounds.Height / 2 - 30, 60, 60), DXDimensionResizer.ResizeTarget.Delete, gridSize, this);
				deleter.Anchor = AnchorStyles.None;
				AddDXControl(deleter);
				AllResizers.Add(deleter);
			}
			
			Anchor=(AnchorStyles.All);
			
		}
	}
}
