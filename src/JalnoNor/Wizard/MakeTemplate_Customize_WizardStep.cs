/*
 * Collects the details of a new template: an icon, a title, a short title, and a description that
 * is either typed text or an imported image. The controls are built once, when the step is first
 * added. Every edit is written at once into the following step, reached by casting DefaultNextStep
 * to MakeTemplate_Type_WizardStep, so that link must be in place before the step is added or the
 * casts throw. File pickers run on their own STA threads. GetNextStep reads the values back from
 * that next step and refuses to move on while any of them is missing.
 */
using JalnoNor.Graphics;
using System;
using System.Data.Common;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Security.Principal;
using System.Threading;
using System.Threading.Channels;
using System.Windows.Forms;

namespace JalnoNor.Wizard
{
    public class MakeTemplate_Customize_WizardStep : WizardStep,JalnoNor.Help.IAssistedActivity
    {
        public MakeTemplate_Customize_WizardStep(SharedResources themedResources, Hardware.PhysLoggerHW HW) : base("Customize the template", themedResources,HW)
        {
            OnAdded += MakeTemplateTypeWizardStep_OnAdded;
        }

        /// <summary>
        /// Set on the first OnAdded so that later additions of the step do not build a second set
        /// of controls and handlers.
        /// </summary>
        private bool hasInit = false;

