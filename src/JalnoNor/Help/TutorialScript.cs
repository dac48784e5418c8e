/*
 * Runs a guided tour over the application's main form. A script is an ordered list of steps, built
 * either from a text definition by Parse or from hard-coded sequences by Create, and both of these
 * frame the list with a begin marker and an end marker. Proceed does all the work: it moves
 * CurrentStep forward by one or jumps to a step by ID, then acts on that step's runtime type. It
 * can show a message box, highlight named controls, wait for a click or for a control to appear,
 * pause, or run a named form action. Steps that need no waiting call Proceed again at once;
 * waiting steps are resumed later from a button callback, a click handler, a dialog-closed event
 * or a background thread. All screen work goes through ThemedResources.ParentForm, which finds
 * controls and actions by name and holds the open dialogs and highlights, and reaching the end
 * marker raises TutorialFinished.
 */
using System;
using System.Net.Sockets;
using System.Net.Mail;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using JalnoNor.Wizard;
using JalnoNor.Graphics;
using JalnoNor.Forms;
using System.Threading;

namespace JalnoNor.Help
{
    public class TutorialScript
    {
        /// <summary>
        /// Heading of the whole script. Parse reads it from the root node's "title" argument and
        /// Create sets it per built-in tour, so a Create key that matches no tour leaves it null.
        /// </summary>
        public string Title { get; private set; }

        /// <summary>
        /// Gives a script with no steps at all, not even the begin and end markers that Parse and
        /// Create add.
        /// </summary>
        public static TutorialScript Empty(SharedResources themedResources) => new TutorialScript(themedResources);
        /// <summary>
        /// Supplies ParentForm, through which every step finds controls, actions, open dialogs and
        /// highlights, and the image lookup used when message steps are parsed.
        /// </summary>
        public SharedResources ThemedResources { get; private set; }

        /// <summary>
        /// Builds a script from a text definition. DataSaver reads the text, and the node named
        /// "tutorial" supplies the required "title" and "id" arguments. Each child node of that
        /// node becomes one step through TutorialStep.Parse, in document order. A BeginTutorialStep
        /// is added before them and an EndTutorialStep after them, so Proceed can start at index 0
        /// and Proceed("end") always has a target. A child with an unknown type makes
        /// TutorialStep.Parse throw, and then no script is returned.
        /// </summary>
        internal static TutorialScript Parse(SharedResources themedResources, string tutorial)
        {
            TutorialScript ret = new TutorialScript(themedResources);
            DataSaver dataSaver = DataSaver.Read(tutorial).FindNode("tutorial");
            ret.Title = dataSaver.Args["title"];
            ret.ID = dataSaver.Args["id"];
            ret.Steps.Add(new BeginTutorialStep());
            foreach (DataSaver stepNode in dataSaver.Nodes)
                ret.Steps.Add(TutorialStep.Parse(themedResources, ret, stepNode));
            ret.Steps.Add(new EndTutorialStep());
            return ret;
        }

        public void Begin()
        {
        }

        /// <summary>
        /// Stays null until the tour starts. The first Proceed call without an ID computes
        /// IndexOf(null) + 1 = -1 + 1 = 0 and so lands on the begin marker. It becomes null again
        /// if Proceed is given an ID that no step carries.
        /// </summary>
        public TutorialStep CurrentStep { get; set; } = null;
        public string ID { get; private set; } = "";
        public List<TutorialScript> InnerScripts { get; set; } = new List<TutorialScript>();
        /// <summary>
        /// List order is run order. A jump by ID uses List.Find, so when two steps share an ID the
        /// earlier one is chosen. Most steps keep the default empty ID and can only be reached by
        /// stepping forward.
        /// </summary>
        public List<TutorialStep> Steps { get; private set; } = new List<TutorialStep>();

