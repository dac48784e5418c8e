/*
 * Shows wizard steps one at a time in a top-level form and animates each change between them.
 * GoToStep fades out the current step and slides its side list away. It then lays out the incoming
 * step for its style, moves and resizes the title, and shows only the navigation buttons whose
 * texts are non-empty. CurrentWizardStep is the state each transition reads and replaces, and the
 * button, title and bottom-pane fields must be set before GoToStep runs. Both BeginPhysLogger
 * overloads queue a new MainForm, pause this form and hide it.
 */
using JalnoNor.Forms;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using System.Windows.Forms;

namespace JalnoNor.Wizard
{
    public partial class WizardForm : DXForm, IWizardHost
    {
        DXControl backB;
        DXControl nextB;
        /// <summary>
        /// Step currently shown. It is null until the first GoToStep, so the first call skips both
        /// fade-out branches.
        /// </summary>
        WizardStep CurrentWizardStep = null;

        DXControl title;
        DXControl bottomPane;

        public WizardForm(bool dontInit) : base(dontInit, null) { }

        public string Title
        {
            get
            {
                return title.CurrentVisualState.Text.Text;
            }
            set
            {
                title?.VisualStates.SetText(value);
            }
        }

        public void GoToStep(WizardStep step)
        {
            if (step == null)
                return;

            if (CurrentWizardStep != null)
            {
                VisualState vs = CurrentWizardStep.CurrentVisualState.Clone();
                vs.Opacity = 0;
                // Copied into a local because CurrentWizardStep is replaced below, before this 300
                // ms fade finishes. The completion handler must remove and unload the outgoing
                // step, not the new one.
                WizardStep cws = CurrentWizardStep;
                vs.OnAnimationComplete += (s, e) =>
                {
                    RemoveDXControl(cws);
                    cws.StepUnloaded();
                };
                CurrentWizardStep.VisualStates.AnimateInto(vs, VisualState.MixType.EaseOut, 300);
            }

            if (CurrentWizardStep != null)
            {
                if (CurrentWizardStep.Style == WizardStyle.FillList)
                {
                    VisualState vs = CurrentWizardStep.FillList.VisualStates.CurrentVisualState.Clone();
                    // A target Left of minus the list's width slides the list fully off the left
                    // edge while it fades.
                    vs.Left = -vs.Width;
                    vs.Opacity = 0;
                    DXControl finalC = CurrentWizardStep.FillList;
                    vs.OnAnimationComplete += (s, e) =>
                    {
                        RemoveDXControl(finalC);
                    };
                    CurrentWizardStep.FillList.VisualStates.AnimateInto(vs, VisualState.MixType.EaseOut, 300);
                }
            }

            CurrentWizardStep = step;

            if (CurrentWizardStep.Style == WizardStyle.FillList)
            {
                // Starts the incoming list just off the left edge at full form height, so the
                // linear animation to Left 0 slides it in.
                CurrentWizardStep.FillList.VisualStates.SetLeft(-CurrentWizardStep.FillList.Width, true);
                CurrentWizardStep.FillList.VisualStates.SetTop(0, true);
                CurrentWizardStep.FillList.VisualStates.SetHeight(Height, true);

                VisualState vs = CurrentWizardStep.FillList.VisualStates.CurrentVisualState.Clone();
                vs.Left = 0;
                vs.Opacity = 1;
                CurrentWizardStep.FillList.VisualStates.AnimateInto(vs, VisualState.MixType.Linear, 300);

                AddDXControl(CurrentWizardStep.FillList);
                // The list is placed one above the bottom pane, while the step itself goes one
                // below it.
                CurrentWizardStep.FillList.ZOrder = bottomPane.ZOrder + 1;
            }


            step.ZOrder = bottomPane.ZOrder - 1;

            VisualState vs1 = title.VisualStates.CurrentVisualState.Clone();
            vs1.Text.UniversalText = SharedResources.DecodeUniversalText(step.Name);
            vs1.Text.DXFont = base.SharedResources.GetSharedFont(step.Style == WizardStyle.Centered ? 45 : 30, vs1.Text.DXFont.FontFamily);
            // A centred step puts the title anchor at mid-form. Otherwise the title is centred in
            // the space right of the list: Width 800 and a 200-wide list give 200 + 600/2 = 500.
            vs1.Left = step.Style == WizardStyle.Centered ? Width / 2 : CurrentWizardStep.FillList.Width + (Width - CurrentWizardStep.FillList.Width) / 2;
            vs1.Top = step.Style == WizardStyle.Centered ? 40 : 25;
            title.VisualStates.AnimateInto(vs1, VisualState.MixType.EaseOut, 300);

            step.VisualStates.CurrentVisualState.Opacity = 0;
            if (step.Style == WizardStyle.Centered)
            {
                // For Width 800 and Height 450, a centred step gets 700x250 at (50, 100).
                step.VisualStates.SetWidth(Width - 100, true);
                step.VisualStates.SetHeight(Height - 200, true);
                step.VisualStates.SetLeft(50, true);
                step.VisualStates.SetTop(100, true);
            }
            else
            {
                step.VisualStates.SetWidth(Width - CurrentWizardStep.FillList.Width - 40, true);
                step.VisualStates.SetHeight(Height - title.Bottom - 10, true);
                step.VisualStates.SetLeft(CurrentWizardStep.FillList.Width + 20, true);
                step.VisualStates.SetTop(title.Bottom + 10, true);
            }
            AddDXControl(step);
            // Forced to 0 again after adding, so the step starts invisible for the 300 ms linear
            // fade to 1.
            step.VisualStates.CurrentVisualState.Opacity = 0;

            VisualState vs2 = step.VisualStates.CurrentVisualState.Clone();
            vs2.Opacity = 1;
            step.VisualStates.AnimateInto(vs2, VisualState.MixType.Linear, 300);


            // Both buttons are dropped and re-added only when the step supplies text, so an empty
            // NextText or BackText leaves that button hidden.
            RemoveDXControl(nextB);
            RemoveDXControl(backB);
            if (step.NextText != "") AddDXControl(nextB).VisualStates.SetText(step.NextText);
            if (step.BackText != "") AddDXControl(backB).VisualStates.SetText(step.BackText);

            VisualState bvs = backB.VisualStates.NormalVisualState.Clone();
            bvs.Left = step.Style == WizardStyle.Centered ? 50 : 50 + CurrentWizardStep.FillList.Width;
            // On completion the final Left is written into the button's states, so later state
            // changes keep the new position.
            bvs.OnAnimationComplete += (s, e) => { float x = bvs.Left; backB.VisualStates.SetLeft(bvs.Left, true); backB.CurrentVisualState.Left = x; };
            backB.VisualStates.AnimateInto(bvs, VisualState.MixType.EaseOut, 300);


            // Load callbacks run after layout and after all animations have started, with the base
            // hook first.
            step.StepLoaded_Base();
            step.StepReloaded();
        }
        public void BeginPhysLogger(PhysLoggerHW HW, PhysLoggerHW.HWSession session)
        {
            // The new main form shares this form's resources. It is queued with AddFormRequest
            // before this form pauses.
            MainForm mf = new MainForm(SharedResources, true);
            HW.begin();
            AddFormRequest(mf);
            Pause();
            // If Hide throws here, it is retried through Invoke, which runs it on the thread that
            // owns the form.
            try { Hide(); }
            catch
            {
                Invoke(new MethodInvoker(() =>
                {
                    Hide();
                }));
            }
        }
        public void BeginPhysLogger(PhysLoggerHW HW, LayoutSetup selectedLayout)
        {
            MainForm mf = new MainForm(SharedResources, true);
            AddFormRequest(mf);
            Pause();
            try
            {
                Hide();
                // Images are marked for disposal only when Hide succeeds directly. The Invoke
                // fallback hides the form without marking them.
                foreach (DXControl ctl in DXControls)
                    ctl.MarkImagesForDisposal();
            }
            catch
            {
                Invoke(new MethodInvoker(() =>
                {
                    Hide();
                }));
            }
        }
        /// <summary>
        /// The initialization hook is empty, so the form builds nothing here.
        /// </summary>
        public override void DXFormInit() { }


    }
}
