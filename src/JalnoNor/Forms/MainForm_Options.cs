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
using FolderDialog = Bll.FolderDialog;
using UpdateServer;

namespace JalnoNor.Forms
{
    public partial class MainForm : DXForm
    {

        UpdateServer.CommonFunctions.ProjectSummary? projectSummary;

        public override void ShowSettings()
        {
            DXMessageBox m = DXMessageBox.Build(SharedResources, DXMessageBox.Style.Normal, false);

            float w = 1000f;
            DXVerticalTabsControl vt = new DXVerticalTabsControl("tabs", SharedResources, 50, 120, 950f, 500f, 120);

            Graphics.DXControl generalTab = vt.AddTab(new DXString(SharedResources, "general settings", 20, true) { Color = System.Drawing.Color.White }, null, System.Drawing.Color.FromArgb(166, 195, 137));
            Graphics.DXControl numberTab = vt.AddTab(new DXString(SharedResources, "number settings", 20, true) { Color = System.Drawing.Color.White }, null, System.Drawing.Color.FromArgb(163, 200, 200));
            Graphics.DXControl advanceTab = vt.AddTab(new DXString(SharedResources, "advance settings", 20, true) { Color = System.Drawing.Color.White }, null, System.Drawing.Color.FromArgb(213, 180, 180));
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
            // The separator is placed 23 units above the bottom of the 100-unit header, i.e. at
            // 77.
            head.AddDXControl(new RectangularPatch("separator", SharedResources, new VisualState() { Width = head.Width, Height = 2f, FaceColor = System.Drawing.Color.LightGray, Top = head.Height - 23f }));

            int zindex = 0;

            List<Graphics.DXControl> langs = new List<Graphics.DXControl>();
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
                    SharedResources.SetAppSetting("language", lang.DisplayText);
                    // Rebuilding the whole dialog is how the selection border moves to the clicked
                    // option, since the highlight is only set at build time.
                    ShowSettings();
                };

                // The stored language defaults to this option's own DisplayText, so with no saved
                // setting the result depends on whether DisplayText and ToString() match; the
                // comparison ignores case.
                if (SharedResources.GetAppSettingString("language", lang.DisplayText).ToLower() == lang.ToString().ToLower()) langOp.VisualStates.SetBorderThickness(1);
                langOp.Cursor = Cursors.Hand;

                langs.Add(langOp);
            }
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

            // Both sound options share one z-order, one above zindex, which stays at 0 in this
            // method.
            soundEnabled.ZOrder = soundDisabled.ZOrder = zindex + 1;