        /// <summary>
        /// Protected, so scripts come only from Parse, Create, Empty or a subclass; the resources
        /// are shared with every step built for this script.
        /// </summary>
        protected TutorialScript(SharedResources themedResources)
        {
            ThemedResources = themedResources;
        }
        /// <summary>
        /// Advances the tour and performs the step it lands on. With no ID, or the keyword "next",
        /// it takes the step right after CurrentStep; with any other ID it jumps to the first step
        /// whose ID matches, ignoring case. Steps with nothing to wait for call Proceed again
        /// themselves, so one call can run several steps in a row. Waiting steps return at once and
        /// are resumed later from a callback or a worker thread, so Proceed is entered from those
        /// threads as well as from the caller's.
        /// </summary>
        public void Proceed(string nextStepID = "")
        {

            // "next" is the value the built-in scripts put in NextStepID to mean "the following
            // step". Mapping it to the empty string sends it down the step-forward path instead of
            // a lookup for a step with that ID.
            if (nextStepID == "next")
                nextStepID = "";

            // A jump to an ID that no step has leaves CurrentStep null. Null matches none of the
            // type checks below, so the call ends with nothing shown. Stepping forward uses
            // reference equality through IndexOf, so two steps with identical content are still
            // visited one after the other.
            if (nextStepID != "") CurrentStep = Steps.Find(step => step.ID.ToLower() == nextStepID.ToLower());
            else CurrentStep = Steps[Steps.IndexOf(CurrentStep) + 1];

            // The begin marker has no work of its own and only hands on to the first real step at
            // index 1.
            if (CurrentStep is BeginTutorialStep)
                Proceed();
            else if (CurrentStep is ShowMessageStep || CurrentStep is DescribeAControl)
            {
                // DescribeAControl derives from ShowMessageStep, so this cast covers both types,
                // and the message, button and close handling below is shared by both.
                ShowMessageStep step = (ShowMessageStep)CurrentStep;
                // A control the user has already left (a click during the delay before this step)
                // is polled for every 100 ms, and the step is shown once it is back.
                if (step is DescribeAControl && ((DescribeAControl)step).ControlNames.Any(name => ThemedResources.ParentForm.FindTutorialControl(name) == null))
                {
                    // After the pause, CurrentStep is set to the step before this one and Proceed
                    // is called without an ID. That lands on this same step again, so the
                    // missing-control check repeats until every named control is found.
                    // IsBackground keeps this retry thread from holding the process open.
                    new System.Threading.Thread(() =>
                    {
                        System.Threading.Thread.Sleep(100);
                        CurrentStep = Steps[Steps.IndexOf(step) - 1];
                        Proceed();
                    }) { IsBackground = true }.Start();
                    return;
                }
                // Shared by the button callbacks and the closed handler below. It is set before
                // the box is closed, so closing through a button does not advance the tour a
                // second time in OnDialogClosed.
                bool buttonWasPressed = false;
                // The box takes its title, message and optional image straight from the step. For
                // control descriptions the title is always empty, because the DescribeAControl
                // constructor passes an empty title.
                DXMessageBox msg = DXMessageBox.Build(ThemedResources, DXMessageBox.Style.Normal, false)
                .SetTitle(step.Title)
                .SetMessage(step.Message)
                .SetImage(step.Image);

                // One box button is added per MessageButton, in list order. The last argument asks
                // the box to close after a click unless DontCloseAfterClick is set, and the
                // callback also calls CloseDialog itself before acting.
                foreach (var b in step.Buttons)
                    msg.AddButton(b.Text, b.Style, () =>
                    {
                        buttonWasPressed = true;
                        // For a control description, the highlighted controls are made clickable
                        // again and each named control's highlight is removed before moving on.
                        // This runs for every button type, Quit included.
                        if (step is DescribeAControl)
                        {
                            DescribeAControl ss = (DescribeAControl)step;
                            ThemedResources.ParentForm.HighlightedControlsCanInteract = true;
                            foreach (string cname in ss.ControlNames)
                                ThemedResources.ParentForm.RemoveHighlight(ThemedResources.ParentForm.FindTutorialControl(cname));
                        }
                        // The box is closed before Proceed runs, so the next step's box appears on
                        // its own.
                        msg.CloseDialog();
                        // NextStep takes the following step and Quit jumps to the end marker
                        // through its fixed ID "end". Function runs the form action registered
                        // under FunctionKey and then jumps to NextStepID, where "next" again means
                        // the following step. When NextStepID is null, nothing further is called
                        // and the tour stays on this step until something else calls Proceed.
                        if (b.ActionType == ShowMessageStep.ButtonActionType.NextStep)
                        {
                            Proceed();
                        }
                        else if (b.ActionType == ShowMessageStep.ButtonActionType.Quit)
                        {
                            Proceed("end");
                        }
                        else if (b.ActionType == ShowMessageStep.ButtonActionType.Function)
                        {
                            // FindTutorialAciton returns a delegate that is invoked at once, on
                            // the thread that handled the click. The action finishes before any
                            // jump. For the language buttons, this means the switch has run before
                            // the next message box is built.
                            ThemedResources.ParentForm.FindTutorialAciton(b.FunctionKey)();

                            if (b.NextStepID != null)
                                Proceed(b.NextStepID);
                        }
                        else if (b.ActionType == ShowMessageStep.ButtonActionType.SkipToId)
                        {
                            // Jumps to the step with that ID. MessageButton.Parse fills NextStepID
                            // from "skip to id" for this type, where the argument is required.
                            Proceed(b.NextStepID);
                        }
                    }, !b.DontCloseAfterClick);

                // Handles a box being closed by something other than its own buttons, such as a
                // CloseDialogsMessageStep or the close-all loop below. The tour then moves to the
                // following step. A step with no buttons does not advance here; in the built-in
                // scripts every such step sets AutoProceed and has already called Proceed.
                msg.OnDialogClosed += (s, e) =>
                {
                    if (buttonWasPressed == false && step.Buttons.Count > 0)
                    {
                        // If the closed box belonged to a step that blocked clicks on its
                        // controls, interaction is restored before moving on.
                        if (step is DescribeAControl)
                            ThemedResources.ParentForm.HighlightedControlsCanInteract = true;
                        Proceed();
                    }
                };
                // Any open message boxes are closed before the new message appears, so only this
                // step's box is on screen; a wizard the tutorial walks through stays.
                foreach (RectangularPatch p in ThemedResources.ParentForm.Dialogs)
                    if (p is DXMessageBox) p.CloseDialog();

                // A control description highlights the named controls, darkens the background and
                // places the box around them. The layout branches below measure only dxcs.First(),
                // so any other named controls are highlighted but do not shape the box.
                if (step is DescribeAControl)
                {
                    DescribeAControl ss = (DescribeAControl)step;
                    // Each name resolves to a control here, because the retry above has already
                    // waited until FindTutorialControl returned non-null for all of them.
                    DXControl[] dxcs = ss.ControlNames.Select(name => ThemedResources.ParentForm.FindTutorialControl(name)).ToArray();
                    ThemedResources.ParentForm.HighlightControl(dxcs);
                    // ShowFullScreen runs before the layout changes below, and ShowWithoutSetup
                    // runs after them. The left edge of the first control is passed along with it.
                    msg.ShowFullScreen(true, dxcs.First().BoundsOnTopParent.Left, true);
                    msg.BackgroundIsDark = true;

                    // Clicks on the highlighted controls stay blocked while this message is up.
                    // Both the button callback and the closed handler set
                    // HighlightedControlsCanInteract back to true.
                    if (ss.CannotClickOnControl == true)
                        ThemedResources.ParentForm.HighlightedControlsCanInteract = false;


                    // The control lies to the right of the box, so the box spans from x = 0 to the
                    // control's left edge. For example, a control whose left edge is at 700 gets a
                    // box 700 wide starting at 0. The container, message and title are then
                    // stretched to that width, the message text is set white, the buttons are
                    // spread across the width and the content is wrapped to fit.
                    if (ss.ContentAllignment == DescribeAControlAllignment.SBS_ControlOnRight)
                    {
                        msg.VisualStates.SetWidth(dxcs.First().BoundsOnTopParent.Left, true);
                        msg.VisualStates.SetLeft(0, true);
                        msg.ContentContainer.VisualStates.SetLeft(0, true);
                        msg.ContentContainer.VisualStates.SetWidth(msg.Width, true);
                        msg.Message.VisualStates.SetLeft(0, true);
                        msg.Message.VisualStates.SetWidth(msg.Width, true);
                        msg.Message.VisualStates.SetText(Color.White);
                        msg.Title.VisualStates.SetLeft(0, true);
                        msg.Title.VisualStates.SetWidth(msg.Width, true);
                        msg.DistributeHorizontally(msg.Buttons.ToArray());
                        msg.WarpMessageContentInSetWidth();
                    }
                    else if (ss.ContentAllignment == DescribeAControlAllignment.SBS_ControlOnLeft)
                    {
                        // The mirror case: the box starts at the control's right edge and fills
                        // the rest of the form. For example, a form 1280 wide and a control ending
                        // at 400 give a box at x = 400 that is 880 wide. The inner parts are then
                        // fitted to that width exactly as in the branch above.
                        msg.VisualStates.SetWidth(ThemedResources.ParentForm.Width - dxcs.First().BoundsOnTopParent.Right, true);
                        msg.VisualStates.SetLeft(dxcs.First().BoundsOnTopParent.Right, true);
                        msg.ContentContainer.VisualStates.SetLeft(0, true);
                        msg.ContentContainer.VisualStates.SetWidth(msg.Width, true);
                        msg.Message.VisualStates.SetLeft(0, true);
                        msg.Message.VisualStates.SetWidth(msg.Width, true);
                        msg.Message.VisualStates.SetText(Color.White);
                        msg.Title.VisualStates.SetLeft(0, true);
                        msg.Title.VisualStates.SetWidth(msg.Width, true);
                        msg.DistributeHorizontally(msg.Buttons.ToArray());
                        msg.WarpMessageContentInSetWidth();
                    }

                    else if (ss.ContentAllignment == DescribeAControlAllignment.ControlOnBottom
                        || ss.ContentAllignment == DescribeAControlAllignment.ControlOnBottomEdge
                        )
                    {
                        // The box takes the full form width above the control, from y = 0 down to
                        // the control's top edge. For example, a control whose top is at 520 on
                        // the top parent gets a box 520 high. The content container sits under the
                        // title and fills the height that the title leaves.
                        msg.VisualStates.SetLeft(0, true);
                        msg.VisualStates.SetTop(0, true);
                        msg.VisualStates.SetWidth(ThemedResources.ParentForm.Width, true);
                        msg.VisualStates.SetHeight(dxcs.First().BoundsOnTopParent.Top, true);
                        msg.ContentContainer.VisualStates.SetLeft(0, true);
                        msg.ContentContainer.VisualStates.SetTop(msg.Title.Height, true);
                        msg.ContentContainer.VisualStates.SetWidth(msg.Width, true);
                        msg.ContentContainer.VisualStates.SetHeight(msg.Height - msg.Title.Height, true);

                        if (ss.ContentAllignment == DescribeAControlAllignment.ControlOnBottomEdge)
                        {
                            // oc is the amount by which the content area grows, or shrinks when it
                            // is negative. It equals the box height, minus the smallest Top among
                            // the named controls, minus 100, minus the current container height.
                            // For example, a 600-high box, a smallest Top of 100 and a 350-high
                            // container give 600 - 100 - 100 - 350 = 50. Top here is the control's
                            // own Top, not the top-parent bounds used for the box height.
                            float oc = msg.Height - ss.ControlNames.Min(name => ThemedResources.ParentForm.FindTutorialControl(name).Top) 
                                - 100 - msg.ContentContainer.Height;
                            // The container and the box change by the same amount so their bottoms
                            // stay in step. Each button is then placed at the container's new
                            // bottom, for example at 350 + 50 = 400 below the container's top in
                            // the case above.
                            msg.ContentContainer.VisualStates.IncrementHeight(oc, true);
                            msg.VisualStates.IncrementHeight(oc, true);

                            foreach (DXControl dxc in msg.Buttons)
                                dxc.VisualStates.SetTop(msg.ContentContainer.Bottom, true);
                        }
                        
                        // The message fills the same area as the container, below the title. The
                        // container's children are then spread vertically before the title and
                        // buttons are fitted to the full width.
                        msg.Message.VisualStates.SetLeft(0, true);
                        msg.Message.VisualStates.SetTop(msg.Title.Height, true);
                        msg.Message.VisualStates.SetWidth(msg.Width, true);
                        msg.Message.VisualStates.SetHeight(msg.Height - msg.Title.Height, true);
                        msg.Message.VisualStates.SetText(Color.White);
                        msg.ContentContainer.DistributeVertically(msg.ContentContainer.DXControls.ToArray());
                        msg.Title.VisualStates.SetLeft(0, true);
                        msg.Title.VisualStates.SetWidth(msg.Width, true);
                        msg.DistributeHorizontally(msg.Buttons.ToArray());
                        msg.WarpMessageContentInSetWidth();
                    }
                    // Called once, after the chosen layout branch, whichever alignment applied.
                    msg.ShowWithoutSetup();
                }
                else msg.ShowFullScreen(step.Sticky, 1000, false);

                // AutoProceed moves on at once while the box stays open. The built-in scripts
                // follow such a message with a WaitForClick, so the text stays visible while the
                // tour waits for the click. The next message or a later close step removes the
                // box.
                if (step.AutoProceed)
                    Proceed();
            }
            else if (CurrentStep is WaitForClick)
            {
                // The step waits for a click on any one of its named controls, and only on those.
                WaitForClick waitStep = (WaitForClick)CurrentStep;
                // cs is a deferred query, so each time it is enumerated, here and again in the
                // click handler, every name is looked up on the form anew. The handler therefore
                // reaches the controls that exist at click time.
                IEnumerable<DXControl> cs = waitStep.ControlNames.Select(name => ThemedResources.ParentForm.FindTutorialControl(name));
                // Declared as null first so that the lambda can refer to itself when it
                // unsubscribes.
                MouseEventHandler clickDetector_OnClick = null;
                // The first click on any detector removes this handler from the detectors on every
                // control being waited for. With several names, such as the three range options,
                // one click advances the tour once and the other controls stop reporting. Names
                // that no longer resolve are skipped.
                clickDetector_OnClick = (sender, args) =>
                {
                    foreach (DXControl d in cs)
                    {
                        if (d != null)
                        {
                            // Children are matched by the detector's fixed name. Removing a
                            // handler that a detector does not hold has no effect, so detectors
                            // added by other WaitForClick steps are left alone.
                            foreach (DXControl dd in d.DXControls.FindAll(control => control.Name == "tutorial click detector"))
                                dd.OnClick -= clickDetector_OnClick;
                        }
                    }

                    Proceed();
                };

                // A new detector child is added to each named control, at 0,0 and sized to that
                // control's width and height, with ClickThrough set.
                foreach (DXControl dxc in cs)
                {
                    DXControl clickDetector = new DXControl("tutorial click detector", ThemedResources,
                        new VisualState(0, 0, dxc.Width, dxc.Height))
                    { ClickThrough = true };
                    dxc.AddDXControl(clickDetector);

                    // Removing the handler before adding it keeps it subscribed at most once on
                    // this detector.
                    clickDetector.OnClick -= clickDetector_OnClick;
                    clickDetector.OnClick += clickDetector_OnClick;
                }
            }
            else if (CurrentStep is CloseDialogsMessageStep)
            {
                // Only DXMessageBox dialogs in the form's list are closed; any other kind of
                // dialog stays open. The tour then moves straight on.
                foreach (RectangularPatch p in ThemedResources.ParentForm.Dialogs)
                    if (p is DXMessageBox) p.CloseDialog();
                Proceed();
            }
            else if (CurrentStep is RemoveHighlights)
            {
                // Clears every highlight on the form, not only those set by the last step, and
                // then moves on.
                ThemedResources.ParentForm.RemoveAllHighlights();
                Proceed();
            }
            else if (CurrentStep is WaitForControl)
            {
                // Polls the form every 100 ms on a background thread until the named control
                // exists, then calls Proceed from that thread. The name is read from CurrentStep
                // on each pass. A name that never appears keeps the thread polling, and because it
                // is a background thread it does not keep the process alive.
                new System.Threading.Thread(() => 
                {
                    DXControl d = null;
                    while (d == null)
                    {
                        d = ThemedResources.ParentForm.FindTutorialControl(((WaitForControl)CurrentStep).ControlName);
                        System.Threading.Thread.Sleep(100);
                    }
                    Proceed();
                }) { IsBackground = true }.Start();
            }
            else if (CurrentStep is DelayStep)
            {
                // Duration is in milliseconds, as Thread.Sleep takes it, so DelayStep(…, 2500)
                // waits 2.5 s before the next step. The wait runs on a separate thread so that the
                // calling thread returns at once.
                new System.Threading.Thread(() =>
                {
                    
                    System.Threading.Thread.Sleep(((DelayStep)CurrentStep).Duration);
                    Proceed();
                }).Start();
            }
            else if(CurrentStep is PerformActionStep)
            {
                // Runs the form action registered under ActionKey before anything else. It then
                // jumps to NextStepID when that is set; the built-in scripts use "next", which
                // Proceed treats as the following step. Without a NextStepID the tour stays on
                // this step.
                PerformActionStep ss = (PerformActionStep)CurrentStep;
                ThemedResources.ParentForm.FindTutorialAciton(ss.ActionKey)();
                if (ss.NextStepID != null)
                    Proceed(ss.NextStepID);
            }
            else if(CurrentStep is EndTutorialStep)
            { 
                // The end marker never calls Proceed, so stepping stops here. Reaching it by a
                // Quit button, by "skip to id" set to "end", or by stepping forward all raise the
                // same event.
                NotifyTutorialFinished(); 
            }
        }