        private void MakeTemplateTypeWizardStep_OnAdded(object? sender, EventArgs e)
        {
            if (hasInit) return;
            hasInit = true;

            // The icon tile starts with the first built-in template icon at 100 by 100, the same
            // size as every choice the chooser offers.
            RectangularPatch icon = new RectangularPatch("icon", SharedResources, new VisualState
            {
                Width = 100,
                Height = 100,
                Image = SharedResources.GetDXImage("template_icon_1"),
                BorderThickness = 1,
                BorderColor = Color.Transparent,
            });
            icon.ImageAllignment = RectangularPatch.ContentAllignment.Center_ImageOnTop;
            // The default icon is also written into the next step just below, so the template has
            // an icon even if the chooser is never opened.
            icon.Cursor = Cursors.Hand;
            ((MakeTemplate_Type_WizardStep)DefaultNextStep).SetIcon = icon.CurrentVisualState.Image;
            icon.OnClick += (s, e) =>
            {
                // A new message box and icon list are built on every click of the icon, with the
                // browse tile first and the built-in icons after it.
                var iconsMessageBox = Forms.DXMessageBox.Build(SharedResources, Forms.DXMessageBox.Style.Normal);

                var list = new Controls.DXScrollingContainer("icons list", SharedResources, 0, 0, 600, 200, Orientation.Horizontal, 20, 0);

                RectangularPatch browseBTN = new RectangularPatch("browse for icon ", SharedResources, state: new VisualState
                {
                    Width = 100,
                    Height = 100,
                    Image = SharedResources.GetDXImage("Template_Icon_Browse")
                });
                browseBTN.Cursor = Cursors.Hand;
                browseBTN.OnClick += (s, e) =>
                {
                    // OpenFileDialog needs a single-threaded apartment, so the dialog runs on a
                    // new thread whose apartment is set to STA before Start; the apartment can't
                    // be changed once the thread is running.
                    Thread thread = new Thread(() =>
                    {
                        OpenFileDialog ofd = new OpenFileDialog();
                        ofd.Filter = "Image Files (*.png, *.jpg, *.bmp)|*.png;*.jpg;*.bmp|Text Files(*.txt)|*.txt";

                        if (ofd.ShowDialog() == DialogResult.OK)
                        {
                            Graphics.DXImage image = null;
                            try
                            {
                                // The chosen file is scaled to a 100 by 100 thumbnail to match the
                                // tile. If loading or scaling throws, the method returns and both
                                // the current icon and the open chooser stay as they were.
                                image = Graphics.DXImage.FromFile(ofd.FileName).MakeThumbnail(100, 100);
                            }
                            catch
                            {
                                return;
                            }
                            icon.VisualStates.SetImage(image);
                            iconsMessageBox.CloseDialog();
                            ((MakeTemplate_Type_WizardStep)DefaultNextStep).SetIcon = image;
                        }
                    });
                    thread.TrySetApartmentState(ApartmentState.STA);
                    thread.Start();
                };
                list.AddItem(browseBTN);

                // Tries Template_Icon_1 through Template_Icon_10 and skips any name that throws or
                // yields null, so the list shows only icons that exist; with icons 1 to 4 present,
                // the list is the browse tile plus four icons.
                for (int i = 1; i <= 10; i++)
                {
                    // Declared inside the loop so that each button's click handler captures its
                    // own image rather than the last one.
                    Graphics.DXImage img = null;
                    try
                    {
                        img = SharedResources.GetDXImage("Template_Icon_" + i.ToString());
                    }
                    catch
                    {
                        continue;
                    }
                    if (img == null) continue;
                    Graphics.RectangularPatch iconBTN = new RectangularPatch("icon " + i.ToString(), SharedResources, state: new VisualState
                    {
                        Width = 100,
                        Height = 100,
                        Image = img
                    });
                    iconBTN.Cursor = Cursors.Hand;
                    iconBTN.OnClick += (s, e) =>
                    {
                        icon.VisualStates.SetImage(img);
                        iconsMessageBox.CloseDialog();
                        ((MakeTemplate_Type_WizardStep)DefaultNextStep).SetIcon = icon.CurrentVisualState.Image;
                    };
                    list.AddItem(iconBTN);
                }
                iconsMessageBox
                    .SetTitle("Choose an icon")
                    .AddMessageBoxControl(list)
                    .ShowDialog();

            };
            icon.VisualStates.SetupMouseHover(Graphics.VisualPresets.EnlargeWithBorder);
            icon.VisualStates.SetupMouseClick(Graphics.VisualPresets.EnlargeWithBorder);

            // The title box starts at x 110, to the right of the 100-wide icon with a 10-pixel
            // gap, and spans the rest of the width at 40 high; the short title sits under the icon
            // at y 110.
            var titleEditor = new Controls.DXTextBoxWrapper("title", SharedResources, new PointF(110, 0), new SizeF(Width - 110, 40), Color.Transparent, new Graphics.DXString(SharedResources, "My Workspace Template Title", 30));
            titleEditor.ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnRight;

            var shortTitle = new Controls.DXTextBoxWrapper("short title", SharedResources, new PointF(0, 110), new SizeF(100, 30), Color.Transparent, new Graphics.DXString(SharedResources, "Short Title", 18));
            // The description fills from the title's bottom down to 20 pixels above the step's
            // bottom, leaving a strip for the import and clear links. With Height 500 and a title
            // bottom of 40, the box is 440 high and the links sit at y 480.
            var detailsTB = new Controls.DXTextBoxWrapper("details tb", SharedResources, new PointF(110, titleEditor.Bottom), new SizeF(Width - 110, Height - titleEditor.Bottom - 20), Color.Transparent, new Graphics.DXString(SharedResources, "Describe what the template does. \nYou may also mention the hardware requirements and assumptions here.", 20));
            detailsTB.ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnRight;

            // Covers exactly the description box's rectangle; the two take turns in the control
            // list, and the viewer is added only after an image is imported.
            var detailsIV = new Controls.DXImageViewer("details iv", SharedResources, new VisualState()
            {
                Left = 110,
                Top = titleEditor.Bottom,
                Width = Width - 110,
                Height = Height - titleEditor.Bottom - 20
            });

            var browseDetails = new RectangularPatch("browse", SharedResources, new VisualState
            {
                Left = 110,
                Top = detailsTB.Bottom,
                Width = 250,
                Height = 20,
                Text = new JalnoNor.Graphics.DXString(SharedResources, "Import description from a file", 18)
            });
            browseDetails.Cursor = Cursors.Hand;
            browseDetails.ImageAllignment = RectangularPatch.ContentAllignment.Fill_ImageOnRight;

            // Right-aligned: its left edge is 100 in from the step's width, and it is 100 wide.
            var clear = new RectangularPatch("clear", SharedResources, new VisualState
            {
                Left = Width - 100,
                Top = detailsTB.Bottom,
                Width = 100,
                Height = 20,
                Text = new JalnoNor.Graphics.DXString(SharedResources, "Clear", 18)
            });
            clear.Cursor = Cursors.Hand;
            browseDetails.OnClick += (s, e) =>
            {
                Thread thread = new Thread(() =>
                {
                    OpenFileDialog ofd = new OpenFileDialog();
                    ofd.Filter = "Image Files (*.png, *.jpg, *.bmp)|*.png;*.jpg;*.bmp|Text Files(*.txt)|*.txt";

                    if (ofd.ShowDialog() == DialogResult.OK)
                    {
                        // The branch is chosen by lowercased extension. A png, jpg or bmp file is
                        // shown in the image viewer and the stored text is cleared. A txt file
                        // restores the text box with the file's contents and clears the stored
                        // image, so the next step holds only one form of description. Other
                        // extensions change nothing.
                        if (Path.GetExtension(ofd.FileName).ToLower().Contains("png") || Path.GetExtension(ofd.FileName).ToLower().Contains("jpg") || Path.GetExtension(ofd.FileName).ToLower().Contains("bmp"))
                        {
                            RemoveDXControl(detailsTB);

                            AddDXControl(detailsIV);

                            detailsIV.SetImage(Graphics.DXImage.FromFile(ofd.FileName));

                            ((MakeTemplate_Type_WizardStep)DefaultNextStep).SetDetailsImage = detailsIV.CurrentVisualState.Image;
                            ((MakeTemplate_Type_WizardStep)DefaultNextStep).SetDetailsText = null;
                        }
                        else if (Path.GetExtension(ofd.FileName).ToLower().Contains("txt"))
                        {
                            AddDXControl(detailsTB);
                            RemoveDXControl(detailsIV);
                            detailsTB.VisualStates.SetText(File.ReadAllText(ofd.FileName));

                            ((MakeTemplate_Type_WizardStep)DefaultNextStep).SetDetailsImage = null;
                            ((MakeTemplate_Type_WizardStep)DefaultNextStep).SetDetailsText = File.ReadAllText(ofd.FileName);
                        }
                    }
                });
                thread.TrySetApartmentState(ApartmentState.STA);
                thread.Start();
            };

            // This handler and the two after it copy each text change into the next step, so its
            // stored values follow what is on screen.
            detailsTB.OnTextChanged += (s, e) =>
            {
                ((MakeTemplate_Type_WizardStep)DefaultNextStep).SetDetailsText = detailsTB.Text;
            };
            
            titleEditor.OnTextChanged += (s, e) =>
            {
                ((MakeTemplate_Type_WizardStep)DefaultNextStep).SetTitle = titleEditor.Text;
            };
            
            shortTitle.OnTextChanged += (s, e) =>
            {
                ((MakeTemplate_Type_WizardStep)DefaultNextStep).SetShortTitle = shortTitle.Text;
            };

            // Resets the description: both stored forms are cleared, and the text box, showing its
            // starting prompt, takes the viewer's place.
            clear.OnClick += (s, e) =>
            {
                ((MakeTemplate_Type_WizardStep)DefaultNextStep).SetDetailsText = null;
                ((MakeTemplate_Type_WizardStep)DefaultNextStep).SetDetailsImage = null;
                RemoveDXControl(detailsIV);
                AddDXControl(detailsTB);
                detailsTB.VisualStates.SetText("Describe what the template does. \nYou may also mention the hardware requirements and assumptions here.");
            };
            

            // The image viewer is left out here; it joins the step only through an image import.
            AddDXControl(icon, titleEditor, shortTitle, detailsTB, browseDetails, clear);
        }

