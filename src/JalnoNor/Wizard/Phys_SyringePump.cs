/*
 * Builds a chain of wizard steps that set up a syringe pump on the logger hardware. Each
 * constructor creates its successor as DefaultNextStep, so building the first step creates the
 * whole chain: tighten plunger, syringe diameter, unit, flow range, default rate, slider
 * orientation, then back to the control menu. The steps share their settings through
 * PhysPumpConfigStep's overridable properties, and the range step reads and writes the default
 * rate held by its successor. The last step's ConfigureHardware_Core turns those settings into a
 * slider quantity that drives PhysPumpQuantity through a divider and a multiplier.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JalnoNor.Controls;
using JalnoNor.Controls.Quantity;
using JalnoNor.Forms;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Widgets;

namespace JalnoNor.Wizard
{
    public class PhysPump_TightenPlunger_ConfigStep : PhysPumpConfigStep
    {
        public override string BackText { get => "Cancel"; }
        public override string NextText { get => "Next"; }

        /// <summary>
        /// The step title, hardware and menu go to the base class, and the next step is created at
        /// once, so the rest of the chain exists as soon as this step does.
        /// </summary>
        public PhysPump_TightenPlunger_ConfigStep(SharedResources themedResources, PhysLoggerHW HW, WizardStep sender, WizardStep controlMenu) : base(themedResources, "Tighten the plunger", HW, sender, controlMenu)
        {
            DefaultNextStep = new PhysPump_SyringeDia_ConfigStep(themedResources, HW, this, controlMenu);
        }

        protected override void StepLoaded()
        {
            // The pump image is the parent patch, and the two arrows added below are positioned
            // relative to it at offsets of 50 either side and 50 up.
            RectangularPatch pump = new RectangularPatch("pump", SharedResources, new VisualState { Image = SharedResources.GetDXImage("SyringePumpTighten") });
            AddDXControl(pump);
            this.DistributeHorizontally(pump);
            this.DistributeVertically(pump);


            RectangularPatch left = new RectangularPatch("left", SharedResources, new VisualState { Image = SharedResources.GetDXImage("SyringePumpMoveLeft"), Left = -50, Top = -50 });
            left.Cursor = System.Windows.Forms.Cursors.Hand;
            var normalvs = left.VisualStates.NormalVisualState.Clone();
            normalvs.Image = SharedResources.GetDXImage("SyringePumpMoveLeftHighlight");
            left.VisualStates.SetupMouseHover(normalvs);
            // The horizontal constraint keeps the left arrow's offset between -100 and 0. A drag
            // of +30 returns 0, -150 returns -100, and -40 stays -40. The vertical constraint
            // always returns 0, so the arrow moves only sideways.
            left.SetupDragging((x, dx, t) =>
            {
                if (dx > 0)
                    return 0;
                else if (dx < -100)
                    return -100;
                else
                    return dx;
            }, (y, dy, t) =>
            {
                return 0;
            }, true);
            // Letting go of the arrow sets the pump value back to 0. The arrow then drives the
            // plunger only while it is being held.
            left.OnMouseUp += (s, e) => PhysPumpQuantity.setValue(0);
            left.OnDragged += (s, e) =>
            {
                // The drag event's X is passed straight to the pump quantity. Left drags give
                // values from -100 to 0 and right drags give values from 0 to 100.
                PhysPumpQuantity.setValue(e.X);
            };
            pump.AddDXControl(left);


            RectangularPatch right = new RectangularPatch("right", SharedResources, new VisualState { Image = SharedResources.GetDXImage("SyringePumpMoveRight"), Left = 50, Top = -50 });
            right.Cursor = System.Windows.Forms.Cursors.Hand;
            normalvs = right.VisualStates.NormalVisualState.Clone();
            normalvs.Image = SharedResources.GetDXImage("SyringePumpMoveRightHighlight");
            right.VisualStates.SetupMouseHover(normalvs);
            // This is the mirror of the left arrow's constraint: negative offsets give 0 and
            // anything above 100 is capped, so +250 becomes 100.
            right.SetupDragging((x, dx, t) =>
            {
                if (dx < 0)
                    return 0;
                else if (dx > 100)
                    return 100;
                else
                    return dx;
            }, (y, dy, t) => 0, true);
            right.OnMouseUp += (s, e) => PhysPumpQuantity.setValue(0);
            right.OnDragged += (s, e) =>
            {
                PhysPumpQuantity.setValue(e.X);
            };
            pump.AddDXControl(right);

        }
    }
    public class PhysPump_SyringeDia_ConfigStep : PhysPumpConfigStep
    {
        /// <summary>
        /// The 3 mm start value equals the control's Minimum, so the value set below is always
        /// inside the limits on the first load.
        /// </summary>
        public override float SyringeDiaMM { get; set; } = 3f;

        DXNumericUpdown NUD;
        public PhysPump_SyringeDia_ConfigStep(SharedResources themedResources, PhysLoggerHW HW, WizardStep sender, WizardStep controlMenu) : base(themedResources, "Internal diameter of the syringe", HW, sender, controlMenu)
        {
            DefaultNextStep = new PhysPump_PreferredUnits_ConfigStep(this.SharedResources, HW, this, controlMenu);
        }

        public override void StepReloaded()
        {
            // The control is rebuilt on every reload, so the previous one is taken off the step
            // before a new one is created and added.
            RemoveDXControl(NUD);
            NUD = new DXNumericUpdown("default", SharedResources, new VisualState { Width = 200, Height = 100, Text = new DXString(SharedResources, "", 10) { DXFont = SharedResources.GetSharedFont(60), Color = System.Drawing.Color.Black, Text = "0" } });
            // The limits are fixed at 3 mm, the starting diameter, and 30 mm.
            NUD.Minimum = 3f;
            NUD.Maximum = 30f;
            NUD.Format = "F2";
            NUD.Suffix = " mm";
            // The value is set after Minimum and Maximum, so SyringeDiaMM is applied against the 3
            // to 30 mm limits.
            NUD.Value = SyringeDiaMM;
            // Each change is stored immediately, so the later steps see the new diameter without
            // waiting for Next.
            NUD.OnValueChanged += (s, e) =>
            {
                SyringeDiaMM = NUD.Value;
            };
            AddDXControl(NUD);
            CenterAllignCentersHorizontally(NUD);
            DistributeHorizontally(NUD);
        }

        public override void NotifyStepRemoved()
        {
            // The removal notice is passed on to the next step, which does the same, so it runs
            // down the whole chain.
            DefaultNextStep.NotifyOnRemoved();
        }
        public override string GetConfiguredNamePart()
        {
            // Adds this step's part of the configured name, for example "Dia: 12.50 mm".
            return $"Dia: {SyringeDiaMM:F2} mm";
        }
    }
    public class PhysPump_PreferredUnits_ConfigStep : PhysPumpConfigStep
    {
        public override UnitCollection.IUnit SelectedUnit { get; set; }
        public override string BackText { get => "Cancel"; }
        public override string NextText { get => "Next"; }

        public PhysPump_PreferredUnits_ConfigStep(SharedResources themedResources, PhysLoggerHW HW, WizardStep sender, WizardStep controlMenu) : base(themedResources, "Select a unit", HW, sender, controlMenu)
        {
            DefaultNextStep = new PhysPump_RangeSelection_ConfigStep(themedResources, HW, this, controlMenu);
        }

        protected override void StepLoaded()
        {
            // The flow-rate collection is recreated with "ml/s" selected each time the step loads.
            // SelectedUnit therefore starts at that unit again, even if another unit was chosen
            // before.
            PhysPumpQuantity.Unit = UnitCollection.Create(UnitCollection.UnitTypesEnum.FlowRate, "ml/s");
            SelectedUnit = PhysPumpQuantity.Unit.Selected;
            DXSelectionListBox list = new DXSelectionListBox("units", SharedResources, 0, 0, 400, 400);
            // Each item's handler captures its own loop variable, so selecting an item stores that
            // unit. The item whose unit equals the collection's selection starts out selected.
            foreach (var unit in PhysPumpQuantity.Unit.Units)
            {
                var item = list.AddItem($"{unit.Name} ({unit.Symbol})", null, unit == PhysPumpQuantity.Unit.Selected, null, RectangularPatch.ContentAllignment.Center_ImageOnLeft);
                item.OnSelected += (s, e) =>
                {
                    SelectedUnit = unit;
                };
            }
            AddDXControl(list);
            this.DistributeHorizontally(list);
            this.DistributeVertically(list);
        }
        public override string GetConfiguredNamePart()
        {
            return $"Unit: {SelectedUnit.Symbol}";
        }
    }
    public class PhysPump_RangeSelection_ConfigStep : PhysPumpConfigStep
    {
        public override float SelectedRangeMax { get; set; }
        public override float SelectedRangeMin { get; set; }

        /// <summary>
        /// The default rate is kept only in the next step's property, and this step reads and
        /// writes it there. The cast requires DefaultNextStep to remain a
        /// PhysPump_DefaultValue_ConfigStep.
        /// </summary>
        public override float SelectedDefaultOutput { get => ((PhysPump_DefaultValue_ConfigStep)DefaultNextStep).SelectedDefaultOutput; set => ((PhysPump_DefaultValue_ConfigStep)DefaultNextStep).SelectedDefaultOutput = value; }

        DXNumericUpdown minNUD, maxNUD;
        RectangularPatch to;
        /// <summary>
        /// These two fields record the unit and diameter the controls were built for, so a reload
        /// with unchanged settings can keep the user's range.
        /// </summary>
        UnitCollection.IUnit builtUnit;
        float builtDiaMM;
        public PhysPump_RangeSelection_ConfigStep(SharedResources themedResources, PhysLoggerHW HW, WizardStep sender, WizardStep controlMenu) : base(themedResources, "Ouput flow Range", HW, sender, controlMenu)
        {
            DefaultNextStep = new PhysPump_DefaultValue_ConfigStep(this.SharedResources, HW, this, controlMenu);
        }

        public override void StepReloaded()
        {
            PhysPumpQuantity.setPropertyValue("message", "under config...");
            // Rebuilt only when the unit or diameter changed since it was built; a range set stays.
            if (minNUD != null && builtUnit == SelectedUnit && builtDiaMM == SyringeDiaMM) return;
            builtUnit = SelectedUnit;
            builtDiaMM = SyringeDiaMM;
            RemoveDXControls(to, minNUD, maxNUD);
            // The factor π·d²/4 gives the bore area in mm², and dividing by 1,000,000 gives m².
            // With d = 10 mm the factor is 7.854e-5, so the limit is maxVinSI × 7.854e-5 before
            // SelectedUnit.TF converts it into the chosen unit.
            float maxvinmlps = (float)(maxVinSI * Math.PI * SyringeDiaMM * SyringeDiaMM / 4 / 1000000);
            float maxvin = SelectedUnit.TF(maxvinmlps);
            float minvinmlps = (float)(minVinSI * Math.PI * SyringeDiaMM * SyringeDiaMM / 4 / 1000000);
            float minvin = SelectedUnit.TF(minvinmlps);
            // The range is reset to the full possible span whenever the controls are rebuilt.
            SelectedRangeMax = maxvin;
            SelectedRangeMin = minvin;

            to = new RectangularPatch("to", SharedResources, new VisualState { Width = 50, Text = new DXString(SharedResources, "", 10) { DXFont = SharedResources.GetSharedFont(60), Color = System.Drawing.Color.Black, Text = "to" } });
            minNUD = new DXNumericUpdown("min", SharedResources, new VisualState { Width = 200, Height = 100, Text = new DXString(SharedResources, "", 10) { DXFont = SharedResources.GetSharedFont(60), Color = System.Drawing.Color.Black, Text = SelectedRangeMin.ToString("F2") } });
            // Both controls get the same minimum and maximum, so either one can be set anywhere in
            // the span. GetNextStep handles the case where the two values end up reversed.
            minNUD.Minimum = SelectedRangeMin;
            minNUD.Maximum = SelectedRangeMax;
            minNUD.Format = "F2";
            minNUD.Suffix = " " + SelectedUnit.Symbol;
            minNUD.Value = SelectedRangeMin;
            maxNUD = new DXNumericUpdown("max", SharedResources, new VisualState { Width = 200, Height = 100, Text = new DXString(SharedResources, "", 10) { DXFont = SharedResources.GetSharedFont(60), Color = System.Drawing.Color.Black, Text = SelectedRangeMax.ToString("F2") } });
            maxNUD.Minimum = SelectedRangeMin;
            maxNUD.Maximum = SelectedRangeMax;
            maxNUD.Format = "F2";
            maxNUD.Suffix = " " + SelectedUnit.Symbol;
            maxNUD.Value = SelectedRangeMax;

            AddDXControl(to);
            AddDXControl(minNUD);
            AddDXControl(maxNUD);
            CenterAllignCentersHorizontally(minNUD, to, maxNUD);
            DistributeHorizontally(minNUD, to, maxNUD);
        }

        public override WizardStep GetNextStep()
        {
            // The range is read from the controls only when the user moves on. Changes made before
            // that are not stored in the properties.
            SelectedRangeMin = minNUD.Value;
            SelectedRangeMax = maxNUD.Value;
            // Values given in reverse order are swapped. Min 5 and max 2 become min 2 and max 5.
            if (SelectedRangeMax < SelectedRangeMin) { SelectedRangeMax = minNUD.Value; SelectedRangeMin = maxNUD.Value; }
            // The default rate is clamped into the new range. With a range of [2, 5], a default of
            // 7 becomes 5 and a default of 1 becomes 2.
            if (SelectedDefaultOutput < SelectedRangeMin) SelectedDefaultOutput = SelectedRangeMin;
            if (SelectedDefaultOutput > SelectedRangeMax) SelectedDefaultOutput = SelectedRangeMax;
            return DefaultNextStep;
        }
        public override void NotifyStepRemoved()
        {
            DefaultNextStep.NotifyOnRemoved();
        }
        public override string GetConfiguredNamePart()
        {
            // The unit symbol comes from the pump quantity's selected unit, not from SelectedUnit.
            return $"Flow Range: [{SelectedRangeMin:F2},{SelectedRangeMax:F2}] {PhysPumpQuantity.Unit.Selected.Symbol}";
        }
    }
    public class PhysPump_DefaultValue_ConfigStep : PhysPumpConfigStep
    {
        public override float SelectedDefaultOutput { get; set; }

        DXNumericUpdown NUD;
        public PhysPump_DefaultValue_ConfigStep(SharedResources themedResources, PhysLoggerHW HW, WizardStep sender, WizardStep controlMenu) : base(themedResources, "Default Output Value", HW, sender, controlMenu)
        {
            DefaultNextStep = new PhysPump_SliderConfig_ConfigStep(this.SharedResources, HW, this, controlMenu);
        }

        public override void StepReloaded()
        {
            // Each reload resets the default to the midpoint of the range. With min 2 and max 6 it
            // becomes 4, which replaces any value set before.
            SelectedDefaultOutput = (SelectedRangeMax + SelectedRangeMin) / 2;
            RemoveDXControl(NUD);
            NUD = new DXNumericUpdown("default", SharedResources, new VisualState { Width = 200, Height = 100, Text = new DXString(SharedResources, "", 10) { DXFont = SharedResources.GetSharedFont(60), Color = System.Drawing.Color.Black, Text = "0" } });
            NUD.Minimum = SelectedRangeMin;
            NUD.Maximum = SelectedRangeMax;
            NUD.Format = "F2";
            NUD.Suffix = " " + SelectedUnit.Symbol;
            // The limits are set before the value, so the midpoint always lies inside them.
            NUD.Value = SelectedDefaultOutput;
            NUD.OnValueChanged += (s, e) =>
            {
                SelectedDefaultOutput = NUD.Value;
            };
            AddDXControl(NUD);
            CenterAllignCentersHorizontally(NUD);
            DistributeHorizontally(NUD);
        }
        public override WizardStep GetNextStep()
        {
            // The control's final value is read again here as well as on each change, so leaving
            // the step always stores what is shown.
            SelectedDefaultOutput = NUD.Value;
            return DefaultNextStep;
        }
        public override void NotifyStepRemoved()
        {
            DefaultNextStep.NotifyOnRemoved();
        }
        public override string GetConfiguredNamePart()
        {
            return $"Starting Rate: {SelectedDefaultOutput:F2}";
        }
    }
    public class PhysPump_SliderConfig_ConfigStep : PhysPumpConfigStep
    {
        public override UserControlledSlider Slider { get; set; }
        enum sliderTypeEnum
        {
            Vertical,
            Horizontal,
            None
        }
        /// <summary>
        /// The orientation stays None until one of the previews is clicked. Both UserSetupComplete
        /// and GetNextStep check it.
        /// </summary>
        sliderTypeEnum sliderType = sliderTypeEnum.None;
        RectangularPatch horizontal;
        RectangularPatch vertical;
        public PhysPump_SliderConfig_ConfigStep(SharedResources themedResources, PhysLoggerHW HW, WizardStep sender, WizardStep controlMenu) : base(themedResources, "Control Slider Orientation", HW, sender, controlMenu)
        {
            // This is the last step, and it leads back to the control menu instead of creating
            // another step.
            DefaultNextStep = controlMenu;
        }

        public override bool UserSetupComplete { get => sliderType != sliderTypeEnum.None; }

        public override void StepReloaded()
        {
            DXImage i1 = SharedResources.GetDXImage("horizontal_slider_preview");
            DXImage i2 = SharedResources.GetDXImage("vertical_slider_preview");
            horizontal = new RectangularPatch("horizontal", SharedResources, new VisualState { Width = i1.Width + 100, Height = i1.Height + 100, FaceColor = System.Drawing.Color.White, Radius = 10, Image = i1, BorderColor = System.Drawing.Color.Black });
            horizontal.VisualStates.SetupMouseHover(VisualPresets.Levitate);
            vertical = new RectangularPatch("vertical", SharedResources, new VisualState { Width = i2.Width + 100, Height = i2.Height + 100, FaceColor = System.Drawing.Color.White, Radius = 10, Image = i2, BorderColor = System.Drawing.Color.Black });
            horizontal.VisualStates.SetupMouseHover(VisualPresets.Levitate);
            // A click records the orientation and gives the chosen preview a border thickness of 1
            // and the other a thickness of 0. Both are animated into their new normal state, so
            // only one preview looks selected.
            horizontal.OnClick += (s, e) =>
            {
                sliderType = sliderTypeEnum.Horizontal;
                horizontal.VisualStates.NormalVisualState.BorderThickness = 1f;
                horizontal.VisualStates.AnimateInto(horizontal.VisualStates.NormalVisualState, VisualState.MixType.Linear, 300);
                vertical.VisualStates.NormalVisualState.BorderThickness = 0f;
                vertical.VisualStates.AnimateInto(vertical.VisualStates.NormalVisualState, VisualState.MixType.Linear, 300);
            };
            vertical.VisualStates.SetupMouseHover(VisualPresets.Levitate);
            vertical.OnClick += (s, e) =>
            {
                sliderType = sliderTypeEnum.Vertical;
                vertical.VisualStates.NormalVisualState.BorderThickness = 1f;
                vertical.VisualStates.AnimateInto(vertical.VisualStates.NormalVisualState, VisualState.MixType.Linear, 300);
                horizontal.VisualStates.NormalVisualState.BorderThickness = 0f;
                horizontal.VisualStates.AnimateInto(horizontal.VisualStates.NormalVisualState, VisualState.MixType.Linear, 300);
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
                // Without an orientation, an error dialog is shown and null is returned in place
                // of a next step.
                DXMessageBox.Build(SharedResources, DXMessageBox.Style.Error).SetTitle("Can't continue").SetMessage("Kindly select an orientation of the control slider").AddButton("OK", DXMessageBox.ButtonStyle.OK, true).ShowDialog(800);
                return null;
            }
            return DefaultNextStep;
        }
        public override LoggerTerminalQuantity ConfigureHardware_Core()
        {
            // Any value other than Horizontal, including None, builds a vertical slider.
            if (sliderType == sliderTypeEnum.Horizontal)
                Slider = new HorizontalSlider("phys pump controller", SharedResources, HW, 0, 0, 400, 100);
            else
                Slider = new VerticalSlider("phys pump controller", SharedResources, HW, 0, 0, 100, 400);
            Slider.begin(null);
            // The pump's collection is rebuilt with the user's symbol selected, and the slider
            // gets a clone of it. The two quantities therefore hold separate unit collections, and
            // the slider's value goes to the logger in m³/s through the user's unit.
            PhysPumpQuantity.Unit = UnitCollection.Create(UnitCollection.UnitTypesEnum.FlowRate, SelectedUnit.Symbol);
            Slider.TargetQuantity.Unit = PhysPumpQuantity.Unit.Clone();

            // When the slider's title changes, the new title is copied into the pump's "message"
            // property.
            Slider.TargetQuantity.OnPropertyChanged.Subscribe(null, "title", (PropertyChangeAction a) => { PhysPumpQuantity.setPropertyValue("message", (string)Slider.TargetQuantity.Title); });
            // This holds the unit that the slider's min, max and value are currently expressed in.
            // The handler below uses it to convert those numbers whenever the pump's unit changes.
            var lastPhysPumpUnit = Slider.TargetQuantity.Unit.Selected;
            PhysPumpQuantity.OnPropertyChanged.Subscribe(null, "unit", (PropertyChangeAction a) =>
            {
                Slider.TargetQuantity.Unit.Selected = PhysPumpQuantity.Unit.Selected;
                // Each limit is taken from the old unit through ITF and then into the new unit
                // through TF, and lastPhysPumpUnit is updated afterwards so the next change starts
                // from the new unit.
                Slider.SetMin(Slider.TargetQuantity.Unit.Selected.TF(lastPhysPumpUnit.ITF(Slider.min)));
                Slider.SetMax(Slider.TargetQuantity.Unit.Selected.TF(lastPhysPumpUnit.ITF(Slider.max)));
                Slider.SetValue(Slider.TargetQuantity.Unit.Selected.TF(lastPhysPumpUnit.ITF(Slider.valueToApply)));
                lastPhysPumpUnit = Slider.TargetQuantity.Unit.Selected;
            });

            // This is the same bore area in m² as in the range step. A 20 mm bore gives
            // π·400/4/1e6 ≈ 3.1416e-4.
            float syringeArea_m2 = (float)(Math.PI * SyringeDiaMM * SyringeDiaMM / 4 / 1000.0 / 1000.0);

            //Make new quantities for the Physpump quantity.
            LoggerTerminalQuantity quantity_velocity_in_ms = HW.MakeNewQuantity(ClassIDs.Defined.BinaryDivider, true);
            quantity_velocity_in_ms.Visual = QuantityVisualGenerator.Null;
            // Input 0 is the live slider quantity and input 1 is the fixed area, so the divider
            // follows the slider as it moves.
            quantity_velocity_in_ms.setDependency(0, Slider.TargetQuantity);
            quantity_velocity_in_ms.setDependency(1, syringeArea_m2);

            // The drive signal is the slider quantity divided by the bore area (the plunger's m/s),
            // times 2π × 1000 / 2.7 (the motor's rad/s, the inverse of MotorControllerAngVToLinV).
            // Both intermediate quantities have a Null visual so they stay out of the display.
            LoggerTerminalQuantity quantity_velocity_in_v = HW.MakeNewQuantity(ClassIDs.Defined.BinaryMultiplier, true);
            quantity_velocity_in_v.Visual = QuantityVisualGenerator.Null;
            quantity_velocity_in_v.setDependency(0, quantity_velocity_in_ms);
            quantity_velocity_in_v.setDependency(1, 2327.1057f);

            // The pump output depends only on the multiplier, so the slider drives the hardware
            // through the whole chain.
            PhysPumpQuantity.setDependency(0, quantity_velocity_in_v);
            PhysPumpQuantity.IsEnabled = true;

            // The slider starts at the default rate chosen in the earlier step.
            Slider.TargetQuantity.setValue(SelectedDefaultOutput);
            Slider.TargetQuantity.Title = MultilingualText.Parse(SharedResources, "PhysPump");
            Slider.TargetQuantity.Symbol = "pm";
            Slider.ChangeTitle((string)Slider.TargetQuantity.Title);

            PhysPumpQuantity.Visual = QuantityVisualGenerator.Null;
            // The pump's "min v" and "max v" properties are parsed with the invariant culture, so
            // a decimal point is read the same way on every system locale. float.Parse throws if
            // either string is not a number.
            Slider.TargetQuantity.Visual = new PhysPumpVisualGenerator(SharedResources, PhysPumpQuantity, quantity_velocity_in_v, quantity_velocity_in_ms, float.Parse(PhysPumpQuantity.getPropertyValue("min v"), System.Globalization.CultureInfo.InvariantCulture), float.Parse(PhysPumpQuantity.getPropertyValue("max v"), System.Globalization.CultureInfo.InvariantCulture), Slider);

            // The same complete name is removed again in NotifyStepRemoved, so it must come out
            // identical at both times for the removal to match.
            PhysPumpQuantity.Usages.Add(GetCompleteConfiguredName());
            Slider.TargetQuantity.Usages.Add(GetCompleteConfiguredName());

            // The slider's value and limits are set again after its quantity has been configured,
            // using the chosen default and range.
            Slider.SetValue(SelectedDefaultOutput);
            Slider.SetMin(SelectedRangeMin);
            Slider.SetMax(SelectedRangeMax);

            UserSetupComplete = true;
            // The slider's quantity, not the pump quantity, is returned to the caller as the
            // configured result.
            return Slider.TargetQuantity;
        }

        public override void NotifyStepRemoved()
        {
            // This removes the usage entries added in ConfigureHardware_Core and then tells the
            // slider widget it has been removed.
            PhysPumpQuantity.Usages.Remove(GetCompleteConfiguredName());
            Slider.TargetQuantity.Usages.Remove(GetCompleteConfiguredName());
            Slider.NotifyWidgetRemoved();
        }
        public override string GetConfiguredNamePart()
        {
            // The enum name goes into the configured name, for example "Control: Horizontal".
            return $"Control: {sliderType.ToString()}";
        }
    }

}
