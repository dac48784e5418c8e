using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using JalnoNor;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath.Quantity;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The emulation lists are static, and virtual loggers made at once by other tests slow the
    /// replies past their timeouts, so these tests run alone.
    /// </summary>
    [CollectionDefinition("emulation", DisableParallelization = true)]
    public class EmulationCollection { }

    /// <summary>
    /// The console's "emulate" queues devices in PhysLoggerMachine; "scan the bus" (MainForm.BottomPaneActions.cs
    /// fastListAction → RescanTheBusWithUIUpdate → UpdateDevicesAfterBusRescan) attaches them.
    /// </summary>
    [Collection("emulation")]
    public class EmulatedDevicesTests
    {
        static PhysLoggerHW Connect() =>
            VirtualPhysLoggerHW.Create(ProgramResources.Shared, new SerialInstrumentFinder.VirtualDevice { InstrumentName = "virtual" });

        /// <summary>HW.begin(true) rescans the bus and reads the quantities and devices anew.</summary>
        static (List<LoggerTerminalQuantity> qs, List<PhysInstrumentDevice> devs) Rescan(PhysLoggerHW hw, params string[] emulate)
        {
            PhysLoggerMachine.DevicesToEmulate.AddRange(emulate);
            Assert.True(hw.begin(true));
            return (hw.quantities.Qs, hw.Devices);
        }

        [Fact]
        public void AnEmulatedPhysWattAttachesOnceWithItsQuantities()
        {
            var hw = Connect();
            var (qs, devs) = Rescan(hw, "PhysWatt");
            var dev = Assert.Single(devs);
            Assert.Equal("PhysWatt", dev.ParseName());
            Assert.Equal(9, dev.Quantities.Count);

            // A repeated rescan attaches nothing more.
            var (qs2, devs2) = Rescan(hw);
            Assert.Single(devs2);
            Assert.Equal(qs.Count, qs2.Count);
        }

        /// <summary>ControlMenu.cs Current/Power look for a PhysWattManager quantity.</summary>
        [Fact]
        public void ControlCurrentAndPowerFindThePhysWattOnlyWhenItIsAttached()
        {
            var (qs, _) = Rescan(Connect());
            Assert.Null(qs.Find(q => q.ClassID == ClassIDs.Defined.PhysWattManager));

            var hw = Connect();
            (qs, _) = Rescan(hw, "PhysWatt");
            var manager = qs.Find(q => q.ClassID == ClassIDs.Defined.PhysWattManager);
            Assert.NotNull(manager);
            var current = manager.GetManagedQuantities()[1];
            Assert.Equal(ClassIDs.Defined.PhysWattChannelCurrent, (ClassIDs.Defined)current.ClassID);
            // The output is set and read back (the emulated supply adds up to 2 % ripple).
            current.setValue(0.5f);
            Assert.InRange(hw.makeValueNTimes(current, 1, 0), 0.48f, 0.52f);
        }

        /// <summary>ControlMenu.cs Rotation/Flow rate and ControlRotation_Constant_ConfigStep.</summary>
        [Fact]
        public void ControlRotationFindsTheEmulatedMotorControllerAndItsManager()
        {
            var hw = Connect();
            var (qs, devs) = Rescan(hw, "SMC");
            var smc = devs.Find(d => d.TryGetClassID() == ClassIDs.Defined.StepperMotorManagementQuantity);
            Assert.NotNull(smc);
            Assert.Single(qs.FindAll(q => q.ClassID == ClassIDs.Defined.StepperMotorManagementQuantity));
            Assert.Equal(ClassIDs.Defined.StepperMotorManagementQuantity, (ClassIDs.Defined)smc.TryGetManager().ClassID);
            var speed = smc.Quantities.Find(q => q.ClassID.ID == ClassIDs.Defined.StepperMotorSpeedQuantity);
            speed.setValue(2);
            Assert.Equal(2, hw.makeValueNTimes(speed, 1, 0));
            Assert.NotNull(smc.Quantities.Find(q => q.ClassID.ID == ClassIDs.Defined.StepperMotorPositionQuantity));
        }

        /// <summary>The PhysCloud widget (MainForm.ExtensionsMenu.cs) looks for a CloudHeader device.</summary>
        [Fact]
        public void ThePhysCloudWidgetFindsTheEmulatedPhysCloud()
        {
            var hw = Connect();
            var (_, devs) = Rescan(hw, "PhysCloud");
            var cloud = devs.Find(d => d.TryGetClassID() == ClassIDs.Defined.CloudHeader);
            Assert.Equal("PhysCloud", cloud.ParseName());
            Assert.Equal(9, cloud.Quantities.Count);
        }

        /// <summary>
        /// The console lets the user select a PhysUI page quantity, which answers no property; a
        /// get answers empty through the virtual logger, and the unit answers on.
        /// </summary>
        [Fact]
        public void APhysUIPageQuantityAnswersNoPropertyAndTheUnitAnswersOn()
        {
            var (qs, _) = Rescan(Connect(), "PhysUI");
            Assert.Equal("", qs.Find(q => q.ClassID == ClassIDs.Defined.UIExtensionPage).getPropertyValue("dep0"));
            Assert.Equal("480", qs.Find(q => q.ClassID == ClassIDs.Defined.UIExtensionUnit).getPropertyValue("width"));
        }

        /// <summary>The PhysCloud configure dialog (CloudWidget2) asks the header quantity; it answers from the Wi-Fi settings.</summary>
        [Fact]
        public void ThePhysCloudHeaderAnswersFromTheWiFiSettings()
        {
            var hw = Connect();
            var (_, devs) = Rescan(hw, "PhysCloud");
            var header = devs.Find(d => d.TryGetClassID() == ClassIDs.Defined.CloudHeader).TryGetManager();
            hw.OnStateChanged += (s, e) => { };
            Assert.True(header.setPropertyValue("user name", "lab", 3000));
            Assert.Equal("lab", header.getPropertyValue("user name", 3000));
            Assert.Equal("Virtual WiFi 1", header.getPropertyValue("ssid0", 3000));
        }

        /// <summary>Console "Emulate Class ID" with the ID of quantities/EmulatedSensor/qDef.plf.</summary>
        [Fact]
        public void AnEmulatedClassIdWithAShippedDefinitionBecomesAGenericQuantity()
        {
            var sr = ProgramResources.Shared;
            string link = Path.Combine(Directory.GetCurrentDirectory(), "quantities");
            if (!Directory.Exists(link))
                Directory.CreateSymbolicLink(link, Path.Combine(Path.GetDirectoryName(typeof(EmulatedDevicesTests).Assembly.Location), "..", "..", "..", "..", "..", "src", "quantities"));
            Assert.NotNull(sr.GetQDef(29));

            var hw = Connect();
            PhysLoggerMachine.CIDsToEmulate.Add(29);
            var (qs, devs) = Rescan(hw);
            var q = Assert.Single(Assert.Single(devs).Quantities);
            q.Visual = JalnoNor.Controls.Quantity.QuantityVisualGenerator.Create(sr, q);
            Assert.IsType<GenericClassIDs>(q.ClassID);
            Assert.Equal("EmulatedSensor", q.ClassID.ToString());
        }

        /// <summary>XYJoyPad.beginQuantities has the logger make two StepperMotorDisplacementQuantity axis targets.</summary>
        [Fact]
        public void TheVirtualLoggerMakesTheJoypadsAxisTargets()
        {
            var hw = Connect();
            Rescan(hw);
            var host = ((VirtualPhysLoggerHW)hw).Machine.physInstrumentHost;
            var target = host.makeQuantity(ClassIDs.Defined.StepperMotorDisplacementQuantity);
            target.setValue(3);
            Assert.Equal(3, target.getValue());
        }

        /// <summary>A quantity dropped on the PhysCloud widget (CloudWidget2.DropQuantity) takes a free cloud channel, which is set when the workspace state is saved.</summary>
        [Fact]
        public void AQuantityDroppedOnThePhysCloudWidgetHasItsCloudChannelWhenTheStateIsSaved()
        {
            var hw = Connect();
            var (qs, devs) = Rescan(hw, "PhysCloud");
            var cloud = devs.Find(d => d.TryGetClassID() == ClassIDs.Defined.CloudHeader);
            var column = new JalnoNor.Widgets.Cloud.QuantityColumn("column", ProgramResources.Shared, 0, 300, 400);
            var saved = new List<LoggerTerminalQuantity>();
            hw.OnStateChanged += (s, e) => saved.Add(column.SurrogateCloudQuantity);

            column.SetupQuantityDataChannel(cloud, qs[1], null);
            Assert.Contains(column.SurrogateCloudQuantity, cloud.Quantities);
            Assert.NotEmpty(saved);
            Assert.All(saved, q => Assert.Same(column.SurrogateCloudQuantity, q));
        }

        /// <summary>Control → Current/Power (OutputVCPConfigurationStep.ConfigurePhysWatt) links a PhysWatt channel to the slider's quantity; the logger keeps it following, and it reads back.</summary>
        [Fact]
        public void ControlCurrentAndPowerSetThePhysWattFromTheSliderAndReadItBack()
        {
            var hw = Connect();
            var (qs, _) = Rescan(hw, "PhysWatt");
            var manager = qs.Find(q => q.ClassID == ClassIDs.Defined.PhysWattManager);
            var pw = manager.GetManagedQuantities();
            hw.OnStateChanged += (s, e) => { };
            // The logger's two voltage outputs stand in for the sliders' quantities (making one shows a notification).
            var currentSlider = qs[5];
            var powerSlider = qs[6];
            currentSlider.setValue(2.5f);
            powerSlider.setValue(7);

            JalnoNor.Wizard.OutputVCPConfigurationStep.ConfigurePhysWatt(manager, JalnoNor.Wizard.WizardQuantityConfigurationStep.QuantityOptions.Current, pw[0], currentSlider, 0, 3.5f, "PhysWatt A\nCC");
            JalnoNor.Wizard.OutputVCPConfigurationStep.ConfigurePhysWatt(manager, JalnoNor.Wizard.WizardQuantityConfigurationStep.QuantityOptions.Power, pw[3], powerSlider, 0, 10, "PhysWatt B\nCP");
            System.Threading.Thread.Sleep(1500);

            // The emulated supply adds up to 2 % ripple.
            Assert.InRange(hw.makeValueNTimes(pw[1], 1, 0), 2.45f, 2.55f);
            Assert.InRange(hw.makeValueNTimes(pw[5], 1, 0), 6.86f, 7.14f);
        }

        /// <summary>The channel step before the function generator's live editor, on PhysWatt A.</summary>
        class PhysWattChannelStep : JalnoNor.Wizard.Output_FunctionGenerator_ConfigStep
        {
            public override LoggerTerminalQuantity SelectedOutputChannel { get; }
            public PhysWattChannelStep(LoggerTerminalQuantity manager) : base(ProgramResources.WithForm, "channel", manager.HW, null, null, manager, JalnoNor.Wizard.WizardQuantityConfigurationStep.QuantityOptions.Voltage)
                => SelectedOutputChannel = manager.GetManagedQuantities()[0];
        }

        /// <summary>The function generator's live editor for Voltage on an emulated PhysWatt's A.</summary>
        static JalnoNor.Wizard.OutputVCP_ConstantOutput_FunctionGenerator_LiveEditor_ConfigStep LiveEditorOnPhysWattA()
        {
            var hw = VirtualPhysLoggerHW.Create(ProgramResources.WithForm, new SerialInstrumentFinder.VirtualDevice { InstrumentName = "virtual" });
            var (qs, _) = Rescan(hw, "PhysWatt");
            hw.OnStateChanged += (s, e) => { };
            var manager = qs.Find(q => q.ClassID == ClassIDs.Defined.PhysWattManager);
            return new JalnoNor.Wizard.OutputVCP_ConstantOutput_FunctionGenerator_LiveEditor_ConfigStep(ProgramResources.WithForm, hw, new PhysWattChannelStep(manager), null, manager, JalnoNor.Wizard.WizardQuantityConfigurationStep.QuantityOptions.Voltage);
        }

        /// <summary>Control → Voltage on a PhysWatt → function generator: a triangle, like a sawtooth, runs from the offset to offset + amplitude, which is the span of its sliders.</summary>
        [Fact]
        public void AFunctionGeneratorsTriangleOnAPhysWattSpansItsAmplitudeAboveTheOffset()
        {
            var editor = LiveEditorOnPhysWattA();
            editor.SelectedFunction = JalnoNor.Wizard.Output_FunctionGenerator_ConfigStep.FunctionTypeEnum.Triangular;
            editor.SelectedAmplitude = 5;
            editor.SelectedOffset = 0;
            editor.ConfigureHardware_Core();

            Assert.Equal(5, ((JalnoNor.Widgets.UserControlledSlider)editor.Sliders[1]).max);
        }

        /// <summary>The live editor's preview runs while its step is shown, and stands still once the step is left (Back, Cancel) until it is shown again.</summary>
        [Fact]
        public void TheFunctionGeneratorsPreviewStandsStillWhileItsStepIsLeft()
        {
            var editor = LiveEditorOnPhysWattA();
            var time = (LoggerTerminalQuantity)editor.GetType().GetField("time", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(editor);
            editor.StepLoaded_Base();
            editor.StepReloaded();
            System.Threading.Thread.Sleep(300);
            editor.StepUnloaded();
            System.Threading.Thread.Sleep(100);
            float left = time.getValue();
            System.Threading.Thread.Sleep(300);
            float later = time.getValue();
            editor.StepReloaded();
            System.Threading.Thread.Sleep(300);
            float shownAgain = time.getValue();
            editor.ConfigureHardware_Core();

            Assert.True(left > 0);
            Assert.Equal(left, later);
            Assert.True(shownAgain > later);
        }

        /// <summary>The XY joypad's settings give an axis the emulated SMC (XYJoyPadVisualEditor.XManager): the motor's displacement follows the axis target.</summary>
        [Fact]
        public void TheJoypadsAxisMovesTheEmulatedMotor()
        {
            var hw = Connect();
            var (_, devs) = Rescan(hw, "SMC");
            var smc = Assert.Single(devs);
            hw.OnStateChanged += (s, e) => { };
            // Any quantity the logger holds can be the axis target; the motor's speed quantity is one.
            var x = smc.Quantities.Find(q => q.ClassID.ID == ClassIDs.Defined.StepperMotorSpeedQuantity);
            new JalnoNor.Widgets.XYJoyPadVisualEditor(ProgramResources.Shared, hw, x, null) { XManager = smc };
            x.setValue(3);
            System.Threading.Thread.Sleep(1500);

            var displacement = smc.Quantities.Find(q => q.ClassID == ClassIDs.Defined.StepperMotorDisplacementQuantity);
            Assert.Equal(3, hw.makeValueNTimes(displacement, 1, 0));
        }

        /// <summary>Measure → Resistance: RProbeConfigurationStep's chain gives Rx = 7500·Vx / (1.24 − Vx) on the logger.</summary>
        [Fact]
        public void TheResistanceProbeGivesRxFromTheChannelVoltage()
        {
            var sr = ProgramResources.WithForm;
            var hw = VirtualPhysLoggerHW.Create(sr, new SerialInstrumentFinder.VirtualDevice { InstrumentName = "virtual" });
            var (qs, _) = Rescan(hw, "SMC");
            hw.OnStateChanged += (s, e) => { };
            // The emulated SMC's speed quantity keeps the value it is set to and takes the step's
            // "sr" property, so it stands in for the probe's channel, at Vx = 0.31 V.
            var vx = qs.Find(q => q.ClassID == ClassIDs.Defined.StepperMotorManagementQuantity);
            vx.setValue(0.31f);
            // The channel and range the user picks on the step's page.
            var step = new JalnoNor.Wizard.RProbeConfigurationStep(sr, "R Probe", hw);
            var selector = new JalnoNor.Wizard.AnalogInputChannelSelector(sr, 0, 0, hw);
            selector.GetType().GetProperty("SelectedQuantity").SetValue(selector, vx);
            step.GetType().GetField("analogChannelSelector", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(step, selector);
            step.GetType().GetField("selectedRange", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(step, 0);

            var rx = step.ConfigureHardware_Core();
            Assert.Equal(2500f, hw.makeValueNTimes(rx, 1, 0), 1f);
        }

        /// <summary>Control → Flow rate (Phys_SyringePump.cs): the pump's last step turns the slider's flow into the SMC's speed.</summary>
        [Fact]
        public void TheSyringePumpDrivesTheEmulatedMotorAtTheSlidersFlow()
        {
            var hw = VirtualPhysLoggerHW.Create(ProgramResources.WithForm, new SerialInstrumentFinder.VirtualDevice { InstrumentName = "virtual" });
            var (qs, _) = Rescan(hw, "SMC");
            hw.OnStateChanged += (s, e) => { };
            var manager = qs.Find(q => q.ClassID == ClassIDs.Defined.StepperMotorManagementQuantity);
            // As ControlMenu starts the pump's steps; the last one builds the quantities.
            JalnoNor.Wizard.WizardStep step = new JalnoNor.Wizard.PhysPump_Setup_ConfigStep(ProgramResources.WithForm, hw, null, null, manager);
            while (step.DefaultNextStep != null) step = step.DefaultNextStep;
            var pump = (JalnoNor.Wizard.PhysPumpConfigStep)step;
            pump.SelectedUnit = UnitCollection.Create(UnitCollection.UnitTypesEnum.FlowRate, "ml/min").Selected;
            // 5.5347 ml/min through the default 3 mm syringe moves the plunger 13.05 mm/s, 2.7 mm a
            // turn: the motor's max v, 30.37 rad/s.
            pump.SelectedRangeMin = -5.5347f;
            pump.SelectedRangeMax = 5.5347f;
            pump.SelectedDefaultOutput = 5.5347f;
            pump.ConfigureHardware_Core();
            System.Threading.Thread.Sleep(1500);

            Assert.InRange(hw.makeValueNTimes(manager, 1, 0), 30.2f, 30.5f);
        }

        /// <summary>Control → Flow rate: the syringe's diameter step, shown again (Back) after 10 mm was chosen, still takes a smaller diameter.</summary>
        [Fact]
        public void TheSyringeDiameterStepShownAgainTakesASmallerDiameter()
        {
            var step = new JalnoNor.Wizard.PhysPump_SyringeDia_ConfigStep(ProgramResources.WithForm, null, null, null);
            JalnoNor.Controls.DXNumericUpdown field() => (JalnoNor.Controls.DXNumericUpdown)typeof(JalnoNor.Wizard.PhysPump_SyringeDia_ConfigStep).GetField("NUD", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(step);
            step.StepReloaded();
            field().Value = 10;
            step.StepReloaded();
            field().Value = 5;
            Assert.Equal(5, step.SyringeDiaMM);
        }
    }
}
