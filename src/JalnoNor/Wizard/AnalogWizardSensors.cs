/*
 * These wizard steps turn a physical input of a PhysLogger device into a configured measured
 * quantity. RawADCInputConfigurationStep handles a plain voltage. It reads the ADC input's range
 * list from the hardware on a worker thread, lets the user pick a channel and a range, and then
 * writes the range onto the channel quantity. The rotary encoder path is a chain of four
 * Rotation_EncoderConfigurationStep subclasses covering channel, measured quantity, unit and slit
 * count, where each constructor creates the next step and passes itself as that step's previous
 * one. Values the user chose are read backward through DefaultPreviousStep, while hardware setup,
 * removal and completion are forwarded ahead to the slit-count step, which builds a counter,
 * scaling, low-pass and optional differentiator pipeline. Both paths record their configured name
 * in the channel's Usages, so picking a channel that is already in use raises a warning.
 */
using JalnoNor.Controls;
using JalnoNor.Controls.Quantity;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Wizard;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using static JalnoNor.PhysLoggerMath.Quantity.UnitCollection;

namespace JalnoNor.Wizard
{
    public class RawADCInputConfigurationStep : WizardQuantityConfigurationStep
    {
        /// <summary>
        /// Range labels read from the hardware's ADC input, kept in the hardware's index order; the
        /// list index is what ConfigureHardware_Core writes back as the "sr" property.
        /// </summary>
        List<string> rangeOptions = new List<string>();
        DXControl rangeL;
        DXControl SelectedLabel;
        DXSelectionListBox rangeSelector;
        AnalogInputChannelSelector analogChannelSelector;
        /// <summary>
        /// Index into rangeOptions of the chosen range; -1 means no range has been picked yet,
        /// which GetNextStep refuses.
        /// </summary>
        int selectedRange = -1;
        public override string BackText => "Cancel";
        public override string NextText => "Setup";
        public RawADCInputConfigurationStep(SharedResources themedResources, string name, PhysLoggerHW HW) : base(themedResources, name, HW, QuantityOptions.Voltage)
        {
        }
        protected override void StepLoaded()
        {
            // The busy box is shown before the thread starts and is closed from that thread once
            // the range list has been read, so the step shows the busy box until the ranges are
            // known.
            var waitBox = Forms.DXMessageBox.Build(SharedResources, Forms.DXMessageBox.Preset.Busy, "Please wait while PhysLogger sets up a couple of things", false).ShowDialog(true);
            new System.Threading.Thread(() =>
            {
                // The hardware is queried off the calling thread, and the controls are built
                // afterwards on the same worker thread, so rangeOptions is complete before
                // BeginControls lists it.
                HW.begin(false);
                // List.Find picks the first quantity whose class ID is ADCInput; its "spr"
                // property gives the number of ranges and "rs0", "rs1" and so on give their
                // labels. Int32.Parse throws if "spr" is not integer text.
                var adcInput = HW.quantities.Qs.ToList().Find(q => (ClassIDs.Defined)q.ClassID == ClassIDs.Defined.ADCInput);
                int SPR = Int32.Parse(adcInput.getPropertyValue("spr"));
                for (int i = 0; i < SPR; i++)
                    rangeOptions.Add(adcInput.getPropertyValue("rs" + i.ToString()));
                waitBox.CloseDialog();

                BeginControls();
            }).Start();

        }

