/*
 * Builds a catalogue of layout templates and lets the user pick one as a wizard step. The
 * catalogue holds built-in templates, one template offered only when the hardware reports a given
 * quantity class, and user templates loaded from folders under the data root. The constructor
 * gathers the templates into inBuiltTemplates. StepLoaded turns each template into a clickable
 * tile whose handler restyles every tile, swaps the preview between a brochure image and
 * description text, and records SelectedTemplate. GetNextStep configures hardware from
 * SelectedTemplate on a background thread and then hands the template to the wizard host. Each
 * nested template class supplies titles, images and configuration sets, and lays out its own pages
 * and widgets in Populate.
 */
using Microsoft.VisualBasic.FileIO;
using JalnoNor.Controls;
using JalnoNor.Controls.Quantity;
using JalnoNor.Forms;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Widgets;
using JalnoNor.Widgets.Cloud;
using JalnoNor.Widgets.Plotting;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;

namespace JalnoNor.Wizard
{
    public class TemplatesWizardStep : WizardStep
    {
        /// <summary>
        /// All templates offered by the step, in display order. Index 0 is the default selection,
        /// and the tiles built in StepLoaded follow this order one to one.
        /// </summary>
        TemplateLayoutSetup[] inBuiltTemplates;
        /// <summary>
        /// Set to entry 0 by the constructor and StepLoaded, and replaced on each tile click.
        /// GetNextStep reads it to validate the choice and configure hardware.
        /// </summary>
        TemplateLayoutSetup SelectedTemplate;

        public TemplatesWizardStep(SharedResources themedResources, PhysLoggerHW HW) :
            base("Select a Template", themedResources, HW)
        {
            // The list hugs the right edge. Its Left is Width - 200 + 20, so it runs 20 px past
            // the right side, and Top -20 with Height + 30 lets it overhang top and bottom.
            float listWidth = 200f;
            DXScrollingContainer list = new DXScrollingContainer("list", SharedResources, Width - listWidth + 20f, -20f, listWidth, Height + 30f, Orientation.Vertical, 20f, 0f)
            {
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Top
            };
            list.VisualStates.SetFaceColor(System.Drawing.Color.FromArgb(49, 65, 70));
            // Assigning FillList and Style makes the base step use this container as its fill
            // list. StepLoaded casts FillList back to DXScrollingContainer, so it must stay that
            // type.
            FillList = list;
            Style = WizardStyle.FillList;

            // The three built-in templates always come first, so entry 0 of the final array is
            // EmptyTemplate, which becomes the initial selection.
            List<TemplateLayoutSetup> templates = new TemplateLayoutSetup[]
            {
                new EmptyTemplate(SharedResources),
                new BasicTemplate(SharedResources),
                new ElectromagneticInductionTemplate(HW, SharedResources)
            }.ToList();

            // HeatingAndCoolingTemplate.Populate looks up a device with the PhysWattManager class
            // id, so the template is only offered when a quantity of that class is present.
            if (HW.quantities.Qs.Any(qq => qq.ClassID.ID == ClassIDs.Defined.PhysWattManager))
                templates.Add(new HeatingAndCoolingTemplate(SharedResources));

            // Each community template is one subfolder under this root. The root is created and
            // hidden on first use, so the enumeration below always has a directory to read.
            string communityRoot = Path.Combine(SharedResources.GetDataLocationRoot(), "CommunityTemplates");
            if (!Directory.Exists(communityRoot))
            {
                Directory.CreateDirectory(communityRoot);
                new DirectoryInfo(communityRoot).Attributes = FileAttributes.Hidden;
            }

            foreach (string dir in Directory.GetDirectories(communityRoot))
            {
                try
                {
                    // The UserTemplate constructor reads the folder's session file. Any folder
                    // whose load throws is skipped by the empty catch, so one broken template does
                    // not stop the rest from loading.
                    UserTemplate template = new UserTemplate(SharedResources, dir);
                    template.CommunityIcon = true;
                    templates.Add(template);
                }
                catch
                {
                }
            }

            // Local templates use the same one-folder-per-template layout under a separate root.
            string localRoot = Path.Combine(SharedResources.GetDataLocationRoot(), "LocalTemplates");
            if (!Directory.Exists(localRoot))
            {
                Directory.CreateDirectory(localRoot);
                new DirectoryInfo(localRoot).Attributes = FileAttributes.Hidden;
            }

            foreach (string dir in Directory.GetDirectories(localRoot))
            {
                try
                {
                    UserTemplate template = new UserTemplate(SharedResources, dir);
                    // A local template whose ID matches an already loaded user template is not
                    // added twice; the existing entry just gets the local badge. For example,
                    // community and local folders that both carry template id "abc" produce one
                    // tile showing both badges.
                    UserTemplate existing = templates.OfType<UserTemplate>().ToList().Find(tt => tt.ID == template.ID);
                    if (existing != null)
                        existing.LocalIcon = true;
                    else
                    {
                        templates.Add(template);
                        template.LocalIcon = true;
                    }
                }
                catch
                {
                }
            }

            inBuiltTemplates = templates.ToArray();
            // The array always holds at least the three built-ins, so index 0 exists.
            SelectedTemplate = inBuiltTemplates[0];
            NextText = "Continue";
            BackText = "Go Back";
        }