        /// <summary>
        /// Checks the three values held by the next step and lists each one that is missing; the
        /// description counts as filled if either its text or its image is set. A title alone gives
        /// ". Short Title" and ". Description" on separate lines.
        /// </summary>
        public override WizardStep GetNextStep()
        {
            string unfilled = "";
            if (string.IsNullOrEmpty(((MakeTemplate_Type_WizardStep)DefaultNextStep).SetTitle)) unfilled += ". Title\n";
            if (string.IsNullOrEmpty(((MakeTemplate_Type_WizardStep)DefaultNextStep).SetShortTitle)) unfilled += ". Short Title\n";
            if (string.IsNullOrEmpty(((MakeTemplate_Type_WizardStep)DefaultNextStep).SetDetailsText) && ((MakeTemplate_Type_WizardStep)DefaultNextStep).SetDetailsImage == null) unfilled += ". Description";

            if(unfilled.Length > 0)
            {
                JalnoNor.Forms.DXMessageBox
                    .Build(SharedResources, JalnoNor.Forms.DXMessageBox.Style.Inform)
                    .SetTitle("Can't continue")
                    .SetMessage("You must complete the following information to create a template.\n\n"+unfilled)
                    .AddButton("OK", JalnoNor.Forms.DXMessageBox.ButtonStyle.OK, true)
                    .ShowDialog();
                // Null is returned instead of base.GetNextStep(), so no next step is given after
                // the message is closed.
                return null;
            }
            else return base.GetNextStep();
        }
    }
}
