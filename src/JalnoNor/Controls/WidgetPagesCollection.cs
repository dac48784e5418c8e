/*
 * Keeps a list of widget pages shown one at a time within fixed bounds on a form, and a navigation
 * pane holding an add button plus one preview per page. Adding a page widens the pane by one slot
 * (preview width plus 10) and shifts the add button right. Closing a preview reverses this,
 * removes the page and, if it was current, shows a neighbour. GotoPage slides the old page out and
 * the new one in, from the side given by their order in Pages, and marks the current page's
 * preview with a border. Page events are forwarded through this class's events, and layouts are
 * saved to and rebuilt from DataSaver nodes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Diagnostics;
using System.Drawing;

using JalnoNor.Graphics;
using JalnoNor.Wizard;
using JalnoNor.Widgets;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.PhysLoggerMath;
using System.Linq.Expressions;
using JalnoNor.Forms;
using JalnoNor.Hardware;

namespace JalnoNor.Controls
{
    public class WidgetPagesCollection
    {
        /// <summary>
        /// Log tag; it holds the name of WidgetHolder, not of this class.
        /// </summary>
        private static string tag = nameof(WidgetHolder);
        private SharedResources SharedResources { get; set; } = null;
        private DXForm parentForm;
        /// <summary>
        /// Bounds every page is sized and moved into when shown; GotoPage starts and ends slides
        /// one width plus left outside them.
        /// </summary>
        private float left, top, width, height;
        public List<WidgetHolder> Pages { get; protected set; } = new List<WidgetHolder>();
        /// <summary>
        /// Null until the first page is shown, and again after ClearAll.
        /// </summary>
        public WidgetHolder CurrentPage { get; private set; } = null;
        /// <summary>
        /// Placeholder covering the window; it is on the form only while no pages exist, and each
        /// AddNewPage takes it off.
        /// </summary>
        private RectangularPatch NoPagesControl;
        public WidgetPagesCollection(SharedResources themedResources, DXForm parent, float left, float top, float width, float height)
        {
            this.SharedResources = themedResources;
            this.parentForm = parent;
            this.left = left;
            this.top = top;
            this.width = width;
            this.height = height;

            // The pane starts 170 by 170 with only the add-button area inside. That area must stay
            // its first child, because later code reaches it through DXControls.First().
            NavigationPane = new RectangularPatch(
                    "navigation",
                    this.SharedResources,
                    new VisualState(0, 0, 170, 170, 1)
                    {
                        FaceColor = Color.White,
                        ShadowSpread = 10,
                        ShadowColor = Color.FromArgb(100, 0, 0, 0),
                        Radius = 5
                    }
                );
            var addNewPageButtonsArea = NavigationPane.AddDXControl(
                new RectangularPatch("add new page buttons", this.SharedResources, new VisualState(10, 10, 150, 150, 1))
                {
                    Cursor = Cursors.Hand
                }
            );
            var addNewPageButton = addNewPageButtonsArea.AddDXControl(
                new RectangularPatch("add new page", this.SharedResources, new VisualState(0, 0, 150, 150, 1)
                {
                    FaceColor = Color.White,
                    Text = new DXString(this.SharedResources, "+", 60)
                })
                {
                    Cursor = Cursors.Hand
                }
            );
            addNewPageButton.VisualStates.SetupMouseHover(VisualPresets.EnlargeWithBorder);
            addNewPageButton.VisualStates.SetupMouseClick(VisualPresets.EnlargeWithBorder);
            addNewPageButton.OnMouseUp += (s, e) =>
            {
                AddNewPage();
            };

            // Sized to the window and taking no mouse input.
            NoPagesControl = new RectangularPatch("no pages", themedResources,
                        new VisualState
                        {
                            Width = SharedResources.WindowSize.Width,
                            Height = SharedResources.WindowSize.Height,
                            Text = new DXString(themedResources, "no pages", 40, true)
                            {
                                Color = themedResources.GetColor("text")
                            },
                            Opacity = 0.3f,
                            Image = themedResources.GetDXImage("add extension")
                        })
            {
                ImageAllignment = RectangularPatch.ContentAllignment.Center_ImageOnTop,
                ImageToTextPadding = 20,
                Anchor = AnchorStyles.All,
                CanReceiveMouseClick = false,
                CanReceiveMouseMove = false,
                CanReceiveMouseScroll = false
            };
            // Shown from the start, as there are no pages yet.
            parentForm.AddDXControl(NoPagesControl);
        }
        public DXControl NavigationPane { get; private set; }

        public event QuantityEventHandler OnAddQuantityToMenuRequest;
        /// <summary>
        /// Invoked without a null check, so it needs a subscriber before any page is added or
        /// shown.
        /// </summary>
        public event EventHandler OnStateChanged;
        public event EventHandler OnRequestToPauseAutoSaveState;
        public event EventHandler OnRequestToResumeAutoSaveState;

        public int Count => Pages.Count;

        /// <summary>
        /// Builds a page at the collection's bounds and hands it to the other overload, which
        /// registers and shows it. It then forwards the page's events, with a save-state request
        /// also reported as OnStateChanged.
        /// </summary>
        public WidgetHolder AddNewPage(UIExtension uiExtension = null, bool dontAnimate = false)
        {
            PhysLoggerAction.AddNewPage.Register(SharedResources);
            parentForm.RemoveDXControl(NoPagesControl);
            // The name uses the count before adding, so after pages are closed a new page can
            // repeat an earlier name.
            WidgetHolder page = AddNewPage(new WidgetHolder("widget holder " + Pages.Count, SharedResources, this, left, top, width, height, uiExtension), dontAnimate);
            page.OnStateChanged += (s, e) =>
            {
                OnStateChanged.Invoke(s, e);
            };
            page.OnRequestToSaveState += (s, e) =>
            {
                OnStateChanged.Invoke(s, e);
            };
            page.OnRequestToPauseAutoSaveState += (s, e) =>
            {
                OnRequestToPauseAutoSaveState.Invoke(s, e);
            };
            page.OnRequestToResumeAutoSaveState += (s, e) =>
            {
                OnRequestToResumeAutoSaveState.Invoke(s, e);
            };

            // Extension pages get an "ext label" patch 200 by 50 in their bottom-right corner;
            // DropUIExtension later finds it by that name.
            if (uiExtension != null)
            {
                page.AddDXControl(new RectangularPatch("ext label", SharedResources, new VisualState()
                {
                    Left = page.Width - 200,
                    Top = page.Height - 50,
                    Width = 200,
                    Height = 50,
                    Text = new DXString(SharedResources, "PhysUI", 10)
                    {
                        DXFont = SharedResources.GetSharedFont(30, "ARIAL"),
                        Color = new ThemedColor(SharedResources, "shadows")
                    }
                })
                {
                    ImageAllignment = RectangularPatch.ContentAllignment.Center_ImageOnLeft
                });
            }
            OnStateChanged.Invoke(this, new EventArgs());
            return page;
        }

        /// <summary>
        /// Adds an existing page and gives it a preview with a close button. It then makes room in
        /// the pane, either at once and showing the page immediately, or by a 300 ms animation that
        /// shows the page only when the animation ends.
        /// </summary>
        public WidgetHolder AddNewPage(WidgetHolder page, bool dontAnimate = false)
        {
            JalnoNor.SharedResources.EventLogs.LogEvent(JalnoNor.SharedResources.EventLogs.LogType.AppEvent, tag, "Add new Page");
            PhysLoggerAction.AddNewPage.Register(SharedResources);

            parentForm.RemoveDXControl(NoPagesControl);

            Pages.Add(page);
            page.OnStateChanged += (s, e) =>
            {
                OnStateChanged.Invoke(s, e);
            };

            // The add-button area; the new preview takes its current left, and the area then moves
            // right by one slot, so the preview fills the place it left.
            var addNewPageB = NavigationPane.DXControls.First();
            // The fifth argument is 150 over the page height, e.g. 0.25 for a page 600 high.
            var preview = new PreviewControl("prev_" + page.Name, SharedResources, addNewPageB.Left, 10, 150f / page.Height, page)
            {
                Cursor = Cursors.Hand
            };
            preview.OnClick += (s, e) => { GotoPage(page); OnStateChanged.Invoke(this, new EventArgs()); };
            // A 22 by 22 button at x = preview width - 16, y = -6, so it overhangs the preview's
            // top-right corner by 6.
            var closeButton = preview.AddDXControl(new RectangularPatch("remove page_" + page.Name, this.SharedResources, new VisualState(preview.Width - 22 + 6, -6, 22, 22, 1)
            {
                Text = new DXString(SharedResources, "x", 15)
                {
                    Color = Color.White
                },
                FaceColor = Color.FromArgb(224, 91, 46),
                Radius = -1
            })
            {
                Cursor = Cursors.Hand
            });
            closeButton.VisualStates.SetupMouseHover(VisualPresets.EnlargeWithBorder);
            closeButton.VisualStates.SetupMouseClick(VisualPresets.EnlargeWithBorder);
            // Undoes the slot: the add area and every later preview slide one slot left, and the
            // pane shrinks, each over 300 ms. The page is removed at once, without waiting for the
            // animations.
            closeButton.OnClick += (s, e) =>
            {
                VisualState addNewPageTarget = addNewPageB.VisualStates.CurrentVisualState.Clone();
                addNewPageTarget.Left -= preview.Width + 10;
                addNewPageTarget.OnAnimationComplete += (s1, e1) =>
                {
                    // Stores the position the animation ended at through SetLocation, so the
                    // control keeps it.
                    addNewPageB.VisualStates.SetLocation(addNewPageB.CurrentVisualState.Left, addNewPageB.CurrentVisualState.Top, relativeToNormal: false);
                };
                addNewPageB.VisualStates.AnimateInto(addNewPageTarget, VisualState.MixType.EaseInEaseOut, 300);

                // Based on the pane's normal state, not its current one. For a preview 200 wide,
                // the width drops by 210 and the left rises by 105.
                addNewPageTarget = NavigationPane.VisualStates.NormalVisualState.Clone();
                addNewPageTarget.Width -= preview.Width + 10;
                addNewPageTarget.Left += (preview.Width + 10) / 2;
                addNewPageTarget.OnAnimationComplete += (s1, e1) =>
                {
                    NavigationPane.VisualStates.SetLocation(NavigationPane.CurrentVisualState.Left, NavigationPane.CurrentVisualState.Top, relativeToNormal: false);
                    NavigationPane.VisualStates.SetSize(NavigationPane.CurrentVisualState.Width, NavigationPane.CurrentVisualState.Height, relativeToNormal: false);
                };
                // The closed preview's index is read while it is still in the pane, so only the
                // previews after it move.
                for (int i = NavigationPane.DXControls.IndexOf(preview) + 1; i < NavigationPane.DXControls.Count; i++)
                {
                    // Declared inside the loop, so each completion handler updates its own
                    // preview.
                    var prevI = NavigationPane.DXControls[i];
                    var addNewPageTargetI = prevI.VisualStates.CurrentVisualState.Clone();
                    addNewPageTargetI.Left -= (preview.Width + 10);
                    addNewPageTargetI.OnAnimationComplete += (s2, e2) =>
                    {
                        prevI.VisualStates.SetLeft(prevI.CurrentVisualState.Left, false);
                    };
                    prevI.VisualStates.AnimateInto(addNewPageTargetI, VisualState.MixType.EaseInEaseOut, 300);
                }
                NavigationPane.VisualStates.AnimateInto(addNewPageTarget, VisualState.MixType.EaseInEaseOut, 300);

                // The page to show is picked before removal, and only when the closed page was
                // current and others remain. Index 2 of 4 leads to the page at index 1; index 0
                // leads to the page that becomes the new index 0.
                int GotoPageAfterDelete = -1;
                if (CurrentPage == page)
                {
                    if (Pages.Count > 1)
                    {
                        GotoPageAfterDelete = Pages.IndexOf(page) - 1;
                        if (GotoPageAfterDelete < 0)
                            GotoPageAfterDelete = 0;
                    }
                }
                NavigationPane.RemoveDXControl(preview);
                parentForm.RemoveDXControl(page);
                Pages.Remove(page);
                // The last close brings the placeholder back.
                if (Pages.Count == 0)
                    parentForm.AddDXControl(NoPagesControl);

                // The extension is told only after the page has left Pages.
                page.UIExtension?.PageRemoved(page);
                if (GotoPageAfterDelete >= 0)
                    GotoPage(Pages[GotoPageAfterDelete]);
                OnStateChanged.Invoke(this, new EventArgs());
            };

            // Both branches shift the add area right, the pane left and the pane wider by one
            // slot, then add the preview and show the page.
            if (dontAnimate)
            {
                addNewPageB.VisualStates.IncrementLeft(preview.Width + 10);
                NavigationPane.VisualStates.IncrementLeft(-preview.Width - 10);
                NavigationPane.VisualStates.IncrementWidth(preview.Width + 10, true);
                NavigationPane.AddDXControl(preview);
                GotoPage(page);
            }
            else
            {
                VisualState addNewPageTarget = addNewPageB.VisualStates.CurrentVisualState.Clone();
                addNewPageTarget.Left += preview.Width + 10;
                addNewPageTarget.OnAnimationComplete += (s, e) =>
                {
                    addNewPageB.VisualStates.SetLocation(addNewPageB.CurrentVisualState.Left, addNewPageB.CurrentVisualState.Top, relativeToNormal: false);
                };
                addNewPageB.VisualStates.AnimateInto(addNewPageTarget, VisualState.MixType.EaseIn, 300);

                addNewPageTarget = NavigationPane.VisualStates.NormalVisualState.Clone();
                addNewPageTarget.Width += preview.Width + 10;
                addNewPageTarget.Left -= preview.Width + 10;
                addNewPageTarget.OnAnimationComplete += (s, e) =>
                {
                    NavigationPane.VisualStates.SetLocation(NavigationPane.CurrentVisualState.Left, NavigationPane.CurrentVisualState.Top, relativeToNormal: false);
                    NavigationPane.VisualStates.SetSize(NavigationPane.CurrentVisualState.Width, NavigationPane.CurrentVisualState.Height, relativeToNormal: false);
                    // Until this runs, CurrentPage is still the previous page and the new page has
                    // no preview in the pane.
                    NavigationPane.AddDXControl(preview);
                    GotoPage(page);
                    OnStateChanged.Invoke(this, new EventArgs());
                };
                NavigationPane.VisualStates.AnimateInto(addNewPageTarget, VisualState.MixType.EaseInEaseOut, 300);
            }
            // Raised at once, even while the animation above is still running.
            OnStateChanged.Invoke(this, new EventArgs());
            return page;
        }

        /// <summary>
        /// A page not in Pages is added instead, and that path shows it. Showing the page already
        /// current returns at once, with no slide or log action.
        /// </summary>
        public WidgetHolder GotoPage(WidgetHolder page)
        {
            if (!Pages.Contains(page))
            {
                return AddNewPage(page);
            }
            JalnoNor.SharedResources.EventLogs.LogEvent(JalnoNor.SharedResources.EventLogs.LogType.AppEvent, tag, "Goto page: " + Pages.IndexOf(page));
            if (CurrentPage == page)
                return page;
            PhysLoggerAction.GotoPage.Register(SharedResources, Pages.IndexOf(page));
            var cp = CurrentPage;
            // The outgoing page slides fully out over 300 ms: to the left when the new page comes
            // later in Pages, otherwise to the right. It then leaves the form.
            if (cp != null)
            {
                var visualStateCp = cp.VisualStates.CurrentVisualState.Clone();
                if (Pages.IndexOf(page) > Pages.IndexOf(cp))
                    visualStateCp.Left = -visualStateCp.Width - left;
                else
                    visualStateCp.Left = visualStateCp.Width + left;
                // A page shown again before its slide ended stays on the form.
                visualStateCp.OnAnimationComplete += (s, e) =>
                {
                    // A page shown again before its slide ended stays on the form.
                    if (CurrentPage == cp) return;
                    cp.VisualStates.SetLeft(cp.CurrentVisualState.Left, false);
                    parentForm.RemoveDXControl(cp);
                };
                CurrentPage.VisualStates.AnimateInto(visualStateCp, VisualState.MixType.Linear, 300);
            }
            // With no current page, IndexOf(cp) is -1, so any page counts as later and enters from
            // the right, at left + width.
            if (Pages.IndexOf(page) > Pages.IndexOf(cp))
                page.VisualStates.SetLocation(left + width, top, false);
            else
                page.VisualStates.SetLocation(-left - width, top, false);
            page.VisualStates.SetSize(width, height, true);
            // Removed first so the page is not in the form's controls twice.
            if (parentForm.DXControls.Contains(page))
                parentForm.RemoveDXControl(page);
            parentForm.AddDXControl(page);

            var target = page.VisualStates.CurrentVisualState.Clone();
            target.Left = left;
            target.Top = top;
            target.OnAnimationComplete += (s, e) =>
            {
                // A slide cut short by a later GotoPage of this page, which moved its target off
                // left, leaves the page to that later slide.
                if (target.Left != left) return;
                page.VisualStates.SetLeft(page.CurrentVisualState.Left, false);
                page.VisualStates.SetTop(page.CurrentVisualState.Top, false);
            };
            page.VisualStates.AnimateInto(target, VisualState.MixType.Linear, 300);
            CurrentPage = page;
            // After CurrentPage is set: a unit that is slow to take the page must not let the
            // outgoing slide's end see this page as not current and take it off the form.
            if (page.UIExtension != null)
                page.UIExtension.GotoPage(page);

            // Starts at 1 to skip the add-button area. Each preview gets a black border of 2 if it
            // shows the current page, otherwise 0.
            for (int i = 1; i < NavigationPane.DXControls.Count; i++)
            {
                if (NavigationPane.DXControls[i] is PreviewControl)
                {
                    NavigationPane.DXControls[i].VisualStates.SetBorderThickness(((PreviewControl)NavigationPane.DXControls[i]).Target == CurrentPage ? 2 : 0);
                    NavigationPane.DXControls[i].VisualStates.SetBorderColor(Color.Black);
                }
            }
            return page;
        }

        /// <summary>
        /// Places a widget the user picked from the menu on the current page, making room among
        /// its widgets. With no page, or no room on the current one, a new page takes it. The
        /// page that receives the widget is shown.
        /// </summary>
        public void AddWidgetByUser(IPhysLoggerWidget widget)
        {
            WidgetHolder page = CurrentPage;
            if (page == null || !page.MakeSpaceForNewWidget(widget))
                page = AddNewPage(dontAnimate: true);
            page.AddWidget(widget);
            GotoPage(page);
        }

        /// <summary>
        /// Places a widget on the page kept for the given tab name, making that page on first use.
        /// Several widgets can share one tab; room is made among them, and a full tab gets the
        /// widget on a new page of the same name. A new page is shown as every added page is; an
        /// existing one is shown only with gotoTab.
        /// </summary>
        public void AddWidgetTab(string tabName, IPhysLoggerWidget widget, bool gotoTab = true)
        {
            string pageName = "widget tab " + tabName;
            // FindLast picks the newest page with this name, so after a tab fills, later widgets
            // go to its overflow page first.
            WidgetHolder page = Pages.FindLast(p => p.Name == pageName);
            if (page == null || !page.MakeSpaceForNewWidget(widget))
            {
                page = AddNewPage(dontAnimate: true);
                // Renamed after creation, so the default "widget holder N" name is replaced.
                page.Name = pageName;
            }
            page.AddWidget(widget);
            if (gotoTab)
                GotoPage(page);
        }

        internal void FeedData(uint dataID)
        {
            // Each page receives the same dataID, in list order.
            for (int i = 0; i < Pages.Count; i++)
                Pages[i].FeedData(dataID);
        }

        internal void NotifyTimeStopped()
        {
            foreach (var p in Pages)
                p.NotifyTimeStopped();
        }

        /// <summary>
        /// Adds a "layout" node to ds. It holds the window size, an "uiextension" node and a
        /// "pages" node. The "uiextension" node has q index -1 when there is no extension. The
        /// "pages" node holds the active page index and one node per page, tagged "page" and
        /// flagged for an extension.
        /// </summary>
        internal void SaveLayoutData(DataSaver ds)
        {
            var sw = Stopwatch.StartNew();
            DataSaver layout = new DataSaver("layout");
            layout.Args["screen width"] = SharedResources.WindowSize.Width.ToString();
            layout.Args["screen height"] = SharedResources.WindowSize.Height.ToString();
            DataSaver uiext = new DataSaver("uiextension");
            if (DefaultUIExtension != null)
                DefaultUIExtension.SaveObject(uiext);
            else
                uiext.Args["q index"] = "-1";

            DataSaver pages = new DataSaver("pages");
            layout.Nodes.Add(uiext);
            layout.Nodes.Add(pages);
            // When there is no current page this stores -1, and reading it back goes to no page.
            pages.Args["active page"] = Pages.IndexOf(CurrentPage).ToString();
            foreach (var p in Pages)
            {
                DataSaver dataSaver = p.Serialize();
                dataSaver.TagHead = "page";
                dataSaver.Args["has ui extension"] = (p.UIExtension != null).ToString();
                pages.Nodes.Add(dataSaver);
            }
            ds.Nodes.Add(layout);
            var t = sw.ElapsedMilliseconds;
        }

        /// <summary>
        /// Appends the template's pages after the existing ones instead of replacing them. Each
        /// page is scaled by the current window size over the saved one; e.g. saved width 1000 and
        /// current width 1500 give 1.5.
        /// </summary>
        internal void ApplyUserTemplate(DataSaver ds, PhysLoggerHW hw)
        {
            DataSaver pages = ds.FindNode("pages");
            float savedWindowWidth = float.Parse(ds.FindNode("layout").Args["screen width"]);
            float savedWindowHeight = float.Parse(ds.FindNode("layout").Args["screen height"]);
            float ratioToExpectedWindowWidth = SharedResources.WindowSize.Width / savedWindowWidth;
            float ratioToExpectedWindowHeight = SharedResources.WindowSize.Height / savedWindowHeight;

            // Index of the first template page, so the saved active index maps into it; with 3
            // existing pages and saved active 1, Pages[4] is shown.
            int firstAdded = Pages.Count;
            foreach (DataSaver dsPage in pages.Nodes)
            {
                // With no DefaultUIExtension, a page flagged for an extension is built as a plain
                // page and is not added to any extension's Pages.
                WidgetHolder page = AddNewPage(bool.Parse(dsPage.Args["has ui extension"]) ? DefaultUIExtension : null, true);
                if (page.UIExtension != null) DefaultUIExtension.Pages.Add(page);
                page.ResumeState(dsPage, hw, ratioToExpectedWindowWidth, ratioToExpectedWindowHeight);
            }
            if (pages.Args.ContainsKey("active page") && int.Parse(pages.Args["active page"]) >= 0)
                this.GotoPage(Pages[firstAdded + int.Parse(pages.Args["active page"])]);
            OnStateChanged.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// The saved height is overwritten with the current one before pages are rebuilt, and the
        /// pages are resumed at a scale of 1:1. The saved active page is shown.
        /// </summary>
        internal void ResumeState(DataSaver ls, PhysLoggerHW hw)
        {
            ls.Args["screen height"] = SharedResources.WindowSize.Height.ToString();
            var uiext = ls.FindNode("uiextension");
            // The extension is rebuilt only when a quantity index was saved; that index selects
            // from hw.quantities.Qs.
            if (uiext.Args["q index"] != "-1")
                DefaultUIExtension = UIExtension.ResumeObject(hw.quantities.Qs[int.Parse(uiext.Args["q index"])], this, uiext);

            DataSaver pages = ls.FindNode("pages");
            // Only the list is cleared here; previews and pages already on the form are left as
            // they are.
            this.Pages.Clear();
            foreach (DataSaver dsPage in pages.Nodes)
            {
                WidgetHolder page = AddNewPage(bool.Parse(dsPage.Args["has ui extension"]) ? DefaultUIExtension : null, true);
                if (bool.Parse(dsPage.Args["has ui extension"]) && DefaultUIExtension != null)
                {
                    page.UIExtension = DefaultUIExtension;
                    DefaultUIExtension.Pages.Add(page);
                }
                page.ResumeState(dsPage, hw, 1, 1);
            }
            // The saved index is used directly because Pages was cleared above.
            if (pages.Args.ContainsKey("active page") && int.Parse(pages.Args["active page"]) >= 0)
                this.GotoPage(Pages[int.Parse(pages.Args["active page"])]);
            // Collects the non-null widgets of all extension pages twice. The first list is
            // ordered by shared stack save ID with null inserted at index 0; the second, ordered
            // by output quantities save ID, gets no null. Both are passed to the extension.
            if (uiext.Args["q index"] != "-1")
            {
                //push widgets in tables
                List<IPhysLoggerWidget> widgets = new List<IPhysLoggerWidget>();
                foreach (var p in Pages)
                    if (p.UIExtension != null)
                        widgets.AddRange(p.Widgets.FindAll(iw => iw != null).Select(w => w));
                widgets = widgets.OrderBy(wid => wid.GetSharedUIQStackSaveID()).ToList();
                widgets.Insert(0, null);

                List<IPhysLoggerWidget> outs = new List<IPhysLoggerWidget>();
                foreach (var p in Pages)
                    if (p.UIExtension != null)
                        outs.AddRange(p.Widgets.FindAll(iw => iw != null).Select(w => w));
                outs = outs.OrderBy(wid => wid.GetOutputQuantitiesSaveID()).ToList();
                DefaultUIExtension.RebuildSharedStackTables(uiext, widgets, outs);
            }
        }
        public UIExtension DefaultUIExtension { get; private set; }

        /// <summary>
        /// Sets the default extension and splits the add button. Its height becomes half less 4,
        /// e.g. 150 becomes 71, and a "+ ex" button 71 high is placed inside it at y 79, filling
        /// the lower part. Clicking it adds an extension page and reports it to the extension.
        /// </summary>
        internal void AddExtensionAdditionButton(UIExtension uIExtension)
        {
            this.DefaultUIExtension = uIExtension;
            var nbAddPageB = this.NavigationPane.DXControls.First().DXControls.First();
            nbAddPageB.VisualStates.SetHeight(nbAddPageB.Height / 2 - 4, true);
            var addNewAddPageButton = nbAddPageB.AddDXControl(
                new RectangularPatch("add new ext page", this.SharedResources, new VisualState(0, 79, 150, 71, 1)
                {
                    FaceColor = Color.White,
                    Text = new DXString(this.SharedResources, "+ ex", 60)
                })
                {
                    Cursor = Cursors.Hand
                }
            );
            addNewAddPageButton.VisualStates.SetupMouseHover(VisualPresets.EnlargeWithBorder);
            addNewAddPageButton.VisualStates.SetupMouseClick(VisualPresets.EnlargeWithBorder);
            addNewAddPageButton.OnMouseUp += (s, e) =>
            {
                uIExtension.PageAdded(AddNewPage(uIExtension));
            };
        }

        /// <summary>
        /// Undoes AddExtensionAdditionButton once the extension's unit has left the logger: its
        /// pages and their widgets are left plain, as a Resume without the extension leaves them.
        /// </summary>
        internal void DropUIExtension()
        {
            foreach (var page in Pages.FindAll(p => p.UIExtension == DefaultUIExtension))
            {
                page.UIExtension = null;
                page.Widgets.FindAll(w => w != null).ForEach(w => w.UIExtension = null);
                // The label is found by the name given in AddNewPage.
                page.RemoveDXControl(page.DXControls.Find(c => c.Name == "ext label"));
            }
            var nbAddPageB = this.NavigationPane.DXControls.First().DXControls.First();
            nbAddPageB.RemoveDXControl(nbAddPageB.DXControls.Find(c => c.Name == "add new ext page"));
            // Restores the full add-button height that AddExtensionAdditionButton halved.
            nbAddPageB.VisualStates.SetHeight(150, true);
            DefaultUIExtension = null;
        }

        public void ClearAll()
        {
            // Copied to a list first because the loop removes previews from the collection it
            // reads. Each removal narrows the pane by a slot and moves it right by half a slot, as
            // closing a preview does.
            var all = this.NavigationPane.DXControls.OfType<PreviewControl>().ToList();
            foreach (var p in all)
            {
                this.NavigationPane.VisualStates.IncrementWidth(-(p.Width + 10), true);
                this.NavigationPane.VisualStates.IncrementLeft((p.Width + 10) / 2);
                this.NavigationPane.RemoveDXControl(p);
            }
            var nbAddPage = NavigationPane.DXControls.First();
            nbAddPage.VisualStates.SetLeft(5, true);
            // Pages, the current page and the previews are dropped without PageRemoved calls or
            // OnStateChanged, and the placeholder is shown again.
            this.Pages.Clear();
            this.parentForm.RemoveDXControl(this.CurrentPage);
            this.CurrentPage = null;
            this.parentForm.AddDXControl(this.NoPagesControl);
        }
    }

    public class QuantityEventArgs : EventArgs
    {
        public LoggerTerminalQuantity Quantity { get; set; }
    }
}