        /// <summary>
        /// Builds the preview area and one tile per template, and wires the selection and delete
        /// handlers. It finishes by raising a click on the first list item, so the initial title,
        /// colors and preview go through the same handler as a user click.
        /// </summary>
        protected override void StepLoaded()
        {
            FillList.VisualStates.SetFaceColor(System.Drawing.Color.FromArgb(255, System.Drawing.Color.FromArgb(0xB4C7D6)));
            FillList.VisualStates.SetRadius(10f);

            // The viewer and descriptionTB both cover the whole step area. The tile click handler
            // keeps only one of them attached, depending on whether the chosen template has a
            // brochure image.
            DXImageViewer viewer = new DXImageViewer("viewer", SharedResources, new VisualState() { Left = 0, Top = 0, Width = Width, Height = Height });
            RectangularPatch descriptionTB = new RectangularPatch("description", SharedResources, new VisualState()
            {
                Left = 0,
                Top = 0,
                Width = Width,
                Height = Height,
                Text = new DXString(SharedResources, "", 20, false)
            });
            descriptionTB.ImageAllignment = RectangularPatch.ContentAllignment.TopLeft;

            AddDXControl(viewer);
            SelectedTemplate = inBuiltTemplates[0];
            // The viewer starts attached with entry 0's brochure until the programmatic click
            // re-applies the selection.
            viewer.SetImage(inBuiltTemplates[0].Brochure);

            // The handlers capture these lists so that each click can restyle every tile. They are
            // filled after the handlers are created, which works because the lists are only read
            // when a click happens.
            List<DXControl> backTiles = new List<DXControl>();
            List<DXControl> Icons = new List<DXControl>();

            foreach (TemplateLayoutSetup temp in inBuiltTemplates)
            {
                // Icon is the transparent container that receives clicks. IconImage draws the card
                // and BackTile draws the highlight frame behind it. Both have mouse input turned
                // off so clicks land on Icon.
                RectangularPatch Icon = new RectangularPatch(temp.ShortTitle, SharedResources, new VisualState()
                {
                    Width = FillList.Width - 70,
                    Height = 150,
                    FaceColor = (ThemedColor)System.Drawing.Color.Transparent
                });
                Icon.CanReceiveMouseScroll = false;
                Icon.Cursor = Cursors.Hand;

                RectangularPatch IconImage = new RectangularPatch(temp.ShortTitle, SharedResources, new VisualState()
                {
                    Width = FillList.Width - 70,
                    Height = 150,
                    Radius = 10,
                    Text = new DXString(SharedResources, temp.ShortTitle, 23, false) { Color = (ThemedColor)System.Drawing.Color.White },
                    Image = temp.Icon,
                    FaceColor = (ThemedColor)System.Drawing.Color.FromArgb(49, 65, 70)
                });
                IconImage.ImageToTextPadding = 5;
                IconImage.ImageAllignment = RectangularPatch.ContentAllignment.Center_ImageOnTop;
                IconImage.CanReceiveMouseClick = false;
                IconImage.CanReceiveMouseMove = false;
                IconImage.CanReceiveMouseScroll = false;

                // The title is word-wrapped to the card width, and each inserted line break adds
                // 20 px to both the card and its container. For example, a title wrapped onto
                // three lines has two '\n' characters, so both grow by 40 px.
                IconImage.VisualStates.SetText(DXMessageBox.WordWrap(IconImage.CurrentVisualState.Text, IconImage.Width));
                int extraHeight = IconImage.CurrentVisualState.Text.Text.Count(ch => ch == '\n') * 20;
                IconImage.VisualStates.IncrementHeight(extraHeight, true);
                Icon.VisualStates.IncrementHeight(extraHeight, true);
                IconImage.VisualStates.SetupMouseHover(VisualPresets.LevitateWithLight);
                IconImage.VisualStates.SetupMouseClick(VisualPresets.LevitateWithLight);

                // Offset by -10,-10 and 20 px taller than the card, so it appears as a 10 px frame
                // around the card once its face turns white. Its width is fixed at 190.
                RectangularPatch BackTile = new RectangularPatch(temp.ShortTitle, SharedResources, new VisualState()
                {
                    Left = -10,
                    Top = -10,
                    Width = 190,
                    Height = IconImage.Height + 20,
                    Radius = 10,
                    FaceColor = (ThemedColor)System.Drawing.Color.Transparent
                });
                BackTile.CanReceiveMouseClick = false;
                BackTile.CanReceiveMouseMove = false;
                BackTile.CanReceiveMouseScroll = false;

                RectangularPatch communityIcon = new RectangularPatch("community icon", SharedResources, new VisualState()
                {
                    Width = 20,
                    Height = 20,
                    Top = 2,
                    Radius = -1,
                    ShadowSpread = 8,
                    ShadowColor = (ThemedColor)System.Drawing.Color.FromArgb(100, 255, 255, 255),
                    Image = SharedResources.GetDXImage("community icon")
                });

                RectangularPatch localIcon = new RectangularPatch("local icon", SharedResources, new VisualState()
                {
                    Width = 20,
                    Height = 20,
                    Top = 2,
                    ShadowSpread = 8,
                    FaceColor = (ThemedColor)System.Drawing.Color.FromArgb(100, 255, 255, 255),
                    ShadowColor = (ThemedColor)System.Drawing.Color.FromArgb(100, 255, 255, 255),
                    Image = SharedResources.GetDXImage("local icon")
                });
                localIcon.Cursor = Cursors.Hand;

                // While hovered or pressed, the local badge shows the delete image, so it acts as
                // a delete button.
                VisualState deleteState = localIcon.CurrentVisualState.Clone();
                deleteState.Image = SharedResources.GetDXImage("delete");
                localIcon.VisualStates.SetupMouseHover(deleteState);
                localIcon.VisualStates.SetupMouseClick(deleteState);

                // Asks for confirmation first. On "Remove it", the badge is detached and the local
                // folder and the sibling zip named after the template ID are deleted, with any
                // failure ignored. A template that is not also a community one has its tile dimmed
                // to 0.3 opacity and made unclickable. A community tile stays usable because its
                // community copy remains.
                localIcon.OnClick += (s, e) =>
                {
                    DXMessageBox.Build(SharedResources, DXMessageBox.Style.Question, false).SetTitle("Confirm to delete", false)
                    .SetMessage("You are about to remove " + temp.ShortTitle + " from your user space." + (temp.CommunityIcon ? " However, it may still appear as long as it is shared by the PhysLogger Community" : ""), false)
                    .AddButton("Cancel", DXMessageBox.ButtonStyle.Cancel).AddButton("Remove it", DXMessageBox.ButtonStyle.OK, () => {
                        if (!temp.CommunityIcon)
                        {
                            Icon.CanReceiveMouseMove = false;
                            Icon.CanReceiveMouseClick = false;
                            Icon.VisualStates.SetOpacity(0.3f);
                        }
                        localIcon.Parent.RemoveDXControl(localIcon);
                        try
                        {
                            // The cast holds because, in this step, LocalIcon is only set to true
                            // on UserTemplate instances loaded from the local root. The folder
                            // path is rebuilt from the template's ID, not from the directory it
                            // was loaded from.
                            string folder = Path.Combine(SharedResources.GetDataLocationRoot(), "LocalTemplates", ((UserTemplate)temp).ID);
                            // The folder is registered with MarkForDeletion before the direct
                            // delete is tried. An exception from Directory.Delete is swallowed.
                            SharedResources.MarkForDeletion(new string[] { folder });
                            Directory.Delete(folder, true);
                        }
                        catch (Exception)
                        {
                        }
                        try
                        {
                            // File.Delete does not throw when the zip is simply absent, so
                            // templates without a zip pass through quietly.
                            File.Delete(Path.Combine(SharedResources.GetDataLocationRoot(), "LocalTemplates", ((UserTemplate)temp).ID + ".zip"));
                        }
                        catch
                        {
                        }
                    }).ShowDialog(800);
                };

                // Badges are placed right to left, starting 2 px inside the card's right edge. The
                // community badge goes at iconRight - 30, and iconRight then moves 39 px left so a
                // local badge can sit beside it. Example: a card width of 130 gives iconRight 128,
                // so the community badge is at 98 and the local badge at 89 - 20 = 69.
                float iconRight = IconImage.Width - 2;
                if (temp.CommunityIcon)
                {
                    communityIcon.VisualStates.SetLeft(iconRight - 30, true);
                    iconRight -= 39;
                    IconImage.AddDXControl(communityIcon);
                }
                if (temp.LocalIcon)
                {
                    localIcon.VisualStates.SetLeft(iconRight - localIcon.Width, true);
                    IconImage.AddDXControl(localIcon);
                }

                // Sets the wizard title and, over 300 ms, animates this tile's frame to white and
                // every other frame to transparent. It also turns this card white with black text
                // and the other cards dark with white text.
                Icon.OnClick += (s, e) =>
                {
                    WizardHost.Title = temp.Title;
                    foreach (DXControl tile in backTiles)
                    {
                        System.Drawing.Color tileColor = tile == BackTile ? System.Drawing.Color.White : System.Drawing.Color.Transparent;
                        VisualState tileState = tile.VisualStates.CurrentVisualState.Clone();
                        tileState.FaceColor = (ThemedColor)tileColor;
                        tile.VisualStates.AnimateInto(tileState, VisualState.MixType.EaseIn, 300);
                    }

                    foreach (DXControl iconControl in Icons)
                    {
                        bool selected = iconControl == IconImage;
                        System.Drawing.Color face = selected ? System.Drawing.Color.White : System.Drawing.Color.FromArgb(49, 65, 70);
                        System.Drawing.Color text = selected ? System.Drawing.Color.Black : System.Drawing.Color.White;

                        VisualState iconState = iconControl.VisualStates.CurrentVisualState.Clone();
                        iconState.FaceColor = (ThemedColor)face;
                        iconState.Text.Color = (ThemedColor)text;
                        iconControl.VisualStates.AnimateInto(iconState, VisualState.MixType.EaseIn, 300);

                        // Beyond the animation, the normal, hover and pressed states are
                        // overwritten, so the colors survive when hover or press states later
                        // replace the animated state.
                        iconControl.VisualStates.NormalVisualState.FaceColor = (ThemedColor)face;
                        iconControl.VisualStates.NormalVisualState.Text.Color = (ThemedColor)text;
                        iconControl.VisualStates.MouseHoverState.FaceColor = (ThemedColor)face;
                        iconControl.VisualStates.MouseHoverState.Text.Color = (ThemedColor)text;
                        iconControl.VisualStates.MouseDownState.FaceColor = (ThemedColor)face;
                        iconControl.VisualStates.MouseDownState.Text.Color = (ThemedColor)text;
                    }

                    // A template without a brochure (for example, a user template whose
                    // details.png failed to load) shows its Description text in place of the image
                    // viewer.
                    if (temp.Brochure == null)
                    {
                        AddDXControl(descriptionTB);
                        RemoveDXControl(viewer);
                        descriptionTB.VisualStates.SetText(temp.Description);
                    }
                    else
                    {
                        AddDXControl(viewer);
                        RemoveDXControl(descriptionTB);
                        viewer.SetImage(temp.Brochure);
                        viewer.CenterOrientImageOnX();
                    }
                    SelectedTemplate = temp;
                };

                // The frame is added before the card, then the container goes into the list.
                // AddItem returns the control that is shifted 5 px right.
                Icon.AddDXControl(new DXControl[] { BackTile, IconImage });
                DXControl item = ((DXScrollingContainer)FillList).AddItem(Icon);
                item.VisualStates.IncrementLeft(5);
                backTiles.Add(BackTile);
                Icons.Add(IconImage);
            }

            ((DXScrollingContainer)FillList).Items[0].NotifyClick();
        }

