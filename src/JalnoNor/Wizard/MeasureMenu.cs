/*
 * Offers a menu of quantities to measure, opens a configuration step for the one picked, and
 * collects the finished steps as icons. StepLoaded fills a horizontal scrolling list with
 * device-defined generic quantities whose definition marks them for "measure", followed by seven
 * built-in options. A click stores a new configuration step in UnderConfiguration and navigates to
 * it. When the wizard returns here, StepReloaded takes a completed step, configures the hardware
 * on a worker thread, and adds its icon to the bottom strip. GetNextStep then uses the collected
 * steps to start logging, with or without a LivePlot.
 */
using JalnoNor.Controls;
using JalnoNor.Forms;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Widgets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace JalnoNor.Wizard
{
    public class MeasureMenu : WizardStep
    {
        /// <summary>
        /// Raised on the worker thread in StepReloaded after a step's hardware configuration
        /// finishes.
        /// </summary>
        public event EventHandler OnQuantityConfigured;

        List<WizardQuantityConfigurationStep.QuantityOptionControl> Options = new List<WizardQuantityConfigurationStep.QuantityOptionControl>();

        /// <summary>
        /// The step currently open for configuration. StepReloaded acts on it only when its user
        /// setup is complete.
        /// </summary>
        WizardQuantityConfigurationStep UnderConfiguration = null;
        /// <summary>
        /// Steps whose hardware is configured. This list drives the icon strip, the
        /// empty-placeholder label and the choice made in GetNextStep.
        /// </summary>
        List<WizardQuantityConfigurationStep> addedSteps = new List<WizardQuantityConfigurationStep>();

        UIExtension UIExtension;
        DXControl AddedStepsIconHolder;
        RectangularPatch noOptionsSelectedL;

        public override string NextText
        {
            get => SharedResources.GetDXText("proceed");
        }
        public override string BackText
        {
            get => SharedResources.GetDXText("go back");
        }
        public MeasureMenu(SharedResources themedResources, PhysLoggerHW HW) : base(themedResources.GetDXText("i want to measure"), themedResources, HW)
        {

        }
        protected override void StepLoaded()
        {
            // The list takes the full width and all but the bottom 100 pixels. The icon strip is
            // placed in that bottom band, 75 pixels above the bottom edge.
            DXScrollingContainer DXScrollingContainer = new DXScrollingContainer("options", SharedResources, 0, 0, Width, Height - 100, Orientation.Horizontal,20,0);

            Options.Add(WizardQuantityConfigurationStep.CreateMenuIcon(SharedResources, WizardQuantityConfigurationStep.QuantityOptions.Voltage));
            Options.Add(WizardQuantityConfigurationStep.CreateMenuIcon(SharedResources, WizardQuantityConfigurationStep.QuantityOptions.Current));
            Options.Add(WizardQuantityConfigurationStep.CreateMenuIcon(SharedResources, WizardQuantityConfigurationStep.QuantityOptions.Resistance));
            Options.Add(WizardQuantityConfigurationStep.CreateMenuIcon(SharedResources, WizardQuantityConfigurationStep.QuantityOptions.Temperature));
            Options.Add(WizardQuantityConfigurationStep.CreateMenuIcon(SharedResources, WizardQuantityConfigurationStep.QuantityOptions.Presence));
            Options.Add(WizardQuantityConfigurationStep.CreateMenuIcon(SharedResources, WizardQuantityConfigurationStep.QuantityOptions.Rotation));
            Options.Add(WizardQuantityConfigurationStep.CreateMenuIcon(SharedResources, WizardQuantityConfigurationStep.QuantityOptions.MagneticFlux));



            // Only hardware quantities whose ClassID is a GenericClassIDs value can be offered
            // here. Each is kept only if its definition has a "wizard presence" node whose
            // presence is "measure".
            List<LoggerTerminalQuantity> genericQuantities = HW.quantities.Qs.FindAll((q) => q.ClassID is GenericClassIDs);

            foreach (var customQ in genericQuantities)
            {
                GenericClassIDs QTYCLSID = (GenericClassIDs)customQ.ClassID;
                try
                {
                    // An exception while reading a definition is swallowed, so that quantity is
                    // left out and the rest of the list still loads.
                    DataSaver qDef = SharedResources.GetQDef((byte)QTYCLSID);
                    if (qDef.FindNode("wizard presence") != null)
                    {
                        DataSaver dsPresenceBehavior = qDef.FindNode("wizard presence");
                        if (dsPresenceBehavior.Args["presence"] == "measure")
                        {
                            WizardQuantityConfigurationStep.QuantityOptionControl qoc = WizardQuantityConfigurationStep.CreateMenuIcon(SharedResources, WizardQuantityConfigurationStep.QuantityOptions.GenericQuantity, QTYCLSID);
                            // Generic quantities are added to the container before the loop over
                            // Options, so they come before the built-in icons.
                            DXScrollingContainer.AddItem(qoc);
                            qoc.OnClick += delegate (object s, MouseEventArgs e) {
                                // Passes the device quantity along, because the generic branch of
                                // AddQuantityLike needs it for the conflict check and the
                                // definition lookup.
                                AddQuantityLike(qoc.MeasureWizardOptions, customQ);
                            };
                        }
                    }
                }
                catch (Exception)
                {
                }
            }



            foreach (var con in Options)
            {
                DXScrollingContainer.AddItem(con);
                con.OnClick += delegate (object s, MouseEventArgs e) {
                    AddQuantityLike(con.MeasureWizardOptions);
                };
            }

            AddDXControl(DXScrollingContainer);
            // The strip starts with only the "no option selected" label, which is removed when the
            // first configured icon arrives.
            AddedStepsIconHolder = AddDXControl(new DXControl("added steps icon holder",SharedResources, new VisualState(0, Height-75, Width, 50, 1)));

            noOptionsSelectedL = new RectangularPatch("no options", SharedResources, new VisualState() { Width = Width, Height = 50,
                Text = new DXString(SharedResources.GetDXText("no option selected"), 16) });

            AddedStepsIconHolder.AddDXControl(noOptionsSelectedL);
        }

        public override void StepReloaded()
        {
            // Runs each time the wizard comes back to this step. A step left unfinished or
            // cancelled stays in UnderConfiguration and is ignored until it reports
            // UserSetupComplete.
            if (UnderConfiguration != null)
            {
                if (UnderConfiguration.UserSetupComplete)
                {
                    DXMessageBox waitBox = DXMessageBox.Build(SharedResources, DXMessageBox.Preset.Busy, "wait for physlogger for requirements").ShowDialog(true);
                    // The step is copied to a local before the thread clears UnderConfiguration,
                    // so a later reload does not configure or add the same step again.
                    var step = UnderConfiguration;
                    new Thread(() =>
                    {
                        UnderConfiguration = null;
                       

                        // Hardware is configured first, then listeners and the hardware are
                        // notified, and only then does the busy box close.
                        step.ConfigureHardware();
                        OnQuantityConfigured?.Invoke(this, new EventArgs());

                        HW.NotifyUIStateChanged();

                        waitBox.CloseDialog();

                        WizardQuantityConfigurationStep.QuantityOptionControl qoc;
                        // Generic quantities need their class id to draw their icon. Built-in
                        // options pass null.
                        if (step.QuantityOption == WizardQuantityConfigurationStep.QuantityOptions.GenericQuantity)
                            qoc = step.GetListIcon((GenericClassIDs)step.MainQuantity.ClassID);
                        else qoc = step.GetListIcon(null);

                        qoc.OnRequestToRemoveStep += delegate (object s, EventArgs e)
                        {
                            // After a 300 ms fade, the icon and the step are removed together, the
                            // step is told it was removed, the remaining icons are spread out
                            // again, and the placeholder returns when the list becomes empty.
                            qoc.FadeOut(300, new MethodInvoker(delegate ()
                            {
                                AddedStepsIconHolder.RemoveDXControl(qoc);
                                addedSteps.Remove(step);
                                step.NotifyStepRemoved();

                                DXControl[] addedQs = addedSteps.Select(st => st.GetListIcon()).ToArray();
                                AddedStepsIconHolder.DistributeHorizontally(addedQs);

                                if(addedSteps.Count == 0)
                                    AddedStepsIconHolder.AddDXControl(noOptionsSelectedL);
                            }));
                        };
                        addedSteps.Add(step);


                        // The placeholder is removed before the new icon is added, so the
                        // horizontal spread only covers configured icons.
                        AddedStepsIconHolder.RemoveDXControl(noOptionsSelectedL);
                        AddedStepsIconHolder.AddDXControl(qoc);
                        AddedStepsIconHolder.DistributeHorizontally(AddedStepsIconHolder.DXControls.ToArray());
                    }).Start();   
                }
            }
        }
        /// <summary>
        /// Always returns null and never gives the host a step directly. Moving on happens through
        /// the buttons of the message boxes shown here.
        /// </summary>
        public override WizardStep GetNextStep()
        {
            // With nothing configured, shows an error and stays on this step.
            if(addedSteps.Count == 0)
            {
                DXMessageBox.Build(SharedResources,DXMessageBox.Style.Error)
                .SetTitle("cant continue",true)
                .SetMessage("at least 1 q", true)
                .AddButton(SharedResources.GetDXText("ok"), DXMessageBox.ButtonStyle.OK,true)
                .ShowDialog(800);

                return null;
            }

            // With more than one quantity, the user either starts logging at once or goes to a
            // layout step that receives every added step. With exactly one, the LivePlot option
            // starts logging with an overlapping layout of that single step.
            if (addedSteps.Count > 1)
            {
                DXMessageBox.Build(SharedResources, DXMessageBox.Style.Question)
                .SetTitle("What do you prefer?")
                .SetMessage("Do you want to setup a new LivePlot of these quantities against time?")
                .AddButton("Continue without a LivePlot", DXMessageBox.ButtonStyle.Extra, delegate ()
                {
                    WizardHost.BeginPhysLogger(HW);
                }, true)
                .AddButton("Make a LivePlot now",DXMessageBox.ButtonStyle.OK, delegate ()
                {
                    WizardHost.GoToStep(LayoutSelectionStep.Create(SharedResources, HW, addedSteps, this));
                }, true)
                .ShowDialog(800);
            }
            else
            {
                DXMessageBox.Build(SharedResources, DXMessageBox.Style.Question)
                .SetTitle("What do you prefer?")
                .SetMessage("Do you want to create a new LivePlot of this quantity against time?")
                .AddButton("Continue without a LivePlot", DXMessageBox.ButtonStyle.Extra, delegate ()
                {
                    WizardHost.BeginPhysLogger(HW);
                }, true)
                .AddButton("Make a LivePlot now", DXMessageBox.ButtonStyle.OK, delegate ()
                {
                    WizardHost.BeginPhysLogger(HW, new AllPlotsLayoutSelectionStep.LayoutRectangleSetup_Overlapping(addedSteps, new DXControl[0]));
                }, true)
                .ShowDialog(800);
            }

            return null;
        }
        /// <summary>
        /// Each built-in branch sets UnderConfiguration and falls through to the GoToStep at the
        /// end. Most set this menu as both next and previous step, so finishing returns here and
        /// triggers StepReloaded. The generic branch returns early because it navigates from its
        /// own thread.
        /// </summary>
        void AddQuantityLike(WizardQuantityConfigurationStep.QuantityOptions type, LoggerTerminalQuantity deviceQuantity = null)
        {
            if (type == WizardQuantityConfigurationStep.QuantityOptions.Voltage)
            {
                UnderConfiguration = new RawADCInputConfigurationStep(SharedResources, "Analog Voltage Input", HW);
                UnderConfiguration.DefaultNextStep = this;
                UnderConfiguration.DefaultPreviousStep = this;
            }
            else if (type == WizardQuantityConfigurationStep.QuantityOptions.Current)
            {
                UnderConfiguration = new IProbeConfigurationStep(SharedResources, "Measure Current", HW);
                UnderConfiguration.DefaultNextStep = this;
                UnderConfiguration.DefaultPreviousStep = this;
            }
            else if (type == WizardQuantityConfigurationStep.QuantityOptions.Resistance)
            {
                UnderConfiguration = new RProbeConfigurationStep(SharedResources, "Measure Resistance", HW);
                UnderConfiguration.DefaultNextStep = this;
                UnderConfiguration.DefaultPreviousStep = this;
            }
            else if (type == WizardQuantityConfigurationStep.QuantityOptions.Temperature)
            {
                UnderConfiguration = new TemperatureInputConfigurationStep(SharedResources, SharedResources.GetDXText("measure temp"), HW);
                UnderConfiguration.DefaultNextStep = this;
                UnderConfiguration.DefaultPreviousStep = this;
            }
            else if (type == WizardQuantityConfigurationStep.QuantityOptions.Rotation)
            {
                UnderConfiguration = new Rotatation_SensorTypeSelectionStep(SharedResources, SharedResources.GetDXText("measure rotation"), HW);
                // Rotation has no default next step, unlike the other built-in options. Only the
                // back step leads here.
                UnderConfiguration.DefaultNextStep = null;
                UnderConfiguration.DefaultPreviousStep = this;
            }
            else if (type == WizardQuantityConfigurationStep.QuantityOptions.MagneticFlux)
            {
                UnderConfiguration = new PhysHallConfigurationStep(SharedResources, "Measure Magnetic Flux", HW);
                UnderConfiguration.DefaultNextStep = this;
                UnderConfiguration.DefaultPreviousStep = this;
            }
            else if (type == WizardQuantityConfigurationStep.QuantityOptions.Presence)
            {
                // The presence step receives this menu through its constructor instead of through
                // the DefaultNextStep and DefaultPreviousStep properties.
                UnderConfiguration = new PhysGate_ChannelSelection_ConfigurationStep(SharedResources, HW, this, this);
            }
            else if (type == WizardQuantityConfigurationStep.QuantityOptions.GenericQuantity)
            {
                new Thread(delegate ()
                {
                    // The callback gets false when the user does not continue past the conflict
                    // message. In that case, or when no definition is found, nothing is stored and
                    // no navigation happens.
                    deviceQuantity.CheckForUsageConflicts(delegate (bool canContinue) {
                        if (!canContinue) return;

                        DataSaver qDef = SharedResources.GetQDef((byte)deviceQuantity.ClassID);
                        if (qDef == null) return;

                        UnderConfiguration = new NoConfigInputPhysInstrumentWizardStep(SharedResources, HW, this, deviceQuantity, WizardQuantityConfigurationStep.QuantityOptions.GenericQuantity);
                        WizardHost.GoToStep(UnderConfiguration);

                    }, "This quantity is being used some where else. It might conflict with the previous settings", "Select another quantity");
                }).Start();

                return;
            }
            WizardHost.GoToStep(UnderConfiguration);
        }
    }
}
