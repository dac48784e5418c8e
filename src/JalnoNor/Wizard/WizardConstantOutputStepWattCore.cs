/*
 * Builds the wizard steps that set up an output channel, either as a constant value driven by an
 * on-screen slider or as a function generator. The PhysWatt constant-output path chains three
 * steps: range, then default value, then slider orientation, then the measure menu. The first two
 * steps keep no values of their own. They forward the range, the default value and the slider to
 * the next step, so all of it ends up stored on the orientation step, while the selected channel
 * is read back through the previous steps. Hardware configuration and the completeness check are
 * forwarded the same way, so the last step creates the slider and wires it to the channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalnoNor.Controls;
using JalnoNor.Forms;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Widgets;

namespace JalnoNor.Wizard
{
    /// <summary>
    /// First step of the PhysWatt constant-output chain: the user picks a minimum and maximum,
    /// which are checked against the limits of channels A and B before moving on.
    /// </summary>
    public class PhysWatt_ConstantOutput_RangeSelection_ConfigStep : OutputVCP_Constant_ConfigStep
    {
        /// <summary>
        /// Rebuilt on every StepLoaded call; GetNextStep reads them, so it depends on the step
        /// having been loaded first.
        /// </summary>
        private DXNumericUpdown minNUD;
        private DXNumericUpdown maxNUD;

        /// <summary>
        /// Forwards to the default-value step, which forwards again to the orientation step, so the
        /// slider is stored in one place for the whole chain.
        /// </summary>
        public override UserControlledQuantityDXControl Slider { get => ((OutputVCP_Constant_ConfigStep)DefaultNextStep).Slider; set => ((OutputVCP_Constant_ConfigStep)DefaultNextStep).Slider = value; }

        /// <summary>
        /// The channel is read backwards through DefaultPreviousStep, so the step before this one
        /// must expose SelectedOutputChannel.
        /// </summary>
        public override LoggerTerminalQuantity SelectedOutputChannel => ((OutputVCP_Constant_ConfigStep)DefaultPreviousStep).SelectedOutputChannel;

        /// <summary>
        /// Range and default value live on the orientation step (initially -10 to 10, default 5),
        /// so what this step writes is what the later steps read.
        /// </summary>
        public override float SelectedRangeMax { get => ((OutputVCP_Constant_ConfigStep)DefaultNextStep).SelectedRangeMax; set => ((OutputVCP_Constant_ConfigStep)DefaultNextStep).SelectedRangeMax = value; }
        public override float SelectedRangeMin { get => ((OutputVCP_Constant_ConfigStep)DefaultNextStep).SelectedRangeMin; set => ((OutputVCP_Constant_ConfigStep)DefaultNextStep).SelectedRangeMin = value; }
        public override float SelectedDefaultOutput { get => ((OutputVCP_Constant_ConfigStep)DefaultNextStep).SelectedDefaultOutput; set => ((OutputVCP_Constant_ConfigStep)DefaultNextStep).SelectedDefaultOutput = value; }

        /// <summary>
        /// Creating this step also creates the rest of the chain, because the constructor builds
        /// the default-value step, which in turn builds the orientation step.
        /// </summary>
        public PhysWatt_ConstantOutput_RangeSelection_ConfigStep(SharedResources themedResources, PhysLoggerHW HW, WizardStep sender, WizardStep measureMenu, LoggerTerminalQuantity PhysWattManager, WizardQuantityConfigurationStep.QuantityOptions PhysWattOutputType) : base(themedResources, "Output Range", HW, sender, measureMenu, PhysWattManager, PhysWattOutputType)
        {
            DefaultNextStep = new PhysWatt_ConstantOutput_DefaultValue_ConfigStep(SharedResources, HW, this, measureMenu, PhysWattManager, PhysWattOutputType);
        }


        /// <summary>
        /// The actual configuration happens in the orientation step; this call passes through the
        /// default-value step to reach it.
        /// </summary>
        public override LoggerTerminalQuantity ConfigureHardware_Core()
        {
            return ((OutputVCP_Constant_ConfigStep)DefaultNextStep).ConfigureHardware_Core();
        }
        /// <summary>
        /// Setup counts as complete only when the end of the chain says so, which is when a slider
        /// orientation has been chosen.
        /// </summary>
        public override bool UserSetupComplete => ((WizardQuantityConfigurationStep)DefaultNextStep).UserSetupComplete;

        protected override void StepLoaded()
        {
            BeginControls();
        }

        /// <summary>
        /// Lays out "[min] to [max]" with two numeric boxes around a text label, using bounds that
        /// depend on what the PhysWatt is set to output.
        /// </summary>
        private void BeginControls()
        {
            // The "to" label is only a RectangularPatch showing text. It sits between the two
            // boxes and is passed to the alignment calls as the middle element.
            var _ = new RectangularPatch("to", SharedResources, new VisualState()
            {
                Width = 50,
                Text = new DXString(SharedResources, "", 10, false)
                {
                    DXFont = SharedResources.GetSharedFont(60, "ARIAL"),
                    Color = System.Drawing.Color.Black,
                    Text = "to"
                }
            });

            // These are the bounds without a PhysWatt, or with one outputting voltage. With a
            // PhysWatt outputting current the boxes allow 0 to 3.5, and with one outputting power
            // they allow 0 to 35.
            float min = -10;
            float max = 20;
            if (PhysWattManager != null)
            {
                if (PhysWattOutputType == WizardQuantityConfigurationStep.QuantityOptions.Current)
                {
                    min = 0;
                    max = 3.5f;
                }
                else if (PhysWattOutputType == WizardQuantityConfigurationStep.QuantityOptions.Power)
                {
                    min = 0;
                    max = 35;
                }
            }

            minNUD = new DXNumericUpdown("min", SharedResources, new VisualState()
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
                // Both boxes share the same Minimum and Maximum, so either box can hold the larger
                // number; GetNextStep sorts them afterwards.
                Minimum = min,
                Maximum = max,
                Format = "F1",
                Suffix = " V"
            };
            // The unit suffix follows the output type. It stays " V" for voltage and for the case
            // without a PhysWatt.
            if (PhysWattOutputType == WizardQuantityConfigurationStep.QuantityOptions.Current)
                minNUD.Suffix = " A";
            else if (PhysWattOutputType == WizardQuantityConfigurationStep.QuantityOptions.Power)
                minNUD.Suffix = " W";
            // The value is taken from the shared storage on the last step, so going back and forth
            // keeps what the user entered before.
            minNUD.Value = SelectedRangeMin;


            maxNUD = new DXNumericUpdown("max", SharedResources, new VisualState()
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
                Minimum = min,
                Maximum = max,
                Format = "F1",
                Suffix = minNUD.Suffix
            };
            maxNUD.Value = SelectedRangeMax;


            AddDXControl(_);
            AddDXControl(minNUD);
            AddDXControl(maxNUD);

            // The three controls are passed in visual order, min, label, max, to both layout
            // calls.
            CenterAllignCentersHorizontally(minNUD, _, maxNUD);
            DistributeHorizontally(minNUD, _, maxNUD);
        }

        /// <summary>
        /// Stores the range, puts it in order, pulls the default value inside it, then runs the
        /// PhysWatt channel checks. A check that fails shows a message and returns null instead of
        /// the next step.
        /// </summary>
        public override WizardStep GetNextStep()
        {
            // Values are written to the shared storage before any check, so a range the checks
            // refuse still stays stored and will show again the next time the boxes are built.
            SelectedRangeMin = minNUD.Value;
            SelectedRangeMax = maxNUD.Value;

            // Swaps the bounds when they were entered in reverse. For example, min 8 and max 2 are
            // first stored as min 8, max 2; the swap then writes max = 8 and min = 2.
            if (SelectedRangeMax < SelectedRangeMin)
            {
                SelectedRangeMax = minNUD.Value;
                SelectedRangeMin = maxNUD.Value;
            }
            // Clamps the default into the new range. For example, a default of 5 with a range of 0
            // to 3.5 becomes 3.5, so the default-value box always starts inside its bounds.
            if (SelectedDefaultOutput < SelectedRangeMin) SelectedDefaultOutput = SelectedRangeMin;
            if (SelectedDefaultOutput > SelectedRangeMax) SelectedDefaultOutput = SelectedRangeMax;

            // All the channel checks below compare the stored numbers directly against 0 and 10,
            // whatever unit the output type gives them.
            if (PhysWattManager != null)
            {
                // Index 0 of the managed quantities is treated as channel A. The channel cannot be
                // taken if any usage entry's first line reads "PhysWatt A".
                if (SelectedOutputChannel == PhysWattManager.GetManagedQuantities()[0])
                {
                    // this is channel A
                    string UsageStr = PhysWattManager.Usages.Find(u => u.Split('\n')[0] == "PhysWatt A");
                    // Find returns null when no usage entry matches, so a non-null result means
                    // another configuration already holds channel A.
                    if (UsageStr != null)
                    {
                        DXMessageBox.Build(SharedResources, DXMessageBox.Style.Error)
                            .SetTitle("Cannot use channel A")
                            .SetMessage("This channel is already being used as:" + UsageStr)
                            .AddButton("OK", DXMessageBox.ButtonStyle.OK, true)
                            .ShowDialog();
                        return null;
                    }
                }

                // checking negatives
                if (SelectedRangeMin < 0)
                {
                    if (SelectedOutputChannel == PhysWattManager.GetManagedQuantities()[3])
                    {
                        // this is channel B
                        DXMessageBox.Build(SharedResources, DXMessageBox.Style.Inform)
                           .SetTitle("Oops")
                           .SetMessage("Channel B does not support negative voltages. Kindly change the output range or otherwise use Channel A.")
                           .AddButton("OK", DXMessageBox.ButtonStyle.OK, true)
                           .ShowDialog();
                        return null;
                    }
                    else
                    {
                        // this is the A channel
                        string UsageStr = PhysWattManager.Usages.Find(u => u.Split('\n')[0] == "PhysWatt B");
                        // Channel B is free when no usage entry has "PhysWatt B" as its first
                        // line; otherwise a negative range on A cannot continue.
                        if (UsageStr != null)
                        {
                            DXMessageBox.Build(SharedResources, DXMessageBox.Style.Error)
                               .SetTitle("Cannot continue...")
                               .SetMessage("Channel B is being used as:\n" + UsageStr + "\n\nUsing a negative range on channel A requires disabling channel B.")
                               .AddButton("OK", DXMessageBox.ButtonStyle.OK, true)
                               .ShowDialog();
                            return null;
                        }
                        else
                        {
                            // Only an informational notice is shown here, and the method goes on
                            // to the next checks instead of returning.
                            DXMessageBox.Build(SharedResources, DXMessageBox.Style.Inform)
                               .SetTitle("Warning")
                               .SetMessage("Using a negative range on channel A requires disabling channel B")
                               .AddButton("OK", DXMessageBox.ButtonStyle.OK, true)
                               .ShowDialog();
                        }
                    }

                }

                // checking abnormal
                if (SelectedRangeMax > 10)
                {
                    if (SelectedOutputChannel == PhysWattManager.GetManagedQuantities()[3])
                    {
                        // this is channel B
                        DXMessageBox.Build(SharedResources, DXMessageBox.Style.Inform)
                            .SetTitle("Oops")
                            .SetMessage("Channel B does not support voltages more than 10V. Kindly change the output range or otherwise use Channel A.")
                            .AddButton("OK", DXMessageBox.ButtonStyle.OK, true)
                            .ShowDialog();
                        return null;
                    }
                    else
                    {
                        // this is the A channel
                        string UsageStr = PhysWattManager.Usages.Find(u => u.Split('\n')[0] == "PhysWatt B");
                        if (UsageStr != null)
                        {
                            DXMessageBox.Build(SharedResources, DXMessageBox.Style.Error)
                               .SetTitle("Cannot continue...")
                               .SetMessage("Channel B is being used as:\n" + UsageStr + "\n\nUsing a voltage of more than 10V on channel A requires disabling channel B.")
                               .AddButton("OK", DXMessageBox.ButtonStyle.OK, true)
                               .ShowDialog();
                            return null;
                        }
                        else
                        {
                            // This is an informational notice only, so a range such as 0 to 15 on
                            // A with B free goes on to the next step.
                            DXMessageBox.Build(SharedResources, DXMessageBox.Style.Inform)
                              .SetTitle("Warning")
                              .SetMessage("Using a range of more than 10V on channel A requires disabling channel B")
                              .AddButton("OK", DXMessageBox.ButtonStyle.OK, true)
                              .ShowDialog();
                        }
                    }
                }                 // checking abnormal both negative and more than 10
                // On channel A each condition alone may pass, but both together are refused. For
                // example, -5 to 15 shows the negative and above-10 notices first and then stops
                // here.
                if (SelectedRangeMin < 0 && SelectedRangeMax > 10)
                {
                    DXMessageBox.Build(SharedResources, DXMessageBox.Style.Inform)
                     .SetTitle("Oops")
                     .SetMessage("Channel A can have a maximum range 20V")
                     .AddButton("OK", DXMessageBox.ButtonStyle.OK, true)
                     .ShowDialog();
                    return null;
                }
            }
            // Reached only when there is no PhysWatt or all checks passed. The next step is the
            // default-value step.
            return DefaultNextStep;
        }
        /// <summary>
        /// Passes removal down the chain, so the orientation step, which holds the channel usage,
        /// gets the notice.
        /// </summary>
        public override void NotifyStepRemoved()
        {
            DefaultNextStep.NotifyOnRemoved();
        }

        /// <summary>
        /// Produces text such as "Range: [-10.0,10.0]"; it becomes part of the complete configured
        /// name that is stored as the channel usage.
        /// </summary>
        public override string GetConfiguredNamePart()
        {
            return "Range: [" + SelectedRangeMin.ToString("F1") + "," + SelectedRangeMax.ToString("F1") + "]";
        }
    }
    /// <summary>
    /// Second step of the chain: the user picks the starting output value, limited to the range
    /// chosen in the step before.
    /// </summary>
    public class PhysWatt_ConstantOutput_DefaultValue_ConfigStep : OutputVCP_Constant_ConfigStep
    {
        /// <summary>
        /// Created again on each StepReloaded call, so its bounds always match the range as stored
        /// at that moment.
        /// </summary>
        private DXNumericUpdown NUD;

        /// <summary>
        /// Like the range step, this forwards all stored values to the orientation step, so the two
        /// earlier steps share one copy.
        /// </summary>
        public override UserControlledQuantityDXControl Slider { get => ((OutputVCP_Constant_ConfigStep)DefaultNextStep).Slider; set => ((OutputVCP_Constant_ConfigStep)DefaultNextStep).Slider = value; }

        public override LoggerTerminalQuantity SelectedOutputChannel => ((OutputVCP_Constant_ConfigStep)DefaultPreviousStep).SelectedOutputChannel;

        public override float SelectedRangeMax { get => ((OutputVCP_Constant_ConfigStep)DefaultNextStep).SelectedRangeMax; set => ((OutputVCP_Constant_ConfigStep)DefaultNextStep).SelectedRangeMax = value; }
        public override float SelectedRangeMin { get => ((OutputVCP_Constant_ConfigStep)DefaultNextStep).SelectedRangeMin; set => ((OutputVCP_Constant_ConfigStep)DefaultNextStep).SelectedRangeMin = value; }
        public override float SelectedDefaultOutput { get => ((OutputVCP_Constant_ConfigStep)DefaultNextStep).SelectedDefaultOutput; set => ((OutputVCP_Constant_ConfigStep)DefaultNextStep).SelectedDefaultOutput = value; }

        public PhysWatt_ConstantOutput_DefaultValue_ConfigStep(SharedResources themedResources, PhysLoggerHW HW, WizardStep sender, WizardStep measureMenu, LoggerTerminalQuantity PhysWattManager, WizardQuantityConfigurationStep.QuantityOptions PhysWattOutputType) : base(themedResources, "Default Output Value", HW, sender, measureMenu, PhysWattManager, PhysWattOutputType)
        {
            DefaultNextStep = new PhysWatt_ConstantOutput_SliderLayout_ConfigStep(SharedResources, HW, this, measureMenu, PhysWattManager, PhysWattOutputType);
        }


        public override LoggerTerminalQuantity ConfigureHardware_Core()
        {
            return ((OutputVCP_Constant_ConfigStep)DefaultNextStep).ConfigureHardware_Core();
        }
        public override bool UserSetupComplete => ((WizardQuantityConfigurationStep)DefaultNextStep).UserSetupComplete;


        /// <summary>
        /// Removes the old box and builds a new one each time the step is shown, because the range
        /// may have changed since it was last built.
        /// </summary>
        public override void StepReloaded()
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
                // The bounds come from the shared storage, which GetNextStep on the range step has
                // already sorted and used to clamp the default value.
                Minimum = SelectedRangeMin,
                Maximum = SelectedRangeMax,
                Format = "F1",
                Suffix = " V"
            };
            if (PhysWattOutputType == WizardQuantityConfigurationStep.QuantityOptions.Current)
                NUD.Suffix = " A";
            else if (PhysWattOutputType == WizardQuantityConfigurationStep.QuantityOptions.Power)
                NUD.Suffix = " W";
            // The default has been clamped into the range by the range step, so it fits these
            // bounds whenever that step's GetNextStep ran first.
            NUD.Value = SelectedDefaultOutput;
            // Writes every change straight to the shared storage, so the value is kept even if the
            // user leaves the step without pressing next.
            NUD.OnValueChanged += (s, e) => { SelectedDefaultOutput = NUD.Value; };
            AddDXControl(NUD);

            CenterAllignCentersHorizontally(NUD);
            DistributeHorizontally(NUD);
        }

        public override WizardStep GetNextStep()
        {
            // Stores the box value once more, so the stored default matches what is shown even if
            // no change event fired.
            SelectedDefaultOutput = NUD.Value;
            return DefaultNextStep;
        }
        public override void NotifyStepRemoved()
        {
            DefaultNextStep.NotifyOnRemoved();
        }

        /// <summary>
        /// Produces text such as "Default: 5.0".
        /// </summary>
        public override string GetConfiguredNamePart()
        {
            return "Default: " + SelectedDefaultOutput.ToString("F1");
        }
    }
    /// <summary>
    /// Last step of the chain. It holds the range, default value and slider for the steps before
    /// it, lets the user pick a horizontal or vertical slider, and performs the hardware
    /// configuration.
    /// </summary>
    public class PhysWatt_ConstantOutput_SliderLayout_ConfigStep : OutputVCP_Constant_ConfigStep
    {
        private RectangularPatch horizontal;
        private RectangularPatch vertical;
        /// <summary>
        /// This is the real storage that the two earlier steps forward to; it stays unset until
        /// ConfigureHardware_Core runs.
        /// </summary>
        public override UserControlledQuantityDXControl Slider { get; set; }

        public override LoggerTerminalQuantity SelectedOutputChannel => ((OutputVCP_Constant_ConfigStep)DefaultPreviousStep).SelectedOutputChannel;

        /// <summary>
        /// Starting values used until the range and default steps write over them: -10 to 10, with
        /// a default of 5.
        /// </summary>
        public override float SelectedRangeMax { get; set; } = 10;
        public override float SelectedRangeMin { get; set; } = -10;
        public override float SelectedDefaultOutput { get; set; } = 5;

        public PhysWatt_ConstantOutput_SliderLayout_ConfigStep(SharedResources themedResources, PhysLoggerHW HW, WizardStep sender, WizardStep measureMenu, LoggerTerminalQuantity PhysWattManager, WizardQuantityConfigurationStep.QuantityOptions PhysWattOutputType) : base(themedResources, "Control Slider Orientation", HW, sender, measureMenu, PhysWattManager, PhysWattOutputType)
        {
            // After this step the wizard returns to the measure menu passed in through the chain's
            // constructors.
            DefaultNextStep = measureMenu;
        }
        /// <summary>
        /// Stays None until the user clicks one of the two tiles; UserSetupComplete and GetNextStep
        /// both depend on that.
        /// </summary>
        private sliderTypeEnum sliderType = sliderTypeEnum.None;
        public override bool UserSetupComplete => sliderType != sliderTypeEnum.None;
        protected override void StepLoaded()
        {
            // Each tile is its preview image padded by 100 in width and in height, with a white
            // face, rounded corners and a black border.
            var HorImg = SharedResources.GetDXImage("horizontal_slider_preview");
            var VerImg = SharedResources.GetDXImage("vertical_slider_preview");

            horizontal = new RectangularPatch("horizontal", SharedResources, new VisualState()
            {
                Width = HorImg.Width + 100,
                Height = HorImg.Height + 100,
                FaceColor = System.Drawing.Color.White,
                Radius = 10,
                Image = HorImg,
                BorderColor = System.Drawing.Color.Black
            });
            horizontal.VisualStates.SetupMouseHover(VisualPresets.Levitate);
            vertical = new RectangularPatch("vertical", SharedResources, new VisualState()
            {
                Width = VerImg.Width + 100,
                Height = VerImg.Height + 100,
                FaceColor = System.Drawing.Color.White,
                Radius = 10,
                Image = VerImg,
                BorderColor = System.Drawing.Color.Black
            });
            horizontal.VisualStates.SetupMouseHover(VisualPresets.Levitate);
            // Clicking marks the chosen tile with a border thickness of 1 and clears the other
            // tile to 0, animating both over the same length of 300, so only one tile looks
            // selected at a time.
            horizontal.OnClick += (s, e) =>
            {
                sliderType = sliderTypeEnum.Horizontal;
                horizontal.VisualStates.NormalVisualState.BorderThickness = 1;
                horizontal.VisualStates.AnimateInto(horizontal.VisualStates.NormalVisualState, VisualState.MixType.Linear, 300);

                vertical.VisualStates.NormalVisualState.BorderThickness = 0;
                vertical.VisualStates.AnimateInto(vertical.VisualStates.NormalVisualState, VisualState.MixType.Linear, 300);
            };

            vertical.VisualStates.SetupMouseHover(VisualPresets.Levitate);
            vertical.OnClick += (s, e) =>
            {
                sliderType = sliderTypeEnum.Vertical;
                vertical.VisualStates.NormalVisualState.BorderThickness = 1;
                vertical.VisualStates.AnimateInto(vertical.VisualStates.NormalVisualState, VisualState.MixType.Linear, 300);

                horizontal.VisualStates.NormalVisualState.BorderThickness = 0;
                horizontal.VisualStates.AnimateInto(horizontal.VisualStates.NormalVisualState, VisualState.MixType.Linear, 300);
            };

            AddDXControl(horizontal);
            AddDXControl(vertical);


            CenterAllignCentersHorizontally(horizontal, vertical);
            DistributeHorizontally(horizontal, vertical);
        }
        /// <summary>
        /// None is the starting value and means no choice has been made yet.
        /// </summary>
        enum sliderTypeEnum
        {
            Vertical,
            Horizontal,
            None
        }
        /// <summary>
        /// Refuses to continue until an orientation is chosen, so ConfigureHardware_Core does not
        /// run with sliderType still None.
        /// </summary>
        public override WizardStep GetNextStep()
        {
            if (sliderType == sliderTypeEnum.None)
            {
                DXMessageBox.Build(SharedResources, DXMessageBox.Style.Error)
                     .SetTitle("Can't continue")
                     .SetMessage("Kindly select an orientation of the control slider")
                     .AddButton("OK", DXMessageBox.ButtonStyle.OK, true)
                     .ShowDialog();
                return null;
            }
            return DefaultNextStep;
        }




        /// <summary>
        /// Builds the slider, starts it on a newly made slider-control quantity, sets its value and
        /// bounds, and then ties it to the output channel, either directly or through the PhysWatt
        /// setup.
        /// </summary>
        public override LoggerTerminalQuantity ConfigureHardware_Core()
        {
            // The slider is titled after the quantity it sets: on a PhysWatt, the channel's current
            // (the slot after its voltage) or its power (two slots after), as ConfigurePhysWatt links them.
            var setQuantity = SelectedOutputChannel;
            if (PhysWattManager != null && PhysWattOutputType == WizardQuantityConfigurationStep.QuantityOptions.Current)
                setQuantity = PhysWattManager.GetManagedQuantities()[Array.IndexOf(PhysWattManager.GetManagedQuantities(), SelectedOutputChannel) + 1];
            else if (PhysWattManager != null && PhysWattOutputType == WizardQuantityConfigurationStep.QuantityOptions.Power)
                setQuantity = PhysWattManager.GetManagedQuantities()[Array.IndexOf(PhysWattManager.GetManagedQuantities(), SelectedOutputChannel) + 2];
            // A horizontal slider is 400 by 100 and a vertical one is 100 by 400. Apart from the
            // size and the control type, the two branches are the same.
            if (sliderType == sliderTypeEnum.Horizontal)
            {
                var sldr = new HorizontalSlider(setQuantity.Title + " controller", SharedResources, HW, 0, 0, 400, 100);
                // Each configuration makes its own new slider-control quantity on the hardware, so
                // two output channels never share one slider quantity.
                var sqnt = HW.MakeNewQuantity(ClassIDs.Defined.SliderControl);

                sldr.begin(sqnt);

                sldr.SetValue(SelectedDefaultOutput);
                sldr.SetMin(SelectedRangeMin);
                sldr.SetMax(SelectedRangeMax);
                Slider = sldr;
            }
            else if (sliderType == sliderTypeEnum.Vertical)
            {
                var sldr = new VerticalSlider(setQuantity.Title + " controller", SharedResources, HW, 0, 0, 100, 400);
                var sqnt = HW.MakeNewQuantity(ClassIDs.Defined.SliderControl);

                sldr.begin(sqnt);

                sldr.SetValue(SelectedDefaultOutput);
                sldr.SetMin(SelectedRangeMin);
                sldr.SetMax(SelectedRangeMax);

                Slider = sldr;
            }

            // The target quantity starts at the default value and takes the title of the quantity
            // it drives, for example the PhysWatt current when the output type is current.
            Slider.TargetQuantity.setValue(SelectedDefaultOutput);
            Slider.TargetQuantity.Title = setQuantity.Title;

            // Without a PhysWatt, the channel records this configuration's full name as a usage,
            // takes the slider quantity as its dependency 0, and is enabled. With a PhysWatt, the
            // linking is left to ConfigurePhysWatt together with the chosen range.
            if (PhysWattManager == null)
            {
                SelectedOutputChannel.Usages.Add(GetCompleteConfiguredName());
                SelectedOutputChannel.setDependency(0, Slider.TargetQuantity);
                SelectedOutputChannel.IsEnabled = true;
            }
            else OutputVCPConfigurationStep.ConfigurePhysWatt(PhysWattManager, PhysWattOutputType, SelectedOutputChannel, Slider.TargetQuantity, SelectedRangeMin, SelectedRangeMax, GetCompleteConfiguredName());

            return SelectedOutputChannel;
        }

        /// <summary>
        /// Removes the usage by its text, so it only matches if the complete configured name, built
        /// from every step's part, is still the same as when it was added.
        /// </summary>
        public override void NotifyStepRemoved()
        {
            SelectedOutputChannel.Usages.Remove(GetCompleteConfiguredName());
        }

        /// <summary>
        /// Produces "Control: Horizontal" or "Control: Vertical" from the enum name.
        /// </summary>
        public override string GetConfiguredNamePart()
        {
            return "Control: " + sliderType.ToString();
        }
    }



    /// <summary>
    /// Base for the function-generator steps. It keeps the PhysWatt manager and output type passed
    /// in, and the base constructor is always given QuantityOptions.FunctionValue.
    /// </summary>
    public class Output_FunctionGenerator_ConfigStep : OutputVCPConfigurationStep
    {
        public QuantityOptions PhysWattOutputType { get; protected set; }

        public Output_FunctionGenerator_ConfigStep(SharedResources themedResources, string name, PhysLoggerHW HW, WizardStep sender, WizardStep measureMenu, LoggerTerminalQuantity physWattManager, QuantityOptions physWattOutputType) : base(themedResources, name, HW, QuantityOptions.FunctionValue, sender, measureMenu)
        {
            // Sets the previous step explicitly, since the steps that follow read the selected
            // channel back through DefaultPreviousStep.
            DefaultPreviousStep = sender;
            PhysWattManager = physWattManager;
            PhysWattOutputType = physWattOutputType;
        }

        /// <summary>
        /// Virtual so that earlier steps can forward it to the step that actually holds the list.
        /// </summary>
        public virtual List<UserControlledQuantityDXControl> Sliders { get; set; }
        public LoggerTerminalQuantity PhysWattManager { get; protected set; }

        /// <summary>
        /// Sliders must be set before this is called, because LINQ's Select throws on a null list.
        /// Each slider is returned as a widget.
        /// </summary>
        public override List<IPhysLoggerWidget> GetWidgets()
        {
            return Sliders.Select(s => (IPhysLoggerWidget)s).ToList();
        }
        /// <summary>
        /// Returns null here; subclasses give the real channel.
        /// </summary>
        public virtual LoggerTerminalQuantity SelectedOutputChannel => null;

        /// <summary>
        /// No subclass shown here overrides this, so all of them report this base type.
        /// </summary>
        public override Type CommonStepsGroupType => typeof(Output_FunctionGenerator_ConfigStep);

        public enum FunctionTypeEnum {Sinusoid,Square,SawTooth,Triangular}
    }
    /// <summary>
    /// First function-generator step: the user picks an output channel, and a channel that already
    /// has uses is only accepted through an explicit choice.
    /// </summary>
    public class OutputVCP_FunctionGenerator_ChannelSelection_ConfigStep : Output_FunctionGenerator_ConfigStep
    {
        /// <summary>
        /// Forwards to the live-editor step, which is built in the constructor and holds the slider
        /// list.
        /// </summary>
        public override List<UserControlledQuantityDXControl> Sliders { get => ((Output_FunctionGenerator_ConfigStep)DefaultNextStep).Sliders; set => ((Output_FunctionGenerator_ConfigStep)DefaultNextStep).Sliders = value; }
        /// <summary>
        /// Reads directly from the selector, which exists only after StepLoaded has run.
        /// </summary>
        public override LoggerTerminalQuantity SelectedOutputChannel => selector.SelectedQuantity;
        OutputChannelSelector selector;

        public OutputVCP_FunctionGenerator_ChannelSelection_ConfigStep(SharedResources themedResources, PhysLoggerHW HW, WizardStep sender, WizardStep measureMenu, LoggerTerminalQuantity PhysWattManager, QuantityOptions PhysWattOutputType) : base(themedResources, "Select a channel", HW, sender, measureMenu, PhysWattManager, PhysWattOutputType)
        {
            DefaultNextStep = new OutputVCP_ConstantOutput_FunctionGenerator_LiveEditor_ConfigStep(SharedResources, HW, this, measureMenu, PhysWattManager, PhysWattOutputType);
        }


        public override LoggerTerminalQuantity ConfigureHardware_Core()
        {
            return ((Output_FunctionGenerator_ConfigStep)DefaultNextStep).ConfigureHardware_Core();
        }

        public override bool UserSetupComplete => ((WizardQuantityConfigurationStep)DefaultNextStep).UserSetupComplete;




        /// <summary>
        /// Builds the selector each time the step loads.
        /// </summary>
        protected override void StepLoaded()
        {
            BeginControls();
        }

        /// <summary>
        /// Uses a plain DAC channel selector when there is no PhysWatt manager, and a PhysWatt
        /// selector tied to the manager otherwise.
        /// </summary>
        private void BeginControls()
        {
            // create selector
            if (PhysWattManager == null)
                selector = new DACChannelSelector(SharedResources, HW);
            else selector = new PhysWattChannelSelector(SharedResources, HW, PhysWattManager);
            AddDXControl(selector);


            CenterAllignCentersHorizontally(selector);
            DistributeHorizontally(selector);
        }

        /// <summary>
        /// Returns null both when nothing is selected and when the channel is already in use. In
        /// the second case the user can still go on through the dialog's own button.
        /// </summary>
        public override WizardStep GetNextStep()
        {
            if (selector.SelectedQuantity == null)
            {
                DXMessageBox.Build(SharedResources, DXMessageBox.Style.Error)
                   .SetTitle("Can't continue")
                   .SetMessage("Kindly select an output channel first")
                   .AddButton("OK", DXMessageBox.ButtonStyle.OK, true)
                   .ShowDialog();
                return null;
            }
            else if (selector.SelectedQuantity.Usages.Count > 0)
            {
                // Lists each current usage on one line with newlines turned into spaces, for
                // example "PhysWatt A\nRange" becomes " > PhysWatt A Range". "Use at both places"
                // goes to the next step directly through WizardHost.
                DXMessageBox.Build(SharedResources, DXMessageBox.Style.Error)
                  .SetTitle("Can't continue")
                  .SetMessage("This output channel is being used some where else. It might conflict with the previous settings:\n" + string.Join("\n", selector.SelectedQuantity.Usages.Select(u => " > " + u.Replace('\n', ' '))))
                  .AddButton("Select another channel", DXMessageBox.ButtonStyle.OK, true)
                  .AddButton("Use at both places", DXMessageBox.ButtonStyle.Cancel, () => WizardHost.GoToStep(DefaultNextStep), true)
                  .ShowDialog();
                return null;
            }
            return DefaultNextStep;
        }

        /// <summary>
        /// Passes removal on to the live-editor step.
        /// </summary>
        public override void NotifyStepRemoved()
        {
            DefaultNextStep.NotifyOnRemoved();
        }

        public override string GetConfiguredNamePart()
        {
            // The selector's text for the chosen channel becomes this step's part of the
            // configured name.
            return selector.Selection;
        }
    }
    /// <summary>
    /// Software-only time quantity for function previews: it keeps the last value set in memory and
    /// returns it, starting at 0, with a time unit and the FunctionPreviewTime class ID.
    /// </summary>
    public class OutputVPC_FunctionPreview_Time_SoftwareQuantity : SoftLoggerTerminalQuantity
    {
        float v=0;
        public OutputVPC_FunctionPreview_Time_SoftwareQuantity(SharedResources themedResources, PhysLoggerHW HW) : base(themedResources, HW)
        {
            Unit = UnitCollection.Create(UnitCollection.UnitTypesEnum.Time);
            ClassID = ClassIDs.Defined.FunctionPreviewTime;
        }

        /// <summary>
        /// Only stores the value; nothing is sent to the hardware.
        /// </summary>
        public override void setValue(float value)
        {
            v = value;
        }

        public override float getValue()
        {
            return v;
        }
    }
}
