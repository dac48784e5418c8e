/*
 * Defines the base wizard page and one step built on it. The base page finds its host through the
 * parent form, passes its Name to the host title, runs StepLoaded once per instance and lets
 * subclasses choose the next and previous steps. The step for quantities that need no setup waits
 * one second on a new thread and then moves on to the measure menu.
 */
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath.Quantity;
using System.Threading;

namespace JalnoNor.Wizard
{
    public class WizardStep : RectangularPatch
    {
        public DXControl FillList { get; set; }

        private string _name;
        /// <summary>
        /// Overriden property that changes wizard title
        /// </summary>
        public override string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
                // The title is updated only if a host can already be found; otherwise the name is
                // just stored.
                if (WizardHost != null) WizardHost.Title = value;
            }
        }
        public PhysLoggerHW HW { get; protected set; }
        public WizardStyle Style { get; set; } = WizardStyle.Centered;
        public virtual string NextText { get; set; } = "Next";
        public virtual string BackText { get; set; } = "Back";
        public virtual WizardStep DefaultPreviousStep { get; set; } = null;
        public virtual WizardStep DefaultNextStep { get; set; } = null;
      
        public IWizardHost _parentForm = null;
        protected bool controlsBegun = false;
        public WizardStep(string name, SharedResources themedResources, PhysLoggerHW HW) : base(name, themedResources, new VisualState())
        {
            this.HW = HW;
        }


        /// <summary>
        /// Overridable so a step can choose its successor from its own state; the base returns the
        /// default.
        /// </summary>
        public virtual WizardStep GetNextStep()
        {
            return DefaultNextStep;
        }
        public virtual WizardStep GetPreviousStep()
        {
            return DefaultPreviousStep;
        }

        public IWizardHost WizardHost
        {
            get
            {
                // The host is looked up on demand and cached once found; while the parent form is
                // not a wizard host, this returns null and retries on the next read.
                if (_parentForm == null)
                {
                    if (ParentForm is IWizardHost) _parentForm = (IWizardHost)ParentForm;
                }
                return _parentForm;
            }
            set
            {
                _parentForm = value;
            }
        }
        public void StepLoaded_Base()
        {
            // Guards StepLoaded so it runs once per step instance, even if the step is shown
            // again.
            if (controlsBegun) return;
            controlsBegun = true;
            StepLoaded();
        }
        public virtual void StepUnloaded()
        {
            
        }
        protected virtual void StepLoaded() { }
        public virtual void StepReloaded()
        {

        }


    }
    /// <summary>
    /// no config needed output quantities
    /// </summary>
    public class NoConfigInputPhysInstrumentWizardStep : WizardQuantityConfigurationStep
    {
        public NoConfigInputPhysInstrumentWizardStep(SharedResources themedResources, PhysLoggerHW HW, MeasureMenu measureMenu, LoggerTerminalQuantity deviceQ, QuantityOptions option) : base(themedResources, (string)themedResources.GetDXText("wait a moment"), HW, option)
        {
            DefaultNextStep = measureMenu;
            MainQuantity = deviceQ;
        }
        protected override void StepLoaded()
        {
            // The one-second wait runs on a new thread so the caller of StepLoaded is not blocked;
            // afterwards the thread flags setup as complete and jumps to the measure menu.
            new Thread(() =>
            {
                Thread.Sleep(1000);
                UserSetupComplete = true;
                WizardHost.GoToStep(DefaultNextStep);
            }).Start();
        }

        public override LoggerTerminalQuantity ConfigureHardware_Core()
        {
            // Records the fully configured name as a usage of the device quantity, which is
            // returned unchanged as the configured result.
            MainQuantity.Usages.Add(GetCompleteConfiguredName());
            return MainQuantity;
        }

        public override string GetConfiguredNamePart()
        {
            // The title comes from the "wizard presence" node of the definition that matches the
            // quantity's class ID cast to a byte.
            var qd = SharedResources.GetQDef((byte)MainQuantity.ClassID);
            return qd.FindNode("wizard presence").Args["title"];
        }
    }
}