        private void BeginControls()
        {
            Name = "Select an Input channel";
            // Width - 300 places the channel selector 300 units in from the step's right edge at
            // the top, while the left column holds the label, the range title and the range list.
            analogChannelSelector = new AnalogInputChannelSelector(SharedResources, Width - 300, 0, HW);


            SelectedLabel = new RectangularPatch("selected", SharedResources, new VisualState()
            {
                Height = 40,
                Width = 200,
                Text = new DXString(SharedResources, "", 10)
                {
                    Text = "Select a channel",
                    DXFont = SharedResources.GetSharedFont(26)
                }
            });

            rangeL = new RectangularPatch("range label", SharedResources, new VisualState()
            {
                Top = SelectedLabel.Bottom + 50,
                Width = SelectedLabel.Width,
                Height = 30,
                Text = new DXString(SharedResources, "", 10)
                {
                    Text = "Input Range",
                    DXFont = SharedResources.GetSharedFont(18)
                }
            });

            rangeSelector = new DXSelectionListBox("range selector", SharedResources, 0, rangeL.Bottom + 5, rangeL.Width, 100, 24, true);

            for (int i = 0; i < rangeOptions.Count; i++)
            {
                var lb = rangeSelector.AddItem(rangeOptions[i], null, false);
                lb.Name = "range option " + i;
                // A for loop shares one variable across all iterations, so each handler needs its
                // own copy of the index; without finalI every handler would see the final value,
                // rangeOptions.Count.
                int finalI = i;
                lb.OnSelectedChanged += (s, e) =>
                {
                    // Only a selection sets the index, so deselecting an item leaves the previous
                    // choice in place.
                    if (lb.Selected)
                        selectedRange = finalI;
                        };
            }

            analogChannelSelector.OnSelectionChanged += (s, e) =>
            {
                // The label shows the selector's Selection text, and GetConfiguredNamePart later
                // reads that label text back, so the configured name follows whatever the label
                // shows.
                SelectedLabel.VisualStates.SetText(analogChannelSelector.Selection);
            };


            AddDXControl(SelectedLabel);
            AddDXControl(rangeL);
            AddDXControl(rangeSelector);
            AddDXControl(analogChannelSelector);

            // Left-aligns the column and spreads the label and list vertically, then moves the
            // range title to sit 10 units above the list. For example, with the list's Top at 300
            // and the title's height of 30, the title's Top becomes 260.
            LeftAllignCentersVertically(100, SelectedLabel, rangeSelector, rangeL);
            DistributeVertically(SelectedLabel, rangeSelector);

            rangeL.VisualStates.SetTop(rangeSelector.Top - rangeL.Height - 10, true);
        }

        public override WizardStep GetNextStep()
        {
            // The checks run in order: channel, then range, then reuse. Returning null keeps the
            // wizard on this step.
            if (analogChannelSelector.SelectedQuantity == null)
            {
                Forms.DXMessageBox.Build(SharedResources, Forms.DXMessageBox.Style.Error)
                    .SetTitle("Can't continue")
                    .SetMessage("Kindly select an input channel first.")
                    .AddButton("OK", Forms.DXMessageBox.ButtonStyle.OK)
                    .ShowDialog();
                return null;
            }
            else if (selectedRange < 0)
            {
                Forms.DXMessageBox.Build(SharedResources, Forms.DXMessageBox.Style.Error)
                    .SetTitle("Can't continue")
                    .SetMessage("Kindly select an range as well. You can change it later if your signal does not fit within this range.")
                    .AddButton("OK", Forms.DXMessageBox.ButtonStyle.OK)
                    .ShowDialog();
                return null;
            }
            else if (analogChannelSelector.SelectedQuantity.Usages.Count > 0)
            {
                Forms.DXMessageBox.Build(SharedResources, Forms.DXMessageBox.Style.Error)
                    .SetTitle("Can't continue")
                    .SetMessage("This input channel is being used some where else. It might conflict with the previous settings:\n" + String.Join("\n", analogChannelSelector.SelectedQuantity.Usages.Select(u => " > " + u.Replace("\n", " "))))
                    .AddButton("Select another channel", Forms.DXMessageBox.ButtonStyle.OK)
                    .AddButton("Use at both places", Forms.DXMessageBox.ButtonStyle.Cancel, () =>
                    {
                        // This callback runs after GetNextStep has already returned null, so it
                        // marks the setup complete and moves the wizard itself through WizardHost.
                        UserSetupComplete = true;
                        WizardHost.GoToStep(DefaultNextStep);
                    })
                    .ShowDialog();
                return null;
            }
            // UserSetupComplete must be set before the name is needed, since GetConfiguredNamePart
            // returns an empty string until then.
            UserSetupComplete = true;
            return DefaultNextStep;
        }

