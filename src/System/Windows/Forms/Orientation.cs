namespace System.Windows.Forms {
    /// <summary>
    /// Vertical is 0; DXScrollBar and DXScrollingContainer take an Orientation of 0 as vertical.
    /// </summary>
    public enum Orientation {
        Vertical = 0,
        Horizontal = 1
    }
}
