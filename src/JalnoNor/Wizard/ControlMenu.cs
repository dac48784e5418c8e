/*
 * Shows a menu of quantities the hardware can control: six option icons in a scrolling row, and
 * below them a 100-pixel band that holds either a placeholder label or the icons of quantities
 * already set up. Clicking an icon runs AddQuantityLike. That method may start the hardware on a
 * background thread, checks which extensions are present, and hands a new configuration step to
 * WizardHost, keeping it in UnderConfiguration. When the wizard comes back here, StepReloaded
 * checks that step's UserSetupComplete, configures hardware on a background thread, raises
 * OnQuantityConfigured and adds the step's icon to addedSteps. GetNextStep needs at least one
 * added step and then passes them all to WizardHost.BeginPhysLogger.
 */
using JalnoNor.Forms;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.Widgets;
using JalnoNor.Controls;
using JalnoNor.PhysLoggerMath;
using JalnoNor.PhysLoggerMath.Quantity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using static JalnoNor.Wizard.WizardQuantityConfigurationStep;

namespace JalnoNor.Wizard
{
    public class ControlMenu : WizardStep
    {

        List<QuantityOptionControl> Options = new List<QuantityOptionControl>();
        /// <summary>
        /// Step opened by the latest AddQuantityLike call; StepReloaded reads it to decide whether
        /// to configure hardware, and null means nothing is pending.
        /// </summary>
        WizardQuantityConfigurationStep UnderConfiguration = null;

        /// <summary>
        /// Steps whose hardware has been configured, in the order they were added; the list drives
        /// the bottom-band icon layout, whether the placeholder is visible, and GetNextStep's
        /// check.
        /// </summary>
        List<WizardQuantityConfigurationStep> addedSteps = new List<WizardQuantityConfigurationStep>();

        /// <summary>
        /// Placeholder in the bottom band; it is on screen only while addedSteps is empty.
        /// </summary>
        RectangularPatch noOptionsSelectedL;

        public override string NextText => "Next";

        public override string BackText => "Go back";

        public ControlMenu (SharedResources themedResources , PhysLoggerHW HW) : base("Select a quantity to control", themedResources, HW)
        {
            
        }

        protected override void StepLoaded()
        {
            // Spans the full width and all but the bottom 100 pixels, leaving that band for the
            // placeholder or the chosen-step icons; for a step 600 pixels tall the row covers
            // 0–500 and the band 500–600.
            DXScrollingContainer options_container = new DXScrollingContainer("options", SharedResources, 0, 0 , Width , Height - 100 , Orientation.Horizontal , 20 , 0);

            noOptionsSelectedL = new RectangularPatch("no options", SharedResources, new VisualState() { Width = Width, Height = 100, Top = Height - 100, Left = 0, Text = new DXString(SharedResources, "No options selected", 16) });

            // Six icons in this order; Temperature has no branch in AddQuantityLike, so clicking
            // it only resets UnderConfiguration.
            Options.Add(CreateMenuIcon(SharedResources, QuantityOptions.Voltage));
            Options.Add(CreateMenuIcon(SharedResources, QuantityOptions.Temperature));
            Options.Add(CreateMenuIcon(SharedResources, QuantityOptions.Rotation));
            Options.Add(CreateMenuIcon(SharedResources, QuantityOptions.Current));
            Options.Add(CreateMenuIcon(SharedResources, QuantityOptions.Power));
            Options.Add(CreateMenuIcon(SharedResources, QuantityOptions.FlowRate));


            foreach (QuantityOptionControl con in Options)
            {
                options_container.AddItem(con);
                // Each handler captures its own con, since a C# foreach variable is fresh on every
                // pass, and sends that icon's MeasureWizardOptions value to AddQuantityLike.
                con.OnClick += (s, e) =>
                {
                    AddQuantityLike(con.MeasureWizardOptions);
                };
            }

            AddDXControl(options_container);
            AddDXControl(noOptionsSelectedL);

        }

