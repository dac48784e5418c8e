/*
 * Builds the vertical columns of a cloud data table: each column is a header above a clipped
 * viewport, and inside that viewport an inner container grows as data cells are stacked in it.
 * FeedData adds a cell below the lowest existing one, grows the inner container to fit, and fades
 * the cell's highlight out over 1000 ms. SetScroll moves the inner container within the viewport.
 * QuantityColumn links a dropped source quantity to a surrogate quantity on the cloud device and
 * keeps the surrogate's name in step with the source's title and unit until NotifyColumnRemoved
 * undoes the link. SrNoColumn shows a fixed "Sr. No." header and can be emptied with Clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using JalnoNor.Controls;
using JalnoNor.Graphics;
using JalnoNor.PhysLoggerMath.Quantity;

namespace JalnoNor.Widgets.Cloud
{
    public abstract class Column : RectangularPatch
    {
        protected RectangularPatch Title;
        /// <summary>
        /// The inner, unclipped container that holds the cells. Its parent is the clipping
        /// viewport, so moving this container's top scrolls every cell at once.
        /// </summary>
        public DXControl DataContainer;
        /// <summary>
        /// Cells in the order they were added. FeedData reads their greatest Bottom to place the
        /// next cell.
        /// </summary>
        public List<DXControl> DataPoints = new();

        public Column(string name, SharedResources themedResources, VisualState vs) : base(name, themedResources, vs) { }

        public abstract DXControl FeedData(string fStr);

        /// <summary>
        /// px becomes the inner container's top inside the clipping viewport. Cells that move
        /// outside the viewport are hidden rather than removed.
        /// </summary>
        public void SetScroll(float px)
        {
            DataContainer.VisualStates.SetTop(px, true);
        }
    }

    public class QuantityColumn : Column
    {
        protected RectangularPatch ImageHolder;
        protected RectangularPatch RemoveIcon;
        private LoggerTerminalQuantity _q;
        /// <summary>
        /// Kept so that a later setup or NotifyColumnRemoved can cancel the handlers that follow
        /// the source's title and unit.
        /// </summary>
        private Subscription? sourceTitleChangeSubscription;
        private Subscription? sourceUnitChangeSubscription;
        public event EventHandler? RemoveColumnRequest;
        /// <summary>
        /// Null until SetupQuantityDataChannel runs. The title box handler checks for this.
        /// </summary>
        public LoggerTerminalQuantity DroppedQuantity { get; private set; }
        public LoggerTerminalQuantity SurrogateCloudQuantity { get; private set; }

        public QuantityColumn(string name, SharedResources themedResources, float left, float w, float height) : base(name, themedResources, new VisualState()
        {
            Left = left,
            Width = w,
            Top = 10,
            Height = height,
            BorderColor = Color.LightGray,
            BorderThickness = 1
        })
        {
            ImageHolder = new RectangularPatch("image holder", SharedResources, new VisualState()
            {
                Left = 5,
                Top = 0,
                Width = 48,
                Height = 60,
                Image = SharedResources.GetDXImage("q_icon_empty"),
                BorderThickness = 0

            })
            {
                ImageAllignment = ContentAllignment.Left_ImageOnLeft
            };
            // Placed 25 px from the column's right edge and anchored top-right, so it stays in the
            // corner when the column is resized.
            RemoveIcon = new FoldableButton("remove", SharedResources, new(Width - 25, 5), new(70, 20), Color.Red, new DXString(SharedResources, "Clear", 18, false)
            {

                Color = Color.White

            }, FoldableButton.FoldingStyle.FoldToRight, 5)
            { Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right };
            // Clicking does not remove the column. It only raises RemoveColumnRequest, so the
            // owner must do the removal and call NotifyColumnRemoved.
            RemoveIcon.OnClick += (object? s, System.Windows.Forms.MouseEventArgs e) => RemoveColumnRequest?.Invoke(this, new());

            // The title box fills the space between the image holder and the button. For example,
            // with Width 200, ImageHolder.Right 53 and a 70-wide button, it starts at x 58 and is
            // 200 - 53 - 5 - 70 - 6 = 66 wide.
            Title = new DXTextBoxWrapper("title", SharedResources, new(ImageHolder.Right + 5, 0), new(Width - ImageHolder.Right - 5 - RemoveIcon.Width - 6, ImageHolder.Height), Color.Transparent, new DXString(SharedResources, "Empty", 20, false)
            {

                Color = SharedResources.GetColor("text")

            })
            {
                Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right,
                ImageAllignment = ContentAllignment.Left_ImageOnLeft,
                ImageToTextPadding = 5
            };
            ((DXTextBoxWrapper)Title).OnTextChanged += (object? s, EventArgs e) =>
              {
                  // Edits in the box are written back to the source quantity as parsed
                  // MultilingualText. Before any quantity is dropped, edits stay local to the box.
                  if (DroppedQuantity != null)
                      DroppedQuantity.Title = MultilingualText.Parse(SharedResources, ((DXTextBoxWrapper)Title).Text);
              };

            AddDXControl(RemoveIcon);
            AddDXControl(ImageHolder);
            AddDXControl(Title);

            ImageAllignment = ContentAllignment.Center_ImageOnTop;

            // The outer container runs from below the title to the column's bottom and clips its
            // contents. The inner one starts at height 0 and leaves out the Bottom anchor, so a
            // resize never stretches it and only FeedData changes its height.
            var dataContainer = new DXControl("data cont", SharedResources, 0, Title.Bottom, Width, Height - Title.Bottom)
            {
                Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right,
                ClipDrawingOutsideBounds = true,
            };
            DataContainer = new DXControl("data cont", SharedResources, 0, 0, Width, 0)
            {
                Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right
            };
            dataContainer.AddDXControl(DataContainer);

            AddDXControl(dataContainer);

            ImageToTextPadding = 5;
        }

        /// <summary>
        /// If a surrogate is passed in, it is used unchanged. Otherwise a free channel of the cloud
        /// device is claimed and set up to follow the source.
        /// </summary>
        public void SetupQuantityDataChannel(PhysInstrumentDevice CloudDevice, LoggerTerminalQuantity source, LoggerTerminalQuantity surrogate)
        {
            DroppedQuantity = source;

            SurrogateCloudQuantity = surrogate;
            if (SurrogateCloudQuantity == null)
            {
                // The device's manager is no channel. The widget accepts a drop only while a
                // channel is free, so Find claims one.
                SurrogateCloudQuantity = CloudDevice.Quantities.Find(cq => cq.Usages.Count == 0 && cq != CloudDevice.TryGetManager())!;
                // Makes the source the surrogate's first dependency, and then switches the
                // surrogate on and sets it logging.
                SurrogateCloudQuantity.setDependency(0, DroppedQuantity);
                SurrogateCloudQuantity.IsEnabled = true;
                // Adding a usage entry, such as "surrogate for q3" for QIndex 3, marks the channel
                // as taken, so the Find on the next drop skips it. NotifyColumnRemoved clears this
                // entry to free the channel.
                SurrogateCloudQuantity.Usages.Add("surrogate for q" + DroppedQuantity.QIndex);
                SurrogateCloudQuantity.setPropertyValue("is logging", "1");
                SurrogateCloudQuantity.setPropertyValue("name", source.TitleWithUnitForUI);
            }
            // Activating saves the workspace state, which reads both quantities of this column.
            DroppedQuantity.ActivateFor(this);

            // Cancels the handlers from any earlier setup of this column, so a previous source
            // stops driving the title and surrogate name.
            sourceTitleChangeSubscription?.Cancel();
            sourceUnitChangeSubscription?.Cancel();

            // The icon is looked up by the source's ClassID. A null ClassID gives the key
            // "q_icon_".
            ImageHolder.VisualStates.SetImage(SharedResources.GetDXImage("q_icon_" + source.ClassID?.ToString()));

            ((DXTextBoxWrapper)Title).Text = source.Title;

            // A title change refreshes both the text box and the surrogate's name.
            sourceTitleChangeSubscription = source.OnPropertyChanged.Subscribe(sourceTitleChangeSubscription, "title", (pe) =>
            {
                ((DXTextBoxWrapper)Title).Text = DroppedQuantity.Title;
                SurrogateCloudQuantity.setPropertyValue("name", source.TitleWithUnitForUI);
            });

            // A unit change only renames the surrogate, because the text box shows the title
            // without its unit.
            sourceUnitChangeSubscription = source.OnPropertyChanged.Subscribe(sourceUnitChangeSubscription, "unit", (pe) =>
            {
                SurrogateCloudQuantity.setPropertyValue("name", source.TitleWithUnitForUI);
            });
        }
        /// <summary>
        /// Reverses SetupQuantityDataChannel, so that call must come first. Clearing Usages frees
        /// the channel for the Find in a later setup.
        /// </summary>
        public void NotifyColumnRemoved()
        {
            DroppedQuantity.DeactivateFor(this);
            SurrogateCloudQuantity.IsEnabled = false;
            sourceTitleChangeSubscription?.Cancel();
            sourceUnitChangeSubscription?.Cancel();
            SurrogateCloudQuantity.setPropertyValue("is logging", "0");
            SurrogateCloudQuantity.Usages.Clear();
        }
        /// <summary>
        /// Each cell goes 2 px below the lowest existing bottom. For example, with cells at 0–30
        /// and 32–62, the next cell starts at 64; with no cells, it starts at 0.
        /// </summary>
        public override DXControl FeedData(string fStr)
        {
            float top = 0;
            if (DataPoints.Count > 0) top = DataPoints.Max(tb_ => tb_.Bottom + 2);
            var dxtb = new DXTextBoxWrapper("dp " + DataPoints.Count, SharedResources, new(4, top), new(Width - 8, 30), Color.White, new DXString(SharedResources, fStr, 25, false))
            {
                Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right,
                ImageAllignment = ContentAllignment.Fill_ImageOnRight,
                ImageToTextPadding = 6
            };
            dxtb.VisualStates.SetRadius(-1);
            // Each cell starts with a light-blue border and shadow as a highlight, and the
            // animation below fades them out.
            dxtb.VisualStates.SetBorderColor(Color.LightBlue);
            dxtb.VisualStates.SetBorderThickness(2);
            dxtb.VisualStates.SetShadowColor(Color.LightBlue);
            dxtb.VisualStates.SetShadowSpread(8);
            DataContainer.AddDXControl(dxtb);
            // Sizes the inner container to the new cell's bottom. The cell just placed is the
            // lowest one, so the container encloses every cell.
            DataContainer.VisualStates.SetHeight(dxtb.Bottom);
            DataPoints.Add(dxtb);
            // Works on a clone so the normal state is not edited in place. Animating linearly over
            // 1000 ms to zero border and shadow fades the highlight out.
            var v = dxtb.VisualStates.NormalVisualState.Clone();
            v.BorderThickness = 0;
            v.ShadowSpread = 0;
            dxtb.VisualStates.AnimateInto(v, VisualState.MixType.Linear, 1000);
            return dxtb;
        }
    }

    public class SrNoColumn : Column
    {
        /// <summary>
        /// Unlike QuantityColumn, the caller sets the top position.
        /// </summary>
        public SrNoColumn(string name, SharedResources themedResources, float left, float top, float w, float height) : base(name, themedResources, new VisualState()
        {
            Left = left,
            Width = w,
            Top = top,
            Height = height,
            BorderColor = Color.LightGray,
            BorderThickness = 1
        })
        {
            Title = new RectangularPatch("title", SharedResources, new VisualState()
            {
                Height = 60,
                Width = Width,
                Text = new(SharedResources, "Sr. No.", 20, false)
                {

                    Color = SharedResources.GetColor("text")

                },
                BorderColor = Color.LightGray
            })
            {
                ImageAllignment = ContentAllignment.Left_ImageOnLeft,
                ImageToTextPadding = 5
            };

            AddDXControl(Title);
            ImageAllignment = ContentAllignment.Center_ImageOnTop;

            var dataContainer = new DXControl("data cont", SharedResources, 0, Title.Bottom, Width, Height - Title.Bottom)
            {
                Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right,
                ClipDrawingOutsideBounds = true,
            };
            DataContainer = new DXControl("data cont", SharedResources, 0, 0, Width, 0)
            {
                Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right
            };
            dataContainer.AddDXControl(DataContainer);

            AddDXControl(dataContainer);

            ImageToTextPadding = 5;
        }

        /// <summary>
        /// Stacks, sizes and fades cells exactly like QuantityColumn.FeedData, but each cell is a
        /// plain patch, not an editable text box.
        /// </summary>
        public override DXControl FeedData(string fStr)
        {
            float top = 0;
            if (DataPoints.Count > 0) top = DataPoints.Max(tb_ => tb_.Bottom + 2);
            var rect = new RectangularPatch("dp " + DataPoints.Count, SharedResources, new VisualState()
            {
                Left = 4,
                Top = top,
                Width = Width - 8,
                Height = 30,
                FaceColor = Color.White,
                Text = new(SharedResources, fStr, 25, false)
            })
            {
                Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right,
                ImageAllignment = ContentAllignment.Fill_ImageOnRight,
                ImageToTextPadding = 6
            };
            rect.VisualStates.SetRadius(-1);
            rect.VisualStates.SetBorderColor(Color.LightBlue);
            rect.VisualStates.SetBorderThickness(2);
            rect.VisualStates.SetShadowColor(Color.LightBlue);
            rect.VisualStates.SetShadowSpread(8);
            DataContainer.AddDXControl(rect);
            DataContainer.VisualStates.SetHeight(rect.Bottom);
            DataPoints.Add(rect);
            var v = rect.VisualStates.NormalVisualState.Clone();
            v.BorderThickness = 0;
            v.ShadowSpread = 0;
            rect.VisualStates.AnimateInto(v, VisualState.MixType.Linear, 1000);
            return rect;
        }

        internal void Clear()
        {
            // The children are copied with ToArray first, so the collection is not read while
            // controls are being removed from it. The height is then reset to 0.
            DataContainer.RemoveDXControls(DataContainer.DXControls.ToArray());
            DataContainer.VisualStates.SetHeight(0);
        }
    }
}
