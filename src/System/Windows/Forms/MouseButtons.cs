namespace System.Windows.Forms {
    /// <summary>
    /// Application.Run casts GLFW's buttons to these values: 0x100000 left, 0x200000 right,
    /// 0x400000 any other.
    /// </summary>
    [Flags]
    public enum MouseButtons {
        None = 0,
        Left = 0x100000,
        Right = 0x200000,
        Middle = 0x400000
    }
}
