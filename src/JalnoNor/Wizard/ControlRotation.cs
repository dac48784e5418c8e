/*
 * Builds the chain of wizard steps for controlling rotation: a quantity choice (displacement or
 * speed), then a control-type choice, then a ControlRotation_Constant_UnitSelection_ConfigStep.
 * The shared base class forwards GetWidgets, ControlType, UserSetupComplete, NotifyStepRemoved and
 * ConfigureHardware_Core to DefaultNextStep, so the menu holding the first step reads answers from
 * further down the chain. The base QuantityOption setter copies a new value to both neighbours of
 * the same group type. Each selection step, once loaded, runs HW.begin(false) on a background
 * thread behind a busy box and only then adds its icons.
 */
using JalnoNor.Forms;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Widgets;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace JalnoNor.Wizard
{
    /// <summary>
    /// Every forwarding member casts DefaultNextStep to this type, so each link must be a
    /// ControlRotation_ConfigStep, and forwarding ends at the first subclass that overrides the
    /// member.
    /// </summary>
    public class ControlRotation_ConfigStep : WizardQuantityConfigurationStep, IOutputConfigurationInfo
    {
        public override QuantityOptions QuantityOption
        {
            get => base.QuantityOption;
            set {

                base.QuantityOption = value;

                // Propagation runs both forward and backward, and the Equals check stops it from
                // bouncing: when A sets B, B's setter tries A, finds the value already there and
                // stops. Neighbours of other types are left alone.
                if(DefaultNextStep != null) if (CommonStepsGroupType.IsAssignableFrom(DefaultNextStep.GetType()))
                    {
                        if (!((ControlRotation_ConfigStep)(object)DefaultNextStep).QuantityOption.Equals(value))
                            ((ControlRotation_ConfigStep)(object)DefaultNextStep).QuantityOption = value;
                    }

                if (DefaultPreviousStep != null) if (CommonStepsGroupType.IsAssignableFrom(DefaultPreviousStep.GetType()))
                    {
                        if (!((ControlRotation_ConfigStep)(object)DefaultPreviousStep).QuantityOption.Equals(value))
                            ((ControlRotation_ConfigStep)(object)DefaultPreviousStep).QuantityOption = value;
                    }

            }

            
        }

        public PhysInstrumentDevice MotorController { get; protected set; }

        public ControlRotation_ConfigStep(SharedResources themedResources, string name, PhysLoggerHW HW, WizardStep sender, WizardStep controlMenu, QuantityOptions qOption, PhysInstrumentDevice motorController) : base(themedResources, name, HW, qOption)
        {
            DefaultPreviousStep = sender;
            MotorController = motorController;

        }

        public virtual List<IPhysLoggerWidget> GetWidgets()
        {
            return ((ControlRotation_ConfigStep)(object)DefaultNextStep).GetWidgets();
           
        }

        public virtual QuantityOptions ControlType
        {
            get
            { 
                return ((ControlRotation_ConfigStep)(object)DefaultNextStep).ControlType;
            }
            set
            {
                 ((ControlRotation_ConfigStep)(object)DefaultNextStep).ControlType = value;
            }
        }

        /// <summary>
        /// Reports false while no next step exists, for example before a control type has been
        /// clicked.
        /// </summary>
        public override bool UserSetupComplete {
            get
            {
                if (DefaultNextStep == null) return false;
                else return ((ControlRotation_ConfigStep)(object)DefaultNextStep).UserSetupComplete;
            }
            set =>( (ControlRotation_ConfigStep)(object)DefaultNextStep).UserSetupComplete = value;
        }

        public override void NotifyStepRemoved()
        {
            ((ControlRotation_ConfigStep)(object)DefaultNextStep).NotifyStepRemoved();
        }

        public override LoggerTerminalQuantity ConfigureHardware_Core()
        {            
            return ((ControlRotation_ConfigStep)(object)DefaultNextStep).ConfigureHardware_Core();
        }

        /// <summary>
        /// The group type tested by the QuantityOption setter; subclasses keep it, so every step in
        /// this file counts as one group.
        /// </summary>
        public override Type CommonStepsGroupType => typeof(ControlRotation_ConfigStep);
    }

    public class ControlRotation_QuantityType_SelectionStep : ControlRotation_ConfigStep
    {
        public WizardStep ReturningStep;
        public override string BackText => "Cancel";

        public override string NextText => "";

        /// <summary>
        /// The menu is passed as both sender and controlMenu, and the next step is built at once
        /// with the option still Unknown; the icon clicks supply the real value later.
        /// </summary>
        public ControlRotation_QuantityType_SelectionStep(SharedResources themedResources, PhysLoggerHW HW, WizardStep measuremMenu , PhysInstrumentDevice motorController) : base(themedResources , "Control Rotation", HW, measuremMenu , measuremMenu, QuantityOptions.Unknown, motorController)
        {
            // Set before DefaultNextStep is assigned below; the previous step here is the menu,
            // which the setter skips when it is ControlMenu because that is not of the group type.
            QuantityOption = QuantityOptions.Unknown;
            this.Name = "I would like to control";
            MotorController = motorController;
            this.ReturningStep = measuremMenu;
            DefaultPreviousStep = measuremMenu;
            DefaultNextStep = new ControlRotation_ControlTypeSelection_Step(themedResources, HW, this, measuremMenu, QuantityOption, motorController);
            

        }

        /// <summary>
        /// Icons are created only after HW.begin(false) returns, and from the background thread.
        /// </summary>
        protected override void StepLoaded()
        {
            var waitBox = DXMessageBox.Build(SharedResources, DXMessageBox.Preset.Busy, "Please wait while PhysLogger sets up a couple of things").ShowDialog(true);
            new Thread(new ThreadStart(() =>
            {

                // Code in here would run in parallel

                HW.begin(false);

                waitBox.CloseDialog();


                BeginControls();


            })).Start();

        }

        private void BeginControls()
        {
            
            var displacement = CreateMenuIcon(SharedResources, QuantityOptions.Rotation_Displacement);
            displacement.VisualStates.SetText("Displacement");
            displacement.VisualStates.SetRadius(30);
            var speed = CreateMenuIcon(SharedResources, QuantityOptions.Rotation_Speed);
            speed.VisualStates.SetRadius(30);
            speed.VisualStates.SetText("Speed");

            AddDXControl(displacement);
            AddDXControl(speed);
            DistributeHorizontally(displacement, speed);
            CenterAllignCentersHorizontally(displacement, speed);

            displacement.OnClick += (s, e) =>
            {
           
                // Setting this step's option already pushes it forward through the setter before
                // the wizard moves to the control-type step.
                QuantityOption = QuantityOptions.Rotation_Displacement;
                ((ControlRotation_ConfigStep)(object)DefaultNextStep).QuantityOption = QuantityOptions.Rotation_Displacement;
                WizardHost.GoToStep(DefaultNextStep);
            };

            speed.OnClick += (s, e) =>
            {
                QuantityOption = QuantityOptions.Rotation_Speed;
                ((ControlRotation_ConfigStep)(object)DefaultNextStep).QuantityOption = QuantityOptions.Rotation_Speed;
                WizardHost.GoToStep(DefaultNextStep);
            };

        }

        public override WizardStep GetNextStep()
        {

            // Only the Rotation value blocks with an error; Unknown or either sub-option returns
            // DefaultNextStep.
            if(QuantityOption == QuantityOptions.Rotation)
            {
                DXMessageBox.Build(SharedResources, DXMessageBox.Style.Error).SetTitle("Can't continue").SetMessage("Kindly select a quantity type first").AddButton("OK", DXMessageBox.ButtonStyle.OK, true).ShowDialog(800);

                return null;
            }
            else
            return DefaultNextStep;
        }

        public override string GetConfiguredNamePart()
        {
            // Any value other than Rotation_Displacement reads as Speed.
            return QuantityOption == QuantityOptions.Rotation_Displacement ?"Quantity: Displacement" : "Quantity: Speed";
        }

    }

    public class ControlRotation_ControlTypeSelection_Step : ControlRotation_ConfigStep
    {
        /// <summary>
        /// Created once in the constructor and reused by both icons, so the values it was built
        /// with stay until a click overwrites its QuantityOption.
        /// </summary>
        ControlRotation_Constant_ConfigStep constantConfigStep;
        public override string NextText => "";
        /// <summary>
        /// A plain auto-property, so ControlType forwarding ends at this step.
        /// </summary>
        public override QuantityOptions ControlType { get; set; }

        public ControlRotation_ControlTypeSelection_Step(SharedResources themedResources, PhysLoggerHW HW, WizardStep sender , WizardStep controlMenu, QuantityOptions quantityType, PhysInstrumentDevice motorController) : base(themedResources, "Control Rotation", HW, sender , controlMenu ,quantityType, motorController)
        {            
            this.Name = "I would like to control";
            MotorController = motorController;
            DefaultPreviousStep = sender;
            // Stays null until an icon is clicked, so the inherited UserSetupComplete reads false
            // until then.
            DefaultNextStep = null;
            // Constant controller configuration step
            constantConfigStep = new ControlRotation_Constant_UnitSelection_ConfigStep (SharedResources, HW, this, controlMenu, QuantityOption, ControlType, MotorController);
           
        }

        protected override void StepLoaded()
        {
            var waitBox = DXMessageBox.Build(SharedResources, DXMessageBox.Preset.Busy, "Please wait while PhysLogger sets up a couple of things").ShowDialog(true);
            new Thread(new ThreadStart(() =>
            {

                // Code in here would run in parallel

                HW.begin(false);

                waitBox.CloseDialog();


                BeginControls();


            })).Start();

        }

        private void BeginControls()
        {

            var constant = CreateMenuIcon(SharedResources, QuantityOptions.ConstantValue);
            constant.VisualStates.SetText("manually");
            constant.VisualStates.SetRadius(10);
            var func = CreateMenuIcon(SharedResources, QuantityOptions.FunctionValue);
            func.VisualStates.SetRadius(10);
            func.VisualStates.SetText("with a function");

            AddDXControl(constant, func);
            DistributeHorizontally(constant, func);
            CenterAllignCentersHorizontally(constant, func);

            // Both icons link constantConfigStep as the next step and copy this step's
            // QuantityOption to it before navigating.
            constant.OnClick += (s, e) =>
            {

                DefaultNextStep = constantConfigStep;
                ((ControlRotation_ConfigStep)(object)DefaultNextStep).QuantityOption = QuantityOption;
                WizardHost.GoToStep(DefaultNextStep);
            };

            func.OnClick += (s, e) =>
            {
                
                DefaultNextStep = constantConfigStep;
                ((ControlRotation_ConfigStep)(object)DefaultNextStep).QuantityOption = QuantityOption;
                WizardHost.GoToStep(DefaultNextStep);
            };

        }

        /// <summary>
        /// Always null; this step advances only through the icon clicks, and NextText is empty.
        /// </summary>
        public override WizardStep GetNextStep()
        {

            return null;
        }

        public override string GetConfiguredNamePart()
        {
            return "Control: Manual";
        }
    }

    
}