        /// <summary>
        /// Raised once the end marker is reached, from whichever thread made the last Proceed call.
        /// </summary>
        public event EventHandler TutorialFinished;
        private void NotifyTutorialFinished()
        {
            // Invoking the event with no handler attached throws NullReferenceException, so a
            // caller must subscribe before the tour can reach its end marker.
            TutorialFinished(this, new EventArgs());
        }

        #region Tutorial Definitions

        /// <summary>
        /// Builds one of the built-in tours by key. The key becomes the script's ID, and the steps
        /// are framed by the same begin and end markers that Parse adds. "GettingStarted" and
        /// "MainLayout" are filled by helper methods, and the two short tours are built inline. An
        /// unknown key gives a script with only the two markers and a null Title: Proceed goes from
        /// begin straight to end and raises TutorialFinished.
        /// </summary>
        internal static TutorialScript Create(SharedResources themedResources, string tutorial)
        {
            TutorialScript ret = new TutorialScript(themedResources);
            ret.ID = tutorial;
            ret.Steps.Add(new BeginTutorialStep());
            if (tutorial == "GettingStarted")
                ConstructGettingStarted(ret, themedResources);
            else if (tutorial == "MainLayout")
                ConstructMainLayout(ret, themedResources);
            else if (tutorial == "GettingHelp")
            {
                ret.Title = "Getting help<:>مدد کا حصول";
                // A one-step tour: the help button is described with clicks on it blocked, and the
                // box sits to the control's right. Its only button sets just its text, so it keeps
                // the defaults of OK style and ActionType Quit, the enum's first value. Pressing
                // it therefore jumps to the end marker.
                ret.Steps.Add(new DescribeAControl(themedResources, "help button")
                {
                    AutoProceed = false,
                    Buttons = new ShowMessageStep.MessageButton[] {
                        new ShowMessageStep.MessageButton()
                        {
                            Text = "OK<:>ٹھیک ہے"
                        }
                    }.ToList(),
                    Message = "Getting help is easy. The help button is present all the times when PhysLogger is running. " +
                    "A tap on it will show all the available help topics most relevant to the items currently dispplayed. " +
                    "Just click on a topic and learn with tutorials how to use the desired feature.<:>مدد حاصل کرنا بہت آسان ہے۔ " +
                    "مدد کا بٹن ہر وقت اس جگہ ظاہر ہوتا رہتا ہے۔ اس پر کلک کر کہ آپ سکرین پر موجود حالیہ عناصر سے متعلق معلومات حاصل کر سکتے ہیں۔",
                    CannotClickOnControl = true,
                    Sticky = false,
                    ContentAllignment = DescribeAControlAllignment.SBS_ControlOnLeft
                });
            }
            else if (tutorial == "TestTutorial")
            {
                ret.Title = "Mera tutorial";
                // Same shape as the help tour, but the box is placed to the left of the control.
                // Its default-action button also ends the tour.
                ret.Steps.Add(new DescribeAControl(themedResources, "make preview")
                {
                    AutoProceed = false,
                    Buttons = new ShowMessageStep.MessageButton[] {
                        new ShowMessageStep.MessageButton()
                        {
                            Text = "chalo agay"
                        }
                    }.ToList(),
                    Message = "is button se preview banta hai",
                    CannotClickOnControl = true,
                    Sticky = false,
                    ContentAllignment = DescribeAControlAllignment.SBS_ControlOnRight
                });
            }
            ret.Steps.Add(new EndTutorialStep());
            return ret;
        }
           
