/*
 * Builds message boxes that are drawn inside a parent form and lays them out in one of four
 * shapes: a movable centred dialog, a corner notification with a coloured style strip, a
 * transparent full-screen panel, or a tooltip whose bounds the caller places. A static Build
 * overload creates the title, message and image patches and wires up dragging, relayout on
 * language change and the style sound. Chained setters then add the text, the image, the buttons
 * and any extra controls. One of the Show methods must run last: it re-parses the stored message,
 * word-wraps it, measures every part and positions the children. On first show it also fades the
 * box in and adds it to the parent form's Dialogs or Notifications list, which CloseDialog and the
 * notification timer thread later leave under a shared lock.
 */
using JalnoNor.Graphics;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace JalnoNor.Forms {
    /// <summary>
    /// One instance owns its title, message and image patches plus any buttons and extra controls.
    /// IsOpen keeps it from joining the parent form's lists twice, and maxWidthBkp remembers the
    /// width of the last layout.
    /// </summary>
    public class DXMessageBox : RectangularPatch {
        #region PreSets
        /// <summary>
        /// Each value selects a ready-made box in the Build overload that takes a Preset; a value
        /// not handled there yields an empty box with no sound.
        /// </summary>
        public enum Preset {
            Busy,
            DataSaved,
            ScreenShotSaved,
            WorkspaceSaved,
        }
        #endregion
        #region Styles
        /// <summary>
        /// Only Warn and Error change the notification strip's icon and colour. Normal, Error,
        /// Question, Inform and Extra select the sound played when the box is added, while None and
        /// Warn play nothing.
        /// </summary>
        public enum Style {
            None,
            Inform, Error, Normal, Extra, Question, Warn,
        }
        /// <summary>
        /// Selects a button's text and face colour keys and its hover sound; OK also makes the
        /// button the DefaultOKButton.
        /// </summary>
        public enum ButtonStyle {
            OK,
            Cancel,
            Extra,
        }
        /// <summary>
        /// Break points for Explode during word-wrapping. Whitespace breaks are dropped, while a
        /// dash stays attached to the end of the word before it.
        /// </summary>
        static char[] splitChars = new char[] { ' ', '-', '\t' };

        #endregion
        #region Fields
        /// <summary>
        /// Optional picture between title and message; layouts count its size only when it holds an
        /// image.
        /// </summary>
        RectangularPatch image;
        /// <summary>
        /// Wrapped copy of the message, rebuilt by every layout method. It stays null until one of
        /// them runs, and WarpMessageContentInSetWidth depends on that.
        /// </summary>
        DXString MessageTextToUse;
        #endregion
        #region Properties

        /// <summary>
        /// AddButton clears this on every add and sets it only for an OK-style button, so it points
        /// to the last button added only when that button is OK.
        /// </summary>
        public DXControl DefaultOKButton { get; private set; }
        /// <summary>
        /// Control the box is anchored to. When set, layouts use margins of 20 and padding of 10,
        /// and ShowDialog places the box above this control instead of centring it.
        /// </summary>
        public DXControl ShowAbove { get; private set; }
        /// <summary>
        /// Is a notification or a dialog?
        /// </summary>
        public bool IsNotification { get; private set; } = false;
        /// <summary>
        /// Width reserved at the left of notifications for the Favicon strip; title, image,
        /// message, controls and buttons start to its right.
        /// </summary>
        float notificationIconWidth = 100;
        /// <summary>
        /// Maps each button to its style. The layouts size and place every key and take the hover
        /// sound from the value.
        /// </summary>
        public Dictionary<DXControl, ButtonStyle> ButtonsWithStyle { get; private set; } = new Dictionary<DXControl, ButtonStyle>();
        /// <summary>
        /// Extra controls from AddMessageBoxControl, stacked below the message and above the button
        /// row.
        /// </summary>
        List<DXControl> Controls = new List<DXControl>();
        /// <summary>
        /// Set by the Show methods so that later calls only lay the box out again; cleared by
        /// CloseDialog and by the notification timeout.
        /// </summary>
        public bool IsOpen { get; private set; } = false;
        /// <summary>
        /// The distance of the title, image and message from the land box boundaries
        /// </summary>
        public float SideMargins { get; set; } = 40;
        /// <summary>
        /// Spacing between controls
        /// </summary>
        public float ItemPadding { get; set; } = 30;
        /// <summary>
        /// Button height in dialogs and notifications; full-screen buttons are 1.2 times this. Half
        /// of it is also added to each button's measured text width.
        /// </summary>
        public float ButtonHeight { get; set; } = 40;
        /// <summary>
        /// Moving the form in the duration of the mouse being down, note, if the form is not notification
        /// </summary>
        object movingFormStartedAt = null;
        /// <summary>
        /// Unwrapped message as last passed to SetMessage. Every layout starts again from this
        /// text, so repeated layouts never wrap text that is already wrapped.
        /// </summary>
        string originalMessageString = "";
        /// <summary>
        /// Style-coloured strip that every box creates but only notifications add as a child; the
        /// tooltip Build replaces its image.
        /// </summary>
        public DXControl Favicon { get; private set; }
        public DXControl Title { get; private set; }
        public RectangularPatch Message { get; private set; }
        /// <summary>
        /// Created only by ShowFullScreen to hold the image, the message and the extra controls
        /// between the top and bottom 100 units of the box.
        /// </summary>
        public RectangularPatch ContentContainer { get; private set; }
        /// <summary>
        /// Returns a new list on every read, so adding to that list does not add a button.
        /// </summary>
        public List<DXControl> Buttons { get { return ButtonsWithStyle.Keys.ToList(); } }
        public bool BackgroundIsDark { get; internal set; }
        #endregion
        #region Property Helpers
        /// <summary>
        /// Width passed to the last ShowDialog, ShowNotification or CalculateBoundsAsToolTip,
        /// reused by NotifyRTLChanged; it stays 0 until one of them runs.
        /// </summary>
        int maxWidthBkp = 0;
        /// <summary>
        /// On a language change an open box is laid out again with the width used last: a
        /// notification through ShowNotification, keeping its place, and a dialog through
        /// ShowDialog. Full-screen boxes keep their layout.
        /// </summary>
        private void NotifyRTLChanged() {
            // A closed box has nothing to lay out again, and ShowFullScreen does not store its
            // width in maxWidthBkp.
            if (!IsOpen || IsFullScreenMessageBox)
                return;

            if (ParentForm.Notifications.Contains(this)) {
                // ShowNotification sets the top below the lowest box in the notification list,
                // which now contains this box. The old top is therefore saved and restored after
                // the layout.
                var top = VisualStates.NormalVisualState.Top;
                // IsOpen is still true, so this call only lays the box out again: there is no new
                // fade-in, list entry or timeout thread.
                ShowNotification(maxWidthBkp);
                VisualStates.SetTop(top);
            }
            else
                ShowDialog(maxWidthBkp);
        }
        #endregion
        #region Building a message box
        /// <summary>
        /// Instances come only from the Build overloads, so every box has its title, message and
        /// image children.
        /// </summary>
        protected DXMessageBox(string name, SharedResources themedResources, VisualState visualState) : base(name, themedResources, visualState) { }
        /// <summary>
        /// Tooltip box for a control. It is built as a Normal notification, so it gets the icon
        /// strip, 8-unit spacing and the normal sound when shown.
        /// </summary>
        public static DXMessageBox Build(SharedResources themedResources, DXControl tooltipOf, DXImage favicon) {
            DXMessageBox i = Build(themedResources, Style.Normal, true);
            i.ShowAbove = tooltipOf;
            i.Favicon.VisualStates.SetImage(favicon);
            // The image is set before this check, so a null favicon only removes the strip.
            // CalculateBoundsAsToolTip then finds no image and drops the icon offset.
            if (favicon == null)
                i.RemoveDXControl(i.Favicon);
            return i;
        }
        /// <summary>
        /// Static and shared by every Busy box built afterwards; null means the Busy title is taken
        /// from the shared text resources.
        /// </summary>
        static string alternatebusyString_ = null;
        public static string AlternateWaitString { set { alternatebusyString_ = value; } }
        /// <summary>
        /// <see cref="Preset"/>
        /// </summary>
        public static DXMessageBox Build(SharedResources SharedResources, Preset preset, string message = "", bool messageIsKey = false) {
            if (preset == Preset.Busy) {
                // Busy box: its spinner image requests a redraw of the box on each frame, and the
                // box is marked CantCloseDialog. The message stays empty when the argument parses
                // to the same text as an empty string. Otherwise it is the parsed argument, or the
                // shared wait text when messageIsKey is true.
                DXMessageBox busy = Build(SharedResources, Style.Normal, false).SetTitle(alternatebusyString_ == null ? (string)SharedResources.GetDXText("physlogger is busy") : alternatebusyString_).SetImage("spinner big", true).SetMessage(message == (string)MultilingualText.Parse(SharedResources, "") ? MultilingualText.Parse(SharedResources, "") : !messageIsKey ? MultilingualText.Parse(SharedResources, message) : SharedResources.GetDXText("wait a moment"));
                busy.CantCloseDialog = true;
                return busy;
            }
            else if (preset == Preset.DataSaved) {
                // The message argument is a full file path, but the box shows only its file name
                // without extension. Open starts the file through the shell and Show in explorer
                // starts its folder. A failure to start is logged as a handled exception and not
                // rethrown. Both buttons also close the box, and the close runs before the action
                // because its handler is subscribed first.
                DXMessageBox mb = Build(SharedResources, Style.Normal, true)
                    .SetTitle("Data Saved")
                    .SetMessage("The data file has been saved as \"" + Path.GetFileNameWithoutExtension(message) + "\"")
                    .AddButton("Open", ButtonStyle.OK, () => { try { Process.Start(new ProcessStartInfo(message) { UseShellExecute = true }); } catch (Exception e) { JalnoNor.SharedResources.EventLogs.LogEvent(JalnoNor.SharedResources.EventLogs.LogType.Exception_Handled, "explorer", e.Message); } })
                    .AddButton("Show in explorer", ButtonStyle.Extra, () => { try { Process.Start(new ProcessStartInfo(Path.GetDirectoryName(message)) { UseShellExecute = true }); } catch (Exception e) { JalnoNor.SharedResources.EventLogs.LogEvent(JalnoNor.SharedResources.EventLogs.LogType.Exception_Handled, "explorer", e.Message); } });
                return mb;
            }
            else if (preset == Preset.ScreenShotSaved) {
                // Same pattern as the data-saved box, here for a screenshot path.
                DXMessageBox mb = Build(SharedResources, Style.Normal, true)
                    .SetTitle("Screen Shot Taken")
                    .SetMessage("A screen shot has been saved in the file \"" + Path.GetFileNameWithoutExtension(message) + "\"")
                    .AddButton("Open", ButtonStyle.OK, () => { try { Process.Start(new ProcessStartInfo(message) { UseShellExecute = true }); } catch (Exception e) { JalnoNor.SharedResources.EventLogs.LogEvent(JalnoNor.SharedResources.EventLogs.LogType.Exception_Handled, "explorer", e.Message); } })
                    .AddButton("Show in explorer", ButtonStyle.Extra, () => { try { Process.Start(new ProcessStartInfo(Path.GetDirectoryName(message)) { UseShellExecute = true }); } catch (Exception e) { JalnoNor.SharedResources.EventLogs.LogEvent(JalnoNor.SharedResources.EventLogs.LogType.Exception_Handled, "explorer", e.Message); } });
                return mb;
            }
            else if (preset == Preset.WorkspaceSaved) {
                // Only the folder button is offered; the message is again a path, shown as its
                // file name without extension.
                DXMessageBox mb = Build(SharedResources, Style.Normal, true)
                    .SetTitle("Workspace Saved")
                    .SetMessage("The workspace was saved in \"" + Path.GetFileNameWithoutExtension(message) + "\"")
                    .AddButton("Show in explorer", ButtonStyle.Extra, () => { try { Process.Start(new ProcessStartInfo(Path.GetDirectoryName(message)) { UseShellExecute = true }); } catch (Exception e) { JalnoNor.SharedResources.EventLogs.LogEvent(JalnoNor.SharedResources.EventLogs.LogType.Exception_Handled, "explorer", e.Message); } });
                return mb;
            }
            else
                return Build(SharedResources, Style.None, false);
        }

        /// <summary>
        /// <para>Title must be added in Title Property as an string constructor</para>
        /// <para>Image must be assigned in Image property of DXMessageBox as a constructor</para>
        /// <para>Message must be assigned in Message property of DXMessageBox</para>
        /// <para>Use <see cref="AddButton(string, ButtonStyle, bool)"/> to add buttons.</para>
        /// </summary>
        /// <param name="isNotification">Is notification type</param>
        public static DXMessageBox Build(SharedResources themedResources, Style style, bool isNotification = false) {
            // Name, fonts and alignment depend on isNotification: notifications get font sizes 24
            // and 18 instead of 30 and 23, 10 units of image-to-text padding and middle-left
            // alignment. The 400 by 300 size is only a start, because the Show methods set the
            // real size.
            DXMessageBox mb = new DXMessageBox(isNotification ? "not" : "mb", themedResources, new VisualState(0, 0, 400, 300, 1)) {
                IsNotification = isNotification,
                Title = new RectangularPatch("title", themedResources, new VisualState { Text = new DXString(themedResources, "") { Text = "", Color = Color.Black, DXFont = themedResources.GetSharedFont(isNotification ? 24 : 30, "CENTURY GOTHIC") } }) { CanReceiveMouseClick = false, CanReceiveMouseMove = false, ImageToTextPadding = isNotification ? 10 : 0, ImageAllignment = isNotification ? RectangularPatch.ContentAllignment.MiddleLeft : RectangularPatch.ContentAllignment.MiddleCenter },
                Message = new RectangularPatch("message", themedResources, new VisualState { Text = new DXString(themedResources, "") { Text = "Message", Color = Color.Black, DXFont = themedResources.GetSharedFont(isNotification ? 18 : 23, "ARIAL") } }) { CanReceiveMouseClick = false, CanReceiveMouseMove = false, ImageToTextPadding = isNotification ? 10 : 0, ImageAllignment = isNotification ? RectangularPatch.ContentAllignment.MiddleLeft : RectangularPatch.ContentAllignment.MiddleCenter },
                image = new RectangularPatch("image", themedResources, new VisualState()) { CanReceiveMouseClick = false, CanReceiveMouseMove = false, ImageToTextPadding = isNotification ? 10 : 0 },
            };
            // The icon and its face colour share one key chosen from the style: warning, error, or
            // ok for every other style. The strip starts as tall as the box and is anchored to its
            // top, bottom and left.
            mb.Favicon = new RectangularPatch("favicon", themedResources,
                new VisualState() {
                    Image = themedResources.GetDXImage(
                        style == Style.Warn ? "notification warning" :
                        style == Style.Error ? "notification error" :
                        "notification ok"
                        ),
                    FaceColor = themedResources.GetColor(
                        style == Style.Warn ? "notification warning" :
                        style == Style.Error ? "notification error" :
                        "notification ok"
                        ),
                    Radius = 8,
                    Height = mb.Height,
                    Width = mb.notificationIconWidth,
                }
            ) { CanReceiveMouseClick = false, CanReceiveMouseMove = false, SuppresCornerRadius = Corners.LeftTop | Corners.LeftBottom, Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left };
            // Every box has these three children. The full-screen layout later moves the message
            // and the image into its content container.
            mb.AddDXControl(mb.Title);
            mb.AddDXControl(mb.Message);
            mb.AddDXControl(mb.image);

            // Notifications get the icon strip, which also forwards drag events, and padding and
            // margins of 8 instead of 30 and 40.
            if (isNotification) {
                mb.AddDXControl(mb.Favicon);
                mb.Favicon.OnMouseDown += mb.Mb_OnMouseDown;
                mb.Favicon.OnMouseMove += mb.Mb_OnMouseMove;
                mb.Favicon.OnMouseUp += mb.Mb_OnMouseUp;
                mb.ItemPadding = 8;
                mb.SideMargins = 8;
            }

            // Dragging is wired on the title, the message and the box itself. Mb_OnMouseDown
            // ignores notifications, so only dialogs can actually move.
            mb.Title.OnMouseDown += mb.Mb_OnMouseDown;
            mb.Title.OnMouseMove += mb.Mb_OnMouseMove;
            mb.Title.OnMouseUp += mb.Mb_OnMouseUp;
            mb.Message.OnMouseDown += mb.Mb_OnMouseDown;
            mb.Message.OnMouseMove += mb.Mb_OnMouseMove;
            mb.Message.OnMouseUp += mb.Mb_OnMouseUp;
            mb.OnMouseDown += mb.Mb_OnMouseDown;
            mb.OnMouseMove += mb.Mb_OnMouseMove;
            mb.OnMouseUp += mb.Mb_OnMouseUp;

            // Every built box subscribes here. NotifyRTLChanged returns at once for boxes that are
            // closed or full-screen.
            themedResources.LanguageChanged += (object s, EventArgs e) => { mb.NotifyRTLChanged(); };

            // The sound hangs on OnDialogAdded, which the Show methods raise only on first show.
            if (style == Style.Normal)
                mb.OnDialogAdded += (object s, EventArgs e) => {
                    themedResources.PlayAudioAsync(mb, "message box normal");
                };
            else if (style == Style.Error)
                mb.OnDialogAdded += (object s, EventArgs e) => {
                    themedResources.PlayAudioAsync(mb, "message box error");
                };
            else if (style == Style.Question)
                mb.OnDialogAdded += (object s, EventArgs e) => {
                    themedResources.PlayAudioAsync(mb, "message box question");
                };
            else if (style == Style.Inform || style == Style.Extra)
                mb.OnDialogAdded += (object s, EventArgs e) => {
                    themedResources.PlayAudioAsync(mb, "message box inform");
                };

            return mb;
        }
        /// <summary>
        /// Starts a drag by storing the current mouse position. Notifications never start one, so
        /// for them the move handler does nothing.
        /// </summary>
        private void Mb_OnMouseDown(object sender, MouseEventArgs e) {
            if (!IsNotification)
                movingFormStartedAt = MousePosition;
        }
        /// <summary>
        /// Clearing the stored position ends the drag; moves are ignored until the next press.
        /// </summary>
        private void Mb_OnMouseUp(object sender, MouseEventArgs e) {
            movingFormStartedAt = null;
        }

        /// <summary>
        /// Moves the box by the mouse travel since the last step, then stores the new position so
        /// each step adds only the latest change. Pressing at (100, 50) and moving to (110, 45)
        /// adds 10 to left and -5 to top.
        /// </summary>
        private void Mb_OnMouseMove(object sender, MouseEventArgs e) {
            if (movingFormStartedAt != null) {
                var pnt = movingFormStartedAt;
                // The stored position is boxed as object, so it is unboxed back to PointF for the
                // subtraction.
                VisualStates.IncrementLeft(MousePosition.X - ((PointF)pnt).X);
                VisualStates.IncrementTop(MousePosition.Y - ((PointF)pnt).Y);
                movingFormStartedAt = MousePosition;
                NeedsToRedraw = true;
            }
        }

        /// <summary>
        /// A null title keeps the current one. A key is looked up in the shared texts, and any
        /// other text is parsed as multilingual text. Returning this lets calls be chained after
        /// Build.
        /// </summary>
        public DXMessageBox SetTitle(string title, bool isAKey = false) {
            if (title == null)
                return this;
            if (isAKey) Title.VisualStates.SetText(SharedResources.GetDXText(title));
            else Title.VisualStates.SetText(MultilingualText.Parse(SharedResources, title));
            return this;
        }
        /// <summary>
        /// With subscribeToAnimation, each redraw request from the image marks the whole box for
        /// redraw; the Busy preset uses this for its spinner.
        /// </summary>
        public DXMessageBox SetImage(string image, bool subscribeToAnimation = false) {
            this.image.VisualStates.SetImage(SharedResources.GetDXImage(image));
            if (subscribeToAnimation)
                this.image.VisualStates.NormalVisualState.Image.OnRedrawRequired += (object s, EventArgs e) => { NeedsToRedraw = true; };
            return this;
        }
        /// <summary>
        /// Same as the name-based overload but takes the image itself; the redraw hook is attached
        /// to the normal state's image after it is set.
        /// </summary>
        public DXMessageBox SetImage(DXImage image, bool subscribeToAnimation = false) {
            this.image.VisualStates.SetImage(image);
            if (subscribeToAnimation)
                this.image.VisualStates.NormalVisualState.Image.OnRedrawRequired += (object s, EventArgs e) => { NeedsToRedraw = true; };
            return this;
        }
        /// <summary>
        /// A key is first resolved to its single coded text. The result goes both to the message
        /// patch and to originalMessageString, which every layout re-parses and wraps. Null leaves
        /// the message unchanged.
        /// </summary>
        public DXMessageBox SetMessage(string msg, bool stringIsAKey = false) {
            if (msg == null)
                return this;
            if (stringIsAKey)
                msg = SharedResources.GetDXText(msg).SingleCodedText();
            Message.VisualStates.SetText(msg);
            originalMessageString = msg;
            return this;
        }
        /// <summary>
        /// Convenience overload that discards the created button.
        /// </summary>
        public DXMessageBox AddButton(string text, ButtonStyle buttonStyle = ButtonStyle.OK, bool closeDialogOnClick = true) {
            return AddButton(text, buttonStyle, out DXControl btn, closeDialogOnClick);
        }

        /// <summary>
        /// The action is subscribed after the close handler that the inner overload may add, so
        /// with closeDialogOnClick the box closes before the action runs. A null action only adds
        /// the button.
        /// </summary>
        public DXMessageBox AddButton(string text, ButtonStyle buttonStyle, Action _event, bool closeDialogOnClick = true) {
            DXControl btn = null;
            AddButton(text, buttonStyle, out btn, closeDialogOnClick);
            if (_event != null)
                btn.OnClick += (object s, MouseEventArgs e) => _event();
            return this;
        }

        /// <summary>
        /// Creates the button at zero size; the Show methods later size it from its measured text.
        /// Text colour and face colour come from separate switches, where Cancel text and Extra
        /// face fall to the default arms.
        /// </summary>
        public DXMessageBox AddButton(string text, ButtonStyle buttonStyle, out DXControl button, bool closeDialogOnClick = true) {
            button = new RectangularPatch(text, SharedResources,
                new VisualState(0, 0, 0, 0, 1) {
                    Text = new DXString(SharedResources, "") {
                        Color = buttonStyle switch {
                            ButtonStyle.OK => SharedResources.GetColor("messagebox ok text"),
                            ButtonStyle.Extra => SharedResources.GetColor("messagebox extra text"),
                            _ => SharedResources.GetColor("messagebox cancel text"),
                        },
                        UniversalText = MultilingualText.Parse(SharedResources, text),
                        DXFont = SharedResources.GetSharedFont(26, "ARIAL")
                    },
                    FaceColor = buttonStyle switch {
                        ButtonStyle.OK => SharedResources.GetColor("messagebox ok face"),
                        ButtonStyle.Cancel => SharedResources.GetColor("messagebox cancel face"),
                        _ => SharedResources.GetColor("messagebox extra face"),
                    },
                    Radius = -1,
                });
            // The button becomes a child of the box and is recorded with its style, which the
            // layouts read to size it, place it and choose its hover sound.
            AddDXControl(button);
            ButtonsWithStyle.Add(button, buttonStyle);
            if (closeDialogOnClick)
                button.OnClick += (object s, MouseEventArgs e) => { CloseDialog(); };
            // Cleared before the check, so adding any non-OK button after an OK button leaves
            // DefaultOKButton null.
            DefaultOKButton = null;
            if (buttonStyle == ButtonStyle.OK)
                DefaultOKButton = button;
            return this;
        }

        /// <summary>
        /// The control becomes a child and is listed in Controls, so the layouts count its size and
        /// stack it above the buttons.
        /// </summary>
        public DXMessageBox AddMessageBoxControl(DXControl control) {
            AddDXControl(control);
            Controls.Add(control);
            return this;
        }
        #endregion
        #region Building Helpers
        /// <summary>
        /// Measures with the graphics of the string's own shared resources; the layouts use both
        /// the width and the height of the result.
        /// </summary>
        static RectangleF MeasureString(DXString str) {
            return str.SharedResources.Graphics.MeasureString(str);
        }
        #endregion
        /// <summary>
        /// A notification leaves the parent's list under the same lock that ShowNotification and
        /// the timeout thread use. IsOpen is cleared after the base close, so a pending timeout
        /// then skips its fade.
        /// </summary>
        public override void CloseDialog() {
            if (IsNotification)
                lock (ParentForm.Notifications) ParentForm.Notifications.Remove(this);
            base.CloseDialog();
            IsOpen = false;
        }

        /// <summary>
        /// Will automatically position the controols so that they fit the screen.
        /// 
        /// Note: Messages containing spaces or dashes can work around the maxWidth, since form is automatically added when the words overflow in maxWidth. Rendering superlong messages without spaces or dashes is possible only when assigning very long widths.
        /// </summary>
        /// <param name="sticky"></param>
        /// <returns></returns>
        public DXMessageBox ShowFullScreen(bool sticky = false, float maxWidth = 1100, bool dontShowYet = false) {
            // The box becomes transparent and as tall as the parent. The image, message and extra
            // controls go into a container between the top and bottom 100 units, and the buttons
            // sit 80 units above the bottom. sticky sets CantCloseDialog, and dontShowYet skips
            // the fade-in and the registration.
            CanReceiveMouseMove = false;
            CantCloseDialog = sticky;
            IsFullScreenMessageBox = true;
            ItemPadding = 60;
            VisualStates.SetHeight(ParentForm.Height, true);

            Message.VisualStates.SetText(originalMessageString);//text might contain {} that need to be unescaped

            if (ShowAbove != null) {
                SideMargins = 20;
                ItemPadding = 10;
            }

            VisualStates.SetFaceColor(Color.Transparent);
            VisualStates.SetShadowColor(Color.Transparent);
            Title.VisualStates.SetText(50);
            Message.VisualStates.SetText(30);

            foreach (DXControl btn in ButtonsWithStyle.Keys) {
                btn.VisualStates.SetText(30);

                var stringSz = MeasureString(btn.VisualStates.NormalVisualState.Text);
                // Each button is its text width plus half the button height, so text 100 wide
                // gives 120. Full-screen buttons are 1.2 times as tall: 48 with the default of 40.
                btn.VisualStates.SetWidth(stringSz.Width + ButtonHeight / 2, true);
                btn.VisualStates.SetHeight(ButtonHeight * 1.2f, true);
                btn.VisualStates.SetRadius(-1);
            }

            float titleWidth = MeasureString(Title.VisualStates.NormalVisualState.Text).Width;

            // A fresh wrapped copy is built from the original text with the message's font and
            // colour, so the message patch's own text is never wrapped twice.
            MessageTextToUse = new DXString(this.SharedResources, "") {
                UniversalText = MultilingualText.Parse(SharedResources, originalMessageString),
                DXFont = Message.VisualStates.NormalVisualState.Text.DXFont,
                Color = Message.VisualStates.NormalVisualState.Text.Color,
            };
            // The first wrap at the maximum width shows how wide the message wants to be.
            MessageTextToUse.UniversalText = WordWrap(MessageTextToUse, maxWidth);
            float messageWidth = MeasureString(MessageTextToUse).Width;

            // Extra controls add their largest width and their total height. With no controls both
            // are 0, because Max on an empty list would throw.
            var maxControlWidth = Controls.Count == 0 ? 0 : Controls.Max(c => c.Width);
            var sumControlsHeight = Controls.Count == 0 ? 0 : Controls.Sum(c => c.Height);
            var sumButtonWidth = ButtonsWithStyle.Sum(b => b.Key.VisualStates.NormalVisualState.Width);
            var titleHeight = MeasureString(Title.VisualStates.NormalVisualState.Text).Height;
            // An empty title counts as zero height whatever the measurement returns.
            if (Title.VisualStates.NormalVisualState.Text.Text == "") titleHeight = 0;
            var messageHeight = MeasureString(MessageTextToUse).Height;
            // The button row counts only when at least one button exists.
            var buttonHeight = ButtonsWithStyle.Count > 0 ? ButtonHeight : 0;
            var imgW = (image.CurrentVisualState.Image == null ? 0 : image.CurrentVisualState.Image.Width);
            var imgH = (image.CurrentVisualState.Image == null ? 0 : image.CurrentVisualState.Image.Height);

            // The box is as wide as its widest part, capped at maxWidth.
            float width = Math.Min(new float[] { titleWidth, messageWidth, maxControlWidth, imgW, sumButtonWidth }.Max(), maxWidth);
            // A different width means another part decided it, so the message is wrapped again to
            // fill that width. With maxWidth 1100, a message 700 wide and a title 900 wide, the
            // message is rewrapped at 900 and the width is measured again.
            if (width != messageWidth) {
                MessageTextToUse.UniversalText = MultilingualText.Parse(SharedResources, originalMessageString);
                MessageTextToUse.UniversalText = WordWrap(MessageTextToUse, width);
                messageWidth = MeasureString(MessageTextToUse).Width;
                messageHeight = MeasureString(MessageTextToUse).Height;
                width = Math.Min(new float[] { sumButtonWidth, maxControlWidth, titleWidth, messageWidth, imgW }.Max(), maxWidth);
            }

            // The padding count is 4 gaps plus one per extra control beyond the first, minus one
            // without buttons and minus one without an image. One control, some buttons and no
            // image give 4 + 1 - 1 - 1 = 3 gaps.
            float height = new[] { buttonHeight, sumControlsHeight, titleHeight, messageHeight, imgH }.Sum() + ((4 + Controls.Count - 1 - (ButtonsWithStyle.Count > 0 ? 0 : 1)) - (image.CurrentVisualState.Image != null ? 0 : 1)) * ItemPadding;


            // The content width gets a side margin on each side.
            VisualStates.SetWidth(width + 2 * SideMargins);

            Title.VisualStates.SetWidth(0);
            Title.VisualStates.SetHeight(titleHeight);
            // The title stays 30 units from the top, above the content container.
            Title.VisualStates.SetTop(30);

            DistributeHorizontally(Title);

            // Without an image the patch shrinks to zero size under the title.
            if (image.CurrentVisualState.Image != null) {
                image.VisualStates.SetWidth(0);
                image.VisualStates.SetHeight(imgH);
            }
            else {
                image.VisualStates.SetWidth(0);
                image.VisualStates.SetHeight(0);
                image.VisualStates.SetTop(Title.Bottom);
            }


            Message.VisualStates.SetWidth(0);
            Message.VisualStates.SetHeight(messageHeight);
            Message.VisualStates.SetText(MessageTextToUse);

            foreach (DXControl c in Controls) {
                DistributeHorizontally(c);
            }
            DistributeHorizontally(ButtonsWithStyle.Keys.ToArray());

            // The container spans the full box width from 100 units below the top to 100 above the
            // bottom, so it relies on the full height set earlier.
            ContentContainer = new RectangularPatch("content container", SharedResources, new VisualState(0, 100, Width, Height - 200)) { CanReceiveMouseClick = false };
            AddDXControl(ContentContainer);

            // The message, the image and the extra controls leave the box for the container. The
            // image and the message return only when they have content, so empty ones take no part
            // in the vertical distribution.
            RemoveDXControl(Message);
            RemoveDXControl(image);
            foreach (DXControl control in Controls) {
                RemoveDXControl(control);

                ContentContainer.AddDXControl(control);
            }


            if (image.VisualStates.NormalVisualState.Image != null)
                ContentContainer.AddDXControl(image);
            if (Message.VisualStates.NormalVisualState.Text.Text != "")
                ContentContainer.AddDXControl(Message);
            ContentContainer.AddDXControl(Controls.ToArray());

            // Distribution and alignment run after every child is in the container, since both
            // work on its current list of children.
            ContentContainer.DistributeVertically(ContentContainer.DXControls.ToArray());
            ContentContainer.CenterAllignCentersVertically(ContentContainer.DXControls.ToArray());

            //Distribute buttons
            foreach (var btn in ButtonsWithStyle) {
                // All buttons share one row 80 units above the bottom. Their hover sounds follow
                // the style: OK, Extra, then any other.
                btn.Key.VisualStates.SetTop(Height - 80);

                btn.Key.VisualStates.SetupMouseHover(VisualPresets.Levitate, null, btn.Value == ButtonStyle.OK ? "mouse hover 2" : btn.Value == ButtonStyle.Extra ? "mouse hover 3" : "mouse hover 4");
                btn.Key.VisualStates.SetupMouseClick(VisualPresets.Levitate, null);
            }

            //update the rect again
            VisualStates.SetLeft(ParentForm.Width / 2 - VisualStates.NormalVisualState.Width / 2);
            // After centring horizontally, the top is pinned at 0 so the box spans the parent from
            // top to bottom.
            VisualStates.SetTop(0);

            // Only a first show that is not deferred fades in, from opacity 0 to 1 over 400 ms.
            // With dontShowYet the box is laid out but stays unregistered and IsOpen stays false,
            // ready for ShowWithoutSetup.
            if (!IsOpen && !dontShowYet) {
                CurrentVisualState.Opacity = 0;
                var nextState = VisualStates.NormalVisualState.Clone();
                nextState.Opacity = 1;
                VisualStates.AnimateInto(nextState, VisualState.MixType.EaseIn, 400);
                ParentForm.forceMouseUp();
                ParentForm.Dialogs.Add(this);
                NotifyOnDialogAdded();
                IsOpen = true;
            }
            return this;
        }
        /// <summary>
        /// Shows a box whose layout is already done, such as after ShowFullScreen with dontShowYet.
        /// It runs the same fade-in and registration behind the IsOpen check, and this method does
        /// not set IsOpen.
        /// </summary>
        public void ShowWithoutSetup() {
            if (!IsOpen) {
                CurrentVisualState.Opacity = 0;
                var nextState = VisualStates.NormalVisualState.Clone();
                nextState.Opacity = 1;
                VisualStates.AnimateInto(nextState, VisualState.MixType.EaseIn, 400);
                ParentForm.forceMouseUp();
                ParentForm.Dialogs.Add(this);
                NotifyOnDialogAdded();
            }
        }
        /// <summary>
        /// Will automatically position the controols so that they fit the screen.
        /// 
        /// Note: Messages containing spaces or dashes can work around the maxWidth, since form is automatically added when the words overflow in maxWidth. Rendering superlong messages without spaces or dashes is possible only when assigning very long widths.
        /// </summary>
        /// <returns></returns>
        public DXMessageBox ShowDialog(int maxWidth = 800) {
            // Dialog layout: the content is wrapped within maxWidth and stacked from SideMargins
            // down with a running pointer. The box is then centred in the parent or placed above
            // ShowAbove. Storing maxWidth lets NotifyRTLChanged repeat the same layout.
            maxWidthBkp = maxWidth;
            Message.VisualStates.SetText(originalMessageString);//text might contain {} that need to be unescaped

            if (ShowAbove != null) {
                SideMargins = 20;
                ItemPadding = 10;
            }

            // Dialog look: background face colour, shadow spread 5 and radius 10; the fade-in
            // later animates the spread to 10.
            VisualStates.SetFaceColor(SharedResources.GetColor("background"));
            VisualStates.SetShadowColor(SharedResources.GetColor("shadows"));
            VisualStates.SetShadowSpread(5);
            VisualStates.SetRadius(10);

            // Buttons are sized from their text: the text width plus half of ButtonHeight, and
            // ButtonHeight tall.
            foreach (DXControl btn in ButtonsWithStyle.Keys) {
                var stringSz = MeasureString(btn.VisualStates.NormalVisualState.Text);
                btn.VisualStates.SetWidth(stringSz.Width + ButtonHeight / 2, true);
                btn.VisualStates.SetHeight(ButtonHeight, true);
                btn.VisualStates.SetRadius(-1);
            }

            float titleWidth = MeasureString(Title.VisualStates.NormalVisualState.Text).Width;

            // Unlike the full-screen copy, this wrapped text takes only the message font, not its
            // colour.
            MessageTextToUse = new DXString(this.SharedResources, "") {
                UniversalText = MultilingualText.Parse(SharedResources, originalMessageString),
                DXFont = Message.VisualStates.NormalVisualState.Text.DXFont,
            };
            MessageTextToUse.UniversalText = WordWrap(MessageTextToUse, maxWidth);
            float messageWidth = MeasureString(MessageTextToUse).Width;

            var maxControlWidth = Controls.Count == 0 ? 0 : Controls.Max(c => c.Width);
            var sumControlsHeight = Controls.Count == 0 ? 0 : Controls.Sum(c => c.Height);
            // The widths just set for the buttons are summed as one row, so the box is at least as
            // wide as the row unless maxWidth caps it.
            var sumButtonWidth = ButtonsWithStyle.Sum(b => b.Key.VisualStates.NormalVisualState.Width);
            var titleHeight = MeasureString(Title.VisualStates.NormalVisualState.Text).Height;
            if (Title.VisualStates.NormalVisualState.Text.Text == "") titleHeight = 0;
            var messageHeight = MeasureString(MessageTextToUse).Height;
            var buttonHeight = ButtonsWithStyle.Count > 0 ? ButtonHeight : 0;
            var imgW = (image.CurrentVisualState.Image == null ? 0 : image.CurrentVisualState.Image.Width);
            var imgH = (image.CurrentVisualState.Image == null ? 0 : image.CurrentVisualState.Image.Height);

            // The widest part decides the width, capped at maxWidth. If that is not the message,
            // the message is rewrapped to the width and the width is measured again.
            float width = Math.Min(new float[] { titleWidth, messageWidth, maxControlWidth, imgW, sumButtonWidth }.Max(), maxWidth);
            if (width != messageWidth) {
                MessageTextToUse.UniversalText = MultilingualText.Parse(SharedResources, originalMessageString);
                MessageTextToUse.UniversalText = WordWrap(MessageTextToUse, width);
                messageWidth = MeasureString(MessageTextToUse).Width;
                messageHeight = MeasureString(MessageTextToUse).Height;
                width = Math.Min(new float[] { sumButtonWidth, maxControlWidth, titleWidth, messageWidth, imgW }.Max(), maxWidth);
            }

            float height = new[] { buttonHeight, sumControlsHeight, titleHeight, messageHeight, imgH }.Sum() + ((4 + Controls.Count - 1 - (ButtonsWithStyle.Count > 0 ? 0 : 1)) - (image.CurrentVisualState.Image != null ? 0 : 1)) * ItemPadding;


            VisualStates.SetWidth(width + 2 * SideMargins);

            // controlPtr is the top of the next child. With the defaults, a title 36 high, no
            // image, a message 60 high and buttons give the title at 40, the message at 91, the
            // buttons at 181 and a box height of 261 (181 + 40 for the buttons + 40 margin).
            float controlPtr = SideMargins;

            Title.VisualStates.SetWidth(0);
            Title.VisualStates.SetHeight(titleHeight);
            Title.VisualStates.SetTop(controlPtr);

            DistributeHorizontally(Title);

            // An empty title takes no space, and a present title is followed by only half the item
            // padding.
            if (titleHeight > 0) {
                controlPtr += titleHeight + ItemPadding / 2;//icrement title's height and item padding
            }

            if (image.CurrentVisualState.Image != null) {
                image.VisualStates.SetWidth(0);
                image.VisualStates.SetHeight(imgH);
                image.VisualStates.SetTop(controlPtr);
                DistributeHorizontally(image);
                controlPtr += imgH + ItemPadding;
            }
            else {
                // Without an image the patch shrinks to zero size at the title's bottom, and the
                // pointer does not move.
                image.VisualStates.SetWidth(0);
                image.VisualStates.SetHeight(0);
                image.VisualStates.SetTop(Title.Bottom);
            }


            Message.VisualStates.SetWidth(0);
            Message.VisualStates.SetHeight(messageHeight);
            Message.VisualStates.SetTop(controlPtr);
            Message.VisualStates.SetText(MessageTextToUse);
            DistributeHorizontally(Message);
            // An empty message adds neither its height nor any padding.
            controlPtr += Message.CurrentVisualState.Text.Text == "" ? 0 : messageHeight + ItemPadding;

            // Extra controls are stacked one per row, with item padding after each.
            foreach (DXControl c in Controls) {
                c.VisualStates.SetTop(controlPtr);
                DistributeHorizontally(c);
                controlPtr += c.Height + ItemPadding;
            }

            // All buttons share one row at the pointer; DistributeHorizontally decides their
            // horizontal places.
            DistributeHorizontally(ButtonsWithStyle.Keys.ToArray());

            foreach (var btn in ButtonsWithStyle) {
                btn.Key.VisualStates.SetTop(controlPtr);

                btn.Key.VisualStates.SetupMouseHover(VisualPresets.Levitate, null, btn.Value == ButtonStyle.OK ? "mouse hover 2" : btn.Value == ButtonStyle.Extra ? "mouse hover 3" : "mouse hover 4");
                btn.Key.VisualStates.SetupMouseClick(VisualPresets.Levitate, null, btn.Value == ButtonStyle.OK ? "mouse hover 2" : btn.Value == ButtonStyle.Extra ? "mouse hover 3" : "mouse hover 4");
            }
            // The row height comes from the first button, and here every button is ButtonHeight
            // tall.
            if (ButtonsWithStyle.Count > 0)
                controlPtr += ButtonsWithStyle.Keys.ToArray()[0].Height;

            // The final height is the pointer plus a bottom margin.
            VisualStates.SetHeight(controlPtr + SideMargins);

            // Without an anchor the box is centred in the parent.
            if (ShowAbove == null) {
                //update the rect again
                VisualStates.SetLeft(ParentForm.Width / 2 - VisualStates.NormalVisualState.Width / 2);
                VisualStates.SetTop(ParentForm.Height / 2 - VisualStates.NormalVisualState.Height / 2);
            }
            else {
                // With an anchor the box is centred over ShowAbove with its bottom on the anchor's
                // top. It is then pulled left to keep a 10-unit gap at the parent's right edge, so
                // a right edge at 1030 in a parent 1000 wide moves left by 40 to 990.
                VisualStates.SetLeft(ShowAbove.BoundsOnTopParent.Left + ShowAbove.Width / 2 - Width / 2);
                VisualStates.SetTop(ShowAbove.BoundsOnTopParent.Top - Height);//suppose that we can fit the tooltip up there
                if (BoundsOnTopParent.Right > ParentForm.Width - 10) {
                    VisualStates.IncrementLeft(-(BoundsOnTopParent.Right - ParentForm.Width + 10));
                }
            }
            // First show only: the current size is reduced by 10, and the box animates over 400 ms
            // into a copy of the normal state. That copy is 10 larger in each direction, 5 further
            // up and left, fully opaque and has shadow spread 10, so the growth is centred.
            if (!IsOpen) {
                VisualStates.IncrementSize(-10, -10, true);//adding a shadow
                CurrentVisualState.Opacity = 0.01f;//it searches for cur opacity == 0
                var nextState = VisualStates.NormalVisualState.Clone();
                nextState.ShadowSpread = 10;
                nextState.Opacity = 1;
                nextState.Width += 10;
                nextState.Height += 10;
                nextState.Left -= 5;
                nextState.Top -= 5;
                VisualStates.AnimateInto(nextState, VisualState.MixType.EaseOut, 400);
                ParentForm.forceMouseUp();
                ParentForm.Dialogs.Add(this);
                NotifyOnDialogAdded();
            }
            // Set after the branch, so later calls only lay out and place the box again.
            IsOpen = true;
            return this;
        }

        /// <summary>
        /// Will automatically position the controols so that they fit the screen.
        /// 
        /// Note: Messages containing spaces or dashes can work around the maxWidth, since form is automatically added when the words overflow in maxWidth. Rendering superlong messages without spaces or dashes is possible only when assigning very long widths.
        /// 
        /// timeout = 0 represents the period that it uses to calculate default timeout.
        /// </summary>
        /// <returns></returns>
        public DXMessageBox ShowNotification(int maxWidth = 600, int timeout = 0) {
            // Notification layout: the content sits right of the icon strip, the buttons run left
            // to right, and the box keeps to the parent's right edge below earlier notifications.
            // A background thread can fade it out after the timeout. The log entry records the
            // title and message as they were before this layout.
            JalnoNor.SharedResources.EventLogs.LogEvent(JalnoNor.SharedResources.EventLogs.LogType.AppEvent, "ShowNotification", Title.CurrentVisualState.Text.Text + " => " + Message.CurrentVisualState.Text.Text);
            maxWidthBkp = maxWidth;

            Message.VisualStates.SetText(originalMessageString);//text might contain {} that need to be unescaped

            if (ShowAbove != null) {
                SideMargins = 20;
                ItemPadding = 10;
            }

            VisualStates.SetFaceColor(SharedResources.GetColor("background"));
            VisualStates.SetShadowColor(SharedResources.GetColor("shadows"));
            VisualStates.SetShadowSpread(5);
            VisualStates.SetRadius(10);

            foreach (DXControl btn in ButtonsWithStyle.Keys) {
                var stringSz = MeasureString(btn.VisualStates.NormalVisualState.Text);
                btn.VisualStates.SetWidth(stringSz.Width + ButtonHeight / 2, true);
                btn.VisualStates.SetHeight(ButtonHeight, true);
                btn.VisualStates.SetRadius(-1);
            }

            float titleWidth = MeasureString(Title.VisualStates.NormalVisualState.Text).Width;

            MessageTextToUse = new DXString(this.SharedResources, "") {
                UniversalText = MultilingualText.Parse(SharedResources, originalMessageString),
                DXFont = Message.VisualStates.NormalVisualState.Text.DXFont,
            };
            // The wrap width leaves out the message's image-to-text padding on both sides, and the
            // measured width adds it back, so the default 600 with padding 10 wraps at 580. There
            // is no second wrap here.
            MessageTextToUse.UniversalText = WordWrap(MessageTextToUse, maxWidth - Message.ImageToTextPadding * 2);
            float messageWidth = MeasureString(MessageTextToUse).Width + Message.ImageToTextPadding * 2;

            var maxControlWidth = Controls.Count == 0 ? 0 : Controls.Max(c => c.Width);
            var sumControlsHeight = Controls.Count == 0 ? 0 : Controls.Sum(c => c.Height);
            var sumButtonWidth = ButtonsWithStyle.Sum(b => b.Key.VisualStates.NormalVisualState.Width);
            var titleHeight = MeasureString(Title.VisualStates.NormalVisualState.Text).Height;
            if (Title.VisualStates.NormalVisualState.Text.Text == "") titleHeight = 0;
            var messageHeight = MeasureString(MessageTextToUse).Height;
            var buttonHeight = ButtonsWithStyle.Count > 0 ? ButtonHeight : 0;
            var imgW = (image.CurrentVisualState.Image == null ? 0 : image.CurrentVisualState.Image.Width);
            var imgH = (image.CurrentVisualState.Image == null ? 0 : image.CurrentVisualState.Image.Height);

            float width = Math.Min(new float[] { titleWidth, messageWidth, maxControlWidth, imgW, sumButtonWidth }.Max(), maxWidth);


            // The estimated height, raised to at least 100, serves as a minimum when the stacked
            // content ends higher up.
            float height = new[] { buttonHeight, sumControlsHeight, titleHeight, messageHeight, imgH }.Sum() + ((4 + Controls.Count - 1 - (ButtonsWithStyle.Count > 0 ? 0 : 1)) - (image.CurrentVisualState.Image != null ? 0 : 1)) * ItemPadding;
            if (height < 100)
                height = 100;


            // The width covers the content, two side margins and the icon strip, so content 400
            // wide with margins of 8 gives 516.
            VisualStates.SetWidth(width + 2 * SideMargins + notificationIconWidth);

            float controlPtr = SideMargins;

            // The title, image and message start at the strip's right edge and span the rest of
            // the box, margins included.
            Title.VisualStates.SetWidth(Width - notificationIconWidth);
            Title.VisualStates.SetLeft(notificationIconWidth);
            Title.VisualStates.SetHeight(titleHeight);
            Title.VisualStates.SetTop(controlPtr);

            if (titleHeight > 0)
                controlPtr += titleHeight + ItemPadding / 2;//icrement title's height and item padding

            // With an image it sits under the title; without one the image patch is removed from
            // the box's children.
            if (image.CurrentVisualState.Image != null) {
                image.VisualStates.SetWidth(Width - notificationIconWidth);
                image.VisualStates.SetLeft(notificationIconWidth);
                image.VisualStates.SetHeight(imgH);
                image.VisualStates.SetTop(controlPtr);
                DistributeHorizontally(image);
                controlPtr += imgH + ItemPadding;
            }
            else
                RemoveDXControl(image);

            Message.VisualStates.SetWidth(Width - notificationIconWidth);
            Message.VisualStates.SetHeight(messageHeight);
            Message.VisualStates.SetTop(controlPtr);
            Message.VisualStates.SetLeft(notificationIconWidth);
            Message.VisualStates.SetText(MessageTextToUse);
            // As in dialogs, an empty message takes no space.
            controlPtr += Message.CurrentVisualState.Text.Text == "" ? 0 : messageHeight + ItemPadding;

            foreach (DXControl c in Controls) {
                c.VisualStates.SetTop(controlPtr);
                // Each extra control is centred in the space right of the strip. In a box 516
                // wide, a control 200 wide gets left 100 + 208 - 100 = 208.
                c.VisualStates.SetLeft(notificationIconWidth + (c.Parent.Width - notificationIconWidth) / 2 - c.Width / 2);
                controlPtr += c.Height + ItemPadding;
            }


            //Distribute buttons
            float buttonPointer = notificationIconWidth + 10;
            // Buttons run left to right from 10 units past the strip, with 10 units between them.
            foreach (var btn in ButtonsWithStyle.Keys) {
                btn.VisualStates.SetLeft(buttonPointer);
                buttonPointer += btn.Width + 10;//10 ALU spacing of buttons
            }
            foreach (var btn in ButtonsWithStyle) {
                btn.Key.VisualStates.SetTop(controlPtr);

                btn.Key.VisualStates.SetupMouseHover(VisualPresets.Levitate, null, btn.Value == ButtonStyle.OK ? "mouse hover 2" : btn.Value == ButtonStyle.Extra ? "mouse hover 3" : "mouse hover 4");
                btn.Key.VisualStates.SetupMouseClick(VisualPresets.Levitate, null, btn.Value == ButtonStyle.OK ? "mouse hover 2" : btn.Value == ButtonStyle.Extra ? "mouse hover 3" : "mouse hover 4");
            }
            if (ButtonsWithStyle.Count > 0)//the very first button will have the increment
                controlPtr += ButtonsWithStyle.Keys.ToArray()[0].Height;

            // If the stacked content ends above the minimum, the box takes the minimum height with
            // no extra margin, and a message-only notification is distributed vertically within
            // it. Otherwise the height is the content plus the bottom margin.
            if (controlPtr < height) {
                VisualStates.SetHeight(height);//observe the minimum height option
                if (titleHeight == 0 && Controls.Count == 0 && ButtonsWithStyle.Count == 0)
                    DistributeVertically(Message);
            }
            else
                VisualStates.SetHeight(controlPtr + SideMargins);

            //update the rect again
            VisualStates.SetLeft((ParentForm.Width - VisualStates.NormalVisualState.Width) - 20);

            // Existing notifications are copied under lock, and this box goes 20 units below the
            // lowest bottom among them, or 40 from the top when there are none. Horizontally it
            // keeps 20 units from the parent's right edge.
            List<DXMessageBox> notifications = DXControl.CopyLocked(ParentForm.Notifications);
            if (notifications.Count > 0)
                VisualStates.SetTop(notifications.Max(n => n.VisualStates.NormalVisualState.Top + n.VisualStates.NormalVisualState.Height) + 20);
            else
                VisualStates.SetTop(40);
            if (!IsOpen) {
                VisualStates.IncrementSize(-10, -10, true);//adding a shadow
                CurrentVisualState.Opacity = 0.01f;//it searches for cur opacity == 0
                var nextState = VisualStates.NormalVisualState.Clone();
                nextState.ShadowSpread = 10;
                nextState.Opacity = 1;
                nextState.Width += 10;
                nextState.Height += 10;
                nextState.Left -= 5;
                nextState.Top -= 5;
                VisualStates.AnimateInto(nextState, VisualState.MixType.EaseOut, 400);
                ParentForm.forceMouseUp();
                lock (ParentForm.Notifications) ParentForm.Notifications.Add(this);
                NotifyOnDialogAdded();
                // A negative timeout keeps the notification until it is closed. Zero means 3000 ms
                // plus 10 ms per character of message and title, so a message of 50 characters and
                // a title of 10 give 3600 ms.
                if (timeout >= 0) {
                    if (timeout == 0) {
                        timeout = 3000;
                        if (messageWidth > 0)
                            timeout += Message.CurrentVisualState.Text.Text.Length * 10;
                        if (titleWidth > 0)
                            timeout += Title.CurrentVisualState.Text.Text.Length * 10;
                    }
                    // A plain thread sleeps for the timeout. If the box is still open it clears
                    // IsOpen and fades the box out over 500 ms, then removes it from the list
                    // under lock when the fade ends. A box already closed by CloseDialog is not
                    // open, so the thread then does nothing.
                    new Thread(() => {
                        Thread.Sleep(timeout);
                        if (IsOpen) {
                            IsOpen = false;
                            FadeOut(500, () => {
                                lock (ParentForm.Notifications) ParentForm.Notifications.Remove(this);
                            });
                        }
                    }).Start();
                }
            }
            // Later calls, such as the relayout after a language change, find the box open and
            // skip the fade-in, registration and timer.
            IsOpen = true;
            return this;
        }
        /// <summary>
        /// Will automatically position the controls so that they fit the screen.
        /// Mostly used to calculate bounds for mouse hover messages.
        /// </summary>
        public void CalculateBoundsAsToolTip(int maxWidth = 400, int timeout = 0) {
            // Sizes the box like a notification but does not place, show or register it, and
            // leaves IsOpen unchanged. The icon offset applies only while the Favicon still holds
            // an image; otherwise the strip is removed and the content starts at 0.
            var xOffset = notificationIconWidth;
            if (Favicon.VisualStates.NormalVisualState.Image == null) {
                xOffset = 0;
                RemoveDXControl(Favicon);
            }

            JalnoNor.SharedResources.EventLogs.LogEvent(JalnoNor.SharedResources.EventLogs.LogType.AppEvent, "Show Tool Tip", Title.CurrentVisualState.Text.Text + " => " + Message.CurrentVisualState.Text.Text);
            maxWidthBkp = maxWidth;

            Message.VisualStates.SetText(originalMessageString);//text might contain {} that need to be unescaped

            if (ShowAbove != null) {
                SideMargins = 20;
                ItemPadding = 10;
            }

            VisualStates.SetFaceColor(SharedResources.GetColor("background"));
            VisualStates.SetShadowColor(SharedResources.GetColor("shadows"));
            VisualStates.SetShadowSpread(5);
            VisualStates.SetRadius(10);

            foreach (DXControl btn in ButtonsWithStyle.Keys) {
                var stringSz = MeasureString(btn.VisualStates.NormalVisualState.Text);
                btn.VisualStates.SetWidth(stringSz.Width + ButtonHeight / 2, true);
                btn.VisualStates.SetHeight(ButtonHeight, true);
                btn.VisualStates.SetRadius(-1);
            }

            float titleWidth = MeasureString(Title.VisualStates.NormalVisualState.Text).Width;

            MessageTextToUse = new DXString(this.SharedResources, "") {
                UniversalText = MultilingualText.Parse(SharedResources, originalMessageString),
                DXFont = Message.VisualStates.NormalVisualState.Text.DXFont,
            };
            MessageTextToUse.UniversalText = WordWrap(MessageTextToUse, maxWidth - Message.ImageToTextPadding * 2);
            float messageWidth = MeasureString(MessageTextToUse).Width + Message.ImageToTextPadding * 2;

            var maxControlWidth = Controls.Count == 0 ? 0 : Controls.Max(c => c.Width);
            var sumControlsHeight = Controls.Count == 0 ? 0 : Controls.Sum(c => c.Height);
            var sumButtonWidth = ButtonsWithStyle.Sum(b => b.Key.VisualStates.NormalVisualState.Width);
            var titleHeight = MeasureString(Title.VisualStates.NormalVisualState.Text).Height;
            if (Title.VisualStates.NormalVisualState.Text.Text == "") titleHeight = 0;
            var messageHeight = MeasureString(MessageTextToUse).Height;
            var buttonHeight = ButtonsWithStyle.Count > 0 ? ButtonHeight : 0;
            var imgW = (image.CurrentVisualState.Image == null ? 0 : image.CurrentVisualState.Image.Width);
            var imgH = (image.CurrentVisualState.Image == null ? 0 : image.CurrentVisualState.Image.Height);

            // No rewrap happens here: the message keeps its first wrap even when another part sets
            // the width.
            float width = Math.Min(new float[] { titleWidth, messageWidth, maxControlWidth, imgW, sumButtonWidth }.Max(), maxWidth);


            float height = new[] { buttonHeight, sumControlsHeight, titleHeight, messageHeight, imgH }.Sum() + ((4 + Controls.Count - 1 - (ButtonsWithStyle.Count > 0 ? 0 : 1)) - (image.CurrentVisualState.Image != null ? 0 : 1)) * ItemPadding;
            if (height < 100)
                height = 100;


            // Unlike notifications, the width adds no side margins: it is the content width plus
            // the icon offset.
            VisualStates.SetWidth(width + xOffset);

            float controlPtr = SideMargins;

            // The title, image and message start at the offset and span the remaining width.
            Title.VisualStates.SetWidth(Width - xOffset);
            Title.VisualStates.SetLeft(xOffset);
            Title.VisualStates.SetHeight(titleHeight);
            Title.VisualStates.SetTop(controlPtr);

            if (titleHeight > 0)
                controlPtr += titleHeight + ItemPadding / 2;//icrement title's height and item padding

            if (image.CurrentVisualState.Image != null) {
                image.VisualStates.SetWidth(Width - xOffset);
                image.VisualStates.SetLeft(xOffset);
                image.VisualStates.SetHeight(imgH);
                image.VisualStates.SetTop(controlPtr);
                DistributeHorizontally(image);
                controlPtr += imgH + ItemPadding;
            }
            else
                RemoveDXControl(image);

            Message.VisualStates.SetWidth(Width - xOffset);
            Message.VisualStates.SetHeight(messageHeight);
            Message.VisualStates.SetTop(controlPtr);
            Message.VisualStates.SetLeft(xOffset);
            Message.VisualStates.SetText(MessageTextToUse);
            controlPtr += Message.CurrentVisualState.Text.Text == "" ? 0 : messageHeight + ItemPadding;

            foreach (DXControl c in Controls) {
                c.VisualStates.SetTop(controlPtr);
                // Controls are centred in the space right of the offset, as in notifications.
                c.VisualStates.SetLeft(xOffset + (c.Parent.Width - xOffset) / 2 - c.Width / 2);
                controlPtr += c.Height + ItemPadding;
            }


            //Distribute buttons
            float buttonPointer = xOffset + 10;
            foreach (var btn in ButtonsWithStyle.Keys) {
                btn.VisualStates.SetLeft(buttonPointer);
                buttonPointer += btn.Width + 10;//10 ALU spacing of buttons
            }
            foreach (var btn in ButtonsWithStyle) {
                btn.Key.VisualStates.SetTop(controlPtr);

                btn.Key.VisualStates.SetupMouseHover(VisualPresets.Levitate, null, btn.Value == ButtonStyle.OK ? "mouse hover 2" : btn.Value == ButtonStyle.Extra ? "mouse hover 3" : "mouse hover 4");
                btn.Key.VisualStates.SetupMouseClick(VisualPresets.Levitate, null, btn.Value == ButtonStyle.OK ? "mouse hover 2" : btn.Value == ButtonStyle.Extra ? "mouse hover 3" : "mouse hover 4");
            }
            if (ButtonsWithStyle.Count > 0)//the very first button will have the increment
                controlPtr += ButtonsWithStyle.Keys.ToArray()[0].Height;

            // Same height rule as notifications: the minimum height without margin, or the content
            // plus the bottom margin.
            if (controlPtr < height) {
                VisualStates.SetHeight(height);//observe the minimum height option
                if (titleHeight == 0 && Controls.Count == 0 && ButtonsWithStyle.Count == 0)
                    DistributeVertically(Message);
            }
            else
                VisualStates.SetHeight(controlPtr + SideMargins);
        }


        /// <summary>
        /// Rewraps the stored original message to the message patch's current width and shows the
        /// result. It needs an earlier layout call, because MessageTextToUse is null until one
        /// runs.
        /// </summary>
        internal void WarpMessageContentInSetWidth() {
            MessageTextToUse.UniversalText = MultilingualText.Parse(SharedResources, originalMessageString);
            MessageTextToUse.UniversalText = WordWrap(MessageTextToUse, Message.Width);
            Message.VisualStates.SetText(MessageTextToUse.UniversalText);
        }
        /// <summary>
        /// Sets CantCloseDialog from sticky and runs the default dialog layout at 800 wide.
        /// </summary>
        public DXMessageBox ShowDialog(bool sticky) {
            CantCloseDialog = sticky;
            return ShowDialog();
        }

        /// <summary>
        /// If message is of type <see cref="MultilingualText"/>, it will word wrap by searching for the entire string in the arguement..
        /// </summary>
        /// <param name="str"></param>
        /// <param name="width"></param>
        /// <returns></returns>
        public static MultilingualText WordWrap(DXString str, float width) {
            // Two-language text: each language's string is wrapped on its own at the same width,
            // through a DXString at the original font height, and the two results form a new
            // multilingual text.
            if(str.SupportedLanguages == 2) {
                var SharedResources = str.SharedResources;
                return new MultilingualText(SharedResources,
                WordWrap(new DXString(SharedResources, str.UniversalText.String1, str.DXFont.Height), width).String1,
                WordWrap(new DXString(SharedResources, str.UniversalText.String2, str.DXFont.Height), width).String2
                );
            }
            else {
                var SharedResources = str.SharedResources;

                // Paragraphs split on line feeds are wrapped one at a time and both language parts
                // are collected. Each paragraph ends with a carriage return and line feed, so the
                // result ends with one too.
                if (str.Text.Contains('\n')) {
                    StringBuilder built1 = new StringBuilder();
                    StringBuilder built2 = new StringBuilder();
                    foreach (DXString paragraph in str.Text.Split('\n').Select((string txt) => new DXString(SharedResources, "") { Text = txt, Color = str.Color, DXFont = str.DXFont }).ToArray()) {
                        // Each paragraph goes through the single-paragraph path, and the two
                        // encoded parts of its result are taken by index.
                        built1.Append(MultilingualText.DecodeUniversalText((string)WordWrap(paragraph, width))[0] + "\r\n");
                        built2.Append(MultilingualText.DecodeUniversalText((string)WordWrap(paragraph, width))[1] + "\r\n");
                    }
                    return new MultilingualText(SharedResources, built1.ToString(), built2.ToString());
                }
                else {
                    // Single paragraph, filled greedily: each word is tried on the current last
                    // line, and it starts a new line only if the joined line measures wider than
                    // width and the line is not empty. A word wider than width still gets a line
                    // of its own.
                    DXString[] strs = Explode(str.Text, splitChars).Select((string txt) => new DXString(SharedResources, "") { Text = txt, Color = str.Color, DXFont = str.DXFont }).ToArray();
                    List<string> list = new List<string>();
                    list.Add("");
                    for (int index = 0; index < strs.Length; ++index) {
                        // Joining with a space and then trimming keeps the first word of an empty
                        // line free of a leading space. An empty part from repeated spaces leaves
                        // the line unchanged.
                        string text = (list.Last() + " " + strs[index].Text).Trim();
                        DXString dxString = new DXString(SharedResources, "") {
                            Text = text,
                            Color = str.Color,
                            DXFont = str.DXFont
                        };
                        float width1 = MeasureString(dxString).Width;
                        // With width 100 and words measuring 40, 35 and 45, the first two fit
                        // together at about 80. The third would make about 130, so it starts a new
                        // line.
                        if (width1 > width && list.Last() != "") list.Add(strs[index].Text);
                        else list[list.Count - 1] = text;
                    }
                    // The lines are joined with line feeds and parsed back into multilingual text.
                    return MultilingualText.Parse(SharedResources, string.Join("\n", list));
                }
            }
        }

        /// <summary>
        /// Splits at each character in splitChars: whitespace separators are dropped, and others
        /// such as a dash stay at the end of the part before them. "a-b c" gives "a-", "b" and "c".
        /// The text after the last separator is always added, so a trailing space yields a final
        /// empty part and an empty string yields one empty part.
        /// </summary>
        private static string[] Explode(string str, char[] splitChars) {
            var parts = new List<string>();
            int startIndex = 0;

            while (true) {
                // Searches from just past the previous separator; -1 means no separator remains.
                int index = str.IndexOfAny(splitChars, startIndex);
                if (index == -1) {
                    parts.Add(str.Substring(startIndex));
                    return parts.ToArray();
                }

                string word = str.Substring(startIndex, index - startIndex);
                // The separator found at index decides whether it is dropped or kept with the
                // word.
                char nextChar = str.Substring(index, 1)[0];
                if (Char.IsWhiteSpace(nextChar)) {
                    parts.Add(word);
                }
                else {
                    parts.Add(word + nextChar);
                }

                startIndex = index + 1;
            }
        }
    }
}
