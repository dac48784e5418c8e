/*
 * Builds the editor for a comparator quantity whose source is an ADC quantity. The source and
 * threshold fields are assigned to dependencies 0 and 1 according to which one is constant, and
 * the output-when-present value is bound to dependency 3. The ADC reference is persisted as its
 * index in the hardware quantity list. The two-argument constructor leaves it unset until
 * ResumeState.
 */
using JalnoNor.Graphics;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Wizard;

namespace JalnoNor.Controls.Quantity
{
    public class PhysGateQuantityVisualGenerator : QuantityVisualGenerator, ICompoundQuantityVisualGenerator
    {
        private LoggerTerminalQuantity adc;
        public PhysGateQuantityVisualGenerator(SharedResources themedResources, LoggerTerminalQuantity adc, LoggerTerminalQuantity comparator) : base(themedResources, comparator)
        {
            this.adc = adc;
        }

        /// <summary>
        /// Used when a session or workspace is opened; ResumeState sets the ADC.
        /// </summary>
        public PhysGateQuantityVisualGenerator(SharedResources themedResources, LoggerTerminalQuantity comparator) : base(themedResources, comparator) { }

        public override QuantityVisual MakeEditorBasic()
        {
            QuantityVisual v = QuantityVisual.BeginEditor(SharedResources, Quantity);
            v.AddTitle(Quantity.Title);
            v.AddPropertyEditField("Title", "title", false);
            v.AddPropertyEditField("Symbol", "symbol", false);
            // When dependency 0 is a constant, it is shown as the threshold and dependency 1 as
            // the source. Otherwise, 0 is the source and 1 is the threshold.
            if (Quantity.GetDependencyType(0) == LoggerTerminalQuantity.DependencyType.Constant)
            {
                v.AddDependencyEditField("Source", 1);
                v.AddDependencyEditField("Threshold", 0);
            }
            else
            {
                v.AddDependencyEditField("Source", 0);
                v.AddDependencyEditField("Threshold", 1);
            }
            v.AddDependencyEditField("Output when present", 3);

            v.Fit();
            return v;
        }

        public override QuantityVisual MakeMainIcon()
        {
            return MakeInputIcon("Presence");
        }

        public void SaveState(DataSaver ds)
        {
            // The index is looked up again in HW.quantities.Qs by ResumeState.
            ds.Args["adc"] = adc.QIndex.ToString();
        }

        public void ResumeState(DataSaver ds)
        {
            adc = Quantity.HW.quantities.Qs[int.Parse(ds.Args["adc"])];
        }
    }
}