        /// <summary>
        /// Always returns null, so the step advances on its own: after validation, a background
        /// thread configures hardware and then starts the main view.
        /// </summary>
        public override WizardStep GetNextStep()
        {
            // A PhysCloudTemplate needs a quantity of class CloudHeader. Without one, a dialog
            // explains this, offers a button that opens a web page through the shell, and returns
            // without configuring anything.
            if (SelectedTemplate is PhysCloudTemplate)
            {
                if (HW.quantities.Qs.Find(x => (ClassIDs.Defined)x.ClassID == ClassIDs.Defined.CloudHeader) == null)
                {
                    DXMessageBox.Build(SharedResources, DXMessageBox.Style.Extra, false).SetTitle("Get more extensions", false)
                    .SetMessage("You need to connect a PhysCloud into a digital channel of your PhysLogger to continue.", false)
                    .AddButton("Exploer another template", DXMessageBox.ButtonStyle.OK)
                    .AddButton("Learn more about PhysCloud", DXMessageBox.ButtonStyle.Extra, () => Process.Start(new ProcessStartInfo("http://vendor.example/physcloud") { UseShellExecute = true }))
                    .ShowDialog(800);
                    return null;
                }
            }

            // The work runs on a new thread so the busy dialog can show while it runs. Each
            // configuration's ConfigureHardware runs in list order, the dialog is closed, and
            // after a one-second pause BeginPhysLogger receives HW and the chosen template.
            new Thread(() => {
                DXMessageBox busyBox = DXMessageBox.Build(SharedResources, DXMessageBox.Preset.Busy, "PhysLogger is being configured...", false).ShowDialog(true);
                foreach (IQuantityConfigurationInfo config in SelectedTemplate.QuantityConfigurationSets)
                    config.ConfigureHardware();
                busyBox.CloseDialog();
                Thread.Sleep(1000);
                WizardHost.BeginPhysLogger(HW, SelectedTemplate);
            }).Start();
            return null;
        }

