namespace System.Windows.Forms {
    /// <summary>
    /// Edges of the parent a control keeps its distance to; All is all four edges.
    /// </summary>
    [Flags]
    public enum AnchorStyles {
        None = 0,
        Top = 1,
        Bottom = 2,
        Left = 4,
        Right = 8,
        All = Top | Bottom | Left | Right
    }
}
