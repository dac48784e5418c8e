/*
 * Holds the shared shape of constant-output steps. The base is always given ConstantValue as its
 * option, while the PhysWatt manager and the real output type (voltage, current or power) are kept
 * separately. The only widget reported is Slider. SelectedOutputChannel, Slider and the range
 * values are virtual, so a subclass can redirect them to another step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using JalnoNor;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.Forms;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Widgets;
using JalnoNor.Wizard;

namespace JalnoNor.Wizard
{
    public class OutputVCP_Constant_ConfigStep : OutputVCPConfigurationStep
    {
        public LoggerTerminalQuantity PhysWattManager { get; protected set; }
        public QuantityOptions PhysWattOutputType { get; protected set; } = QuantityOptions.Voltage;
        public OutputVCP_Constant_ConfigStep(SharedResources themedResources, string name, PhysLoggerHW HW, WizardStep sender, WizardStep measureMenu, LoggerTerminalQuantity physWattManager, QuantityOptions physWattOutputType) : base(themedResources, name, HW, QuantityOptions.ConstantValue, sender, measureMenu)
        {
            DefaultPreviousStep = sender;
            PhysWattManager = physWattManager;
            PhysWattOutputType = physWattOutputType;
        }

        public override List<IPhysLoggerWidget> GetWidgets()
        {
            return (new IPhysLoggerWidget[] { Slider }).ToList();
        }

        public virtual LoggerTerminalQuantity SelectedOutputChannel
        {
            get { return null; }
        }
        public virtual UserControlledQuantityDXControl Slider { get; set; }
        public virtual float SelectedRangeMin { get; set; }
        public virtual float SelectedRangeMax { get; set; }
        public virtual float SelectedDefaultOutput { get; set; }
        /// <summary>
        /// Every subclass reports this base type unless it overrides it, so all constant-output
        /// steps share one common-steps group.
        /// </summary>
        public override Type CommonStepsGroupType => typeof(OutputVCP_Constant_ConfigStep);
    }
}