        public override LoggerTerminalQuantity ConfigureHardware_Core()
        {
            // Writes the chosen range index as text to the channel's "sr" property; for example,
            // the third listed range becomes "2".
            analogChannelSelector.SelectedQuantity.setPropertyValue("sr", selectedRange.ToString());
            // NotifyStepRemoved removes this same full name, so the name parts must not change
            // between the two calls or the removal will not match.
            analogChannelSelector.SelectedQuantity.Usages.Add(GetCompleteConfiguredName());
            analogChannelSelector.SelectedQuantity.Title = MultilingualText.Parse(SharedResources, "Voltage");
            analogChannelSelector.SelectedQuantity.Unit = UnitCollection.Create(UnitCollection.UnitTypesEnum.V);
            return analogChannelSelector.SelectedQuantity;
        }

        public override void NotifyStepRemoved()
        {
            analogChannelSelector.SelectedQuantity.Usages.Remove(
                GetCompleteConfiguredName()
            );
        }

        public override string GetConfiguredNamePart()
        {
            // Joins the label text and the chosen range label with CRLF; the result is empty until
            // the setup is complete.
            if (UserSetupComplete)
            return
                 SelectedLabel.VisualStates.CurrentVisualState.Text.Text + 
                "\r\n" + 
                 rangeOptions[selectedRange];
            else
                return "";
        }
    }

    public class Rotation_EncoderConfigurationStep : Rotation_SensorConfigurationStep
    {
        public Rotation_EncoderConfigurationStep(
            SharedResources themedResources,
            string name,
            PhysLoggerHW HW,
            QuantityOptions option,
            WizardStep sender,
            WizardStep measureMenu
            ) : base(themedResources, name, HW, option, sender, measureMenu)
        {
            // The sender becomes the previous step, so the property reads below can walk back
            // along the chain.
            DefaultPreviousStep = sender;
        }
        /// <summary>
        /// Reads and writes pass to the previous step until they reach a step that overrides the
        /// property: SelectedChannel lives in the channel step, while QuantityToMeasure and Unit
        /// live in their own steps. Unless this step overrides the property, the previous step must
        /// be a Rotation_EncoderConfigurationStep, or the cast throws InvalidCastException.
        /// </summary>
        public virtual LoggerTerminalQuantity SelectedChannel
        {
            get => ((Rotation_EncoderConfigurationStep)DefaultPreviousStep).SelectedChannel;
            set => ((Rotation_EncoderConfigurationStep)DefaultPreviousStep).SelectedChannel = value;
        }
        public virtual RotaryEncoder_QuantityToMeasure_ConfigurationStep.QuantityToMeasureEnum QuantityToMeasure
        {
            get => ((Rotation_EncoderConfigurationStep)DefaultPreviousStep).QuantityToMeasure;
            set => ((Rotation_EncoderConfigurationStep)DefaultPreviousStep).QuantityToMeasure = value;
        }
        public virtual RotaryEncoder_QuantityToMeasure_ConfigurationStep.UnitEnum Unit
        {
            get => ((Rotation_EncoderConfigurationStep)DefaultPreviousStep).Unit;
            set => ((Rotation_EncoderConfigurationStep)DefaultPreviousStep).Unit = value;
        }
        /// <summary>
        /// Every step in the encoder chain reports this same base type.
        /// </summary>
        public override System.Type CommonStepsGroupType => typeof(Rotation_EncoderConfigurationStep);

        /// <summary>
        /// Forwarded along DefaultNextStep until RotaryEncoder_NoOfSlots_ConfigurationStep, which
        /// overrides these members; that step's next step is the measure menu, so the forwarding
        /// stops there.
        /// </summary>
        public override LoggerTerminalQuantity ConfigureHardware_Core()
            => ((Rotation_EncoderConfigurationStep)DefaultNextStep).ConfigureHardware_Core();

        public override void NotifyStepRemoved()
            => ((Rotation_EncoderConfigurationStep)DefaultNextStep).NotifyStepRemoved();

        /// <summary>
        /// An earlier encoder step counts as complete when the step after it does, which in the end
        /// is the slit-count step's own flag.
        /// </summary>
        public override bool UserSetupComplete => ((WizardQuantityConfigurationStep)DefaultNextStep).UserSetupComplete;
    }

    public class RotaryEncoder_ChannelSelection_ConfigurationStep : Rotation_EncoderConfigurationStep
    {
        AnalogInputChannelSelector analogChannelSelector;
        DXControl SelectedLabel;
        public override string BackText => "Cancel";
        public override string NextText => "Next";

