/*
 * Lays out the widgets of one page on a 24-pixel grid, keeps them from overlapping, and saves and
 * restores them. Widgets enter through AddWidget or AddNonUIWidget, which put them both in the
 * Widgets list and among the page's child controls and hide the empty-page placeholder; AddWidget
 * also forwards their state changes through OnStateChanged. MakeSpaceForNewWidget finds a free
 * grid rectangle for a widget or, failing that, animates one or two existing widgets to new places
 * and sizes to make room. An edit toggle attaches resizers whose check handlers refuse moves that
 * leave the page or overlap another widget, raising the pause request when editing starts and the
 * resume and save requests when it ends. Serialize and ResumeState write and rebuild the widget
 * list as a DataSaver tree, recreating each widget from its stored type name.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using JalnoNor.Wizard;
using JalnoNor.Widgets;
using static JalnoNor.Shared;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using System.Diagnostics;
using System.Text;
using JalnoNor.PhysLoggerMath;

namespace JalnoNor.Controls
{
    /// <summary>
    /// A RectangularPatch whose children are the widgets, the edit button and the placeholder;
    /// Widgets lists only the widgets, so every loop over Widgets leaves the button and placeholder
    /// alone.
    /// </summary>
    public class WidgetHolder : RectangularPatch
    {
        //ALL RUNTIMECHANGED MEMBERS MUST BE SESSION SAVE/LOAD TO EACH ITEM IN "Widgets"
        private static string tag = "WidgetHolder";
        /// <summary>
        /// Kept in the order widgets were added or restored; that index is what IndexOf returns and
        /// what RemoveWidget reports to UIExtension. The setter is private, so other code changes
        /// the list only through the methods below.
        /// </summary>
        public List<IPhysLoggerWidget> Widgets { get; private set; } = new List<IPhysLoggerWidget>();
        /// <summary>
        /// Placeholder shown while the page has no widgets; added in the constructor, removed by
        /// both Add methods, and re-added by DeleteWidget when the last widget goes.
        /// </summary>
        public RectangularPatch NoWidgetsControl;
        private bool editingEnabled = false; // when enabled widgets are resizeable, otherwise this widget sees its children as a static control
        private List<DXControl> editors = new List<DXControl>();
        private List<DXControl> boundaries = new List<DXControl>();
        /// <summary>
        /// Optional; every call to it in this class uses ?., so a null value just skips those
        /// notifications.
        /// </summary>
        public UIExtension UIExtension = null;
        /// <summary>
        /// Snaps the window width down to whole grid cells, then adds one cell less a quarter cell;
        /// if the width is the integer 1000, 1000 / 24 * 24 = 984 and 984 - 6 + 24 = 1002.
        /// MakeSpaceForNewWidget applies the same snap to new widget sizes.
        /// </summary>
        public static float MaximumWidgetWidth(SharedResources sharedResources) => sharedResources.WindowSize.Width / GridSize * GridSize - GridSize / 4 + GridSize;
        /// <summary>
        /// Same snap applied to the window height.
        /// </summary>
        public static float MaximumWidgetHeight(SharedResources sharedResources) => sharedResources.WindowSize.Height / GridSize * GridSize - GridSize / 4 + GridSize;
        /// <summary>
        /// Grid cell in pixels; every placement step, snapped size and debug grid line uses it, and
        /// GridSize / 4 is 6 in integer arithmetic.
        /// </summary>
        public static int GridSize { get; } = 24;

        /// <summary>
        /// The page collection this holder belongs to; this holder's index in its Pages is logged
        /// when a user deletes a widget.
        /// </summary>
        public WidgetPagesCollection Container { get; }
        /// <summary>
        /// Raised after each resizer move or resize, each deletion through DeleteWidget, each
        /// AddWidget, and each forwarded widget state change.
        /// </summary>
        public event EventHandler OnStateChanged;
        /// <summary>
        /// Raised when layout editing starts; the resume and save requests follow when editing
        /// ends.
        /// </summary>
        public event EventHandler OnRequestToPauseAutoSaveState;
        public event EventHandler OnRequestToResumeAutoSaveState;
        /// <summary>
        /// Raised when editing ends and when each placement animation in MakeSpaceForNewWidget
        /// completes; the non-animated placement path does not raise it.
        /// </summary>
        public event EventHandler OnRequestToSaveState;
        /// <summary>
        /// Stores the extension and container, then builds the edit toggle, a page click handler
        /// that ends editing, and the placeholder; the handlers read UIExtension, Container and
        /// Widgets at event time, not at construction.
        /// </summary>
        public WidgetHolder(string name, SharedResources themedResources, WidgetPagesCollection container, float left, float top, float width, float height, UIExtension uiExtension = null) : base(name, themedResources, new VisualState(left, top, width, height, 1))
        {
            UIExtension = uiExtension;
            Container = container;

            // Edit toggle placed 4 pixels from the left and 30 pixels above the bottom edge, 150
            // by 30, with ZOrder 100 and white label text.
            FoldableButton editB = new FoldableButton("edit toggle button", SharedResources, new PointF(4, Height - 30), new SizeF(150, 30), 10, Color.DarkBlue, new DXString(SharedResources, "Edit Layout", 18, false) { Color = Color.White }, FoldableButton.FoldingStyle.FoldToLeft) { ZOrder = 100 };
            // The same button both starts and ends editing; editingEnabled decides which branch
            // runs.
            editB.OnClick += (s, e) =>
            {
                if (!editingEnabled)
                {
                    // Set before the resizers are attached, so a click on the page during editing
                    // finds it true and ends editing.
                    editingEnabled = true;
                    OnRequestToPauseAutoSaveState?.Invoke(this, EventArgs.Empty);
                    // The label is changed in all three visual states so that hovering or pressing
                    // the button still shows the current text.
                    editB.VisualStates.CurrentVisualState.Text.Text = "Done editing";
                    editB.VisualStates.MouseDownState.Text.Text = "Done editing";
                    editB.VisualStates.MouseHoverState.Text.Text = "Done editing";
                    // Resizers go only to the widgets present now; a widget added while editing
                    // gets none until editing is turned off and on again.
                    foreach (IPhysLoggerWidget widget in Widgets) if (widget is IPhysLoggerWidget w)
                        {
                            DXControl wDX = w.AsDXControl();
                            // The resizer covers the widget's whole own rectangle and targets all
                            // edges; every handler below closes over this widget and its control
                            // wDX.
                            ResizerContainer re = wDX.AttachResizer(new RectangleF(0, 0, wDX.Width, wDX.Height), DXDimensionResizer.ResizeTarget.All, 50);
                            // Position handlers log WidgetPostionChanged and size handlers
                            // WidgetSizeChanged, each with the changed value in its own slot and 0
                            // in the other; a left move logs the new Left with 0 for Top.
                            re.OnUserLeftIncremented += (s, e) => { UIExtension?.WidgetLeftChanged(widget, this); OnStateChanged.Invoke(this, new EventArgs()); PhysLoggerAction.WidgetPostionChanged.Register(themedResources, widget.AsDXControl().ObjectID, widget.AsDXControl().Left, 0); };
                            // Top move: the widget is told to redo its layout, the extension is
                            // informed, OnStateChanged is raised, and the new Top is logged with 0
                            // as Left.
                            re.OnUserTopIncremented += (s, e) => { widget.NotifyUserResized(); UIExtension?.WidgetTopChanged(widget, this); OnStateChanged.Invoke(this, new EventArgs()); PhysLoggerAction.WidgetPostionChanged.Register(themedResources, widget.AsDXControl().ObjectID, 0, widget.AsDXControl().Top); };
                            re.OnUserWidthIncremented += (s, e) => { widget.NotifyUserResized(); UIExtension?.WidgetWidthChanged(widget, this);  OnStateChanged.Invoke(this, new EventArgs()); PhysLoggerAction.WidgetSizeChanged.Register(themedResources, widget.AsDXControl().ObjectID, widget.AsDXControl().Width, 0); };
                            re.OnUserHeightIncremented += (s, e) => { widget.NotifyUserResized(); UIExtension?.WidgetHeightChanged(widget, this); OnStateChanged.Invoke(this, new EventArgs()); PhysLoggerAction.WidgetSizeChanged.Register(themedResources, widget.AsDXControl().ObjectID, 0, widget.AsDXControl().Height); };
                            // Removal through the resizer goes via DeleteWidget, which also raises
                            // OnStateChanged and restores the placeholder if the page empties; the
                            // logged action carries this page's index in Container.Pages and the
                            // widget's ObjectID.
                            re.OnUserDeleted += (s, e) =>
                            {
                                int i = Widgets.IndexOf(widget);
                                DeleteWidget(widget);
                                PhysLoggerAction.OnUserDeletedWidget.Register(themedResources, Container.Pages.IndexOf(this), widget.AsDXControl().ObjectID);
                            };
                            // Check for a horizontal move by DV pixels: refused if the moved
                            // widget would cross either page edge or overlap any other widget.
                            // Example on a page 400 wide: a widget at Left 100, width 200, asked
                            // to move by DV = 120, gets Right 300 + 120 = 420 > 400, so Answer
                            // becomes false. These handlers only ever set Answer to false, never
                            // back to true.
                            re.CheckLeftIncrementRequest += (s, e) =>
                            {
                                if (wDX.Right + e.DV > Width || wDX.Left + e.DV < 0) e.Answer = false;
                                // The candidate rectangle is the current one shifted by DV;
                                // RectangleF.IntersectsWith uses strict comparisons, so widgets
                                // whose edges only touch are not counted as overlapping.
                                RectangleF rect = new RectangleF(wDX.Left + e.DV, wDX.Top, wDX.Width, wDX.Height);
                                foreach (DXControl d_ in Widgets.Select(w_ => w_.AsDXControl()))
                                {
                                    if (widget == d_) continue;
                                    RectangleF d_rect = new RectangleF(d_.Left, d_.Top, d_.Width, d_.Height);
                                    if (rect.IntersectsWith(d_rect)) e.Answer = false;
                                }
                            };
                            // Same check for a vertical move, against the top and bottom page
                            // edges.
                            re.CheckTopIncrementRequest += (s, e) =>
                            {
                                if (wDX.Bottom + e.DV > Height || wDX.Top + e.DV < 0) e.Answer = false;
                                RectangleF rect = new RectangleF(wDX.Left, wDX.Top + e.DV, wDX.Width, wDX.Height);
                                foreach (DXControl d_ in Widgets.Select(w_ => w_.AsDXControl()))
                                {
                                    if (widget == d_) continue;
                                    RectangleF d_rect = new RectangleF(d_.Left, d_.Top, d_.Width, d_.Height);
                                    if (rect.IntersectsWith(d_rect)) e.Answer = false;
                                }
                            };
                            // Width change by DV: refused if the right edge would leave the page,
                            // the width would drop to zero or below, or the widened rectangle
                            // would overlap another widget. The widget's own IsWidthValid is asked
                            // only while the answer is still yes, so that call is skipped once the
                            // change is refused.
                            re.CheckWidthIncrementRequest += (s, e) =>
                            {
                                if (wDX.Right + e.DV > Width || wDX.Width + e.DV <= 0) e.Answer = false;
                                RectangleF rect = new RectangleF(wDX.Left, wDX.Top, wDX.Width + e.DV, wDX.Height);
                                foreach (DXControl d_ in Widgets.Select(w_ => w_.AsDXControl()))
                                {
                                    if (d_ == widget) continue;
                                    RectangleF d_rect = new RectangleF(d_.Left, d_.Top, d_.Width, d_.Height);
                                    if (rect.IntersectsWith(d_rect)) e.Answer = false;
                                }
                                if (e.Answer)
                                    if (!widget.IsWidthValid(wDX.Width + e.DV)) e.Answer = false;
                            };
                            // Height counterpart of the width check, using the bottom edge and
                            // IsHeightValid.
                            re.CheckHeightIncrementRequest += (s, e) =>
                            {
                                if (wDX.Bottom + e.DV > Height || wDX.Height + e.DV <= 0) e.Answer = false;
                                RectangleF rect = new RectangleF(wDX.Left, wDX.Top, wDX.Width, wDX.Height + e.DV);
                                foreach (DXControl d_ in Widgets.Select(w_ => w_.AsDXControl()))
                                {
                                    if (d_ == widget) continue;
                                    RectangleF d_rect = new RectangleF(d_.Left, d_.Top, d_.Width, d_.Height);
                                    if (rect.IntersectsWith(d_rect)) e.Answer = false;
                                }
                                if (e.Answer)
                                    if (!widget.IsHeightValid(wDX.Height + e.DV)) e.Answer = false;
                            };
                        }
                }
                else
                {
                    // Ending edit: resizers are detached first, then autosave resumes, then one
                    // save is requested so the finished layout is written.
                    DisableEditing(editB);
                    OnRequestToResumeAutoSaveState?.Invoke(this, EventArgs.Empty);
                    OnRequestToSaveState?.Invoke(this, EventArgs.Empty);
                }
            };
            AddDXControl(editB);

            // A click on the page itself also ends editing, with the same three steps in the same
            // order as the button.
            OnClick += (s, e) =>
            {
                if (editingEnabled)
                {
                    DisableEditing(editB);
                    OnRequestToResumeAutoSaveState?.Invoke(this, EventArgs.Empty);
                    OnRequestToSaveState?.Invoke(this, EventArgs.Empty);
                }
            };

            // Placeholder sized to the page at construction and anchored on all sides so it
            // follows later resizes; it is half transparent and shows its image above the themed
            // text.
            NoWidgetsControl = new RectangularPatch("no widgets", themedResources, new VisualState() { Width = this.Width, Height = this.Height, Text = new DXString(themedResources, "no widgets", 40, true) { Color = themedResources.GetColor("text") }, Opacity = 0.5f, Image = themedResources.GetDXImage("add extension") });
            NoWidgetsControl.ImageAllignment = RectangularPatch.ContentAllignment.Center_ImageOnTop;
            NoWidgetsControl.ImageToTextPadding = 20;
            NoWidgetsControl.Anchor = AnchorStyles.All;
            NoWidgetsControl.CanReceiveMouseClick = false;
            NoWidgetsControl.CanReceiveMouseMove = false;
            NoWidgetsControl.CanReceiveMouseScroll = false;
            AddDXControl(NoWidgetsControl);
        }
        /// <summary>
        /// Position of the widget in Widgets, or -1 when it is not on this page.
        /// </summary>
        internal int IndexOf(IPhysLoggerWidget widget) => Widgets.IndexOf(widget);
        /// <summary>
        /// Resets editingEnabled and the button label in all three states and detaches every
        /// widget's resizer; both callers raise the resume and save requests after it.
        /// </summary>
        private void DisableEditing(DXControl editB)
        {
            editingEnabled = false;
            editB.VisualStates.CurrentVisualState.Text.Text = "Edit Layout";
            editB.VisualStates.MouseDownState.Text.Text = "Edit Layout";
            editB.VisualStates.MouseHoverState.Text.Text = "Edit Layout";
            foreach (IPhysLoggerWidget widget in Widgets)
            {
                DXControl wDX = widget.AsDXControl();
                wDX.DettachResizer();
            }
        }

        /// <summary>
        /// Ranks a layout attempt by overlap count first and movement second.
        /// </summary>
        public struct Score
        {
            public override string ToString()
            {
                return $"Int: {intersections}, Moves: {movement}";
            }
            public int intersections; // intersections first priority
            public int movement; // minimum movement + size change
            /// <summary>
            /// Zero intersections beats any positive count; otherwise fewer intersections win, and
            /// equal counts fall back to smaller movement. Example: {0, 50} against {2, 10} is
            /// better, since having no overlaps outweighs more movement; {2, 10} against {2, 30} is
            /// better by movement; two equal scores are never better than each other.
            /// </summary>
            public bool isBetterThan(Score score)
            {
                if (intersections > 0)
                    if (intersections == score.intersections) return movement < score.movement;
                    else return intersections < score.intersections;
                else
                    if (score.intersections > 0) return true;
                else return movement < score.movement;
            }
        }
        /// <summary>
        /// With debug shown, draws grid lines every GridSize pixels over the page after the normal
        /// paint; vertical lines include x = Width when Width is a multiple of 24, horizontal lines
        /// stop before Height.
        /// </summary>
        public override void AfterPaint(HybridGraphics hyg, StringBuilder debugS)
        {
            base.AfterPaint(hyg, debugS);
            if (ParentForm.ShowDebug)
            {
                for (int x = 0; x <= Width; x += GridSize) hyg.DrawLine(Pens.Gray, x, 0, x, Height);
                for (int y = 0; y < Height; y += GridSize) hyg.DrawLine(Pens.Gray, 0, y, Width, y);
            }
        }
        /// <summary>
        /// A target rectangle for one widget in integer page coordinates, chosen by the search in
        /// MakeSpaceForNewWidget and then animated to.
        /// </summary>
        struct ReplaceProposal
        {
            public IPhysLoggerWidget Widget;
            public Rectangle Position;
        }
        struct wRect
        {
            public IPhysLoggerWidget W;
            public Rectangle Rect;
            public Score E;
        }


        /// <summary>
        /// Tries three strategies in turn and returns true on the first that works: a free grid
        /// rectangle for newW among the current widgets; with exactly one widget, a move or shrink
        /// of that widget; with several, a move or shrink of two widgets together. newW is only
        /// positioned here and is never added to Widgets. With an empty page and no size that fits,
        /// it returns true without positioning newW.
        /// </summary>
        internal bool MakeSpaceForNewWidget(IPhysLoggerWidget newW, bool animate = true)
        {
            // Null is rejected at once because every step reads newW's control.
            if (newW == null) throw new ArgumentNullException(nameof(newW));
            float newWHeight = 0;
            float newWLeft = 0;
            float newWWidth = 0;
            float newWTop = 0;
            // Counts checked candidates across all phases; only the one-widget phase reads it,
            // stopping once it passes 10,000,000.
            int c = 0;

            // Snaps the current size to whole grid cells and adds one cell less a quarter, so the
            // size ends 6 pixels short of a grid line: a height of 100 gives 100 / 24 * 24 = 96,
            // then 96 - 6 + 24 = 114, and a widget placed on grid row 0 then stops 6 pixels before
            // the row at 120.
            newWHeight = (int)newW.AsDXControl().Height / GridSize * GridSize - GridSize / 4 + GridSize;
            newWWidth = (int)newW.AsDXControl().Width / GridSize * GridSize - GridSize / 4 + GridSize;
            newWLeft = 0;
            newWTop = 0;
            {
                // Stops at the first width the widget accepts, trying snapped + adj cells before
                // snapped - adj cells at each distance: if 114 is refused and 138 is accepted, adj
                // = 1 yields 138.
                int adj = 0;
                while (true)
                {
                    if (newW.IsWidthValid(newWWidth + adj * GridSize)) { newWWidth += adj * GridSize; break; }
                    if (newW.IsWidthValid(newWWidth - adj * GridSize)) { newWWidth -= adj * GridSize; break; }
                    adj++;
                }
                // Same kind of search for the height, restarting at distance zero.
                adj = 0;
                while (true)
                {
                    if (newW.IsHeightValid(newWHeight + adj * GridSize)) { newWHeight += adj * GridSize; break; }
                    if (newW.IsHeightValid(newW.AsDXControl().Height - adj * GridSize)) { newWHeight -= adj * GridSize; break; }
                    adj++;
                }
            }

            // find empty space and place widget there
            for (int nH = (int)newWHeight; nH >= GridSize; nH -= GridSize)
            {
                // Sizes the widget refuses are skipped rather than adjusted; the outer loop
                // shrinks the height one cell per step from the snapped value and the inner loop
                // shrinks the width, so the largest accepted size is tried first.
                if (!newW.IsHeightValid(nH)) { c++; continue; }
                for (int nW = (int)newWWidth; nW >= GridSize; nW -= GridSize)
                {
                    if (!newW.IsWidthValid(nW)) { c++; continue; }
                    int maxHeight = (int)Height / GridSize * GridSize;
                    // Positions run over grid rows, then over grid columns within each row, from
                    // the top-left; rectangles that would pass the bottom or right edge are
                    // skipped, so the first free rectangle found is the highest, then leftmost,
                    // slot for this size.
                    for (int dY = 0; dY <= maxHeight; dY += (int)GridSize)
                    {
                        if (dY + nH > Height) { c++; continue; }
                        int maxWidth = (int)Width / GridSize * GridSize;
                        for (int dX = 0; dX <= maxWidth; dX += (int)GridSize)
                        {
                            if (dX + nW > Width) { c++; continue; }
                            RectangleF myR = new RectangleF(dX, dY, nW, nH);
                            bool passed = true;
                            // Every widget is compared at its current rectangle, with no early
                            // exit; a single overlap fails the slot.
                            for (int i = 0; i < Widgets.Count; i++)
                            {
                                IPhysLoggerWidget dw = Widgets[i];
                                int otherW_l = (int)dw.AsDXControl().Left;
                                int otherW_t = (int)dw.AsDXControl().Top;
                                int otherW_h = (int)dw.AsDXControl().Height;
                                int otherW_w = (int)dw.AsDXControl().Width;
                                c++;
                                if (myR.IntersectsWith(new RectangleF(otherW_l, otherW_t, otherW_w, otherW_h))) passed = false;
                            }
                            if (passed)
                            {
                                // Animated placement: the widget collapses to a zero-size point at
                                // the slot's centre and grows to the slot over 300 ms, redoing its
                                // layout at each step and, at the end, informing the extension,
                                // redoing its layout once more and requesting a save. A 114 by 114
                                // slot at (24, 48) starts from (81, 105).
                                if (animate)
                                {
                                    newW.AsDXControl().VisualStates.SetLeft(dX + nW / 2, true);
                                    newW.AsDXControl().VisualStates.SetTop(dY + nH / 2, true);
                                    newW.AsDXControl().VisualStates.SetWidth(0, true);
                                    newW.AsDXControl().VisualStates.SetHeight(0, true);
                                    // The target is a clone of the current visual state, so only
                                    // the four geometry values change.
                                    VisualState vs = newW.AsDXControl().CurrentVisualState.Clone();
                                    vs.Left = dX;
                                    vs.Top = dY;
                                    vs.Width = nW;
                                    vs.Height = nH;
                                    vs.OnAnimationStep += (s, e) => newW.NotifyUserResized();
                                    vs.OnAnimationComplete += (s, e) => { UIExtension?.NotifyDimensionsChanged(newW, this); newW.NotifyUserResized(); OnRequestToSaveState?.Invoke(this, EventArgs.Empty); };
                                    newW.AsDXControl().VisualStates.AnimateInto(vs, VisualState.MixType.EaseInEaseOut, 300);
                                }
                                else
                                {
                                    // Immediate placement: geometry is set directly and the widget
                                    // and extension are notified at once, with no save request.
                                    newW.AsDXControl().VisualStates.SetLeft(dX, true);
                                    newW.AsDXControl().VisualStates.SetTop(dY, true);
                                    newW.AsDXControl().VisualStates.SetWidth(nW, true);
                                    newW.AsDXControl().VisualStates.SetHeight(nH, true);
                                    newW.NotifyUserResized();
                                    UIExtension?.NotifyDimensionsChanged(newW, this);
                                }
                                return true;
                            }
                        }
                    }
                }
            }

            // Reached only when no free slot fits. With an empty page there is nothing to move,
            // and true is returned with newW left where it was.
            if (Widgets.Count == 0) return true;
            else if (Widgets.Count == 1)
            {
                // One-widget phase: the best pair of rectangles found so far, for newW and the
                // existing widget; minW holds the score of that pair.
                ReplaceProposal bestProposal = new ReplaceProposal();
                ReplaceProposal otherProposal = new ReplaceProposal();
                int minW = int.MaxValue;
                bool found = false;

                IPhysLoggerWidget other = Widgets[0];
                // The existing widget tries every size it accepts from its current one downward by
                // whole cells; the 10,000,000 candidate cap ends each loop level once it is
                // passed.
                for (int otherH = (int)other.AsDXControl().Height; otherH >= GridSize; otherH -= GridSize)
                {
                    if (c > 10_000_000) break;
                    if (!other.IsHeightValid(otherH)) { c++; continue; }
                    for (int otherW = (int)other.AsDXControl().Width; otherW >= GridSize; otherW -= GridSize)
                    {
                        if (c > 10_000_000) break;
                        if (!other.IsWidthValid(otherW)) { c++; continue; }

                        // Candidate lefts are the current Left shifted by whole cells either way,
                        // as long as the candidate width stays inside the page; Distinct drops the
                        // duplicate from i = 0. Example: Left 48, width 96, page 240: right shifts
                        // give 48, 72, 96, 120, 144 (since 144 + 96 = 240) and left shifts give
                        // 48, 24, 0.
                        List<int> otherPossibleX = new();
                        for (int i = 0; i < Width / GridSize; i++)
                        {
                            if (other.AsDXControl().Left + otherW + i * GridSize <= Width) otherPossibleX.Add((int)other.AsDXControl().Left + i * GridSize);
                            if (other.AsDXControl().Left - i * GridSize >= 0) otherPossibleX.Add((int)other.AsDXControl().Left - i * GridSize);
                        }
                        otherPossibleX = otherPossibleX.Distinct().ToList();
                        // Same construction for candidate tops, against the page height.
                        List<int> otherPossibleY = new();
                        for (int i = 0; i < Height / GridSize; i++)
                        {
                            if (other.AsDXControl().Top + otherH + i * GridSize <= Height) otherPossibleY.Add((int)other.AsDXControl().Top + i * GridSize);
                            if (other.AsDXControl().Top - i * GridSize >= 0) otherPossibleY.Add((int)other.AsDXControl().Top - i * GridSize);
                        }
                        otherPossibleY = otherPossibleY.Distinct().ToList();

                        // we swap them but also allow both to be placed to empty places
                        foreach (int finalOtherX in otherPossibleX)
                        {
                            foreach (int finalOtherY in otherPossibleY)
                            {
                                // For each placement of the existing widget, newW tries heights
                                // from its snapped value downward but widths from 42 upward (one
                                // cell plus 24 - 6), each over every grid slot.
                                for (int newH = (int)newWHeight; newH >= GridSize; newH -= GridSize)
                                {
                                    if (c > 10_000_000) break;
                                    if (!newW.IsHeightValid(newH)) { c++; continue; }
                                    for (int newW_ = GridSize + (GridSize - GridSize / 4); newW_ <= Width; newW_ += GridSize)
                                    {
                                        if (c > 10_000_000) break;
                                        if (!newW.IsWidthValid(newW_)) { c++; continue; }
                                        int maxHeight = (int)Height / GridSize * GridSize;
                                        for (int dY = 0; dY <= maxHeight; dY += (int)GridSize)
                                        {
                                            if (c > 10_000_000) break;
                                            if (dY + newH > Height) { c++; continue; }
                                            int maxWidth = (int)Width / GridSize * GridSize;
                                            for (int dX = 0; dX <= maxWidth; dX += (int)GridSize)
                                            {
                                                if (c > 10_000_000) break;
                                                if (dX + newW_ > Width) { c++; continue; }
                                                bool passed = true;
                                                c++;
                                                RectangleF newWR = new RectangleF(dX, dY, newW_, newH);
                                                // Only the existing widget's proposed rectangle is
                                                // checked, since it is the only other widget on the
                                                // page.
                                                if (newWR.IntersectsWith(new RectangleF(finalOtherX, finalOtherY, otherW, otherH))) passed = false;

                                                if (passed)
                                                {
                                                    // The score is how far the existing widget moves and
                                                    // shrinks, in pixels: moving from Left 48 to 0 and
                                                    // shrinking width 96 to 72 scores 48 + 24 = 72.
                                                    // newW's rectangle adds nothing, and strict < keeps
                                                    // the first candidate of a tied score, so loop order
                                                    // picks newW's slot: taller heights first, then
                                                    // narrower widths, then top rows and left columns.
                                                    int score = 0;
                                                    score += (int)Math.Abs(other.AsDXControl().Left - finalOtherX);
                                                    score += (int)Math.Abs(other.AsDXControl().Top - finalOtherY);
                                                    score += (int)Math.Abs(other.AsDXControl().Width - otherW);
                                                    score += (int)Math.Abs(other.AsDXControl().Height - otherH);
                                                    if (score < minW)
                                                    {
                                                        minW = score;
                                                        bestProposal = new ReplaceProposal()
                                                        {
                                                            Position = new Rectangle(dX, dY, newW_, newH),
                                                            Widget = newW
                                                        };
                                                        otherProposal = new ReplaceProposal()
                                                        {
                                                            Position = new Rectangle(finalOtherX, finalOtherY, otherW, otherH),
                                                            Widget = other
                                                        };
                                                        found = true;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // newW starts collapsed at the bottom-right corner of its target rectangle, then
                // both widgets animate into their proposals over 300 ms.
                if (found)
                {
                    newW.AsDXControl().VisualStates.SetLeft(bestProposal.Position.X + bestProposal.Position.Width, true);
                    newW.AsDXControl().VisualStates.SetTop(bestProposal.Position.Y + bestProposal.Position.Height, true);
                    newW.AsDXControl().VisualStates.SetWidth(0, true);
                    newW.AsDXControl().VisualStates.SetHeight(0, true);
                    // A foreach variable is fresh in each iteration, so each animation's handlers
                    // notify and report the widget that animation moves.
                    foreach (var proposal in new[] { bestProposal, otherProposal })
                    {
                        VisualState animStartValues = proposal.Widget.AsDXControl().CurrentVisualState.Clone();
                        animStartValues.Left = proposal.Position.X;
                        animStartValues.Top = proposal.Position.Y;
                        animStartValues.Width = proposal.Position.Width;
                        animStartValues.Height = proposal.Position.Height;
                        animStartValues.OnAnimationStep += (s, e) => { proposal.Widget.NotifyUserResized(); };
                        animStartValues.OnAnimationComplete += (s, e) => { UIExtension?.NotifyDimensionsChanged(proposal.Widget, this); OnRequestToSaveState?.Invoke(this, EventArgs.Empty); };
                        proposal.Widget.AsDXControl().VisualStates.AnimateInto(animStartValues, VisualState.MixType.EaseInEaseOut, 300);
                    }
                    return true;
                }
            }
            else if (Widgets.Count > 1)
            {
                // Several-widget phase: the same kind of search as above, but two widgets, other
                // and single, may move or shrink together, and newW must clear every widget.
                ReplaceProposal newWProposal = new ReplaceProposal();
                ReplaceProposal otherProposal = new ReplaceProposal();
                ReplaceProposal thirdProposal = new ReplaceProposal();
                int minW = int.MaxValue;
                bool found = false;
                // Wall-clock budget: once 500 ms have passed takingTooLong is set and every
                // for-loop condition fails, yet the best proposal found so far, if any, is still
                // applied below.
                DateTime st = DateTime.Now;
                bool takingTooLong = false;
                int scoreCnt = 0;
                int betterScoreCnt = 0;

                // moving/resizing/replacing widgets
                foreach (IPhysLoggerWidget other in Widgets)
                {
                    for (int otherH = (int)other.AsDXControl().Height; otherH >= GridSize && !takingTooLong; otherH -= GridSize)
                    {
                        if (!other.IsHeightValid(otherH)) { c++; continue; }
                        for (int otherW = (int)other.AsDXControl().Width; otherW >= GridSize && !takingTooLong; otherW -= GridSize)
                        {
                            if (!other.IsWidthValid(otherW)) { c++; continue; }

                            List<int> otherPossibleX = new();
                            for (int i = 0; i < Width / GridSize; i++)
                            {
                                // Right shifts are bounded by the widget's current Right edge, so
                                // the candidate lefts do not depend on the candidate width otherW.
                                if (other.AsDXControl().Right + i * GridSize <= Width) otherPossibleX.Add((int)other.AsDXControl().Left + i * GridSize);
                                if (other.AsDXControl().Left - i * GridSize >= 0) otherPossibleX.Add((int)other.AsDXControl().Left - i * GridSize);
                            }
                            otherPossibleX = otherPossibleX.Distinct().ToList();
                            List<int> otherPossibleY = new();
                            for (int i = 0; i < Height / GridSize; i++)
                            {
                                if (other.AsDXControl().Bottom + i * GridSize <= Height) otherPossibleY.Add((int)other.AsDXControl().Top + i * GridSize);
                                if (other.AsDXControl().Top - i * GridSize >= 0) otherPossibleY.Add((int)other.AsDXControl().Top - i * GridSize);
                            }
                            otherPossibleY = otherPossibleY.Distinct().ToList();

                            // we swap them but also allow both to be placed to empty places
                            foreach (int finalOtherX in otherPossibleX)
                            {
                                foreach (int finalOtherY in otherPossibleY)
                                {
                                    // The clock is checked once per candidate position of other
                                    // and once per candidate position of single.
                                    if ((DateTime.Now - st).TotalMilliseconds > 500) takingTooLong = true;

                                    // single ranges over all widgets, other included; when they
                                    // are the same widget, the single rectangle is the one used in
                                    // the overlap test below because its override is applied
                                    // second.
                                    foreach (IPhysLoggerWidget single in Widgets)
                                    {
                                        for (int singleH = (int)single.AsDXControl().Height; singleH >= GridSize && !takingTooLong; singleH -= GridSize)
                                        {
                                            if (!single.IsHeightValid(singleH)) { c++; continue; }
                                            for (int singleW = (int)single.AsDXControl().Width; singleW >= GridSize && !takingTooLong; singleW -= GridSize)
                                            {
                                                if (!single.IsWidthValid(singleW)) { c++; continue; }

                                                List<int> singlePossibleX = new();
                                                for (int i = 0; i < Width / GridSize; i++)
                                                {
                                                    if (single.AsDXControl().Right + i * GridSize <= Width) singlePossibleX.Add((int)single.AsDXControl().Left + i * GridSize);
                                                    if (single.AsDXControl().Left - i * GridSize >= 0) singlePossibleX.Add((int)single.AsDXControl().Left - i * GridSize);
                                                }
                                                singlePossibleX = singlePossibleX.Distinct().ToList();
                                                List<int> singlePossibleY = new();
                                                for (int i = 0; i < Height / GridSize; i++)
                                                {
                                                    if (single.AsDXControl().Bottom + i * GridSize <= Height) singlePossibleY.Add((int)single.AsDXControl().Top + i * GridSize);
                                                    if (single.AsDXControl().Top - i * GridSize >= 0) singlePossibleY.Add((int)single.AsDXControl().Top - i * GridSize);
                                                }
                                                singlePossibleY = singlePossibleY.Distinct().ToList();
                                                // we swap them but also allow both to be placed to empty places
                                                foreach (int finalSingleX in singlePossibleX)
                                                {
                                                    foreach (int finalSingleY in singlePossibleY)
                                                    {
                                                        if ((DateTime.Now - st).TotalMilliseconds > 500) takingTooLong = true;

                                                        // newW tries sizes from its snapped values down by
                                                        // whole cells here, whereas in the one-widget phase
                                                        // its width climbs from 42.
                                                        for (int newH = (int)newWHeight; newH >= GridSize && !takingTooLong; newH -= GridSize)
                                                        {
                                                            if (!newW.IsHeightValid(newH)) { c++; continue; }
                                                            for (int newW_ = (int)newWWidth; newW_ >= GridSize && !takingTooLong; newW_ -= GridSize)
                                                            {
                                                                if (!newW.IsWidthValid(newW_)) { c++; continue; }
                                                                int maxHeight = (int)Height / GridSize * GridSize;
                                                                for (int dY = 0; dY <= maxHeight && !takingTooLong; dY += (int)GridSize)
                                                                {
                                                                    if (dY + newH > Height) { c++; continue; }
                                                                    int maxWidth = (int)Width / GridSize * GridSize;
                                                                    for (int dX = 0; dX <= maxWidth && !takingTooLong; dX += (int)GridSize)
                                                                    {
                                                                        if (dX + newW_ > Width) { c++; continue; }
                                                                        RectangleF newWR = new RectangleF(dX, dY, newW_, newH);
                                                                        bool passed = true;
                                                                        // Other and single are checked at their proposed
                                                                        // rectangles. Every other widget is checked
                                                                        // at its current position.
                                                                        for (int i = 0; i < Widgets.Count; i++)
                                                                        {
                                                                            IPhysLoggerWidget _over = Widgets[i];
                                                                            int _overX = (int)_over.AsDXControl().Left;
                                                                            int _overY = (int)_over.AsDXControl().Top;
                                                                            int _overH = (int)_over.AsDXControl().Height;
                                                                            int _overW = (int)_over.AsDXControl().Width;
                                                                            if (_over == other) { _overX = finalOtherX; _overY = finalOtherY; _overH = otherH; _overW = otherW; }
                                                                            if (_over == single) { _overX = finalSingleX; _overY = finalSingleY; _overH = singleH; _overW = singleW; }
                                                                            c++;
                                                                            if (newWR.IntersectsWith(new RectangleF(_overX, _overY, _overW, _overH))) passed = false;
                                                                        }

                                                                        if (passed)
                                                                        {
                                                                            scoreCnt++;
                                                                            // The score adds the moves and size changes of both
                                                                            // widgets; newW's slot again costs nothing, and
                                                                            // strict < keeps the first candidate of a tie.
                                                                            int score = 0;
                                                                            score += (int)Math.Abs(other.AsDXControl().Left - finalOtherX);
                                                                            score += (int)Math.Abs(other.AsDXControl().Top - finalOtherY);
                                                                            score += (int)Math.Abs(other.AsDXControl().Width - otherW);
                                                                            score += (int)Math.Abs(other.AsDXControl().Height - otherH);

                                                                            score += (int)Math.Abs(single.AsDXControl().Left - finalSingleX);
                                                                            score += (int)Math.Abs(single.AsDXControl().Top - finalSingleY);
                                                                            score += (int)Math.Abs(single.AsDXControl().Width - singleW);
                                                                            score += (int)Math.Abs(single.AsDXControl().Height - singleH);
                                                                            if (score < minW)
                                                                            {
                                                                                betterScoreCnt++;
                                                                                minW = score;
                                                                                newWProposal = new ReplaceProposal()
                                                                                {
                                                                                    Position = new Rectangle(dX, dY, newW_, newH),
                                                                                    Widget = newW
                                                                                };
                                                                                otherProposal = new ReplaceProposal()
                                                                                {
                                                                                    Position = new Rectangle(finalOtherX, finalOtherY, otherW, otherH),
                                                                                    Widget = other
                                                                                };
                                                                                thirdProposal = new ReplaceProposal()
                                                                                {
                                                                                    Position = new Rectangle(finalSingleX, finalSingleY, singleW, singleH),
                                                                                    Widget = single
                                                                                };
                                                                                found = true;
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                if (found)
                {
                    // All three proposals animate over 300 ms; newW is not collapsed first here,
                    // so it animates from its current geometry.
                    foreach (var proposal in new[] { newWProposal, otherProposal, thirdProposal })
                    {
                        VisualState animStartValues = proposal.Widget.AsDXControl().CurrentVisualState.Clone();
                        animStartValues.Left = proposal.Position.X;
                        animStartValues.Top = proposal.Position.Y;
                        animStartValues.Width = proposal.Position.Width;
                        animStartValues.Height = proposal.Position.Height;
                        animStartValues.OnAnimationStep += (s, e) => { proposal.Widget.NotifyUserResized(); };
                        animStartValues.OnAnimationComplete += (s, e) => { UIExtension?.NotifyDimensionsChanged(proposal.Widget, this); OnRequestToSaveState?.Invoke(this, EventArgs.Empty); };
                        proposal.Widget.AsDXControl().VisualStates.AnimateInto(animStartValues, VisualState.MixType.EaseInEaseOut, 300);
                    }
                    return true;
                }
            }
            // No placement was found within the limits, and no widget has been moved.
            return false;
        }

        /// <summary>
        /// Detaches a widget without raising OnStateChanged or restoring the placeholder; the index
        /// is read before removal so UIExtension.WidgetRemoved receives the position the widget
        /// held.
        /// </summary>
        private void RemoveWidget(IPhysLoggerWidget widget)
        {
            int i = Widgets.IndexOf(widget);
            RemoveDXControl(widget.AsDXControl());
            Widgets.Remove(widget);
            widget.NotifyWidgetRemoved();
            UIExtension?.WidgetRemoved(widget, this, i);
        }
        /// <summary>
        /// User-facing removal: RemoveWidget, then OnStateChanged, then the placeholder comes back
        /// if this was the last widget.
        /// </summary>
        private void DeleteWidget(IPhysLoggerWidget widget)
        {
            RemoveWidget(widget);
            OnStateChanged.Invoke(this, new EventArgs());
            if (Widgets.Count == 0) AddDXControl(NoWidgetsControl);
        }
        /// <summary>
        /// Adds a widget without forwarding its state changes, logging an action, informing
        /// UIExtension or raising OnStateChanged; it passes true to AddedToPage, and its removal
        /// request goes through RemoveWidget, so the placeholder is not restored afterwards.
        /// </summary>
        public void AddNonUIWidget(IPhysLoggerWidget widget)
        {
            RemoveDXControl(NoWidgetsControl);
            AddDXControl(widget.AsDXControl());
            Widgets.Add(widget);
            // The Contains check turns a repeated removal request into a no-op.
            widget.RequestToRemoveTheWidget += (s, e) => { if (Widgets.Contains(widget)) RemoveWidget(widget); };
            widget.AddedToPage(this, true);
        }
        /// <summary>
        /// Normal add: the placeholder is hidden, state changes are forwarded, the control is added
        /// and an action logged, and the widget enters Widgets before UIExtension and the widget
        /// itself are told, so both already see it listed.
        /// </summary>
        public void AddWidget(IPhysLoggerWidget widget, bool forceDontAddToExtension = false)
        {
            RemoveDXControl(NoWidgetsControl);
            // Forwarded only while the widget's IgnoreStateChanges is false, checked each time the
            // event fires.
            widget.OnStateChanged += (s, e) => { if (!widget.IgnoreStateChanges) OnStateChanged(s, e); };
            AddDXControl(widget.AsDXControl());
            PhysLoggerAction.AddWidgetFromStack.Register(SharedResources);
            Widgets.Add(widget);
            UIExtension?.WidgetAdded(widget, this, forceDontAddToExtension);
            widget.AddedToPage(this, forceDontAddToExtension);
            // Removal requests go through DeleteWidget and are ignored once the widget is no
            // longer listed.
            widget.RequestToRemoveTheWidget += (s, e) => { if (Widgets.Contains(widget)) DeleteWidget(widget); };
            OnStateChanged.Invoke(this, new EventArgs());
        }
        /// <summary>
        /// Passes the data id to every widget in list order, skipping null entries.
        /// </summary>
        internal void FeedData(uint dataID)
        {
            for (int i = 0; i < Widgets.Count; i++)
                Widgets[i]?.FeedData(dataID);
        }
        internal void NotifyTimeStopped()
        {
            foreach (IPhysLoggerWidget item in Widgets)
            {
                item.NotifyTimeStopped();
            }
        }
        /// <summary>
        /// Writes one "widget" node per entry under a "widgets" node: runtime type name, name and
        /// geometry as strings, then whatever the widget stores in SaveSession. Numbers use
        /// ToString in the current culture and ResumeState reads them with float.Parse in the
        /// current culture, so a save is read back correctly under the same culture settings.
        /// </summary>
        internal DataSaver Serialize()
        {
            Stopwatch sw = Stopwatch.StartNew();
            DataSaver rootNode = new DataSaver("");
            DataSaver widgets = new DataSaver("widgets");
            rootNode.Nodes.Add(widgets);
            foreach (IPhysLoggerWidget widget in Widgets)
            {
                DataSaver widgetNode = new DataSaver("widget");

                widgetNode.Args["isIPhysLoggerWidget"] = (widget != null).ToString();
                // The control's runtime type, so ResumeState can recreate the same class.
                widgetNode.Args["type"] = widget.AsDXControl().GetType().ToString();
                widgetNode.Args["name"] = widget.AsDXControl().Name;
                widgetNode.Args["left"] = widget.AsDXControl().Left.ToString();
                widgetNode.Args["top"] = widget.AsDXControl().Top.ToString();
                widgetNode.Args["width"] = widget.AsDXControl().Width.ToString();
                widgetNode.Args["height"] = widget.AsDXControl().Height.ToString();
                widget.SaveSession(widgetNode);

                widgets.Nodes.Add(widgetNode);
            }
            long restT = sw.ElapsedMilliseconds;
            return rootNode;
        }
        /// <summary>
        /// Rebuilds the page from a node written by Serialize, scaling the geometry: a stored left
        /// of 120 with xScale 0.5 is created at 60. Each stored type must have a constructor taking
        /// a name, SharedResources, the hardware and four floats, in that order. Each widget
        /// restores its own session before AddWidget, which passes true as forceDontAddToExtension
        /// and raises OnStateChanged once per widget.
        /// </summary>
        internal void ResumeState(DataSaver ds, PhysLoggerHW hw, float xScale, float yScale)
        {
            DataSaver widgets = ds.FindNode("widgets");
            // Only the list is cleared here; each restored widget is then added back through
            // AddWidget.
            Widgets.Clear();
            foreach (DataSaver _ in widgets.Nodes)
            {
                // Type.GetType receives the namespace-qualified type name written by Serialize.
                Type type = Type.GetType(_.Args["type"]);
                // A node whose isIPhysLoggerWidget is false stops the restore with an exception,
                // and widgets already restored stay on the page.
                if (bool.Parse(_.Args["isIPhysLoggerWidget"]))
                {
                    IPhysLoggerWidget widget = (IPhysLoggerWidget)Activator.CreateInstance(type, _.Args["name"], SharedResources, hw, float.Parse(_.Args["left"]) * xScale, float.Parse(_.Args["top"]) * yScale, float.Parse(_.Args["width"]) * xScale, float.Parse(_.Args["height"]) * yScale);
                    DXControl widgetDX = widget.AsDXControl();
                    widget.ResumeSession(_);
                    AddWidget(widget, true);
                }
                else
                    throw new Exception("Aren't all widgets UI compatible widgets now!");
            }
        }
    }
}
