/*
 * Builds the automatic-table-entry editor. It has a whole-number period from 1 to 600 seconds, a
 * whole-number entry count from 0 to 1000, and a switch between manual and automatic entry through
 * the "auto" property. It also subscribes to changes of "count", so the count box follows that
 * property when it changes elsewhere.
 */
using JalnoNor.Controls;
using JalnoNor.Controls.Quantity;
using System;

namespace JalnoNor.PhysLoggerMath.Quantity
{
    public class TimedEntryPeriodQuantityVisualGenerator : QuantityVisualGenerator
    {
        public TimedEntryPeriodQuantityVisualGenerator(SharedResources themedResources, LoggerTerminalQuantity q) : base(themedResources, q)
        {
            
        }

        public override QuantityVisual MakeEditorBasic()
        {
            QuantityVisual editor = QuantityVisual.BeginEditor(SharedResources, Quantity, 600, 575);

            

            editor.AddSectionHeading("Automatic Table Entry");
            DXNumericUpdown valueNUD = editor.AddNumericPropertyEditField("Take an entry every", "period", 1, 600, " seconds");
            valueNUD.Format = "F0";
            DXNumericUpdown countNUD = editor.AddNumericPropertyEditField("Stop after taking", "count", 0, 1000, " entries");
            countNUD.Format = "F0";
            editor.AddBooleanPropertyEditField("Use ","auto", "manual entry", "automatic entry",
                "click to switch to automatic","click to switch to manual");
            editor.Fit();

            Quantity.OnPropertyChanged.Subscribe(null, "count", (PropertyChangeAction pe) =>
            {

                // The property text must parse as an int, or int.Parse throws inside the handler.
                countNUD.Value = int.Parse(Quantity.getPropertyValue("count"));
            });
            return editor;


        }
    }
}
