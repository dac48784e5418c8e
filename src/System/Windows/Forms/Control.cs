/*
 * Provides the event argument types, a cursor wrapper, the MethodInvoker delegate and a
 * thread-driven Timer used by the forms layer. Cursor wraps a Cursors value and converts to and
 * from it implicitly, with equality in either argument order. Its static Position reads and moves
 * the pointer through the GLFW window that Application.Run stores in Cursor.Window, so Run must
 * have reached that point first. Timer raises Tick on a background thread and sleeps Interval
 * milliseconds between ticks until it is disabled.
 */
using System;
using System.Drawing;
using System.Threading;

using JalnoNor.Graphics;

using GLFW;

namespace System.Windows.Forms {
    public class FormClosingEventArgs : EventArgs {
        public FormClosingEventArgs() {

        }
    }

    public class KeyEventArgs : EventArgs {
        public bool SuppressKeyPress { get; internal set; } = false;

        public KeyEventArgs() {

        }

        public KeyEventArgs(Keys KeyCode) : this() {
            this.KeyCode = KeyCode;
        }

        /// <summary>
        /// The GLFW key is cast to Keys by numeric value before the Keys constructor stores it.
        /// </summary>
        public KeyEventArgs(GLFW.Keys KeyCode) : this((Keys)KeyCode) {
        }

        /// <summary>
        /// Holds the GLFW key's code as the System.Windows.Forms.Keys member of the same name.
        /// </summary>
        public Keys KeyCode { get; set; }
        public GLFW.ModifierKeys Modifiers { get; set; }
    }
    public class KeyPressEventArgs : KeyEventArgs {
        public KeyPressEventArgs() { }
    }

    public class MouseEventArgs : EventArgs {
        public MouseEventArgs(MouseButtons button, int clicks, int x, int y, int delta) {
            Button = button;
            Clicks = clicks;
            X = x; Y = y;
            Delta = delta;
        }
        /// <summary>
        /// A new Point is built from X and Y on each read, so setting X or Y changes Location too.
        /// </summary>
        public Point Location { get { return new Point(X, Y); } }
        public MouseButtons Button { get; set; }
        public int Clicks { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Delta { get; set; }
    }

    public class PaintEventArgs {
        public HybridGraphics Graphics { get; set; }
    }

    public class Cursor {
        public static GLFW.Window Window;
        private Cursors InnerCursor {get;set;}

        /// <summary>
        /// Reads round to the nearest integer with Math.Round's default midpoint rule, so 10.6
        /// becomes 11 and 10.5 becomes 10.
        /// </summary>
        public static Drawing.Point Position {
            get {
                double rx, ry;
                Glfw.GetCursorPosition(Window, out rx, out ry);
                return new Drawing.Point((int)Math.Round(rx), (int)Math.Round(ry));
            }
            set {
                Glfw.SetCursorPosition(Window, value.X, value.Y);
            }
        }

        public static implicit operator Cursor(Cursors c) {
            return new Cursor() { InnerCursor = c };
        }

        public static implicit operator Cursors(Cursor c) {
            return c.InnerCursor;
        }

        /// <summary>
        /// These four operators compare only the wrapped Cursors value, whichever side the Cursor
        /// is on.
        /// </summary>
        public static bool operator ==(Cursor c, Cursors cs) {
            return c.InnerCursor == cs;
        }

        public static bool operator !=(Cursor c, Cursors cs) {
            return !(c.InnerCursor == cs);
        }

        public static bool operator ==(Cursors cs, Cursor c) {
            return c.InnerCursor == cs;
        }

        public static bool operator !=(Cursors cs, Cursor c) {
            return !(c.InnerCursor == cs);
        }

        public override bool Equals(object? obj) {
            // A Cursor equals either a bare Cursors value or another Cursor that wraps the same
            // value.
            if (obj is Cursors) return InnerCursor == (Cursors)obj;
            else if (obj is Cursor) return this.InnerCursor == ((Cursor)obj).InnerCursor;
            else return base.Equals(obj);
        }

        public override int GetHashCode() {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// A delegate, so lambdas can be passed or cast where a MethodInvoker is expected, and
    /// new MethodInvoker(action) wraps an existing Action.
    /// </summary>
    public delegate void MethodInvoker();

    public class Timer {
        private System.Threading.Thread? t;
        public Timer(object dummyOwner = null) {
        }
        /// <summary>
        /// Enabled reports whether a ticking thread is currently stored in t.
        /// </summary>
        public bool Enabled {
            get => t != null;
            set {
                // Setting the current state again does nothing, so enabling twice still runs a
                // single thread.
                if (Enabled == value) return;
                if (value) {
                    if (t == null) {
                        // Tick fires at once and then after each sleep. Interrupt ends the loop
                        // through ThreadInterruptedException, and the compare-exchange clears t
                        // only if it still holds this thread.
                        t = new Thread(() => { try { while (true) { Tick?.Invoke(this, new EventArgs()); Thread.Sleep(Interval); } } catch (ThreadInterruptedException) { Interlocked.CompareExchange(ref t, null, Thread.CurrentThread); } });
                        t.IsBackground = true;
                        t.Start();
                    }
                }
                else { t.Interrupt(); t = null; }
            }
        }
        public event EventHandler Tick;
        public int Interval { get; set; }
    }
}
