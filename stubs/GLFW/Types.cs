// Stand-in for the glfw-net binding (namespace GLFW), which no package registry serves here; it
// P/Invokes Debian's libglfw.so.3. This file: the value types, enums and the exception type.
// Enum values are GLFW's own constants (see /usr/include/GLFW/glfw3.h).
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace GLFW
{
    /// <summary>An error reported by GLFW, thrown on the thread whose call caused it.</summary>
    public class Exception : System.Exception
    {
        public Exception(string message) : base(message) { }
    }

    /// <summary>Handle of a GLFW window (GLFWwindow*).</summary>
    public struct Window
    {
        public static readonly Window None = default(Window);
        internal readonly IntPtr Handle;
        internal Window(IntPtr handle) { Handle = handle; }
    }

    /// <summary>Handle of a GLFW monitor (GLFWmonitor*).</summary>
    public struct Monitor
    {
        public static readonly Monitor None = default(Monitor);
        internal readonly IntPtr Handle;
        internal Monitor(IntPtr handle) { Handle = handle; }

        /// <summary>The monitor's area not covered by task bars and docks, in screen coordinates.</summary>
        public Rectangle WorkArea
        {
            get
            {
                Glfw.GetMonitorWorkArea(this, out int x, out int y, out int w, out int h);
                return new Rectangle(x, y, w, h);
            }
        }
    }

    /// <summary>Handle of a GLFW cursor (GLFWcursor*).</summary>
    public struct Cursor
    {
        internal readonly IntPtr Handle;
        internal Cursor(IntPtr handle) { Handle = handle; }
    }

    /// <summary>Same layout as GLFWvidmode.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct VideoMode
    {
        public readonly int Width;
        public readonly int Height;
        public readonly int RedBits;
        public readonly int GreenBits;
        public readonly int BlueBits;
        public readonly int RefreshRate;
    }

    /// <summary>Same layout as GLFWimage: 32-bit RGBA pixels, rows top to bottom.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Image
    {
        public int Width;
        public int Height;
        public IntPtr Pixels;
        public Image(int width, int height, IntPtr pixels) { Width = width; Height = height; Pixels = pixels; }
    }

    public enum Hint
    {
        Resizable = 0x20003,
        Decorated = 0x20005,
        TransparentFramebuffer = 0x2000A,
        Doublebuffer = 0x21010,
        ClientApi = 0x22001,
        ContextVersionMajor = 0x22002,
        ContextVersionMinor = 0x22003,
        OpenglForwardCompatible = 0x22006,
        OpenglProfile = 0x22008,
    }

    public enum WindowAttribute
    {
        Resizable = 0x20003,
        Decorated = 0x20005,
    }

    public enum ClientApi
    {
        None = 0,
        OpenGL = 0x30001,
        OpenGLES = 0x30002,
    }

    public enum Profile
    {
        Any = 0,
        Core = 0x32001,
        Compatibility = 0x32002,
    }

    public enum CursorType
    {
        Arrow = 0x36001,
        Beam = 0x36002,
        Crosshair = 0x36003,
        Hand = 0x36004,
        ResizeHorizontal = 0x36005,
        ResizeVertical = 0x36006,
    }

    public enum InputState
    {
        Release = 0,
        Press = 1,
        Repeat = 2,
    }

    public enum MouseButton
    {
        Left = 0,
        Right = 1,
        Middle = 2,
    }

    [Flags]
    public enum ModifierKeys
    {
        Shift = 0x01,
        Control = 0x02,
        Alt = 0x04,
        Super = 0x08,
        CapsLock = 0x10,
        NumLock = 0x20,
    }

    /// <summary>GLFW key codes (layout-independent physical keys).</summary>
    public enum Keys
    {
        Unknown = -1,
        Space = 32,
        Apostrophe = 39,
        Comma = 44,
        Minus = 45,
        Period = 46,
        Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        SemiColon = 59,
        Equal = 61,
        A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftBracket = 91,
        Backslash = 92,
        RightBracket = 93,
        GraveAccent = 96,
        World1 = 161,
        World2 = 162,
        Escape = 256,
        Enter = 257,
        Tab = 258,
        Backspace = 259,
        Insert = 260,
        Delete = 261,
        Right = 262,
        Left = 263,
        Down = 264,
        Up = 265,
        PageUp = 266,
        PageDown = 267,
        Home = 268,
        End = 269,
        CapsLock = 280,
        ScrollLock = 281,
        NumLock = 282,
        PrintScreen = 283,
        Pause = 284,
        F1 = 290, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13,
        F14, F15, F16, F17, F18, F19, F20, F21, F22, F23, F24, F25,
        Numpad0 = 320, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        NumpadDecimal = 330,
        NumpadDivide = 331,
        NumpadMultiply = 332,
        NumpadSubtract = 333,
        NumpadAdd = 334,
        NumpadEnter = 335,
        NumpadEqual = 336,
        LeftShift = 340,
        LeftControl = 341,
        LeftAlt = 342,
        LeftSuper = 343,
        RightShift = 344,
        RightControl = 345,
        RightAlt = 346,
        RightSuper = 347,
        Menu = 348,
        // Not GLFW keys: GLFW only reports the Left*/Right* variants, so these never arrive in a
        // key event. They exist because the program compares key codes against them.
        Shift = 1000,
        Control = 1001,
        Alt = 1002,
        Super = 1003,
    }
}