            soundEnabled.OnClick += (object s, MouseEventArgs e) =>
            {
                AudioDevices.Play(Waves.InputSelected);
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

            // Both checks share the default true, so exactly one of the two options always gets
            // the border.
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
                AudioDevices.Play(Waves.InputSelected);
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

            // Exactly one tutorial option is highlighted; with no stored value, "No" is
            // highlighted because the default is false.
            if (SharedResources.GetAppSettingBool("startup tutorial", false)) tutorialenabled.VisualStates.SetBorderThickness(1);
            else tutorialdisabled.VisualStates.SetBorderThickness(1);
            // The "No" option is passed before "Yes", so it is laid out first in the row.
            numSettings(generalTab, 220f, "startup tutorial", tutorialdisabled, tutorialenabled);

            formatNone = new RectangularPatch("regular num", SharedResources, new VisualState()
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
            formatSuffix = new RectangularPatch("with suffix", SharedResources, new VisualState()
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
            formatExponent = new RectangularPatch("with exp", SharedResources, new VisualState()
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
            formatNoneForFiles = new RectangularPatch("regular num", SharedResources, new VisualState()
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
            formatSuffixForFiles = new RectangularPatch("with suffix", SharedResources, new VisualState()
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
            formatExponentForFiles = new RectangularPatch("with exp", SharedResources, new VisualState()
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

            formatSuffix.OnClick += (object s, MouseEventArgs e) =>
            {
                AudioDevices.Play(Waves.InputSelected);
                SharedResources.SetAppSetting("number format", "suffix");
                ShowSettings();
            };
            formatNone.OnClick += (object s, MouseEventArgs e) =>
            {
                SharedResources.SetAppSetting("number format", "none");
                ShowSettings();
            };
            formatExponent.OnClick += (object s, MouseEventArgs e) =>
            {
                SharedResources.SetAppSetting("number format", "exponents");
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

            // Each check reads the setting with default "none" and compares it lower-cased; a
            // stored value other than suffix, none or exponents highlights nothing in that group.
            if (SharedResources.GetAppSettingString("number format", "none").ToLower() == "suffix") formatSuffix.VisualStates.SetBorderThickness(1);
            if (SharedResources.GetAppSettingString("number format", "none").ToLower() == "none") formatNone.VisualStates.SetBorderThickness(1);
            if (SharedResources.GetAppSettingString("number format", "none").ToLower() == "exponents") formatExponent.VisualStates.SetBorderThickness(1);
            if (SharedResources.GetAppSettingString("number format for files", "none").ToLower() == "suffix") formatSuffixForFiles.VisualStates.SetBorderThickness(1);
            if (SharedResources.GetAppSettingString("number format for files", "none").ToLower() == "none") formatNoneForFiles.VisualStates.SetBorderThickness(1);
            if (SharedResources.GetAppSettingString("number format for files", "none").ToLower() == "exponents") formatExponentForFiles.VisualStates.SetBorderThickness(1);

            significantFigures = new DXNumericUpdown("sig figs", SharedResources, new VisualState()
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
            // The value is cast to int before saving; the control limits it to 0..6 and shows it
            // with "F0", so e.g. 3 is stored as 3.
            significantFigures.OnValueChanged += (object? s, EventArgs e) => { SharedResources.SetAppSetting("significant figures", (int)significantFigures.Value); };
            // The handler is attached before the stored value is assigned, so opening the dialog
            // writes the stored (or default 2) value straight back if the control raises
            // OnValueChanged.
            significantFigures.Value = SharedResources.GetAppSettingInt("significant figures", 2);

            significantFiguresForFiles = new DXNumericUpdown("sig figs", SharedResources, new VisualState()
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

            // These handlers are added alongside the ones that save the setting; since each saving
            // handler calls ShowSettings, which builds fresh controls, the Enabled change only
            // touches the old controls.
            void setupSignificantFigures()
            {
                // Both up-downs start disabled when the display format is "none", even if the file
                // format uses suffixes or exponents; the file up-down is then checked again
                // against its own setting below.
                if (SharedResources.GetAppSettingString("number format", "none").ToLower() == "none") significantFigures.Enabled = false;
                if (SharedResources.GetAppSettingString("number format", "none").ToLower() == "none") significantFiguresForFiles.Enabled = false;
                formatNone.OnClick += (object s, MouseEventArgs e) => {
                    AudioDevices.Play(Waves.InputSelected);
                    significantFigures.Enabled = false;
                };
                formatSuffix.OnClick += (object s, MouseEventArgs e) => {
                    AudioDevices.Play(Waves.InputSelected);
                    significantFigures.Enabled = true;
                };
                formatExponent.OnClick += (object s, MouseEventArgs e) => {
                    AudioDevices.Play(Waves.InputSelected);
                    significantFigures.Enabled = true;
                };

                if (SharedResources.GetAppSettingString("number format for files", "none").ToLower() == "none") significantFiguresForFiles.Enabled = false;
                formatNoneForFiles.OnClick += (object s, MouseEventArgs e) => {
                    AudioDevices.Play(Waves.InputSelected);
                    significantFiguresForFiles.Enabled = false;
                };
                formatSuffixForFiles.OnClick += (object s, MouseEventArgs e) => {
                    AudioDevices.Play(Waves.InputSelected);
                    significantFiguresForFiles.Enabled = true;
                };
                formatExponentForFiles.OnClick += (object s, MouseEventArgs e) => {
                    AudioDevices.Play(Waves.InputSelected);
                    significantFiguresForFiles.Enabled = true;
                };
            }
            setupSignificantFigures();

            numSettings(numberTab, 240, "significant figures", significantFigures);
            numSettings(numberTab, 240, "significant figures for files", significantFiguresForFiles);
            numSettingsStacked(numberTab, 240, "number format", formatNone, formatSuffix, formatExponent);
            numSettingsStacked(numberTab, 240, "number format for files", formatNoneForFiles, formatSuffixForFiles, formatExponentForFiles);

            dataLoc = new RectangularPatch("data loc", SharedResources, new VisualState()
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
                FolderDialog fad = new FolderDialog();
                fad.ShowDialog();
                // An empty Path is taken to mean the dialog was cancelled, and the stored value is
                // left alone. Any chosen folder is saved with a trailing backslash, e.g. C:\Data
                // becomes C:\Data\.
                if (fad.Path != "") SharedResources.SetAppSetting("data location", fad.Path.EndsWith("\\") ? fad.Path : fad.Path + "\\");
                // The label is refreshed from the saved data location whether or not a folder was
                // chosen.
                dataLoc.VisualStates.SetText(new DXString(SharedResources, SharedResources.GetSavedDataLocation(), 20, false));
            };
            numSettings(generalTab, 220f, "save data at", dataLoc);

            screenShotLoc = new RectangularPatch("screenshot loc", SharedResources, new VisualState()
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
            screenShotLoc.VisualStates.SetupMouseHover(VisualPresets.Levitate);
            screenShotLoc.VisualStates.SetupMouseClick(VisualPresets.Levitate);
            screenShotLoc.OnClick += (object s, MouseEventArgs e) =>
            {
                FolderDialog fad = new FolderDialog();
                fad.ShowDialog();
                // The same trailing-backslash rule as the data location applies to the screenshot
                // folder.
                if (fad.Path != "") SharedResources.SetAppSetting("image saving directory", fad.Path.EndsWith("\\") ? fad.Path : fad.Path + "\\");
                screenShotLoc.VisualStates.SetText(new DXString(SharedResources, SharedResources.GetAppSettingString("image saving directory", Directory.GetCurrentDirectory()), 20, false));
            };
            numSettings(generalTab, 220f, "save screenshots at", screenShotLoc);

            // The dialog is 1000 wide (w); the header takes w minus 50 on each side, and the
            // dialog is shown at w - 100.
            m.ItemPadding = 5;
            m.AddButton(SharedResources.GetDXText("go back"), DXMessageBox.ButtonStyle.OK);
#pragma warning disable CS8622
            // "restore defaults" only reruns ShowSettings; no setting is changed here, so the
            // dialog is just rebuilt from the stored values.
            m.AddButton(SharedResources.GetDXText("restore defaults"), DXMessageBox.ButtonStyle.Extra, ShowSettings);
#pragma warning restore CS8622
       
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
                PhysLoggerConsole pc = PhysLoggerConsole.OpenConsole(PhysLoggerConsole.Devices, PhysLoggerConsole.ConnectedDevice, PhysLoggerConsole.ConnectedHW);
            };
            advanceTab.AddDXControl(OpenConsoleBtn);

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
            noUpdates = true;
            // Clicks are ignored while noUpdates is true; it starts true, is set true again on
            // entry so a second click during the launch is dropped, and only the failure paths set
            // it back to false.
            checkForUpdate.OnClick += async (object? s, MouseEventArgs e) => {
                if (noUpdates) return;
                noUpdates = true;
                try
                {
                    // An unresponsive server throws into the catch below, so the user sees the
                    // same warning as for a failed launch.
                    if (!Repo_Control.Server.Responding)
                        throw new Exception("Couldn't Connect to Server");
                    checkForUpdate.VisualStates.SetWidth(640);
                    checkForUpdate.VisualStates.SetHeight(250);
                    checkForUpdate.VisualStates.SetText("");
                    checkForUpdate.VisualStates.SetText(System.Drawing.Color.LightSteelBlue);
                    checkForUpdate.VisualStates.SetImage(SharedResources.GetDXImage("spinner small"));
                    // The updater is expected next to the app in the current directory and is
                    // given a temp folder under that same directory, while it runs from a folder
                    // under the user's AppData.
                    var info = new ProcessStartInfo()
                    {
                        FileName = Path.Combine(Directory.GetCurrentDirectory(), "PhysLoggerUpdater.exe"),
                        Arguments = $"--repo {UpdateServer.CommonFunctions.Repository} --project JalnoNor --dir \"{Path.Combine(Directory.GetCurrentDirectory(), "temp")}\" --update",
                        WorkingDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalnoNor", "updater"),
                    };
                    // Success leaves noUpdates true and the spinner showing, so the panel cannot
                    // be clicked again during this dialog's life.
                    Process p = Process.Start(info);
                }
                catch (Exception ex)
                {
                    DXMessageBox m = DXMessageBox.Build(SharedResources, DXMessageBox.Style.Warning);
                    m.SetText("Something went wrong!");
                    m.SetIcon(new DXImage(SharedResources, "warning icon") { Width = 64, Height = 64, });
                    m.AddButton("OK");
                    m.ShowDialog(600);
                    // After a failure the panel shrinks back to the 250x30 button and clicks are
                    // accepted again.
                    checkForUpdate.VisualStates.SetWidth(250);
                    checkForUpdate.VisualStates.SetHeight(30);
                    checkForUpdate.VisualStates.SetText("Check for Updates");
                    checkForUpdate.VisualStates.SetText(System.Drawing.Color.Black);
                    checkForUpdate.VisualStates.SetImage(null);
                    checkForUpdate.ImageAllignment = RectangularPatch.ContentAllignment.HorizontalCenter_Overlap_VerticalCenter;

                    checkForUpdate.VisualStates.SetupMouseHover(VisualPresets.EnlargeWithBorder);
                    checkForUpdate.Cursor = Cursors.Hand;
                    checkForUpdate.VisualStates.SetupMouseClick(VisualPresets.EnlargeWithBorder);

                    noUpdates = false;
                }
            };
            advanceTab.AddDXControl(checkForUpdate);
            // GetApplicationSummary fills projectSummary through whichever callback it invokes; if
            // it throws, the panel collapses to a 250x30 "Check for Updates" button and clicks are
            // re-enabled.
            try
            {
                UpdateServer.CommonFunctions.GetApplicationSummary(Application.StartupPath, 
                    (ss) => { projectSummary = ss; },
                    (ss) => { projectSummary = ss; }
                );
                // projectSummary is a field, so a summary from an earlier opening of this dialog
                // can still be present here when the callbacks did not run this time.
                if (projectSummary != null) Reporter(projectSummary);
            } catch
            {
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

            // Runs after both the fallback resize and the Reporter call, so the centring uses the
            // panel's final size.
            advanceTab.CenterAllignCentersVertically(OpenConsoleBtn, checkForUpdate);

            // Blocks until the dialog closes; each option click opens a fresh copy through
            // ShowSettings.
            m.ShowDialog((int)w - 100);

        }

        /// <summary>
        /// Shows three large buttons, stacked 15 units apart, to open a layout, save the workspace
        /// as a layout, and build a shareable template.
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
            OpenFileDialog? ofd = null;
            OpenConsoleBtn.OnClick += (object s, MouseEventArgs e) =>
            {
                ofd = new OpenFileDialog();
                ofd.Filter = "PhysLogger Layout File (*.pll)|*.pll";
                // A cancelled dialog opens nothing.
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
                sfd.FileName = "PhysLogger Workspace";
                sfd.Filter = "PhysLogger Layout File (*.pll)|*.pll";
                if (sfd.ShowDialog() != DialogResult.OK) return;
                int index;
                // An entry already at the chosen path is removed first, so saving over an existing
                // file leaves one entry for it instead of two.
                if ((index = Workspace.RunningPLLs.FindIndex(x => x.Location == sfd.FileName)) > -1) Workspace.RunningPLLs.RemoveAt(index);
                Workspace.RunningPLLs.Add(new Project(sfd.FileName));
                // The workspace file is rewritten from the whole RunningPLLs list after every
                // save.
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
                // On failure the returned error lines are listed one per line in the warning; on
                // success only a short announcement is shown.
                bool status = Workspace.CreateProjectFromRunningPLLs(out errors);

                if (status)
                {
                    AnnounceMessage($"PhysLogger template created.");
                }
                else
                {
                    DXMessageBox msgBox = DXMessageBox.Build(SharedResources, DXMessageBox.Style.Warning);
                    msgBox.SetTitle("PhysLogger Template Creation - Failed");
                    msgBox.SetText($"Couldn't create a template project due to errors:\n");
                    msgBox.AddText($"\n\n{string.Join("\n", errors)}");
                    msgBox.AddButton("Okay");
                    msgBox.ShowDialog(600);
                }
            };

            m.SetTitle("Choose an option", false);
            m.AddMessageBoxControl(OpenConsoleBtn);
            m.AddMessageBoxControl(SaveWorkspaceBtn);
            m.AddMessageBoxControl(CreateLayoutBtn);
            m.ShowDialog(800);
        }
    }
}
