namespace System.Windows.Forms {
    /// <summary>
    /// Taken by Form.SetStyle, which does not act on it.
    /// </summary>
    public enum ControlStyles {
    }
}
