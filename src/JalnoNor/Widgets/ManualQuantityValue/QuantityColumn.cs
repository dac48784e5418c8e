/*
 * Provides a table column bound to a logger quantity. Its header shows the quantity's icon and a
 * title with the unit, and below them a live reading that FeedLiveValue updates without adding an
 * entry. FeedData appends a highlighted entry under the header, the same way the manual value
 * column does. The Save button is optional, and the Remove button moves up into its place when
 * Save is omitted. Both buttons only raise events to the owner.
 */
using System;
using System.Linq;
using JalnoNor.Graphics;
using System.Drawing;
using System.Windows.Forms;
using JalnoNor.Controls;
using JalnoNor.Controls.Quantity;
using JalnoNor.PhysLoggerMath.Quantity;
namespace JalnoNor.Widgets.ManualQuantityValue
{
    public class QuantityColumn : Column
    {
        public event EventHandler RemoveColumnRequest;

        public event EventHandler OnSaveRequest;

        /// <summary>
        /// SaveIcon stays null when the constructor is called with addSaveIcon false.
        /// </summary>
        protected RectangularPatch ImageHolder, RemoveIcon, SaveIcon, LiveValue;

        /// <summary>
        /// Setter only. When the quantity's visual is a GenericQuantityVisualGenerator, it first
        /// looks up an icon keyed by "q_icon_" plus the class ID together with the visual's data
        /// root. It then sets the title and tries a second lookup by class ID alone. With a null
        /// value, the icon block is skipped and the title access throws inside the try, so the
        /// title and icon stay as they were.
        /// </summary>
        public override LoggerTerminalQuantity DroppedQuantity {
            set
            {
                base.DroppedQuantity = value;
                //image
                if (value != null)
                    if (value.Visual != null)
                    {
                        // Only this visual type provides a QDataRoot, so other visuals skip
                        // straight to the lookup by class ID alone.
                        if (value.Visual is GenericQuantityVisualGenerator)
                        {
                            ImageHolder.VisualStates.SetImage(SharedResources.GetDXImage("q_icon_" + value.ClassID, ((GenericQuantityVisualGenerator)value.Visual).QDataRoot));
                        }
                    }
                // A failed icon lookup throws here and is swallowed, leaving the previous icon.
                try
                {
                    if (Title is DXTextBoxWrapper) ((DXTextBoxWrapper)Title).Text = value.TitleWithUnit;
                    else Title.VisualStates.SetText(value.TitleWithUnit);
                    // When this lookup succeeds, its image replaces the one chosen from the data
                    // root above.
                    ImageHolder.VisualStates.SetImage(SharedResources.GetDXImage("q_icon_" + value.ClassID));
                }
                catch { /*whatever..*/ }
                
            } }

