/*
 * Builds the editor for a syringe pump. The generator's quantity is the slider's target quantity,
 * and the title, symbol and unit fields edit that quantity. The syringe diameter field converts
 * millimeters to a cross-sectional area in square meters, stores it as constant dependency 1 of
 * the flow-rate quantity, and rescales the slider limits by the ratio of new to old area. The
 * Power toggle writes "en" on the separate on/off quantity. Four quantities are persisted by
 * index; the two-argument constructor leaves them unset until ResumeState.
 */
using JalnoNor.Graphics;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Widgets;
using JalnoNor.Wizard;
using System;

namespace JalnoNor.Controls.Quantity
{
    public class PhysPumpVisualGenerator : QuantityVisualGenerator, ICompoundQuantityVisualGenerator
    {
        private LoggerTerminalQuantity physPumpQuantity; //This is the on/off terminal
        private LoggerTerminalQuantity linVinSI_FlowRateInSIByAreaInSI;
        private LoggerTerminalQuantity angVinSI;
        private UserControlledSlider slider;
        private LoggerTerminalQuantity sliderQuantity;
        public PhysPumpVisualGenerator(SharedResources themedResources, LoggerTerminalQuantity physPumpQuantity, LoggerTerminalQuantity angVinSI, LoggerTerminalQuantity linVinSI_FlowRateInSIByAreaInSI, float minAngSpeed, float maxAngSpeed, UserControlledSlider slider) : base(themedResources, slider.TargetQuantity)
        {
            this.physPumpQuantity = physPumpQuantity;
            this.linVinSI_FlowRateInSIByAreaInSI = linVinSI_FlowRateInSIByAreaInSI;
            this.slider = slider;
            sliderQuantity = slider.TargetQuantity;
            this.angVinSI = angVinSI;
        }
        public PhysPumpVisualGenerator(SharedResources themedResources, LoggerTerminalQuantity theQuantity)
            : base(themedResources, theQuantity)
        {

        }
        public override QuantityVisual MakeEditorBasic()
        {
            QuantityVisual v = QuantityVisual.BeginEditor(SharedResources, sliderQuantity);
            v.AddTitle(sliderQuantity.Title);
            v.AddPropertyEditField("Title", "title", false);
            v.AddPropertyEditField(sliderQuantity, "Symbol", "symbol", false);
            v.AddUnitEditField();
            // The stored area A = pi * d^2 / 4 is in square meters, so d = sqrt(4A / pi) in
            // meters, times 1000 for millimeters. For example, A = 7.854e-5 gives 0.01 m, which is
            // 10 mm.
            float lastSetDia = (float)Math.Sqrt(linVinSI_FlowRateInSIByAreaInSI.getConstantDependency(1) / Math.PI * 4) * 1000; //milimeters
            v.AddValueEditField("Syringe Diameter (mm)", lastSetDia, (newDiaMM) =>
            {
                // Zero and negative diameters are rejected, since a zero area cannot be used to
                // rescale the slider limits.
                if (newDiaMM <= 0) return false;
                // For example, 10 mm becomes 10 * 10 / 1e6 * pi / 4, about 7.854e-5 square meters.
                float lastSetArea = (float)(Math.PI * lastSetDia * lastSetDia / 1000/1000 / 4);
                float newArea = (float)(Math.PI * newDiaMM * newDiaMM /1000/1000 / 4);
                //set area
                linVinSI_FlowRateInSIByAreaInSI.setDependency(1, newArea);
                if (slider != null)
                {
                    // The limits scale by the area ratio. Going from 10 mm to 20 mm quadruples the
                    // area, so min and max are each multiplied by 4. The pending value is then
                    // clamped into the new range and applied.
                    slider.SetMin(slider.min * newArea / lastSetArea, false);
                    slider.SetMax(slider.max * newArea / lastSetArea, false);
                    if (slider.valueToApply < slider.min) slider.valueToApply = slider.min;
                    else if (slider.valueToApply > slider.max) slider.valueToApply = slider.max;
                    slider.SetValue(slider.valueToApply, true);
                }
                // Because the lambda captures lastSetDia, the next edit computes its ratio from
                // the last accepted diameter.
                lastSetDia = newDiaMM;
                // True accepts the entered value; rejected input returns false above.
                return true;
            });
            v.AddBooleanPropertyEditField(physPumpQuantity, "Power", "en", "0", "1", "Click to Enable", "Click to Disable");
            v.Fit();
            return v;
        }
        public override QuantityVisual MakeMainIcon()
        {
            QuantityVisual vis = MakeInputIcon("FlowRate");
            // Output actions on the icon go to the on/off quantity instead of the slider quantity.
            vis.AlternateOutputQuantity = physPumpQuantity;
            return vis;
        }

        public void SaveState(DataSaver ds)
        {
            ds.Args["physPumpQuantity index"] = physPumpQuantity.QIndex.ToString();
            ds.Args["linVinSI_FlowRateInSIByAreaInSI index"] = linVinSI_FlowRateInSIByAreaInSI.QIndex.ToString();
            ds.Args["angVinSI index"] = angVinSI.QIndex.ToString();
            ds.Args["sliderQuantity index"] = sliderQuantity.QIndex.ToString();
        }

        public void ResumeState(DataSaver ds)
        {
            physPumpQuantity = Quantity.HW.quantities.Qs[int.Parse(ds.Args["physPumpQuantity index"])];
            linVinSI_FlowRateInSIByAreaInSI = Quantity.HW.quantities.Qs[int.Parse(ds.Args["linVinSI_FlowRateInSIByAreaInSI index"])];
            angVinSI = Quantity.HW.quantities.Qs[int.Parse(ds.Args["angVinSI index"])];
            // Only the quantities are restored; the slider object is not saved, so the diameter
            // handler skips limit rescaling after a resume.
            sliderQuantity = Quantity.HW.quantities.Qs[int.Parse(ds.Args["sliderQuantity index"])];
        }
    }
}