        /// <summary>
        /// Base class for catalogue entries. Configuration sets go to LayoutSetup, and display data
        /// is kept in properties. CommunityIcon, LocalIcon and Description have public setters
        /// because the loading code and UserTemplate set them after construction.
        /// </summary>
        public class TemplateLayoutSetup : LayoutSetup
        {
            public string Title { get; protected set; }
            public string ShortTitle { get; protected set; }
            public string Description { get; set; }
            public DXImage Icon { get; protected set; }
            public DXImage Brochure { get; protected set; }
            public bool CommunityIcon { get; set; }
            public bool LocalIcon { get; set; }

            public TemplateLayoutSetup(SharedResources sharedResources, string shortTitle, string title, DXImage icon, DXImage brochure, bool communityIcon, bool localIcon, List<IQuantityConfigurationInfo> configSets) :
                base(configSets)
            {
                ShortTitle = shortTitle;
                Title = title;
                Icon = icon;
                Brochure = brochure;
                CommunityIcon = communityIcon;
                LocalIcon = localIcon;
            }
        }

        /// <summary>
        /// Preconfigures raw ADC channels 0 to 3, each with its own numeric argument and label.
        /// Populate adds one page holding a LivePlots widget, uses Qs[0] as the X source, adds each
        /// configuration's main quantity as a Y source on plotter 0, and then calls SplitPlots.
        /// </summary>
        public class ElectromagneticInductionTemplate : TemplateLayoutSetup
        {
            public ElectromagneticInductionTemplate(PhysLoggerHW HW, SharedResources sharedResources) : 
                base(sharedResources, "EMI", "Electromagnetic Induction", sharedResources.GetDXImage("template_icon_EMI"), sharedResources.GetDXImage("template_brochure_EMI"), false, false, new IQuantityConfigurationInfo[]
                {
                    new RawADCPreProgrammedConfiguration(HW, 0, 10f, "1100 Turns"),
                    new RawADCPreProgrammedConfiguration(HW, 1, .1f, "700 Turns"),
                    new RawADCPreProgrammedConfiguration(HW, 2, .05f, "400 Turns"),
                    new RawADCPreProgrammedConfiguration(HW, 3, 10, "Flux Sensor")
                }.ToList())
            {

            }

