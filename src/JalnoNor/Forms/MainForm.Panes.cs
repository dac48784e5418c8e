/*
 * Builds the main form's bottom-pane extras and the settings dialog. HoverShowPages makes a pages
 * preview that grows on hover, calls HandleClickOnQShortcutPage to make four shortcut buttons,
 * then places a clean-session button to their left and wires the bottom container and the q page
 * icon. The icon's click toggles qsListIsShowing: it expands the container to the top of the
 * window and attaches the shortcut buttons, or shrinks it back and detaches them. The settings
 * shortcut calls HandleClickOnQSPage, which builds six settings pages anew on each call and shows
 * them as tabs of one dialog. Each setting is written at once through
 * SharedResources.SaveAppSetting, and workspace open and save run their file dialogs on their own
 * STA threads.
 */
using JalnoNor.Controls;
using JalnoNor.Graphics;
using JalnoNor.Wizard;
using JalnoNor.Widgets.Plotting;
using RJCP.IO.Ports;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using static UpdateServer.CommonFunctions;

namespace JalnoNor.Forms
{
    public partial class MainForm : DXForm
    {
        // The pane that grows over the pages preview on hover, and the preview's label. Made by
        // HoverShowPages, which the constructor calls (a field initialiser cannot reach
        // SharedResources).
        RectangularPatch PagesPane, PagesLabel;
        // The bottom pane's "make preview" button, set by the constructor; the navigation pane
        // opens above it. HoverShowPages' own preview patch shadows it there.
        RectangularPatch pagesPreview;

        /// <summary>
        /// Makes a local preview patch 160 px wide that grows to 260 by 200 on hover, holding
        /// PagesPane (grows to 260 by 180) and PagesLabel, and adds it to the form. It then has
        /// HandleClickOnQShortcutPage make the shortcut buttons, because the clean-session button
        /// is placed from qsSettings.Left. Finally it wires two click handlers. The bottom
        /// container's click toggles the navigation pane above the pagesPreview field, not above
        /// this local patch. The q page icon's click expands or collapses the bottom container,
        /// using qsListIsShowing to tell which.
        /// </summary>
        void HoverShowPages()
        {
            // Both patches start at 160 by 40 at their parent's origin, the same width the preview
            // gets below.
            PagesPane = new RectangularPatch("Pages pane", SharedResources, new VisualState(0, 0, 160, 40));
            PagesLabel = new RectangularPatch("Pages label", SharedResources, new VisualState(0, 0, 160, 40) { Text = new DXString(SharedResources, "Pages", 18) });

            RectangularPatch pagesPreview = new RectangularPatch("Pages preview",
                SharedResources, VisualPresets.TripleVisualState);
            // Sets the preview's width to 160, so at rest the preview, pane and label line up edge
            // to edge.
            pagesPreview.VisualStates.SetWidth(160);

            RectangularPatch cleanSession;

            // The hover state is a clone of the normal state, so only its size differs: 260 by
            // 200, against the normal 160 px width.
            VisualState pvHover = pagesPreview.VisualStates.NormalVisualState.Clone();
            pvHover.Width = 260;
            pvHover.Height = 200;
            pagesPreview.VisualStates.SetupMouseHover(pvHover
            ).SetupMouseClick(VisualPresets.SetActive, SharedResources, "select button click");

            // The pane's hover size is 260 by 180, 20 px shorter than the preview's 200 px hover
            // height, so it stays inside the grown preview.
            VisualState vs = PagesPane.VisualStates.NormalVisualState.Clone();
            vs.Height = 180;
            vs.Width = 260;
            PagesPane.VisualStates.SetupMouseHover(vs);

            // The pane becomes a child of the preview, so its 0,0 location is measured from the
            // preview's corner, not the form's.
            pagesPreview.AddDXControl(PagesPane);

            PagesPane.ZOrder = 5;

            // Using the normal state as the click state means a click leaves the pane's look
            // unchanged.
            PagesPane.VisualStates.SetupMouseClick(PagesPane.VisualStates.NormalVisualState);
            pagesPreview
              .AddDXControl(PagesLabel)
              .VisualStates.SetBorderColor(Color.Black);

            // The local preview, not the field of the same name, is what gets added to the form
            // here.
            AddDXControl(pagesPreview);

            // Must come before the clean-session button is placed, since that button is located
            // from qsSettings.Left and qsSettings is set only by this call.
            HandleClickOnQShortcutPage();

            cleanSession = new RectangularPatch("Clean session",
               SharedResources, VisualPresets.TripleVisualState);
            // Next in the chain of the quick buttons, left of the settings button.
            cleanSession.VisualStates.SetSize(44, 44).SetLocation(qsSettings.Left - 54, scanTheBus.Top);

            cleanSession.VisualStates.SetImage(SharedResources.GetDXImage("Shred Session Dark"));
            // The border takes the button's own background colour, so at rest no border shows
            // against the face.
            cleanSession.VisualStates.SetBorderColor(cleanSession.CurrentVisualState.BackgroundColor);
            // The pressed state differs from the normal state only in its dark grey face, ARGB
            // 50,50,50.
            VisualState csDown = cleanSession.VisualStates.NormalVisualState.Clone();
            csDown.FaceColor = Color.FromArgb(50, 50, 50);
            cleanSession.VisualStates.SetupMouseClick(csDown);
            cleanSession.OnClick += rebootAction;

            cleanSession.VisualStates.SetToolTipText("❗ This removes all the data from the current workspace.");

            BottomPaneContainer.OnMouseClick += (s, e) =>
            {
                // Lifts the container one step above the highest ZOrder among the form's controls,
                // so it draws over every one of them.
                BottomPaneContainer.ZOrder = DXControls.Max(dxc => dxc.ZOrder) + 1;
                // The pane opens above the bottom pane's "make preview" button, not the patch above.
                RectangularPatch pagesPreview = this.pagesPreview;

                // The same click both opens and closes the pane: if the navigation pane is already
                // a child of the make-preview button, it is removed; otherwise it is placed and
                // attached.
                if (pagesPreview.DXControls.Contains(Pages.NavigationPane))
                    pagesPreview.RemoveDXControl(Pages.NavigationPane);
                else
                {
                    DXControl np = Pages.NavigationPane;

                    // Centres the navigation pane horizontally over the make-preview button and
                    // places it 10 px above it. For example, a 300 px pane over the 64 px button
                    // gets left = -150 + 32 = -118.
                    np.VisualStates.SetLocation(-np.Width / 2 + pagesPreview.Width / 2, -np.Height - 10, true);
                    pagesPreview.AddDXControl(np);
                    // Keeps the pane's right edge at least 50 px inside the window by shifting it
                    // left by the overflow (the pane is attached first, so its bounds are on the
                    // window).
                    if (np.BoundsOnTopParent.Right > Width - 50)
                        np.VisualStates.IncrementLeft(Width - np.BoundsOnTopParent.Right - 50);

                    // Polls once per 1000 ms and detaches the pane as soon as the mouse is outside
                    // both the pane and the make-preview button, then ends the thread. It reads
                    // both controls' BoundsOnTopParent on each pass.
                    new Thread(() =>
                    {
                        while (true)
                            if (!np.BoundsOnTopParent.Contains(MousePosition) && !pagesPreview.BoundsOnTopParent.Contains(MousePosition))
                            {
                                pagesPreview.RemoveDXControl(np);
                                return;
                            }
                            else Thread.Sleep(1000);
                    }).Start();
                }
            };
            qPageIcon.OnMouseClick += (s, e) =>
            {
                // Keeps the bottom container above the current page, and above the pages a
                // workspace adds at ZOrder 0 when no page exists yet.
                BottomPaneContainer.ZOrder = (Pages.Count > 0 ? Pages.CurrentPage.ZOrder : 0) + 1;

                // qsListIsShowing records which way the last click went; it is flipped here before
                // the animation starts, so a second click during the 500 ms animation takes the
                // other branch.
                if (!qsListIsShowing)
                {
                    qsListIsShowing = true;
                    qPageIcon.VisualStates.SetImage(SharedResources.GetDXImage("Q Page Icon Back"));

                    // Grows the container upward to the top of the window while keeping its bottom
                    // edge. For example, a state at top 634 and height 60 becomes top 0 and height
                    // 694, and its bottom stays at 694.
                    VisualState li = BottomPaneContainer.VisualStates.NormalVisualState.Clone();
                    li.Height += li.Top;
                    li.Top = 0;

                    BottomPaneContainer.VisualStates.AnimateInto(li, VisualState.MixType.EaseInEaseOut, 500);

                    // The shortcut row is attached only while the list is expanded:
                    // quantitiesHolder, scan the bus, clean session, then the four shortcut
                    // buttons.
                    BottomPaneContainer.AddDXControl(quantitiesHolder);
                    BottomPaneContainer.AddDXControl(scanTheBus);
                    BottomPaneContainer.AddDXControl(cleanSession);
                    BottomPaneContainer.AddDXControl(qsOpen, qsSave, qsMakeTemplate, qsSettings);
                }
                else
                {
                    qsListIsShowing = false;
                    qPageIcon.VisualStates.SetImage(SharedResources.GetDXImage("Q Page Icon"));
                    // A drop from the list hid the current page; it is shown again on collapse.
                    Pages.CurrentPage?.Show(true);

                    // Shrinks the container back to a 60 px strip whose top is 66 px above the
                    // window's bottom, leaving a 6 px gap. For example, a window 700 px high gives
                    // top 634 and bottom 694.
                    VisualState li = BottomPaneContainer.VisualStates.NormalVisualState.Clone();
                    li.Height = 60;
                    li.Top = SharedResources.WindowSize.Height - 66;

                    BottomPaneContainer.VisualStates.AnimateInto(li, VisualState.MixType.EaseInEaseOut, 500);
                    li.OnAnimationComplete += (s2, e2) =>
                    {
                    };

                    // Only these controls are detached on collapse; quantitiesHolder stays
                    // attached to the container.
                    BottomPaneContainer.RemoveDXControl(scanTheBus);
                    // Detaching these on collapse means the shortcut buttons appear only while the
                    // list is expanded.
                    BottomPaneContainer.RemoveDXControl(cleanSession);
                    BottomPaneContainer.RemoveDXControls(qsOpen, qsSave, qsMakeTemplate, qsSettings);
                }
            };
        }

