/*
 * Builds the latch editor. Its three dependency fields fill slots 0, 1 and 2, which LatchQuantity
 * reads as target, trigger and reset. Its "tl" field sets the single level that both trigger and
 * reset are compared against.
 */
using JalnoNor.Controls;
using JalnoNor.Controls.Quantity;
using JalnoNor.Graphics;

namespace JalnoNor.PhysLoggerMath.Quantity
{
    public class LatchVisualGenerator : QuantityVisualGenerator
    {
        public LatchVisualGenerator(SharedResources themedResources, LoggerTerminalQuantity q) : base(themedResources, q)
        {
            
        }

       

        public override Controls.Quantity.QuantityVisual MakeEditorBasic()
        {
            Controls.Quantity.QuantityVisual editor = Controls.Quantity.QuantityVisual.BeginEditor(SharedResources, Quantity, 650 ,575 );
            editor.AddTitle("Latch");
            editor.AddPropertyEditField("Title", "title", false);
            editor.AddPropertyEditField("Symbol", "symbol", false);
            editor.AddDependencyEditField("Quantity to latch", 0, true);
            editor.AddDependencyEditField("Trigger", 1, false);
            editor.AddDependencyEditField("Reset", 2, false);
            editor.AddPropertyEditField("Trigger Level", "tl", true);
            
            editor.Fit();
            return editor;

        }
    }
}
