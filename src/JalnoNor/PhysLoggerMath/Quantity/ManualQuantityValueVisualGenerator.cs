/*
 * Builds the editor for a manually entered quantity, with title, symbol and unit fields, and its
 * main icon from the ManualQuantityValue class ID.
 */
using JalnoNor.Controls.Quantity;

namespace JalnoNor.PhysLoggerMath.Quantity
{
    public class ManualQuantityValueVisualGenerator : QuantityVisualGenerator
    {
        public ManualQuantityValueVisualGenerator(SharedResources themedResources, LoggerTerminalQuantity q) : base(themedResources, q)
        {

        }



        public override QuantityVisual MakeEditorBasic()
        {
            QuantityVisual editor = QuantityVisual.BeginEditor(SharedResources, Quantity, 650, 575);
           
            editor.AddTitle((string)Quantity.Title);
            editor.AddPropertyEditField("Title", "title", false);
            editor.AddPropertyEditField("Symbol", "symbol", false);
            // No value field is added; only the quantity's labels and unit are edited here.
            editor.AddUnitEditField();
            editor.Fit();
            return editor;
        }

        public override QuantityVisual MakeMainIcon()
        {
            return MakeMainIcon(ClassIDs.Defined.ManualQuantityValue);
        }
    }
}