        /// <summary>
        /// Appends the long first-run tour. It starts with a language choice and a welcome that
        /// allows quitting. It then guides the user through picking a logger instance, configuring
        /// voltage on channels A and B and choosing a layout, and ends by describing the canvas.
        /// The recurring pattern is: describe a control with AutoProceed, WaitForClick on it, close
        /// message boxes and clear highlights, WaitForControl for the next screen's control, then a
        /// short DelayStep before describing it.
        /// </summary>
        private static void ConstructGettingStarted(TutorialScript script, SharedResources themedResources)
        {
            script.Title = "Getting started<:>فز لاگر استعمال کرنا شروع کریں";
            // Sticky is set on this first message only, and it reaches ShowFullScreen because
            // plain messages pass their Sticky flag through.
            script.Steps.Add(new ShowMessageStep(themedResources, "Select a language...<:>ایک زبان کا انتخاب کیجیے۔۔۔")
            {
                Message = "For this tutorial, we can switch to a language of your preference. " +
                "<:>اس سبق کے لیے ہم آپ سے آپ کی پسند کی زبان میں بھی بات کر سکتے ہیں۔ " +
                "برائے مہربانی، ایک زبان کا انتخاب کیجیے۔۔۔",
                Sticky = true,
                Buttons = new ShowMessageStep.MessageButton[]
                    {
                        new ShowMessageStep.MessageButton()
                        { 
                            // Both language buttons run a form action and then continue with
                            // "next". Whichever language is chosen, the switch has run before the
                            // tour builds the welcome message.
                            Text = "اردو", 
                            Style = DXMessageBox.ButtonStyle.OK,
                            ActionType = ShowMessageStep.ButtonActionType.Function,
                            FunctionKey = "SwitchToUrdu",
                            NextStepID = "next",
                },          new ShowMessageStep.MessageButton()
                            {
                                Text = "English", 
                                Style = DXMessageBox.ButtonStyle.Cancel,
                                ActionType = ShowMessageStep.ButtonActionType.Function,
                                FunctionKey = "SwitchToEnglish",
                                NextStepID = "next",
                            }
                    }.ToList()
            });
            // The welcome offers three ways on. Quit jumps to the end marker. The Extra button
            // runs the "NoTutorialAtStartup" action and then jumps to "end". Yes goes to the
            // following step.
            script.Steps.Add(new ShowMessageStep(themedResources, "Welcome to PhysLogger Desktop!<:>فز لافر ڈیسک ٹاپ میں خوش آمدید۔۔۔")
            {
                Message = "This tutorial will teach you the basics in no time. Should we start?" +
                "<:>اس سبق میں آپ کو بنیادی چیزوں سے آگاہ کیا جائے گا۔ شروع کریں؟",
                Sticky = false,
                Buttons = new ShowMessageStep.MessageButton[]
                {
                    new ShowMessageStep.MessageButton()
                    { 
                        Text = "I'll teach it my self<:>ہم اپنے طور پہ سیکھنا چاہیں گے", 
                        Style = DXMessageBox.ButtonStyle.Cancel,
                        ActionType = ShowMessageStep.ButtonActionType.Quit,
                    },
                    new ShowMessageStep.MessageButton()
                    { 
                        Text = "Don't ask me again<:>دوبارہ نہ پوچھا جائے۔", 
                        Style = DXMessageBox.ButtonStyle.Extra ,
                        ActionType = ShowMessageStep.ButtonActionType.Function,
                        FunctionKey = "NoTutorialAtStartup",
                        DontCloseAfterClick = false,
                        NextStepID = "end"

                    },
                    new ShowMessageStep.MessageButton()
                    { 
                        Text = "Yes<:>جی ہاں", 
                        Style = DXMessageBox.ButtonStyle.OK,
                        ActionType = ShowMessageStep.ButtonActionType.NextStep,
                    }
                }.ToList()
            });
            // A plain message with a single Continue button. Closing the box in any other way also
            // moves the tour on, because it has a button that was not pressed.
            script.Steps.Add(new ShowMessageStep(themedResources, "Two Steps Approach<:>دو حصوں میں بٹا عمل")
            {
                Message = "A Typical PhysLogger session is divided in two parts. First, configuring the PhysLogger " +
                "according to your needs and second, using the main application to work with live data." +
                "<:>عام طور پر جب آپ فز لاگر ڈیسک ٹاپ استعمال کرنا چاہیں تو آپ کو دے مراحل سے گررنا پڑتا ھے۔ " +
                "پہلا، اپنی ضرورت کے مطابق فز لاگر کو تشکیل دینا اور دوسرا، وقت کے ساتھ بدلتی مقداروں پر تحقیق کرنا۔ ",
                Sticky = false,
                Buttons = new ShowMessageStep.MessageButton[]
                {
                    new ShowMessageStep.MessageButton()
                    { 
                        Text = "Continue<:>آگے بڑھیں", 
                        Style = DXMessageBox.ButtonStyle.OK,
                        ActionType = ShowMessageStep.ButtonActionType.NextStep,
                    }
                }.ToList()
            });
            // The instance list is described with clicks on it blocked and the box to its left,
            // and the tour waits for Continue.
            script.Steps.Add(new DescribeAControl(themedResources, "physlogger instances")
            {
                Message = "Before we can proceed, we must connect with a PhysLogger. You can connect a PhysLogger to your computer " +
                "using a standard USB cable. Make sure you chose to install the USB drivers during the software installation. As soon as you connect a PhysLogger, it will appear in this list. " +
                "<:>مزید آگے بڑھنے سے پہلے، ہمیں فز لاگر سے رابطہ قائم کرنا ہو گا۔ " +
                "فز لاگر کو کیبل کے ذریعے کمپیوٹر سے جوڑا جا سکتا ہے۔ " +
                "اس کے لیے یہ بھی لازمی ہے کہ آپ انسٹالیشن کے دوران ہی ڈرائیور ضرور انسٹال کریں۔ " +
                "جیسے ہے ایک فز لاگر کمپیوٹر سے جڑتا ہے، وہ اس فہرست میں نظر آ جائے گا۔",
                CannotClickOnControl = true,
                ContentAllignment = DescribeAControlAllignment.SBS_ControlOnRight,
                AutoProceed = false,
                Buttons = new ShowMessageStep.MessageButton[]
                {
                    new ShowMessageStep.MessageButton()
                    { 
                        Text = "Continue<:>آگے بڑھیں", 
                        Style = DXMessageBox.ButtonStyle.OK,
                        ActionType = ShowMessageStep.ButtonActionType.NextStep,
                    }
                }.ToList()
            });
            // The same list is described again, this time clickable and auto-proceeding. The tour
            // moves straight on to wait for a click while this text stays up.
            script.Steps.Add(new DescribeAControl(themedResources, "physlogger instances")
            {
                Message = "If your PhysLogger does not appear in the list, for now, you can select a Virtual PhysLogger and contrinue to the next step. " +
                "A Virtual PhysLogger works like a real PhysLogger but shows fake value. " +
                "<:>اگر آپ کا فز لاگر اس فہرست میں نظر نہیں آ رہا تو ابھی کے لیے آپ مجازی فز لاگر کا استعمال کر سکتے ہیں۔ " +
                "مجازی فز لاگر کام تو فز لاگر کی طرح ہی کرتا ہے مگر اس کے ذریعے آنے والی مقداریں فرضی ہوتی ہیں، اور حقیقت سے تعلق نہیں رکھتیں۔",
                CannotClickOnControl = false,
                ContentAllignment = DescribeAControlAllignment.SBS_ControlOnRight,
                AutoProceed = true
            });

            // Advances only when the control named VirtualLoggerInstance is clicked; clicks on
            // other entries of the list are not reported.
            script.Steps.Add(new WaitForClick(themedResources, "VirtualLoggerInstance"));

            // Two controls are described at once. Both are highlighted and checked for presence,
            // but the box is placed by the first one, the instance list.
            script.Steps.Add(new DescribeAControl(themedResources, "physlogger instances", "wizard next button")
            {
                Message = "If your PhysLogger does not appear in the list, for now, you can select a Virtual PhysLogger and contrinue to the next step. " +
                "A Virtual PhysLogger works like a real PhysLogger but shows fake value. " +
                "<:>اگر آپ کا فز لاگر اس فہرست میں نظر نہیں آ رہا تو ابھی کے لیے آپ مجازی فز لاگر کا استعمال کر سکتے ہیں۔ " +
                "مجازی فز لاگر کام تو فز لاگر کی طرح ہی کرتا ہے مگر اس کے ذریعے آنے والی مقداریں فرضی ہوتی ہیں، اور حقیقت سے تعلق نہیں رکھتیں۔",
                CannotClickOnControl = false,
                ContentAllignment = DescribeAControlAllignment.SBS_ControlOnRight,
                AutoProceed = true
            });
            script.Steps.Add(new WaitForClick(themedResources, "wizard next button"));
            // After the wizard's next button is clicked, the leftover boxes and highlights are
            // cleared. The tour then waits for the menu button of the following screen and pauses
            // 2.5 s before describing that screen.
            script.Steps.Add(new CloseDialogsMessageStep(themedResources));
            script.Steps.Add(new RemoveHighlights(themedResources));
            script.Steps.Add(new WaitForControl(themedResources, "measure menu button"));
            script.Steps.Add(new DelayStep(themedResources, 2500));
            // A plain message that waits for Next, shown once the 2.5 s delay has passed.
            script.Steps.Add(new ShowMessageStep(themedResources, "Four Methods to Configure a PhysLogger<:>فز لاگر کو شکل دینے کے چار طریقے")
            {
                Message = "Depending upon the type of application, there are four basic ways in which you can configure your PhysLogger. You should choose an option that matches mostly with your requirement. " +
                "You can, obviously, add more configurations even after using one of these options." +
                "<:>آپ کی ضرورت کے لحاظ سے فز لاگر کو چار بنیادی طریقوں سے تشکیل دیا جا سکتا ہے۔ " +
                "آپ کو اس طریقہ کا استعمال کرنا چاہئے جو آپ کی ضرورت کا کچھ حصہ پورا کرتا ہو۔ " +
                "ظاہری بات ہے کہ ان میں سے کسی ایک طریقہ سے تشکیل دینے ک بعد بھی آپ اپنی مرضی کے مزید کاموں کو تشکیل دے سکتے ہیں۔",
                Sticky = false,
                Buttons = new ShowMessageStep.MessageButton[]
                {
                    new ShowMessageStep.MessageButton()
                    { 
                        Text = "Next<:>آگے بڑھیں", 
                        Style = DXMessageBox.ButtonStyle.OK,
                        ActionType = ShowMessageStep.ButtonActionType.NextStep,
                    }
                }.ToList()
            });
            // SBS_ControlOnLeft places this box to the right of the menu button. AutoProceed hands
            // over to the click wait on the same button.
            script.Steps.Add(new DescribeAControl(themedResources, "measure menu button")
            {
                Message = "For this tutorial, however, we are going to choose \"Measure\". In order to learn about the other ways, " +
                "you can seek similar help after this tutorial" +
                "<:>بہر حال، اس سبق کے لیے ہم ماپنے سے آگے بڑھیں گے۔ باقی راستوں پر چلنا سیکھنے کے لیے اس سبق کے بعد علیحدہ سے مدد حاصل کی جا سکتی ہے۔",
                CannotClickOnControl = false,
                ContentAllignment = DescribeAControlAllignment.SBS_ControlOnLeft,
                AutoProceed = true
            });
            script.Steps.Add(new WaitForClick(themedResources, "measure menu button"));
            script.Steps.Add(new RemoveHighlights(themedResources));
            script.Steps.Add(new CloseDialogsMessageStep(themedResources));
            // The same clear-and-wait sequence as before, now waiting for the voltage icon to
            // exist before the 2.5 s pause.
            script.Steps.Add(new WaitForControl(themedResources, "Voltage_MenuIcon"));
            script.Steps.Add(new DelayStep(themedResources, 2500));
            script.Steps.Add(new DescribeAControl(themedResources, "Voltage_MenuIcon")
            {
                Message = "Start by choosing to measure analog voltage." +
                "<:>آگے بڑھنے کے لیے وولٹیج ماپنے کا انتخاب کیجیے۔",
                CannotClickOnControl = false,
                ContentAllignment = DescribeAControlAllignment.SBS_ControlOnLeft,
                AutoProceed = true
            });

            script.Steps.Add(new WaitForClick(themedResources, "Voltage_MenuIcon"));

            script.Steps.Add(new RemoveHighlights(themedResources));
            script.Steps.Add(new CloseDialogsMessageStep(themedResources));
            script.Steps.Add(new WaitForControl(themedResources, "channel selector"));
            script.Steps.Add(new DelayStep(themedResources, 2500));
            // Shown after the channel selector has appeared. Its OK button moves on to a further
            // 2.5 s pause before channel A is described.
            script.Steps.Add(new ShowMessageStep(themedResources, "Quantity Configuration Wizard<:>مقدار کے اصول وضع کرنا")
            {
                Message = "Depending upon the type of quantity selected earlier, this step lets you configure its final behaviour." +
                "<:>منتخب کی گئی مقدار کے لحاظ سے آپ کو یہ طہ کرنے کا موقع دیا جائے گا کہ مقدار کے اعلیَ سطح کے اصول کیسے مرتب کیے جائیں گے۔",
                Sticky = false,
                Buttons = new ShowMessageStep.MessageButton[]
                {
                    new ShowMessageStep.MessageButton()
                    { 
                        Text = "OK<:>ٹھیک ہے", 
                        Style = DXMessageBox.ButtonStyle.OK,
                        ActionType = ShowMessageStep.ButtonActionType.NextStep,
                    }
                }.ToList()
            });
            script.Steps.Add(new DelayStep(themedResources, 2500));
            // Channel A is described with its box to the left, and the tour then waits for a click
            // on the same control.
            script.Steps.Add(new DescribeAControl(themedResources, "USB A")
            {
                Message = "Choose the channel A to be set up." +
                "<:>چینل ا کا انتخاب کیجیے۔",
                CannotClickOnControl = false,
                ContentAllignment = DescribeAControlAllignment.SBS_ControlOnRight,
                AutoProceed = true
            });

            script.Steps.Add(new WaitForClick(themedResources, "USB A"));
            script.Steps.Add(new RemoveHighlights(themedResources));
            script.Steps.Add(new CloseDialogsMessageStep(themedResources));

            // No WaitForControl comes before this step. The missing-control retry in Proceed
            // instead holds the box back until the range selector exists.
            script.Steps.Add(new DescribeAControl(themedResources, "range selector")
            {
                Message = "For Range, choose the first option." +
                "<:>رینج کے لیے پہلی آپشن کا انتخاب کیجیے۔",
                CannotClickOnControl = false,
                ContentAllignment = DescribeAControlAllignment.SBS_ControlOnLeft,
                AutoProceed = true
            });
            // Any of the three range options advances the tour, and the first click removes the
            // handler from all three.
            script.Steps.Add(new WaitForClick(themedResources, "range option 0", "range option 1", "range option 2"));
            script.Steps.Add(new CloseDialogsMessageStep(themedResources));
            script.Steps.Add(new RemoveHighlights(themedResources));
            script.Steps.Add(new DelayStep(themedResources, 2500));

            // ControlOnBottom puts this box across the full width above the wizard's next button.
            // The message is sized to the height between the title and the button.
            script.Steps.Add(new DescribeAControl(themedResources, "wizard next button")
            {
                Message = "Some configurations are as simple as setting a single value while others may be spread across multiple wizard steps. " +
                "Continue to configure each step until the option finally appears to configure the quantity based on the desired settings." +
                "<:>کچھ ترتیبات اتنی سادہ ہیں ک ان کے لیے صرف ایک اصول وضع کرنا پڑتا جبکہ کش کی تشکیل کو کئی حصوں میں بانٹا گیا ہے۔ ہر حصے کو مکمل کرتے جائیں حتیَ کہ مقدار کو پہلے طہ کیے گئے اصولوں کے مطابق شکل دینے کی آپشن ظاہر ہو جائے۔",
                CannotClickOnControl = false,
                ContentAllignment = DescribeAControlAllignment.ControlOnBottom,
                AutoProceed = true
            });
            script.Steps.Add(new WaitForClick(themedResources, "wizard next button"));
            script.Steps.Add(new CloseDialogsMessageStep(themedResources));
            script.Steps.Add(new RemoveHighlights(themedResources));

            // The second round repeats the voltage flow for channel B. It waits for the voltage
            // icon again, because the wizard returns to that screen after the first channel is
            // finished.
            script.Steps.Add(new WaitForControl(themedResources, "Voltage_MenuIcon"));
            script.Steps.Add(new DelayStep(themedResources, 2500));
            script.Steps.Add(new DescribeAControl(themedResources, "Voltage_MenuIcon")
            {
                Message = "Once again, choose to measure voltage." +
                "<:>ایک بار پھر وولٹیج ماپنے کا انتخاب کیجیے۔",
                CannotClickOnControl = false,
                ContentAllignment = DescribeAControlAllignment.SBS_ControlOnLeft,
                AutoProceed = true
            });
            script.Steps.Add(new WaitForClick(themedResources, "Voltage_MenuIcon"));

            script.Steps.Add(new RemoveHighlights(themedResources));
            script.Steps.Add(new CloseDialogsMessageStep(themedResources));
            script.Steps.Add(new WaitForControl(themedResources, "channel selector"));
            script.Steps.Add(new DelayStep(themedResources, 2500));
            // Both names are described and awaited together, so a click on either USB B or
            // terminal B advances the tour.
            script.Steps.Add(new DescribeAControl(themedResources, "USB B", "terminal B")
            {
                Message = "This time, choose channel B. " +
                "<:>اس بار چینل ب کا انتخاب کیجیے۔",
                CannotClickOnControl = false,
                ContentAllignment = DescribeAControlAllignment.SBS_ControlOnRight,
                AutoProceed = true
            });
            script.Steps.Add(new WaitForClick(themedResources, "USB B", "terminal B"));
            // No close step runs between the channel click and this step. The close-all loop in
            // Proceed removes the earlier box before this one appears.
            script.Steps.Add(new DescribeAControl(themedResources, "range selector")
            {
                Message = "For Range, choose the first option." +
                "<:>رینج کے لیے پہلی آپشن کا انتخاب کیجیے۔",
                CannotClickOnControl = false,
                ContentAllignment = DescribeAControlAllignment.SBS_ControlOnLeft,
                AutoProceed = true
            });
            script.Steps.Add(new WaitForClick(themedResources, "range option 0", "range option 1", "range option 2"));
            script.Steps.Add(new CloseDialogsMessageStep(themedResources));

            script.Steps.Add(new RemoveHighlights(themedResources));
            // This pause is 1.5 s, shorter than the 2.5 s used after screen changes.
            script.Steps.Add(new DelayStep(themedResources, 1500));
            script.Steps.Add(new DescribeAControl(themedResources, "wizard next button")
            {
                Message = "Complete the configuration by moving to the next step." +
                "<:>چینل کو ترتیب دینے کے عمل کو مکمل کیجیے۔",
                CannotClickOnControl = false,
                ContentAllignment = DescribeAControlAllignment.ControlOnBottom,
                AutoProceed = true
            });

            script.Steps.Add(new WaitForClick(themedResources, "wizard next button"));
            script.Steps.Add(new CloseDialogsMessageStep(themedResources));
            script.Steps.Add(new RemoveHighlights(themedResources));

            script.Steps.Add(new WaitForControl(themedResources, "Voltage_MenuIcon"));
            script.Steps.Add(new DelayStep(themedResources, 2500));

            // From here the listed items are only explained. Each step blocks clicks on its
            // control and waits for Continue, and closing the box any other way also advances the
            // tour.
            script.Steps.Add(new DescribeAControl(themedResources, "added steps icon holder")
            {
                Message = "All the quantities appear in this list after configuration. " +
                "<:>تشکیل کے بعد سب مقداریں اس فہرست میں نظر آنا شروع ہو جاتی ہیں۔",
                CannotClickOnControl = true,
                ContentAllignment = DescribeAControlAllignment.ControlOnBottom,
                AutoProceed = false,
                Buttons = new ShowMessageStep.MessageButton[]
                {
                    new ShowMessageStep.MessageButton()
                    { 
                        Text = "Continue<:>آگے بڑھیں", 
                        Style = DXMessageBox.ButtonStyle.OK,
                        ActionType = ShowMessageStep.ButtonActionType.NextStep,
                    }
                }.ToList()
            }); 
            script.Steps.Add(new DescribeAControl(themedResources, "Voltage_ListIcon")
            {
                Message = "You can view the summary of the configuration alongwith the quantities." +
                "<:>مقدار کے ساتھ اس کی تشکیل کے خلاصہ کو بھی دیکھا جا سکتا ہے۔",
                CannotClickOnControl = true,
                ContentAllignment = DescribeAControlAllignment.ControlOnBottom,
                AutoProceed = false,
                Buttons = new ShowMessageStep.MessageButton[]
                {
                    new ShowMessageStep.MessageButton()
                    { 
                        Text = "Continue<:>آگے بڑھیں", 
                        Style = DXMessageBox.ButtonStyle.OK,
                        ActionType = ShowMessageStep.ButtonActionType.NextStep,
                    }
                }.ToList()
            });
            // Describes the remove button of the channel B entry, which exists only if the second
            // round above was completed.
            script.Steps.Add(new DescribeAControl(themedResources, "Voltage_ListIcon_RemoveB")
            {
                Message = "You can remove a configuration using this button." +
                "<:>ایک تشکیل کو اس بٹن کے ذریعے ختم بھی کیا جا سکتا ہے۔",
                CannotClickOnControl = true,
                ContentAllignment = DescribeAControlAllignment.ControlOnBottom,
                AutoProceed = false,
                Buttons = new ShowMessageStep.MessageButton[]
                {
                    new ShowMessageStep.MessageButton()
                    { 
                        Text = "Continue<:>آگے بڑھیں", 
                        Style = DXMessageBox.ButtonStyle.OK,
                        ActionType = ShowMessageStep.ButtonActionType.NextStep,
                    }
                }.ToList()
            });
            // Clears the last explained box and its highlights before the user is asked to click
            // the wizard's next button.
            script.Steps.Add(new CloseDialogsMessageStep(themedResources));
            script.Steps.Add(new RemoveHighlights(themedResources));
            script.Steps.Add(new DescribeAControl(themedResources, "wizard next button")
            {
                Message = "Once you have added all the quantities that you require, proceed to the next step this button" +
                "<:>جب تمام مقداریں تشکیل پا جائیں تو اگلے مرحلے کے لیے اس بٹن کو دبائیں۔",
                CannotClickOnControl = false,
                ContentAllignment = DescribeAControlAllignment.ControlOnBottom,
                AutoProceed = true
            });
            script.Steps.Add(new WaitForClick(themedResources, "wizard next button"));
            script.Steps.Add(new CloseDialogsMessageStep(themedResources));
            script.Steps.Add(new RemoveHighlights(themedResources));

            // Waits for the layout list to appear before describing it; no delay follows, so the
            // box shows as soon as the list exists.
            script.Steps.Add(new WaitForControl(themedResources, "layout icons list"));
            script.Steps.Add(new DescribeAControl(themedResources, "layout icons list")
            {
                Message = "Depending upon the quantites you configured, this list will show some suggestions " +
                "on how to setup the screen initially." +
                "<:>تشکیل دی گئی مقداروں کے اعتبار سے اس فہرست میں اگلے مرحلے کو ترتیب دینے ک حوالے سے کچھ زجاویز مرتب کر دی جاتی ہیں۔",
                CannotClickOnControl = true,
                ContentAllignment = DescribeAControlAllignment.SBS_ControlOnRight,
                AutoProceed = false,
                Buttons = new ShowMessageStep.MessageButton[]
                {
                    new ShowMessageStep.MessageButton()
                    { 
                        Text = "Continue<:>آگے بڑھیں", 
                        Style = DXMessageBox.ButtonStyle.OK,
                        ActionType = ShowMessageStep.ButtonActionType.NextStep,
                    }
                }.ToList()
            });
            // The cascaded layout tile is described as clickable, and the next step waits for that
            // exact control.
            script.Steps.Add(new DescribeAControl(themedResources, "LayoutRectangleSetup_CascadedHorizontal_dxc")
            {
                Message = "For now, lets choose the cascaded plots. You can modify the layout later and even add more plots in the next step." +
                "<:>ابھی کے لہے ایک دوسرے کے اوپر آ جانے والے پلاٹ کو منتخب کریں۔ یقیناْ بعد میں اس ترتیب می تبدیلی ہر مزید پلاٹ بھی ڈالے جا سکتے ہیں۔",
                CannotClickOnControl = false,
                ContentAllignment = DescribeAControlAllignment.SBS_ControlOnRight,
                AutoProceed = true
            });
            script.Steps.Add(new WaitForClick(themedResources, "LayoutRectangleSetup_CascadedHorizontal_dxc"));
            script.Steps.Add(new DescribeAControl(themedResources, "wizard next button")
            {
                Message = "Use this button to proceed to the next step" +
                "<:>اگلے مرحلے میں داخل ہونے کے لیے اس بٹن کو دبائیں۔",
                CannotClickOnControl = false,
                ContentAllignment = DescribeAControlAllignment.ControlOnBottom,
                AutoProceed = true
            });
            script.Steps.Add(new WaitForClick(themedResources, "wizard next button"));
            script.Steps.Add(new CloseDialogsMessageStep(themedResources));
            script.Steps.Add(new RemoveHighlights(themedResources));

            // This action shows the canvas and joins the quantities container to the bottom pane,
            // raised to show it until the list has been described.
            script.Steps.Add(new PerformActionStep(themedResources, "go to canvas root") { NextStepID = "next" });
            // The canvas message is held back until the quantities container exists, which shows
            // that the canvas has been built.
            script.Steps.Add(new WaitForControl(themedResources, "quantities container"));
            // A plain message with one Continue button, introducing the canvas before its parts
            // are described.
            script.Steps.Add(new ShowMessageStep(themedResources, "The Canvas<:>فز لافر ڈیسک ٹاپ میں خوش آمدید۔۔۔")
            {
                Message = "This is your canvas. You can add all sorts of wdigets for analysis and control in this area. " +
                "You can learn more about using and customizing the canvas after this tutorial" +
                "<:>ایک تشکیل کو اس بٹن کے ذریعے ختم بھی کیا جا سکتا ہے۔",
                Sticky = false,
                Buttons = new ShowMessageStep.MessageButton[]
                {
                    new ShowMessageStep.MessageButton()
                    { 
                        Text = "Continue<:>جاری رکھیں", 
                        Style = DXMessageBox.ButtonStyle.OK,
                        ActionType = ShowMessageStep.ButtonActionType.NextStep,
                    },
                }.ToList()
            });
            // ControlOnBottomEdge applies the extra height adjustment computed in Proceed from the
            // container's own Top.
            script.Steps.Add(new DescribeAControl(themedResources, "quantities container")
            {
                Message = "The quantitites list contains all the quantities the PhysLogger can offer automatically and those you add later." +
                "<:>جب تمام مقداریں تشکیل پا جائیں تو اگلے مرحلے کے لیے اس بٹن کو دبائیں۔",
                CannotClickOnControl = false,
                ContentAllignment = DescribeAControlAllignment.ControlOnBottomEdge,
                AutoProceed = false,
                Buttons = new ShowMessageStep.MessageButton[]
                {
                    new ShowMessageStep.MessageButton()
                    { 
                        Text = "Continue<:>جاری رکھیں", 
                        Style = DXMessageBox.ButtonStyle.OK,
                        ActionType = ShowMessageStep.ButtonActionType.NextStep,
                    },
                }.ToList()
            });
            // Runs between two described steps. The quantities description has already been closed
            // by its Continue button, and the add-menu description follows as soon as the action
            // returns.
            script.Steps.Add(new PerformActionStep(themedResources, "lower the bottom pane") { NextStepID = "next" });
            // From here on each step describes one part of the canvas's bottom pane, keeps it
            // clickable and waits for Continue.
            script.Steps.Add(new DescribeAControl(themedResources, "add new quantity")
            {
                Message = "To add more feartures, like widgets and quantitites, you can use this extensions menu icon." +
                "<:>جب تمام مقداریں تشکیل پا جائیں تو اگلے مرحلے کے لیے اس بٹن کو دبائیں۔",
                CannotClickOnControl = false,
                ContentAllignment = DescribeAControlAllignment.ControlOnBottom,
                AutoProceed = false,
                Buttons = new ShowMessageStep.MessageButton[]
                {
                    new ShowMessageStep.MessageButton()
                    { 
                        Text = "Continue<:>جاری رکھیں", 
                        Style = DXMessageBox.ButtonStyle.OK,
                        ActionType = ShowMessageStep.ButtonActionType.NextStep,
                    },
                }.ToList()
            });
            script.Steps.Add(new DescribeAControl(themedResources, "save data button")
            {
                Message = "Save data option lets you export and save the plotted data to be used in other software like spread sheet editors and Matlab." +
                "<:>جب تمام مقداریں تشکیل پا جائیں تو اگلے مرحلے کے لیے اس بٹن کو دبائیں۔",
                CannotClickOnControl = false,
                ContentAllignment = DescribeAControlAllignment.ControlOnBottom,
                AutoProceed = false,
                Buttons = new ShowMessageStep.MessageButton[]
                {
                    new ShowMessageStep.MessageButton()
                    { 
                        Text = "Continue<:>جاری رکھیں", 
                        Style = DXMessageBox.ButtonStyle.OK,
                        ActionType = ShowMessageStep.ButtonActionType.NextStep,
                    },
                }.ToList()
            });
            script.Steps.Add(new DescribeAControl(themedResources, "save data button")
            {
                Message = "Save data option lets you export and save the plotted data to be used in other software like spread sheet editors and Matlab." +
                "<:>جب تمام مقداریں تشکیل پا جائیں تو اگلے مرحلے کے لیے اس بٹن کو دبائیں۔",
                CannotClickOnControl = false,
                ContentAllignment = DescribeAControlAllignment.ControlOnBottom,
                AutoProceed = false,
                Buttons = new ShowMessageStep.MessageButton[]
                {
                    new ShowMessageStep.MessageButton()
                    { 
                        Text = "Continue<:>جاری رکھیں", 
                        Style = DXMessageBox.ButtonStyle.OK,
                        ActionType = ShowMessageStep.ButtonActionType.NextStep,
                    },
                }.ToList()
            });
            // The last step before the end marker that Create appends, so its Continue button ends
            // this tour.
            script.Steps.Add(new DescribeAControl(themedResources, "play pause button")
            {
                Message = "This button can pause and unpause time. In qualitiative analysis, it is often used to momentarily pause the live plots to have a more deeper look in to the data." +
                "<:>جب تمام مقداریں تشکیل پا جائیں تو اگلے مرحلے کے لیے اس بٹن کو دبائیں۔",
                CannotClickOnControl = false,
                ContentAllignment = DescribeAControlAllignment.ControlOnBottom,
                AutoProceed = false,
                Buttons = new ShowMessageStep.MessageButton[]
                {
                    new ShowMessageStep.MessageButton()
                    { 
                        Text = "Continue<:>جاری رکھیں", 
                        Style = DXMessageBox.ButtonStyle.OK,
                        ActionType = ShowMessageStep.ButtonActionType.NextStep,
                    },
                }.ToList()
            });
        }