        /// <summary>
        /// The header is 60 high, set by the image holder. Title and LiveValue split it into two
        /// rows of 30.
        /// </summary>
        public QuantityColumn(string name, SharedResources themedResources, float left, float w, float height, bool addSaveIcon = true) :
            base(name, themedResources, new VisualState() { Left = left, Width = w, Top = 10, Height = height, BorderColor = Color.LightGray, BorderThickness=1 })
        {
            // Starts with the "q_icon_empty" image until a quantity is dropped.
            ImageHolder = new RectangularPatch("image holder", SharedResources, new VisualState()
            {
                Left = 5,
                Top = 0,
                Width = 48,
                Height = 60, //scale is 60
                Image = SharedResources.GetDXImage("q_icon_empty"),
                BorderThickness = 0
            })
            {
                ImageAllignment = RectangularPatch.ContentAllignment.Left_ImageOnLeft
            };
            if (addSaveIcon)
            {
                SaveIcon = new FoldableButton("save", SharedResources,
                    new PointF(Width - 25, 5), new SizeF(70, 20),
                    Color.White, new DXString(SharedResources, "Save", 18, false) { Color = Color.Black },
                    FoldableButton.FoldingStyle.FoldToRight, 5, null, new PointF()) { Anchor = AnchorStyles.Right | AnchorStyles.Top };
                SaveIcon.OnClick += (s, e) =>
                {
                    // Invoked directly on click, so an OnSaveRequest handler must be attached
                    // before Save can be clicked.
                    OnSaveRequest(this, new EventArgs());
                };
            }
            RemoveIcon = new FoldableButton("remove", SharedResources,
                new PointF(Width - 25, addSaveIcon ? (SaveIcon.Bottom + 2) : 5), new SizeF(150, 20),
                Color.Red, new DXString(SharedResources, "Remove Column", 18, false) { Color = Color.White },
                FoldableButton.FoldingStyle.FoldToRight, 5, null, new PointF()) { Anchor = AnchorStyles.Right | AnchorStyles.Top };
            RemoveIcon.OnClick += (s, e) =>
            {
                // Invoked directly on click, so a RemoveColumnRequest handler must be attached
                // before Remove can be clicked.
                RemoveColumnRequest(this, new EventArgs());
            };

            // Starts 5 right of the image holder, which is at x=5 and 48 wide, giving x=58. Its
            // width leaves room for the Remove button, and its height is half the holder's 60.
            Title = new DXTextBoxWrapper("title", SharedResources, new PointF(ImageHolder.Right + 5, 0), new SizeF(Width - ImageHolder.Right - 5 - RemoveIcon.Width - 6, ImageHolder.Height / 2), Color.Transparent, new DXString(SharedResources, "Empty", 20, false) { Color = SharedResources.GetColor("text") })
            {
                ImageAllignment = RectangularPatch.ContentAllignment.Left_ImageOnLeft,
                ImageToTextPadding = 5,
                Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top,
            };

            // Same x and width as the title, placed in the lower half of the header starting at
            // y=30.
            LiveValue = new DXTextBoxWrapper("live value", SharedResources, new PointF(ImageHolder.Right + 5, ImageHolder.Height / 2), new SizeF(Width - ImageHolder.Right - 5 - RemoveIcon.Width - 6, ImageHolder.Height / 2), Color.Transparent, new DXString(SharedResources, "--", 20, false) { Color = SharedResources.GetColor("text") })
            {
                ImageAllignment = RectangularPatch.ContentAllignment.Left_ImageOnLeft,
                ImageToTextPadding = 5,
                Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top,
            };
            
            AddDXControl(SaveIcon, RemoveIcon);
            AddDXControl(ImageHolder);
            AddDXControl(Title, LiveValue);


            ImageAllignment = ContentAllignment.Center_ImageOnTop;


            // The entry panel begins below the live value row and clips entries to the column.
            DXControl dataContainerPanel = new DXControl("data cont", SharedResources, 0, LiveValue.Bottom, Width, Height - Title.Bottom)
            {
                Anchor = AnchorStyles.All,
                ClipDrawingOutsideBounds = true
            };
            DataContainer = new DXControl("data cont", SharedResources, 0, 0, Width, 0) { Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top };
            dataContainerPanel.AddDXControl(DataContainer);
            AddDXControl(dataContainerPanel);
            ImageToTextPadding = 5;
        }

        /// <summary>
        /// Only replaces the live reading's text; DataPoints and DataContainer are not touched.
        /// </summary>
        public void FeedLiveValue(string fStr)
        {
            if (LiveValue is DXTextBoxWrapper) ((DXTextBoxWrapper)LiveValue).Text = fStr;
            else LiveValue.VisualStates.SetText(fStr);
        }
        /// <summary>
        /// Entries stack 2 apart below the lowest existing one, and the first is at 0. The
        /// container grows to the new entry's bottom, and the blue border and shadow animate to
        /// zero over 1000.
        /// </summary>
        public override DXControl FeedData(string fStr)
        {
            float bottomi = 0;
            if (DataPoints.Count > 0)
                bottomi = DataPoints.Max(tb_i => tb_i.Bottom) + 2;
            
            DXTextBoxWrapper nne = new DXTextBoxWrapper("dp " + DataPoints.Count(), SharedResources,
                new PointF(4, bottomi), new SizeF(Width - 8, 30), Color.White,
                new DXString(SharedResources, fStr, 25, false))
            {
                Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top,
                ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnRight,
                ImageToTextPadding = 6
            };
            nne.VisualStates.SetRadius(-1);
            nne.VisualStates.SetBorderColor(Color.LightBlue);
            nne.VisualStates.SetBorderThickness(2);
            nne.VisualStates.SetShadowColor(Color.LightBlue);
            nne.VisualStates.SetShadowSpread(8);
            DataContainer.AddDXControl(nne);
            DataContainer.VisualStates.SetHeight(nne.Bottom, true);
            DataPoints.Add(nne);

            VisualState nns = nne.VisualStates.NormalVisualState.Clone();
            nns.BorderThickness = 0;
            nns.ShadowSpread = 0;

            nne.VisualStates.AnimateInto(nns, VisualState.MixType.Linear, 1000);

            // While the column is erasing, the new entry also gets the erasing curtain.
            if (IsErasing) { SetErasingCurtainOnControl(nne); }

            return nne;
        }
    }
}
