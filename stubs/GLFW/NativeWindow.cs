// Stand-in for the glfw-net binding (namespace GLFW), which no package registry serves here; it
// P/Invokes Debian's libglfw.so.3. This file: NativeWindow, a window object raising C# events
// for GLFW's input callbacks, and the event argument types.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;

namespace GLFW
{
    public class KeyEventArgs : EventArgs
    {
        public KeyEventArgs(Keys key, int scanCode, InputState state, ModifierKeys mods) { Key = key; ScanCode = scanCode; State = state; Modifiers = mods; }
        public Keys Key { get; }
        public int ScanCode { get; }
        public InputState State { get; }
        public ModifierKeys Modifiers { get; }
    }

    public class MouseButtonEventArgs : EventArgs
    {
        public MouseButtonEventArgs(MouseButton button, InputState action, ModifierKeys mods) { Button = button; Action = action; Modifiers = mods; }
        public MouseButton Button { get; }
        public InputState Action { get; }
        public ModifierKeys Modifiers { get; }
    }

    /// <summary>Cursor position (MouseMoved) or scroll offsets (MouseScroll).</summary>
    public class MouseMoveEventArgs : EventArgs
    {
        public MouseMoveEventArgs(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public Point Position => new Point(Convert.ToInt32(X), Convert.ToInt32(Y));
    }

    public class SizeChangeEventArgs : EventArgs
    {
        public SizeChangeEventArgs(Size size) { Size = size; }
        public Size Size { get; }
    }

    /// <summary>A GLFW window with an OpenGL context made current on creation. Input callbacks
    /// are raised as events from inside PollEvents/WaitEventsTimeout, on the polling thread.</summary>
    public class NativeWindow
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void KeyCallback(IntPtr window, int key, int scanCode, int action, int mods);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void MouseButtonCallback(IntPtr window, int button, int action, int mods);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void PositionCallback(IntPtr window, double x, double y);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void SizeCallback(IntPtr window, int width, int height);

        // Windows are never destroyed, so their objects (and the callback delegates in them) are
        // kept reachable for the life of the process.
        private static readonly List<NativeWindow> alive = new List<NativeWindow>();

        private readonly Window window;
        private readonly KeyCallback keyCallback;
        private readonly MouseButtonCallback mouseButtonCallback;
        private readonly PositionCallback cursorPosCallback, scrollCallback;
        private readonly SizeCallback sizeCallback;

        public event EventHandler<KeyEventArgs> KeyPress;   // press and repeat
        public event EventHandler<KeyEventArgs> KeyRelease;
        public event EventHandler<MouseButtonEventArgs> MouseButton;
        public event EventHandler<MouseMoveEventArgs> MouseMoved;
        public event EventHandler<MouseMoveEventArgs> MouseScroll;
        public event EventHandler<SizeChangeEventArgs> SizeChanged;

        /// <summary>Creates a windowed-mode window with the hints set so far and makes its context current.</summary>
        public NativeWindow(int width, int height, string title)
        {
            window = Glfw.CreateWindow(width, height, title, Monitor.None, Window.None);
            lock (alive) alive.Add(this);
            Glfw.MakeContextCurrent(window);

            keyCallback = (w, key, scan, action, mods) => Glfw.Raise(() =>
            {
                var e = new KeyEventArgs((Keys)key, scan, (InputState)action, (ModifierKeys)mods);
                if (e.State == InputState.Release) KeyRelease?.Invoke(this, e); else KeyPress?.Invoke(this, e);
            });
            mouseButtonCallback = (w, button, action, mods) => Glfw.Raise(() =>
                MouseButton?.Invoke(this, new MouseButtonEventArgs((MouseButton)button, (InputState)action, (ModifierKeys)mods)));
            cursorPosCallback = (w, x, y) => Glfw.Raise(() => MouseMoved?.Invoke(this, new MouseMoveEventArgs(x, y)));
            scrollCallback = (w, x, y) => Glfw.Raise(() => MouseScroll?.Invoke(this, new MouseMoveEventArgs(x, y)));
            sizeCallback = (w, cx, cy) => Glfw.Raise(() => SizeChanged?.Invoke(this, new SizeChangeEventArgs(new Size(cx, cy))));

            IntPtr h = window.Handle;
            Glfw.glfwSetKeyCallback(h, keyCallback);
            Glfw.glfwSetMouseButtonCallback(h, mouseButtonCallback);
            Glfw.glfwSetCursorPosCallback(h, cursorPosCallback);
            Glfw.glfwSetScrollCallback(h, scrollCallback);
            Glfw.glfwSetWindowSizeCallback(h, sizeCallback);
            Glfw.Check();
        }

        public static implicit operator Window(NativeWindow nativeWindow) => nativeWindow?.window ?? Window.None;

        /// <summary>True once closing was asked for (window close button or Close()).</summary>
        public bool IsClosing => Glfw.WindowShouldClose(window);

        /// <summary>Size of the client area in screen coordinates.</summary>
        public Size ClientSize
        {
            get { Glfw.GetWindowSize(window, out int w, out int h); return new Size(w, h); }
        }

        /// <summary>Asks the window to close (IsClosing becomes true) and hides it; the window
        /// itself stays until the process ends.</summary>
        public void Close() { Glfw.SetWindowShouldClose(window, true); Glfw.HideWindow(window); }

        public void SwapBuffers() => Glfw.SwapBuffers(window);

        public void SetIcons(params Image[] images) => Glfw.SetWindowIcon(window, images);

        /// <summary>Centres the window in the primary monitor's work area.</summary>
        public void CenterOnScreen()
        {
            Rectangle area = Glfw.PrimaryMonitor.WorkArea;
            Glfw.GetWindowSize(window, out int w, out int h);
            Glfw.SetWindowPosition(window, area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2);
        }
    }
}