        /// <summary>
        /// Appends the shorter tour of the main screen. It opens the canvas through a form action
        /// and waits for the quantities container. It then explains the canvas, the quantities
        /// list, the add menu, saving data and the play/pause button, each behind a Continue
        /// button. All its described controls stay clickable, and each step advances only through
        /// its button or by its box being closed another way.
        /// </summary>
        private static void ConstructMainLayout(TutorialScript script, SharedResources themedResources)
        {
            script.Title = "Where is what?<:>کیا چیز کہاں ہے؟";
            // With NextStepID "next", the tour moves on as soon as the action returns, and the
            // following step then waits for the canvas to appear.
            script.Steps.Add(new PerformActionStep(themedResources, "go to canvas root")
            {
                NextStepID = "next",
            });
            // Holds the tour until the container built by the action exists.
            script.Steps.Add(new WaitForControl(themedResources, "quantities container"));
            script.Steps.Add(new ShowMessageStep(themedResources, "The Canvas<:>کینواس")
            {
                Message = "This is your canvas. You can add all sorts of wdigets for analysis and control in this area. " +
                "You can learn more about using and customizing the canvas after this tutorial" +
                "<:>یہ آپ کا کینواس ہے۔ آپ یہاں تحقیق کرنے اور مقدار کو قابو میں لانے کے لیے ہر طرح کی وجٹ تشکیل دے سکتے ہیں۔",
                Sticky = false,
                Buttons = new ShowMessageStep.MessageButton[]
                {
                    new ShowMessageStep.MessageButton()
                    { 
                        Text = "Continue<:>جاری رکھیں", 
                        Style = DXMessageBox.ButtonStyle.OK,
                        ActionType = ShowMessageStep.ButtonActionType.NextStep,
                    },
                }.ToList()
            });
            // Uses the bottom-edge layout, so the box is resized by the container's own Top.
            script.Steps.Add(new DescribeAControl(themedResources, "quantities container")
            {
                Message = "The quantitites list contains all the quantities the PhysLogger can offer automatically and those you add later. " +
                "By selectying any of these quantities, you can view and modify the governing rules of the quantity" +
                "<:>اس فہرست میں فز لاگر کی خود کردہ اور آپ کی خواہش پر تیار کی گئی تمام مقداریں ظاہر ہوتی ہیں۔ " +
                "آپ کسی بھی مقدار کو منتخب کر کے اس کے اصول ملاحظہ کر سکتے اور ان میں ردوبدل کر سکتے ہیں۔",
                CannotClickOnControl = false,
                ContentAllignment = DescribeAControlAllignment.ControlOnBottomEdge,
                AutoProceed = false,
                Buttons = new ShowMessageStep.MessageButton[]
                {
                    new ShowMessageStep.MessageButton()
                    { 
                        Text = "Continue<:>جاری رکھیں", 
                        Style = DXMessageBox.ButtonStyle.OK,
                        ActionType = ShowMessageStep.ButtonActionType.NextStep,
                    },
                }.ToList()
            });
            // Runs after the quantities description has been closed by its Continue button and
            // before the add-menu description is shown.
            script.Steps.Add(new PerformActionStep(themedResources, "lower the bottom pane") { NextStepID = "next" });
            script.Steps.Add(new DescribeAControl(themedResources, "add new quantity")
            {
                Message = "To add more feartures, like widgets and quantitites, you can use this menu" +
                "<:>کینواس میں توسیع کرنے، اس میں مزید خصوصیات مثلاَ ویجیٹ اور مقداریں شامل کرنے ک لیے اس مینو کا استعمال کریں۔",
                CannotClickOnControl = false,
                ContentAllignment = DescribeAControlAllignment.ControlOnBottom,
                AutoProceed = false,
                Buttons = new ShowMessageStep.MessageButton[]
                {
                    new ShowMessageStep.MessageButton()
                    { 
                        Text = "Continue<:>جاری رکھیں", 
                        Style = DXMessageBox.ButtonStyle.OK,
                        ActionType = ShowMessageStep.ButtonActionType.NextStep,
                    },
                }.ToList()
            });
            script.Steps.Add(new DescribeAControl(themedResources, "save data button")
            {
                Message = "Save data option lets you export and save the plotted data to be used in other software like spread sheet editors and Matlab." +
                "<:>اس آپشن کو استعمال کر کے آپ حاصل کردہ ڈیٹا کو دوسرے سافٹ ویئر، مثلاَ ایکسل اور میٹ لیب میں استعمال کرنے کے لیے محفوظ کر سکتے ہیں۔",
                CannotClickOnControl = false,
                ContentAllignment = DescribeAControlAllignment.ControlOnBottom,
                AutoProceed = false,
                Buttons = new ShowMessageStep.MessageButton[]
                {
                    new ShowMessageStep.MessageButton()
                    { 
                        Text = "Continue<:>جاری رکھیں", 
                        Style = DXMessageBox.ButtonStyle.OK,
                        ActionType = ShowMessageStep.ButtonActionType.NextStep,
                    },
                }.ToList()
            });
            // The last described control of this tour; its Continue button reaches the end marker.
            script.Steps.Add(new DescribeAControl(themedResources, "play pause button")
            {
                Message = "This button can pause and unpause time. In qualitiative analysis, it is often used to momentarily pause the live plots to have a more deeper look in to the data." +
                "<:>یہ بٹن وقت کو ساکت یا متحرک کر سکتا ہے۔ اس کا مطلب ہے کہ آپ عارضی طور پر اپنے کینواس پر موجود لائیو پلاٹس کو ساکت کر سکتے ہیں۔ معیاری تحقیق کو دوران یہ پلاٹس کو روک کر ان کا تسلی سے جائزہ لینے کے لیے ایک مفید ہتھیار ہے۔",
                CannotClickOnControl = false,
                ContentAllignment = DescribeAControlAllignment.ControlOnBottom,
                AutoProceed = false,
                Buttons = new ShowMessageStep.MessageButton[]
                {
                    new ShowMessageStep.MessageButton()
                    { 
                        Text = "Continue<:>جاری رکھیں", 
                        Style = DXMessageBox.ButtonStyle.OK,
                        ActionType = ShowMessageStep.ButtonActionType.NextStep,
                    },
                }.ToList()
            });
        }

