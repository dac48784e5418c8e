using JalnoNor.Graphics;
using System.Collections.Generic;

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
    }
}
