/*
 * Configures a temperature quantity that is read through an analog input channel. StepLoaded shows
 * a busy box and, on a worker thread, starts the hardware, reads the ADC input's range options and
 * then builds the channel selector, the label and the range list. GetNextStep requires a channel
 * and a range and warns when the channel already has usages. ConfigureHardware_Core writes the
 * chosen range to the channel, records this step as a usage and returns a new thermocouple
 * quantity that depends on that channel; NotifyStepRemoved removes that usage again by the same
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalnoNor.Graphics;
using JalnoNor.Forms;
using JalnoNor.PhysLoggerMath;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Controls;
using JalnoNor.Hardware;
namespace JalnoNor.Wizard
{
    public class TemperatureInputConfigurationStep : WizardQuantityConfigurationStep
    {
        AnalogInputChannelSelector analogChannelSelector;
        DXControl rangeL;
        DXControl SelectedLabel;
        DXSelectionListBox tempRangeSelector;
        public override string BackText => "Cancel";
        public override string NextText => "Next";
        /// <summary>
        /// Filled in StepLoaded with one rs property value for each count in the ADC's spr
        /// property.
        /// </summary>
        List<string> adcRangeOptions = new List<string> { };
        /// <summary>
        /// An item's position in these two parallel lists is the value written as the channel's sr
        /// property and the index used to pick the short label, so both lists must keep the same
        /// order.
        /// </summary>
        List<string> tempRangeOptions = new string[] { "[-260 °C, 750 °C] >1 °C resolution", "[-260 °C, 200 °C] <1 °C resolution", "[-20 °C, 20 °C] <.0.02°C resolution" }.ToList();
        List<string> tempRangeOptionsShort = new string[] { "[-260 °C, 750 °C]", "[-260 °C, 200 °C]", "[-20 °C, 20 °C]" }.ToList();
        /// <summary>
        /// -1 means no range has been picked, and GetNextStep refuses to continue until a list item
        /// sets it.
        /// </summary>
        int selectedTempRange = -1;
        public TemperatureInputConfigurationStep(SharedResources themedResources, string name, PhysLoggerHW HW) : base(themedResources, name, HW, QuantityOptions.Temperature)
        {
        }
        protected override void StepLoaded()
        {
            // The busy box stays open while the worker thread runs; that thread closes it and then
            // calls BeginControls.
            var waitBox = DXMessageBox.Build(SharedResources,DXMessageBox.Preset.Busy,"Please wait while PhysLogger sets up a couple of things").ShowDialog(true);
            new System.Threading.Thread(() =>
            {
                HW.begin(false);
                // The first quantity with the ADC input class ID supplies the options, and spr
                // gives their count: an spr of 3 adds the values of rs0, rs1 and rs2.
                var adc = HW.quantities.Qs.ToList().Find(q => q.ClassID == ClassIDs.Defined.ADCInput);
                var spr = int.Parse(adc.getPropertyValue("spr"));
                for (int i = 0; i < spr; i++)
                    adcRangeOptions.Add(adc.getPropertyValue("rs" + i));
                waitBox.CloseDialog();
                BeginControls();
            }).Start();
        }
        private void BeginControls()
        {
            Name = "Select an Input channel";
            // The label shows the selected channel, and GetCompleteConfiguredName later reads its
            // text.
            SelectedLabel = new RectangularPatch("selected", SharedResources,new VisualState() { Height = 40, Width = this.Width-350, 
                Text = new DXString(SharedResources,"",10) {Text = "Select a channel",DXFont = SharedResources.GetSharedFont(26,"ARIAL") } }) ;
            analogChannelSelector = new AnalogInputChannelSelector(SharedResources,Width-300,0,HW);
            analogChannelSelector.OnSelectionChanged += (object s, EventArgs e) =>
            {
                SelectedLabel.VisualStates.SetText(analogChannelSelector.Selection);
            };
            rangeL = new RectangularPatch("range label", SharedResources, new VisualState() { Top=SelectedLabel.Bottom+50, Width = SelectedLabel.Width,Height=30,
                Text = new DXString(SharedResources,"", 10) {  Text = "Input Temperature Range", DXFont = SharedResources.GetSharedFont(18, "ARIAL") } });
            tempRangeSelector = new DXSelectionListBox("range selector", SharedResources, 0, rangeL.Bottom + 5, rangeL.Width, 100, 24 , true);
            for (int i = 0; i < tempRangeOptions.Count; i++)
            {
                var a = tempRangeSelector.AddItem(tempRangeOptions[i], null, false, null, RectangularPatch.ContentAllignment.Center_ImageOnLeft, 15);
                // A for loop shares one variable across iterations, so finalI gives each handler
                // its own index: picking the second item sets selectedTempRange to 1.
                int finalI = i;
                a.OnSelected += (object s, EventArgs e) => selectedTempRange = finalI;
            }
            analogChannelSelector.OnSelectionChanged += (object s, EventArgs e) =>
            {
                SelectedLabel.VisualStates.SetText(analogChannelSelector.Selection);
            };
            AddDXControl(SelectedLabel);
            AddDXControl(rangeL);
            AddDXControl(tempRangeSelector);
            AddDXControl(analogChannelSelector);
            // After DistributeVertically places the label and the range list, the range label is
            // moved to 10 pixels above the list.
            DistributeVertically(new DXControl[] { SelectedLabel, tempRangeSelector });
            rangeL.VisualStates.SetTop(tempRangeSelector.Top - rangeL.Height - 10);
        }

        /// <summary>
        /// Checks in order that a channel is chosen, that a range is chosen and that the channel is
        /// unused. On a conflict the user may share the channel; that button marks setup complete
        /// and navigates by itself, so this method still returns null.
        /// </summary>
        public override WizardStep GetNextStep()
        {
            if(analogChannelSelector.SelectedQuantity==null)
            {
                DXMessageBox.Build(SharedResources,DXMessageBox.Style.Error)
                    .SetTitle("Can't continue")
                    .SetMessage("Kindly select the channel where you have or will connect the sensor.")
                    .AddButton("OK", DXMessageBox.ButtonStyle.OK, true)
                    .ShowDialog(800);
                return null;
            }
            else if(selectedTempRange<0)
            {
                DXMessageBox.Build(SharedResources, DXMessageBox.Style.Error)
                    .SetTitle("Can't continue")
                    .SetMessage("Kindly select an input range as well.")
                    .AddButton("OK", DXMessageBox.ButtonStyle.OK, true)
                    .ShowDialog(800);
                return null;
            }
            else if(analogChannelSelector.SelectedQuantity.Usages.Count>0)
            {
                DXMessageBox.Build(SharedResources, DXMessageBox.Style.Error)
                    .SetTitle("Can't continue")
                    .SetMessage("This input channel is being used some where else. It might conflict with the previous settings:\n" + string.Join("\n", analogChannelSelector.SelectedQuantity.Usages.Select(u => " > " + u.Replace("\n", " "))))
                    .AddButton("Select another channel", DXMessageBox.ButtonStyle.OK, true)
                    .AddButton("Use at both places",DXMessageBox.ButtonStyle.Cancel,()=> {
                        UserSetupComplete = true;
                        WizardHost.GoToStep(DefaultNextStep);
                    },true)
                    .ShowDialog(800);
                return null;
            }
            else
            {
                UserSetupComplete = true;
                return DefaultNextStep;
            }
        }
        /// <summary>
        /// Writes the range index to the channel's sr property (the second option writes "1") and
        /// adds this step's name to the channel's usages, which GetNextStep in later steps counts
        /// as a conflict. The new quantity takes the channel as dependency 0, and its visual
        /// generator is tied to both.
        /// </summary>
        public override LoggerTerminalQuantity ConfigureHardware_Core()
        {
            analogChannelSelector.SelectedQuantity.setPropertyValue("sr", selectedTempRange.ToString());
            analogChannelSelector.SelectedQuantity.Usages.Add(GetCompleteConfiguredName());
            var newQ = HW.MakeNewQuantity(ClassIDs.Defined.TThermocoupleThermistor, true);
            newQ.Visual = new Controls.Quantity.PhysThermVisualGenerator(SharedResources,newQ, analogChannelSelector.SelectedQuantity);
            newQ.Title = MultilingualText.Parse(SharedResources,"Temperature");
            newQ.Symbol = "T";
            newQ.setPropertyValue("type", "AD8495-K");
            newQ.setDependency(0, analogChannelSelector.SelectedQuantity);
            newQ.Unit = UnitCollection.Create(UnitCollection.UnitTypesEnum.Temperature, "ºC");
            return newQ;
        }

        public override void NotifyStepRemoved()
        {
            // Removal matches by string, so the label text, the range and UserSetupComplete must
            // not have changed since ConfigureHardware_Core, or the usage is not found.
            analogChannelSelector.SelectedQuantity.Usages.Remove(GetCompleteConfiguredName());
        }

        /// <summary>
        /// Returns an empty string until setup is complete; after that it returns three
        /// CRLF-separated lines: a fixed title, the channel label text and the short range, for
        /// example "[-20 °C, 20 °C]" for range 2.
        /// </summary>
        public override string GetCompleteConfiguredName() => UserSetupComplete ? "Temperature input\r\n" + SelectedLabel.VisualStates.CurrentVisualState.Text.Text + "\r\n" + tempRangeOptionsShort[selectedTempRange] : "";
    }
}
