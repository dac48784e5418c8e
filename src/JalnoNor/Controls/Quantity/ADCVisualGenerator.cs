/*
 * Builds the editor panel for a quantity whose input voltage range is chosen from a list. The list
 * entries, the entry count and the selected index are all read from the quantity's properties, and
 * picking an entry writes its index back to the "sr" property.
 */
using System;
using JalnoNor.PhysLoggerMath.Quantity;

namespace JalnoNor.Controls.Quantity
{
    public class ADCVisualGenerator : QuantityVisualGenerator
    {
        public ADCVisualGenerator(SharedResources themedResources, LoggerTerminalQuantity quantity)
            : base(themedResources, quantity)
        {
        }
        public override QuantityVisual MakeEditorBasic()
        {
            var qV = QuantityVisual.BeginEditor(SharedResources, Quantity,500);
            qV.AddDefaultHeader();
            var options = (DXSelectionListBox) qV.AddOptionsListField("Input Voltage Range", 100);
            int nOptions = int.Parse(Quantity.getPropertyValue("spr"));
            int selectedIndex = int.Parse(Quantity.getPropertyValue("sr")); ;
            for (int i = 0; i < nOptions; i++)
            {
                string option = Quantity.getPropertyValue("rs" + i);
                var listbox = options.AddItem(option, null, i == selectedIndex);
                // The copy is needed because a lambda that captured i would see the loop
                // variable's last value, so every entry would write nOptions.
                int finalI = i;
                listbox.OnSelectedChanged += (s, e) =>
                {
                    // Only the newly selected entry writes "sr", so a change event raised on an
                    // entry as it loses selection leaves the stored index alone.
                    if(listbox.Selected)
                    Quantity.setPropertyValue("sr", finalI + "");
                };
            }
            qV.Fit();
            return qV;
        }
    }
}