        #endregion

        /// <summary>
        /// Base of every step kind. It carries only the resources and an optional ID used as a jump
        /// target. What a step does is decided by Proceed from its runtime type, not by any method
        /// on the step.
        /// </summary>
        public class TutorialStep
        {
            public SharedResources ThemedResources { get; private set; }
            /// <summary>
            /// An empty ID never works as a jump target, because Proceed treats an empty ID as
            /// "step forward".
            /// </summary>
            public string ID { get; set; } = "";
            protected TutorialStep(SharedResources themedResources)
            {
                ThemedResources = themedResources;
            }

            /// <summary>
            /// Chooses the step class from the node's required "type" argument, compared in lower
            /// case, and lets that class read its own arguments. The two standard actions take no
            /// arguments. Any other type throws NotImplementedException. An "id" argument, when
            /// present, is applied after construction to any kind of step, so it can be a jump
            /// target.
            /// </summary>
            public static TutorialStep Parse(SharedResources themedResources, TutorialScript script, DataSaver node)
            {
                TutorialStep ret = null;
                if (node.Args["type"].ToLower() == "message")
                    ret = ShowMessageStep.Parse(themedResources, script, node);
                else if (node.Args["type"].ToLower() == "describeacontrol")
                    ret = DescribeAControl.Parse(themedResources, script, node);
                else if (node.Args["type"].ToLower() == "waitforclick")
                    ret = WaitForClick.Parse(themedResources, script, node);
                else if (node.Args["type"].ToLower() == "standardaction_closedialogs")
                    ret = new CloseDialogsMessageStep(themedResources);
                else if (node.Args["type"].ToLower() == "standardaction_removehighlightedcontrols")
                    ret = new RemoveHighlights(themedResources);
                else if (node.Args["type"].ToLower() == "waitforcontrol")
                    ret = WaitForControl.Parse(themedResources, script, node);
                else if (node.Args["type"].ToLower() == "delay")
                    ret = DelayStep.Parse(themedResources, script, node);
                else throw new NotImplementedException();

                if (node.Args.ContainsKey("id"))
                    ret.ID = node.Args["id"];
                return ret;
            }
        }