            public override void Populate(MainForm mainForm)
            {
                WidgetHolder page = mainForm.Pages.AddNewPage();
                // Sized to the window minus 20 px in width and 90 px in height.
                LivePlots LP = new LivePlots("axis group", mainForm.SharedResources, mainForm.HW, 0, 0, mainForm.SharedResources.WindowSize.Width - 20, mainForm.SharedResources.WindowSize.Height - 90);

                page.MakeSpaceForNewWidget(LP, false);
                page.AddWidget(LP);

                LP.AddNewPlotter();
                LP.SetXSource(mainForm.HW.quantities.Qs[0], -1);

                foreach (var item in QuantityConfigurationSets)
                    LP.AddYSource(item.MainQuantity, 0);

                LP.SplitPlots();
            }
        }

        /// <summary>
        /// Built from one template folder. session.plf supplies the titles, details and id, while
        /// icon.png and details.png are optional. Layout is not built here; Populate applies the
        /// stored session instead.
        /// </summary>
        public class UserTemplate : TemplateLayoutSetup
        {
            DataSaver Session { get; set; }
            public string ID { get; internal set; }

            /// <summary>
            /// The base receives null display values and an empty configuration list, and the
            /// properties are filled below. Any exception in this constructor propagates to the
            /// step, which skips the folder.
            /// </summary>
            public UserTemplate(SharedResources sharedResources, string root) :
                base(sharedResources, null, null, null, null, false, false, new List<IQuantityConfigurationInfo>())
            {
                Session = DataSaver.Read(Path.Combine(root, "session.plf"));

                ShortTitle = Session.Args["template short title"];
                Title = Session.Args["template title"];

                try
                {
                    // If icon.png cannot be loaded or yields null, the shared generic template
                    // icon is used.
                    Icon = DXImage.FromFile(Path.Combine(root, "icon.png"));
                    if (Icon == null)
                        throw new Exception();
                }
                catch
                {
                    Icon = sharedResources.GetDXImage("template_icon_1");
                }

                Description = Session.Args["template details"];

                try
                {
                    // When details.png cannot be loaded, Brochure stays null, so the tile shows
                    // Description. If the session gave no description, placeholder text is used.
                    Brochure = DXImage.FromFile(Path.Combine(root, "details.png"));
                    if (Brochure == null) 
                        throw new Exception();
                }
                catch
                {
                    if (Description == null)
                        Description = "No description provided";
                }

                // ID is the key used to merge local and community entries and to build the folder
                // and zip paths on delete.
                ID = Session.Args["template id"];
            }

