/*
 * Hosts a wizard inside another DX surface as a 1000x600 patch, using the same step-transition
 * logic as the top-level wizard form. The constructor builds a title plus Next and Back buttons. A
 * button click asks the current step for its neighbour and calls GoToStep, playing the normal
 * sound if there is a neighbour and the error sound if there is not. GoToStep sets each step's
 * host to this control, animates the outgoing step and list out and the incoming ones in.
 * DummyStep instances only get their load hook. Finishing hands the chosen layout to
 * OnLayoutSetupCompleted subscribers and then closes the dialog.
 */
using JalnoNor.Controls;
using JalnoNor.Graphics;
using JalnoNor.Hardware;

namespace JalnoNor.Wizard
{
    public class WizardHostControl : RectangularPatch, IWizardHost
    {
        protected DXControl backB;
        protected DXControl nextB;
        protected DXControl title;

        public delegate void UILayoutEventHandler(object sender, UILayoutEventArgs e);
        /// <summary>
        /// Raised by BeginPhysLogger with the selected layout, just before the dialog closes.
        /// </summary>
        public event UILayoutEventHandler OnLayoutSetupCompleted;

        /// <summary>
        /// Shared by the button handlers and GoToStep. It is null until the first step is shown,
        /// and the handlers assume it is set.
        /// </summary>
        WizardStep CurrentWizardStep = null;

        public WizardHostControl(SharedResources themedResources) : base("wizard host", themedResources, new VisualState { Width = 1000, Height = 600, FaceColor = (ThemedColor)themedResources.GetColor("background") })
        {
            // Theme notification runs before the child controls are built, and those controls read
            // their colours from the same resources.
            SharedResources.NotifyThemeChanged();
            // The title starts with zero size at the horizontal centre, top 100, with no
            // anchoring. GoToStep later animates its position and font.
            title = AddDXControl(new RectangularPatch("step title", base.SharedResources,
                    new VisualState
                    {
                        Left = Width / 2,
                        Top = 100,
                        Width = 0,
                        Height = 0,
                        Text = new DXString(base.SharedResources, "", 10)
                        {
                            Text = "",
                            DXFont = base.SharedResources.GetSharedFont(40, "Century Gothic"),
                            Color = (ThemedColor)base.SharedResources.GetColor("text")
                        }
                    })
            { Anchor = System.Windows.Forms.AnchorStyles.None });


            // Placed 300 from the right and 50 from the bottom of the host, so at the default
            // 1000x600 it sits at (700, 550), 250 wide.
            nextB = new RectangularPatch("wizard next button", base.SharedResources, new VisualState
            {
                Left = Width - 300,
                Top = Height - 50,
                Width = 250,
                Height = 30,
                Radius = -1,
                FaceColor = (ThemedColor)base.SharedResources.GetColor("wizard next button face"),
                Text = new DXString(base.SharedResources, "", 10)
                {
                    Text = "Next",
                    Color = (ThemedColor)base.SharedResources.GetColor("wizard next button text"),
                    DXFont = base.SharedResources.GetSharedFont(22, "ARIAL")
                }
            });
            nextB.VisualStates.SetupMouseHover(VisualPresets.Levitate);
            nextB.VisualStates.SetupMouseClick(VisualPresets.Levitate);
            nextB.ZOrder = 1;
            // When GetNextStep returns null, the current step stays and the error sound plays
            // instead of navigating.
            nextB.OnClick += (s, e) =>
            {
                WizardStep step = CurrentWizardStep.GetNextStep();
                if (step != null)
                {
                    GoToStep(step);
                    SharedResources.PlayAudioAsync(this, "message box normal");
                }
                else SharedResources.PlayAudioAsync(this, "message box error");
            };
            // Mirrors the Next button at Left 50 and steps backwards through GetPreviousStep.
            backB = new RectangularPatch("back", base.SharedResources, new VisualState
            {
                Left = 50,
                Top = Height - 50,
                Width = 250,
                Height = 30,
                Radius = -1,
                FaceColor = (ThemedColor)base.SharedResources.GetColor("wizard back button face"),
                Text = new DXString(base.SharedResources, "", 10)
                {
                    Text = "Back",
                    Color = (ThemedColor)base.SharedResources.GetColor("wizard back button text"),
                    DXFont = base.SharedResources.GetSharedFont(22, "ARIAL")
                }
            });
            backB.ZOrder = 1;
            backB.VisualStates.SetupMouseHover(VisualPresets.Levitate);
            backB.VisualStates.SetupMouseClick(VisualPresets.Levitate);
            backB.OnClick += (s, e) =>
            {
                WizardStep step = CurrentWizardStep.GetPreviousStep();
                if (step != null)
                {
                    GoToStep(step);
                    SharedResources.PlayAudioAsync(this, "message box normal");
                }
                else SharedResources.PlayAudioAsync(this, "message box error");
            };

            // Added once here. GoToStep then removes and re-adds them for each step, depending on
            // that step's button texts.
            AddDXControl(nextB);
            AddDXControl(backB);
        }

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

        /// <summary>
        /// Subscribers receive the selected layout before CloseDialog runs.
        /// </summary>
        public void BeginPhysLogger(PhysLoggerHW HW, LayoutSetup selectedLayout)
        {
            OnLayoutSetupCompleted?.Invoke(this, new UILayoutEventArgs() { LayoutSetup = selectedLayout });
            CloseDialog();
        }