        /// <summary>
        /// Overriding the getter ends the backward walk, so the SelectedChannel of every later step
        /// arrives here.
        /// </summary>
        public override LoggerTerminalQuantity SelectedChannel => analogChannelSelector.SelectedQuantity;
        public RotaryEncoder_ChannelSelection_ConfigurationStep(SharedResources themedResources, PhysLoggerHW HW, WizardStep sender, WizardStep measureMenu) : base(themedResources, "Where is the PhysGate connected?", HW, QuantityOptions.RotaryEncoder, sender, measureMenu)
        {
            // Building the next step here and passing this as its previous step links the chain at
            // construction time.
            DefaultNextStep = new RotaryEncoder_QuantityToMeasure_ConfigurationStep(SharedResources, HW, this, measureMenu);
        }

        protected override void StepLoaded()
        {
            SelectedLabel = new RectangularPatch("selected", SharedResources, new VisualState()
            {
                Height = 40,
                Width = Width - 350,
                Text = new DXString(SharedResources, "", 10)
                {
                    Text = "Select a channel",
                    DXFont = SharedResources.GetSharedFont(26)
                }
            });

            analogChannelSelector = new AnalogInputChannelSelector(SharedResources, 0, 0, HW);

            analogChannelSelector.OnSelectionChanged += (s, e) =>
            {
                SelectedLabel.VisualStates.SetText(analogChannelSelector.Selection);
            };

            analogChannelSelector.OnSelectionChanged += (s, e) =>
            {
                SelectedLabel.VisualStates.SetText(analogChannelSelector.Selection);
            };
            AddDXControl(SelectedLabel);
            AddDXControl(analogChannelSelector);

            DistributeHorizontally(SelectedLabel, analogChannelSelector);
            CenterAllignCentersVertically(SelectedLabel, analogChannelSelector);
        }

        public override WizardStep GetNextStep()
        {
            // As in the voltage step, returning null keeps the wizard here, and the reuse dialog's
            // second button navigates directly.
            if (analogChannelSelector.SelectedQuantity == null)
            {
                Forms.DXMessageBox.Build(SharedResources, Forms.DXMessageBox.Style.Error)
                    .SetTitle("Can't continue")
                    .SetMessage("Kindly select the channel where you have or will connect the sensor.")
                    .AddButton("OK", Forms.DXMessageBox.ButtonStyle.OK)
                    .ShowDialog();
                return null;
            }
            else if (analogChannelSelector.SelectedQuantity.Usages.Count > 0)
            {
                Forms.DXMessageBox.Build(SharedResources, Forms.DXMessageBox.Style.Error)
                    .SetTitle("Can't continue")
                    .SetMessage("This input channel is being used some where else. It might conflict with the previous settings:\n" + String.Join("\n", analogChannelSelector.SelectedQuantity.Usages.Select(u => " > " + u.Replace("\n", " "))))
                    .AddButton("Select another channel", Forms.DXMessageBox.ButtonStyle.OK)
                    .AddButton("Use at both places", Forms.DXMessageBox.ButtonStyle.Cancel, () =>
                    {
                        // No completion flag is set here, because UserSetupComplete for this step
                        // is read from the slit-count step's flag through the forwarding chain.
                        WizardHost.GoToStep(DefaultNextStep);
                    })
                    .ShowDialog();
                return null;
            }
            return DefaultNextStep;
        }

        public override string GetConfiguredNamePart()
        {
            // Until a channel is chosen the label still reads "Select a channel", and that text
            // then appears in the name.
            return "Rotary Encoder\r\n" + SelectedLabel.VisualStates.CurrentVisualState.Text.Text;
        }
    }

    public class RotaryEncoder_QuantityToMeasure_ConfigurationStep : Rotation_EncoderConfigurationStep
    {
        DXSelectionListBox QuantityToMeasureSelector;
        public override string NextText => "Next";

