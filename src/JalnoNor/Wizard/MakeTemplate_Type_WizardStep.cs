/*
 * Lets the user save the current logging session as a template, either kept privately or also
 * submitted to a community server. The first OnAdded builds two clickable tiles. Both paths run
 * SaveDataLocally, which copies the current session file, tags it with template metadata and a
 * random id, and writes it with its images into a new folder under LocalTemplates. The shared path
 * then re-reads that session file on a background thread, adds the author's name and email, zips
 * the folder and uploads it, offering a retry if the server does not answer "yes".
 */
using JalnoNor.Controls;
using JalnoNor.Forms;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using SkiaSharp;
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;

namespace JalnoNor.Wizard
{
    public class MakeTemplate_Type_WizardStep : WizardStep, Help.IAssistedActivity
    {
        public string SetTitle { get; set; }
        public string SetShortTitle { get; set; }
        public string SetDetailsText { get; set; }

        public DXImage SetDetailsImage { get; set; }
        public DXImage SetIcon { get; set; }

        public override string NextText { get => ""; }

        /// <summary>
        /// Set on the first OnAdded so that later OnAdded events do not add a second pair of tiles.
        /// </summary>
        private bool hasInit = false;
        public MakeTemplate_Type_WizardStep(SharedResources themedResources, PhysLoggerHW HW) : base("I want to make a template", themedResources, HW)
        {
            OnAdded += new EventHandler(MakeTemplateTypeWizardStep_OnAdded);
        }
        
        private void MakeTemplateTypeWizardStep_OnAdded(object sender, EventArgs e)
        {
            if (hasInit) return;
            hasInit = true;

            // The two tiles share the same 210x240 size, rounded corners and transparent border,
            // and differ only in image, text and click handler.
            RectangularPatch self = new RectangularPatch("self", SharedResources, new VisualState()
            {
                Width = 210,
                Height = 240,
                Image = SharedResources.GetDXImage("MakeTemplate_Local"),
                BorderThickness = 1,
                BorderColor = (ThemedColor)Color.Transparent,
                Radius = 30,
                Text = new DXString(SharedResources, "", 10)
                {
                    Text = "for my own use",
                    DXFont = SharedResources.GetSharedFont(25),
                }
            });
            self.ImageAllignment = RectangularPatch.ContentAllignment.Center_ImageOnTop;
            self.Cursor = Cursors.Hand;
            // The same enlarge-with-border preset is used for hover and click, so a pressed tile
            // looks like a hovered one.
            self.VisualStates.SetupMouseHover(VisualPresets.EnlargeWithBorder,null,null);
            self.VisualStates.SetupMouseClick(VisualPresets.EnlargeWithBorder,null,null);
            self.OnClick += SelfIcon_OnClick;

            RectangularPatch community = new RectangularPatch("community", SharedResources, new VisualState()
            {
                Width = 210,
                Height = 240,
                Image = SharedResources.GetDXImage("MakeTemplate_Community"),
                BorderThickness = 1,
                BorderColor = (ThemedColor)Color.Transparent,
                Radius = 30,
                Text = new DXString(SharedResources, "", 10)
                {
                    Text = "for everyone ",
                    DXFont = SharedResources.GetSharedFont(25),
                }
            });
            community.ImageAllignment = RectangularPatch.ContentAllignment.Center_ImageOnTop;
            community.Cursor = Cursors.Hand;
            community.VisualStates.SetupMouseHover(VisualPresets.EnlargeWithBorder, null, null);
            community.VisualStates.SetupMouseClick(VisualPresets.EnlargeWithBorder, null, null);
            community.OnClick += CommunityIcon_OnClick;

            // The tiles are added first and then spread across the step and centred, so the layout
            // calls act on controls that are already children.
            AddDXControl(self, community);
            DistributeHorizontally(self, community);
            CenterAllignCentersHorizontally(self, community);
        }