        /// <summary>
        /// Marker step: Proceed closes every open message box and moves on. ToString returns a
        /// fixed label.
        /// </summary>
        public class CloseDialogsMessageStep : TutorialStep
        {

            public CloseDialogsMessageStep(SharedResources themedResources) : base(themedResources) { }
            public override string ToString()
            {
                return "Close dialogs";
            }
        }

        /// <summary>
        /// Marker step: Proceed clears all highlights on the form and moves on.
        /// </summary>
        public class RemoveHighlights : TutorialStep
        {
            public RemoveHighlights(SharedResources themedResources) : base(themedResources) { }
            public override string ToString()
            {
                return "Remove highlights";
            }
        }

        /// <summary>
        /// The fixed ID "end" is what Quit buttons and a "skip to id" of "end" jump to. It is built
        /// with null resources because it shows nothing.
        /// </summary>
        public class EndTutorialStep : TutorialStep
        {

            public EndTutorialStep() : base(null)
            {
                ID = "end";
            }
            public override string ToString()
            {
                return "End";
            }
        }

        /// <summary>
        /// Always placed at index 0 by Parse and Create, with the fixed ID "begin". Proceed passes
        /// through it straight to the next step.
        /// </summary>
        public class BeginTutorialStep : TutorialStep
        {
            public BeginTutorialStep() : base(null)
            {
                ID = "begin";
            }
            public override string ToString()
            {
                return "Begin";
            }
        }

        /// <summary>
        /// A message-box step. It is also the base of DescribeAControl, which Proceed handles in
        /// the same branch.
        /// </summary>
        public class ShowMessageStep : TutorialStep
        {

            /// <summary>
            /// Passed to ShowFullScreen only for plain messages. Control descriptions are always
            /// shown with true.
            /// </summary>
            internal bool Sticky { get; set; }
            /// <summary>
            /// When true, Proceed moves on right after showing the box and leaves it open.
            /// </summary>
            public bool AutoProceed { get; set; } = false;
            /// <summary>
            /// Empty by default. With no buttons, closing the box does not advance the tour, so
            /// such a step relies on AutoProceed or on a jump from elsewhere.
            /// </summary>
            public List<MessageButton> Buttons { get; set; } = new List<MessageButton>();
            /// <summary>
            /// Set by the constructor or by a "title" argument in FillMessageOption.
            /// </summary>
            public string Title { get; private set; } = "";
            public DXImage Image { get; set; } = null;
            public string Message { get; set; } = "";
            public ShowMessageStep(SharedResources themedResources, string title) : base(themedResources)
            {
                Title = title;
            }

            /// <summary>
            /// Starts from an empty title and fills everything from the node.
            /// </summary>
            public static TutorialStep Parse(SharedResources themedResources, TutorialScript script, DataSaver node)
            {
                ShowMessageStep ret = new ShowMessageStep(themedResources, "");
                ret.FillMessageOption(script, node);
                return ret;
            }

            /// <summary>
            /// Applies the optional node arguments on top of the defaults, reading each one only if
            /// it is present. bool.Parse accepts "true" or "false" in any letter case and throws
            /// FormatException for anything else. Each child node becomes a button in document
            /// order, which is also the order in which Proceed adds them to the box.
            /// </summary>
            protected void FillMessageOption(TutorialScript script, DataSaver node)
            {
                if (node.Args.ContainsKey("title"))
                    Title = node.Args["title"];
                if (node.Args.ContainsKey("message"))
                    Message = node.Args["message"];
                // The image is looked up by name through the step's resources when the script is
                // parsed, not when the step is shown.
                if (node.Args.ContainsKey("image"))
                    Image = ThemedResources.GetDXImage(node.Args["image"]);
                if (node.Args.ContainsKey("sticky"))
                    Sticky = bool.Parse(node.Args["sticky"]);
                if (node.Args.ContainsKey("auto proceed"))
                    AutoProceed = bool.Parse(node.Args["auto proceed"]);
                foreach (DataSaver child in node.Nodes)
                    Buttons.Add(MessageButton.Parse(ThemedResources, script, child));
            }