        // The Q page's shortcuts to open a workspace file, save the workspace, make a template
        // and open the settings pages. HandleClickOnQShortcutPage makes them; the q page icon
        // shows them beside the scan the bus button.
        RectangularPatch qsOpen, qsSave, qsMakeTemplate, qsSettings;

        /// <summary>
        /// Makes the four shortcut buttons in a row leftward from the scan the bus button and wires
        /// each one. The open and save dialogs are created on first use and kept in captured
        /// locals. Each click shows its dialog on a new STA thread, so the form's click handler
        /// returns at once. Saving copies the session's own file with the workspace flag set to
        /// true; opening checks that flag before applying the file as a template.
        /// </summary>
        void HandleClickOnQShortcutPage()
        {
            // 44 px buttons chained leftward from the scan the bus button, 54 px apart, like the
            // bottom pane buttons.
            RectangularPatch qsButton(string title, string imageName, string tip, float left)
            {
                // Each button is a 44 px square with 7 px corner radius at scanTheBus.Top, with
                // the image looked up by name in SharedResources.
                RectangularPatch b = new RectangularPatch(title, SharedResources, new VisualState(left, scanTheBus.Top, 44, 44)
                {
                    Image = SharedResources.GetDXImage(imageName),
                    Radius = 7
                });
                b.Cursor = Cursors.Hand;
                // ZOrder 49 for every shortcut button; they share the same hover and click preset,
                // Levitate.
                b.ZOrder = 49;
                b.VisualStates.SetupMouseHover(VisualPresets.Levitate).SetupMouseClick(VisualPresets.Levitate);
                b.CreateTootlTip(1000, 3000).SetTitle(title).SetMessage(tip);
                return b;
            }
            // Each button sits 54 px left of the previous one. For example, with scanTheBus.Left
            // at 900, the buttons get lefts 846, 792, 738 and 684, and the clean-session button
            // later gets 630.
            qsOpen = qsButton("Open a workspace", "workspace open icon", "Opens a PhysLogger workspace file (*.plf).", scanTheBus.Left - 54);
            qsSave = qsButton("Save the workspace", "workspace save icon", "Saves the current workspace as a PhysLogger workspace file (*.plf).", qsOpen.Left - 54);
            qsMakeTemplate = qsButton("Make a template", "workspace to template icon", "Makes a template of the current workspace to share.", qsSave.Left - 54);
            qsSettings = qsButton("Settings", "settings icon", "Languages, data storage, settings, updates and information about PhysLogger.", qsMakeTemplate.Left - 54);
            // The settings button opens the settings dialog, building it anew on each click.
            qsSettings.OnClick += (s, e) => HandleClickOnQSPage();

            // The dialogs are made on the first click and then reused, so the path picked last
            // time stays in FileName for the next opening.
            OpenFileDialog ofd = null;
            SaveFileDialog sfd = null;

            qsOpen.OnMouseClick += (s, e) =>
            {
                if (ofd == null)
                {
                    ofd = new OpenFileDialog();
                    ofd.Title = "Open a workspace";
                    ofd.Filter = "PhysLogger File (*.plf)|*.plf";
                }

                // ShowDialog blocks only this thread; the apartment is set to STA below, before
                // Start.
                Thread th = new Thread(() =>
                {
                    if (ofd.ShowDialog() == DialogResult.OK)
                    {
                        try
                        {
                            DataSaver ds = DataSaver.Read(ofd.FileName);
                            // The file counts as a workspace only if its "is workspace file"
                            // argument parses as true. A false value throws explicitly, and a
                            // value that bool.Parse cannot read throws too; both land in the outer
                            // catch and show the invalid-file message.
                            if (!bool.Parse(ds.Args["is workspace file"]))
                                throw new Exception();

                            try
                            {
                                // The session's freshness is read once, before the 300 ms wait,
                                // and decides between applying the file directly and asking the
                                // user first.
                                bool sessionFresh = HW.GetSession().IsFresh;

                                new Thread(() =>
                                {
                                    Thread.Sleep(300);
                                    // A fresh session applies the file with the flag false. The
                                    // flag is true only for the "Clean everything" choice below,
                                    // which is the one the message describes as clearing the
                                    // workspace first.
                                    if (sessionFresh)
                                        ApplyUserTemplate(Path.GetFileNameWithoutExtension(ofd.FileName), false, ds);
                                    else
                                    {
                                        DXMessageBox.Build(SharedResources, DXMessageBox.Style.Question, false)
                                          .SetTitle("Choose an option", false)
                                          .SetMessage("It looks like you have already populated some of your workspace. Opening a workspace may conflict with or change these settings in unexpected way. Continue only if you are sure that there won't be a conflict because this step cannot be undone.", false)
                                          .AddButton("Clean everything and open the file", DXMessageBox.ButtonStyle.OK, new Action(() =>
                                          {
                                              ApplyUserTemplate(Path.GetFileNameWithoutExtension(ofd.FileName), true, ds);
                                          }), true)
                                          .AddButton("Apply on top of my session", DXMessageBox.ButtonStyle.OK, new Action(() =>
                                          {
                                              ApplyUserTemplate(Path.GetFileNameWithoutExtension(ofd.FileName), false, ds);
                                          }), true)
                                          .AddButton("Cancel", DXMessageBox.ButtonStyle.Cancel, true)
                                          .ShowDialog(1000);
                                    }
                                }).Start();
                            }
                            catch
                            {
                            }
                        }
                        catch
                        {
                            // Reached when reading the file fails or its workspace flag is missing
                            // or false.
                            DXMessageBox.Build(SharedResources, DXMessageBox.Style.Inform, false)
                            .SetTitle("Something is wrong...", false)
                            .SetMessage("This is not a valid PhysLogger workspace file.", false)
                            .AddButton("OK", DXMessageBox.ButtonStyle.OK, true)
                            .ShowDialog(800);
                        }
                    }
                });

                // STA must be set before Start; once the thread has started the apartment state
                // can no longer be changed. Outside Windows there are no apartments and the call
                // does nothing.
                th.TrySetApartmentState(System.Threading.ApartmentState.STA);
                th.Start();
            };

            qsSave.OnMouseClick += (s, e) =>
            {
                if (sfd == null)
                {
                    sfd = new SaveFileDialog();
                    sfd.Title = "Save the workspace";
                    sfd.Filter = "PhysLogger File (*.plf)|*.plf";
                }

                // Runs the save dialog on its own thread, like the open dialog; the apartment is
                // set to STA before Start.
                Thread th = new Thread(() =>
                {
                    if (sfd.ShowDialog() == DialogResult.OK)
                    {
                        try
                        {
                            // The session's own data file lives under the data root in Sessions,
                            // named from the session ID. It exists only once the workspace has
                            // been changed, which the message below reports.
                            string m = Path.Combine(SharedResources.GetDataLocationRoot(), "Sessions",
                              "SessionID_" + HW.SessionID.ToString() + ".plf");
                            if (!File.Exists(m))
                            {
                                DXMessageBox.Build(SharedResources, DXMessageBox.Style.Inform, false)
                                .SetTitle("Something is missing...", false)
                                .SetMessage("You haven't made any changes to the workspace yet. There is nothing to be saved.", false)
                                .AddButton("OK", DXMessageBox.ButtonStyle.OK, true)
                                .ShowDialog(800);
                            }
                            else
                            {
                                DataSaver ds = DataSaver.Read(m);
                                // Marks the copy as a workspace file, the flag that opening one
                                // checks; the session file is read into memory and saved to the
                                // chosen path, not moved.
                                ds.Args["is workspace file"] = true.ToString();
                                ds.Save(sfd.FileName);
                                DXMessageBox.Build(SharedResources, DXMessageBox.Preset.WorkspaceSaved, sfd.FileName, false).ShowNotification(600);
                            }
                        }
                        catch
                        {
                            // Any failure in locating, reading or writing the file ends here with
                            // the write-permission message.
                            DXMessageBox.Build(SharedResources, DXMessageBox.Style.Inform, false)
                            .SetTitle("Something is wrong...", false)
                            .SetMessage("PhysLogger could not save the workspace. Kindly select a directory where you have the permission to write.", false)
                            .AddButton("OK", DXMessageBox.ButtonStyle.OK, true)
                            .ShowDialog(800);
                        }
                    }
                });

                th.TrySetApartmentState(System.Threading.ApartmentState.STA);
                th.Start();
            };

            qsMakeTemplate.OnMouseClick += (s, e) =>
            {
                // Every open dialog is closed first, so the template wizard is the only dialog
                // shown.
                foreach (RectangularPatch rp in Dialogs)
                    rp.CloseDialog();
                WizardHostControl templateMakerHost = new WizardHostControl(SharedResources);
                DummyStep dummyStep = new DummyStep(SharedResources);
                MakeTemplate_Intro_WizardStep mkIntro = new MakeTemplate_Intro_WizardStep(SharedResources, HW);
                // The intro step's onward step is a dummy whose load event closes the host, so
                // reaching that step ends the wizard and returns to the main form.
                mkIntro.ToTheMainFormStep = dummyStep;
                dummyStep.OnStepLoaded += (s2, e2) => templateMakerHost.CloseDialog();
                templateMakerHost.GoToStep(mkIntro);
                templateMakerHost.ShowDialog(true);
            };
        }

