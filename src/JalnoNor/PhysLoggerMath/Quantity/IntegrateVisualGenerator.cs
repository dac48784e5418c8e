/*
 * Builds the editor visual for the constructor's quantity, titled "Integrate". It is built like
 * the Differentiate editor, at 650 by 575 with title and symbol fields and a dependency field for
 * slot 0, but it has no unit field.
 */
using JalnoNor.Controls.Quantity;
using SkiaSharp;
using static System.Formats.Asn1.AsnWriter;

namespace JalnoNor.PhysLoggerMath.Quantity
{
    public class IntegrateVisualGenerator : QuantityVisualGenerator
    {
        public IntegrateVisualGenerator(SharedResources themedResources, LoggerTerminalQuantity q) : base(themedResources, q)
        {
        }

        public override QuantityVisual MakeEditorBasic()
        {
            QuantityVisual visual = QuantityVisual.BeginEditor(this.SharedResources, base.Quantity, 650, 575);
            visual.AddTitle("Integrate");
            visual.AddPropertyEditField("Title", "title", false);
            visual.AddPropertyEditField("Symbol", "symbol", false);
            visual.AddDependencyEditField("Quantity", 0, false);
            visual.Fit();
            return visual;
        }
    }
}
