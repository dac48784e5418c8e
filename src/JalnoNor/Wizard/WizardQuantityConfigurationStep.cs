/*
 * Base class for wizard steps that configure one logger quantity, plus static factories for the
 * tiles and list rows that represent quantity options. Steps are chained through
 * DefaultPreviousStep and DefaultNextStep. Consecutive steps assignable to CommonStepsGroupType
 * form a group, found by walking back to its first member and then forward. The group's name parts
 * are joined into the caption of the step's list row, which is created once and cached.
 * ConfigureHardware renews the session ID for a fresh session, then stores what the subclass's
 * ConfigureHardware_Core returns in MainQuantity. DummyStep is a placeholder with no hardware that
 * only reports when it is loaded.
 */
using JalnoNor.Controls;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath.Quantity;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace JalnoNor.Wizard
{
    public class WizardQuantityConfigurationStep : WizardStep, IQuantityConfigurationInfo
    {
        private QuantityOptions _qo;
        /// <summary>
        /// Cached list row. It is built on the first GetListIcon call and returned unchanged
        /// afterwards.
        /// </summary>
        private QuantityOptionControl ListThumbnail;
        public enum QuantityOptions
        {
            Voltage, Rotation, Rotation_Displacement, Rotation_Speed,
            Speed, Temperature, Force, Presence, RotaryEncoder,
            PhysCompass, ConstantValue, FunctionValue,
            Resistance, MagneticFlux, Current, Power,
            FlowRate, ConstantCurrent, Unknown, GenericQuantity
        }

        public virtual QuantityOptions QuantityOption
        {
            get => _qo;
            // Raises OnQuantityOptionChanged on every assignment, even when the value is
            // unchanged.
            set
            {
                _qo = value;
                OnQuantityOptionChanged?.Invoke(this, new System.EventArgs());
            }
        }

        public event System.EventHandler OnQuantityOptionChanged;
        public virtual bool UserSetupComplete { get; set; } = false;
        public WizardQuantityConfigurationStep(SharedResources themedResources, string name, PhysLoggerHW HW, QuantityOptions option) : base(name, themedResources, HW)
        {
            // Assigned through the virtual property, so a subclass override runs here, before the
            // subclass constructor body.
            QuantityOption = option;
        }
        public LoggerTerminalQuantity MainQuantity { get; set; }
        /// <summary>
        /// Inserts a space before an uppercase letter that follows any non-uppercase character.
        /// RotaryEncoder becomes Rotary Encoder, Rotation_Speed becomes Rotation_ Speed, ABc stays
        /// ABc, and empty input returns empty.
        /// </summary>
        public static string codeStringToString(string s)
        {
            bool r = false;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] >= 'A' && s[i] <= 'Z')
                {
                    if (r)
                    {
                        // The insert shifts the uppercase letter to i + 1, so i is moved onto that
                        // letter and the loop's own increment then steps past it.
                        s = s.Insert(i, " ");
                        i++;
                        r = false;
                    }
                    else continue;
                }
                else r = true;
            }
            return s;
        }
        /// <summary>
        /// Builds a 202x230 rounded menu tile with the themed image named after the option and the
        /// spaced option name as its caption. Hovering switches it to a black border on white.
        /// </summary>
        public static QuantityOptionControl CreateMenuIcon(SharedResources themedResources, QuantityOptions option)
        {
            QuantityOptionControl wt = new QuantityOptionControl(option, themedResources, new VisualState
            {
                Width = 202,
                Height = 230,
                Image = themedResources.GetDXImage("WizardMenuIcon_" + option.ToString()),
                BorderThickness = 1,
                BorderColor = (ThemedColor)System.Drawing.Color.Transparent,
                Radius = 30,
                Text = new DXString(themedResources, "", 10)
                {
                    Text = codeStringToString(option.ToString()),
                    DXFont = themedResources.GetSharedFont(25, "ARIAL")
                }
            });

            wt.ImageAllignment = RectangularPatch.ContentAllignment.Center_ImageOnTop;
            wt.Cursor = System.Windows.Forms.Cursors.Hand;
            wt.Name = option.ToString() + "_MenuIcon";
            VisualState hovState = wt.VisualStates.CurrentVisualState.Clone();
            hovState.BorderThickness = 1;
            hovState.BorderColor = (ThemedColor)System.Drawing.Color.Black;
            hovState.FaceColor = (ThemedColor)System.Drawing.Color.White;
            wt.VisualStates.SetupMouseHover(hovState);
            return wt;
        }

        public static QuantityOptionControl CreateMenuIcon(SharedResources themedResources, QuantityOptions option, GenericClassIDs cid)
        {
            // The caption defaults to the class ID text. It is replaced by the title argument of
            // the definition's wizard presence node when that can be read, and any failure in the
            // lookup is swallowed, keeping the default.
            string name = cid.ToString();
            DataSaver ds = themedResources.GetQDef((byte)(ClassIDs)cid);
            string def = themedResources.GetQDefRoot((byte)(ClassIDs)cid);
            try
            {
                name = ds.FindNode("wizard presence").Args["title"];
            }
            catch { }

            QuantityOptionControl wt = new QuantityOptionControl(option, themedResources, new VisualState
            {
                Width = 202,
                Height = 230,
                Image = global::JalnoNor.Graphics.DXImage.FromFile(System.IO.Path.Combine(def, "WizardMenuIcon_" + cid.ToString())),
                BorderThickness = 1,
                BorderColor = (ThemedColor)System.Drawing.Color.Transparent,
                Radius = 30,
                Text = new DXString(themedResources, "", 10)
                {
                    Text = codeStringToString(name),
                    DXFont = themedResources.GetSharedFont(25, "ARIAL")
                }
            });

            wt.ImageAllignment = RectangularPatch.ContentAllignment.Center_ImageOnTop;
            wt.Cursor = System.Windows.Forms.Cursors.Hand;
            wt.Name = cid.ToString() + "_MenuIcon";
            VisualState hovState = wt.VisualStates.CurrentVisualState.Clone();
            hovState.BorderThickness = 1;
            hovState.BorderColor = (ThemedColor)System.Drawing.Color.Black;
            hovState.FaceColor = (ThemedColor)System.Drawing.Color.White;
            wt.VisualStates.SetupMouseHover(hovState);
            return wt;
        }
        /// <summary>
        /// A tile or list row tied to one quantity option. ConfigurationStep links it to a step,
        /// and remove requests travel out through OnRequestToRemoveStep.
        /// </summary>
        public class QuantityOptionControl : RectangularPatch
        {
            public event System.EventHandler OnRequestToRemoveStep;
            public void NotifyRemoveStepRequest()
            {
                OnRequestToRemoveStep?.Invoke(this, new System.EventArgs());
            }
            public QuantityOptions MeasureWizardOptions { get; private set; }
            public WizardQuantityConfigurationStep ConfigurationStep { get; set; }
            public QuantityOptionControl(QuantityOptions option, SharedResources themedResources, VisualState vs) : base(option.ToString() + "_control", themedResources, vs)
            {
                MeasureWizardOptions = option;
            }
        }

        /// <summary>
        /// Builds a 250x48 list row with the image left of the caption and a Remove button that
        /// folds to the left. Without cid the image is themed by option; with cid it is loaded from
        /// the definition root.
        /// </summary>
        public static QuantityOptionControl CreateListIcon(SharedResources ThemedResources, QuantityOptions QuantityOption, string name, GenericClassIDs cid = null)
        {
            QuantityOptionControl ListThumbnail;
            if (cid == null)
            {
                ListThumbnail = new QuantityOptionControl(QuantityOption, ThemedResources, new VisualState
                {
                    Width = 250,
                    Height = 48,
                    Image = ThemedResources.GetDXImage("WizardListThumbnail_" + QuantityOption.ToString()),
                    Text = new DXString(ThemedResources, name, 19),
                })
                {
                    ImageAllignment = RectangularPatch.ContentAllignment.Left_ImageOnLeft,
                    ImageToTextPadding = 10,
                };
                ListThumbnail.Name = QuantityOption.ToString() + "_ListIcon";
                // The Remove button sits at the row's bottom-left, at y = 48 - 10 = 38, so 10 px
                // of its 20 px height extend below the row.
                FoldableButton deleteButton = new FoldableButton(QuantityOption.ToString() + "_ListIcon_RemoveB", ThemedResources, new PointF(0, ListThumbnail.Height - 10), new SizeF(100, 20), Color.FromArgb(219, 90, 48), new DXString(ThemedResources, "", 10)
                {
                    Color = (ThemedColor)System.Drawing.Color.White,
                    Text = "Remove",
                    DXFont = ThemedResources.GetSharedFont(16, "ARIAL")
                }, FoldableButton.FoldingStyle.FoldToLeft);
                ListThumbnail.AddDXControl(deleteButton);
                // Clicking only raises the row's remove request. Removing the step is left to that
                // event's handlers.
                deleteButton.OnClick += (s, e) =>
                {
                    ListThumbnail.NotifyRemoveStepRequest();
                };
            }
            else
            {
                DataSaver ds = ThemedResources.GetQDef((byte)(ClassIDs)cid);
                string def = ThemedResources.GetQDefRoot((byte)(ClassIDs)cid);
                ListThumbnail = new QuantityOptionControl(QuantityOption, ThemedResources, new VisualState
                {
                    Width = 250,
                    Height = 48,
                    Image = global::JalnoNor.Graphics.DXImage.FromFile(System.IO.Path.Combine(def, "WizardListThumbnail_" + cid.ToString())),
                    Text = new DXString(ThemedResources, name, 19),
                })
                {
                    ImageAllignment = RectangularPatch.ContentAllignment.Left_ImageOnLeft,
                    ImageToTextPadding = 10,
                };
                ListThumbnail.Name = cid.ToString() + "_ListIcon";
                FoldableButton deleteButton = new FoldableButton(cid.ToString() + "_ListIcon_RemoveB", ThemedResources, new PointF(0, ListThumbnail.Height - 10), new SizeF(100, 20), Color.FromArgb(219, 90, 48), new DXString(ThemedResources, "", 10)
                {
                    Color = (ThemedColor)System.Drawing.Color.White,
                    Text = "Remove",
                    DXFont = ThemedResources.GetSharedFont(16, "ARIAL")
                }, FoldableButton.FoldingStyle.FoldToLeft);
                ListThumbnail.AddDXControl(deleteButton);
                deleteButton.OnClick += (s, e) =>
                {
                    ListThumbnail.NotifyRemoveStepRequest();
                };
            }
            return ListThumbnail;
        }

        public QuantityOptionControl GetListIcon(GenericClassIDs cid = null)
        {
            // Once the row is cached, later calls return the same row even with a different cid,
            // and its caption keeps the name computed when it was created.
            if (ListThumbnail != null)
                return ListThumbnail;

            ListThumbnail = CreateListIcon(SharedResources, QuantityOption, GetCompleteConfiguredName(), cid);
            return ListThumbnail;
        }

        public virtual void NotifyStepRemoved()
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// A fresh session gets a new ID before the core configuration runs, and the quantity that
        /// configuration returns becomes MainQuantity.
        /// </summary>
        public void ConfigureHardware()
        {
            if (HW.GetSession().IsFresh)
                HW.SetNewSessionID();

            MainQuantity = ConfigureHardware_Core();
        }
        public virtual LoggerTerminalQuantity ConfigureHardware_Core()
        {
            // Subclasses must override this, because the base version always throws.
            throw new System.NotImplementedException();
        }

        public virtual string GetConfiguredNamePart()
        {
            // The base contributes no text, so a group's name only contains parts from subclasses
            // that override this.
            return "";
        }

        public virtual string GetCompleteConfiguredName()
        {
            // Parts from every step in the group are joined with newlines and trimmed, then each
            // pair of newlines is deleted outright. Parts A, empty and B give A\n\nB, which
            // becomes AB.
            string name = string.Join("\n", FindAllSteps(CommonStepsGroupType).Select(step => step.GetConfiguredNamePart())).Trim();
            while (name.Contains("\n\n"))
                name = name.Replace("\n\n", "");
            return name;
        }
        public virtual Type CommonStepsGroupType
        {
            // By default a step groups with neighbours of its own runtime type. Overriding this
            // lets different step classes share one group.
            get => GetType();
        }
        /// <summary>
        /// Follows DefaultPreviousStep back to a step that has none and returns it, which is the
        /// head of the whole chain regardless of group. A previous step of another class makes the
        /// cast throw.
        /// </summary>
        public WizardQuantityConfigurationStep FindFinalStep()
        {
            if (DefaultPreviousStep == null)
                return this;
            else
                return ((WizardQuantityConfigurationStep)DefaultPreviousStep).FindFinalStep();
        }
        /// <summary>
        /// Walks forward from the group's first step, collecting each step, and collection stops
        /// after the last step or the first step whose next step is outside the group. For
        /// G1→G2→X this returns G1 and G2; if G2 has no next step, it also returns G1 and G2.
        /// </summary>
        public WizardQuantityConfigurationStep[] FindAllSteps(Type type)
        {
            // Starting from the group's first step gives the same result whichever member calls
            // it.
            WizardQuantityConfigurationStep s = FindFirstStep(type);
            WizardQuantityConfigurationStep t = s;
            List<WizardQuantityConfigurationStep> steps = new List<WizardQuantityConfigurationStep>();
            for (; t != null; t = (WizardQuantityConfigurationStep)t.DefaultNextStep)
            {
                steps.Add(t);
                if (t.DefaultNextStep == null || !type.IsAssignableFrom(t.DefaultNextStep.GetType()))
                {
                    break;
                }
            }
            return steps.ToArray();
        }
        /// <summary>
        /// Recurses backwards while the previous step is assignable to type. For X→G1→G2, calling
        /// it on G2 returns G1.
        /// </summary>
        public WizardQuantityConfigurationStep FindFirstStep(Type type)
        {
            if (DefaultPreviousStep == null || !type.IsAssignableFrom(DefaultPreviousStep.GetType()))
                return this;
            else
                return ((WizardQuantityConfigurationStep)DefaultPreviousStep).FindFirstStep(type);
        }

    }
    /// <summary>
    /// Placeholder step built with no hardware and the Unknown option. The wizard host only runs
    /// its base load hook and never lays it out.
    /// </summary>
    public class DummyStep: WizardQuantityConfigurationStep
    {
        public event System.EventHandler OnStepLoaded;
        public bool BehaveAsControlMenu { get; set; } = false;
        public DummyStep(SharedResources themedResources) : base(themedResources, "dummy menu", null, QuantityOptions.Unknown)
        {
        }
        /// <summary>
        /// Raises OnStepLoaded each time the step's load hook runs.
        /// </summary>
        protected override void StepLoaded()
        {
            OnStepLoaded?.Invoke(this, new System.EventArgs());
        }
    }
}