            /// <summary>
            /// Reads whether the hardware session is fresh on the calling thread, then waits 300 ms
            /// on a background thread. A fresh session gets the saved session applied directly with
            /// false. Otherwise the user can cancel, clean and apply (true), or continue without
            /// cleaning (false).
            /// </summary>
            public override void Populate(MainForm mainForm)
            {
                bool sessionFresh = mainForm.HW.GetSession().IsFresh;

                new Thread(() => {
                    Thread.Sleep(300);
                    if (sessionFresh) 
                        mainForm.ApplyUserTemplate(ShortTitle, false, Session);
                    else
                    {
                        DXMessageBox.Build(mainForm.SharedResources, DXMessageBox.Style.Question, false).SetTitle("Choose an option", false)
                        .SetMessage("It looks like you have already populated some of your workspace. The template may conflict with or change these settings in unexpected way. Continue only if you are sure that there won't be a conflict because this step cannot be undone.", false)
                        .AddButton("Cancel", DXMessageBox.ButtonStyle.Cancel).AddButton("Clean my settings and apply", DXMessageBox.ButtonStyle.Extra, () => {
                            mainForm.ApplyUserTemplate(ShortTitle, true, Session);
                        }).AddButton("Continue anyways", DXMessageBox.ButtonStyle.OK, () => {
                            mainForm.ApplyUserTemplate(ShortTitle, false, Session);
                        }).ShowDialog(false);
                    }
                }).Start();
            }
        }

