/*
 * Builds a title, symbol and unit editor for a slider-type quantity. It takes the class ID at
 * construction, so one generator can draw the main icon for whichever class it serves.
 */
using JalnoNor.Controls.Quantity;

namespace JalnoNor.PhysLoggerMath.Quantity
{
    public class ValueSliderVisualGenerator : QuantityVisualGenerator
    {
        /// <summary>
        /// Set once in the constructor and read only by MakeMainIcon.
        /// </summary>
        public ClassIDs ClassID { get; private set; }
        public ValueSliderVisualGenerator(SharedResources themedResources, LoggerTerminalQuantity q,ClassIDs classID) : base(themedResources, q)
        {
            ClassID = classID;
        }
        public override QuantityVisual MakeEditorBasic()
        {
            QuantityVisual editor = QuantityVisual.BeginEditor(SharedResources, Quantity, 650, 575);
            editor.AddTitle((string)Quantity.Title);
            editor.AddPropertyEditField("Title", "title", false);
            editor.AddPropertyEditField("Symbol", "symbol", false);
            editor.AddUnitEditField();
            editor.Fit();
            return editor;
        }

        public override QuantityVisual MakeMainIcon()
        {
            return MakeMainIcon(ClassID);
        }
    }
}
