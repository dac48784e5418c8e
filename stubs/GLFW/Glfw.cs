// Stand-in for the glfw-net binding (namespace GLFW), which no package registry serves here; it
// P/Invokes Debian's libglfw.so.3. This file: the static Glfw API and Native (context handles).
// GLFW is initialised by Glfw's static constructor, so no Init call is needed. GLFW errors are
// recorded by the error callback and thrown as GLFW.Exception on the calling thread once the
// native call has returned (never across native frames). Null window/monitor handles are
// refused before the call, because Debian's build keeps GLFW's asserts, which abort the process.
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace GLFW
{
    public static unsafe class Glfw
    {
        internal const string Lib = "libglfw.so.3";
        private const int NotInitialized = 0x10001;
        private const int LockKeyMods = 0x33004;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void ErrorCallback(int code, IntPtr description);
        private static readonly ErrorCallback errorCallback = OnError;
        private static readonly string initFailure;

        [ThreadStatic] private static int errorCode;
        [ThreadStatic] private static string errorText;
        [ThreadStatic] private static ExceptionDispatchInfo callbackException;

        static Glfw()
        {
            glfwSetErrorCallback(errorCallback);
            if (glfwInit() == 0) initFailure = errorText ?? "glfwInit failed";
            errorCode = 0;
            errorText = null;
        }

        private static void OnError(int code, IntPtr description)
        {
            if (errorCode != 0) return; // keep the first error of the call
            errorCode = code;
            errorText = Marshal.PtrToStringUTF8(description) ?? ("GLFW error 0x" + code.ToString("X"));
        }

        /// <summary>Throws what the last native call (or an event handler run inside it) left behind.</summary>
        internal static void Check()
        {
            var pending = callbackException;
            if (pending != null) { callbackException = null; pending.Throw(); }
            if (errorCode == 0) return;
            string text = errorCode == NotInitialized && initFailure != null ? "GLFW could not be initialised: " + initFailure : errorText;
            errorCode = 0;
            errorText = null;
            throw new Exception(text);
        }

        /// <summary>Runs an event handler from inside a native callback; an exception it throws is
        /// kept and rethrown after the GLFW call that dispatched the event returns.</summary>
        internal static void Raise(Action handler)
        {
            try { handler(); }
            catch (System.Exception ex) { if (callbackException == null) callbackException = ExceptionDispatchInfo.Capture(ex); }
        }

        internal static IntPtr H(Window window)
        {
            if (window.Handle == IntPtr.Zero) throw new Exception("The window handle is null.");
            return window.Handle;
        }

        internal static IntPtr H(Monitor monitor)
        {
            if (monitor.Handle == IntPtr.Zero) throw new Exception("The monitor handle is null (no monitor connected?).");
            return monitor.Handle;
        }

        // ---- public API (only what the program calls) ----

        public static Monitor PrimaryMonitor
        {
            get { var m = new Monitor(glfwGetPrimaryMonitor()); Check(); return m; }
        }

        public static VideoMode GetVideoMode(Monitor monitor)
        {
            VideoMode* mode = glfwGetVideoMode(H(monitor));
            Check();
            if (mode == null) throw new Exception("The monitor has no video mode.");
            return *mode;
        }

        internal static void GetMonitorWorkArea(Monitor monitor, out int x, out int y, out int width, out int height)
        {
            int a, b, c, d;
            glfwGetMonitorWorkarea(H(monitor), &a, &b, &c, &d);
            Check();
            x = a; y = b; width = c; height = d;
        }

        public static void WindowHint(Hint hint, int value) { glfwWindowHint((int)hint, value); Check(); }
        public static void WindowHint(Hint hint, bool value) => WindowHint(hint, value ? 1 : 0);
        public static void WindowHint(Hint hint, ClientApi value) => WindowHint(hint, (int)value);
        public static void WindowHint(Hint hint, Profile value) => WindowHint(hint, (int)value);

        /// <summary>Creates a window with the hints set so far. Lock-key modifiers (CapsLock,
        /// NumLock) are enabled so key events report them.</summary>
        public static Window CreateWindow(int width, int height, string title, Monitor monitor, Window share)
        {
            IntPtr handle = glfwCreateWindow(width, height, title ?? "", monitor.Handle, share.Handle);
            Check();
            if (handle == IntPtr.Zero) throw new Exception("The window could not be created.");
            glfwSetInputMode(handle, LockKeyMods, 1);
            Check();
            return new Window(handle);
        }

        public static void MakeContextCurrent(Window window) { glfwMakeContextCurrent(window.Handle); Check(); }
        public static void SwapInterval(int interval) { glfwSwapInterval(interval); Check(); }
        public static void SwapBuffers(Window window) { glfwSwapBuffers(H(window)); Check(); }
        public static void PollEvents() { glfwPollEvents(); Check(); }
        public static void WaitEventsTimeout(double timeout) { glfwWaitEventsTimeout(timeout); Check(); }

        public static bool WindowShouldClose(Window window) { int r = glfwWindowShouldClose(H(window)); Check(); return r != 0; }
        public static void SetWindowShouldClose(Window window, bool close) { glfwSetWindowShouldClose(H(window), close ? 1 : 0); Check(); }

        public static void GetWindowSize(Window window, out int width, out int height)
        {
            int w, h;
            glfwGetWindowSize(H(window), &w, &h);
            Check();
            width = w; height = h;
        }

        public static void GetFramebufferSize(Window window, out int width, out int height)
        {
            int w, h;
            glfwGetFramebufferSize(H(window), &w, &h);
            Check();
            width = w; height = h;
        }

        public static void SetWindowSize(Window window, int width, int height) { glfwSetWindowSize(H(window), width, height); Check(); }
        public static void SetWindowPosition(Window window, int x, int y) { glfwSetWindowPos(H(window), x, y); Check(); }
        public static void IconifyWindow(Window window) { glfwIconifyWindow(H(window)); Check(); }
        internal static void HideWindow(Window window) { glfwHideWindow(H(window)); Check(); }
        public static void DestroyWindow(Window window) { glfwDestroyWindow(H(window)); Check(); }

        public static void SetWindowAttribute(Window window, WindowAttribute attribute, bool value)
        {
            glfwSetWindowAttrib(H(window), (int)attribute, value ? 1 : 0);
            Check();
        }

        internal static void SetWindowIcon(Window window, Image[] images)
        {
            fixed (Image* p = images) glfwSetWindowIcon(H(window), images?.Length ?? 0, p);
            Check();
        }

        public static void GetCursorPosition(Window window, out double x, out double y)
        {
            double a, b;
            glfwGetCursorPos(H(window), &a, &b);
            Check();
            x = a; y = b;
        }

        public static void SetCursorPosition(Window window, double x, double y) { glfwSetCursorPos(H(window), x, y); Check(); }

        public static Cursor CreateStandardCursor(CursorType type)
        {
            IntPtr c = glfwCreateStandardCursor((int)type);
            Check();
            return new Cursor(c);
        }

        public static void SetCursor(Window window, Cursor cursor) { glfwSetCursor(H(window), cursor.Handle); Check(); }

        /// <summary>Address of a GL function in the current context, or IntPtr.Zero. Never throws,
        /// since Skia calls it from native code. "egl*" names give IntPtr.Zero: Skia would
        /// otherwise take the EGL path under Mesa and crash.</summary>
        public static IntPtr GetProcAddress(string name)
        {
            if (string.IsNullOrEmpty(name) || name.StartsWith("egl", StringComparison.Ordinal)) return IntPtr.Zero;
            IntPtr p = glfwGetProcAddress(name);
            errorCode = 0;
            errorText = null;
            return p;
        }

        // ---- libglfw.so.3 imports ----
        [DllImport(Lib)] private static extern int glfwInit();
        [DllImport(Lib)] private static extern IntPtr glfwSetErrorCallback(ErrorCallback callback);
        [DllImport(Lib)] private static extern IntPtr glfwGetPrimaryMonitor();
        [DllImport(Lib)] private static extern VideoMode* glfwGetVideoMode(IntPtr monitor);
        [DllImport(Lib)] private static extern void glfwGetMonitorWorkarea(IntPtr monitor, int* x, int* y, int* w, int* h);
        [DllImport(Lib)] private static extern void glfwWindowHint(int hint, int value);
        [DllImport(Lib)] private static extern IntPtr glfwCreateWindow(int width, int height, [MarshalAs(UnmanagedType.LPUTF8Str)] string title, IntPtr monitor, IntPtr share);
        [DllImport(Lib)] private static extern void glfwSetInputMode(IntPtr window, int mode, int value);
        [DllImport(Lib)] private static extern void glfwMakeContextCurrent(IntPtr window);
        [DllImport(Lib)] private static extern void glfwSwapInterval(int interval);
        [DllImport(Lib)] private static extern void glfwSwapBuffers(IntPtr window);
        [DllImport(Lib)] private static extern void glfwPollEvents();
        [DllImport(Lib)] private static extern void glfwWaitEventsTimeout(double timeout);
        [DllImport(Lib)] private static extern int glfwWindowShouldClose(IntPtr window);
        [DllImport(Lib)] private static extern void glfwSetWindowShouldClose(IntPtr window, int value);
        [DllImport(Lib)] private static extern void glfwGetWindowSize(IntPtr window, int* width, int* height);
        [DllImport(Lib)] private static extern void glfwGetFramebufferSize(IntPtr window, int* width, int* height);
        [DllImport(Lib)] private static extern void glfwSetWindowSize(IntPtr window, int width, int height);
        [DllImport(Lib)] private static extern void glfwSetWindowPos(IntPtr window, int x, int y);
        [DllImport(Lib)] private static extern void glfwIconifyWindow(IntPtr window);
        [DllImport(Lib)] private static extern void glfwHideWindow(IntPtr window);
        [DllImport(Lib)] private static extern void glfwDestroyWindow(IntPtr window);
        [DllImport(Lib)] private static extern void glfwSetWindowAttrib(IntPtr window, int attrib, int value);
        [DllImport(Lib)] private static extern void glfwSetWindowIcon(IntPtr window, int count, Image* images);
        [DllImport(Lib)] private static extern void glfwGetCursorPos(IntPtr window, double* x, double* y);
        [DllImport(Lib)] private static extern void glfwSetCursorPos(IntPtr window, double x, double y);
        [DllImport(Lib)] private static extern IntPtr glfwCreateStandardCursor(int shape);
        [DllImport(Lib)] private static extern void glfwSetCursor(IntPtr window, IntPtr cursor);
        [DllImport(Lib)] private static extern IntPtr glfwGetProcAddress([MarshalAs(UnmanagedType.LPStr)] string name);

        // Window callbacks, set by NativeWindow (the delegates are kept alive there).
        [DllImport(Lib)] internal static extern IntPtr glfwSetKeyCallback(IntPtr window, NativeWindow.KeyCallback callback);
        [DllImport(Lib)] internal static extern IntPtr glfwSetMouseButtonCallback(IntPtr window, NativeWindow.MouseButtonCallback callback);
        [DllImport(Lib)] internal static extern IntPtr glfwSetCursorPosCallback(IntPtr window, NativeWindow.PositionCallback callback);
        [DllImport(Lib)] internal static extern IntPtr glfwSetScrollCallback(IntPtr window, NativeWindow.PositionCallback callback);
        [DllImport(Lib)] internal static extern IntPtr glfwSetWindowSizeCallback(IntPtr window, NativeWindow.SizeCallback callback);
    }

    /// <summary>Native context handles of a window, for Skia's GL interface.</summary>
    public static class Native
    {
        public static IntPtr GetGLXContext(Window window) { IntPtr h = Glfw.H(window); IntPtr c = glfwGetGLXContext(h); Glfw.Check(); return c; }
        public static IntPtr GetWglContext(Window window) { IntPtr h = Glfw.H(window); IntPtr c = glfwGetWGLContext(h); Glfw.Check(); return c; }
        public static IntPtr GetNSGLContext(Window window) { IntPtr h = Glfw.H(window); IntPtr c = glfwGetNSGLContext(h); Glfw.Check(); return c; }

        // Only the GLX one exists in Debian's libglfw; the others are looked up (and fail) only on
        // the platforms whose branch calls them.
        [DllImport(Glfw.Lib)] private static extern IntPtr glfwGetGLXContext(IntPtr window);
        [DllImport(Glfw.Lib)] private static extern IntPtr glfwGetWGLContext(IntPtr window);
        [DllImport(Glfw.Lib)] private static extern IntPtr glfwGetNSGLContext(IntPtr window);
    }
}
