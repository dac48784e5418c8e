/*
 * Wizard step where the user picks how the plots for all configured quantity steps are laid out
 * before PhysLogger starts. StepReloaded rebuilds the view: one preview patch per quantity step in
 * a container on the left, and a vertical list of three preset icons on the right. Clicking an
 * icon applies that preset's preview rectangles and stores it in SelectedLayout; the first preset
 * is applied as the default. GetNextStep passes the stored layout to WizardHost.BeginPhysLogger.
 * Each nested UserDefinedLayoutSetup subclass computes preview rectangles and icons in
 * GetRectangles and builds pages of LivePlots on a MainForm in Populate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using JalnoNor.Controls;
using JalnoNor.Forms;

using JalnoNor.Graphics;

using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Widgets.Plotting;

namespace JalnoNor.Wizard
{
    public class AllPlotsLayoutSelectionStep : LayoutSelectionStep
    {
        /// <summary>
        /// The same list that is passed to the base constructor; it is iterated again on every
        /// reload.
        /// </summary>
        protected List<WizardQuantityConfigurationStep> Steps;

        public override string NextText { get; set; } = "Start PhysLogger";

        /// <summary>
        /// Null until StepReloaded runs; after that it always holds one of the three presets.
        /// </summary>
        UserDefinedLayoutSetup SelectedLayout = null;
        public AllPlotsLayoutSelectionStep(string name, SharedResources themedResources, List<WizardQuantityConfigurationStep> allSteps, PhysLoggerHW HW) : base(name, themedResources, allSteps, HW)
        {
            Steps = allSteps;
        }

        public override void StepReloaded()
        {
            // Removes every control from an earlier visit, so reloading never stacks duplicate
            // previews or icon lists.
            DXControls.Clear();
            bool hasMultiple = false;
            // Groups the steps by CommonStepsGroupType. hasMultiple turns true when a type is seen
            // a second time: for types X, Y, X it is set on the third step.
            Dictionary<Type, List<WizardQuantityConfigurationStep>> counted = new Dictionary<Type, List<WizardQuantityConfigurationStep>>();
            foreach(var step in Steps)
            {
                if (!counted.ContainsKey(step.CommonStepsGroupType)) counted[step.CommonStepsGroupType] = new List<WizardQuantityConfigurationStep>();
                else hasMultiple = true;
                counted[step.CommonStepsGroupType].Add(step);
            }

            // One preview patch per step; every preset receives this array, and their
            // GetRectangles methods use LayoutPreviewControls[0].Parent, which is
            // previewRectanglesList, as the area to lay out in.
            DXControl[] LayoutRectangles = new DXControl[Steps.Count];
            // Leaves 150 pixels on the right: the 130-wide icon list starts at Width - 130, which
            // leaves a 20-pixel gap between the two areas.
            DXControl previewRectanglesList = new DXControl("layouts container", SharedResources, 0, 0, Width - 150, Height);
            for (int i = 0; i < LayoutRectangles.Length; i++)
            {
                // Each patch is a 20x20 circle (radius 10) in the i-th common bright color, with
                // alpha 0 so it starts fully transparent.
                LayoutRectangles[i] = new RectangularPatch("layout rect " + i, SharedResources, new VisualState
                {
                    Width = 20,
                    Height = 20,
                    FaceColor = Color.FromArgb(0, GraphicsUtils.CommonBrightColors()[i]),
                    Radius = 10,
                });
                previewRectanglesList.AddDXControl(LayoutRectangles[i]);
            }
            AddDXControl(previewRectanglesList);

            DistributeHorizontally(LayoutRectangles);
            
            DXScrollingContainer layoutSelections = new DXScrollingContainer("layout icons list", SharedResources, Width - 130, 0, 130, Height, Orientation.Vertical, 20);


            List<LayoutRectangleSetupIcon> layoutSelectionsIcons = new List<LayoutRectangleSetupIcon>();

            // Three presets are offered in this order: rows stacked top to bottom, columns side by
            // side, and nested overlapping frames. The first one becomes the default below.
            layoutSelectionsIcons.Add(new LayoutRectangleSetupIcon(SharedResources, "LayoutRectangleSetup_CascadedHorizontal", new LayoutRectangleSetup_CascadedVertically(Steps, LayoutRectangles)));
            layoutSelectionsIcons.Add(new LayoutRectangleSetupIcon(SharedResources, "LayoutRectangleSetup_CascadedVertical", new LayoutRectangleSetup_CascadedSidewise(Steps, LayoutRectangles)));

            layoutSelectionsIcons.Add(new LayoutRectangleSetupIcon(SharedResources, "LayoutRectangleSetup_Overlapping", new LayoutRectangleSetup_Overlapping(Steps, LayoutRectangles)));
            
            foreach (LayoutRectangleSetupIcon icon in layoutSelectionsIcons)
            {
                icon.Cursor = Cursors.Hand;
                layoutSelections.AddItem(icon);

                icon.VisualStates.SetupMouseHover(VisualPresets.Levitate);

                icon.VisualStates.SetupMouseClick(VisualPresets.Levitate);
                // The foreach variable is fresh on each iteration, so every handler applies and
                // stores its own icon's setup.
                icon.OnClick += (s, e) =>
                {
                    icon.LayoutSetup.ApplyPreviewRectangles();
                    SelectedLayout = icon.LayoutSetup;
                };
            }
            // Applies the default preset so the preview is filled and SelectedLayout is set before
            // the user clicks anything.
            layoutSelectionsIcons[0].LayoutSetup.ApplyPreviewRectangles();
            SelectedLayout = layoutSelectionsIcons[0].LayoutSetup;
            AddDXControl(layoutSelections);
        }

        /// <summary>
        /// Starts the logger with the chosen layout and returns null rather than another wizard
        /// step.
        /// </summary>
        public override WizardStep GetNextStep()
        {
            WizardHost.BeginPhysLogger(HW, SelectedLayout);
            return null;
        }

        /// <summary>
        /// A simple icon for the different layout setup presets. Contains the icon, a rectangle, and the logic for setting up preview rectangles
        /// </summary>
        public class LayoutRectangleSetupIcon : RectangularPatch
        {
            /// <summary>
            /// Set only in the constructor; the click handler in StepReloaded reads it.
            /// </summary>
            public UserDefinedLayoutSetup LayoutSetup { get; private set; }
            /// <summary>
            /// The icon string is used both as the image resource name and, with "_dxc" appended,
            /// as the control name. At 110x60 the icon fits inside the 130-wide list.
            /// </summary>
            public LayoutRectangleSetupIcon(SharedResources themedResources, string icon, UserDefinedLayoutSetup setup) : base(icon + "_dxc", themedResources, new VisualState
            {
                Width = 110,
                Height = 60,
                Image = themedResources.GetDXImage(icon),
            })
            {
                this.LayoutSetup = setup;
            }
        }

        /// <summary>
        /// Contains the logic for the layout setup of cascading plots vertically
        /// </summary>
        public class LayoutRectangleSetup_CascadedVertically : UserDefinedLayoutSetup
        {
            public LayoutRectangleSetup_CascadedVertically(List<WizardQuantityConfigurationStep> steps, DXControl[] layoutControls) : base(steps, layoutControls)
            {
            }

            /// <summary>
            /// Stacks full-width rows. Example: container height 300, 3 sets, spacing 15 gives h =
            /// (300 - 2*15) / 3 = 90, with rows at y = 0, 105 and 210.
            /// </summary>
            public override LayoutPreviewData[] GetRectangles()
            {
                DXControl layoutRectanglesContainer = LayoutPreviewControls[0].Parent;

                LayoutPreviewData[] previewRectangles = new LayoutPreviewData[QuantityConfigurationSets.Count];

                float spacing = 15;
                float h = (layoutRectanglesContainer.Height - (QuantityConfigurationSets.Count - 1) * spacing) / QuantityConfigurationSets.Count;
                for (int i = 0; i < QuantityConfigurationSets.Count; i++)
                {
                    SharedResources resources = ((WizardQuantityConfigurationStep)QuantityConfigurationSets[i]).SharedResources;
                    DXImage logo = null;
                    // i % 3 cycles through three animation images: sets 0, 1, 2, 3 use animations
                    // 0, 1, 2, 0.
                    DXImage scrollPlot = resources.GetDXImage("live plots scroll anim " + (i % 3));
                    
                    // Generic quantities take their thumbnail from a file. The step is cast to
                    // NoConfigInputPhysInstrumentWizardStep, so a generic step of any other type
                    // throws InvalidCastException here.
                    if(((WizardQuantityConfigurationStep)QuantityConfigurationSets[i]).QuantityOption == WizardQuantityConfigurationStep.QuantityOptions.GenericQuantity)
                    {
                        LoggerTerminalQuantity quantity = ((NoConfigInputPhysInstrumentWizardStep)QuantityConfigurationSets[i]).MainQuantity;
                        string imagePath = layoutRectanglesContainer.SharedResources.GetQDefRoot((byte)quantity.ClassID.ID);
                        // The file sits under the quantity-definition root for the class ID, and
                        // its name ends with the GenericClassIDs enum name of that ID.
                        logo = DXImage.FromFile(System.IO.Path.Combine(imagePath, "WizardListThumbnail_" + (GenericClassIDs)quantity.ClassID));
                    } else
                    {
                        // All other options use a shared resource named after the QuantityOption
                        // enum value.
                        logo = resources.GetDXImage("WizardListThumbnail_" + ((WizardQuantityConfigurationStep)QuantityConfigurationSets[i]).QuantityOption);
                    }

                    // Each row spans the full container width. Its icon puts the thumbnail and the
                    // scrolling-plot image side by side, centered.
                    previewRectangles[i] = new LayoutPreviewData
                    {
                        Rectangle = new RectangleF(0, (h + spacing) * i, layoutRectanglesContainer.Width, h),
                        Icon = DXImageCollage.Create(5, DXImageCollage.OrientationEnum.Horizontal, DXImageCollage.ImageAnchor.Center, logo, scrollPlot)
                    };
                }
                return previewRectangles;
            }

            /// <summary>
            /// Builds one page with one LivePlots almost the size of the window (20 px narrower, 90
            /// px shorter). Quantity 0 of the hardware is the X source, and every set's main
            /// quantity is added as a Y source. The final SplitPlots call is the only step that
            /// differs from the Overlapping preset.
            /// </summary>
            public override void Populate(MainForm mainForm)
            {
                WidgetHolder page = mainForm.Pages.AddNewPage();
                LivePlots plot = new LivePlots("axis group", mainForm.SharedResources, mainForm.HW, 0, 0, mainForm.SharedResources.WindowSize.Width - 20, mainForm.SharedResources.WindowSize.Height - 90);
                page.MakeSpaceForNewWidget(plot);
                page.AddWidget(plot);
                plot.AddNewPlotter();
                plot.SetXSource(mainForm.HW.quantities.Qs[0], -1);

                foreach (IQuantityConfigurationInfo step in QuantityConfigurationSets) plot.AddYSource(step.MainQuantity, 0);
                plot.SplitPlots();
            }
        }

        /// <summary>
        /// Contains the logic for the layout setup of cascading plots horizontally
        /// </summary>
        public class LayoutRectangleSetup_CascadedSidewise : UserDefinedLayoutSetup
        {
            public LayoutRectangleSetup_CascadedSidewise(List<WizardQuantityConfigurationStep> steps, DXControl[] layoutControls) : base(steps, layoutControls)
            {
            }

            /// <summary>
            /// Side-by-side columns. Example: container width 400, 2 sets, spacing 15 gives w =
            /// (400 - 15) / 2 = 192.5, with columns at x = 0 and 207.5.
            /// </summary>
            public override LayoutPreviewData[] GetRectangles()
            {
                DXControl layoutRectanglesContainer = LayoutPreviewControls[0].Parent;

                LayoutPreviewData[] previewRectangles = new LayoutPreviewData[QuantityConfigurationSets.Count];

                float spacing = 15;
                float w = (layoutRectanglesContainer.Width - (QuantityConfigurationSets.Count - 1) * spacing) / QuantityConfigurationSets.Count;
                for (int i = 0; i < QuantityConfigurationSets.Count; i++)
                {
                    previewRectangles[i] = new LayoutPreviewData
                    {
                        Rectangle = new RectangleF((w + spacing) * i, 0, w, layoutRectanglesContainer.Height),
                        Icon = ((WizardQuantityConfigurationStep)QuantityConfigurationSets[i]).SharedResources.GetDXImage(5, DXImageCollage.OrientationEnum.Horizontal, DXImageCollage.ImageAnchor.Center, "WizardListThumbnail_" + ((WizardQuantityConfigurationStep)QuantityConfigurationSets[i]).QuantityOption, "live plots scroll anim " + (i % 3))
                    };
                }
                return previewRectangles;
            }

            /// <summary>
            /// Places two plots per page. The first flag alternates: when it is true a new page is
            /// opened and the plot goes on the left at x = 50; otherwise the plot goes to the right
            /// half of the same page. Example: window width 1150 gives plot width 500, with the
            /// left plot at 50 and the right plot at 500.
            /// </summary>
            public override void Populate(MainForm mainForm)
            {
                WidgetHolder currentPage = null;
                WidgetHolder firstPage = null;
                bool first = true;
                foreach (IQuantityConfigurationInfo step in QuantityConfigurationSets)
                {
                    if (first)
                    {
                        currentPage = mainForm.Pages.AddNewPage();
                        if (firstPage == null) firstPage = currentPage;
                    }
                    LivePlots plot = new LivePlots("axis group", mainForm.SharedResources, mainForm.HW, first ? 50 : (mainForm.SharedResources.WindowSize.Width - 150) / 2, 0, (mainForm.SharedResources.WindowSize.Width - 150) / 2, mainForm.SharedResources.WindowSize.Height - 90);
                    currentPage.MakeSpaceForNewWidget(plot, false);
                    currentPage.AddWidget(plot);
                    // Once a page holds more than one widget it is dropped; the alternating flag
                    // makes the next set open a new page anyway.
                    if (currentPage.Widgets.Count > 1) currentPage = null;
                    plot.AddNewPlotter();
                    plot.SetXSource(mainForm.HW.quantities.Qs[0], -1);
                    plot.AddYSource(step.MainQuantity, 0);

                    // Flipping after each set pairs sets 0 and 1, then 2 and 3, and so on; an odd
                    // last set sits alone on its page.
                    first = !first;
                }
                // Shows the first page rather than the last one added.
                mainForm.Pages.GotoPage(firstPage);
            }
        }

        /// <summary>
        /// Contains the logic for the layout setup of plots on top of each other
        /// </summary>
        public class LayoutRectangleSetup_Overlapping : UserDefinedLayoutSetup
        {
            public LayoutRectangleSetup_Overlapping(List<WizardQuantityConfigurationStep> steps, DXControl[] layoutControls) : base(steps, layoutControls)
            {
            }

            /// <summary>
            /// Nested frames, each inset by 10 per level on every side. Example: container 300x200
            /// with 3 sets gives (0,0,300,200), (10,10,280,180) and (20,20,260,160).
            /// </summary>
            public override LayoutPreviewData[] GetRectangles()
            {
                DXControl layoutRectanglesContainer = LayoutPreviewControls[0].Parent;

                LayoutPreviewData[] previewRectangles = new LayoutPreviewData[QuantityConfigurationSets.Count];

                float spacing = 10;

                for (int i = 0; i < QuantityConfigurationSets.Count; i++)
                {
                    previewRectangles[i] = new LayoutPreviewData
                    {
                        Rectangle = new RectangleF(spacing * i, spacing * i, layoutRectanglesContainer.Width - spacing * i * 2, layoutRectanglesContainer.Height - spacing * i * 2),
                    };
                    // Only the last, innermost frame gets an icon. It combines a vertical stack of
                    // all thumbnails with an overlapping stack of scroll animations.
                    if (i >= QuantityConfigurationSets.Count - 1)
                    {
                        List<int> inds = new List<int>();
                        // inds holds 0..Count-1, so each set gets animation ind % 3.
                        for (int j = 0; j < QuantityConfigurationSets.Count; j++) inds.Add(j);
                        DXImage preview1 = ((WizardQuantityConfigurationStep)QuantityConfigurationSets[i]).SharedResources.GetDXImage(5, DXImageCollage.OrientationEnum.Vertical, DXImageCollage.ImageAnchor.Center, QuantityConfigurationSets.Select(step => "WizardListThumbnail_" + ((WizardQuantityConfigurationStep)step).QuantityOption).ToArray());
                        DXImage preview2 = ((WizardQuantityConfigurationStep)QuantityConfigurationSets[i]).SharedResources.GetDXImage(5, DXImageCollage.OrientationEnum.Overlapping, DXImageCollage.ImageAnchor.Center, inds.Select(ind => "live plots scroll anim " + (ind % 3)).ToArray());
                        previewRectangles[i].Icon = DXImageCollage.Create(5, DXImageCollage.OrientationEnum.Horizontal, DXImageCollage.ImageAnchor.Center, preview1, preview2);
                    }
                }
                return previewRectangles;
            }

            /// <summary>
            /// Same as the vertical preset's Populate without SplitPlots. Every main quantity is
            /// added to the one LivePlots with the same second argument, 0.
            /// </summary>
            public override void Populate(MainForm mainForm)
            {
                WidgetHolder page = mainForm.Pages.AddNewPage();
                LivePlots plot = new LivePlots("axis group", mainForm.SharedResources, mainForm.HW, 0, 0, mainForm.SharedResources.WindowSize.Width - 20, mainForm.SharedResources.WindowSize.Height - 90);
                page.MakeSpaceForNewWidget(plot);
                page.AddWidget(plot);
                plot.AddNewPlotter();
                plot.SetXSource(mainForm.HW.quantities.Qs[0], -1);

                foreach (IQuantityConfigurationInfo step in QuantityConfigurationSets) plot.AddYSource(step.MainQuantity, 0);
            }
        }
    }
}
