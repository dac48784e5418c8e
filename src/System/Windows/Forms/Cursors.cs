namespace System.Windows.Forms {
    /// <summary>
    /// The cursor shapes a Cursor wraps; Form.toGLFWCursor maps them to GLFW's standard cursors.
    /// Default comes first so a new Cursor shows the arrow.
    /// </summary>
    public enum Cursors {
        Default = 0,
        Hand,
        IBeam,
        Cross,
        No,
        SizeAll,
        SizeNS,
        SizeWE,
        NoMoveHoriz,
        NoMoveVert
    }
}