        public void BeginPhysLogger(PhysLoggerHW HW, PhysLoggerHW.HWSession session)
        {
            // This host does not support starting from a session and always throws.
            throw new System.NotImplementedException("To be used only by the wizardform");
        }

        public void GoToStep(WizardStep step)
        {
            // DummyStep is checked before the null test and before any layout. It gets only its
            // base load hook, and the current step, title and buttons stay unchanged.
            if (step is DummyStep)
            {
                step.StepLoaded_Base();
                return;
            }
            if (step == null)
                return;

            // Links the step back to this host before its load hooks run.
            step.WizardHost = this;

            if (CurrentWizardStep != null)
            {
                VisualState vs = CurrentWizardStep.CurrentVisualState.Clone();
                vs.Opacity = 0;
                // Local copy, so the completion handler unloads the outgoing step even after
                // CurrentWizardStep has moved on.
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
                    // The off-screen target Left of minus the list's width hides the list fully to
                    // the left.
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
                // The incoming list starts one width left of the edge, at top 0 and full host
                // height, then slides linearly to Left 0 over 300 ms.
                CurrentWizardStep.FillList.VisualStates.SetLeft(-CurrentWizardStep.FillList.Width, true);
                CurrentWizardStep.FillList.VisualStates.SetTop(0, true);
                CurrentWizardStep.FillList.VisualStates.SetHeight(Height, true);

                VisualState vs = CurrentWizardStep.FillList.VisualStates.CurrentVisualState.Clone();
                vs.Left = 0;
                vs.Opacity = 1;
                CurrentWizardStep.FillList.VisualStates.AnimateInto(vs, VisualState.MixType.Linear, 300);

                AddDXControl(CurrentWizardStep.FillList);
            }

            VisualState vs1 = title.VisualStates.CurrentVisualState.Clone();
            // The step name is parsed as multilingual text for the title.
            vs1.Text.UniversalText = MultilingualText.Parse(SharedResources, step.Name);
            vs1.Text.DXFont = base.SharedResources.GetSharedFont(step.Style == WizardStyle.Centered ? 45 : 30, vs1.Text.DXFont.FontFamily);
            // At the 1000-wide default with a 250-wide list, the title centre lands at 250 + 750/2
            // = 625. Centred steps put it at 500.
            vs1.Left = step.Style == WizardStyle.Centered ? Width / 2 : CurrentWizardStep.FillList.Width + (Width - CurrentWizardStep.FillList.Width) / 2;
            vs1.Top = step.Style == WizardStyle.Centered ? 40 : 25;
            title.VisualStates.AnimateInto(vs1, VisualState.MixType.EaseOut, 300);

            step.VisualStates.CurrentVisualState.Opacity = 0;
            if (step.Style == WizardStyle.Centered)
            {
                // The centred layout keeps 50 px side margins and 100 px above and below, giving
                // 900x400 at (50, 100) at the default size.
                step.VisualStates.SetWidth(Width - 100, true);
                step.VisualStates.SetHeight(Height - 200, true);
                step.VisualStates.SetLeft(50, true);
                step.VisualStates.SetTop(100, true);
            }
            else
            {
                // Beside a list, the step fills the remaining width less 20 px on each side, e.g.
                // 1000 - 250 - 40 = 710 wide from Left 270, and sits 10 px under the title.
                step.VisualStates.SetWidth(Width - CurrentWizardStep.FillList.Width - 40, true);
                step.VisualStates.SetHeight(Height - title.Bottom - 10, true);
                step.VisualStates.SetLeft(CurrentWizardStep.FillList.Width + 20, true);
                step.VisualStates.SetTop(title.Bottom + 10, true);
            }
            AddDXControl(step);
            // Reset to 0 after adding, so the fade-in starts from invisible.
            step.VisualStates.CurrentVisualState.Opacity = 0;

            VisualState vs2 = step.VisualStates.CurrentVisualState.Clone();
            vs2.Opacity = 1;
            step.VisualStates.AnimateInto(vs2, VisualState.MixType.Linear, 300);


            RemoveDXControl(nextB);
            RemoveDXControl(backB);
            // AddDXControl returns the added control, so the text is set on the re-added button.
            // Empty text leaves that button off the host.
            if (step.NextText != "") AddDXControl(nextB).VisualStates.SetText(step.NextText);
            if (step.BackText != "") AddDXControl(backB).VisualStates.SetText(step.BackText);

            VisualState bvs = backB.VisualStates.NormalVisualState.Clone();
            // The back button slides to 50 px right of the list, or to Left 50 for centred steps.
            // The completion handler then stores that Left so later state changes keep it.
            bvs.Left = step.Style == WizardStyle.Centered ? 50 : 50 + CurrentWizardStep.FillList.Width;
            bvs.OnAnimationComplete += (s, e) => { float x = bvs.Left; backB.VisualStates.SetLeft(bvs.Left, true); backB.CurrentVisualState.Left = x; };
            backB.VisualStates.AnimateInto(bvs, VisualState.MixType.EaseOut, 300);


            // The base load hook runs first, then StepReloaded, after all transition animations
            // have been started.
            step.StepLoaded_Base();
            step.StepReloaded();
        }
        /// <summary>
        /// Carries the layout chosen in the wizard to OnLayoutSetupCompleted handlers.
        /// </summary>
        public class UILayoutEventArgs : System.EventArgs
        {
            public LayoutSetup LayoutSetup { get; set; }
            public UILayoutEventArgs() : base() { }
        }
    }
}
