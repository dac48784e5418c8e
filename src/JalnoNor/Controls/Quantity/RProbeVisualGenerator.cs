/*
 * Presents a resistance probe quantity that is linked to a voltage channel and five further
 * quantities, and saves and restores those links. The full constructor stores every link and the
 * range label. The short one leaves them null, so ResumeState must run before SaveState, which
 * reads each link's QIndex. SaveState writes each index as a string, and ResumeState parses it
 * back and looks it up in the hardware's quantity list, so the indices must refer to the same
 * quantities at resume time.
 */
using JalnoNor.Graphics;
using JalnoNor.PhysLoggerMath;
using JalnoNor.PhysLoggerMath.Quantity;

using System.Diagnostics.CodeAnalysis;
using String = System.String;
using JalnoNor.Wizard;

namespace JalnoNor.Controls.Quantity
{
    public class RProbeVisualGenerator : QuantityVisualGenerator, ICompoundQuantityVisualGenerator
    {
        private LoggerTerminalQuantity q1;
        private LoggerTerminalQuantity q2;
        private LoggerTerminalQuantity q3;
        private LoggerTerminalQuantity q4;
        private LoggerTerminalQuantity q5;
        private LoggerTerminalQuantity adcChannel;

        /// <summary>
        /// Shown read-only in the editor and saved under the "selected range" key. It stays empty
        /// until the full constructor or ResumeState sets it.
        /// </summary>
        string selectedRange = "";

        public RProbeVisualGenerator(SharedResources themedResources, LoggerTerminalQuantity R, LoggerTerminalQuantity V, string range, LoggerTerminalQuantity q1, LoggerTerminalQuantity q2, LoggerTerminalQuantity q3, LoggerTerminalQuantity q4, LoggerTerminalQuantity q5) : base(themedResources, R) {
            this.adcChannel = V;
            this.q1 = q1;
            this.q2 = q2;
            this.q3 = q3;
            this.q4 = q4;
            this.q5 = q5;
            selectedRange = range;
        }

        public RProbeVisualGenerator(SharedResources themedResources, LoggerTerminalQuantity theQuantity) : base(themedResources, theQuantity) { }

        public override QuantityVisual MakeEditorBasic()
        {

            QuantityVisual q = QuantityVisual.BeginEditor(SharedResources, Quantity, 650f, 575f);

            q.AddTitle(Quantity.Title);
            q.AddPropertyEditField("Title", "title", false);

            // The editor binds only q1's slot 0. Within this class, q2 to q5 and the voltage
            // channel are only saved and restored.
            q.AddDependencyEditField(q1, "R Probe Channel", 0, false);
            q.AddInfo("Range", selectedRange);

            q.Fit();
            return q;
        }
        public override QuantityVisual MakeMainIcon()
        {
            return MakeInputIcon("resistance");
        }
        public void SaveState(DataSaver ds)
        {
            ds.Args["q1"] = q1.QIndex.ToString();
            ds.Args["q2"] = q2.QIndex.ToString();
            ds.Args["q3"] = q3.QIndex.ToString();
            ds.Args["q4"] = q4.QIndex.ToString();
            ds.Args["q5"] = q5.QIndex.ToString();
            ds.Args["adc"] = adcChannel.QIndex.ToString();
            ds.Args["selected range"] = selectedRange;
        }

        public void ResumeState(DataSaver ds)
        {
            // int.Parse throws on a value that is not an integer. The fields are reassigned in
            // order, so a failure part-way leaves the earlier ones already replaced.
            q1 = Quantity.HW.quantities.Qs[int.Parse(ds.Args["q1"])];
            q2 = Quantity.HW.quantities.Qs[int.Parse(ds.Args["q2"])];
            q3 = Quantity.HW.quantities.Qs[int.Parse(ds.Args["q3"])];
            q4 = Quantity.HW.quantities.Qs[int.Parse(ds.Args["q4"])];
            q5 = Quantity.HW.quantities.Qs[int.Parse(ds.Args["q5"])];
            adcChannel = Quantity.HW.quantities.Qs[int.Parse(ds.Args["adc"])];
            selectedRange = ds.Args["selected range"];

        }
    }
}