        public enum QuantityToMeasureEnum { Displacement, Velocity, None }
        /// <summary>
        /// Pulses and None are never offered by the units step; None marks that no choice has been
        /// made.
        /// </summary>
        public enum UnitEnum
        {
            Degree,
            Radian,
            Revolution,
            Pulses,
            None
        }
        /// <summary>
        /// Overrides the chain property, so later steps read the value stored here. It stays None
        /// until StepLoaded sets Displacement.
        /// </summary>
        public override QuantityToMeasureEnum QuantityToMeasure { get; set; } = QuantityToMeasureEnum.None;

        public RotaryEncoder_QuantityToMeasure_ConfigurationStep(SharedResources themedResources, PhysLoggerHW HW, WizardStep sender, WizardStep measureMenu) : base(themedResources, "I want to measure", HW, QuantityOptions.RotaryEncoder, sender, measureMenu)
        {
            DefaultNextStep = new RotaryEncoder_Units_ConfigurationStep(themedResources, HW, this, measureMenu);
        }

        protected override void StepLoaded()
        {
            QuantityToMeasureSelector = new DXSelectionListBox("disp or velcoty", SharedResources, 0, 0, 400, 100, 24, true);
            DXListBoxItem li1 = QuantityToMeasureSelector.AddItem("Angular Displacemnt", null, true);
            DXListBoxItem li2 = QuantityToMeasureSelector.AddItem("Angular Velocity", null, false);

            // ValueChanged is a local function and can be used before its declaration; if neither
            // item is selected it leaves the value unchanged.
            li1.OnSelectedChanged += (s, e) => ValueChanged();
            li2.OnSelectedChanged += (s, e) => ValueChanged();

            void ValueChanged()
            {
                if (li1.Selected)
                    QuantityToMeasure = QuantityToMeasureEnum.Displacement;
                else if (li2.Selected)
                    QuantityToMeasure = QuantityToMeasureEnum.Velocity;

            }

            // Set directly so the property matches the first item, which is added with true,
            // without waiting for a selection event; as a result, the None check in GetNextStep
            // only trips if the step was never loaded.
            QuantityToMeasure = QuantityToMeasureEnum.Displacement;

            AddDXControl(QuantityToMeasureSelector);
            CenterAllignCentersHorizontally(QuantityToMeasureSelector);
            DistributeHorizontally(QuantityToMeasureSelector);
        }

        public override WizardStep GetNextStep()
        {
            if (QuantityToMeasure == QuantityToMeasureEnum.None)
            {
                Forms.DXMessageBox.Build(SharedResources, Forms.DXMessageBox.Style.Error)
                    .SetTitle("Can't continue")
                    .SetMessage("Kindly select a quantity to measure.")
                    .AddButton("OK", Forms.DXMessageBox.ButtonStyle.OK)
                    .ShowDialog();
                return null;
            }
            return DefaultNextStep;
        }

        public override string GetConfiguredNamePart()
        {
            // Produces "Angular Displacement" or "Angular Velocity" from the enum name, and
            // "Angular None" if the step was never loaded.
            return "Angular " + QuantityToMeasure.ToString();
        }
    }

    public class RotaryEncoder_Units_ConfigurationStep : Rotation_EncoderConfigurationStep
    {
        DXSelectionListBox unitSelection;
        public override string NextText => "Next";
        /// <summary>
        /// Stored here; the slit-count step reads it through its previous step to choose the unit
        /// label.
        /// </summary>
        public override RotaryEncoder_QuantityToMeasure_ConfigurationStep.UnitEnum Unit { get; set; } = RotaryEncoder_QuantityToMeasure_ConfigurationStep.UnitEnum.None;

        public RotaryEncoder_Units_ConfigurationStep(SharedResources themedResources, PhysLoggerHW HW, WizardStep sender, WizardStep measureMenu) : base(themedResources, "I prefer top measure angle in", HW, QuantityOptions.RotaryEncoder, sender, measureMenu)
        {
            DefaultNextStep = new RotaryEncoder_NoOfSlots_ConfigurationStep(themedResources, HW, this, measureMenu);
        }

