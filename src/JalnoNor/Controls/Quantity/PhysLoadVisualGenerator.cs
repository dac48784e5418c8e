/*
 * Builds a 500-wide load-cell editor with the title, an editable "title" field, and a "Tare" field
 * that sends through the "tare" property with an empty default value.
 */
using JalnoNor.Graphics;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Wizard;

namespace JalnoNor.Controls.Quantity
{
    public class PhysLoadVisualGenerator : QuantityVisualGenerator
    {
        public PhysLoadVisualGenerator(SharedResources themedResources, LoggerTerminalQuantity quantity) : base(themedResources, quantity)
        {
        }

        public override QuantityVisual MakeEditorBasic()
        {
            QuantityVisual v = QuantityVisual.BeginEditor(SharedResources, Quantity, 500);
            v.AddTitle(Quantity.Title);
            v.AddPropertyEditField("Title", "title", false);
            v.AddCommSendField("Tare", "tare", "");
            v.Fit();
            return v;
        }
    }
}
