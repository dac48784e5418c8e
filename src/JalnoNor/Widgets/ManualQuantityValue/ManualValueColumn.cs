/*
 * Provides a table column in which the user types one value for a dropped quantity. Each accepted
 * change is pushed into the quantity in its selected units. The title sits at the top and the
 * value editor at y=30. Below them, a clipping panel holds DataContainer, which grows by one
 * highlighted entry on every FeedData call. The Save and Remove buttons only raise events, so
 * saving and removing the column are left to whoever subscribes.
 */
using System;
using System.Linq;
using JalnoNor.Graphics;
using System.Drawing;
using System.Windows.Forms;
using JalnoNor.Controls;
using JalnoNor.PhysLoggerMath.Quantity;
namespace JalnoNor.Widgets.ManualQuantityValue
{
    public class ManualValueColumn : Column
    {
        /// <summary>
        /// The Remove button's click invokes this event directly, so a handler must be attached
        /// before the button can be clicked.
        /// </summary>
        public event EventHandler RemoveColumnRequest;

        /// <summary>
        /// The Save button's click invokes this event directly, in the same way as
        /// RemoveColumnRequest.
        /// </summary>
        public event EventHandler OnSaveRequest;

        DXTextBoxWrapper ValueEditor;

        public RectangularPatch RemoveIcon, SaveIcon;

        /// <summary>
        /// Setter only. It stores the quantity in the base class and shows the quantity's title
        /// with its unit.
        /// </summary>
        public override LoggerTerminalQuantity DroppedQuantity 
        {
            set
            { 
                base.DroppedQuantity = value;
                // A text-box title takes the text through Text; any other title gets it through
                // its visual state.
                if(Title is DXTextBoxWrapper) ((DXTextBoxWrapper)Title).Text = value.TitleWithUnit;
                else Title.VisualStates.SetText(value.TitleWithUnit);
            }
        }
        public ManualValueColumn(string name, SharedResources themedResources, float left, float w, float height) :
            base(name, themedResources, new VisualState() { Left = left, Width = w, Top = 10, Height=height, BorderColor = Color.LightGray, BorderThickness = 1 })
        {
           SaveIcon = new FoldableButton("save", SharedResources,
               new PointF(Width - 25, 5), new SizeF(70, 20),
               Color.White, new DXString(SharedResources, "Save", 18, false) { Color = Color.Black },
               FoldableButton.FoldingStyle.FoldToRight, 5, null, new PointF()) { Anchor = AnchorStyles.Right | AnchorStyles.Top };
            SaveIcon.OnClick += (s, e) =>
            {
                OnSaveRequest(this, new EventArgs());
            };
            // Placed at the same x as Save and 2 below its bottom, so the two buttons stack on the
            // right edge.
            RemoveIcon = new FoldableButton("remove", SharedResources,
                new PointF(SaveIcon.Left, SaveIcon.Bottom + 2), new SizeF(150, 20),
                Color.Red, new DXString(SharedResources, "Remove Column", 18, false) { Color = Color.White },
                FoldableButton.FoldingStyle.FoldToRight, 5, null, new PointF()) { Anchor = AnchorStyles.Right | AnchorStyles.Top };
            RemoveIcon.OnClick += (s, e) =>
            {
                RemoveColumnRequest(this, new EventArgs());
            };

            // The title starts at x=42. Its width takes off the Save button's width, the side
            // padding and 24 more, so it stops before the buttons.
            Title = new DXTextBoxWrapper("title", SharedResources, new PointF(42, 0), new SizeF(Width - 5 - SaveIcon.Width - 6 - 24, 30), Color.Transparent, new DXString(SharedResources, "Empty", 20, false) { Color = SharedResources.GetColor("text") })
            {
                ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnRight,
                Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top,
            };

            ValueEditor = new DXTextBoxWrapper("title", SharedResources, new PointF(5, 30), new SizeF(Width - 5 - SaveIcon.Width - 6, 30), Color.Transparent, new DXString(SharedResources, "0", 20, false) { Color = SharedResources.GetColor("text") })
            {
                ImageAllignment = RectangularPatch.ContentAllignment.Left_ImageOnLeft,
                ImageToTextPadding = 5,
                Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top,
            };
            ValueEditor.VisualStates.SetImage(SharedResources.GetDXImage("edit_24x24"));

            // Captured by the handler below and shared across its calls. It holds the last value
            // that parsed, starting at 0 to match the editor's initial "0" text.
            float lastValue = 0;
            // Text that does not parse, including an empty box, is replaced with the last good
            // value and nothing is sent. For example, "12" followed by "12a" puts "12" back.
            ValueEditor.OnTextChanged += (s, e) =>
            {
                //try to parse this as a float
                try { float.Parse(ValueEditor.Text); }
                catch { 
                    ValueEditor.Text = lastValue.ToString();
                    return;
                };
                float curVal = float.Parse(ValueEditor.Text);
                // Text that parses to the same number, such as "5" changed to "5.0", does not
                // write to the quantity again.
                if (curVal != lastValue)
                {
                    lastValue = curVal;
                    //only update the value if the new value has changed!
                    DroppedQuantity.setValueInSelectedUnits(curVal);
                }
                
            };

            AddDXControl(SaveIcon,RemoveIcon);
            AddDXControl(Title);
            AddDXControl(ValueEditor);


            ImageAllignment = ContentAllignment.Center_ImageOnTop;


            // This panel clips the entries to the column and is anchored on all sides, so it
            // resizes with the column.
            DXControl dataContainerPanel = new DXControl("data cont", SharedResources, 0, ValueEditor.Bottom, Width, Height - Title.Bottom) { Anchor = AnchorStyles.All,
                ClipDrawingOutsideBounds = true
            };
            // Starts with zero height. FeedData raises its height to the bottom of the newest
            // entry.
            DataContainer = new DXControl("data cont", SharedResources, 0, 0, Width, 0) { Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top  };
            dataContainerPanel.AddDXControl(DataContainer);
            AddDXControl(dataContainerPanel);
            ImageToTextPadding = 5;
        }
        /// <summary>
        /// Each new entry goes 2 below the lowest existing entry, and the first goes at 0. With
        /// 30-high entries, the tops are 0, 32 and 64. The entry appears with a light blue border
        /// and shadow, which then animate to zero over 1000 back to a plain entry.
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
            // The container grows to the new entry's bottom, so the entry sits inside the clipping
            // panel's content.
            DataContainer.VisualStates.SetHeight(nne.Bottom, true);
            DataPoints.Add(nne);

            VisualState nns = nne.VisualStates.NormalVisualState.Clone();
            nns.BorderThickness = 0;
            nns.ShadowSpread = 0;

            nne.VisualStates.AnimateInto(nns, VisualState.MixType.Linear, 1000);

            // While the column is erasing, new entries also get the erasing curtain, so they match
            // the existing ones.
            if (IsErasing) { SetErasingCurtainOnControl(nne); }

            return nne;
        }
    }
}
