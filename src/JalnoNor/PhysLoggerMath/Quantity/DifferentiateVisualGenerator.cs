/*
 * Builds the editor visual for the quantity given to the constructor. The editor starts at 650 by
 * 575 and is titled "Differentiate". It has title and symbol property fields, a unit field and one
 * dependency field bound to slot 0, and is fitted before it is returned.
 */
using JalnoNor.Controls.Quantity;
using SkiaSharp;

namespace JalnoNor.PhysLoggerMath.Quantity
{
    public class DifferentiateVisualGenerator : QuantityVisualGenerator
    {
        public DifferentiateVisualGenerator(SharedResources themedResources, LoggerTerminalQuantity q) : base(themedResources, q)
        {
        }

        public override QuantityVisual MakeEditorBasic()
        {
            QuantityVisual visual = QuantityVisual.BeginEditor(this.SharedResources, base.Quantity, 650, 575);
            visual.AddTitle("Differentiate");
            visual.AddPropertyEditField("Title", "title", false);
            visual.AddPropertyEditField("Symbol", "symbol", false);
            visual.AddUnitEditField();
            visual.AddDependencyEditField("Quantity", 0, false);

            visual.Fit();
            return visual;
        }
    }
}