        protected override void StepLoaded()
        {
            unitSelection = new DXSelectionListBox("units", SharedResources, 0, 0, 400, 100, 24, true);
            DXListBoxItem uli1 = unitSelection.AddItem("Degree", null, true);
            DXListBoxItem uli2 = unitSelection.AddItem("Radian", null, false);
            DXListBoxItem uli3 = unitSelection.AddItem("Revolution", null, false);

            // Degree matches the first item, which is added with true.
            Unit = RotaryEncoder_QuantityToMeasure_ConfigurationStep.UnitEnum.Degree;

            uli1.OnSelectedChanged += (s, e) => ValueChanged();
            uli2.OnSelectedChanged += (s, e) => ValueChanged();
            uli3.OnSelectedChanged += (s, e) => ValueChanged();

            // Pulses is never chosen here; if no item is selected, Unit is left unchanged.
            void ValueChanged()
            {
                if (uli1.Selected)
                    Unit = RotaryEncoder_QuantityToMeasure_ConfigurationStep.UnitEnum.Degree;
                else if (uli2.Selected)
                    Unit = RotaryEncoder_QuantityToMeasure_ConfigurationStep.UnitEnum.Radian;
                else if (uli3.Selected)
                    Unit = RotaryEncoder_QuantityToMeasure_ConfigurationStep.UnitEnum.Revolution;
            }

            AddDXControl(unitSelection);
            CenterAllignCentersHorizontally(unitSelection);
            DistributeHorizontally(unitSelection);
        }

        public override WizardStep GetNextStep()
        {
            if (Unit == RotaryEncoder_QuantityToMeasure_ConfigurationStep.UnitEnum.None)
            {
                Forms.DXMessageBox.Build(SharedResources, Forms.DXMessageBox.Style.Error)
                    .SetTitle("Can't continue")
                    .SetMessage("Kindly select a unit for angle measurement")
                    .AddButton("OK", Forms.DXMessageBox.ButtonStyle.OK)
                    .ShowDialog();
                return null;
            }
            return DefaultNextStep;
        }

        public override string GetConfiguredNamePart()
        {
            // Produces text such as "Angular Unit: Radian".
            return "Angular Unit: " + Unit.ToString();
        }
    }

    public class RotaryEncoder_NoOfSlots_ConfigurationStep : Rotation_EncoderConfigurationStep
    {
        DXNumericUpdown NoOfSlots;
        public override string NextText => "Next";

        /// <summary>
        /// A settable flag that replaces the forwarded one; the earlier encoder steps read their
        /// completion from here.
        /// </summary>
        public override bool UserSetupComplete { get; set; } = false;

        /// <summary>
        /// These pipeline stages are kept across calls, so ConfigureHardware_Core creates each of
        /// them at most once per step instance.
        /// </summary>
        LoggerTerminalQuantity edgeCounter, countToRotation, differntiator, filter;

        public RotaryEncoder_NoOfSlots_ConfigurationStep(SharedResources themedResources, PhysLoggerHW HW, WizardStep sender, WizardStep measureMenu) : base(themedResources, "The encoder is divided in", HW, QuantityOptions.RotaryEncoder, sender, measureMenu)
        {
            DefaultNextStep = measureMenu;
        }

        protected override void StepLoaded()
        {
            BeginControls();
        }

        void BeginControls()
        {
            NoOfSlots = new DXNumericUpdown("no of slots", SharedResources, new VisualState()
            {
                Width = 200,
                Height = 100,
                Text = new DXString(SharedResources, "", 10)
                {
                    DXFont = SharedResources.GetSharedFont(60),
                    Color = System.Drawing.Color.Black,
                    Text = "0"
                }
            })
            {
                // Bounds the slit count between 1 and 400; the count is used as a divisor in
                // ConfigureHardware_Core.
                Minimum = 1,
                Maximum = 400,
                Format = "F0",
                Suffix = " Slits",
            };



            AddDXControl(NoOfSlots);
            DistributeVertically(NoOfSlots);
            DistributeHorizontally(NoOfSlots);
        }

        public override WizardStep GetNextStep()
        {
            // There is no validation: pressing Next on this step marks the whole encoder setup
            // complete.
            UserSetupComplete = true;
            return DefaultNextStep;
        }

