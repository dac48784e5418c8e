/*
 * Builds the editor for a Hall sensor quantity. It has a channel field restricted to voltage-input
 * quantities and a two-item range list. The range list reads and writes the ADC channel's "sr"
 * property as a 1-based index. The ADC channel is supplied by the three-argument constructor or
 * restored by ResumeState from its saved index, and it must be set before the editor is built.
 */
using JalnoNor.Graphics;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Wizard;
using System;

namespace JalnoNor.Controls.Quantity
{
    //This is for input quantities
    public class PhysHallVisualGenerator : //custom visual for input
        QuantityVisualGenerator,
        ICompoundQuantityVisualGenerator
    {
        private LoggerTerminalQuantity adcChannel; 
        private LoggerTerminalQuantity hall;
        /// <summary>
        /// The list position plus one is the value written to "sr".
        /// </summary>
        private string[] rangeOptions = { "-1T to 1T", "-0.1T to 0.1T" };
        public PhysHallVisualGenerator(SharedResources themedResources, LoggerTerminalQuantity hall) : base(themedResources, hall)
        {
            this.hall = hall;
        }
        public PhysHallVisualGenerator(SharedResources themedResources, LoggerTerminalQuantity adc, LoggerTerminalQuantity hall) : this(themedResources, hall)
        {
            adcChannel = adc;
        }

        public override QuantityVisual MakeEditorBasic()
        {
            QuantityVisual v = QuantityVisual.BeginEditor(SharedResources, Quantity);
            v.AddDefaultHeader();
            v.AddDependencyEditField(hall, "PhysHall Channel", 0, false, ClassIDs.Defined.VoltageIn);
            var rangeList = (DXSelectionListBox)v.AddOptionsListField("Range", 100, false);
            // "sr" is 1-based, so "2" marks the second option (index 1) as selected. int.Parse
            // throws if the property is not numeric.
            int currI = int.Parse(adcChannel.getPropertyValue("sr")) - 1;
            for (int i = 0; i < 2; i++)
            {
                int finalI = i;
                rangeList.AddItem(rangeOptions[i], null, currI == i, null, RectangularPatch.ContentAllignment.Fill_ImageOnLeft, 7).OnSelected += (s, e) =>
                {
                    // Selecting item i writes i + 1, the inverse of the reading above.
                    adcChannel.setPropertyValue("sr", (finalI + 1).ToString());
                };
            }
            v.Fit();
            return v;
        }

        public override QuantityVisual MakeMainIcon()
        {
            return MakeInputIcon("magneticflux");
        }

        public void SaveState(DataSaver ds)
        {
            //adc channels
            ds.Args["adc channel index"] = adcChannel.QIndex.ToString();
        }

        public void ResumeState(DataSaver ds)
        {
            //adc channels
            adcChannel = Quantity.HW.quantities.Qs[int.Parse(ds.Args["adc channel index"])];
        }
    }
}
