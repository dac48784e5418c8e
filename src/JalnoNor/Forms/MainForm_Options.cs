/*
 * Builds two modal dialogs for the main form: a settings dialog with general, number and advanced
 * tabs, and a workspace-options dialog with open, save and template actions. Each settings option
 * is a radio-style patch whose click writes one app setting through SharedResources and then calls
 * ShowSettings again, so the dialog is rebuilt from what is stored. Rows are laid out by
 * numSettings or numSettingsStacked, which both hand their finished row to placeSettingsRow to go
 * below whatever the tab already holds. The advanced tab's update panel shares state through the
 * checkForUpdate field and the noUpdates flag, which its click handler, the catch paths and
 * Reporter all read or write. OpenProject reads a layout file and passes it to ApplyUserTemplate.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows.Forms;

using SkiaSharp;

using JalnoNor.Graphics;
using JalnoNor.Controls;
using System.IO;
using JalnoNor.Hardware;
using System.Diagnostics;
using System.ComponentModel.Design;
using UpdateServer;

namespace JalnoNor.Forms
{
    public partial class MainForm : DXForm
    {
        // The "check for updates" panel of the settings dialog, and whether a click on it is
        // ignored; Reporter writes an update-check result into it.
        RectangularPatch checkForUpdate;
        bool noUpdates = true;

        /// <summary>
        /// Everything is created fresh on each call from the stored settings, and every option
        /// handler below calls ShowSettings again after storing its value, so the bordered choice
        /// always matches storage. Each call also starts a new update-summary request for the
        /// advanced tab.
        /// </summary>
        public override void ShowSettings()
        {
            // The box is built first so the header, the tabs and the buttons can be added to it;
            // it is shown only at the very end.
            DXMessageBox m = DXMessageBox.Build(SharedResources, DXMessageBox.Style.Normal, false);

            // w sets both the header width (1000 - 50 - 50 = 900) and the dialog width passed to
            // ShowDialog ((int)1000 - 100 = 900).
            float w = 1000f;
            // The three tab pages created next are the parents that settings rows are added to,
            // and each row holder is sized from its tab's width.
            DXVerticalTabsControl vt = new DXVerticalTabsControl("tabs", SharedResources, 50, 120, 950f, 500f, 120);

            Graphics.DXControl generalTab = vt.AddTab(new DXString(SharedResources, "general settings", 20, true) { Color = System.Drawing.Color.White }, null, System.Drawing.Color.FromArgb(166, 195, 137));
            Graphics.DXControl numberTab = vt.AddTab(new DXString(SharedResources, "number settings", 20, true) { Color = System.Drawing.Color.White }, null, System.Drawing.Color.FromArgb(163, 200, 200));
            Graphics.DXControl advanceTab = vt.AddTab(new DXString(SharedResources, "advance settings", 20, true) { Color = System.Drawing.Color.White }, null, System.Drawing.Color.FromArgb(213, 180, 180));
            // The tab is selected by the text stored under the same "general settings" key that
            // labels the first tab, so the dialog opens on the general tab.
            vt.GotoTab(SharedResources.GetDXText("general settings").String1);

            RectangularPatch head = new RectangularPatch("header", SharedResources, new VisualState()
            {
                Text = new DXString(SharedResources, "form settings button", 50, true) { DXFont = SharedResources.GetSharedFont(50) },
                Height = 100f,
                Width = w - 50 - 50,
                Left = 50f,
                Top = 0f,
            })
            {
                ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnLeft
            };
            m.AddMessageBoxControl(head);
            m.AddMessageBoxControl(vt);
            // The separator is 2 high and sits 23 above the header's bottom edge: with the header
            // 100 high its Top is 77.
            head.AddDXControl(new RectangularPatch("separator", SharedResources, new VisualState() { Width = head.Width, Height = 2f, FaceColor = System.Drawing.Color.LightGray, Top = head.Height - 23f }));

            // zindex stays 0 here and is only read once, to give both sound buttons a ZOrder of 1.
            int zindex = 0;

            List<Graphics.DXControl> langs = new List<Graphics.DXControl>();
            // C# gives each foreach iteration its own lang variable, so every click handler below
            // stores its own language and not the last one in the list.
            foreach (var lang in SharedResources.SupportedLanguages)
            {
                RectangularPatch langOp = new RectangularPatch("op_" + lang.DisplayText, SharedResources, new VisualState()
                {
                    Width = 110,
                    Height = 30,
                    Radius = -1f,
                    FaceColor = SharedResources.GetColor("background"),
                    Text = new DXString(SharedResources, lang.DisplayText, 20, false),
                });


                langOp.SetupBehaviour(DXControlBehaviour.RadioButton);
                langOp.OnClick += (object s, MouseEventArgs e) =>
                {
                    // The setting is written with the language's DisplayText.
                    SharedResources.SetAppSetting("language", lang.DisplayText);
                    ShowSettings();
                };

                // The stored language is compared case-insensitively with lang.ToString(), and the
                // lookup's default is this button's own DisplayText; a match marks the button with
                // a border of thickness 1.
                if (SharedResources.GetAppSettingString("language", lang.DisplayText).ToLower() == lang.ToString().ToLower()) langOp.VisualStates.SetBorderThickness(1);
                langOp.Cursor = Cursors.Hand;

                langs.Add(langOp);
            }
            // Every language button goes into a single row on the general tab behind a 220-wide
            // label, spaced by numSettings' rounding rule.
            numSettings(generalTab, 220f, "language", langs.ToArray());

            RectangularPatch soundEnabled = new RectangularPatch("sounds on", SharedResources, new VisualState()
            {
                Width = 110,
                Height = 30,
                Radius = -1f,
                FaceColor = SharedResources.GetColor("background"),
                Text = new DXString(SharedResources, "sounds enabled", 20, true),
            });

            RectangularPatch soundDisabled = new RectangularPatch("urdusounds off", SharedResources, new VisualState()
            {
                Width = 110,
                Height = 30,
                Radius = -1f,
                FaceColor = SharedResources.GetColor("background"),
                Text = new DXString(SharedResources, "sounds disabled", 20, true),
            });

            soundEnabled.SetupBehaviour(DXControlBehaviour.RadioButton);
            soundDisabled.SetupBehaviour(DXControlBehaviour.RadioButton);

            // Both sound buttons get the same ZOrder, zindex + 1, which is 1.
            soundEnabled.ZOrder = soundDisabled.ZOrder = zindex + 1;

            soundEnabled.OnClick += (object s, MouseEventArgs e) =>
            {
                // Only the "enabled" button plays the selection sound, and it plays before the
                // setting is turned on.
                SharedResources.PlayAudioAsync(s, "input selected");
                SharedResources.SetAppSetting("sounds", true);
                ShowSettings();
            };

            soundDisabled.OnClick += (object s, MouseEventArgs e) =>
            {
                SharedResources.SetAppSetting("sounds", false);
                ShowSettings();
            };

            soundEnabled.Cursor = Cursors.Hand;
            soundDisabled.Cursor = Cursors.Hand;

            // The default is true for both reads, so with nothing stored the "enabled" button is
            // the one marked; exactly one of the two buttons gets the border.
            if (SharedResources.GetAppSettingBool("sounds", true)) soundEnabled.VisualStates.SetBorderThickness(1);
            if (!SharedResources.GetAppSettingBool("sounds", true)) soundDisabled.VisualStates.SetBorderThickness(1);
            numSettings(generalTab, 220f, "sounds", soundEnabled, soundDisabled);

            RectangularPatch tutorialenabled = new RectangularPatch("yes", SharedResources, new VisualState()
            {
                Width = 110,
                Height = 30,
                Radius = -1f,
                BorderColor = SharedResources.GetColor("checkbox true"),
                FaceColor = SharedResources.GetColor("background"),
                Text = new DXString(SharedResources, "Yes", 22, false) { Color = SharedResources.GetColor("checkbox true") },
            });
            RectangularPatch tutorialdisabled = new RectangularPatch("no", SharedResources, new VisualState()
            {
                Width = 110,
                Height = 30,
                Radius = -1f,
                BorderColor = SharedResources.GetColor("checkbox false"),
                FaceColor = SharedResources.GetColor("background"),
                Text = new DXString(SharedResources, "No", 22, false) { Color = SharedResources.GetColor("checkbox false") },
            });

            tutorialenabled.SetupBehaviour(DXControlBehaviour.RadioButton);
            tutorialdisabled.SetupBehaviour(DXControlBehaviour.RadioButton);

            tutorialenabled.OnClick += (object s, MouseEventArgs e) =>
            {
                SharedResources.PlayAudioAsync(s, "input selected");
                SharedResources.SetAppSetting("startup tutorial", true);
                ShowSettings();
            };

            tutorialdisabled.OnClick += (object s, MouseEventArgs e) =>
            {
                SharedResources.SetAppSetting("startup tutorial", false);
                ShowSettings();
            };

            tutorialenabled.Cursor = Cursors.Hand;
            tutorialdisabled.Cursor = Cursors.Hand;

            // The tutorial defaults to false, so with nothing stored the "No" button carries the
            // border.
            if (SharedResources.GetAppSettingBool("startup tutorial", false)) tutorialenabled.VisualStates.SetBorderThickness(1);
            else tutorialdisabled.VisualStates.SetBorderThickness(1);
            // The "No" button is passed first, so it sits left of "Yes" in the row.
            numSettings(generalTab, 220f, "startup tutorial", tutorialdisabled, tutorialenabled);

            // Six format buttons are built: three for the display setting "number format" and
            // three for "number format for files". Each is 500 wide with empty text so that they
            // stack in a column through numSettingsStacked.
            RectangularPatch formatNone = new RectangularPatch("regular num", SharedResources, new VisualState()
            {
                Width = 500,
                Height = 30,
                Radius = -1f,
                FaceColor = SharedResources.GetColor("background"),
                Text = new DXString(SharedResources, "", 20, false),
            })
            {
                ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnRight,
                ImageToTextPadding = 10,
            };
            RectangularPatch formatSuffix = new RectangularPatch("with suffix", SharedResources, new VisualState()
            {
                Width = 500,
                Height = 30,
                Radius = -1f,
                FaceColor = SharedResources.GetColor("background"),
                Text = new DXString(SharedResources, "", 20, false),
            })
            {
                ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnRight,
                ImageToTextPadding = 10,
            };
            RectangularPatch formatExponent = new RectangularPatch("with exp", SharedResources, new VisualState()
            {
                Width = 500,
                Height = 30,
                Radius = -1f,
                FaceColor = SharedResources.GetColor("background"),
                Text = new DXString(SharedResources, "", 20, false),
            })
            {
                ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnRight,
                ImageToTextPadding = 10,
            };
            RectangularPatch formatNoneForFiles = new RectangularPatch("regular num", SharedResources, new VisualState()
            {
                Width = 500,
                Height = 30,
                Radius = -1f,
                FaceColor = SharedResources.GetColor("background"),
                Text = new DXString(SharedResources, "", 20, false),
            })
            {
                ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnRight,
                ImageToTextPadding = 10,
            };
            RectangularPatch formatSuffixForFiles = new RectangularPatch("with suffix", SharedResources, new VisualState()
            {
                Width = 500,
                Height = 30,
                Radius = -1f,
                FaceColor = SharedResources.GetColor("background"),
                Text = new DXString(SharedResources, "", 20, false),
            })
            {
                ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnRight,
                ImageToTextPadding = 10,
            };
            RectangularPatch formatExponentForFiles = new RectangularPatch("with exp", SharedResources, new VisualState()
            {
                Width = 500,
                Height = 30,
                Radius = -1f,
                FaceColor = SharedResources.GetColor("background"),
                Text = new DXString(SharedResources, "", 20, false),
            })
            {
                ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnRight,
                ImageToTextPadding = 10,
            };

            formatSuffix.SetupBehaviour(DXControlBehaviour.RadioButton);
            formatNone.SetupBehaviour(DXControlBehaviour.RadioButton);
            formatExponent.SetupBehaviour(DXControlBehaviour.RadioButton);
            formatSuffixForFiles.SetupBehaviour(DXControlBehaviour.RadioButton);
            formatNoneForFiles.SetupBehaviour(DXControlBehaviour.RadioButton);
            formatExponentForFiles.SetupBehaviour(DXControlBehaviour.RadioButton);

            // The display handlers store "Suffix", "None" and "Exponents" while the file handlers
            // store lowercase words; the checks below lowercase the stored value, so both
            // spellings match.
            formatSuffix.OnClick += (object s, MouseEventArgs e) =>
            {
                SharedResources.PlayAudioAsync(s, "input selected");
                SharedResources.SetAppSetting("number format", "Suffix");
                ShowSettings();
            };
            formatNone.OnClick += (object s, MouseEventArgs e) =>
            {
                SharedResources.SetAppSetting("number format", "None");
                ShowSettings();
            };
            formatExponent.OnClick += (object s, MouseEventArgs e) =>
            {
                SharedResources.SetAppSetting("number format", "Exponents");
                ShowSettings();
            };
            formatSuffixForFiles.OnClick += (object s, MouseEventArgs e) =>
            {
                SharedResources.SetAppSetting("number format for files", "suffix");
                ShowSettings();
            };
            formatNoneForFiles.OnClick += (object s, MouseEventArgs e) =>
            {
                SharedResources.SetAppSetting("number format for files", "none");
                ShowSettings();
            };
            formatExponentForFiles.OnClick += (object s, MouseEventArgs e) =>
            {
                SharedResources.SetAppSetting("number format for files", "exponents");
                ShowSettings();
            };

            formatSuffix.Cursor = Cursors.Hand;
            formatNone.Cursor = Cursors.Hand;
            formatExponent.Cursor = Cursors.Hand;
            formatSuffixForFiles.Cursor = Cursors.Hand;
            formatNoneForFiles.Cursor = Cursors.Hand;
            formatExponentForFiles.Cursor = Cursors.Hand;

            // Both format settings default to "none", so on a first run the two None buttons are
            // the ones marked.
            if (SharedResources.GetAppSettingString("number format", "none").ToLower() == "suffix") formatSuffix.VisualStates.SetBorderThickness(1);
            if (SharedResources.GetAppSettingString("number format", "none").ToLower() == "none") formatNone.VisualStates.SetBorderThickness(1);
            if (SharedResources.GetAppSettingString("number format", "none").ToLower() == "exponents") formatExponent.VisualStates.SetBorderThickness(1);
            if (SharedResources.GetAppSettingString("number format for files", "none").ToLower() == "suffix") formatSuffixForFiles.VisualStates.SetBorderThickness(1);
            if (SharedResources.GetAppSettingString("number format for files", "none").ToLower() == "none") formatNoneForFiles.VisualStates.SetBorderThickness(1);
            if (SharedResources.GetAppSettingString("number format for files", "none").ToLower() == "exponents") formatExponentForFiles.VisualStates.SetBorderThickness(1);

            // The up-down is limited to whole values 0 through 6 and formatted with "F0", so it
            // shows no decimals.
            DXNumericUpdown significantFigures = new DXNumericUpdown("sig figs", SharedResources, new VisualState()
            {
                Width = 110,
                Height = 30,
                Radius = -1f,
                FaceColor = SharedResources.GetColor("background"),
                Text = new DXString(SharedResources, "Yes", 22, false),
            })
            {
                Minimum = 0,
                Maximum = 6,
                Format = "F0",
                ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnRight,
                ImageToTextPadding = 10,
            };
            // The handler casts the value to int before storing it, so any fraction is dropped.
            significantFigures.OnValueChanged += (object? s, EventArgs e) => { SharedResources.SetAppSetting("significant figures", (int)significantFigures.Value); };
            // With no stored value the count starts at 2.
            significantFigures.Value = SharedResources.GetAppSettingInt("significant figures", 2);

            // This second up-down mirrors the first but reads and writes "significant figures for
            // files".
            DXNumericUpdown significantFiguresForFiles = new DXNumericUpdown("sig figs", SharedResources, new VisualState()
            {
                Width = 110,
                Height = 30,
                Radius = -1f,
                FaceColor = SharedResources.GetColor("background"),
                Text = new DXString(SharedResources, "Yes", 22, false),
            })
            {
                Minimum = 0,
                Maximum = 6,
                Format = "F0",
                ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnRight,
                ImageToTextPadding = 10,
            };
            significantFiguresForFiles.OnValueChanged += (object? s, EventArgs e) => { SharedResources.SetAppSetting("significant figures for files", (int)significantFiguresForFiles.Value); };
            significantFiguresForFiles.Value = SharedResources.GetAppSettingInt("significant figures for files", 2);

            // Links each significant-figures up-down to its own group of format buttons: None
            // turns the up-down off, while Suffix and Exponents turn it on. The handlers are added
            // on top of the storing handlers attached earlier.
            void setupSignificantFigures()
            {
                // Each up-down starts disabled when its own format is "none": the display one by
                // "number format", the file one by "number format for files".
                if (SharedResources.GetAppSettingString("number format", "none").ToLower() == "none") significantFigures.Enabled = false;
                if (SharedResources.GetAppSettingString("number format for files", "none").ToLower() == "none") significantFiguresForFiles.Enabled = false;
                // These handlers only change Enabled and play the selection sound; storing the
                // choice is left to the handlers attached earlier.
                formatNone.OnClick += (object s, MouseEventArgs e) => {
                    SharedResources.PlayAudioAsync(s, "input selected");
                    significantFigures.Enabled = false;
                };
                formatSuffix.OnClick += (object s, MouseEventArgs e) => {
                    SharedResources.PlayAudioAsync(s, "input selected");
                    significantFigures.Enabled = true;
                };
                formatExponent.OnClick += (object s, MouseEventArgs e) => {
                    SharedResources.PlayAudioAsync(s, "input selected");
                    significantFigures.Enabled = true;
                };

                if (SharedResources.GetAppSettingString("number format for files", "none").ToLower() == "none") significantFiguresForFiles.Enabled = false;
                formatNoneForFiles.OnClick += (object s, MouseEventArgs e) => {
                    SharedResources.PlayAudioAsync(s, "input selected");
                    significantFiguresForFiles.Enabled = false;
                };
                formatSuffixForFiles.OnClick += (object s, MouseEventArgs e) => {
                    SharedResources.PlayAudioAsync(s, "input selected");
                    significantFiguresForFiles.Enabled = true;
                };
                formatExponentForFiles.OnClick += (object s, MouseEventArgs e) => {
                    SharedResources.PlayAudioAsync(s, "input selected");
                    significantFiguresForFiles.Enabled = true;
                };
            }
            setupSignificantFigures();

            // Rows stack in call order, so the number tab reads from the top: significant figures,
            // significant figures for files, number format, number format for files.
            numSettings(numberTab, 240, "significant figures", significantFigures);
            numSettings(numberTab, 240, "significant figures for files", significantFiguresForFiles);
            numSettingsStacked(numberTab, 240, "number format", formatNone, formatSuffix, formatExponent);
            numSettingsStacked(numberTab, 240, "number format for files", formatNoneForFiles, formatSuffixForFiles, formatExponentForFiles);

            // The text is the stored data folder as returned by GetSavedDataLocation when the
            // dialog is built.
            RectangularPatch dataLoc = new RectangularPatch("data loc", SharedResources, new VisualState()
            {
                Width = 650,
                Height = 30,
                Text = new DXString(SharedResources, SharedResources.GetSavedDataLocation(), 20, false),
                Radius = -1,
            })
            {
                ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnRight,
                ImageToTextPadding = 10,
            };
            dataLoc.VisualStates.SetupMouseHover(VisualPresets.Levitate);
            dataLoc.VisualStates.SetupMouseClick(VisualPresets.Levitate);
            dataLoc.OnClick += (object s, MouseEventArgs e) =>
            {
                FolderDialog.Bll.FolderDialog fad = new FolderDialog.Bll.FolderDialog();
                // The folder dialog is opened fresh for each click.
                fad.ShowDialog();
                // An empty Path is taken to mean the dialog was cancelled, and the stored value is
                // left alone. Any chosen folder is saved with a trailing separator, e.g. /home/u/Data
                // becomes /home/u/Data/.
                if (fad.Path != "") SharedResources.SetSavedDataLocation(fad.Path.EndsWith(Path.DirectorySeparatorChar) ? fad.Path : fad.Path + Path.DirectorySeparatorChar);
                // The text is read back from storage and not from the dialog, so it shows the
                // separator-terminated path, or the old one when nothing was chosen.
                dataLoc.VisualStates.SetText(new DXString(SharedResources, SharedResources.GetSavedDataLocation(), 20, false));
            };
            // This row and the screenshot row come after the tutorial row, so they are the fourth
            // and fifth rows on the general tab.
            numSettings(generalTab, 220f, "save data at", dataLoc);

            RectangularPatch screenShotLoc = new RectangularPatch("screenshot loc", SharedResources, new VisualState()
            {
                Width = 650,
                Height = 30,
                Text = new DXString(SharedResources, SharedResources.GetScreenShotsLocation(), 20, false),
                Radius = -1,
            })
            {
                ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnRight,
                ImageToTextPadding = 10,
            };
            screenShotLoc.VisualStates.SetupMouseHover(VisualPresets.Levitate);
            screenShotLoc.VisualStates.SetupMouseClick(VisualPresets.Levitate);
            screenShotLoc.OnClick += (object s, MouseEventArgs e) =>
            {
                FolderDialog.Bll.FolderDialog fad = new FolderDialog.Bll.FolderDialog();
                fad.ShowDialog();
                // The same trailing-separator rule as the data location applies to the screenshot
                // folder.
                if (fad.Path != "") SharedResources.SetScreenShotsLocation(fad.Path.EndsWith(Path.DirectorySeparatorChar) ? fad.Path : fad.Path + Path.DirectorySeparatorChar);
                // As with the data location, the label is refreshed from storage after the dialog
                // closes.
                screenShotLoc.VisualStates.SetText(new DXString(SharedResources, SharedResources.GetScreenShotsLocation(), 20, false));
            };
            numSettings(generalTab, 220f, "save screenshots at", screenShotLoc);

            // ItemPadding is set before the buttons are added.
            m.ItemPadding = 5;
            m.AddButton(SharedResources.GetDXText("go back"), DXMessageBox.ButtonStyle.OK);
#pragma warning disable CS8622
            // The "restore defaults" button is given ShowSettings as its action, so pressing it
            // rebuilds the dialog; warning CS8622, a nullability mismatch between the method and
            // the delegate's parameters, is turned off for this line only.
            m.AddButton(SharedResources.GetDXText("restore defaults"), DXMessageBox.ButtonStyle.Extra, ShowSettings);
#pragma warning restore CS8622
       
            // The console button is fixed at 20,20 on the advanced tab, and the update panel is
            // placed relative to its Bottom.
            RectangularPatch OpenConsoleBtn = new RectangularPatch("console", SharedResources, new VisualState()
            {
                Left = 20,
                Top = 20,
                Width = 250,
                Height = 30,
                Radius = -1,
                Text = new DXString(SharedResources, "Open PhysLogger Console", 22, false),
            });
            OpenConsoleBtn.VisualStates.SetupMouseHover(VisualPresets.EnlargeWithBorder);
            OpenConsoleBtn.VisualStates.SetupMouseClick(VisualPresets.EnlargeWithBorder);
            OpenConsoleBtn.OnClick += (object s, MouseEventArgs e) =>
            {
                // The click only calls TogglePhysLoggerConsole; the settings dialog stays open.
                TogglePhysLoggerConsole();
            };
            advanceTab.AddDXControl(OpenConsoleBtn);

            // The panel starts at 640x250 with a spinner and empty text while the update summary
            // is fetched, 15 below the console button.
            checkForUpdate = new RectangularPatch("check for updates", SharedResources, new VisualState()
            {
                Left = 20,
                Top = OpenConsoleBtn.Bottom + 15,
                Width = 640,
                Height = 250,
                Radius = 10,
                Image = SharedResources.GetDXImage("spinner small"),
                Text = new DXString(SharedResources, "", 22, false),
            })
            {
                ImageAllignment = RectangularPatch.ContentAllignment.HorizontalCenter_Overlap_VerticalCenter
            };
            // The flag is reset on every build, so a rebuilt dialog drops clicks until a failure
            // path or Reporter enables them.
            noUpdates = true;
            // Clicks are ignored while noUpdates is true; it starts true, is set true again on
            // entry so a second click during the launch is dropped, and only the failure paths and
            // Reporter (failed check or newer version out) set it back to false.
            checkForUpdate.OnClick += async (object? s, MouseEventArgs e) => {
                if (noUpdates) return;
                noUpdates = true;
                try
                {
                    // When the server is not responding, the throw sends control to the catch
                    // below, which shows the message and turns the panel back into a button.
                    if (!Repo_Control.Server.Responding)
                        throw new Exception("Couldn't Connect to Server");
                    // Before launching, the panel goes back to its 640x250 spinner look with empty
                    // text.
                    checkForUpdate.VisualStates.SetWidth(640);
                    checkForUpdate.VisualStates.SetHeight(250);
                    checkForUpdate.VisualStates.SetText("");
                    checkForUpdate.VisualStates.SetText(System.Drawing.Color.LightSteelBlue);
                    checkForUpdate.VisualStates.SetImage(SharedResources.GetDXImage("spinner small"));
                    var info = new ProcessStartInfo()
                    {
                        FileName = Path.Combine(Directory.GetCurrentDirectory(), "PhysLoggerUpdater.exe"),
                        Arguments = $"--repo {UpdateServer.CommonFunctions.Repository} --project JalnoNor --dir \"{Path.Combine(Directory.GetCurrentDirectory(), "temp")}\" --update",
                        WorkingDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalnoNor", "updater"),
                    };
                    // Process.Start returns once the updater has launched; noUpdates stays true on
                    // this path, so later clicks on the panel are ignored.
                    Process p = Process.Start(info);
                }
                catch (Exception ex)
                {
                    // The warning is shown with a width of 600, and after it closes the panel is
                    // collapsed to a 250x30 "Check for Updates" button.
                    DXMessageBox m = DXMessageBox.Build(SharedResources, DXMessageBox.Style.Warn);
                    m.SetMessage("Something went wrong!\n" + ex.Message);
                    m.SetImage(SharedResources.TryGetDXImage("warning icon"));
                    m.AddButton("OK");
                    m.ShowDialog(600);
                    checkForUpdate.VisualStates.SetWidth(250);
                    checkForUpdate.VisualStates.SetHeight(30);
                    checkForUpdate.VisualStates.SetText("Check for Updates");
                    checkForUpdate.VisualStates.SetText(System.Drawing.Color.Black);
                    checkForUpdate.VisualStates.SetImage(null);
                    checkForUpdate.ImageAllignment = RectangularPatch.ContentAllignment.HorizontalCenter_Overlap_VerticalCenter;

                    checkForUpdate.VisualStates.SetupMouseHover(VisualPresets.EnlargeWithBorder);
                    checkForUpdate.Cursor = Cursors.Hand;
                    checkForUpdate.VisualStates.SetupMouseClick(VisualPresets.EnlargeWithBorder);

                    // Clicks are allowed again only after the panel has been reset, so the next
                    // click retries the launch.
                    noUpdates = false;
                }
            };
            advanceTab.AddDXControl(checkForUpdate);
            // GetApplicationSummary fills projectSummary and reports it through whichever callback
            // it invokes, mostly later from its own thread; if it throws, the panel collapses to a
            // 250x30 "Check for Updates" button and clicks are re-enabled.
            try
            {
                // Both callbacks do the same thing, storing the summary in projectSummary and
                // passing it to Reporter, so either outcome updates the panel in one way.
                UpdateServer.CommonFunctions.GetApplicationSummary(Application.StartupPath, 
                    (ss) => { projectSummary = ss; Reporter(ss); },
                    (ss) => { projectSummary = ss; Reporter(ss); }
                );
            } catch
            {
                // This catch mirrors the click handler's failure path, except that the image
                // alignment is HorizontalCenter_Overlap.
                checkForUpdate.VisualStates.SetWidth(250f, true);
                checkForUpdate.VisualStates.SetHeight(30f, true);
                checkForUpdate.VisualStates.SetText("Check for Updates");

                checkForUpdate.VisualStates.SetText(System.Drawing.Color.Black);
                checkForUpdate.VisualStates.SetImage(null);
                checkForUpdate.ImageAllignment = RectangularPatch.ContentAllignment.HorizontalCenter_Overlap;

                checkForUpdate.VisualStates.SetupMouseHover(VisualPresets.EnlargeWithBorder);
                checkForUpdate.Cursor = Cursors.Hand;
                checkForUpdate.VisualStates.SetupMouseClick(VisualPresets.EnlargeWithBorder);

                noUpdates = false;
            }

            advanceTab.CenterAllignCentersVertically(OpenConsoleBtn, checkForUpdate);

            // The box is shown with a width of 900; all of the tab contents must be added before
            // this call.
            m.ShowDialog((int)w - 100);

        }

        /// <summary>
        /// Builds a small modal box with three 400x140 buttons stacked 15 apart (open a layout,
        /// save the layout, make a shareable template), each acting on the workspace's list of
        /// running layouts.
        /// </summary>
        public override void ShowWorkspaceOptions()
        {
            DXMessageBox m = DXMessageBox.Build(SharedResources, DXMessageBox.Style.Normal, false);
            RectangularPatch OpenConsoleBtn = new RectangularPatch("console", SharedResources, new VisualState()
            {
                Left = 50,
                Top = 20,
                Width = 400,
                Height = 140,
                Radius = 20,
                Text = new DXString(SharedResources, "Open a workspace layout", 22, false),
                Image = SharedResources.GetDXImage("workspace open icon")
            })
            {
                ImageAllignment = RectangularPatch.ContentAllignment.Center_ImageOnTop,
                ImageToTextPadding = 10,
            };
            OpenConsoleBtn.VisualStates.SetupMouseHover(VisualPresets.EnlargeWithBorder);
            OpenConsoleBtn.VisualStates.SetupMouseClick(VisualPresets.EnlargeWithBorder);
            // The dialog variable is declared outside the handler, but a new OpenFileDialog is
            // created on each click.
            OpenFileDialog? ofd = null;
            OpenConsoleBtn.OnClick += (object s, MouseEventArgs e) =>
            {
                ofd = new OpenFileDialog();
                ofd.Filter = "PhysLogger Layout File (*.pll)|*.pll";
                // Cancelling leaves the workspace untouched; only an OK with a chosen .pll file
                // reaches OpenProject.
                if (ofd.ShowDialog() != DialogResult.OK) return;
                OpenProject(ofd.FileName);
            };

            RectangularPatch SaveWorkspaceBtn = new RectangularPatch("console", SharedResources, new VisualState()
            {
                Left = 50,
                Top = OpenConsoleBtn.Bottom + 15,
                Width = 400,
                Height = 140,
                Radius = 20,
                Text = new DXString(SharedResources, "Save the workspace layout", 22, false),
                Image = SharedResources.GetDXImage("workspace save icon")
            })
            {
                ImageAllignment = RectangularPatch.ContentAllignment.Center_ImageOnTop,
                ImageToTextPadding = 10,
            };
            SaveWorkspaceBtn.VisualStates.SetupMouseHover(VisualPresets.EnlargeWithBorder);
            SaveWorkspaceBtn.VisualStates.SetupMouseClick(VisualPresets.EnlargeWithBorder);
            SaveFileDialog? sfd = null;
            SaveWorkspaceBtn.OnClick += (object s, MouseEventArgs e) =>
            {
                sfd = new SaveFileDialog();
                // The dialog proposes the name "PhysLogger Workspace" and only .pll files.
                sfd.FileName = "PhysLogger Workspace";
                sfd.Filter = "PhysLogger Layout File (*.pll)|*.pll";
                if (sfd.ShowDialog() != DialogResult.OK) return;
                int index;
                // FindIndex gives -1 when no entry has this Location. An existing entry for the
                // same file is removed first, so saving twice to one path leaves a single entry,
                // re-added at the end of the list.
                if ((index = Workspace.RunningPLLs.FindIndex(x => x.Location == sfd.FileName)) > -1) Workspace.RunningPLLs.RemoveAt(index);
                Workspace.RunningPLLs.Add(new Project(sfd.FileName));
                // The whole running list is written out after each save, not only the new entry.
                PLLExtensions.UpdateWorkspaceFile(Workspace.RunningPLLs);
            };

            RectangularPatch CreateLayoutBtn = new RectangularPatch("console", SharedResources, new VisualState()
            {
                Left = 50,
                Top = SaveWorkspaceBtn.Bottom + 15,
                Width = 400,
                Height = 140,
                Radius = 20,
                Text = new DXString(SharedResources, "Create a template for sharing", 22, false),
                Image = SharedResources.GetDXImage("workspace to template icon")
            })
            {
                ImageAllignment = RectangularPatch.ContentAllignment.Center_ImageOnTop,
                ImageToTextPadding = 10,
            };
            CreateLayoutBtn.VisualStates.SetupMouseHover(VisualPresets.EnlargeWithBorder);
            CreateLayoutBtn.VisualStates.SetupMouseClick(VisualPresets.EnlargeWithBorder);
            CreateLayoutBtn.OnClick += (object s, MouseEventArgs e) =>
            {
                List<string> errors = new List<string>();
                // CreateProjectFromRunningPLLs reports success as its return value and fills
                // errors through the out parameter.
                bool status = Workspace.CreateProjectFromRunningPLLs(out errors);

                if (status)
                {
                    // On success a notification 600 wide is shown and no button is needed.
                    DXMessageBox.Build(SharedResources, DXMessageBox.Style.Inform, true).SetMessage($"PhysLogger template created.").ShowNotification(600);
                }
                else
                {
                    DXMessageBox msgBox = DXMessageBox.Build(SharedResources, DXMessageBox.Style.Warn);
                    msgBox.SetTitle("PhysLogger Template Creation - Failed");
                    // On failure each error goes on its own line after the heading, so three
                    // errors show as three lines.
                    msgBox.SetMessage($"Couldn't create a template project due to errors:\n" + $"\n\n{string.Join("\n", errors)}");
                    msgBox.AddButton("Okay");
                    msgBox.ShowDialog(600);
                }
            };

            // Controls are added top to bottom in the same order as their Top values, and the box
            // is shown 800 wide.
            m.SetTitle("Choose an option", false);
            m.AddMessageBoxControl(OpenConsoleBtn);
            m.AddMessageBoxControl(SaveWorkspaceBtn);
            m.AddMessageBoxControl(CreateLayoutBtn);
            m.ShowDialog(800);
        }

        /// <summary>
        /// Adds one settings row to a tab: a label div wide, then the controls left to right, each
        /// step rounded up to the next multiple of 20 above its width. The row goes 10 below the
        /// lowest row already on the tab (or at 10 on an empty tab).
        /// </summary>
        void numSettings(Graphics.DXControl tab, float div, string labelKey, params Graphics.DXControl[] controls)
        {
            // The holder is 40 high and tab.Width - 20 wide, and it starts at 0,0 until
            // placeSettingsRow gives it a Top.
            Graphics.DXControl holder = new Graphics.DXControl(labelKey + " container", SharedResources, new VisualState(0, 0, tab.Width - 20, 40));
            RectangularPatch label = new RectangularPatch("label", SharedResources, new VisualState() { Text = new DXString(SharedResources, labelKey, 20, true), Width = div, Height = 30 })
            {
                ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnLeft
            };
            holder.AddDXControl(label);

            // Worked numbers: with a 220 label the first control's Left is 230. A 110-wide control
            // steps (110/20 + 1) * 20 = (5 + 1) * 20 = 120, so the next one starts at 350. A
            // 100-wide control also steps 120, leaving a 20 gap.
            float pos = label.Width + 10;
            foreach (Graphics.DXControl c in controls)
            {
                c.VisualStates.SetLeft(pos, true);
                // The integer division means even a width that is an exact multiple of 20 gets 20
                // extra: a 120-wide control steps 140.
                pos += ((int)c.Width / 20 + 1) * 20;
                holder.AddDXControl(c);
            }
            label.CenterAllignCentersHorizontally(controls);

            // The row is placed only after its controls are added, so its size is final when it is
            // positioned.
            placeSettingsRow(tab, holder);
        }

        /// <summary>
        /// Like numSettings, but the controls are stacked in one column right of the label, each
        /// step rounded up to the next multiple of 10 above its height; the row grows to fit them.
        /// </summary>
        void numSettingsStacked(Graphics.DXControl tab, float div, string labelKey, params Graphics.DXControl[] controls)
        {
            Graphics.DXControl holder = new Graphics.DXControl(labelKey + " container", SharedResources, new VisualState(0, 0, tab.Width - 20, 40));
            RectangularPatch label = new RectangularPatch("label", SharedResources, new VisualState() { Text = new DXString(SharedResources, labelKey, 20, true), Width = div, Height = 30 })
            {
                ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnLeft
            };
            holder.AddDXControl(label);

            // Worked numbers: 30-high controls step (30/10 + 1) * 10 = 40, so the three format
            // buttons sit at tops 0, 40 and 80, right of a 220 label at x = 230.
            float x = label.Width + 10, y = 0;
            foreach (Graphics.DXControl c in controls)
            {
                c.VisualStates.SetLeft(x, true);
                c.VisualStates.SetTop(y, true);
                y += ((int)c.Height / 10 + 1) * 10;
                holder.AddDXControl(c);
                // The holder's height is reset after each control, so it ends at the last
                // control's Bottom; for the three format buttons that is the third button's
                // Bottom.
                holder.VisualStates.SetHeight(c.Bottom, true);
            }

            placeSettingsRow(tab, holder);
        }

        /// <summary>
        /// Puts a row below everything already on the tab, which is why the call order of
        /// numSettings and numSettingsStacked sets the vertical order of the rows.
        /// </summary>
        void placeSettingsRow(Graphics.DXControl tab, Graphics.DXControl row)
        {
            // 10 is the floor, so an empty tab gets its first row at Top 10.
            float top = 10;
            foreach (Graphics.DXControl c in tab.DXControls)
                top = Math.Max(top, c.Bottom + 10);
            row.VisualStates.SetTop(top, true);
            tab.AddDXControl(row);
        }

        /// <summary>
        /// Writes an update-check result into the "check for updates" panel. A summary without a
        /// title means the check failed (no update server reachable, or no installed summary): the
        /// panel says so and a click tries the updater. Otherwise it shows the application, the
        /// installed version and what is new; then a click starts the updater only when a newer
        /// version is out.
        /// </summary>
        void Reporter(CommonFunctions.ProjectSummary summary)
        {
            // The spinner is cleared first in every case, so the panel shows text only.
            checkForUpdate.VisualStates.SetImage(null);
            checkForUpdate.ImageAllignment = RectangularPatch.ContentAllignment.HorizontalCenter_Overlap;
            if (string.IsNullOrEmpty(summary.Title))
            {
                // This branch makes the panel clickable and clears noUpdates, so a click goes
                // through the click handler's server check and updater launch.
                checkForUpdate.VisualStates.SetText("PhysLogger could not check for updates: the update server could not be reached.\nClick to check for updates again.");
                checkForUpdate.VisualStates.SetText(System.Drawing.Color.Black);
                checkForUpdate.VisualStates.SetupMouseHover(VisualPresets.EnlargeWithBorder);
                checkForUpdate.Cursor = Cursors.Hand;
                checkForUpdate.VisualStates.SetupMouseClick(VisualPresets.EnlargeWithBorder);
                noUpdates = false;
                return;
            }

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // The first line is "Title by Company", or just the title when no company is set.
            sb.AppendLine(summary.Title + (string.IsNullOrEmpty(summary.Company) ? "" : " by " + summary.Company));
            // The installed-version line is added only when CurrentVersion is above 0.
            if (summary.CurrentVersion > 0)
                sb.AppendLine("Installed version: " + summary.CurrentVersion);
            // Worked case: installed 3 and latest 4 offers the update, with dark text and clicks
            // enabled. Installed 4 and latest 4 shows the "already installed" line in gray and
            // leaves clicks ignored.
            if (summary.CurrentVersion < summary.LatestVersion)
            {
                sb.AppendLine("Updates are available (" + summary.LastUpdated + "), click to update.");
                sb.AppendLine(summary.WhatsNew);
                checkForUpdate.VisualStates.SetText(System.Drawing.Color.Black);
                checkForUpdate.VisualStates.SetupMouseHover(VisualPresets.EnlargeWithBorder);
                checkForUpdate.Cursor = Cursors.Hand;
                checkForUpdate.VisualStates.SetupMouseClick(VisualPresets.EnlargeWithBorder);
                noUpdates = false;
            }
            else
            {
                sb.AppendLine("The latest version of the application is already installed.");
                checkForUpdate.VisualStates.SetText(System.Drawing.Color.Gray);
                noUpdates = true;
            }
            // The text is set last, after the colour and behaviour changes, so it holds every line
            // built above.
            checkForUpdate.VisualStates.SetText(sb.ToString());
        }

        /// <summary>
        /// Opens a workspace layout (.pll) file and applies it like the workspace open button: on a
        /// fresh session at once, otherwise after asking whether to clean the workspace first.
        /// A file that is not a PhysLogger layout is reported.
        /// </summary>
        void OpenProject(string fileName)
        {
            // The layout is read once, up front, and the same data is passed to ApplyUserTemplate
            // whichever option is chosen later.
            Wizard.DataSaver ds;
            try
            {
                // Any exception from listing or reading the file is treated as a file that is not
                // a layout.
                ds = Project.Listed(fileName).Read();
            }
            catch
            {
                DXMessageBox.Build(SharedResources, DXMessageBox.Style.Inform, false)
                    .SetTitle("Something is wrong...", false)
                    .SetMessage("This is not a valid PhysLogger workspace layout file.", false)
                    .AddButton("OK", DXMessageBox.ButtonStyle.OK, true)
                    .ShowDialog(800);
                return;
            }
            // The title is the file name without its extension: "Lab1.pll" gives "Lab1".
            string title = Path.GetFileNameWithoutExtension(fileName);
            // On a fresh session the layout is applied without cleaning first (the second argument
            // is false); otherwise the user picks true (clean first), false (apply on top) or
            // Cancel, which applies nothing.
            if (HW.GetSession().IsFresh)
                ApplyUserTemplate(title, false, ds);
            else
                DXMessageBox.Build(SharedResources, DXMessageBox.Style.Question, false)
                    .SetTitle("Choose an option", false)
                    .SetMessage("It looks like you have already populated some of your workspace. Opening a layout may conflict with or change these settings in unexpected way. Continue only if you are sure that there won't be a conflict because this step cannot be undone.", false)
                    .AddButton("Clean everything and open the file", DXMessageBox.ButtonStyle.OK, new Action(() => ApplyUserTemplate(title, true, ds)), true)
                    .AddButton("Apply on top of my session", DXMessageBox.ButtonStyle.OK, new Action(() => ApplyUserTemplate(title, false, ds)), true)
                    .AddButton("Cancel", DXMessageBox.ButtonStyle.Cancel, true)
                    .ShowDialog(1000);
        }
    }
}
