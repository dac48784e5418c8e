using System;
using System.Collections.Generic;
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

        /// <summary>
        /// Makes the layouts: one plot filling the panel, two plots one above the other, and four
        /// plots in a 2×2 grid. Plots are 10 units apart.
        /// </summary>
        void InitializeContainers()
        {
            ContainerSets = new List<XYPlot[]>();
            float gap = 10;
            float halfW = (Width - gap) / 2, halfH = (Height - gap) / 2;
            ContainerSets.Add(new XYPlot[]
            {
                new XYPlot(Name + " 1/1", SharedResources, 0, 0, Width, Height)
            });
            ContainerSets.Add(new XYPlot[]
            {
                new XYPlot(Name + " 1/2", SharedResources, 0, 0, Width, halfH),
                new XYPlot(Name + " 2/2", SharedResources, 0, halfH + gap, Width, halfH)
            });
            ContainerSets.Add(new XYPlot[]
            {
                new XYPlot(Name + " 1/4", SharedResources, 0, 0, halfW, halfH),
                new XYPlot(Name + " 2/4", SharedResources, halfW + gap, 0, halfW, halfH),
                new XYPlot(Name + " 3/4", SharedResources, 0, halfH + gap, halfW, halfH),
                new XYPlot(Name + " 4/4", SharedResources, halfW + gap, halfH + gap, halfW, halfH)
            });
            ShowLayout(0);
        }

        /// <summary>
        /// One 40×40 icon per layout, labelled with its number of plots; clicking it shows that
        /// layout.
        /// </summary>
        void InitializeIcons()
        {
            Icons = new List<DXControl>();
            for (int i = 0; i < ContainerSets.Count; i++)
            {
                int layout = i;
                var icon = new RectangularPatch("layout " + i, SharedResources, new VisualState()
                {
                    Width = 40,
                    Height = 40,
                    Radius = 5,
                    BorderColor = System.Drawing.Color.LightGray,
                    BorderThickness = 1,
                    Text = new DXString(SharedResources, ContainerSets[i].Length.ToString(), 20)
                })
                {
                    Cursor = System.Windows.Forms.Cursors.Hand
                };
                icon.VisualStates.SetupMouseHover(VisualPresets.Levitate);
                icon.VisualStates.SetupMouseClick(VisualPresets.Levitate);
                icon.OnClick += (s, e) => ShowLayout(layout);
                Icons.Add(icon);
            }
        }

        /// <summary>
        /// Replaces the plots on the panel with those of the given layout.
        /// </summary>
        void ShowLayout(int layout)
        {
            if (layout == CurrentLayout) return;
            if (CurrentLayout >= 0)
                foreach (var plot in ContainerSets[CurrentLayout]) RemoveDXControl(plot);
            CurrentLayout = layout;
            foreach (var plot in ContainerSets[layout]) AddDXControl(plot);
        }
        #endregion
    }
}