        /// <summary>
        /// Populate does nothing, so choosing this template leaves the workspace empty.
        /// </summary>
        public class EmptyTemplate : TemplateLayoutSetup
        {
            public EmptyTemplate(SharedResources sharedResources) :
                base(sharedResources, "Empty", "Empty", sharedResources.GetDXImage("template_icon_Empty"), sharedResources.GetDXImage("template_brochure_Empty"), false, false, new List<IQuantityConfigurationInfo>())
            {
            }

            public override void Populate(MainForm mainForm)
            {
            }
        }

        /// <summary>
        /// Adds one page with a single plotter whose X source is Qs[0]. No Y sources are added
        /// here.
        /// </summary>
        public class BasicTemplate : TemplateLayoutSetup
        {
            public BasicTemplate(SharedResources sharedResources) :
                base(sharedResources, "LivePlot", "LivePlot", sharedResources.GetDXImage("template_icon_LivePlot"), sharedResources.GetDXImage("template_brochure_LivePlot"), false, false, new List<IQuantityConfigurationInfo>())
            {
            }

            public override void Populate(MainForm mainForm)
            {
                var LP = new LivePlots("live plot", mainForm.SharedResources, mainForm.HW, 0, 0, mainForm.SharedResources.WindowSize.Width - 25, mainForm.SharedResources.WindowSize.Height - 90);
                LP.AddNewPlotter();

                WidgetHolder page = mainForm.Pages.AddNewPage();
                page.MakeSpaceForNewWidget(LP, false);
                page.AddWidget(LP);
                LP.SetXSource(mainForm.HW.quantities.Qs[0], 0);
            }
        }

        /// <summary>
        /// Sets up a thermocouple temperature channel, heater and fan switches, and a live plot. It
        /// then wires the PhysWattManager device's outputs to follow those switches.
        /// </summary>
        public class HeatingAndCoolingTemplate : TemplateLayoutSetup
        {
            public HeatingAndCoolingTemplate(SharedResources sharedResources) :
                base(sharedResources, "Heat Transfer", "Heat Transfer", sharedResources.GetDXImage("template_icon_Heat Transfer"), sharedResources.GetDXImage("template_brochure_Heat Transfer"), false, false, new List<IQuantityConfigurationInfo>())
            {
            }
            