        /// <summary>
        /// Raised from the background thread started in StepReloaded, after ConfigureHardware
        /// returns, so handlers run on that thread.
        /// </summary>
        public event EventHandler OnQuantityConfigured;
        /// <summary>
        /// Acts only when a step is pending and reports UserSetupComplete; a pending step that is
        /// not complete stays in UnderConfiguration and is checked again on the next reload.
        /// </summary>
        public override void StepReloaded()
        {
            
            if (UnderConfiguration != null)
            {
                if (UnderConfiguration.UserSetupComplete)
                {
                    

                    DXMessageBox waitBox = DXMessageBox.Build(SharedResources, DXMessageBox.Preset.Busy, "Please wait while PhysLogger is configured according to your requirements").ShowDialog(800);
                    // Kept in a local because the thread clears UnderConfiguration straight away,
                    // while the remove handler and the list still need the same step later.
                    var step = UnderConfiguration;
                        new Thread(new ThreadStart(() => {
                            // A reload that runs after this line finds null and does not configure
                            // the same step a second time.
                            UnderConfiguration = null;
                            // Configuration runs before the event fires and before the wait box
                            // closes, so the box stays up for the whole hardware setup.
                            step.ConfigureHardware();
                            OnQuantityConfigured?.Invoke(this, new EventArgs());
                            waitBox.CloseDialog();
                            var icon = step.GetListIcon(null);
                            

                            // Removal calls FadeOut(300, ...) and then, in its callback, drops the
                            // step, calls its NotifyStepRemoved, lays out the remaining icons
                            // again, and brings back the placeholder once the list is empty.
                            icon.OnRequestToRemoveStep += (s, e) =>
                            {
                                icon.FadeOut(300, new MethodInvoker(() =>
                                {
                                    RemoveDXControl(icon);
                                    addedSteps.Remove(step);
                                    step.NotifyStepRemoved();
                                    var col = addedSteps.Select(st => st.GetListIcon(null)).ToArray();
                                    DistributeHorizontally(col);
                                    // 50 is half of the 100-pixel band, so the icons sit centred
                                    // in it vertically.
                                    float ycenter = Height - 50;
                                    col = addedSteps.Select(st => st.GetListIcon(null)).ToArray();
                                    AllignCentersHorizontally(ycenter,col);

                                    if(addedSteps.Count == 0) AddDXControl(noOptionsSelectedL);

                                }));
                            };

                            // The step joins the list before layout so that its icon is included
                            // in the horizontal spread.
                            addedSteps.Add(step);
                            // The placeholder leaves the band as soon as an icon is shown there.
                            RemoveDXControl(noOptionsSelectedL);
                            AddDXControl(icon);
                            var ar = addedSteps.Select(st => st.GetListIcon(null)).ToArray();
                            DistributeHorizontally(ar);
                            float center = Height - 50;
                            ar = addedSteps.Select(st => st.GetListIcon(null)).ToArray();
                            AllignCentersHorizontally(center, ar);
                        
                        })).Start();

                }
            }
        }

        /// <summary>
        /// Always returns null. With nothing added it shows an error and the wizard stays here;
        /// otherwise it hands HW and an AllWidgetsLayoutSetup built from addedSteps to
        /// WizardHost.BeginPhysLogger.
        /// </summary>
        public override WizardStep GetNextStep()
        {
            if(addedSteps.Count == 0)
            {
                DXMessageBox.Build(SharedResources, DXMessageBox.Style.Error).SetTitle("Can't continue").SetMessage("Kindly select at least 1 quantity to continue").AddButton("OK", DXMessageBox.ButtonStyle.OK, true).ShowDialog(800);
                   
                return null;
            }
            else
            WizardHost.BeginPhysLogger(HW, new AllWidgetsLayoutSetup(addedSteps));

            return null;}

