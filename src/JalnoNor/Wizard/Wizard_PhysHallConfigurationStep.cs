/*
 * Configures two kinds of sensor or output. PhysHallConfigurationStep picks an analog channel and
 * builds a PhysHall quantity on it. The PhysPump classes form a chain of guidance screens for a
 * syringe pump. PhysPumpConfigStep is their base: most of its properties forward to the previous
 * step and Slider forwards to the next step, so the values live on whichever step overrides them.
 * The shared static speed limits are read from the motor controller when the plunger step loads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using JalnoNor.Controls.Quantity;
using JalnoNor.Forms;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Widgets;

namespace JalnoNor.Wizard
{
    public class PhysHallConfigurationStep : WizardQuantityConfigurationStep
    {
        DXControl SelectedLabel;
        AnalogInputChannelSelector analogChannelSelector;
        public override string BackText { get => "Cancel"; }
        public override string NextText { get => "Setup"; }

        /// <summary>
        /// Registers the step for QuantityOptions.MagneticFlux; no next step is set here.
        /// </summary>
        public PhysHallConfigurationStep(SharedResources themedResources, string name, PhysLoggerHW HW) : base(themedResources, name, HW, QuantityOptions.MagneticFlux)
        {
            
        }

        protected override void StepLoaded()
        {
            // The busy box is shown before the worker thread starts; the thread runs
            // HW.begin(false), closes the box, and only then creates the controls. So the selector
            // does not exist until the hardware call returns.
            var waitBox = DXMessageBox.Build(SharedResources, DXMessageBox.Preset.Busy, "Please wait while PhysLogger sets up a couple of things").ShowDialog(true);
            new Thread(() =>
            {
                HW.begin(false);
                waitBox.CloseDialog();

                BeginControls();
            }).Start();
        }

        void BeginControls()
        {
            // Renames the step once the controls are being built, replacing the name passed to the
            // constructor.
            Name = "Select a channel for the R Probe";

            // The selector is placed 300 pixels from the right edge, and the label is aligned 100
            // pixels from the left.
            analogChannelSelector = new AnalogInputChannelSelector(SharedResources, Width - 300, 0, HW);
            SelectedLabel = new RectangularPatch("selected", SharedResources, new VisualState
            {
                Height = 40,
                Width = 200,
                Text = new DXString(SharedResources, "", 10)
                {
                    Text = "Select a channel",
                    DXFont = SharedResources.GetSharedFont(26, "ARIAL")
                }
            });

            analogChannelSelector.OnSelectionChanged += delegate
            {
                SelectedLabel.VisualStates.SetText(analogChannelSelector.Selection);
            };

            AddDXControl(SelectedLabel);
            AddDXControl(analogChannelSelector);
            LeftAllignCentersVertically(100,SelectedLabel);

            DistributeVertically(SelectedLabel);
        }

        public override WizardStep GetNextStep()
        {
            // Same checks as the PhysGate channel step, except that every path that lets the user
            // continue also sets UserSetupComplete, which GetConfiguredNamePart depends on.
            if (analogChannelSelector.SelectedQuantity == null)
            {
                DXMessageBox.Build(SharedResources, DXMessageBox.Style.Error)
                    .SetTitle("Can't continue")
                    .SetMessage("Kindly select an input channel first.")
                    .AddButton("OK", DXMessageBox.ButtonStyle.OK)
                    .ShowDialog();
                return null;
            }
            else if(analogChannelSelector.SelectedQuantity.Usages.Count > 0)
            {
                DXMessageBox.Build(SharedResources, DXMessageBox.Style.Error)
                    .SetTitle("Can't continue")
                    .SetMessage("This input channel is being used some where else. It might conflict with the previous settings:\n" + String.Join("\n", analogChannelSelector.SelectedQuantity.Usages.Select(u => " > " + u.Replace("\n", " "))))
                    .AddButton("Select another channel", DXMessageBox.ButtonStyle.OK)
                    .AddButton("Use at both places", DXMessageBox.ButtonStyle.Cancel, () =>
                    {
                        // Marks setup complete before navigating from the callback; the method
                        // still returns null because navigation happens here.
                        UserSetupComplete = true;
                        WizardHost.GoToStep(DefaultNextStep);
                    })
                    .ShowDialog();
                return null;
            }
            else
            {
                UserSetupComplete = true;
                return DefaultNextStep;
            }
        }

        public override LoggerTerminalQuantity ConfigureHardware_Core()
        {
            var rQ = analogChannelSelector.SelectedQuantity;
            // Sets the selected channel's "sr" property to "1" before the PhysHall quantity is
            // created on it.
            rQ.setPropertyValue("sr", "1");

            var hq = HW.MakeNewQuantity(ClassIDs.Defined.PhysHall, true);
            // Dependency 0 is the chosen channel and dependency 1 is the constant 1 / 1.1.
            hq.setDependency(0, rQ);
            hq.setDependency(1, 1 / 1.1f);

            // Adds this step's configured name to the channel's usages so later channel pickers
            // warn about the shared channel.
            analogChannelSelector.SelectedQuantity.Usages.Add(GetCompleteConfiguredName());

            hq.Title = MultilingualText.Parse(SharedResources, "PhysHall");
            hq.Unit = UnitCollection.Create(UnitCollection.UnitTypesEnum.MagneticFlux);
            hq.Symbol = "T";

            hq.Visual = new PhysHallVisualGenerator(SharedResources, rQ, hq);

            return hq;
        }

        public override void NotifyStepRemoved()
        {
            analogChannelSelector.SelectedQuantity.Usages.Remove(GetCompleteConfiguredName());
        }

        /// <summary>
        /// Returns an empty name part until the user has completed setup, and "PhysHall"
        /// afterwards.
        /// </summary>
        public override string GetConfiguredNamePart()
        {
            if (UserSetupComplete)
                return "PhysHall";
            return "";
        }
    }

    /// <summary>
    /// Shared base for the syringe pump steps. The pump quantity, unit, default output, range and
    /// syringe diameter are read and written through DefaultPreviousStep, so each call walks back
    /// until a step overrides the property, as PhysPump_Setup_ConfigStep does for PhysPumpQuantity.
    /// </summary>
    public class PhysPumpConfigStep : WizardQuantityConfigurationStep, IOutputConfigurationInfo
    {
        /// <summary>
        /// Static, so the limits read by the plunger step are visible to every pump step and every
        /// instance.
        /// </summary>
        protected static float maxVinSI, minVinSI;
        public override string BackText { get => DefaultPreviousStep.Name; }
        public virtual LoggerTerminalQuantity PhysPumpQuantity
        {
            get => ((PhysPumpConfigStep)DefaultPreviousStep).PhysPumpQuantity;
            set => ((PhysPumpConfigStep)DefaultPreviousStep).PhysPumpQuantity = value;
        }
        public PhysPumpConfigStep(SharedResources themedResources, string name, PhysLoggerHW HW, WizardStep sender, WizardStep controlMenu) : base(themedResources, name, HW, QuantityOptions.FlowRate)
        {
            // The previous step is the sender, which is what the forwarding properties below walk
            // through.
            DefaultPreviousStep = sender;
        }

        public override Type CommonStepsGroupType => typeof(PhysPumpConfigStep);
        public virtual List<IPhysLoggerWidget> GetWidgets()
        {
            // Returns a one-element list holding the Slider, which itself is resolved through the
            // next step.
            return (new List<IPhysLoggerWidget> { Slider}).ToList();
        }

        public override LoggerTerminalQuantity ConfigureHardware_Core()
        {
            // Like the PhysGate chain, the call is passed forward step by step to whichever later
            // step overrides it.
            return ((PhysPumpConfigStep)DefaultNextStep).ConfigureHardware_Core();
        }

        public override bool UserSetupComplete
        {
            // Completion is read from the next step, so only the step that sets UserSetupComplete
            // at the end of the chain decides it.
            get => ((WizardQuantityConfigurationStep)DefaultNextStep).UserSetupComplete;
        }

        public virtual UnitCollection.IUnit SelectedUnit
        {
            get => ((PhysPumpConfigStep)DefaultPreviousStep).SelectedUnit;
            set => ((PhysPumpConfigStep)DefaultPreviousStep).SelectedUnit = value;
        }

        public virtual float SelectedDefaultOutput
        {
            get => ((PhysPumpConfigStep)DefaultPreviousStep).SelectedDefaultOutput;
            set => ((PhysPumpConfigStep)DefaultPreviousStep).SelectedDefaultOutput = value;
        }

        public virtual float SelectedRangeMax
        {
            get => ((PhysPumpConfigStep)DefaultPreviousStep).SelectedRangeMax;
            set => ((PhysPumpConfigStep)DefaultPreviousStep).SelectedRangeMax = value;
        }

        public virtual float SelectedRangeMin
        {
            get => ((PhysPumpConfigStep)DefaultPreviousStep).SelectedRangeMin;
            set => ((PhysPumpConfigStep)DefaultPreviousStep).SelectedRangeMin = value;
        }

        public virtual float SyringeDiaMM
        {
            get => ((PhysPumpConfigStep)DefaultPreviousStep).SyringeDiaMM;
            set => ((PhysPumpConfigStep)DefaultPreviousStep).SyringeDiaMM = value;
        }

        public virtual UserControlledSlider Slider
        {
            get => ((PhysPumpConfigStep)DefaultNextStep).Slider;
            set => ((PhysPumpConfigStep)DefaultNextStep).Slider = value;
        }

        /// <summary>
        /// Converts the controller's value by v / π / 2 × 2.7 / 1000; for example, v = 2000π gives
        /// 1000 × 2.7 / 1000 = 2.7.
        /// </summary>
        protected float MotorControllerAngVToLinV(float v)
        {
            return (float)((v / Math.PI / 2 * 2.7) / 1000);
        }
    }

    /// <summary>
    /// First pump step; it holds the pump quantity passed in, which every later step reaches
    /// through the forwarding property.
    /// </summary>
    public class PhysPump_Setup_ConfigStep : PhysPumpConfigStep
    {
        public override LoggerTerminalQuantity PhysPumpQuantity { get; set; }
        public override string BackText { get => "Cancel"; }
        public override string NextText { get => "Next"; }
        public PhysPump_Setup_ConfigStep(SharedResources themedResources, PhysLoggerHW HW, WizardStep sender, WizardStep controlMenu, LoggerTerminalQuantity motorControllerQuantity) : base(themedResources, "Connect the syringe pump", HW, sender, controlMenu)
        {
            PhysPumpQuantity = motorControllerQuantity;
            // Builds the next step at once, and that step builds the one after it.
            DefaultNextStep = new PhysPump_OpenPlunger_ConfigStep(themedResources, HW, this, controlMenu);
        }

        protected override void StepLoaded()
        {
            var patch = new RectangularPatch("pump", SharedResources, new VisualState
            {
                Image = SharedResources.GetDXImage("SyringePumpWireSetup")
            });

            AddDXControl(patch);

            DistributeHorizontally(patch);
            DistributeVertically(patch);
        }
    }

    public class PhysPump_OpenPlunger_ConfigStep : PhysPumpConfigStep
    {
        public override string BackText { get => "Cancel"; }
        public override string NextText { get => "Next"; }

        public PhysPump_OpenPlunger_ConfigStep(SharedResources themedResources, PhysLoggerHW HW, WizardStep sender, WizardStep controlMenu) : base(themedResources, "Open up the plunger", HW, sender, controlMenu)
        {
            DefaultNextStep = new PhysPump_InsertSyringe_ConfigStep(themedResources, HW, this, controlMenu);
        }
        protected override void StepLoaded()
        {
            // Reads "max v" and "min v" from the controller on a worker thread, parsed with the
            // invariant culture so a '.' decimal point works in any locale. The controls are built
            // before the busy box closes.
            var waitBox = DXMessageBox.Build(SharedResources, DXMessageBox.Preset.Busy, "Please wait while PhysLogger sets up a couple of things").ShowDialog(true);
            new Thread(() =>
            {
                // Sets the pump's "message" property to "under config..." before reading its
                // limits.
                PhysPumpQuantity.setPropertyValue("message","under config...");
                maxVinSI = MotorControllerAngVToLinV(float.Parse(PhysPumpQuantity.getPropertyValue("max v"), CultureInfo.InvariantCulture));
                minVinSI = MotorControllerAngVToLinV(float.Parse(PhysPumpQuantity.getPropertyValue("min v"), CultureInfo.InvariantCulture));

                BeginControls();
                waitBox.CloseDialog();
            }).Start();
            
        }

        void BeginControls()
        {
            var pump = new RectangularPatch("pump", SharedResources, new VisualState
            {
                Image = SharedResources.GetDXImage("SyringePumpMovePlunger")
            });

            AddDXControl(pump);

            DistributeHorizontally(pump);
            DistributeVertically(pump);

            // A draggable arrow on top of the pump image. While it is dragged, the pump runs at a
            // speed proportional to the drag, and releasing it sends 0.
            var upArrow = new RectangularPatch("left", SharedResources, new VisualState
            {
                Image = SharedResources.GetDXImage("SyringePumpMoveLeft"),
                Left = 100, Top = -50,
            });
            upArrow.Cursor = Cursors.Hand;
            var uaHigh = upArrow.VisualStates.NormalVisualState.Clone();
            uaHigh.Image = SharedResources.GetDXImage("SyringePumpMoveLeftHighlight");
            upArrow.VisualStates.SetupMouseHover(uaHigh);

            float maxMovementInPx = 100;

            // Horizontal movement is clamped to -100..0 pixels and vertical movement is always 0,
            // so the arrow can move only left, by up to 100 pixels.
            upArrow.SetupDragging((x, dx, ddx) =>
            {
                if (dx > 0) return 0;
                if (dx < -maxMovementInPx) return -maxMovementInPx;
                return dx;
            }, (y, dy, ddy) => 0, true);

            upArrow.OnMouseUp += (s, e) => PhysPumpQuantity.setValue(0);

            upArrow.OnDragged += (s, e) =>
            {
                // Speed is e.X / 100 × maxVinSI, so an e.X of -50 commands -0.5 × maxVinSI.
                PhysPumpQuantity.setValue(e.X / maxMovementInPx * maxVinSI);
            };

            // The arrow is added as a child of the pump image, so its Left and Top of 100 and -50
            // position it relative to that image.
            pump.AddDXControl(upArrow);
        }
    }

    public class PhysPump_InsertSyringe_ConfigStep : PhysPumpConfigStep
    {
        public override string BackText { get => "Cancel"; }
        public override string NextText { get => "Next"; }

        public PhysPump_InsertSyringe_ConfigStep(SharedResources themedResources, PhysLoggerHW HW, WizardStep sender, WizardStep controlMenu) : base(themedResources, "Insert a syringe", HW, sender, controlMenu) {
            // Links to the tighten-plunger step, the next screen in the pump chain.
            DefaultNextStep = new PhysPump_TightenPlunger_ConfigStep(themedResources, HW, this, controlMenu);
        }

        protected override void StepLoaded()
        {
            var patch = new RectangularPatch("pump", SharedResources, new VisualState
            {
                Image = SharedResources.GetDXImage("SyringePumpInsertSyringe")
            });

            AddDXControl(patch);

            DistributeHorizontally(patch);
            DistributeVertically(patch);
        }
    }
}