        public override LoggerTerminalQuantity ConfigureHardware_Core()
        {
            // (1) Edge counter
            if (edgeCounter == null)
            {
                
                // The first stage is a frequency counter fed by the chosen channel as dependency
                // 0, with the channel read back through the chain.
                edgeCounter = HW.MakeNewQuantity((ClassIDs)ClassIDs.Defined.FrequencyCounter, true);
                edgeCounter.Visual = QuantityVisualGenerator.Null;
                edgeCounter.setDependency(0, SelectedChannel);
                edgeCounter.Visual = QuantityVisualGenerator.Null;
            }

            // (2) Number of pulses to angular displacement
            if (countToRotation == null)
            {
                // The second stage scales the counter output linearly. Its dependency 1 is the
                // factor 1 divided by the slit count, times π, cast to float only after the whole
                // product is computed.
                countToRotation = HW.MakeNewQuantity((ClassIDs)ClassIDs.Defined.CombineLinear, true);
                countToRotation.Visual = QuantityVisualGenerator.Null;
                countToRotation.setDependency(0, edgeCounter);
                countToRotation.setDependency(1, (float)(1/NoOfSlots.Value*Math.PI));
                 
                // Created in the same guarded block as countToRotation, so both exist or neither
                // does; the unit chosen at the first call stays even if it is changed later.
                filter = HW.MakeNewQuantity((ClassIDs)ClassIDs.Defined.ButterworthLowpass, true);

                filter.Title = MultilingualText.Parse(SharedResources, "Angular Displacement");
                filter.Symbol = "Θ";
                string unitString = "°";

                // Degree, and any other value, keeps the degree sign.
                if (Unit == RotaryEncoder_QuantityToMeasure_ConfigurationStep.UnitEnum.Radian)
                    unitString = "rad";
                else if (Unit == RotaryEncoder_QuantityToMeasure_ConfigurationStep.UnitEnum.Revolution)
                    unitString = "rev";

                filter.Unit = UnitCollection.Create(UnitTypesEnum.θ, unitString);
                filter.setDependency(0, countToRotation);
                // Dependency 1 of the low-pass filter is the constant 50.
                filter.setDependency(1, 50f);
                // The visual generator is given all three stages.
                filter.Visual = new Encoder_Angle_VisualGenerator(SharedResources, edgeCounter, countToRotation, filter);
            }

            // (3.1) Rate of change of angle
            if (QuantityToMeasure == RotaryEncoder_QuantityToMeasure_ConfigurationStep.QuantityToMeasureEnum.Velocity)
            {
                if (differntiator == null)
                {
                    differntiator = HW.MakeNewQuantity((ClassIDs)ClassIDs.Defined.DifferentiatorButterworth, true);
                    differntiator.setDependency(0, filter);

                    string unitString = "°/s";

                    if (Unit == RotaryEncoder_QuantityToMeasure_ConfigurationStep.UnitEnum.Radian)
                        unitString = "rad/s";
                    else if (Unit == RotaryEncoder_QuantityToMeasure_ConfigurationStep.UnitEnum.Revolution)
                        unitString = "rev/s";

                    differntiator.Unit = UnitCollection.Create(UnitTypesEnum.dθ_dt, unitString);
                    differntiator.Title = MultilingualText.Parse(SharedResources, "Angular Velocity");
                    differntiator.Symbol = "dΘ/dt";

                    // Only the differentiator shows a visual, so the angle filter's visual is
                    // cleared.
                    filter.Visual = QuantityVisualGenerator.Null;
                    differntiator.Visual = new Encoder_AngularVelocity_VisualGenerator(SharedResources, edgeCounter, countToRotation, filter, differntiator);
                }
            }

            // Recorded under the same name that NotifyStepRemoved removes; each call adds one more
            // entry.
            SelectedChannel.Usages.Add(GetCompleteConfiguredName());

            // Displacement returns the filtered angle, and any other value returns the
            // differentiator field.
            return QuantityToMeasure == RotaryEncoder_QuantityToMeasure_ConfigurationStep.QuantityToMeasureEnum.Displacement ? filter : differntiator;
        }

        public override void NotifyStepRemoved()
        {
            SelectedChannel.Usages.Remove(
                 GetCompleteConfiguredName()
             );
        }

        public override string GetConfiguredNamePart()
        {
            // For example, a count of 20 gives "20 slits"; the digits follow the ToString of
            // Value's type.
            return NoOfSlots.Value.ToString() + " slits";
        }
    }
}
