/*
 * Base for layouts: it keeps the configured quantity sets, and subclasses override Populate to
 * place them on the main form.
 */
using JalnoNor.Controls.Quantity;
using JalnoNor.Forms;
using System.Collections.Generic;

namespace JalnoNor.Wizard
{
    public class LayoutSetup
    {
        public LayoutSetup(List<IQuantityConfigurationInfo> qConfigSets)
        {
            QuantityConfigurationSets = qConfigSets;
        }

        public virtual void Populate(MainForm mainForm)
        {
        }

        public virtual List<IQuantityConfigurationInfo> QuantityConfigurationSets { get; private set; }
    }
}
