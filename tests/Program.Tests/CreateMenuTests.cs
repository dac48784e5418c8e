using System.Reflection;
using System.Threading;
using JalnoNor;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Wizard;
using Xunit;

namespace Program.Tests
{
    [Collection("virtual logger")]
    public class CreateMenuTests
    {
        /// <summary>Records where the wizard is sent, as the wizard form would show it.</summary>
        class Host : IWizardHost
        {
            public WizardStep Step;
            public readonly ManualResetEvent Ended = new ManualResetEvent(false);
            public string Title { get; set; }
            public void GoToStep(WizardStep step) => Step = step;
            public void BeginPhysLogger(PhysLoggerHW HW, PhysLoggerHW.HWSession session) => Ended.Set();
            public void BeginPhysLogger(PhysLoggerHW HW, LayoutSetup selectedLayout = null) => Ended.Set();
        }

        /// <summary>Create → PID controller: the analog input step leads to the PID step, which makes the PID on that input and the setpoint slider.</summary>
        [Fact]
        public void ThePidControllerTakesTheChosenInputAndTheSetpointSlider()
        {
            var sr = ProgramResources.WithForm;
            var hw = VirtualPhysLoggerHW.Create(sr, new SerialInstrumentFinder.VirtualDevice { InstrumentName = "virtual" });
            Assert.True(hw.begin(true));
            hw.OnStateChanged += (s, e) => { };
            var host = new Host();
            var menu = new CreateMenu(sr, hw) { WizardHost = host };
            typeof(CreateMenu).GetMethod("BeginCreateMenu", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(menu, new object[] { CreateOptions.PIDController });
            // Channel A in its first range, as picked on the input step's page.
            var input = Assert.IsType<RawADCInputConfigurationStep>(host.Step);
            var selector = new AnalogInputChannelSelector(sr, 0, 0, hw);
            typeof(AnalogInputChannelSelector).GetProperty("SelectedQuantity").SetValue(selector, hw.quantities.Qs[1]);
            typeof(RawADCInputConfigurationStep).GetField("analogChannelSelector", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(input, selector);
            typeof(RawADCInputConfigurationStep).GetField("selectedRange", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(input, 0);

            var step = Assert.IsType<CreatePIDControllerConfigStep>(input.DefaultNextStep);
            step.WizardHost = host;
            Assert.Null(step.GetNextStep());
            Assert.True(host.Ended.WaitOne(10000));

            var pid = step.MainQuantity;
            Assert.Equal(ClassIDs.Defined.PID, (ClassIDs.Defined)pid.ClassID);
            Assert.Same(hw.quantities.Qs[1], pid.DynamicDependencyCache[0]);
            Assert.Same(((JalnoNor.Widgets.HorizontalSlider)Assert.Single(step.GetWidgets())).TargetQuantity, pid.DynamicDependencyCache[1]);

            // The wizard gave the logger a session; it is left without one, as "clean session" leaves it.
            hw.ClearSession();
            Thread.Sleep(200);
        }
    }
}
