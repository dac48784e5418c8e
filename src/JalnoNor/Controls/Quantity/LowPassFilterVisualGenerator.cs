/*
 * Builds the low-pass filter editor with title, symbol and unit fields, the filtered quantity
 * bound to dependency 0 and the cutoff frequency bound to dependency 1. SetDefaults presets that
 * cutoff dependency to 10.
 */
using JalnoNor.Graphics;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Widgets;

namespace JalnoNor.Controls.Quantity
{
    public class LowPassFilterVisualGenerator : QuantityVisualGenerator
    {
        public LowPassFilterVisualGenerator(SharedResources themedResources, LoggerTerminalQuantity quantity) : base(themedResources, quantity)
        {
        }
        public override QuantityVisual MakeEditorBasic()
        {
            QuantityVisual v = QuantityVisual.BeginEditor(SharedResources, Quantity);
            v.AddTitle("Low Pass Filter");
            v.AddPropertyEditField("Title", "title", false);
            v.AddPropertyEditField("Symbol", "symbol", false);
            v.AddUnitEditField();
            v.AddDependencyEditField("Quantity", 0);
            v.AddDependencyEditField("Cutoff Frequency", 1);
            v.Fit();
            return v;
        }
        internal override void SetDefaults()
        {
            Quantity.setDependency(1, 10); //10Hz is low by default
        }
    }
}
