using JalnoNor.Graphics;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace JalnoNor.Controls
{
    public class DXTabsControl : RectangularPatch
    {
        public List<DXControl> TabButtons { get; protected set; } = new List<DXControl>();
        public Dictionary<DXControl, DXControl> Tabs { get; protected set; } = new Dictionary<DXControl, DXControl>();
        public float VerticalControlsPadding = 0;
        public DXTabsControl(string name,
                SharedResources themedResources,
                VisualState state) :
            
            base(
                name,
                themedResources,
                state)
        {

        }
        /// <summary>
        /// The switch runs through the button's click handlers. The index must lie within
        /// TabButtons, or ArgumentOutOfRangeException is thrown.
        /// </summary>
        public void GotoTab(int index)
        {
            TabButtons[index].NotifyClick();
        }
        /// <summary>
        /// Selects the tab whose button was made for the given text; an unknown name does nothing.
        /// </summary>
        public virtual void GotoTab(string name)
        {
            int index = TabButtons.FindIndex(tb => tb.Name == "tab_button_" + name);
            if (index >= 0)
                GotoTab(index);
        }
        public virtual void SetHeight(float v)
        {
            VisualStates.SetHeight(v);
        }
        /// <summary>
        /// Adds a button in a row along the top and its page below the row. A click on a button
        /// fades its page in and the other pages out. Returns the control to fill: the page, or a
        /// scrolling container inside it when verticalScroll is true.
        /// </summary>
        public virtual DXControl AddTab(DXString text, DXImage img, Color colorTheme, bool verticalScroll = false)
        {
            float buttonHeight = 40;
            RectangularPatch button = new RectangularPatch("tab_button_" + text.UniversalText.String1, SharedResources, new VisualState()
            {
                Left = TabButtons.Count == 0 ? 0 : TabButtons.Max(b => b.Right),
                Top = 0,
                Width = HybridGraphics.DummyGraphics().MeasureString(text).Width,
                Height = buttonHeight,
                FaceColor = colorTheme,
                Text = text,
                Image = img
            })
            {
                Cursor = System.Windows.Forms.Cursors.Hand
            };
            RectangularPatch page = new RectangularPatch("tab_" + text.UniversalText.String1, SharedResources, new VisualState()
            {
                Left = 0,
                Top = buttonHeight + VerticalControlsPadding,
                Width = Width,
                Height = Height - buttonHeight - VerticalControlsPadding,
                BorderColor = colorTheme,
                Opacity = 0
            });
            DXControl content = page;
            if (verticalScroll)
            {
                content = new DXScrollingContainer("scrolling_tab", SharedResources, 0, 0, page.Width, page.Height, System.Windows.Forms.Orientation.Vertical);
                page.AddDXControl(content);
            }
            Tabs[button] = page;
            TabButtons.Add(button);
            button.OnClick += (s, e) =>
            {
                foreach (var tb in TabButtons)
                {
                    if (tb == button)
                        Tabs[tb].FadeIn(500);
                    else
                        Tabs[tb].FadeOut(300);
                }
            };
            AddDXControl(page);
            AddDXControl(button);
            return content;
        }
    }
}
