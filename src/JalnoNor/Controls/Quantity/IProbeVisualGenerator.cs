/*
 * Edits a current-probe quantity that is measured through a voltage ADC channel. Picking a current
 * range writes the range's 1-based position into the ADC channel's "sr" property. The first
 * constructor supplies the ADC channel, the current range and the range options. The second leaves
 * them unset, so ResumeState must run before the editor or SaveState is used. SaveState and
 * ResumeState persist the ADC channel as its index in the hardware quantity list, plus the
 * selected range and the option strings.
 */
using JalnoNor.Controls;
using JalnoNor.Graphics;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Wizard;
using System;
using System.Collections.Generic;
using System.Linq;

//This is for input quantities
namespace JalnoNor.Controls.Quantity
{
    public class IProbeVisualGenerator : //custom visual for input
        QuantityVisualGenerator,
        ICompoundQuantityVisualGenerator
    {
        private LoggerTerminalQuantity adcChannel;
        private string selectedRange;
        private string[] rangeOptions;
        public IProbeVisualGenerator(SharedResources themedResources, LoggerTerminalQuantity I, LoggerTerminalQuantity V, string range, string[] rangeOptions) : base(themedResources, I)
        {
            adcChannel = V;
            selectedRange = range;
            this.rangeOptions = rangeOptions;
        }
        public IProbeVisualGenerator(SharedResources themedResources, LoggerTerminalQuantity q) : base(themedResources, q)
        {


        }
        public void SaveState(DataSaver ds)
        {

            // QIndex is stored so that ResumeState can look the channel up again in
            // HW.quantities.Qs.
            ds.Args["adc channel index"] = adcChannel.QIndex.ToString();
            ds.Args["selected range"] = selectedRange;
            DataSaver probeR = new DataSaver("range options");
            ds.Nodes.Add(probeR);
            // Options are stored as "option 0", "option 1" and so on, in a child node.
            for (int i = 0; i < rangeOptions.Length; i++)
                probeR.Args["option " + i] = rangeOptions[i];
        }

        public void ResumeState(DataSaver ds)
        {
            adcChannel = Quantity.HW.quantities.Qs[int.Parse(ds.Args["adc channel index"])];
            selectedRange = ds.Args["selected range"];

            DataSaver probeR = ds.FindNode("range options");
            List<string> ros = new List<string>();
            // The options are read back by counting the arguments, which relies on the keys being
            // numbered contiguously from 0.
            for (int i = 0; i < probeR.Args.Count; i++)
                ros.Add(probeR.Args["option " + i]);
            rangeOptions = ros.ToArray();
        }

        public override QuantityVisual MakeEditorBasic()
        {
            QuantityVisual v = QuantityVisual.BeginEditor(SharedResources, Quantity);
            v.AddDefaultHeader();
            QuantitySelector adcqSelector = v.AddDependencyEditField(Quantity, "I Probe Channel", 0, false, ClassIDs.Defined.VoltageIn);
            Quantity.OnDependencyChanged += (int depIndex) =>
            {
                if (depIndex == 0)
                {
                    adcChannel = Quantity.getDynamicDependency(0);
                    adcChannel.Usages.Add("I Probe");
                    // The "sr" value is the 1-based position of the selected range. For example,
                    // if the second option is selected, FindIndex gives 1 and "sr" becomes "2". A
                    // range absent from the options gives -1, so "sr" becomes "0".
                    adcChannel.setPropertyValue("sr", (rangeOptions.ToList().FindIndex((string ro) => ro == selectedRange) + 1).ToString());
                }
            };
            var uiSelector = (DXSelectionListBox)v.AddOptionsListField("Input Current Range", 100, false);
            // Only the first two options are listed, so at least two are required.
            for (int i = 0; i < 2; i++)
            {
                string opt = rangeOptions[i];
                DXListBoxItem lb = uiSelector.AddItem(opt, null, rangeOptions[i] == selectedRange, null, RectangularPatch.ContentAllignment.Center_ImageOnLeft, 15);
                // Copying i gives each handler its own index rather than the loop's final value.
                int finalI = i;
                lb.OnSelectedChanged += (s, e) =>
                {
                    if (lb.Selected)
                    {
                        // Only the newly selected item writes "sr"; the item being deselected does
                        // nothing.
                        adcChannel.setPropertyValue("sr", (finalI + 1).ToString());
                        selectedRange = rangeOptions[finalI];
                    }
                };
            }
            v.Fit();
            return v;
        }

        public override QuantityVisual MakeMainIcon()
        {
            return MakeInputIcon("current");
        }



    }
}
