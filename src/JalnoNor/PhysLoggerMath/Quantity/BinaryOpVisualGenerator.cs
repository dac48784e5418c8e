using JalnoNor.Controls;
using JalnoNor.Controls.Quantity;
using JalnoNor.Graphics;

namespace JalnoNor.PhysLoggerMath.Quantity
{
    public class BinaryOpVisualGenerator : QuantityVisualGenerator
    {
        public BinaryOpVisualGenerator(SharedResources themedResources, LoggerTerminalQuantity q) : base(themedResources, q)
        {
           
        }

        



        public override QuantityVisual MakeEditorBasic()
        {
            QuantityVisual editor=QuantityVisual.BeginEditor(SharedResources,Quantity, 650 ,575 );
            
            // The heading is the quantity's own title, so one editor serves sum, product, quotient,
            // power and the extension blocks SUB to SAMPLE_AND_HOLD.
            editor.AddTitle((string)Quantity.Title);
            editor.AddPropertyEditField("Title", "title", false);
            editor.AddPropertyEditField("Symbol", "symbol", false);
            editor.AddUnitEditField();

            // Slots 0 and 1 are the two operands that BinaryOpQuantity always reserves.
            editor.AddDependencyEditField("Quantity A", 0, true);
            editor.AddDependencyEditField("Quantity B", 1,true);

            
            editor.Fit();
            return editor;
        }

       
    }
}