        /// <summary>
        /// Builds six settings pages from scratch on each call: languages, data storage, settings,
        /// number formatting, update and information. Rows are laid out by two local helpers, one
        /// that stacks horizontal rows and one that stacks a vertical column. Each handler writes
        /// its setting through SaveAppSetting and updates SharedResources at once. Finally the
        /// pages are added as tabs of one dialog that is 80 px narrower and 40 px shorter than the
        /// form.
        /// </summary>
        void HandleClickOnQSPage()
        {
            // One visual state shared by every page, 80 px narrower and 40 px shorter than the
            // form, the same size the tabs control gets below.
            VisualState aboutPageProtoVS = new VisualState(0, 0, Width - 80, Height - 40);

            //=== Languages

            SettingsPageOuter splanguages = new SettingsPageOuter("languages tab", SharedResources, aboutPageProtoVS);

            // One button per language in SharedResources.Languages. The foreach variable is fresh
            // on each pass, so each click handler captures its own language.
            foreach (Language lang in SharedResources.Languages)
            {
                SettingsLanguageButton langBtn = new SettingsLanguageButton(SharedResources);
                langBtn.VisualStates.SetText(lang.Title);

                langBtn.ImageAllignment = RectangularPatch.ContentAllignment.Top_Center_Bottom;
                langBtn.VisualStates.SetImage(lang.Image);

                // Switches the language at once and stores it under "language", so it also holds
                // at the next start.
                langBtn.OnMouseClick += (s, e) =>
                {
                    SharedResources.SelectedLanguage = lang;

                    SharedResources.SaveAppSetting("language", lang);
                };

                splanguages.AddButton(langBtn);
            }
            //=== SDCard

            SettingsPageOuter spdatastorage = new SettingsPageOuter("data storage tab", SharedResources, aboutPageProtoVS);

            // w is the page width and div the width of each row's label, 250 px; sw is 100 px less
            // than the page width and sizes the information boxes below.
            float w = aboutPageProtoVS.Width, div = 250,
                sw = aboutPageProtoVS.Width - 100;

            // Three check buttons for the on-screen number format and three for the format used in
            // files; their texts are filled by rfn.
            RectangularPatch formatNone = new CheckButton(SharedResources),
                formatExponent = new CheckButton(SharedResources),
                formatSuffix = new CheckButton(SharedResources);

            RectangularPatch formatNoneForFiles = new CheckButton(SharedResources),
                formatExponentForFiles = new CheckButton(SharedResources),
                formatSuffixForFiles = new CheckButton(SharedResources);

            // Writes sample texts on the six check buttons by formatting three fixed numbers in
            // each format. The display buttons use SignificantFiguresAfterDecimal and the file
            // buttons use SignificantFiguresAfterDecimalForFiles. Each call passes its format
            // explicitly, so the samples change only when a digit count changes.
            void rfn()
            {
                formatSuffix.VisualStates.SetText(
                  "1.67890 = " + SharedResources.FormatNumber(1.6789f, SharedResources.SignificantFiguresAfterDecimal, SharedResources.NumberFormatting.Suffix) +
                  ", 1234567.1 2 = " + SharedResources.FormatNumber(1234567.1f, SharedResources.SignificantFiguresAfterDecimal, SharedResources.NumberFormatting.Suffix) +
                  ", 0.00123 = " + SharedResources.FormatNumber(0.00123f, SharedResources.SignificantFiguresAfterDecimal, SharedResources.NumberFormatting.Suffix));

                formatExponent.VisualStates.SetText(
                  "1.67890 = " + SharedResources.FormatNumber(1.6789f, SharedResources.SignificantFiguresAfterDecimal, SharedResources.NumberFormatting.Exponents) +
                  ", 1234567.12 =" + SharedResources.FormatNumber(1234567.9f, SharedResources.SignificantFiguresAfterDecimal, SharedResources.NumberFormatting.Exponents) +
                  ", 0.00123 = " + SharedResources.FormatNumber(0.00123f, SharedResources.SignificantFiguresAfterDecimal, SharedResources.NumberFormatting.Exponents));

                formatNone.VisualStates.SetText(
                  "1.67890 = " + SharedResources.FormatNumber(1.6789f, SharedResources.SignificantFiguresAfterDecimal, SharedResources.NumberFormatting.None) +
                  ", 1234567.12 = " + SharedResources.FormatNumber(1234567.1f, SharedResources.SignificantFiguresAfterDecimal, SharedResources.NumberFormatting.None) +
                  ", 0.00123 = " + SharedResources.FormatNumber(0.00123f, SharedResources.SignificantFiguresAfterDecimal, SharedResources.NumberFormatting.None));

                formatSuffixForFiles.VisualStates.SetText(
                  "1.67890 = " + SharedResources.FormatNumber(1.6789f, SharedResources.SignificantFiguresAfterDecimalForFiles, SharedResources.NumberFormatting.Suffix) +
                  ", 1234567.1 2 = " + SharedResources.FormatNumber(1234567.1f, SharedResources.SignificantFiguresAfterDecimalForFiles, SharedResources.NumberFormatting.Suffix) +
                  ", 0.00123 = " + SharedResources.FormatNumber(0.00123f, SharedResources.SignificantFiguresAfterDecimalForFiles, SharedResources.NumberFormatting.Suffix));

                formatExponentForFiles.VisualStates.SetText(
                  "1.67890 = " + SharedResources.FormatNumber(1.6789f, SharedResources.SignificantFiguresAfterDecimalForFiles, SharedResources.NumberFormatting.Exponents) +
                  ", 1234567.12 =" + SharedResources.FormatNumber(1234567.9f, SharedResources.SignificantFiguresAfterDecimalForFiles, SharedResources.NumberFormatting.Exponents) +
                  ", 0.00123 = " + SharedResources.FormatNumber(0.00123f, SharedResources.SignificantFiguresAfterDecimalForFiles, SharedResources.NumberFormatting.Exponents));

                formatNoneForFiles.VisualStates.SetText(
                  "1.67890 = " + SharedResources.FormatNumber(1.6789f, SharedResources.SignificantFiguresAfterDecimalForFiles, SharedResources.NumberFormatting.None) +
                  ", 1234567.12 = " + SharedResources.FormatNumber(1234567.1f, SharedResources.SignificantFiguresAfterDecimalForFiles, SharedResources.NumberFormatting.None) +
                  ", 0.00123 = " + SharedResources.FormatNumber(0.00123f, SharedResources.SignificantFiguresAfterDecimalForFiles, SharedResources.NumberFormatting.None));
            }
            // Fills the texts once before any handler is attached, so the buttons have labels when
            // the page first shows.
            rfn();
            // Each format button sets the display format, saves its enum name under "number
            // format" and refreshes the samples.
            formatSuffix.OnMouseClick += (s, e) =>
            {
                SharedResources.NumberFormat = SharedResources.NumberFormatting.Suffix;
                SharedResources.SaveAppSetting("number format", SharedResources.NumberFormat.ToString());
                rfn();
            };
            formatNone.OnMouseClick += (s, e) =>
            {
                SharedResources.NumberFormat = SharedResources.NumberFormatting.None;
                SharedResources.SaveAppSetting("number format", SharedResources.NumberFormat.ToString());
                rfn();
            };
            formatExponent.OnMouseClick += (s, e) =>
            {
                SharedResources.NumberFormat = SharedResources.NumberFormatting.Exponents;
                SharedResources.SaveAppSetting("number format", SharedResources.NumberFormat.ToString());
                rfn();
            };

            // The file-format buttons do the same for NumberFormatForFiles under the key "number
            // format for files".
            formatSuffixForFiles.OnMouseClick += (s, e) =>
            {
                SharedResources.NumberFormatForFiles = SharedResources.NumberFormatting.Suffix;
                SharedResources.SaveAppSetting("number format for files", SharedResources.NumberFormatForFiles.ToString());
                rfn();
            };
            formatNoneForFiles.OnMouseClick += (s, e) =>
            {
                SharedResources.NumberFormatForFiles = SharedResources.NumberFormatting.None;
                SharedResources.SaveAppSetting("number format for files", SharedResources.NumberFormatForFiles.ToString());
                rfn();
            };
            formatExponentForFiles.OnMouseClick += (s, e) =>
            {
                SharedResources.NumberFormatForFiles = SharedResources.NumberFormatting.Exponents;
                SharedResources.SaveAppSetting("number format for files", SharedResources.NumberFormatForFiles.ToString());
                rfn();
            };

            // Both spinners allow 0 to 14 digits and start at the current digit counts.
            DXNumericUpdown significantFigures = new DXNumericUpdown("significant figures", SharedResources, new VisualState() { Width = 100, Height = 30, FaceColor = Color.White, Text = new DXString(SharedResources, "0", 22) }) { Minimum = 0, Maximum = 14, Value = 0, Format = "F0" },
                significantFiguresForFiles = new DXNumericUpdown("significant figures for files", SharedResources, new VisualState() { Width = 100, Height = 30, FaceColor = Color.White, Text = new DXString(SharedResources, "0", 22) }) { Minimum = 0, Maximum = 14, Value = 0, Format = "F0" };
            // The current digit counts are set before the handlers below are attached, so loading
            // them does not save the settings back.
            significantFigures.Value = SharedResources.SignificantFiguresAfterDecimal;
            significantFiguresForFiles.Value = SharedResources.SignificantFiguresAfterDecimalForFiles;

            significantFigures.OnValueChanged += (s, e) =>
            {
                // Saves the new value, then updates SharedResources with it cast to int, and
                // redraws the samples with the new count. The spinner's 0 to 14 range bounds the
                // stored value.
                SharedResources.SaveAppSetting("significant figures",
                    significantFigures.Value);

                SharedResources.SignificantFiguresAfterDecimal =
                        (int)significantFigures.Value;

                rfn();
            };
            significantFiguresForFiles.OnValueChanged += (s, e) =>
            {
                SharedResources.SaveAppSetting("significant figures for files",
                    significantFiguresForFiles.Value);

                SharedResources.SignificantFiguresAfterDecimalForFiles =
                    (int)significantFiguresForFiles.Value;

                rfn();
            };

            // Shows the current saved-data folder as the button text and sizes the button to fit
            // it.
            RectangularPatch dataLoc = (RectangularPatch)new RectangularPatch("Saved data", SharedResources,
              VisualPresets.TripleVisualState).VisualStates.SetText(
                SharedResources.GetSavedDataLocation())
              .SetupMouseHover(VisualPresets.EnlargeWithBorder, SharedResources)
              .SetupMouseClick(VisualPresets.EnlargeWithBorder, SharedResources).Core;
            dataLoc.CalculateToFitContent();

            // Passes the current folder to GetLocation as its starting point, stores the result,
            // then reads the stored path back for the text and refits the button to the new path
            // length.
            dataLoc.OnMouseClick += (s, e) =>
            {
                string loc = SharedResources.GetLocation(SharedResources.GetSavedDataLocation());
                SharedResources.SetSavedDataLocation(loc);
                dataLoc.VisualStates.SetText(SharedResources.GetSavedDataLocation());
                dataLoc.CalculateToFitContent();
            };

            RectangularPatch screenShotLoc = (RectangularPatch)new RectangularPatch("ScreenShot", SharedResources,
              VisualPresets.TripleVisualState).VisualStates.SetText(
                SharedResources.GetScreenShotsLocation())
              .SetupMouseHover(VisualPresets.EnlargeWithBorder, SharedResources)
              .SetupMouseClick(VisualPresets.EnlargeWithBorder, SharedResources).Core;
            screenShotLoc.CalculateToFitContent();

            // Does for the screenshot folder what the saved-data button does for its folder.
            screenShotLoc.OnMouseClick += (s, e) =>
            {
                string loc = SharedResources.GetLocation(SharedResources.GetScreenShotsLocation());
                SharedResources.SetScreenShotsLocation(loc);
                screenShotLoc.VisualStates.SetText(SharedResources.GetScreenShotsLocation());
                screenShotLoc.CalculateToFitContent();
            };

            SettingsPageOuter spsett = new SettingsPageOuter("settings tab",
              SharedResources, aboutPageProtoVS);

            RectangularPatch startRegularSess = (RectangularPatch)new RectangularPatch("start normal session", SharedResources,
              VisualPresets.TripleVisualState).VisualStates.SetText(
                SharedResources.GetDXText("normal session"))
              .SetupMouseHover(VisualPresets.EnlargeWithBorder, SharedResources)
              .SetupMouseClick(VisualPresets.EnlargeWithBorder, SharedResources).Core,
            startLastSess = (RectangularPatch)new RectangularPatch("start last session", SharedResources,
              VisualPresets.TripleVisualState).VisualStates.SetText(
                SharedResources.GetDXText("restore previous session"))
              .SetupMouseHover(VisualPresets.EnlargeWithBorder, SharedResources)
              .SetupMouseClick(VisualPresets.EnlargeWithBorder, SharedResources).Core,
            startShowTut = (RectangularPatch)new RectangularPatch("show tutorial", SharedResources,
              VisualPresets.TripleVisualState).VisualStates.SetText(
                SharedResources.GetDXText("startup tutorial"))
              .SetupMouseHover(VisualPresets.EnlargeWithBorder, SharedResources)
              .SetupMouseClick(VisualPresets.EnlargeWithBorder, SharedResources).Core,
            startHideTut = (RectangularPatch)new RectangularPatch("don't show tutorial", SharedResources,
              VisualPresets.TripleVisualState).VisualStates.SetText(
                SharedResources.GetDXText("no startup tutorial"))
              .SetupMouseHover(VisualPresets.EnlargeWithBorder, SharedResources)
              .SetupMouseClick(VisualPresets.EnlargeWithBorder, SharedResources).Core;

            RectangularPatch soundsOn = (RectangularPatch)new RectangularPatch("sounds on", SharedResources,
              VisualPresets.TripleVisualState).VisualStates.SetText(
                SharedResources.GetDXText("sounds on"))
              .SetupMouseHover(VisualPresets.EnlargeWithBorder, SharedResources)
              .SetupMouseClick(VisualPresets.EnlargeWithBorder, SharedResources).Core,
            soundsOff = (RectangularPatch)new RectangularPatch("sounds off", SharedResources,
              VisualPresets.TripleVisualState).VisualStates.SetText(
                SharedResources.GetDXText("sounds off"))
              .SetupMouseHover(VisualPresets.EnlargeWithBorder, SharedResources)
              .SetupMouseClick(VisualPresets.EnlargeWithBorder, SharedResources).Core;

            // The assignment's value is what gets saved, so SoundsEnabled and the "sounds" setting
            // change in one step.
            soundsOn.OnMouseClick += (s, e) =>
            {
                SharedResources.SaveAppSetting("sounds", SharedResources.SoundsEnabled = true);
            };

            soundsOff.OnMouseClick += (s, e) =>
            {
                SharedResources.SaveAppSetting("sounds", SharedResources.SoundsEnabled = false);
            };

            spsett.AddButton(startRegularSess);
            spsett.AddButton(startLastSess);
            spsett.AddButton(startShowTut);
            spsett.AddButton(startHideTut);

            // The two sound buttons are given to the page's AddButton only when
            // SharedResources.Sounds is not null.
            if (SharedResources.Sounds != null)
            {
                spsett.AddButton(soundsOn);
                spsett.AddButton(soundsOff);
            }

            // The tutorial choice is saved as the string "true" or "false", unlike the sound
            // setting, which is saved as a bool.
            startShowTut.OnMouseClick += (s, e) =>
            {
                SharedResources.SaveAppSetting("startup tutorial", "true");
            };
            startHideTut.OnMouseClick += (s, e) =>
            {
                SharedResources.SaveAppSetting("startup tutorial", "false");
            };

            PlotLocalizationHost localTab = new PlotLocalizationHost("localization tab",
              SharedResources, aboutPageProtoVS);

            // Adds one row to a tab: a label div px wide with the labelKey text, followed by the
            // controls laid left to right in a 40 px high holder that is 100 px narrower than the
            // page. The div parameter shadows the outer div; every call here passes the same 250.
            void localTabSetup(DXControl tab, float div, string labelKey,
              DXControl[] controls)
            {
                DXControl holder = new DXControl(labelKey + " container", SharedResources,
                  new VisualState(0, 0, w - 100, 40));

                RectangularPatch label = new RectangularPatch("label", SharedResources,
                        new VisualState() { Text = new DXString(SharedResources, labelKey, 10, true), Width = div, Height = 30 }
                      )
                {
                    ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnLeft
                };

                holder.AddDXControl(label);

                // The first control starts 10 px right of the label, at 260 for a 250 px label.
                float pos = label.Width + 10;

                foreach (DXControl c in controls)
                {
                    c.VisualStates.SetLeft(pos, true);
                    // Steps to the next multiple of 20 above the control's width. For example,
                    // width 95 gives (4 + 1) * 20 = 100, and width 100 gives (5 + 1) * 20 = 120.
                    pos += ((int)c.Width / 20 + 1) * 20;
                    holder.AddDXControl(c);
                }

                label.CenterAllignCentersHorizontally(controls);

                // Rows stack downward 10 px apart. For example, the first row gets top 10 and, at
                // 40 px high, bottom 50; the next row then gets top 60.
                if (tab.DXControls.Count > 0)
                    holder.VisualStates.SetTop(tab.DXControls.Max(dxc => dxc.Bottom) + 10, true);
                else
                    holder.VisualStates.SetTop(10, true);

                tab.AddDXControl(holder);
            }

            // Like localTabSetup, but the controls go in one column beside the label, and the
            // holder grows to fit them instead of keeping 40 px.
            void lstFiles(DXControl tab, float div, string labelKey,
              DXControl[] controls)
            {
                DXControl holder = new DXControl(labelKey + " container", SharedResources,
                  new VisualState(0, 0, w - 100, 40));

                RectangularPatch label = new RectangularPatch("label", SharedResources,
                        new VisualState() { Text = new DXString(SharedResources, labelKey, 10, true), Width = div, Height = 30 }
                      )
                {
                    ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnLeft
                };

                holder.AddDXControl(label);

                float x = label.Width + 10, y = 0;

                foreach (DXControl c in controls)
                {
                    c.VisualStates.SetLeft(x, true);
                    c.VisualStates.SetTop(y, true);
                    // Steps to the next multiple of 10 above the control's height. For example,
                    // two 30 px buttons get tops 0 and 40, and the holder ends 70 px high.
                    y += ((int)c.Height / 10 + 1) * 10;
                    holder.AddDXControl(c);
                    // After each control the holder's height becomes that control's bottom, so
                    // after the last one it fits the whole column.
                    holder.VisualStates.SetHeight(c.Bottom, true);
                }

                if (tab.DXControls.Count > 0)
                    holder.VisualStates.SetTop(tab.DXControls.Max(dxc => dxc.Bottom) + 10, true);
                else
                    holder.VisualStates.SetTop(10, true);

                tab.AddDXControl(holder);
            }

            // Four rows of the formatting tab: display format, display digits, file format and
            // file digits. Each row is placed under the previous one.
            localTabSetup(localTab, div, "number format", new DXControl[]
            {
              (formatSuffix),
              (formatExponent),
              (formatNone)
            });

            localTabSetup(localTab, div, "choose significant figures", new DXControl[]
            {
              (significantFigures),
            });

            localTabSetup(localTab, div, "file number format", new DXControl[]
            {
              (formatSuffixForFiles),
              (formatExponentForFiles),
              (formatNoneForFiles)
            });

            localTabSetup(localTab, div, "file sf figs", new DXControl[]
            {
              (significantFiguresForFiles)
            });

            localTabSetup(spsett, div, "startup", new DXControl[]
            {
              (startRegularSess),
              (startLastSess),
              (startShowTut),
              (startHideTut)
            });

            localTabSetup(spsett, div, "starting message", new DXControl[]
            {
              (soundsOn),
              (soundsOff)
            });

            // The data storage page holds one column: the saved-data folder above the screenshot
            // folder.
            lstFiles(spdatastorage, div, "choose default file location for:", new DXControl[]
            {
          dataLoc,
          screenShotLoc
            });

            RectangularPatch restoreDefaults = (RectangularPatch)new RectangularPatch("restore defaults",
              SharedResources, VisualPresets.TripleVisualState).VisualStates.SetText(
                SharedResources.GetDXText("restore defaults"))
              .SetupMouseHover(VisualPresets.EnlargeWithBorder, SharedResources)
              .SetupMouseClick(VisualPresets.EnlargeWithBorder, SharedResources).Core;

            // Asks first. Only the restore button's action deletes the settings file; Cancel
            // closes the box with nothing changed.
            restoreDefaults.OnMouseClick += (s, e) =>
            {
                DXMessageBox.Build(SharedResources, DXMessageBox.Style.Inform, false)
                    .SetTitle("warning", true)
                    .SetMessage("about to restore", true)
                    .AddButton(SharedResources.GetDXText("restore defaults"), DXMessageBox.ButtonStyle.OK, new Action(() =>
                    {
                        try
                        {
                            // The settings file is deleted before the restart, so the new instance
                            // starts with default settings.
                            File.Delete(SharedResources.SettingsFile);

                            // The batch file is written in the current working directory. It waits
                            // 3 seconds and then runs this executable, giving this process time to
                            // exit before the new one starts.
                            StreamWriter sw = new StreamWriter("restarter.bat");
                            sw.WriteLine("echo off");
                            sw.WriteLine("timeout 3");
                            sw.WriteLine(Application.ExecutablePath);
                            sw.WriteLine("exit");
                            sw.Flush();
                            sw.Close();
                            sw.Dispose();
                            // cmd.exe runs the batch file in its own process, so it keeps going
                            // after Exit ends this one.
                            Process.Start("cmd.exe", "/c restarter.bat");

                            Exit();
                        }
                        catch (Exception ex)
                        {
                            // Without cmd.exe (outside Windows) the restart cannot be queued; the
                            // program keeps running and the deleted settings take effect at its next
                            // start.
                            DXMessageBox.Build(SharedResources, DXMessageBox.Style.Inform, false)
                            .SetTitle("Something is wrong...", false)
                            .SetMessage("PhysLogger could not restore the defaults and restart by itself (" + ex.Message + "). Close PhysLogger and start it again.", false)
                            .AddButton("OK", DXMessageBox.ButtonStyle.OK, true)
                            .ShowDialog(800);
                        }
                    }), true)
                    .AddButton(SharedResources.GetDXText("cancel"), DXMessageBox.ButtonStyle.Cancel, true)
                    .ShowDialog(800);
            };

            VisualPresets.TripleVisualState.Setup(restoreDefaults, true);

            localTabSetup(spsett, div, "loc save settings", new DXControl[]
            {
              (restoreDefaults)
            });

            //=== Update

            SettingsPageOuter spupdate = new SettingsPageOuter("update tab",
              SharedResources, aboutPageProtoVS);

            RectangularPatch checkForUpdate = new RectangularPatch("checkForUpdate", SharedResources,
                VisualPresets.TripleVisualState);
            VisualPresets.PanelPreviewWhiteBackground.Setup(checkForUpdate, true);

            // Shared by updateSummary and the click handler: true when nothing newer is available,
            // which makes the button's clicks do nothing.
            bool noUpdates = false;

            // Merges a fetched summary into the projectSummary field and redraws the update button
            // from it. A summary with an empty title is ignored. Non-empty strings and a non-null
            // icon replace the stored ones, and each version number only ever rises. For example,
            // a fetched LatestVersion lower than the stored one is ignored. A null projectSummary
            // after the merge shows the gray error text.
            void updateSummary(ProjectSummary ps)
            {
                if (ps != null)
                {
                    // An empty title is what makes a fetched summary count as empty, so nothing of
                    // it is merged.
                    if (!string.IsNullOrEmpty(ps.Title))
                    {
                        if (projectSummary == null)
                            projectSummary = new ProjectSummary();

                        projectSummary.Title = ps.Title;

                        if (!string.IsNullOrEmpty(ps.Company))
                            projectSummary.Company = ps.Company;

                        if (!string.IsNullOrEmpty(ps.LastUpdated))
                            projectSummary.LastUpdated = ps.LastUpdated;

                        if (ps.LatestVersion > projectSummary.LatestVersion)
                            projectSummary.LatestVersion = ps.LatestVersion;

                        if (ps.CurrentVersion > projectSummary.CurrentVersion)
                            projectSummary.CurrentVersion = ps.CurrentVersion;

                        if (ps.Icon != null) projectSummary.Icon = ps.Icon;

                        if (!string.IsNullOrEmpty(ps.WhatsNew))
                            projectSummary.WhatsNew = ps.WhatsNew;
                    }
                }

                if (projectSummary == null)
                {
                    checkForUpdate.VisualStates.SetText("We are facing problems while checking for online updates for PhysLogger.\nPlease try again later.");
                    checkForUpdate.VisualStates.SetText(Color.Gray);
                    checkForUpdate.VisualStates.SetImage(null);
                    checkForUpdate.ImageAllignment =
                        RectangularPatch.ContentAllignment.Top_Left_TextOnRight;
                    checkForUpdate.ImageToTextPadding = 10;
                }
                else
                {
                    try
                    {
                        // Scales the icon to 150 by 150 on a new bitmap; any failure, including a
                        // null icon, leaves the button without an image.
                        Bitmap2 nb = new Bitmap2(150, 150);
                        System.Drawing.Graphics.FromImage(nb).DrawImage(projectSummary.Icon, 0, 0, 150, 150);
                        checkForUpdate.VisualStates.SetImage(DXImage.FromImage(nb));
                    }
                    catch
                    {
                        checkForUpdate.VisualStates.SetImage(null);
                    }

                    // Without an image, the text moves to the top left in place of the image
                    // layout.
                    if (checkForUpdate.CurrentVisualState.Image == null)
                    {
                        checkForUpdate.ImageAllignment =
                            RectangularPatch.ContentAllignment.Top_Left_TextOnRight;
                    }

                    // The first line is the title, with " by " and the company only when a company
                    // is set; the installed version line is added only when it is above 0.
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine(projectSummary.Title + (projectSummary.Company != null ? " by " + projectSummary.Company : ""));

                    if (projectSummary.CurrentVersion > 0)
                        sb.AppendLine("Installed version: " + projectSummary.CurrentVersion.ToString());

                    checkForUpdate.VisualStates.SetText(sb.ToString());

                    // An update is offered only when the installed version is below the latest
                    // one, so equal versions count as up to date.
                    if (!(projectSummary.CurrentVersion < projectSummary.LatestVersion))
                    {
                        noUpdates = true;
                        checkForUpdate.VisualStates.RemoveMouseHover();
                        checkForUpdate.VisualStates.RemoveMouseClick();
                        checkForUpdate.VisualStates.SetText(Color.Gray);

                        sb.AppendLine("The latest version of the application is already installed");
                    }
                    else
                    {
                        // With an update available, the button gets black text, a hand cursor and
                        // hover and click states, and the text gains the update date and the
                        // what's-new text.
                        noUpdates = false;

                        sb.AppendLine("Updates are available (" + projectSummary.LastUpdated + ")");
                        sb.AppendLine(projectSummary.WhatsNew);

                        checkForUpdate.VisualStates.SetText(Color.Black);

                        checkForUpdate.VisualStates.SetupMouseHover(VisualPresets.EnlargeWithBorder, null);
                        checkForUpdate.Cursor = Cursors.Hand;

                        checkForUpdate.VisualStates.SetupMouseClick(VisualPresets.EnlargeWithBorder, null);
                    }

                    // Sets the text again because lines were added to sb after the first SetText.
                    checkForUpdate.VisualStates.SetText(sb.ToString());
                }
            }

            // Seeds the summary from the one stored locally before asking for a newer one, so the
            // merge has something to compare against.
            projectSummary = Updater.ExtractExistingPJSummary();

            // The fetched summary reaches updateSummary through the callback; when the call does
            // not return ARE_SUCCESSFULLY_OBTAINED, the button shows the connection-failure text.
            if (Updater.TryGetUpdatedProjectSummaryThreaded(ps => updateSummary(ps)) != Updater.ARE_SUCCESSFULLY_OBTAINED)
                checkForUpdate.VisualStates.SetText(SharedResources.GetDXText("Fail to connect to the server"));

            checkForUpdate.OnMouseClick += (s, e) =>
            {
                // Clicks do nothing while no newer version is known.
                if (noUpdates) return;

                try
                {
                    DXMessageBox.Build(SharedResources, DXMessageBox.Style.Inform, false)
                      .SetTitle("Update PhysLogger", false)
                      .SetMessage("To update PhysLogger, you must close this session. Any unsaved data will be lost, however, PhysLogger may still be able to resume your workspace where it is right now.", false)
                      .AddButton("Check for updates", DXMessageBox.ButtonStyle.OK, new Action(() =>
                      {
                          // The updater is started first, since Exit ends this process; if it
                          // cannot be started the session stays open.
                          try
                          {
                              Process.Start(UpdateServer.Nouns.UpdateDotExe_Name);
                              Exit();
                          }
                          catch (Exception ex)
                          {
                              DXMessageBox.Build(SharedResources, DXMessageBox.Style.Inform, false)
                              .SetTitle("Something is wrong...", false)
                              .SetMessage("PhysLogger could not start the updater (" + ex.Message + ").", false)
                              .AddButton("OK", DXMessageBox.ButtonStyle.OK, true)
                              .ShowDialog(800);
                          }
                      }), true)
                      .AddButton("Cancel", DXMessageBox.ButtonStyle.Cancel, true)
                      .ShowDialog(800);
                }
                catch
                {

                }
            };

            localTabSetup(spupdate, div, "check for updates", new DXControl[]
            {
              checkForUpdate
            });

            //=== About

            SettingsPageOuter ai = new SettingsPageOuter("PhysLogger Information",
              SharedResources, aboutPageProtoVS);

            // Each information box is sw - div wide but never under 700 px. For example, a 1280 px
            // form gives a 1200 px page, sw 1100 and boxes 850 wide; a 1000 px form gives 820 -
            // 250 = 570, so the boxes are 700 wide.
            localTabSetup(ai, div, "about", new DXControl[]
            {
              new RectangularPatch("about container", SharedResources, VisualPresets.TripleVisualState)
              .VisualStates.SetText(SharedResources.GetDXText("about_pl_desc"))
              .SetSize(Math.Max(700, sw - div), 120).Core
            });

            localTabSetup(ai, div, "made by", new DXControl[]
            {
              new RectangularPatch("about container", SharedResources, VisualPresets.TripleVisualState)
              .VisualStates.SetText(SharedResources.GetDXText("made by_pl_desc"))
              .SetSize(Math.Max(700, sw - div), 50).Core
            });

            localTabSetup(ai, div, "pl: build date", new DXControl[]
            {
              new RectangularPatch("build date container", SharedResources, VisualPresets.TripleVisualState)
              .VisualStates.SetText(SharedResources.GetDXText("pl: build date_pl_desc"))
              .SetSize(Math.Max(700, sw - div), 50).Core
            });

            localTabSetup(ai, div, "pl: os r", new DXControl[]
            {
              new RectangularPatch("os container", SharedResources, VisualPresets.TripleVisualState)
              .VisualStates.SetText(SharedResources.GetDXText("pl: os r_pl_desc"))
              .SetSize(Math.Max(700, sw - div), 50).Core
            });

            localTabSetup(ai, div, "github", new DXControl[]
            {
              new RectangularPatch("github container", SharedResources, VisualPresets.TripleVisualState)
              .VisualStates.SetText("PhysLogger 2 is an open source project. Stars on Github are always welcome.")
              .SetSize(Math.Max(700, sw - div), 50).Core
            });

            // Three image buttons on one row; their only content beyond the image is the tooltip
            // text.
            localTabSetup(ai, div, "follow us on", new DXControl[]
            {
              new DXImageButton("web image", SharedResources, VisualPresets.TripleVisualState, "www image")
              .VisualStates.SetToolTipText("\n" +
                "\n" +

                "@examplelab.bsky.social").Core,
              new DXImageButton("fb image", SharedResources, VisualPresets.TripleVisualState, "facebook logo")
              .VisualStates.SetToolTipText("PhysLogger is also in Facebook. Like or follow us please." +
                "\n" +
                "\n" +
                "facebook.com/ExampleLab/").Core,
              new DXImageButton("yt image", SharedResources, VisualPresets.TripleVisualState, "youtube logo")
              .VisualStates.SetToolTipText("PhysLogger has a YouTube channel. Please subscribe to it." +
                "\n" +
                "\n" +
                "youtube.com/@examplelab").Core
            });

            // The pages are shown as the tabs of one dialog in the same frame, each tab titled
            // with the text of its page's name, a key of languages/default.plf.
            DXHorizontalTabsControl qsTabs = new DXHorizontalTabsControl("settings pages", SharedResources, 0, 0, Width - 80, Height - 40);
            // Each page becomes the single item of its own scrolling tab, titled from the page's
            // name with the same fixed green colour for every tab.
            foreach (RectangularPatch page in new RectangularPatch[] { splanguages, spdatastorage, spsett, localTab, spupdate, ai })
                ((DXScrollingContainer)qsTabs.AddTab(new DXString(SharedResources, page.Name, 22, true), null, Color.FromArgb(166, 195, 137), true)).AddItem(page);
            // Shows the tabs as a dialog; nothing here keeps a reference to it, so the next
            // settings click builds a fresh one.
            qsTabs.ShowDialog(false, false);
        }
    }
}