            /// <summary>
            /// Quit is the first member, so a MessageButton whose ActionType is never set quits the
            /// tour when clicked.
            /// </summary>
            public enum ButtonActionType { Quit, NextStep, SkipToId, Function }
            /// <summary>
            /// One button on a message box: its label and style, and what Proceed does after a
            /// click.
            /// </summary>
            public class MessageButton
            {
                public TutorialScript Script { get; set; }
                public SharedResources ThemedResources { get; set; }
                public string Text { get; set; }
                public string FunctionKey { get; set; }

                public DXMessageBox.ButtonStyle Style { get; set; } = DXMessageBox.ButtonStyle.OK;
                /// <summary>
                /// When true, the box is not asked to close itself after the click. The click
                /// callback in Proceed still calls CloseDialog.
                /// </summary>
                public bool DontCloseAfterClick { get; set; }

                public ButtonActionType ActionType { get; set; }

                /// <summary>
                /// Read only for the Function and SkipToId types. For Function, null means the tour
                /// stays on the current step after the action, and "next" means the following step.
                /// </summary>
                public string NextStepID { get; set; }

                /// <summary>
                /// Reads "text" and "action type" as required arguments and "style" and "dont
                /// close" as optional ones; both enum names are matched ignoring case. SkipToId
                /// requires "skip to id". Function requires "function" and takes "skip to id" if
                /// present, leaving NextStepID null otherwise. For Quit and NextStep no target is
                /// read.
                /// </summary>
                public static MessageButton Parse(SharedResources themedResources, TutorialScript script, DataSaver node)
                {
                    MessageButton ret = new MessageButton();
                    ret.ThemedResources = themedResources;
                    ret.Script = script;
                    ret.Text = node.Args["text"];
                    if (node.Args.ContainsKey("style"))
                        ret.Style = (DXMessageBox.ButtonStyle)Enum.Parse(typeof(DXMessageBox.ButtonStyle), node.Args["style"], true);
                    if (node.Args.ContainsKey("dont close"))
                        ret.DontCloseAfterClick = bool.Parse(node.Args["dont close"]);
                    ret.ActionType = (ButtonActionType)Enum.Parse(typeof(ButtonActionType), node.Args["action type"], true);

                    if (ret.ActionType == ButtonActionType.SkipToId)
                        ret.NextStepID = node.Args["skip to id"];
                    else if (ret.ActionType == ButtonActionType.Function)
                    {
                        ret.FunctionKey = node.Args["function"];
                        if (node.Args.ContainsKey("skip to id"))
                            ret.NextStepID = node.Args["skip to id"];
                        else ret.NextStepID = null;
                    }
                    return ret;
                }
            }

        }

        /// <summary>
        /// Says where the control lies relative to the message. SBS_ControlOnLeft places the box to
        /// the right of the control and SBS_ControlOnRight to its left. Both bottom cases place the
        /// box above the control, and the edge variant also resizes the content.
        /// </summary>
        public enum DescribeAControlAllignment { SBS_ControlOnLeft, SBS_ControlOnRight, ControlOnBottom, ControlOnBottomEdge }
        /// <summary>
        /// A message placed around one or more named controls. Proceed highlights those controls,
        /// can block clicks on them, and waits until all of them exist before showing the box.
        /// </summary>
        public class DescribeAControl : ShowMessageStep
        {
            /// <summary>
            /// Only the first name shapes the layout. Every name is highlighted and must exist
            /// before the step is shown.
            /// </summary>
            public List<string> ControlNames { get; private set; }
            public override string ToString()
            {
                return "Describe: " + string.Join(", ", ControlNames);
            }
            /// <summary>
            /// The default places the box to the right of the control.
            /// </summary>
            public DescribeAControlAllignment ContentAllignment { get; set; } = DescribeAControlAllignment.SBS_ControlOnLeft;
            public bool CannotClickOnControl { get; set; } = false;
            /// <summary>
            /// The title is always empty. Callers set the message, buttons and layout options
            /// through initializers.
            /// </summary>
            public DescribeAControl(SharedResources themedResources, params string[] controls) : base(themedResources, "")
            {
                ControlNames = controls.ToList();
            }

            /// <summary>
            /// Starts with an empty control list, then reads the shared message options and the
            /// control options. A node without "control names" leaves the list empty.
            /// </summary>
            public static new TutorialStep Parse(SharedResources themedResources, TutorialScript script, DataSaver node)
            {
                DescribeAControl ret = new DescribeAControl(themedResources, new string[] { });
                ret.FillMessageOption(script, node);
                ret.FillDescribeControlOptions(script, node);
                return ret;
            }
            /// <summary>
            /// Reads three optional arguments. "content allignment" is matched to the enum ignoring
            /// case. "control names" is split on commas and each part is trimmed, so "USB B,
            /// terminal B" becomes the two names "USB B" and "terminal B".
            /// </summary>
            protected void FillDescribeControlOptions(TutorialScript script, DataSaver node)
            {
                if (node.Args.ContainsKey("content allignment"))
                    ContentAllignment = (DescribeAControlAllignment)Enum.Parse(typeof(DescribeAControlAllignment), node.Args["content allignment"], true);
                if (node.Args.ContainsKey("cannot click on control"))
                    CannotClickOnControl = bool.Parse(node.Args["cannot click on control"]);
                if (node.Args.ContainsKey("control names"))
                    ControlNames = node.Args["control names"].Split(',').Select(name => name.Trim()).ToList();
            }

        }

        /// <summary>
        /// Proceed puts a click detector on each named control and advances on the first click on
        /// any of them.
        /// </summary>
        public class WaitForClick : TutorialStep
        {
            public List<string> ControlNames { get; set; }
            public bool CannotClickOnControl { get; set; } = false;
            public WaitForClick(SharedResources themedResources, params string[] controls) : base(themedResources)
            {
                ControlNames = controls.ToList();
            }

            /// <summary>
            /// Reads the names from "control name keys", split on commas and trimmed. Without that
            /// argument the list stays empty.
            /// </summary>
            public static new TutorialStep Parse(SharedResources themedResources, TutorialScript script, DataSaver node)
            {
                WaitForClick ret = new WaitForClick(themedResources, new string[] { });
                if (node.Args.ContainsKey("control name keys"))
                    ret.ControlNames = node.Args["control name keys"].Split(',').Select(name => name.Trim()).ToList();
                return ret;
            }
        }

        /// <summary>
        /// Parse builds an instance without reading any node arguments.
        /// </summary>
        public class AskForClickStep : TutorialStep
        {
            protected AskForClickStep(SharedResources themedResources) : base(themedResources)
            {
            }
            public static new AskForClickStep Parse(SharedResources themedResources, TutorialScript script, DataSaver node)
            {
                AskForClickStep ret = new AskForClickStep(themedResources);
                return ret;
            }
        }

        /// <summary>
        /// Runs a named form action, then optionally jumps to NextStepID.
        /// </summary>
        public class PerformActionStep : TutorialStep
        {
            public string ActionKey { get; private set; }
            /// <summary>
            /// "next" means the following step. Null leaves the tour on this step once the action
            /// has run.
            /// </summary>
            public string NextStepID { get; internal set; }
            public PerformActionStep(SharedResources themedResources, string actionKey) : base(themedResources)
            {
                ActionKey = actionKey;
            }

            /// <summary>
            /// "action key" is required. "skip to id" is optional and leaves NextStepID null when
            /// absent.
            /// </summary>
            public static new PerformActionStep Parse(SharedResources themedResources, TutorialScript script, DataSaver node)
            {
                PerformActionStep ret = new PerformActionStep(themedResources, node.Args["action key"]);
                if (node.Args.ContainsKey("skip to id"))
                    ret.NextStepID = node.Args["skip to id"];
                return ret;
            }
        }

        /// <summary>
        /// Parse builds an instance without reading any node arguments.
        /// </summary>
        public class ShowWayStep : TutorialStep
        {
            protected ShowWayStep(SharedResources themedResources) : base(themedResources)
            {

            }

            public static new ShowWayStep Parse(SharedResources themedResources, TutorialScript script, DataSaver node)
            {
                ShowWayStep ret = new ShowWayStep(themedResources);
                return ret;
            }
        }
        /// <summary>
        /// Proceed polls every 100 ms until a control with this name exists, then moves on.
        /// </summary>
        public class WaitForControl : TutorialStep
        {
            public string ControlName { get; set; }
            public WaitForControl(SharedResources themedResources, string control) : base(themedResources)
            {
                ControlName = control;
            }

            /// <summary>
            /// Reads "control name" if present and otherwise keeps the empty name.
            /// </summary>
            public static new TutorialStep Parse(SharedResources themedResources, TutorialScript script, DataSaver node)
            {
                WaitForControl ret = new WaitForControl(themedResources, "");
                if (node.Args.ContainsKey("control name"))
                    ret.ControlName = node.Args["control name"];
                return ret;
            }
        }

        /// <summary>
        /// Proceed sleeps for Duration milliseconds on a separate thread and then moves on.
        /// </summary>
        public class DelayStep : TutorialStep
        {
            public int Duration { get; set; }
            public DelayStep(SharedResources themedResources, int duration) : base(themedResources)
            {
                Duration = duration;
            }

            /// <summary>
            /// Reads "duration" with int.Parse, which throws FormatException for text that is not
            /// an integer. Without the argument, Duration stays 0 and the step moves on right away
            /// from its thread.
            /// </summary>
            public static new TutorialStep Parse(SharedResources themedResources, TutorialScript script, DataSaver node)
            {
                DelayStep ret = new DelayStep(themedResources, 0);
                if (node.Args.ContainsKey("duration"))
                    ret.Duration = int.Parse(node.Args["duration"]);
                return ret;
            }
        }
    }
}
