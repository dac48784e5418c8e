/*
 * Builds the time setup editor, which offers sampling choices as a list. Each choice p is shown as
 * the frequency 1000/p. The stored property "p" picks which entry starts selected, and selecting
 * an entry writes its p back to that property.
 */
using JalnoNor.Controls.Quantity;
using JalnoNor.Graphics;
using JalnoNor.PhysLoggerMath;
using JalnoNor.PhysLoggerMath.Quantity;

namespace JalnoNor.Controls.Quantity
{
    public class TimeVisualGenerator : QuantityVisualGenerator
    {
        public TimeVisualGenerator(SharedResources themedResources, LoggerTerminalQuantity q) : base(themedResources, q) { }

        public override QuantityVisual MakeEditorBasic()
        {
            QuantityVisual q = QuantityVisual.BeginEditor(SharedResources, Quantity, 650f, 575f);
            q.AddTitle("Time setup");


            DXSelectionListBox options = (DXSelectionListBox)q.AddOptionsListField("Sampling Frequency", 100, false);

            // int.Parse throws if "p" is not an integer string. If p matches none of the choices,
            // no entry starts selected.
            int w = int.Parse(this.Quantity.getPropertyValue("p"));
            int[] choices = new int[] { 0, 1, 2, 4, 5, 8, 10, 20, 40, 50, 100, 200, 250, 500, 1000, 2000, 5000, 10000, 20000 };
            for (int i = 0; i < choices.Length; i++)
            {
                int p = choices[i];
                {
                    // For example, p = 4 gives 250 Hz. p = 2000 gives 0.5, which is below 1, so it
                    // becomes 500 mHz. p = 1 gives 1000, which is at least 1000, so it becomes 1
                    // kHz. For p = 0 the float division is infinite, and the fixed label below
                    // replaces it.
                    string title = (1000f / p) + " Hz";
                    if ((1000f / p) >= 1000f) title = (1f / p) + " kHz";
                    else if ((1000f / p) < 1) title = (1000000f / p) + " mHz";

                    if (p == 0) title = "Maximum (Up to 15Khz)";

                    DXListBoxItem o = options.AddItem(title, null, w == p, p);
                    o.OnSelectedChanged += (s, _e) =>
                    {
                        // p is declared inside the loop, so each handler captures its own choice
                        // and writes the value of the entry that was selected.
                        if (o.Selected) Quantity.setPropertyValue("p", p.ToString());
                    };
                }
            }

            q.Fit();
            return q;
        }
    }
}