        /// <summary>
        /// Resets UnderConfiguration first, so that if no step is opened a later StepReloaded has
        /// nothing to act on. Voltage is handled on the calling thread; Rotation, Current, Power
        /// and FlowRate first run HW.begin(false) on a background thread behind a busy box, then
        /// look for their extension among HW's quantities or devices.
        /// </summary>
        private void AddQuantityLike(QuantityOptions type)
        {
            
            UnderConfiguration = null;
            if (type == QuantityOptions.Voltage)
            {
                 // Collects every PhysWattManager quantity; the count decides whether the user is
                 // asked to pick a source.
                 var PhysWatts = HW.quantities.Qs.FindAll(q => q.ClassID == ClassIDs.Defined.PhysWattManager);

                if(PhysWatts.Count == 0)
                {   

                   // With no such quantity the output step gets null as its device;
                   // DefaultNextStep null and DefaultPreviousStep this make the menu the step that
                   // comes before it.
                   UnderConfiguration = new OutputVCPTypeSelectionStep(SharedResources, "Voltage Output", null, QuantityOptions.Voltage, HW);
                   UnderConfiguration.DefaultNextStep = null;
                   UnderConfiguration.DefaultPreviousStep = this;
                   WizardHost.GoToStep(UnderConfiguration);
                   
                   return;
                }
               else if (PhysWatts.Count > 0)
                {
                            
                        // Shown only when at least one exists. The first button keeps the null
                        // device as above; the second passes PhysWatts[0], so with two or more
                        // connected, the first one found is used.
                        DXMessageBox.Build(SharedResources, DXMessageBox.Style.Inform).SetTitle("Select a source").SetMessage("You have connected a PhysWatt with your PhysLogger. You can either get the output voltage through one of the out channels of PhysLogger or PhysWatt. Choose an option")
                        .AddButton("PhysLogger", DXMessageBox.ButtonStyle.OK, new Action(() => {
                            UnderConfiguration = new OutputVCPTypeSelectionStep(SharedResources, "Voltage Output", null, QuantityOptions.Voltage, HW);
                            UnderConfiguration.DefaultNextStep = null;
                            UnderConfiguration.DefaultPreviousStep = this;
                            WizardHost.GoToStep(UnderConfiguration);

                        }), true)
                        .AddButton("PhysWatt", DXMessageBox.ButtonStyle.Extra, new Action(() => {
                             UnderConfiguration = new OutputVCPTypeSelectionStep(SharedResources, "Voltage Output", PhysWatts[0], QuantityOptions.Voltage, HW);
                             UnderConfiguration.DefaultNextStep = null;
                             UnderConfiguration.DefaultPreviousStep = this;
                             WizardHost.GoToStep(UnderConfiguration);
                        }), true).ShowDialog(false);
                }


            }
            else if (type == QuantityOptions.Rotation)
            {
                // The busy box closes once HW.begin(false) returns, before the device search
                // starts.
                var waitBox = DXMessageBox.Build(SharedResources, DXMessageBox.Preset.Busy, "Please wait while PhysLogger sets up a couple of things").ShowDialog(true);
                new Thread(new ThreadStart(() => {

                    HW.begin(false);
                    
                    waitBox.CloseDialog();
                    // Looks in HW.Devices through TryGetClassID, while the count below reads
                    // HW.quantities.Qs; the rotation step opens only when a device is found and
                    // that count is exactly one, and with zero or several matching quantities
                    // neither a step nor a message appears.
                    var MCqty = HW.Devices.Find(q => q.TryGetClassID() == ClassIDs.Defined.StepperMotorManagementQuantity);

                    // Without a matching device the user is told to connect one; a second button
                    // opens an external page and logs any failure to open it as a handled
                    // exception.
                    if(MCqty == null)  DXMessageBox.Build(SharedResources, DXMessageBox.Style.Extra).SetTitle("Get more extensions").SetMessage("You need to connect a Fabrikam Motor Controller device into a digital channel of your PhysLogger to continue.").AddButton("OK", DXMessageBox.ButtonStyle.OK, true).AddButton("Learn more about digital motor controllers", DXMessageBox.ButtonStyle.Extra, () => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("http://fabrikam.example/motorcontrollers") { UseShellExecute = true }); } catch (Exception e) { SharedResources.EventLogs.LogEvent(SharedResources.EventLogs.LogType.Exception_Handled, "browser", e.Message); } }, true).ShowDialog(800);
                    else
                    {
                        if(HW.quantities.Qs.FindAll(q => q.ClassID == ClassIDs.Defined.StepperMotorManagementQuantity).Count == 1)
                        {
                           // The rotation step builds its own follow-on steps and points back at
                           // this menu.
                           UnderConfiguration = new ControlRotation_QuantityType_SelectionStep(SharedResources, HW, this, MCqty);
                           WizardHost.GoToStep(UnderConfiguration);
                        }

                    }

                })).Start();


            }
            else if(type == QuantityOptions.Current)
            {
                var waitBox = DXMessageBox.Build(SharedResources, DXMessageBox.Preset.Busy, "Please wait while PhysLogger sets up a couple of things").ShowDialog(true);
                new Thread(new ThreadStart(() => {

                    HW.begin(false);

                    waitBox.CloseDialog();
                    // Find only tests whether one exists; the FindAll count then requires exactly
                    // one, so with two or more connected no step opens.
                    var PWqty = HW.quantities.Qs.Find(q => q.ClassID == ClassIDs.Defined.PhysWattManager);

                    if (PWqty == null) DXMessageBox.Build(SharedResources, DXMessageBox.Style.Extra).SetTitle("Get more extensions").SetMessage("You need to connect a Fabrikam PhysWatt device into a digital channel of your PhysLogger to be able to control electrical current.").AddButton("OK", DXMessageBox.ButtonStyle.OK, true).AddButton("Learn more about PhysWatt", DXMessageBox.ButtonStyle.Extra, () => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("http://fabrikam.example/physwatt") { UseShellExecute = true }); } catch (Exception e) { SharedResources.EventLogs.LogEvent(SharedResources.EventLogs.LogType.Exception_Handled, "browser", e.Message); } }, true).ShowDialog(800);
                    else
                    {
                        var physWats = HW.quantities.Qs.FindAll(q => q.ClassID == ClassIDs.Defined.PhysWattManager);

                        if (physWats.Count == 1)
                        {
                            // The found device is passed through, so the output step targets it
                            // for Current.
                            UnderConfiguration = new OutputVCPTypeSelectionStep(SharedResources, "Current Output", physWats[0], QuantityOptions.Current, HW);
                            UnderConfiguration.DefaultNextStep = null;
                            UnderConfiguration.DefaultPreviousStep = this;
                            WizardHost.GoToStep(UnderConfiguration);
                        }

                    }

                })).Start();
            }
            else if (type == QuantityOptions.Power)
            {
                var waitBox = DXMessageBox.Build(SharedResources, DXMessageBox.Preset.Busy, "Please wait while PhysLogger sets up a couple of things").ShowDialog(true);
                new Thread(new ThreadStart(() => {

                    HW.begin(false);

                    waitBox.CloseDialog();
                    var PWqty = HW.quantities.Qs.Find(q => q.ClassID == ClassIDs.Defined.PhysWattManager);

                    if (PWqty == null) DXMessageBox.Build(SharedResources, DXMessageBox.Style.Extra).SetTitle("Get more extensions").SetMessage("You need to connect a Fabrikam PhysWatt device into a digital channel of your PhysLogger to be able to control electrical power.").AddButton("OK", DXMessageBox.ButtonStyle.OK, true).AddButton("Learn more about PhysWatt", DXMessageBox.ButtonStyle.Extra, () => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("http://fabrikam.example/PhysWatt") { UseShellExecute = true }); } catch (Exception e) { SharedResources.EventLogs.LogEvent(SharedResources.EventLogs.LogType.Exception_Handled, "browser", e.Message); } }, true).ShowDialog(800);
                    else
                    {
                        var physWats = HW.quantities.Qs.FindAll(q => q.ClassID == ClassIDs.Defined.PhysWattManager);

                        if (physWats.Count == 1)
                        {
                            // Same flow as Current, with its own title and the Power option.
                            UnderConfiguration = new OutputVCPTypeSelectionStep(SharedResources, "Power Output", physWats[0], QuantityOptions.Power, HW);
                            UnderConfiguration.DefaultNextStep = null;
                            UnderConfiguration.DefaultPreviousStep = this;
                            WizardHost.GoToStep(UnderConfiguration);
                        }

                    }

                })).Start();
            }
            else if(type == QuantityOptions.FlowRate) {

                var waitBox = DXMessageBox.Build(SharedResources, DXMessageBox.Preset.Busy, "Please wait while PhysLogger sets up a couple of things").ShowDialog(true);
                new Thread(new ThreadStart(() => {

                    HW.begin(false);

                    waitBox.CloseDialog();
                    // Presence is checked in HW.quantities.Qs here, and again exactly one match is
                    // needed before the step opens.
                    var MCqty = HW.quantities.Qs.Find(q => q.ClassID == ClassIDs.Defined.StepperMotorManagementQuantity);

                    if (MCqty == null) DXMessageBox.Build(SharedResources, DXMessageBox.Style.Extra).SetTitle("Get more extensions").SetMessage("You need to connect a Fabrikam PhysPump into a digital channel of your PhysLogger to continue.").AddButton("OK", DXMessageBox.ButtonStyle.OK, true).AddButton("Learn more about PhysPump", DXMessageBox.ButtonStyle.Extra, () => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("http://fabrikam.example/physpump") { UseShellExecute = true }); } catch (Exception e) { SharedResources.EventLogs.LogEvent(SharedResources.EventLogs.LogType.Exception_Handled, "browser", e.Message); } }, true).ShowDialog(800);
                    else
                    {
                        if (HW.quantities.Qs.FindAll(q => q.ClassID == ClassIDs.Defined.StepperMotorManagementQuantity).Count == 1)
                        {
                            // This menu is passed as both step arguments after HW.
                            UnderConfiguration = new PhysPump_Setup_ConfigStep(SharedResources, HW, this, this, MCqty);
                            WizardHost.GoToStep(UnderConfiguration);
                        }
                       

                    }

                })).Start();

            }

        }

    }
}
