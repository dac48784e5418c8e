using JalnoNor.Graphics;

namespace JalnoNor.Widgets.Plotting
{
    /// <summary>
    /// UI Element that shows various layouts of XYAxisContainer in different times.
    /// </summary>
    public partial class MultiLayoutAxisContainer : DXControl
    {
        #region Fields
        /// <summary>
        /// Icons representing each different layout.
        /// </summary>
        protected List<DXControl> Icons;

        /// <summary>
        /// Sets of XYAxis containers.
        /// </summary>
        protected List<XYPlot[]> ContainerSets;

        /// <summary>
        /// Current layout in use.
        /// </summary>
        int CurrentLayout = -1;
        #endregion
        #region Initialization
        public MultiLayoutAxisContainer(string name, SharedResources themedResources, float left, float top, float width, float height) :
            base(name, themedResources, new VisualState(left, top, width, height, 1))
        {
            // Building waits for OnAdded because the handler adds the icons through ParentForm.
            OnAdded += MultiLayoutAxisContainer_OnAdded;
        }

        private void MultiLayoutAxisContainer_OnAdded(object? sender, EventArgs e)
        {
            // Containers are set up before the icons, and Icons must be filled before the loop
            // reads its Count.
            InitializeContainers();
            InitializeIcons();

            // Icons run left to right with 10-unit gaps, so icons 40 wide land at x = 10, 60, 110.
            float x_pos = 10;
            for (int i = 0; i < Icons.Count; i++)
            {
                // Each icon is centred vertically on a line 100 units above the panel's bottom
                // edge.
                Icons[i].VisualStates.SetLocation(x_pos, Height - 100 - Icons[i].Height / 2, true);
                x_pos += Icons[i].Width + 10;
                ParentForm.AddDXControl(Icons[i]);
            }
        }
        #endregion
    }
}
