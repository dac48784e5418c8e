/*
 * Keeps a tree of drawable elements. Each node holds child nodes in a locked list and reads its
 * geometry from the current state of a VisualStateCollection. BasePaint walks the tree and draws
 * children in ascending ZOrder, shifting the canvas by each child's offset and multiplying its
 * opacity by the parent's. Mouse input enters at the top and is routed down, topmost child first:
 * ProcessMouseDown picks the deepest control under the cursor and sets its wentDownInBounds flag,
 * and the later move, wheel, click and up calls keep delivering to that control until the button
 * is released. Dragging, tooltips and out-of-focus fading run inside event handlers or on
 * background threads, so child lists are copied under their lock before they are walked.
 */
using JalnoNor.Controls;
using JalnoNor.Forms;
using JalnoNor.Help;
using JalnoNor.Wizard;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace JalnoNor.Graphics
{
    /// <summary>
    /// A graphics element on the form
    /// </summary>
    public class DXControl : IDisposable, IDXContainer, IAssistedActivity, IDiagnosable
    {
        /// <summary>
        /// Taken from SharedResources.GetNewObjectIDSeed in the public constructor; the
        /// parameterless constructor leaves it at zero.
        /// </summary>
        public long ObjectID { get; private set; }

        /// <summary>
        /// Read from SharedResources, so it fails until SharedResources is set, which the
        /// parameterless constructor does not do.
        /// </summary>
        public PointF MousePosition { get { return SharedResources.MousePosition; } }

        /// <summary>
        /// All geometry members read the current visual state, so their values move while an
        /// animation runs.
        /// </summary>
        public float Left { get { return CurrentVisualState.Left; } }
        /// <summary>
        /// When true, ProcessMouseMove and ProcessMouseClick still raise this control's events but
        /// return false, so the caller goes on to try the controls beneath it.
        /// </summary>
        public bool ClickThrough { get; set; } = false;
        /// <summary>
        /// The handlers installed by SetupDragging stay attached and just return early; calling
        /// SetupDragging again turns them back on without attaching a second set.
        /// </summary>
        public void RemoveDragging()
        {
            this.dX = null;
            this.dY = null;
            this.canDrag = false;
        }

        protected DXControl dialogKeepOpenButton;

        /// <summary>
        /// Boxed mouse position at the press; null means no drag is in progress, and the move
        /// handler checks for that.
        /// </summary>
        object DragStartedAt = null;
        bool draggingEnabled = false;
        /// <summary>
        /// Each move places the control at this point plus the total mouse offset, not at its
        /// previous spot plus a step, so rounding does not build up over many moves.
        /// </summary>
        PointF controlPositionAtDragStart = default(PointF);
        /// <summary>
        /// Mouse position at the last call of the X transform; used to work out that call's third
        /// argument, the movement since then.
        /// </summary>
        float lastDragEventSentAtX = 0;
        float lastDragEventSentAtY = 0;
        bool canDrag = true;
        Cursor cursorBkp;
        /// <summary>
        /// Transform for the X offset, called as (press coordinate, total offset, offset since the
        /// last call) and returning the offset to apply; when null the raw offset is used.
        /// </summary>
        Func<float,float,float, float> dX;
        Func<float,float,float, float> dY;

        /// <summary>
        /// Example: a press at (100,50) on a control at (10,10), then a move to (134,50), gives dx
        /// 34 and dy 0. A transform such as (s,d,r) =&gt; Math.Round(d/10)*10 turns dx into 30, so
        /// the control is placed at (40,10).
        /// </summary>
        public void SetupDragging(Func<float,float,float,float> dxf = null, Func<float,float,float,float> dyf = null, bool returnAtDragEnd = false)
        {
            canDrag = true;
            dX = dxf;
            dY = dyf;
            // Handlers are attached only on the first call. Later calls only replace the
            // transforms and re-enable dragging, and the up handler keeps the returnAtDragEnd
            // value from that first call.
            if (draggingEnabled) return;
            draggingEnabled = true;
            OnMouseDown += (s, e) =>
            {
                if (!canDrag) return;
                // Uses the shared mouse position, not the event arguments, so start and move
                // points are in the same window coordinates.
                DragStartedAt = MousePosition;
                this.controlPositionAtDragStart = this.Location;
                this.lastDragEventSentAtX = MousePosition.X;
                this.lastDragEventSentAtY = MousePosition.Y;
                NotifyDragStarted();
            };
            OnMouseMove += (s, e) =>
            {
                if (!canDrag) return;
                if (DragStartedAt == null) return;

                var tmp = (PointF)DragStartedAt;
                // Total offsets from the press point. The transforms receive these together with
                // the step since their last call.
                float dx = MousePosition.X - tmp.X;
                float dy = MousePosition.Y - tmp.Y;
                float dxr = MousePosition.X - lastDragEventSentAtX;
                float dyr = MousePosition.Y - lastDragEventSentAtY;
                // The transform is skipped while the total offset is zero, and
                // lastDragEventSentAtX moves only when it runs, so the step argument spans every
                // move since the previous call.
                if (dX!=null && dx!=0)
                {
                    dx = this.dX(tmp.X, dx, dxr);
                    lastDragEventSentAtX = MousePosition.X;
                }
                if (dY!=null && dy!=0)
                {
                    dy = this.dY(tmp.Y, dy, dyr);
                    lastDragEventSentAtY = MousePosition.Y;
                }
                // The location is set through the collection rather than the Location property.
                // NotifyDragged then gets the offset after the transform.
                this.VisualStates.SetLocation(controlPositionAtDragStart.X + dx, controlPositionAtDragStart.Y + dy);
                NeedsToRedraw = true;
                NotifyDragged(dx, dy);
            };
            OnMouseUp += (s, e) =>
            {
                if (!canDrag) return;
                DragStartedAt = null;
                // With returnAtDragEnd the control goes back to where the drag started once the
                // button is released.
                if (returnAtDragEnd) this.VisualStates.SetLocation(this.controlPositionAtDragStart);
            };
        }

        public float LeftInRotation
        {
            get
            {
                // At a rotation that rounds to 90 or -90 the drawn box is turned about its centre,
                // so the visible left edge moves by (Width-Height)/2. For a 100x40 control at left
                // 10 that gives 40. A rotation of 270, or 89.4 (which rounds to 89), leaves it
                // unchanged.
                float left = Left;
                if (Math.Abs(Math.Round(CurrentVisualState.Rotation, 0)) == 90)
                    left += Width / 2-Height/2;
                return left;
            }
        }

        public float Top { get { return CurrentVisualState.Top; } }
        public float TopInRotation
        {
            get
            {
                // The same quarter-turn case moves the visible top by (Height-Width)/2; the 100x40
                // control at top 10 gives -20.
                float top = Top;
                if (Math.Abs(Math.Round(CurrentVisualState.Rotation,0)) == 90)
                    top +=-Width / 2+Height/2;
                return top;
            }
        }
        public float Right { get { return CurrentVisualState.Left + CurrentVisualState.Width; } }
        public float Bottom { get { return CurrentVisualState.Top + CurrentVisualState.Height; } }
        public float Width { get { return CurrentVisualState.Width; } }
        public float Height { get { return CurrentVisualState.Height; } }
        public float HalfHeight { get { return Height / 2; } }
        public SizeF Size { get { return new SizeF(CurrentVisualState.Width, CurrentVisualState.Height); } }

        /// <summary>
        /// Taken from SharedResources, so every control that shares one resources object reports
        /// the same form.
        /// </summary>
        public DXForm ParentForm { get { return SharedResources.ParentForm; } }
        /// <summary>
        /// Set by AddedToParent; stays null for a control placed directly on the form.
        /// </summary>
        public DXControl Parent { get; protected set; } = null;

        public bool CantCloseDialog { get; internal set; } = false;
        public DXMessageBox ToolTip { get; set; } = null;

        public event EventHandler OnAdded;
        public bool CanReceiveMouseMove { get; set; } = true;
        public bool CanReceiveMouseClick { get; set; } = true;
        /// <summary>
        /// Cursors.No marks "no cursor of its own": the enter handler shows the default cursor for
        /// it, and NotifyMouseLeave does not restore a backed-up cursor.
        /// </summary>
        public virtual Cursor Cursor { get; set; } = Cursors.No;
        public SharedResources SharedResources { get; set; } = null;

        public bool ClipDrawingOutsideParent { get; set; } = false;
        public bool ClipDrawingOutsideBounds { get; set; } = false;
        public virtual string Name { get; set; }

        public AnchorStyles Anchor { get; set; } = AnchorStyles.Left | AnchorStyles.Top;

        public bool AllowGhost { get; set; } = false;
        public bool CanReceiveMouseScroll { get; set; } = false;

        /// <summary>
        /// A negative value turns the feature off. Zero or more makes BasePaint start a thread that
        /// fades the control out this many milliseconds after it last had focus.
        /// </summary>
        public int LifeOutOfFocus { get; set; } = -1;
        /// <summary>
        /// The tip is built once and reused. Each mouse enter starts a thread, unless one is
        /// already running, that waits delay ms and gives up if the mouse leaves or a press
        /// arrives. It then places the tip at the mouse, fades it in above every form control, and
        /// polls every 30 ms until the mouse has stayed away from both control and tip.
        /// </summary>
        public DXMessageBox CreateTootlTip(int delay = 1000, int maximumlife = 3000, DXImage favicon = null)
        {
            var tip = DXMessageBox.Build(SharedResources, this, favicon);
            // The tip's bounds are computed on its first display only.
            bool firstShow = true;
            // Stops a second show thread from starting while one is running; every exit path of
            // the thread clears it.
            bool showRoutineBusy = false;
            // Set by a press, which cancels a tip still waiting for its delay; each new enter
            // clears it.
            bool itsAClick = false;
            OnMouseDown += (s, e) =>
            {
                itsAClick = true;
            };
            this.OnMouseEnter += (s, e) =>
            {
                itsAClick = false;
                if (showRoutineBusy) return;
                showRoutineBusy = true;
                new Thread(() =>
                {
                    var started = DateTime.Now;
                    while ((DateTime.Now - started).TotalMilliseconds < delay)
                    {
                        // The single | evaluates both operands; the wait ends early if the mouse
                        // leaves the control or a press arrives.
                        if (!TopParentBoundsContains(MousePosition) | itsAClick)
                        {
                            showRoutineBusy = false;
                            return;
                        }
                        Thread.Sleep(30);
                    }
                    if (firstShow)
                    {
                        tip.CalculateBoundsAsToolTip();
                        firstShow = false;
                    }

                    // The tip's top-left starts at the mouse and flips to the other side of the
                    // cursor when it would cross the window edge. Example: window width 800, mouse
                    // X 750, tip width 120: 870 > 800, so left becomes 630.
                    float left = MousePosition.X;
                    float top = MousePosition.Y;
                      if (left + tip.Width > SharedResources.WindowSize.Width) left = MousePosition.X-tip.Width;
                    if (top + tip.Height > SharedResources.WindowSize.Height) top = MousePosition.Y-tip.Height;
                    tip.VisualStates.SetLocation(left, top);
                    // Opacity starts at zero so that FadeIn animates up from invisible after the
                    // tip is added.
                    tip.VisualStates.SetOpacity(0);

                    this.ParentForm.AddDXControl(tip);
                    tip.FadeIn(500);

                    // Set after the tip is added, so the tip's own old ZOrder counts in the
                    // maximum; the new value is one above every control on the form.
                    tip.ZOrder = ParentForm.DXControls.Max(dxc => dxc.ZOrder) + 1;
                    started = DateTime.Now;
                    int noEventsCounter = 0;
                    while ((DateTime.Now - started).Milliseconds < maximumlife)
                    {
                        // While the mouse is over the control or the tip, the timer and counter
                        // restart, so the tip stays up.
                        if (!TopParentBoundsContains(MousePosition) && !tip.TopParentBoundsContains(MousePosition)) noEventsCounter += 1;
                        else
                        {
                            started = DateTime.Now;
                            noEventsCounter = 0;
                        }
                        Thread.Sleep(30);
                        // More than 10 straight polls with the mouse outside, about 330 ms at 30
                        // ms each, fades the tip out over 300 ms and then removes it from the
                        // form.
                        if (noEventsCounter > 10)
                        {
                            tip.FadeOut(300, new MethodInvoker(() =>
                            {
                                this.ParentForm.RemoveDXControl(tip);
                            }));
                            showRoutineBusy = false;
                            return;
                        }
                    }
                    showRoutineBusy = false;
                }).Start();
            };
            return tip;
        }


        /// <summary>
        /// Sets nothing: ObjectID stays zero and SharedResources and VisualStates stay null.
        /// </summary>
        protected DXControl ()
        {

        }


        public DXControl(string name, SharedResources themedResources, VisualState state)
        {
            // Each control gets a fresh ID from the shared resources, and its start state is
            // wrapped in a new VisualStateCollection owned by this control.
            this.ObjectID = themedResources.GetNewObjectIDSeed();
            this.SharedResources = themedResources;
            this.Name = name;
            this.VisualStates = new VisualStateCollection(state, this);
            // Any refresh the state collection asks for only marks this control for redraw;
            // painting happens on the next pass.
            this.VisualStates.OnRefreshRequested += (sender, e) => NeedsToRedraw = true;
            OnMouseEnter += (s, e) =>
            {
                // Cursors.No stands for "none set", so the form shows the default cursor instead.
                if (Cursor == Cursors.No)
                {
                    ParentForm.Cursor = Cursors.Default;
                }
                else
                {
                    ParentForm.Cursor = Cursor;
                }


            };
            OnMouseLeave += (s, e) =>
            {
                // On leave the form cursor goes back to the parent's cursor, or to the default
                // when the parent has none. A control directly on the form changes nothing here.
                if (Parent != null)
                {
                    if (Parent.Cursor == Cursors.No)
                    {
                        ParentForm.Cursor = Cursors.Default;
                    }
                    else
                        ParentForm.Cursor = Parent.Cursor;
                }


            };
            this.OnClick += (s, e) =>
            {
                // Logs the first element returned by MultilingualText.DecodeUniversalText for the
                // control's path from ToString.
                JalnoNor.SharedResources.EventLogs.LogEvent(JalnoNor.SharedResources.EventLogs.LogType.Debug, "ControlClick", MultilingualText.DecodeUniversalText(ToString())[0]);
            };
        }
        public void NotifyOnAdded()
        {
            // Each call subscribes again, so a control that is announced many times (AddDXControl
            // re-announces every child) collects one handler per call.
            if (CurrentVisualState.Image!=null) CurrentVisualState.Image.OnRedrawRequired += (s2, e2) => NeedsToRedraw = true;
            OnAdded?.Invoke(this, new EventArgs());
        }
        public event EventHandler OnRemoved;
        public void NotifyOnRemoved()
        {
            // Children are notified before the control itself, depth first, so a subtree is torn
            // down from the leaves up.
            foreach (var item in DXControls)
                item.NotifyOnRemoved();
            OnRemoved?.Invoke(this, new EventArgs());
        }
        public void RemoveDXControls(params DXControl[] controls)
        {
            foreach (DXControl control in controls)
                RemoveDXControl(control);
        }
        public void RemoveDXControl(DXControl control)
        {
            // Null or foreign controls are ignored, so AddDropZone can pass a null previous copy.
            // The removed control's Parent property is left as it was.
            if (!DXControls.Contains(control))
                return;
            lock (DXControls) DXControls.Remove(control);
           control.NotifyOnRemoved();
            // Images are marked for disposal across the whole removed subtree, not only on the
            // control itself.
            control.MarkImagesForDisposal();

        }

        public void RemoveDXControlAt(int i)
        {
            // An index out of range is ignored rather than throwing.
            if (i < 0 || i >= DXControls.Count) return;
            this.RemoveDXControl(this.DXControls[i]);
        }

        internal void MarkImagesForDisposal()
        {
            MarkImagesForDisposal(this);
        }

        internal static void MarkImagesForDisposal(DXControl c)
        {
            // Recurses over the whole subtree.
            c.VisualStates.MarkImagesForDisposal();
            foreach (var item in c.DXControls)
                MarkImagesForDisposal(item);
        }

        public void AddedToParent(DXForm parentForm, DXControl parent)
        {
            // Sets the parent link. When a form is given it re-parents every child to this
            // control, walking a copy in case handlers change the list. Then it raises OnAdded and
            // logs the elapsed milliseconds.
            var start = DateTime.Now;
            Parent = parent;
            if (parentForm != null)
            {
                foreach (DXControl control in this.DXControls.ToArray())
                    control.AddedToParent(parentForm, this);
            }
            NotifyOnAdded();
            JalnoNor.SharedResources.EventLogs.LogEvent(JalnoNor.SharedResources.EventLogs.LogType.Debug, "DXControl", this.Name+ " Added to Parent: "+(DateTime.Now-start).TotalMilliseconds);

        }
        public virtual bool NeedsToRedraw
        {
            get
            {
                // True when the control's own flag or any descendant's flag is set; each level
                // walks a locked copy of its children.
                if (_needsToRedraw) return true;
                else if (CopyLocked(DXControls).Any(c => c.NeedsToRedraw))
                    return true;
                else
                    return false;
            }
            set
            {
                // Setting the flag also clears every descendant's flag, since each child's setter
                // clears its own children. A parent marked true repaints the whole subtree through
                // BasePaint anyway.
                _needsToRedraw = value;
                foreach (var c in CopyLocked(DXControls))
                   c.NeedsToRedraw = false;
            }
        }
        internal void NotifyImageRequiresUpdate(VisualState vs)
        {
            // Only an image change on the state now shown triggers a repaint.
            if (vs == CurrentVisualState) NeedsToRedraw = true;
        }
        /// <summary>
        /// Cleared by BasePaint just before OnPaint.
        /// </summary>
        protected bool _needsToRedraw = false;

        /// <summary>
        /// Wraps the rectangle in a new VisualState and goes through the main constructor.
        /// </summary>
        public DXControl(string name, SharedResources themedResources, float left, float top, float width, float height) :
            this(name, themedResources, new VisualState(left, top, width, height, 1))
        {
        }
        public void AddDXControl(params DXControl[] dxcs)
        {
            // Controls are added one by one, in argument order.
            foreach (var dxc in dxcs)
                AddDXControl(dxc);
        }

        public DXControl AddDXControl(DXControl dxc, int location)
        {
            // Adds through the main overload, then moves the control to list index location.
            // List.Insert throws when location is out of range. A control that was already a child
            // is moved too.
            if (ReferenceEquals(dxc, this)) throw new Exception("Cyclic reference");
             var control = AddDXControl(dxc);
            lock (DXControls)
            {
                DXControls.Remove(control);
                DXControls.Insert(location, control);
            }
            return control;
            
        }

        public List<DXControl> DXControls { get; set; } = new List<DXControl>();
        /// <summary>
        /// Null returns null, adding the control to itself throws, and a control already in the
        /// list is returned without being announced again.
        /// </summary>
        public virtual DXControl AddDXControl(DXControl dxc)
        {
            if (dxc == null) return null;
            if (ReferenceEquals(dxc, this)) throw new Exception("Cyclic reference");
            if (DXControls.Contains(dxc)) return dxc;
            // Marking the new child clears the flags of its own descendants, as the setter does.
            dxc.NeedsToRedraw = true;
            lock (DXControls) DXControls.Add(dxc);
            dxc.AddedToParent(ParentForm, this);
            // Every child, the new one included, is announced again, so OnAdded fires for all
            // existing children on each add.
            for (int i = 0; i < DXControls.Count; i++)
            {
                DXControls[i].AddedToParent(ParentForm, this);
            }

            return dxc;
        }

        public virtual bool isDXReady { get;protected set; } = false;
        /// <summary>
        /// The new zone is added before the previous copy is removed; a null or foreign previous
        /// copy is ignored by RemoveDXControl.
        /// </summary>
        public DropZone AddDropZone(string name, RectangleF region, DropZone previousCopy)
        {
            var zone = new DropZone(name, this.SharedResources, region.Left, region.Top, region.Width, region.Height);
            this.AddDXControl(zone);
            this.RemoveDXControl(previousCopy);
            return zone;
        }


        /// <summary>
        /// Set when a press lands on this control and cleared on mouse up. While set, moves, wheel
        /// turns and ups go to this control even outside its bounds, and its children are not
        /// searched.
        /// </summary>
        bool wentDownInBounds = false;
        /// <summary>
        /// Edge detector: enter fires only on the first inside move after being outside, and leave
        /// only on the first outside move after being inside.
        /// </summary>
        bool lastwasOutside = true;
        /// <summary>
        /// On a parent, the child that last reported the mouse over it; when a sibling reports
        /// instead, the old one gets a leave.
        /// </summary>
        DXControl sisterControlUnderMouseMove = null;

        /// <summary>
        /// Used by ProcessMouseClick for the press-state animation; MouseEnterAnimation is used for
        /// the hover animation.
        /// </summary>
        public VisualState.MixType MouseClickAnimation { get; set; } = VisualState.MixType.Retract;


        public VisualState.MixType MouseEnterAnimation { get; set; } = VisualState.MixType.EaseOut;

        /// <summary>
        /// Fade in animation of the control, towards its normal visual state with full opacity.
        /// </summary>
        /// <param name="duration">Animation duration</param>
        /// <param name="methodToInvoke">Performs a custom action on completion</param>
        public void FadeIn(int duration = 500, MethodInvoker methodToInvoke = null)
        {
            // The target is a copy of the normal state with full opacity, so a control in its
            // hover or pressed look fades into its normal look.
            var clone = VisualStates.NormalVisualState.Clone();
            clone.Opacity = 1;
            if (methodToInvoke != null) clone.OnAnimationComplete += (s, e) =>
                 {
                     methodToInvoke?.Invoke();
                 };
            VisualStates.AnimateInto(clone, VisualState.MixType.EaseOut, duration);
        }


        /// <summary>
        /// Fade out animation of the control.
        /// </summary>
        /// <param name="duration">Animation duration</param>
        /// <param name="methodToInvoke">Performs a custom action on completion</param>
        public void FadeOut(int duration = 300, MethodInvoker methodToInvoke = null)
        {
            // Starts from a copy of the current state with zero opacity. The thread below forces
            // opacity to zero after duration+30 ms, so with a duration of zero no animation starts
            // and the control vanishes after 30 ms.
            var clone = VisualStates.CurrentVisualState.Clone();
            clone.Opacity = 0;
            if (methodToInvoke != null) clone.OnAnimationComplete += (s, e) =>
                   {
                       methodToInvoke?.Invoke();
                   };
            if (duration > 0)  VisualStates.AnimateInto(clone, VisualState.MixType.EaseIn, duration);
            new Thread(() =>
            {
                Thread.Sleep(duration + 30);
                CurrentVisualState.Opacity = 0;
            }).Start();

        }
        public void DrawDropZones(HybridGraphics hyg, StringBuilder debugS)
        {
            // Only DropZone instances paint here. Children are walked in list order, not ZOrder,
            // with the canvas shifted by each child's offset and no opacity or clipping.
            if (this is DropZone) OnPaint(hyg, debugS);
            for (int i = 0; i < DXControls.Count; i++)
            {
                var con = DXControls[i];
                float x = con.CurrentVisualState.Left;
                float y = con.CurrentVisualState.Top;
                hyg.TranslateTransform(x, y);

                con.DrawDropZones(hyg, debugS);
                hyg.TranslateTransform(-x, -y);

            }
        }
        /// <summary>
        /// The base only forwards the control to its children; subclasses act on it.
        /// </summary>
        public virtual void AdvertizeDropZones(DXControl control)
        {
            foreach (var dxc in DXControls)
                dxc.AdvertizeDropZones(control);
        }
        public virtual void EndDropZones()
        {
            // Exceptions from anywhere in the subtree are swallowed, so one failing zone stops the
            // remaining ones without reaching the caller.
            try
            {
                foreach (var dxc in CopyLocked(DXControls))
                    dxc.EndDropZones();
            }
            catch { }
        }

        /// <summary>
        /// Called by BasePaint with the canvas already shifted to this control's top-left, before
        /// any child is drawn; AfterPaint runs after all children.
        /// </summary>
        public virtual void OnPaint(HybridGraphics hyg, StringBuilder debugS)
        { 
        }

         public virtual void AfterPaint (HybridGraphics hyg, StringBuilder debugS)
        {
         }


        /// <summary>
        /// Is this control visible?
        /// </summary>
        /// <returns></returns>
        public bool IsVisible()
        {
            // Opacity at or below 0.01 counts as hidden, which also makes the input methods skip
            // this control and its subtree.
            return CurrentVisualState.Opacity > 0.01;
        }
        public bool Visible
        {
            get { return IsVisible(); }
            set { VisualStates.SetOpacity(value ? 1 : 0); NeedsToRedraw = true; }
        }
        /// <summary>
        /// Makes every state of the control opaque; with animate, the shown state fades in from
        /// where it is.
        /// </summary>
        public void Show(bool animate)
        {
            // The old opacity is kept because Visible = true sets opacity to 1; it is put back on
            // the current state so FadeIn animates from where the control was.
            float from = CurrentVisualState.Opacity;
            Visible = true;
            if (animate)
            {
                CurrentVisualState.Opacity = from;
                FadeIn();
            }
        }
        /// <summary>
        /// Makes every state of the control transparent; with animate, after fading out.
        /// </summary>
        public void Hide(bool animate)
        {
            // With animation the Visible = false step runs on fade completion, so the other states
            // become transparent only afterwards.
            if (animate) FadeOut(300, () => Visible = false);
            else Visible = false;
        }
        public bool HasFocus()
        {
            // The mouse over the control counts as focus, and so does hasMouseDownFocus, which a
            // press or an enter sets and a leave clears.
            if (TopParentBoundsContains(MousePosition)) return true;
            else if (hasMouseDownFocus) return true;
            else return false;
        }
        public void BasePaint(HybridGraphics hyg, StringBuilder debugS)
        {
            if (LifeOutOfFocus >= 0)
            {
                if (IsVisible())
                {
                    // One watcher thread per control. It waits while the control has focus, then
                    // sleeps LifeOutOfFocus ms, and fades the control out if focus has not come
                    // back.
                    if (focusSensitivityThread == null)
                    {
                        focusSensitivityThread = new Thread(() =>
                        {
                            while (true)
                            {
                                try
                                {
                                    while (HasFocus())
                                        Thread.Sleep(30);

                                    Thread.Sleep(LifeOutOfFocus);

                                    if (!HasFocus())
                                    {
                                        FadeOut(300, () =>
                                        {
                                            VisualStates.CurrentVisualState.Opacity = 0;
                                            // The fade callback interrupts the watcher, which ends
                                            // its loop through ThreadInterruptedException, and
                                            // clears the field so the next BasePaint of a visible
                                            // control can start a new one.
                                            focusSensitivityThread?.Interrupt();
                                            focusSensitivityThread = null;
                                            // A RectangularPatch is also removed from the form's
                                            // Dialogs list once faded.
                                            if (this is RectangularPatch)
                                                ParentForm?.Dialogs.Remove((RectangularPatch)this);

                                        });

                                    }
                                }
                                catch (ThreadInterruptedException)
                                {
                                    return;
                                }
                            }
                        });
                        focusSensitivityThread.IsBackground = true;
                        focusSensitivityThread.Start();
                    }
                }


            }
            // Only the control's own flag is cleared; each child clears its own in its BasePaint
            // call.
            _needsToRedraw = false;
            OnPaint(hyg, debugS);
            var s = DateTime.Now;
            // Sorted by ascending ZOrder, so higher values are drawn later and end up on top.
            List<DXControl> sorted = this.GetDXControlsZOrdered();
            for (int i = 0; i < sorted.Count; i++)
            {
                var con = sorted[i];
                var x = con.CurrentVisualState.Left;
                var y = con.CurrentVisualState.Top;
                var o = con.CurrentVisualState.Opacity;
                // The child is drawn at its opacity times this control's, then restored. A parent
                // at 0.5 with a child at 0.8 draws the child at 0.4. The product passes down the
                // tree because this control's own opacity was already multiplied in the same way.
                con.CurrentVisualState.Opacity = o * CurrentVisualState.Opacity;
                // The clip is set before the shift, in this control's coordinates:
                // ClipDrawingOutsideBounds clips to the child's own rectangle, otherwise to this
                // control's rectangle at the origin. Example: a 200x100 parent and a 100x30 child
                // at (150,20) clipped to the parent lose the child's right 50 px.
                if (con.ClipDrawingOutsideParent || con.ClipDrawingOutsideBounds)
                {
                    // In right-to-left mode the canvas itself is mirrored, so the clip rectangle
                    // is the same as in left-to-right mode.
                    hyg.SetClippingRegion(con.ClipDrawingOutsideBounds ? con.Left : 0,
                            con.ClipDrawingOutsideBounds ? con.Top : 0, con.ClipDrawingOutsideBounds ? con.Width : Width, con.ClipDrawingOutsideBounds ? con.Height : Height);
                }
                hyg.TranslateTransform(x, y);

                con.BasePaint(hyg, debugS);

                // The shift is undone after each child so every sibling's offset is measured from
                // this control's origin.
                hyg.TranslateTransform(-x, -y);
                if (con.ClipDrawingOutsideParent || con.ClipDrawingOutsideBounds) hyg.ResetClippingRegion();
                con.CurrentVisualState.Opacity = o;



            }
            AfterPaint(hyg, debugS);
            var e = DateTime.Now;
            // The child-painting time is written to the debug text only for a control with this
            // exact name.
            if (this.Name == "Angular Displacement Icon")
                debugS.AppendLine("IC: " + (e - s).TotalMilliseconds);
        }

        public virtual void Dispose()
        {
        }

        /// <summary>
        /// The setter writes the current state only; the other states keep their positions, unlike
        /// VisualStates.SetLocation.
        /// </summary>
        public PointF Location { get { return new PointF(CurrentVisualState.Left, CurrentVisualState.Top); } set { CurrentVisualState.Left = value.X; CurrentVisualState.Top = value.Y; } }
        public VisualStateCollection VisualStates { get; private set; }
        /// <summary>
        /// Higher values are painted later and hit-tested first; List.Sort does not keep the list
        /// order between equal values.
        /// </summary>
        public int ZOrder { get; set; } = 0;
        public VisualState CurrentVisualState { get { return VisualStates.CurrentVisualState; } }

        /// <summary>
        /// Bounds of the <see cref="DXControl"/> on the top parent (Dialog)
        /// </summary>
        public virtual RectangleF BoundsOnTopParent
        {
            get
            {
                // Adds up the Left/Top offsets of every ancestor. A child at (10,5) inside a
                // parent at (100,50) on the form gives (110,55).
                PointF parentOffset = new PointF();

                if (Parent != null)
                    parentOffset = Parent.BoundsOnTopParent.Location;
                return new RectangleF(CurrentVisualState.Left + parentOffset.X, CurrentVisualState.Top + parentOffset.Y, CurrentVisualState.Width, CurrentVisualState.Height);
            }
        }
        public bool TopParentBoundsContains(Point point)
        {
            return TopParentBoundsContains(new PointF(point.X, point.Y));
        }
        public virtual bool TopParentBoundsContains(PointF point)
        {
            // The point is turned about the control's centre by minus its rotation, in degrees,
            // and then tested against the unrotated rectangle. Example: a 100x20 control at (0,0)
            // turned 90 degrees; point (50,40) maps to (80,10), which is inside, though the
            // unrotated box would miss it.
            float cx6 = BoundsOnTopParent.X + BoundsOnTopParent.Width / 2;
            float cy6 = BoundsOnTopParent.Y + BoundsOnTopParent.Height / 2;
            float x = point.X - cx6;
            float y = point.Y - cy6;
            double theta = Math.Atan2(y, x);
            theta -= (Math.PI / 180) * VisualStates.CurrentVisualState.Rotation;
            float r = (float)Math.Sqrt(x * x + y * y);
            var nx = cx6 + r * Math.Cos(theta);
            var ny = cy6 + r * Math.Sin(theta);
            var b = BoundsOnTopParent.Contains((float)nx, (float)ny);
            // With ClipDrawingOutsideParent the mapped point must also fall inside the parent's
            // rectangle.
            if (ClipDrawingOutsideParent && Parent != null)
                if (!Parent.BoundsOnTopParent.Contains((float)nx, (float)ny))
                    b = false;
            return b;

        }


        public void ProcessMouseMove_DropZoneOnly(object sender, MouseEventArgs e)
        {
            // Passes the move only to DropZone descendants of visible controls, topmost first,
            // with no filter. Unlike ProcessMouseMove, it does not stop at the first control that
            // handles it.
            if (!IsVisible()) return;
            if (this is DropZone)
                this.ProcessMouseMove(sender, e, null);
            else
            {
                List<DXControl> zList = GetDXControlsZOrdered(DXControls);
                for (int i = zList.Count - 1; i >= 0; i--)
                    zList[i].ProcessMouseMove_DropZoneOnly(sender, e);
            }
        }


        bool ContainsAChild(DXControl con)
        {

            // Searches the whole subtree, direct children first, then each child's descendants.
            foreach (var dxc in CopyLocked(DXControls))
                if (dxc == con) return true;
            foreach (var dxc in CopyLocked(DXControls).FindAll(c => c != null))
                if (dxc.ContainsAChild(con)) return true;
            return false;

        }

        public virtual bool ProcessMouseMove(object sender, MouseEventArgs e, DXControl filter)
        {
            // Returns true once a control in this subtree takes the move. A non-null filter limits
            // event delivery to that control or to a control holding a press; the filtered control
            // is processed even while hidden.
            if (!IsVisible() && filter!=this) return false;
            if (ParentForm == null) return false;
            bool ClipByParent = false;
            // With ClipDrawingOutsideBounds and no press held, a mouse outside the unrotated
            // bounds hides the control and its children from this move.
            if (ClipDrawingOutsideBounds && !wentDownInBounds)
            {
                if (!BoundsOnTopParent.Contains(MousePosition))
                    ClipByParent = true;
            }

            // The clip does not apply to the filter control or to any ancestor of it, so a
            // filtered move can still reach it.
            if (filter == this || ContainsAChild(filter)) ClipByParent = false;
            if (TopParentBoundsContains(e.Location) && CanReceiveMouseMove && !ClipByParent)
            {

                // Tells the parent which child is now under the mouse; the previously recorded
                // sibling gets its leave first.
                if (Parent != null)
                {
                    if (Parent.sisterControlUnderMouseMove != null && Parent.sisterControlUnderMouseMove != this)
                        Parent.sisterControlUnderMouseMove.NotifyMouseLeave(this, e);
                    Parent.sisterControlUnderMouseMove = this;
                }
           }
            // Children are searched topmost first unless this control is the filter or holds a
            // press; the first one that takes the move ends the search.
            if (filter!=this && !wentDownInBounds && !ClipByParent)
            {
                List<DXControl> zList = this.GetDXControlsZOrdered();
                for (int i = zList.Count - 1; i >= 0; i--)
                if (zList[i].ProcessMouseMove(sender, e, filter))
                {

                    return true;
                }
            }
            // Reached only when no child took the move, so no child of this control is under the
            // mouse any more.
            sisterControlUnderMouseMove = null;
            if (filter == null || filter==this || wentDownInBounds)
            {
                
                // Event coordinates are made relative to the control's top-left on the form: a
                // control at (110,55) and a mouse at (130,60) give (20,5).
                var tmpE = new MouseEventArgs(e.Button, e.Clicks, (int)(e.X - BoundsOnTopParent.X), (int)(e.Y - BoundsOnTopParent.Y), e.Delta);

                if ((TopParentBoundsContains(e.Location) || wentDownInBounds) && CanReceiveMouseMove && !ClipByParent)
                {
                    // First move inside: if allowed, animate into the hover state over 150 ms,
                    // remember the form cursor for NotifyMouseLeave, then raise enter.
                    if (lastwasOutside)
                    {
                        lastwasOutside = false;
                        if (VisualStates.MouseHoverState.AllowAutoTransition) 
                            VisualStates.AnimateInto(VisualStates.MouseHoverState, MouseEnterAnimation, 150);
                        cursorBkp = ParentForm.Cursor;
                        NotifyMouseEnter(this, tmpE);
                    }
                    else 
                    {
                        // For a control with AllowGhost, a move while pressed after the enter
                        // starts a ghost drag once. Clearing wentDownInBounds lets go of the
                        // press, and the form is asked to show the ghost.
                        if (AllowGhost)
                        {
                            if (ParentForm.GhostControl!=this && wentDownInBounds)
                            {
                                wentDownInBounds = false;
                                ParentForm.ShowAsGhost(this);
                            }
                        }
                    }

                    NotifyMouseMove(this, tmpE);
                    if (ClickThrough) return false;
                    return true;
                }
                else if (!lastwasOutside)
                {
                    lastwasOutside = true;
                    if (!wentDownInBounds) NotifyMouseLeave(this, tmpE);
                    NotifyMouseMove(this, tmpE);
                }
            }

            return false;

        }
        public virtual bool ProcessMouseWheel(object sender, MouseEventArgs e,DXControl filter)
        {
            // Same search order as ProcessMouseMove, without the clipping or enter/leave tracking.
            // The control must opt in through CanReceiveMouseScroll, which starts false.
            if (!IsVisible() && filter != this) return false;
            if (filter != this && !wentDownInBounds)
            {
                List<DXControl> zList = this.GetDXControlsZOrdered();
                for (int i = zList.Count - 1; i >= 0; i--)
                    if (zList[i].ProcessMouseWheel(sender, e, filter))
                    {
                        return true;
                    }
            }
 
          
            if (filter ==null || filter==this || wentDownInBounds)
            {
                var tmpE = new MouseEventArgs(e.Button, e.Clicks, (int)(e.X - BoundsOnTopParent.X), (int)(e.Y - BoundsOnTopParent.Y), e.Delta);

                if ((TopParentBoundsContains(e.Location) || wentDownInBounds) && CanReceiveMouseScroll)
                {
                    NotifyMouseWheel(this, tmpE);
                    return true;
                }
            }


            return false;
        }

        /// <summary>
        /// Mouse position at the press. A click counts only when the release is under 5 px away: a
        /// press at (100,100) and a release at (103,104) are exactly 5 apart, so no click is
        /// raised.
        /// </summary>
        PointF wentDownAt = new PointF(0, 0);
        public virtual bool ProcessMouseClick(object sender, MouseEventArgs e, DXControl filter)
        {
            if (!IsVisible() && filter != this) return false;
            // Children are searched topmost first. When the filter is a ClickThrough child, the
            // filter is cleared and this control decides from the mouse position whether it holds
            // the press, so the click falls through to the control beneath.
            if (filter !=this)
            {
                List<DXControl> zList = this.GetDXControlsZOrdered();
                for (int i = zList.Count - 1; i >= 0; i--)
                {
                    if (zList[i].ProcessMouseClick(this, e,filter))
                        return true;
                    if (zList[i].ClickThrough)
                    {
                        if (filter== zList[i])
                        {
                            filter = null;
                            wentDownInBounds = TopParentBoundsContains(e.Location);
                            wentDownAt = MousePosition;
                        }
                    }
                }

            }
            if ((filter == null || filter==this) && CanReceiveMouseClick)
            {
                // Only the control holding the press reacts: it animates into its pressed state
                // over 100 ms and raises the click when the mouse stayed within 5 px.
                if (wentDownInBounds)
                {
                    if (VisualStates.MouseDownState.AllowAutoTransition)
                        VisualStates.AnimateInto(VisualStates.MouseDownState, MouseClickAnimation,100);
                    if (Math.Sqrt(Math.Pow(wentDownAt.X - MousePosition.X,2)+ Math.Pow(wentDownAt.Y - MousePosition.Y, 2))<5)
                        NotifyClick(this, e);
                    if (this.ClickThrough) return false;
                    return true;
                }
            }
            return false;
        }
        public DXControlBehaviour Behaviour { get; private set; }

        public virtual DXControl ProcessMouseDown(object sender, MouseEventArgs e)
        {
            // Returns the deepest, topmost visible control under the mouse that accepts clicks, or
            // null. Each ancestor on the way back sets hasMouseDownFocus too.
            if (!IsVisible()) return null;
            bool ClipByParent = false;
            if (ClipDrawingOutsideBounds && !wentDownInBounds)
            {
                if (!BoundsOnTopParent.Contains(MousePosition))
                    ClipByParent = true;
            }
            List<DXControl> zList = this.GetDXControlsZOrdered();
            for (int i = zList.Count - 1; i >= 0; i--)
            {
                // When this control clips itself and the mouse is outside it, children are skipped
                // whenever the point also lies outside this control, their parent.
                if (ClipByParent && Parent!=null)
                if (!zList[i].Parent.BoundsOnTopParent.Contains(e.Location)) continue;
                var c = zList[i].ProcessMouseDown(this, e);
                if (c!=null)
                {
                    hasMouseDownFocus = true;
                    return c;
                }

            }
            // No child took the press, so this control takes it: pressed-state animation, event,
            // press point and held-press flag.
            if (TopParentBoundsContains(e.Location) && CanReceiveMouseClick && !ClipByParent)
            {
                if (VisualStates.MouseDownState.AllowAutoTransition)
                    VisualStates.AnimateInto(VisualStates.MouseDownState, VisualState.MixType.Linear, 100);
                NotifyMouseDown(sender, e);
                wentDownAt = MousePosition;
                this.wentDownInBounds = true;
                hasMouseDownFocus = true;
                return this;
            }
            else return null;
        }
        public virtual void ProcessMouseUp(object sender, MouseEventArgs e, DXControl filter)
        {
            if (!IsVisible() && filter != this) return;
            // Unlike the other input methods, every child gets the up event and none stops the
            // search.
            if (filter != this)
            {
                List<DXControl> zList = this.GetDXControlsZOrdered();
                for (int i = zList.Count - 1; i >= 0; i--)
                {
                    zList[i].ProcessMouseUp(this, e, filter);
                }
            }
            if (filter== this || filter == null)
            {
                // Any control under the mouse or holding the press raises up and, when its
                // mouse-down state allows auto transition, animates into its hover state.
                if (TopParentBoundsContains(e.Location)  || wentDownInBounds)
                {
                    if (VisualStates.MouseDownState.AllowAutoTransition)
                        VisualStates.AnimateInto(VisualStates.MouseHoverState, VisualState.MixType.Linear, 100);
                    NotifyMouseUp(sender, e);
                }
            }
       
            // Cleared on every visible control the call reaches, which ends every held press in
            // the subtree.
            wentDownInBounds = false;
        }
        public void DrawGhost(HybridGraphics g, StringBuilder debugS)
        {
            // Paints only this control's own content through OnPaint, with no children, on a state
            // copy made by CloneWithOpacity, then puts the saved opacity back and copies the state
            // again.
            var opacity = CurrentVisualState.Opacity;
            this.VisualStates.CurrentVisualState = this.VisualStates.CurrentVisualState.CloneWithOpacity();
            OnPaint(g, debugS);
            CurrentVisualState.Opacity = opacity;
            this.VisualStates.CurrentVisualState = VisualStates.CurrentVisualState.CloneWithOpacity();
        }
        public event MouseEventHandler OnMouseMove;
        public event MouseEventHandler OnMouseEnter;
        public event MouseEventHandler OnMouseLeave;
        public event MouseEventHandler OnClick;
        /// <summary>
        /// Another name for OnClick; subscribers are added to and removed from the same event.
        /// </summary>
        public event MouseEventHandler OnMouseClick { add { OnClick += value; } remove { OnClick -= value; } }
        public event MouseEventHandler OnMouseWheel;

        public event MouseEventHandler OnMouseDown;
        public event MouseEventHandler OnMouseUp;
        public event MouseEventHandler OnDragStarted;
        public event MouseEventHandler OnDragged;
        public void NotifyMouseMove(object sender, MouseEventArgs e)
        {
            OnMouseMove?.Invoke(sender, e);
        }
        public void NotifyMouseEnter(object sender, MouseEventArgs e)
        {
            OnMouseEnter?.Invoke(sender, e);
            // Hover counts as focus for HasFocus, so a control under the mouse keeps its
            // out-of-focus timer from running.
            hasMouseDownFocus = true;
        }
        public void NotifyMouseLeave(object sender, MouseEventArgs e)
        {
            // Resets the edge detector and, if allowed, animates back to the normal state over 300
            // ms. A control with its own cursor puts back the form cursor saved on enter. Leave
            // also ends the focus flag.
            lastwasOutside = true;
            if (VisualStates.NormalVisualState.AllowAutoTransition) VisualStates.AnimateInto(VisualStates.NormalVisualState, VisualState.MixType.EaseInEaseOut, 300);
            if (Cursor!=Cursors.No)
            {
                ParentForm.Cursor = cursorBkp;
            }
            OnMouseLeave?.Invoke(sender, e);
            hasMouseDownFocus = false;
        }

        public void NotifyDragged(float dx,float dy)
        {
            // X and Y carry the offsets truncated to whole pixels and Delta the rounded distance:
            // dx 3.7 and dy 4 give X 3, Y 4, Delta 5.
            OnDragged?.Invoke(this,new MouseEventArgs(MouseButtons.None,0,(int)dx,(int)dy,(int)Math.Round(Math.Sqrt(dx*dx+dy*dy))));
        }
        public void NotifyDragStarted()
        {
            // X and Y carry the absolute mouse position at the press, not an offset.
            OnDragStarted?.Invoke(this, new MouseEventArgs(MouseButtons.None, 0, (int)MousePosition.X,(int)MousePosition.Y, 0));
        }
        public void NotifyClick()
        {
            // A code-driven left click at (0,0) that goes through the same double-click detection.
            NotifyClick(this, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 1));
        }
        public event MouseEventHandler OnMouseDoubleClick;
        DateTime lastClickAt = DateTime.MinValue;
        /// <summary>
        /// A click that follows the previous one within 500 ms also raises OnMouseDoubleClick.
        /// </summary>
        public void NotifyClick(object sender, MouseEventArgs e)
        {
            OnClick?.Invoke(sender, e);
            var now = DateTime.Now;
            // After a double click the timestamp is reset, so a third quick click starts a new
            // pair: clicks at 0, 300 and 600 ms raise one double click, at 300.
            if ((now - lastClickAt).TotalMilliseconds < 500)
            {
                lastClickAt = DateTime.MinValue;
                OnMouseDoubleClick?.Invoke(sender, new MouseEventArgs(e.Button, 2, e.X, e.Y, e.Delta));
            }
            else lastClickAt = now;
        }
        public void NotifyMouseWheel(object sender, MouseEventArgs e)
        {
            OnMouseWheel?.Invoke(sender, e);
        }
        public void NotifyMouseDown(object sender, MouseEventArgs e)
        {
            OnMouseDown?.Invoke(sender, e);
        }
        public void NotifyMouseUp(object sender, MouseEventArgs e)
        {
            OnMouseUp?.Invoke(sender, e);
        }
        public override string ToString()
        {
            // Builds the path from the root down, joined by " > ", using the first element
            // DecodeUniversalText returns for each name.
            return (Parent == null ? "" : Parent.ToString() + " > ") + MultilingualText.DecodeUniversalText(Name)[0];
        }

        public virtual void ProcessKeyDown(KeyEventArgs e)
        {
        }

        public virtual void ProcessKeyUp(KeyEventArgs e)
        {
        }

        public virtual void ProcessKeyPress(KeyPressEventArgs e)
        {
        }

        public virtual DXControl CreateGhost()
        {
            // Needs a subclass Clone, as the base one throws. A 100x40 control at (10,10) gives a
            // ghost at (7,7) whose hover state sits at (4,4), sized 106x46, with a spread shadow.
            var ghost = this.Clone();
            ghost.VisualStates.IncrementLocation(-3, -3);
            var clone = ghost.CurrentVisualState.Clone();
            clone.Width += 6;
            clone.Height += 6;
            clone.ShadowDistance = 0;
            clone.ShadowSpread = 15;
            clone.ShadowColor = Color.FromArgb(80, 0, 0, 0);
            clone.Top -= 3;
            clone.Left -= 3;
            ghost.VisualStates.SetupMouseHover(clone, null);
            return ghost;
        }
        public List<DXControl> GetDXControlsZOrdered()
        {
            // Returns a snapshot, so callers can walk it while other threads change the list.
            return GetDXControlsZOrdered(this.DXControls);
        }
        /// <summary>
        /// A copy of the list taken under its lock, as input threads add and remove its items.
        /// </summary>
        public static List<T> CopyLocked<T>(List<T> list) { lock (list) return list.ToList(); }
        public static List<DXControl> GetDXControlsZOrdered(List<DXControl> DXControls)
        {
            List<DXControl> zList = new List<DXControl>();
            // The copy is taken under the list's lock, as input threads add and remove controls
            // while the paint walks them.
            lock (DXControls) zList.AddRange(DXControls);
            // Ascending ZOrder; null entries compare equal to everything. Paint walks the result
            // forward and the input methods walk it backward, topmost first.
            zList.Sort((c1, c2) =>
           {
               if (c1 == null || c2 == null) return 0;else
               if (c1.ZOrder > c2.ZOrder) return 1;
               else if (c1.ZOrder < c2.ZOrder) return -1;
               else return 0;
           });
            return zList;
        }

        public virtual DXControl Clone()
        {
            // The base throws, so CreateGhost works only on subclasses that override this.
            throw new NotImplementedException();
        }
        /// <summary>
        /// At most one watcher per control; BasePaint starts it and the fade-out callback clears
        /// it.
        /// </summary>
        Thread focusSensitivityThread = null;


        /// <summary>
        /// Set while the control holds the mouse, through a press or a hover; used to decide whether it still has focus.
        /// </summary>
        bool hasMouseDownFocus = false;
        public ResizerContainer Resizer { get;private set; } = null;

        public void DettachResizer()
        {
            // The resizer is taken out of the child list before the reference is dropped.
            if (Resizer != null)
            {
                this.RemoveDXControl(Resizer);
            }
            Resizer = null;
        }

        public ResizerContainer AttachResizer(RectangleF resizerBounds, DXDimensionResizer.ResizeTarget targets, float gridSize = 50)
        {
            // At most one resizer: while one is attached, the new arguments are ignored and the
            // existing one is returned.
            if (Resizer != null) return Resizer;
            Resizer = new ResizerContainer("resizer", this.SharedResources, resizerBounds, targets, gridSize: gridSize);
            // ZOrder 50 puts it above children with lower values, both in painting and in hit
            // testing.
            Resizer.ZOrder = 50;
            this.AddDXControl(Resizer);
            return Resizer;
        }

        public virtual string TutorialID { get; set; } = null;
        public virtual Dictionary<string, Action> TutorialActions { get; private set; } = new Dictionary<string, Action>();

        public Bitmap2 TakeBitmap(float scale = 1)
        {
            // The bitmap is Width and Height times scale, truncated. The tree is painted at the
            // canvas origin, so this control's own Left/Top have no effect. BasePaint may also
            // start the out-of-focus watcher.
            Bitmap2 bmp = new Bitmap2((int)(Width * scale), (int)(Height * scale));
            var hyg = HybridGraphics.FromGDI(System.Drawing.Graphics.FromImage(bmp));
            hyg.ScaleTransform(scale, scale);
            this.BasePaint(hyg, new StringBuilder());
            hyg.Flush();
            return bmp;
        }


       
        public void AllignCentersHorizontally(float offset,params DXControl[] controls)
        {
            for (int i = 0; i < controls.Length; i++)
            {
                var control = controls[i];
                 // The Height/2 terms cancel, so each control's top becomes offset minus half its
                 // height, centring it on y = offset whatever this control's height is.
                 control.VisualStates.SetTop(Height / 2 - control.Height / 2 - Height / 2 + offset);
            }
        }
        public void AbsoluteAllignCentersHorizontally(float offset, params DXControl[] controls)
        {
            for (int i = 0; i < controls.Length; i++)
            {
                var control = controls[i];
                // The null-conditional call skips null entries, argument included; the centre
                // lands on y = offset.
                control?.VisualStates.SetTop(-control.Height / 2 + offset);
            }
        }
        public void DistributeAndFitHorizontally(float padding,params DXControl[] controls)
        {
            float offset = 0;
            // Equal widths that fill this control with the padding between them: width 300,
            // padding 10 and three controls give 93.33 each at lefts 0, 103.33 and 206.67.
            float eachWidth = (Width - padding * (controls.Length - 1)) / controls.Length;
            for (int i = 0; i < controls.Length; i++)
            {
                var control = controls[i];
                control.VisualStates.SetLeft(offset);
                control.VisualStates.SetWidth(eachWidth);
                offset += eachWidth+padding;
            }
        }
        public void CenterAllignCentersHorizontally(float offset, params DXControl[] controls)
        {
            // Shifts the target line to this control's middle, so offset 0 centres the controls on
            // it.
            AbsoluteAllignCentersHorizontally(offset+Height/2, controls);
        }
        public void CenterAllignCentersHorizontally(params DXControl[] controls)
        {
            CenterAllignCentersHorizontally(0, controls);
        }
        public void LeftAllignCentersVertically(int offset, params DXControl[] controls)
        {
            for (int i = 0; i < controls.Length; i++)
            {
                var control = controls[i];
                // Sets each left to half the control's width plus offset: width 40 and offset 10
                // give 30.
                control.VisualStates.SetLeft(control.Width / 2 + offset);
            }
        }
        public void CenterAllignCentersVertically(params DXControl[] controls)
        {
            for (int i = 0; i < controls.Length; i++)
            {
                var control = controls[i];
                // Centres each control across this control's width.
                control.VisualStates.SetLeft(Width / 2 - control.Width / 2);
            }
        }
        public void DistributeHorizontally(params DXControl[] controls)
        {
            var l = controls.ToList();
            // Null entries are dropped first; the gaps before, between and after the controls are
            // equal.
            l.RemoveAll(c => c == null);
            controls = l.ToArray();
            float total = controls.Sum(dxc => dxc.Width);
            float padding = (Width - total) / (controls.Length + 1);
            for (int i = 0; i < controls.Length; i++)
            {
                var control = controls[i];
                // Each left is the padding plus the previous control's Right, read after that
                // control was moved. Width 300 and two 50-wide controls give padding 66.67 and
                // lefts 66.67 and 183.33, when SetLeft moves the current state at once.
                control.VisualStates.SetLeft(padding+(i==0?0: controls[i - 1].Right));
            }
        }
        public void DistributeVertically(params DXControl[] controls)
        {
           // The same spacing as DistributeHorizontally, top to bottom, without dropping null
           // entries.
           var total = controls.Sum(dxc => dxc.Height);
            var padding = (Height - total) / (controls.Length + 1);
            for (int i = 0; i < controls.Length; i++)
            {
                var control = controls[i];
                control.VisualStates.SetTop(padding+ (i==0 ?0: controls[i - 1].Bottom));
            }
        }


        /// <summary>
        /// Exposes the direct children to diagnostics; the list is read without its lock.
        /// </summary>
        public IDiagnosable[] GetInnerElements => DXControls.Select(dxc=>dxc).ToArray();


        public void SetupBehaviour(DXControlBehaviour b)
        {
            this.Behaviour = b;
            // Radio-button behaviour: a click thickens this control's border to 1 and thins the
            // borders of the other radio buttons under the same parent with the same ZOrder to 0,
            // each over 300 ms.
            if (b== DXControlBehaviour.RadioButton)
            {
                this.VisualStates.SetupMouseHover(VisualPresets.EnlargeWithBorder, null, null);
                this.VisualStates.SetupMouseClick(VisualPresets.EnlargeWithBorder, null, null);
                this.OnClick += (s, e) =>
                {
                    if (this.Parent == null)
                    {
                        return;
                    }
                    // Only siblings with the radio-button behaviour and the same ZOrder as this
                    // control take part; the Distinct loop skips every other ZOrder.
                    var respective = this.Parent.DXControls.FindAll(dxc => dxc.Behaviour == DXControlBehaviour.RadioButton);
                    foreach (var rzOrder in respective.Select(_rb => _rb.ZOrder).Distinct())
                    {
                        if (this.ZOrder != rzOrder) continue;
                        foreach (var rb in respective.FindAll(_rb => _rb.ZOrder == rzOrder))
                        {
                            if (rb == this) continue;
                            var cl = rb.CurrentVisualState.Clone();
                            cl.BorderThickness = 0;
                            // Once a sibling's animation ends, its normal state gets border 0 and
                            // its hover state border 1, so hovering a deselected button still
                            // shows a thin border.
                            cl.OnAnimationComplete += (s2,e2)=>
                            {
                                rb.VisualStates.SetBorderThickness(0);
                                rb.VisualStates.NormalVisualState.BorderThickness = 0;
                                rb.VisualStates.MouseHoverState.BorderThickness = 1;

                            };

                            rb.VisualStates.AnimateInto(cl,VisualState.MixType.Linear,300);

                            // This control's own border animation is started once for each other
                            // member of the group.
                            cl = this.CurrentVisualState.Clone();
                            cl.BorderThickness = 1;
                            cl.OnAnimationComplete += (s2, e2) =>
                              {
                                  VisualStates.SetBorderThickness(1);

                              };
                            this.VisualStates.AnimateInto(cl, VisualState.MixType.Linear, 300);
                        }
                    }
                };
            }
        }

        public void BringOnTop()
        {
            if (this.Parent == null) return;
            // One above the highest sibling value, this control's own included, so repeated calls
            // keep climbing: siblings at 0, 2 and 5 give 6.
            ZOrder = Parent.DXControls.Max(c => c.ZOrder) + 1;
        }
        /// <summary>
        /// Places this control above all of its siblings, or above all the controls of the form
        /// when it sits directly on the form.
        /// </summary>
        public void BringToFront()
        {
            // A control without a parent is compared with every control on the form.
            if (Parent == null && ParentForm != null && ParentForm.DXControls.Count > 0)
                ZOrder = ParentForm.DXControls.Max(c => c.ZOrder) + 1;
            else BringOnTop();
            NeedsToRedraw = true;
        }
        /// <summary>
        /// Changes one value of the control by its name: "image" takes the name of the image to
        /// show in the normal state, "text" the text to show.
        /// </summary>
        public void UpdateValue(string key, string value)
        {
            if (key == "image")
            {
                // The image is also put into the current state so it shows at once; a key other
                // than "image" or "text" only marks the control for redraw.
                VisualStates.NormalVisualState.Image = SharedResources.GetDXImage(value);
                VisualStates.CurrentVisualState.Image = VisualStates.NormalVisualState.Image;
            }
            else if (key == "text") VisualStates.SetText(value);
            NeedsToRedraw = true;
        }

        public virtual void WriteDiagnosticData(DataSaver saver)
        {
            // Records the name and the bounds on the top parent, through RectangleF.ToString.
            saver.Args["name"] = this.Name;
            saver.Args["Bounds"] = this.BoundsOnTopParent.ToString();
        }


        public event EventHandler OnGhostStarted;
        /// <summary>
        /// Internal, so only code in this assembly can raise the ghost start and cancel events.
        /// </summary>
        internal void NotifyGhostStarted()
        {
            OnGhostStarted?.Invoke(this, new EventArgs());
        }
        public event EventHandler OnGhostCancelled;
        internal void NotifyGhostCancelled()
        {
            OnGhostCancelled?.Invoke(this, new EventArgs());
        }

    }
}