            public override void Populate(MainForm mainForm)
            {
                var sr = mainForm.SharedResources;
                var HW = mainForm.HW;

                // Qs[1] serves as the raw thermocouple input. Its "sr" property is set, and the
                // new PhysTherm quantity takes it as dependency 0 and reports degrees Celsius for
                // sensor type "AD8495-K". Qs must hold at least two quantities.
                LoggerTerminalQuantity V = HW.quantities.Qs[1];
                V.setPropertyValue("sr", "1");
                V.Usages.Add("Thermocouple");

                LoggerTerminalQuantity q = HW.MakeNewQuantity(ClassIDs.Defined.PhysTherm, dontAutoConfig: true);
                q.Visual = new PhysThermVisualGenerator(sr, q, V);
                q.Title = MultilingualText.Parse(mainForm.SharedResources, "Temperature");
                q.Symbol = "T";
                q.setPropertyValue("type", "AD8495-K");
                q.setDependency(0, V);
                q.Unit = UnitCollection.Create(UnitCollection.UnitTypesEnum.Celsius, "ºC");


                // The plot is 150 px shorter than the window to leave room for the switches placed
                // at LP.Height + GridSize / 4. The fan switch starts 12 px right of the heater
                // switch and is GridSize / 4 wider.
                LivePlots LP = new LivePlots("live plot", mainForm.SharedResources, mainForm.HW, 0, 0, sr.WindowSize.Width - 25, sr.WindowSize.Height - 150);
                ToggleSwitch toggleHeater = new ToggleSwitch("heater", sr, HW, 0, LP.Height + WidgetHolder.GridSize / 4, 500, 60);
                ToggleSwitch toggleFan = new ToggleSwitch("fan", sr, HW, toggleHeater.Right + 12, LP.Height + WidgetHolder.GridSize / 4, toggleHeater.Width + WidgetHolder.GridSize / 4, 60);

                // begin runs on both switches before their titles and TargetQuantity colors are
                // changed.
                toggleHeater.begin();
                toggleFan.begin();

                toggleHeater.ChangeTitle("Heater Power");
                toggleHeater.TargetQuantity.Color = sr.GetColor("hot");

                toggleFan.ChangeTitle("Fan Power");
                toggleFan.TargetQuantity.Color = sr.GetColor("cold");

                // Plotter 0 carries the temperature, and plotter 1 carries the heater and fan
                // power. X is Qs[0] with the same -1 argument used by the EMI template.
                LP.AddNewPlotter();
                LP.AddNewPlotter();
                LP.SetXSource(HW.quantities.Qs[0], -1);
                LP.AddYSource(toggleHeater.TargetQuantity, 1);
                LP.AddYSource(toggleFan.TargetQuantity, 1);
                LP.AddYSource(q, 0);

                var page = mainForm.Pages.AddNewPage();

                page.AddWidget(LP);
                page.AddWidget(toggleHeater);
                page.AddWidget(toggleFan);

                // The device is found by the same class id the step checked before offering this
                // template. Its last quantity is treated as the manager whose mode properties are
                // set below.
                var cloud = HW.Devices.Find(d => d.TryGetClassID().ID == ClassIDs.Defined.PhysWattManager);
                LoggerTerminalQuantity cloudManager = cloud.Quantities.Last();
                // rh takes the heater switch quantity as dependency 0 and the constant 10 (ohms,
                // per the inline note) as dependency 1.
                LoggerTerminalQuantity rh = HW.MakeNewQuantity(ClassIDs.Defined.RH_Constant, dontAutoConfig: false);

                rh.setDependency(0, toggleHeater.TargetQuantity);
                rh.setDependency(1, 10);//10 Ohms

                // Both channels get mode "cvcc". Device quantities 0 and 3 follow rh, 1 and 4 are
                // held at 3.5, and all four are enabled.
                cloudManager.setPropertyValue("modeA", "cvcc");
                cloudManager.setPropertyValue("modeB", "cvcc");

                cloud.Quantities[0].setDependency(0, rh);
                cloud.Quantities[1].setDependency(0, 3.5f);
                cloud.Quantities[0].IsEnabled = true;
                cloud.Quantities[1].IsEnabled = true;

                cloud.Quantities[3].setDependency(0, rh);
                cloud.Quantities[4].setDependency(0, 3.5f);
                cloud.Quantities[3].IsEnabled = true;
                cloud.Quantities[4].IsEnabled = true;

                //Channel 3
                cloud.Quantities[6].setDependency(0, toggleFan.TargetQuantity);
                cloud.Quantities[6].IsEnabled = true;
            }
        }

        /// <summary>
        /// Keeps HW because Populate reads shared resources and devices from it. Populate finds the
        /// device with the CloudHeader class id, creates a CloudWidget2 the width of the window and
        /// 60 px shorter than it, begins it with that device, and adds it to a new page as a non-UI
        /// widget.
        /// </summary>
        public class PhysCloudTemplate : TemplateLayoutSetup
        {
            PhysLoggerHW HW { get; set; }
            public PhysCloudTemplate(SharedResources sharedResources, PhysLoggerHW HW) :
                base(sharedResources, "PhysCloud", "PhysCloud", sharedResources.GetDXImage("template_icon_PhysCloud"), sharedResources.GetDXImage("template_brochure_PhysCloud"), false, false, new List<IQuantityConfigurationInfo>())
            {
                this.HW = HW;
            }

            public override void Populate(MainForm mainForm)
            {
                DXMessageBox.Build(HW.SharedResources, DXMessageBox.Preset.Busy, "PhysCloud is being configured");

                //Check which quantity is cloud header
                PhysLoggerMath.Quantity.PhysInstrumentDevice cloud = HW.Devices.Find(d => (ClassIDs.Defined)d.TryGetClassID() == ClassIDs.Defined.CloudHeader);
                LoggerTerminalQuantity cloudManager = cloud.TryGetManager();
                CloudWidget2 cloudWidget = new CloudWidget2("cloud widget", mainForm.SharedResources, mainForm.HW, 0, 0, mainForm.SharedResources.WindowSize.Width, mainForm.SharedResources.WindowSize.Height - 60);
                cloudWidget.begin(cloud);

                mainForm.Pages.AddNewPage().AddNonUIWidget(cloudWidget);
            }
        }
    }
}
