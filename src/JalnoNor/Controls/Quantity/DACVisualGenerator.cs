/*
 * Builds the DAC output editor, in order: the quantity's title, a "title" text field, a source
 * field bound to dependency 0, and an output toggle that writes "0" or "1" into the "en" property.
 */
using JalnoNor.Graphics;
using JalnoNor.PhysLoggerMath.Quantity;

namespace JalnoNor.Controls.Quantity
{
    public class DACVisualGenerator : QuantityVisualGenerator
    {
        public DACVisualGenerator(SharedResources themedResources, LoggerTerminalQuantity q) : base(themedResources, q)
        {
        }
        public override QuantityVisual MakeEditorBasic()
        {

            QuantityVisual v = QuantityVisual.BeginEditor(SharedResources, Quantity);
            v.AddTitle(Quantity.Title);
            v.AddPropertyEditField("Title", "title", false);
            v.AddDependencyEditField("Source", 0);
            v.AddBooleanPropertyEditField("Output", "en", "0", "1", "Click to Enable", "Click to Disable");
            v.Fit();
            return v;
        }
    }
}
