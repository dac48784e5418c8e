/*
 * Configurations that give the wizard a quantity without user input.
 * RawADCPreProgrammedConfiguration starts the hardware and takes the given ADC input channel. It
 * reads that channel's voltage ranges and picks one for the requested voltage. It then sets the
 * channel's title and voltage unit, and stores the channel in MainQuantity.
 */
using JalnoNor.Controls.Quantity;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath.Quantity;
using System;
using System.Collections.Generic;

namespace JalnoNor.Wizard
{
    public class PreProgrammedQuantityConfiguration : IQuantityConfigurationInfo
    {
        public LoggerTerminalQuantity MainQuantity { get; set ; }
        public PhysLoggerHW HW { get; set; }

        public PreProgrammedQuantityConfiguration(PhysLoggerHW HW)
        {
            this.HW = HW;
        }

        public virtual void ConfigureHardware()
        {
        }
    }
    public class RawADCPreProgrammedConfiguration : PreProgrammedQuantityConfiguration
    {
        int channel;
        float voltageRange;
        string title;
        public RawADCPreProgrammedConfiguration(PhysLoggerHW HW, int channel, float voltageRange, String title) : base(HW)
        {
            this.channel = channel;
            this.voltageRange = voltageRange;
            this.title = title;
        }
        public override void ConfigureHardware()
        {
            var voltageRanges = new List<float>();
            HW.begin();
            // channel counts only ADC inputs, in their order in Qs, and an index past their count
            // throws.
            MainQuantity = HW.quantities.Qs.FindAll((q) => q.ClassID == PhysLoggerMath.Quantity.ClassIDs.Defined.ADCInput)[channel];
            // "spr" gives the number of ranges, and each one is read from the property "rs" +
            // index.
            var numRanges = int.Parse(MainQuantity.getPropertyValue("spr"));
            for (int i = 0; i < numRanges; i++)
            {
                var voltageRangeStr = MainQuantity.getPropertyValue("rs" + i);
                // An "auto" range is stored as 0, so it keeps its place in the list.
                if (voltageRangeStr.ToLower() == "auto")
                {
                    voltageRanges.Add(0); continue;
                }
                // After the first two characters are dropped, units and signs are removed and "m"
                // becomes "e-3", so "500m" parses as 0.5.
                String vrange = voltageRangeStr.Substring(2).ToLower().Replace("v", "").Replace("+", "").Replace("-", "").Replace("m", "e-3"); //remove the voltage units
                voltageRanges.Add((float)double.Parse(vrange));//add the numeric bit of the voltage range
            }
            // A later index j replaces bestInd only if its range is at least the requested voltage
            // and exceeds it by less than the current best. For example, ranges 10, 5 and 1 with a
            // request of 4 give index 1.
            int bestInd = 0;
            for (int j = 0; j < numRanges; j++)
            {
                if (voltageRanges[j] >= voltageRange)
                {
                    if (voltageRanges[j] - voltageRange < voltageRanges[bestInd] - voltageRange)
                        bestInd = j;
                }
            }
            MainQuantity.setPropertyValue("sr", bestInd.ToString());
            MainQuantity.Title = MultilingualText.Parse(MainQuantity.SharedResources, title);
            MainQuantity.Unit = UnitCollection.Create(UnitCollection.UnitTypesEnum.voltage);
        }
    }
}
