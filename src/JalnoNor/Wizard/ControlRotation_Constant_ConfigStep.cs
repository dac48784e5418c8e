/*
 * Builds the wizard chain that sets a stepper motor to follow a user-controlled slider holding a
 * constant rotation displacement or speed. The steps run in this order: unit, output range,
 * default value, slider orientation, then back to the control menu. Each step's constructor
 * creates the next one, so building the unit step builds the whole chain at once. The shared
 * choices are stored only on the slider-layout step. The other steps forward Slider, range,
 * default and unit to their next step until they reach it, while ControlType is forwarded
 * backwards to the previous step. The layout step finally creates the slider, makes it the motor
 * quantity's input and registers the configuration with the motor manager.
 */
using JalnoNor.Controls;
using JalnoNor.Forms;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Widgets;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace JalnoNor.Wizard
{
    /// <summary>
    /// Base for the constant-rotation steps; it keeps none of the shared settings itself and
    /// reaches them through its neighbouring steps.
    /// </summary>
    public class ControlRotation_Constant_ConfigStep : ControlRotation_ConfigStep, IOutputConfigurationInfo
    {
        public ControlRotation_Constant_ConfigStep(SharedResources themedResources, string name, PhysLoggerHW HW, WizardStep sender, WizardStep controlMenu, WizardQuantityConfigurationStep.QuantityOptions quantityType, WizardQuantityConfigurationStep.QuantityOptions controlType, PhysInstrumentDevice motorController) : base(themedResources, name, HW, sender, controlMenu, quantityType, motorController)
        {
            ControlType = controlType;
            DefaultPreviousStep = sender;
        }

        /// <summary>
        /// The back button is labelled with the name of the step that opened this one.
        /// </summary>
        public override string BackText => DefaultPreviousStep.Name;


        public override WizardQuantityConfigurationStep.QuantityOptions ControlType {
            get
            {
                // Reads through the previous step, so every step in the chain reports the same
                // control type; if the previous step is not a ControlRotation_ConfigStep the as
                // cast yields null and this throws.
                return (DefaultPreviousStep as ControlRotation_ConfigStep).ControlType;
            }

            set
            {
                (DefaultPreviousStep as ControlRotation_ConfigStep).ControlType = value;
            }
        }

        /// <summary>
        /// Forwarded to the next step, and the forwarding repeats until it reaches the
        /// slider-layout step, whose override actually stores the value; if the next step is not
        /// one of these steps the as cast yields null and the access throws.
        /// </summary>
        public virtual UserControlledQuantityDXControl Slider
        {
            get => (DefaultNextStep as ControlRotation_Constant_ConfigStep).Slider;
            set => (DefaultNextStep as ControlRotation_Constant_ConfigStep).Slider = value;
        }
        /// <summary>
        /// Range bounds and the default are in the units of SelectedUnit.Selected; the range step
        /// writes the bounds and the default-value step clamps the default to them.
        /// </summary>
        public virtual float SelectedRangeMax
        {
            get => (DefaultNextStep as ControlRotation_Constant_ConfigStep).SelectedRangeMax;
            set => (DefaultNextStep as ControlRotation_Constant_ConfigStep).SelectedRangeMax = value;
        }
        public virtual float SelectedRangeMin
        {
            get => (DefaultNextStep as ControlRotation_Constant_ConfigStep).SelectedRangeMin;
            set => (DefaultNextStep as ControlRotation_Constant_ConfigStep).SelectedRangeMin = value;
        }
        public virtual float SelectedDefaultOutput
        {
            get => (DefaultNextStep as ControlRotation_Constant_ConfigStep).SelectedDefaultOutput;
            set => (DefaultNextStep as ControlRotation_Constant_ConfigStep).SelectedDefaultOutput = value;
        }
        /// <summary>
        /// The whole unit collection is shared, so setting Selected on it from the unit list is
        /// seen by every step without calling this setter.
        /// </summary>
        public virtual UnitCollection SelectedUnit
        {
            get => (DefaultNextStep as ControlRotation_Constant_ConfigStep).SelectedUnit;
            set => (DefaultNextStep as ControlRotation_Constant_ConfigStep).SelectedUnit = value;
        }

        public override List<Widgets.IPhysLoggerWidget> GetWidgets()
        {
            // The configuration yields a single widget, the slider, which stays null until the
            // layout step's ConfigureHardware_Core has built it.
            return new IPhysLoggerWidget[] { Slider }.ToList();
        }
    }

    /// <summary>
    /// First step of the chain: lets the user pick the unit in which range and default are entered.
    /// </summary>
    public class ControlRotation_Constant_UnitSelection_ConfigStep: ControlRotation_Constant_ConfigStep
    {
        /// <summary>
        /// The current list box; each reset removes it and builds a new one instead of updating it.
        /// </summary>
        DXSelectionListBox list = null;

        public ControlRotation_Constant_UnitSelection_ConfigStep(SharedResources themedResources, PhysLoggerHW HW, WizardStep sender, WizardStep controlMenu, WizardQuantityConfigurationStep.QuantityOptions quantityType, WizardQuantityConfigurationStep.QuantityOptions controlType, PhysInstrumentDevice MotorController) : base(themedResources, "My preferred unit is", HW, sender, controlMenu, quantityType, controlType, MotorController)
        {
            // Constructing the range step here also constructs the default-value and layout steps
            // through their own constructors.
            DefaultNextStep = new ControlRotation_Constant_RangeSelection_ConfigStep(SharedResources, HW, this, controlMenu, quantityType, controlType, MotorController);
            // When the displacement/speed option changes, the list is rebuilt so the unit family
            // matches the new quantity.
            OnQuantityOptionChanged += ControlRotation_Constant_UnitSelection_ConfigStep_OnQuantityOptionChanged;
        }

        private void ControlRotation_Constant_UnitSelection_ConfigStep_OnQuantityOptionChanged(object sender, System.EventArgs e)
        {
            resetList();
        }

        protected override void StepLoaded()
        {
            resetList();
        }

        public override void StepReloaded()
        {
            resetList();
        }


        /// <summary>
        /// Makes sure the shared unit collection fits the current quantity option, then rebuilds
        /// the list of its units.
        /// </summary>
        private void resetList()
        {
            // On first load the field is still null here.
            RemoveDXControl(list);

            bool changeSelctedUnit = false;
            // The collection is replaced only when it is missing or of the wrong family: an Angle
            // collection is kept only for Rotation_Displacement, and any other collection only for
            // Rotation_Speed. For example, an Angle collection with Rotation_Speed chosen is
            // swapped for an AngularSpeed one, and the user's earlier pick is lost.
            if (SelectedUnit == null) changeSelctedUnit = true;
            else
            {
                if (SelectedUnit.Type == UnitCollection.UnitTypesEnum.Angle)
                {
                    if (QuantityOption != QuantityOptions.Rotation_Displacement) changeSelctedUnit = true;
                }
                else
                {
                    if (QuantityOption != QuantityOptions.Rotation_Speed) changeSelctedUnit = true;
                }
            }

            if (changeSelctedUnit)
            {
                // Rotation_Displacement gets the Angle family with "°" passed alongside; every
                // other option gets AngularSpeed with "°/s".
                SelectedUnit = UnitCollection.Create(QuantityOption == QuantityOptions.Rotation_Displacement ? UnitCollection.UnitTypesEnum.Angle : UnitCollection.UnitTypesEnum.AngularSpeed, QuantityOption == QuantityOptions.Rotation_Displacement ? "°" : "°/s");
            }

            list = new DXSelectionListBox("units", SharedResources, 0, 0, 550, 300, 35, true);
            foreach (var unit in SelectedUnit.Units)
            {
                // Pre-selects the entry whose symbol matches the collection's current Selected
                // unit, so returning to this step shows the earlier choice.
                DXListBoxItem i = list.AddItem(unit.Name + " (" + unit.Symbol + ")", null, unit.Symbol == SelectedUnit.Selected.Symbol, unit, RectangularPatch.ContentAllignment.Center_ImageOnLeft, 15);
                // Each handler captures its own unit from the foreach, so choosing an entry stores
                // exactly that unit on the shared collection.
                i.OnSelected += (object s, System.EventArgs e) =>
                {
                    SelectedUnit.Selected = unit;
                };
            }

            AddDXControl(list);
            CenterAllignCentersHorizontally(list);
            DistributeHorizontally(list);
        }


        public override WizardStep GetNextStep()
        {
            return DefaultNextStep;
        }

        public override string GetConfiguredNamePart()
        {
            // For example, with degrees per second chosen this gives "Unit: °/s".
            return "Unit: " + SelectedUnit.Selected.Symbol.ToString();
        }
    }


    /// <summary>
    /// Second step: the user enters the lower and upper output limits.
    /// </summary>
    public class ControlRotation_Constant_RangeSelection_ConfigStep : ControlRotation_Constant_ConfigStep
    {
        DXNumericUpdown minNUD;
        DXNumericUpdown maxNUD;
        DXScrollingContainer unitList;

        public ControlRotation_Constant_RangeSelection_ConfigStep(SharedResources themedResources, PhysLoggerHW HW, WizardStep sender, WizardStep controlMenu, WizardQuantityConfigurationStep.QuantityOptions quantityOption, WizardQuantityConfigurationStep.QuantityOptions controlType, PhysInstrumentDevice MotorController) : base(themedResources, "Output Range", HW, sender, controlMenu, quantityOption, controlType, MotorController)
        {
            DefaultNextStep = new ControlRotation_Constant_DefaultValue_ConfigStep(SharedResources, HW, this, controlMenu, quantityOption, controlType, MotorController);
            // Limits and suffixes follow later changes of the displacement/speed option.
            OnQuantityOptionChanged += ControlRotation_Constant_RangeSelection_ConfigStep_OnQuantityOptionChanged;
        }

        private void ControlRotation_Constant_RangeSelection_ConfigStep_OnQuantityOptionChanged(object sender, System.EventArgs e)
        {
            // The event can fire before StepLoaded has created the spinners, so limits are reset
            // only once both exist.
            if (minNUD != null && maxNUD != null)
                ResetLimits();
        }

        protected override void StepLoaded()
        {
            var to = new RectangularPatch("to", SharedResources, new VisualState()
            {
                Width = 50,
                Text = new DXString(SharedResources, "", 10, false)
                {
                    DXFont = SharedResources.GetSharedFont(60, "ARIAL"),
                    Color = System.Drawing.Color.Black,
                    Text = "to"
                }
            });
            // The stored range is first set to ±1000 so the two spinners take those values as
            // their bounds; GetNextStep later overwrites the stored range with the user's entries.
            SelectedRangeMin = -1000;
            SelectedRangeMax = 1000;
            minNUD = new DXNumericUpdown("min", SharedResources, new VisualState(0, 0, 200, 150, 1)
            {
                Text = new DXString(SharedResources, "", 10, false)
                {
                    DXFont = SharedResources.GetSharedFont(60, "ARIAL")
                }
            })
            {
                // Both spinners start at -10 and 10, show one decimal place and carry the selected
                // unit's symbol as suffix.
                Minimum = SelectedRangeMin,
                Maximum = SelectedRangeMax,
                Value = -10,
                Suffix = SelectedUnit.Selected.Symbol,
                Format = "F1"
            };

            maxNUD = new DXNumericUpdown("min", SharedResources, new VisualState(0, 0, 200, 150, 1)
            {
                Text = new DXString(SharedResources, "", 10, false)
                {
                    DXFont = SharedResources.GetSharedFont(60, "ARIAL")
                }
            })
            {
                Minimum = SelectedRangeMin,
                Maximum = SelectedRangeMax,
                Value = 10,
                Suffix = SelectedUnit.Selected.Symbol,
                Format = "F1"
            };

            AddDXControl(to);
            AddDXControl(minNUD);
            AddDXControl(maxNUD);

            CenterAllignCentersHorizontally(minNUD, to, maxNUD);
            DistributeHorizontally(minNUD, to, maxNUD);


            // Runs after the controls are added, so speed limits and the current unit suffix
            // replace the initial settings.
            ResetLimits();
        }

        /// <summary>
        /// For speed, bounds the spinners by the motor's reported speed limits; for any option,
        /// refreshes the unit suffix.
        /// </summary>
        private void ResetLimits()
        {
            if (QuantityOption == QuantityOptions.Rotation_Speed)
            {
                // The two property reads run on a separate thread, so this method returns without
                // waiting and the bounds change whenever the thread finishes.
                new System.Threading.Thread(() =>
                {
                    // The limits are parsed with the invariant culture, so they must use a dot as
                    // decimal separator, and then passed through TF of the selected unit before
                    // becoming bounds; a value that does not parse throws inside the thread.
                    minNUD.Minimum = SelectedUnit.Selected.TF(float.Parse(MotorController.TryGetManager().getPropertyValue("min v"), System.Globalization.CultureInfo.InvariantCulture));
                    minNUD.Maximum = SelectedUnit.Selected.TF(float.Parse(MotorController.TryGetManager().getPropertyValue("max v"), System.Globalization.CultureInfo.InvariantCulture));
                    // The max spinner gets the same bounds, so both ends of the range are limited
                    // alike.
                    maxNUD.Minimum = minNUD.Minimum;
                    maxNUD.Maximum = minNUD.Maximum;
                }).Start();
            }

            // Suffixes are updated at once on the calling thread, for displacement as well as
            // speed.
            minNUD.Suffix = SelectedUnit.Selected.Symbol;
            maxNUD.Suffix = SelectedUnit.Selected.Symbol;
        }

        public override WizardStep GetNextStep()
        {
            // The values are stored before validation, so an invalid pair is still written to the
            // shared range.
            SelectedRangeMin = minNUD.Value;
            SelectedRangeMax = maxNUD.Value;

            // Equal bounds are rejected too: min 5.0 with max 5.0 shows the error, and null is
            // returned in place of a next step.
            if (SelectedRangeMax <= SelectedRangeMin)
            {
                DXMessageBox.Build(SharedResources, DXMessageBox.Style.Error)
                    .SetTitle("Can't continue")
                    .SetMessage("Kindly select a valid range.")
                    .AddButton("OK", DXMessageBox.ButtonStyle.OK)
                    .ShowDialog();
                return null;
            }
            else
                return DefaultNextStep;
        }



        public override string GetConfiguredNamePart()
        {
            // For example, min -10 and max 10 give "Range: [-10.0,10.0]"; F1 formats with the
            // current culture, so the decimal mark can differ.
            return "Range: [" + SelectedRangeMin.ToString("F1") + "," + SelectedRangeMax.ToString("F1") + "]";
        }
    }


    /// <summary>
    /// Third step: the value the slider starts at, kept inside the chosen range.
    /// </summary>
    public class ControlRotation_Constant_DefaultValue_ConfigStep : ControlRotation_Constant_ConfigStep
    {
        DXNumericUpdown NUD;
        public ControlRotation_Constant_DefaultValue_ConfigStep(SharedResources themedResources, PhysLoggerHW HW, WizardStep sender, WizardStep controlMenu, WizardQuantityConfigurationStep.QuantityOptions quantityOption, WizardQuantityConfigurationStep.QuantityOptions controlType, PhysInstrumentDevice MotorController) : base(themedResources, "Default Output Value", HW, sender, controlMenu, quantityOption, controlType, MotorController)
        {
            // The layout step ends the chain and holds the shared values.
            DefaultNextStep = new ControlRotation_ConstantDispalcement_SliderLayout_ConfigStep(SharedResources, HW, this, controlMenu, quantityOption, controlType, MotorController);
            OnQuantityOptionChanged += ControlRotation_Constant_DefaultValue_ConfigStep_OnQuantityOptionChanged;
        }

        private void ControlRotation_Constant_DefaultValue_ConfigStep_OnQuantityOptionChanged(object sender, System.EventArgs e)
        {
            resetControls();
        }

        /// <summary>
        /// Rebuilds the spinner from the current range, unit and stored default.
        /// </summary>
        private void resetControls()
        {
            RemoveDXControl(NUD);

            NUD = new DXNumericUpdown("default", SharedResources, new VisualState()
            {
                Width = 200,
                Height = 100,
                Text = new DXString(SharedResources, "", 10, false)
                {
                    DXFont = SharedResources.GetSharedFont(60, "ARIAL"),
                    Color = System.Drawing.Color.Black,
                    Text = "0"
                }
            })
            {
                // Bounds come from the range entered on the previous step.
                Minimum = SelectedRangeMin,
                Maximum = SelectedRangeMax,
                Format = "F1",
                Suffix = SelectedUnit.Selected.Symbol,
            };

            // Clamps the stored default into the range before showing it. With the layout step's
            // initial default of 5 and a range of [-10,2], the default becomes 2 and is written
            // back.
            if (SelectedDefaultOutput > SelectedRangeMax) SelectedDefaultOutput = SelectedRangeMax;
            else if (SelectedDefaultOutput < SelectedRangeMin) SelectedDefaultOutput = SelectedRangeMin;

            NUD.Value = SelectedDefaultOutput;

            AddDXControl(NUD);

            CenterAllignCentersHorizontally(NUD);
            DistributeHorizontally(NUD);
        }

        /// <summary>
        /// Hardware setup is handed on to the layout step, which builds the slider.
        /// </summary>
        public override LoggerTerminalQuantity ConfigureHardware_Core()
        {
            return (DefaultNextStep as ControlRotation_Constant_ConfigStep).ConfigureHardware_Core();
        }

        /// <summary>
        /// This step counts as complete only once the layout step has an orientation.
        /// </summary>
        public override bool UserSetupComplete { get => (DefaultNextStep as WizardQuantityConfigurationStep).UserSetupComplete; }


        protected override void StepLoaded()
        {
            resetControls();
        }

        public override void StepReloaded()
        {
            resetControls();
        }


        public override WizardStep GetNextStep()
        {
            // Only the value present when the user moves on is stored.
            SelectedDefaultOutput = NUD.Value;
            return DefaultNextStep;
        }

        /// <summary>
        /// Passes the removal notice on to the next step through NotifyOnRemoved.
        /// </summary>
        public override void NotifyStepRemoved()
        {
            DefaultNextStep.NotifyOnRemoved();
        }

        public override string GetConfiguredNamePart()
        {
            // For example, "Default: 5.0".
            return "Default: " + SelectedDefaultOutput.ToString("F1");
        }
    }



    /// <summary>
    /// Last step: the user picks a horizontal or vertical slider, and the hardware is then
    /// configured from every earlier choice.
    /// </summary>
    public class ControlRotation_ConstantDispalcement_SliderLayout_ConfigStep : ControlRotation_Constant_ConfigStep
    {
        /// <summary>
        /// Real storage for the values the earlier steps forward to. The initial range [-10,10] and
        /// default 5 apply until the range and default steps write their own.
        /// </summary>
        public override UnitCollection SelectedUnit { get; set; }
        public override UserControlledQuantityDXControl Slider { get; set; }
        public override float SelectedRangeMax { get; set; } = 10;
        public override float SelectedRangeMin { get; set; } = -10;
        public override float SelectedDefaultOutput { get; set; } = 5;



        Graphics.RectangularPatch horizontal;
        Graphics.RectangularPatch vertical;
        /// <summary>
        /// None means no orientation is chosen yet; it blocks GetNextStep and keeps
        /// UserSetupComplete false.
        /// </summary>
        sliderTypeEnum sliderType = sliderTypeEnum.None;


        public ControlRotation_ConstantDispalcement_SliderLayout_ConfigStep(SharedResources themedResources, PhysLoggerHW HW, WizardStep sender, WizardStep controlMenu, WizardQuantityConfigurationStep.QuantityOptions quantityOption, WizardQuantityConfigurationStep.QuantityOptions controlType, PhysInstrumentDevice MotorController) : base(themedResources, "Control Slider Orientation", HW, sender, controlMenu, quantityOption, controlType, MotorController)
        {
            // Leads back to the control menu, which ends the chain.
            DefaultNextStep = controlMenu;
        }

        public override bool UserSetupComplete { get => !(sliderType == sliderTypeEnum.None); }

        protected override void StepLoaded()
        {
            var horizontalImage = SharedResources.GetDXImage("horizontal_slider_preview");

            // Each preview tile is its image plus 100 in width and height, with rounded corners.
            horizontal = new Graphics.RectangularPatch("horizontal", SharedResources, new VisualState()
            {
                Width = horizontalImage.Width + 100,
                Height = horizontalImage.Height + 100,
                FaceColor = System.Drawing.Color.White,
                Radius = 10,
                Image = horizontalImage,
                BorderColor = System.Drawing.Color.Black
            });
            horizontal.VisualStates.SetupMouseHover(VisualPresets.Levitate);

            var verticalImage = SharedResources.GetDXImage("vertical_slider_preview");

            vertical = new Graphics.RectangularPatch("vertical", SharedResources, new VisualState()
            {
                Width = verticalImage.Width + 100,
                Height = verticalImage.Height + 100,
                FaceColor = System.Drawing.Color.White,
                Radius = 10,
                Image = verticalImage,
                BorderColor = System.Drawing.Color.Black
            });
            horizontal.VisualStates.SetupMouseHover(VisualPresets.Levitate);
            // Clicking a preview selects it: it gets a border of thickness 1 and the other
            // preview's border goes to 0, both animated, so only the current choice is outlined.
            horizontal.OnClick += (s, e) =>
            {
                sliderType = sliderTypeEnum.Horizontal;
                horizontal.VisualStates.NormalVisualState.BorderThickness = 1f;
                horizontal.VisualStates.AnimateInto(horizontal.VisualStates.NormalVisualState, VisualState.MixType.Linear);
                vertical.VisualStates.NormalVisualState.BorderThickness = 0f;
                vertical.VisualStates.AnimateInto(vertical.VisualStates.NormalVisualState, VisualState.MixType.Linear);
            };

            vertical.VisualStates.SetupMouseHover(VisualPresets.Levitate);
            vertical.OnClick += (s, e) =>
            {
                sliderType = sliderTypeEnum.Vertical;
                vertical.VisualStates.NormalVisualState.BorderThickness = 1f;
                vertical.VisualStates.AnimateInto(vertical.VisualStates.NormalVisualState, VisualState.MixType.Linear);
                horizontal.VisualStates.NormalVisualState.BorderThickness = 0f;
                horizontal.VisualStates.AnimateInto(horizontal.VisualStates.NormalVisualState, VisualState.MixType.Linear);
            };

            AddDXControl(horizontal);
            AddDXControl(vertical);

            CenterAllignCentersHorizontally(horizontal, vertical);
            DistributeHorizontally(horizontal, vertical);


        }



        public override WizardStep GetNextStep()
        {
            if (sliderType == sliderTypeEnum.None)
            {
                DXMessageBox.Build(SharedResources, DXMessageBox.Style.Error)
                    .SetTitle("Can't continue")
                    .SetMessage("Kindly select an orientation of the control slider")
                    .AddButton("OK", DXMessageBox.ButtonStyle.OK)
                    .ShowDialog();
                return null;
            }
            else
                return DefaultNextStep;
        }


        enum sliderTypeEnum { Vertical, Horizontal, None }
        /// <summary>
        /// Builds the slider for the chosen orientation, binds the motor quantity to it, and
        /// returns that quantity.
        /// </summary>
        public override LoggerTerminalQuantity ConfigureHardware_Core()
        {
            if (sliderType == sliderTypeEnum.Horizontal)
            {
                // The horizontal slider is 400 by 100 and the vertical one 100 by 400; each is
                // started with begin before its value and limits are set.
                Slider = new HorizontalSlider((string)MotorController.TryGetManager().Title + " controller", SharedResources, HW, 0, 0, 400, 100);
                (Slider as HorizontalSlider).begin(null);
                (Slider as HorizontalSlider).SetValue(SelectedDefaultOutput);
                (Slider as HorizontalSlider).SetMin(SelectedRangeMin);
                (Slider as HorizontalSlider).SetMax(SelectedRangeMax);
            }
            else if (sliderType == sliderTypeEnum.Vertical)
            {
                Slider = new VerticalSlider((string)MotorController.TryGetManager().Title + " controller", SharedResources, HW, 0, 0, 100, 400);
                (Slider as VerticalSlider).begin(null);
                (Slider as VerticalSlider).SetValue(SelectedDefaultOutput);
                (Slider as VerticalSlider).SetMin(SelectedRangeMin);
                (Slider as VerticalSlider).SetMax(SelectedRangeMax);
            }

            // The target quantity gets a clone of the wizard's unit collection, and its start
            // value is given in the selected unit.
            Slider.TargetQuantity.Unit = SelectedUnit.Clone();
            Slider.TargetQuantity.setValueInSelectedUnits(SelectedDefaultOutput);
            // The title reads, for example, "Displacement (°)" or "Speed (°/s)".
            Slider.TargetQuantity.Title =MultilingualText.Parse(SharedResources,( QuantityOption == WizardQuantityConfigurationStep.QuantityOptions.Rotation_Displacement ? "Displacement" : "Speed") + " (" + Slider.TargetQuantity.Unit.Selected.Symbol + ")");

            var m = MotorController.TryGetManager();
            // Uses the motor's position quantity for displacement and its speed quantity for every
            // other option.
            LoggerTerminalQuantity q = MotorController.Quantities.Find(q => q.ClassID.ID == (QuantityOption == QuantityOptions.Rotation_Displacement ? ClassIDs.Defined.StepperMotorPositionQuantity : ClassIDs.Defined.StepperMotorSpeedQuantity));

            // The manager's mode and label match the option, and power is set to "1".
            m.setPropertyValue("mode", QuantityOption == QuantityOptions.Rotation_Displacement ? "disp" : "speed");
            m.setPropertyValue("label", QuantityOption == QuantityOptions.Rotation_Displacement ? "Displacement" : "Speed");
            m.setPropertyValue("power", "1");

            // Input 0 of the motor quantity becomes the slider's quantity, and the two quantities
            // then share one unit collection object.
            q.setDependency(0, Slider.TargetQuantity);
            q.IsEnabled = true;
            q.Unit = Slider.TargetQuantity.Unit;

            if (QuantityOption == QuantityOptions.Rotation_Displacement)
            {
                // For displacement the speed quantity is enabled as well, with input 0 fixed to
                // the constant 6.283185 instead of a slider.
                LoggerTerminalQuantity qq = MotorController.Quantities.Find(q => q.ClassID.ID == ClassIDs.Defined.StepperMotorSpeedQuantity);
                qq.setDependency(0, 6.283185f);
                qq.IsEnabled = true;
            }

            // Registers this configuration's full name as a usage of the motor.
            MotorController.TryGetManager().Usages.Add(GetCompleteConfiguredName());

            return q;
        }

        public override void NotifyStepRemoved()
        {
            // Removal is done with the same computed name, so the name parts must not change
            // between registration and removal for the entry to match.
            MotorController.TryGetManager().Usages.Remove(GetCompleteConfiguredName());
        }

        public override string GetConfiguredNamePart()
        {
            // For example, "Control: Horizontal".
            return "Control: " + sliderType.ToString();
        }
    }
}
