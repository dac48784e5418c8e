/*
 * Builds a quantity editor with a title heading, an editable "title" property, a unit field and
 * one dependency slot, index 0, labelled Source, then fits the panel to these fields.
 */
using JalnoNor.PhysLoggerMath.Quantity;

namespace JalnoNor.Controls.Quantity
{
    public class AbsoluteVisualGenerator : QuantityVisualGenerator
    {
        public AbsoluteVisualGenerator(SharedResources themedResources, LoggerTerminalQuantity q) : base(themedResources, q)
        {
        }
        public override QuantityVisual MakeEditorBasic()
        {
            var qV = QuantityVisual.BeginEditor(SharedResources, Quantity);
            qV.AddTitle(Quantity.Title);
            qV.AddPropertyEditField("Title", "title");
            qV.AddUnitEditField();
            qV.AddDependencyEditField("Source", 0);
            qV.Fit();
            return qV;
        }
    }
}
