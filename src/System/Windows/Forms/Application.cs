/*
 * Runs one form's window loop on GLFW, on the thread that calls Run, until the window is closing.
 * The native window is created under the shared lock, and the form's loaded and shown
 * notifications are raised. Then each GLFW input event is turned into a form notification and
 * raised on a newly started thread. The loop waits for events with a timeout, or polls when a
 * redraw is pending, applies any cursor change, and paints and swaps under the lock. The press,
 * move and release handlers share captured locals, so a release counts as a click only if the
 * pointer stayed close to where it went down.
 */
using System;
using System.IO;
using System.Threading;
using System.Reflection;

using JalnoNor.Graphics;

using GLFW;

namespace System.Windows.Forms {
    public class Application {
        /// <summary>
        /// Each form runs its loop on its own thread, and the software GL driver reads the pending
        /// drawing of every context on the display when one swaps; so a window's creation and each
        /// frame's drawing and swap are done under this lock, one window at a time.
        /// </summary>
        static readonly object glLock = new object();

        public static string ExecutablePath { get { return Assembly.GetEntryAssembly().Location; } }
        public static string StartupPath { get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); } }

        public static void Run(Form f) {
            Drawing.Point downAt = default(Drawing.Point);
            bool movedWhileDown = false;
            bool isDown = false;

            lock (glLock)
                f.HyG = HybridGraphics.CreateWindow(f.Width, f.Height, f.Text, f.FormBorderStyle, f.Icon);
            // If no window could be created, Run returns before raising any notification.
            if (f.HyG == null) return;

            // Cursor.Window is static, so the form that most recently reached this line decides
            // which window Cursor.Position reads and moves.
            Cursor.Window = (GLFW.Window)f.HyG.Window;

            f.NotifyLoaded(f, new EventArgs());
            f.NotifyShown(f, new EventArgs());

            // Each callback starts its own thread, so notifications can run at the same time and
            // finish in any order relative to the GLFW events that caused them.
            f.HyG.Window.SizeChanged += (s, e) => new Thread(() => f.NotifySizeChanged(s, e)).Start();
            f.HyG.Window.MouseMoved += (s, e) => {
                f.MousePosition = e.Position;
                if (isDown) {
                    // Moving more than 2 away from the press point cancels the click; for example,
                    // down at (10,10) and moved to (12,12) gives about 2.83.
                    if (wr(f.MousePosition, downAt) > 2) movedWhileDown = true;
                }
                new Thread(() => f.NotifyMouseMove(s, new MouseEventArgs(MouseButtons.None, 0, (int)e.X, (int)e.Y, 0))).Start();
            };
            f.HyG.Window.MouseScroll += (s, e) => {
                new Thread(() => f.NotifyMouseWheel(s, new MouseEventArgs(MouseButtons.None, 0, f.MousePosition.X, f.MousePosition.Y, (int)e.Y))).Start();
            };
            f.HyG.Window.MouseButton += (s, e) => {
                new Thread(() => {
                    MouseButtons b = (MouseButtons)((e.Button == MouseButton.Left) ? 0x100000 : ((e.Button == MouseButton.Right) ? 0x200000 : 0x400000));
                    if (e.Action == InputState.Press) {
                        // downAt and isDown are written on this worker thread and read by the
                        // MouseMoved callback on the loop thread.
                        downAt = f.MousePosition;
                        isDown = true;
                        f.NotifyMouseDown(s, new MouseEventArgs(b, 0, f.MousePosition.X, f.MousePosition.Y, 0));
                    } else if (e.Action == InputState.Release) {
                        // A click needs both that no move ever exceeded 2 and that the final
                        // position is still under 2 from the press point.
                        if (!movedWhileDown && wr(f.MousePosition, downAt) < 2) f.NotifyMouseClick(s, new MouseEventArgs(b, 0, f.MousePosition.X, f.MousePosition.Y, 0));
                        f.NotifyMouseUp(s, new MouseEventArgs(b, 0, f.MousePosition.X, f.MousePosition.Y, 0));
                        isDown = false;
                        movedWhileDown = false;
                    }
                }).Start();
            };

            f.HyG.Window.KeyPress += (s, e) => {
                new Thread(() => {
                    // This handler maps both the Press and the Release states, so a release
                    // arriving here also raises KeyUp.
                    if (e.State == InputState.Press) f.NotifyKeyDown(s, new KeyEventArgs() { KeyCode = (Keys)e.Key, Modifiers = e.Modifiers });
                    else if (e.State == InputState.Release) f.NotifyKeyUp(s, new KeyEventArgs() { KeyCode = (Keys)e.Key, Modifiers = e.Modifiers });
                }).Start();
            };
            f.HyG.Window.KeyRelease += (s, e) => {
                new Thread(() => {
                    if (e.State == InputState.Release) f.NotifyKeyUp(s, new KeyEventArgs() { KeyCode = (Keys)e.Key, Modifiers = e.Modifiers });
                }).Start();
            };

            Cursors shownCursor = Cursors.Default;
            while (!f.HyG.Window.IsClosing) {
                // With no redraw requested, the loop blocks for up to 0.03 seconds waiting for
                // input; with one pending, it only polls so painting starts at once.
                if (!f.NeedsToRedraw) Glfw.WaitEventsTimeout(0.03);
                else Glfw.PollEvents();

                // Input threads only store the form's cursor; GLFW takes the change on this thread.
                Cursors cursor = f.Cursor;
                if (cursor != shownCursor) {
                    shownCursor = cursor;
                    try {
                        // A failure is swallowed after shownCursor was already updated, so the
                        // same cursor is not tried again until it changes.
                        Glfw.SetCursor(f.HyG.Window, Glfw.CreateStandardCursor(Form.toGLFWCursor(cursor)));
                    } catch { }
                }

                lock (glLock) {
                    // Resetting first keeps the scale below from compounding frame after frame.
                    f.HyG.Canvas.ResetMatrix();

                    int fwidth, fheight;
                    Glfw.GetFramebufferSize(f.HyG.Window, out fwidth, out fheight);
                    int wwidth, wheight;
                    Glfw.GetWindowSize(f.HyG.Window, out wwidth, out wheight);
                    // The scale comes from the width ratio alone and is applied to both axes; for
                    // example, a framebuffer 2000 wide in a window 1000 wide scales drawing by 2.
                    if (fwidth / (float)wwidth != 1) { f.HyG.ScaleTransform(fwidth / (float)wwidth, fwidth / (float)wwidth); }

                    f.OnPaint(f.HyG);

                    f.NeedsToRedraw = false;
                    f.HyG.Window.SwapBuffers();
                }
            }
        }

        public static void DoEvents() {

        }

        /// <summary>
        /// Straight-line distance between the points; for example, (0,0) and (3,4) are 5 apart.
        /// </summary>
        internal static double wr(Drawing.Point p1, Drawing.Point p2) {
            return Math.Sqrt(Math.Pow(p1.X - p2.X, 2) + Math.Pow(p1.Y - p2.Y, 2));
        }
    }
}
