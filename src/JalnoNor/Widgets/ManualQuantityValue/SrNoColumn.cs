/*
 * Provides the serial-number column of the table, with a fixed "Sr. No." header 60 high and a
 * clipping panel of entries below it. Its entries are plain patches rather than text boxes, so
 * they cannot be edited. FeedData shows whatever text the caller passes. After an entry is
 * removed, the remaining entries are renumbered from 1 so the numbering has no gaps.
 */
using System;
using System.Linq;
using JalnoNor.Graphics;
using System.Drawing;
using System.Windows.Forms;
namespace JalnoNor.Widgets.ManualQuantityValue
{
    public class SrNoColumn : Column
    {
        public SrNoColumn(string name, SharedResources themedResources, float left, float top, float w, float height) :
            base(name, themedResources, new VisualState() { Left = left, Width = w, Top = top, Height=height, BorderColor = Color.LightGray, BorderThickness = 1 })
        {

            Title = new RectangularPatch("title", SharedResources,
                new VisualState()
                {
                    Height = 60,
                    Width = Width,
                    Text = new DXString(SharedResources, "Sr. No.", 20, false) { Color = SharedResources.GetColor("text") },
                    BorderColor = Color.LightGray
                })
            {
                ImageAllignment = RectangularPatch.ContentAllignment.Left_ImageOnLeft,
                ImageToTextPadding = 5
            };

            AddDXControl(Title);


            ImageAllignment = ContentAllignment.Center_ImageOnTop;


            // The panel starts at the header's bottom, 60, and fills the rest of the column
            // height.
            DXControl dataContainerPanel = new DXControl("data cont", SharedResources, 0, Title.Bottom, Width, Height - Title.Bottom) { Anchor = AnchorStyles.All,
                ClipDrawingOutsideBounds = true
            };
            // Starts with zero height and grows with each entry added.
            DataContainer = new DXControl("data cont", SharedResources, 0, 0, Width, 0) { Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top  };
            dataContainerPanel.AddDXControl(DataContainer);
            AddDXControl(dataContainerPanel);
            ImageToTextPadding = 5;
        }
        /// <summary>
        /// The number shown comes from the caller. Entries stack 2 apart below the lowest existing
        /// one, and the first is at 0. The blue border and shadow animate to zero over 1000, and an
        /// erasing column also curtains the new entry.
        /// </summary>
        public override DXControl FeedData(string fStr)
        {
            float bottomi = 0;
            if (DataPoints.Count > 0)
                bottomi = DataPoints.Max(tb_i => tb_i.Bottom) + 2;

            RectangularPatch nne = new RectangularPatch("dp " + DataPoints.Count(), SharedResources,
                new VisualState() { Left = 4, Top = bottomi,
                Width = Width - 8, Height = 30, FaceColor = Color.White,
                    Text = new DXString(SharedResources, fStr, 25, false)}
            )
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

            if (IsErasing) { SetErasingCurtainOnControl(nne); }

            return nne;
        }
        /// <summary>
        /// The base class removes the entry. Every remaining entry is then relabelled with its
        /// position plus one, so removing index 1 from "1","2","3","4" leaves "1","2","3".
        /// </summary>
        public override void RemoveEntryAt(int index)
        {
            base.RemoveEntryAt(index);

            for (int i = 0; i < DataPoints.Count; i++)
            {
                DataPoints[i].VisualStates.SetText((i + 1).ToString());
            }

            // The container shrinks to the last entry's bottom. When no entries remain, its height
            // is left unchanged.
            if (DataPoints.Count > 0)
                DataContainer.VisualStates.SetHeight(DataPoints.Last().Bottom, true);
        }
    }
}