        private void CommunityIcon_OnClick(object sender, MouseEventArgs e)
        {
            // Both boxes start with a bracketed placeholder, and their Text is read later on the
            // worker thread when the Share button runs.
            DXTextBoxWrapper nameTB = new DXTextBoxWrapper("email", SharedResources, new PointF(00, 0), new SizeF(400, 30), Color.Transparent, new DXString(SharedResources, "[name]",22));
            DXTextBoxWrapper emailTB = new DXTextBoxWrapper("email", SharedResources, new PointF(00, 0), new SizeF(400, 30), Color.Transparent, new DXString(SharedResources, "[email]", 22));
            
            DXMessageBox.Build(SharedResources, DXMessageBox.Style.Extra)
                .SetTitle("Contact")
                .SetMessage("Kindly also share your contact details in case we need to talk to you about this template")
                .AddMessageBoxControl(nameTB)
                .AddMessageBoxControl(emailTB)
                .AddButton("Share", DXMessageBox.ButtonStyle.OK, delegate
                {
                    // Saving, zipping and the server request run off the UI thread, so the contact
                    // dialog can close without waiting on disk or network work.
                    new System.Threading.Thread(delegate ()
                    {
                        string thisTemplateDir = SaveDataLocally();
                        // The saved session is read back, once written, so the author name and
                        // email are added only to the shared copy's file, then written to the same
                        // path before it is zipped.
                        DataSaver.WaitForSaves();
                        DataSaver thisDS = DataSaver.Read(Path.Combine(thisTemplateDir, "session.plf"));
                        thisDS.Args["template author"] = nameTB.Text;
                        thisDS.Args["template author email"] = emailTB.Text;
                        thisDS.Save(Path.Combine(thisTemplateDir, "session.plf"));
                        DataSaver.WaitForSaves();

                        // Reads back the 32-character hex id that SaveDataLocally wrote, which
                        // names the upload request.
                        string tID = thisDS.Args["template id"];

                        // The archive sits in the parent LocalTemplates folder, outside the
                        // template folder, so it is not zipped into itself. Every shared template
                        // reuses this one file name.
                        string zipPath = Path.Combine(Path.GetDirectoryName(thisTemplateDir), "data.zip");
                        // ZipFile.CreateFromDirectory throws if the target file already exists, so
                        // a zip left by an earlier share is removed first.
                        if (File.Exists(zipPath)) File.Delete(zipPath);
                        ZipFile.CreateFromDirectory(thisTemplateDir, zipPath);

                        // A local function, so the "Try again" button can call it again and
                        // re-send the same zip without saving or zipping a second time.
                        void ShareTemplate()
                        {
                            Byte[] respDummy;
                            string response = SharedResources.GetResponseFromCommunityServer("new template " + tID, out respDummy,
                                File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(thisTemplateDir), "data.zip")));

                            // Any reply other than exactly "yes", including a failed request,
                            // takes the error branch. In both branches the template is already on
                            // disk, so the wizard moves on either way.
                            if (response == "yes")
                            {
                                WizardHost.GoToStep(DefaultNextStep);
                                DXMessageBox.Build(SharedResources, DXMessageBox.Style.Inform)
                                .SetTitle("Success!")
                                .SetMessage(SetShortTitle + " was submitted for a review. Once it is approved and any found discrepancies in it have been removed, it will become available to other PhysLogger users as well.\n\n. It has also been saved locally for you to explore later from the extensions menu.")
                                .SetImage(SharedResources.GetDXImage("explore"))
                                .AddButton("OK", DXMessageBox.ButtonStyle.OK)
                                .ShowDialog(800);
                            }
                            else
                            {
                                WizardHost.GoToStep(DefaultNextStep);
                                DXMessageBox.Build(SharedResources, DXMessageBox.Style.Inform)
                                .SetTitle("Something is wrong!")
                                .SetMessage(SetShortTitle + " was saved locally for you to explore from the extensions menu. However, it could not be sent to the PhysLogger community server for review. Make sure you are connected to the Internet.")
                                .SetImage(SharedResources.GetDXImage("explore"))
                                .AddButton("Try again", DXMessageBox.ButtonStyle.OK, delegate () { ShareTemplate(); })
                                .AddButton("Continue without sharing", DXMessageBox.ButtonStyle.Cancel)
                                .ShowDialog(800);
                            }
                        }
                        ShareTemplate();
                    }).Start();
                }, true)
                .ShowDialog();
        }

        /// <summary>
        /// The private path only saves, moves to the default next step and confirms. Nothing is
        /// zipped or sent.
        /// </summary>
        private void SelfIcon_OnClick(object sender, MouseEventArgs e)
        {
            SaveDataLocally();
            
            WizardHost.GoToStep(DefaultNextStep);
            DXMessageBox.Build(SharedResources, DXMessageBox.Style.Inform)
            .SetTitle("Success!")
            .SetMessage(SetShortTitle + " has been saved successfully. You can now explore it from your extensions menu.")
            .SetImage(SharedResources.GetDXImage("explore"))
            .AddButton("OK", DXMessageBox.ButtonStyle.OK)
            .ShowDialog(800);
        }

        /// <summary>
        /// Builds a template folder from the live session and returns that folder's path. The
        /// shared path relies on the path to find session.plf and to place data.zip beside the
        /// folder.
        /// </summary>
        private string SaveDataLocally()
        {
            // The source is the current session's file, named from the hardware's SessionID. The
            // copy is read from this file and saved elsewhere, so the session file is not
            // rewritten here.
            string curSessionF = Path.Combine(SharedResources.GetDataLocationRoot(), "Sessions", "SessionID_" + HW.SessionID.ToString() + ".plf");
            string localTRoot = Path.Combine(SharedResources.GetDataLocationRoot(), "LocalTemplates");

            if (!Directory.Exists(localTRoot)) Directory.CreateDirectory(localTRoot);

            // Setting Attributes in the initializer marks the LocalTemplates folder as hidden on
            // disk. The object itself is not used after that.
            DirectoryInfo di = new DirectoryInfo(localTRoot) { Attributes = FileAttributes.Hidden };

            DataSaver thisDS = DataSaver.Read(curSessionF);
            thisDS.Args["is workspace file"] = true.ToString();
            thisDS.Args["template id"] = "";
            thisDS.Args["template title"] = SetTitle;
            thisDS.Args["template short title"] = SetShortTitle;
            // A missing description is stored as the marker "[[NULL]]" rather than as an empty
            // value.
            thisDS.Args["template details"] = (SetDetailsText == null) ? "[[NULL]]" : SetDetailsText;

            // Builds a 32-character id from 16 random bytes. Next(0, 255) gives 0 to 254, and each
            // value becomes two uppercase hex digits, so 10 gives "a", then "A", then "0A".
            Random rd = new Random();
            for (int i = 0; i < 16; i++)
                thisDS.Args["template id"] += rd.Next(0, 255).ToString("x").ToUpper().PadLeft(2, '0');
            string id = thisDS.Args["template id"];

            // Because each id is new, each save normally gets its own folder, even for the same
            // session.
            string thisTemplateDir = Path.Combine(localTRoot, id);
            if (!Directory.Exists(thisTemplateDir)) Directory.CreateDirectory(thisTemplateDir);

            thisDS.Save(Path.Combine(thisTemplateDir, "session.plf"));
            if (SetDetailsImage != null) SetDetailsImage.Image.Save(Path.Combine(thisTemplateDir, "details.png"), SKEncodedImageFormat.Png);
            // SetIcon is used without a null check, unlike SetDetailsImage, so it must be set
            // before either tile is clicked.
            SetIcon.Image.Save(Path.Combine(thisTemplateDir, "icon.png"), SKEncodedImageFormat.Png);

            return thisTemplateDir;
        }
    }
}
