/*
 * Builds the toggle-switch editor, with title, symbol and unit fields and the values the switch
 * gives when on and off, and its main icon from the ToggleSwitch class ID.
 */
using JalnoNor.Controls.Quantity;

namespace JalnoNor.PhysLoggerMath.Quantity
{
    public class ToggleSwitchVisualGenerator : QuantityVisualGenerator
    {
        public ToggleSwitchVisualGenerator(SharedResources themedResources, LoggerTerminalQuantity q) : base(themedResources, q)
        {

        }



        public override QuantityVisual MakeEditorBasic()
        {
            QuantityVisual editor = QuantityVisual.BeginEditor(SharedResources, Quantity, 650, 575);
            editor.AddTitle((string)Quantity.Title);
            editor.AddPropertyEditField("Title", "title", false);
            editor.AddPropertyEditField("Symbol", "symbol", false);
            editor.AddUnitEditField();
            // As in the push-button editor, on and off map to the "{soft}max" and "{soft}min"
            // keys.
            editor.AddPropertyEditField("Value when On", "{soft}max", true);
            editor.AddPropertyEditField("Value when Off", "{soft}min", true);
            editor.Fit();
            return editor;
        }

        public override QuantityVisual MakeMainIcon()
        {
            return MakeMainIcon(ClassIDs.Defined.ToggleSwitch);
        }
    }
}
