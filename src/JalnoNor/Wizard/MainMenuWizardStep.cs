/*
 * Shows the wizard's start screen as four clickable tiles: measure, control, create and explore.
 * StepLoaded builds each tile with a resting look and a hover look, then adds the tiles and lays
 * them out in one row. A click goes through StartAMenu, which links the chosen step back to this
 * menu and asks WizardHost to show it. The measure and control steps are created on first click
 * and kept in fields. Their OnQuantityConfigured events are re-raised through this step's own
 * event, so a listener needs to subscribe only here.
 */
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace JalnoNor.Wizard
{
    public class MainMenuWizardStep : WizardStep
    {
        public override string NextText => "";
        public override string BackText => "";

        /// <summary>
        /// Created on the first click of the measure tile and reused afterwards, so later visits
        /// return to the same step object and the forwarding handler is attached only once.
        /// </summary>
        MeasureMenu measureMenu = null;

        /// <summary>
        /// Cached the same way as measureMenu, for the control tile.
        /// </summary>
        ControlMenu controlMenu = null;


        /// <summary>
        /// Raised with this step as sender whenever the cached measure or control step raises its
        /// own OnQuantityConfigured; the inner event arguments are not passed on, and a fresh
        /// EventArgs is sent instead.
        /// </summary>
        public event EventHandler OnQuantityConfigured;

        public MainMenuWizardStep(SharedResources themedResources, PhysLoggerHW HW) : base((string)themedResources.GetDXText("i want to"), themedResources, HW)
        {
        }

        /// <summary>
        /// Every tile click goes through here, so each opened step gets this menu as its default
        /// previous step before WizardHost.GoToStep shows it.
        /// </summary>
        void StartAMenu(WizardStep step)
        {
            step.DefaultPreviousStep = this;
            WizardHost.GoToStep(step);
        }

        protected override void StepLoaded()
        {
            var dsSession = HW.GetSession();

            // Resting state of a tile: 160 by 190, image above text, transparent 1-pixel border,
            // with the label text read from the shared resources under the same key as the image.
            var measurePatch = new RectangularPatch("measure menu button", SharedResources, state: new VisualState
            {
                Width = 160,
                Height = 190,
                Image = SharedResources.GetDXImage("measure"),
                Radius = 99,
                BorderThickness = 1,
                BorderColor = Color.Transparent,
                Text = new DXString(SharedResources, "")
                {
                    UniversalText = SharedResources.GetDXText("measure"),
                    DXFont = SharedResources.GetSharedFont(25)
                }
            });
            measurePatch.ImageAllignment = RectangularPatch.ContentAllignment.Center_ImageOnTop;
            measurePatch.Cursor = Cursors.Hand;
            measurePatch.OnClick += (s, e) =>
            {
                // Only the first click builds MeasureMenu and subscribes to it; the null check
                // keeps repeated clicks from stacking more forwarding handlers.
                if (measureMenu == null)
                {
                    measureMenu = new MeasureMenu(SharedResources, HW);
                    measureMenu.OnQuantityConfigured += (s, e) =>
                    {
                        OnQuantityConfigured?.Invoke(this, new EventArgs());
                    };
                }
                StartAMenu(measureMenu);
            };
            // The hover look starts as a clone of the resting state so that size and label carry
            // over, and only image, border, radius and face colour change; editing the clone
            // leaves the resting state as it was.
            var animatedVisual = measurePatch.VisualStates.CurrentVisualState.Clone();
            animatedVisual.Image = SharedResources.GetDXImage("measure animation");
            animatedVisual.BorderThickness = 1;
            animatedVisual.BorderColor = Color.Black;
            animatedVisual.Radius = 10;
            animatedVisual.FaceColor = Color.White;
            measurePatch.VisualStates.SetupMouseHover(animatedVisual);
            // Frames of the animated hover image ask for a redraw through this handler, which sets
            // NeedsToRedraw so the step repaints while the animation plays.
            animatedVisual.Image.OnRedrawRequired += (s, e) => NeedsToRedraw = true;

            var controlPatch = new RectangularPatch("control", SharedResources, state: new VisualState
            {
                Width = 160,
                Height = 190,
                Image = SharedResources.GetDXImage("control"),
                Radius = 99,
                BorderThickness = 1,
                BorderColor = Color.Transparent,
                Text = new DXString(SharedResources, "")
                {
                    UniversalText = SharedResources.GetDXText("control"),
                    DXFont = SharedResources.GetSharedFont(25)
                }
            });
            controlPatch.ImageAllignment = RectangularPatch.ContentAllignment.Center_ImageOnTop;
            controlPatch.Cursor = Cursors.Hand;
            // Reassigning animatedVisual does not touch the hover state already handed to the
            // measure tile; a new clone is made for this tile.
            animatedVisual = controlPatch.VisualStates.CurrentVisualState.Clone();
            animatedVisual.Image = SharedResources.GetDXImage("control animation");
            animatedVisual.BorderThickness = 1;
            animatedVisual.BorderColor = Color.Black;
            animatedVisual.Radius = 10;
            animatedVisual.FaceColor = Color.White;
            controlPatch.VisualStates.SetupMouseHover(animatedVisual);
            animatedVisual.Image.OnRedrawRequired += (s, e) => NeedsToRedraw = true;
            controlPatch.OnClick += (s, e) =>
            {
                if (controlMenu == null)
                {
                    controlMenu = new ControlMenu(SharedResources, HW);
                    controlMenu.OnQuantityConfigured += (s, e) =>
                    {
                        OnQuantityConfigured?.Invoke(this, new EventArgs());                        
                    };
                }
                StartAMenu(controlMenu);
            };


            var createPatch = new RectangularPatch("create", SharedResources, state: new VisualState
            {
                Width = 160,
                Height = 190,
                Image = SharedResources.GetDXImage("create"),
                Radius = 99,
                BorderThickness = 1,
                BorderColor = Color.Transparent,
                Text = new DXString(SharedResources, "")
                {
                    UniversalText = SharedResources.GetDXText("create"),
                    DXFont = SharedResources.GetSharedFont(25)
                }
            });
            createPatch.ImageAllignment = RectangularPatch.ContentAllignment.Center_ImageOnTop;
            createPatch.Cursor = Cursors.Hand;
            // Unlike measure and control, the create tile's hover state keeps the resting image
            // from the clone and changes only the frame.
            animatedVisual = createPatch.VisualStates.CurrentVisualState.Clone();
            animatedVisual.BorderThickness = 1;
            animatedVisual.BorderColor = Color.Black;
            animatedVisual.Radius = 10;
            animatedVisual.FaceColor = Color.White;
            createPatch.VisualStates.SetupMouseHover(animatedVisual);
            animatedVisual.Image.OnRedrawRequired += (s, e) => NeedsToRedraw = true;
            // A new CreateMenu is built on every click, so it starts fresh each time instead of
            // keeping state like the cached menus.
            createPatch.OnClick += (s, e) => StartAMenu(new CreateMenu(SharedResources, HW)); ;


            var explorePatch = new RectangularPatch("explore", SharedResources, state: new VisualState
            {
                Width = 160,
                Height = 190,
                Image = SharedResources.GetDXImage("explore"),
                Radius = 99,
                BorderThickness = 1,
                BorderColor = Color.Transparent,
                Text = new DXString(SharedResources, "")
                {
                    UniversalText = SharedResources.GetDXText("explore"),
                    DXFont = SharedResources.GetSharedFont(25)
                }
            });
            explorePatch.ImageAllignment = RectangularPatch.ContentAllignment.Center_ImageOnTop;
            explorePatch.Cursor = Cursors.Hand;
            animatedVisual = explorePatch.VisualStates.CurrentVisualState.Clone();
            animatedVisual.BorderThickness = 1;
            animatedVisual.BorderColor = Color.Black;
            animatedVisual.Radius = 10;
            animatedVisual.FaceColor = Color.White;
            explorePatch.VisualStates.SetupMouseHover(animatedVisual);
            animatedVisual.Image.OnRedrawRequired += (s, e) => NeedsToRedraw = true;
            explorePatch.OnClick += (s, e) =>
            {                
                // A fresh TemplatesWizardStep is made on each click, in the same way as the create
                // tile.
                StartAMenu(new TemplatesWizardStep(SharedResources, HW));                
            };


            AddDXControl(explorePatch);
            AddDXControl(measurePatch);
            AddDXControl(controlPatch);
            AddDXControl(createPatch);


            // Tiles are positioned only after all four are added, and the layout calls take them
            // in the order measure, control, create, explore.
            DistributeHorizontally(measurePatch, controlPatch, createPatch, explorePatch);
            CenterAllignCentersHorizontally(measurePatch, controlPatch, createPatch, explorePatch);

        }
    }
}
