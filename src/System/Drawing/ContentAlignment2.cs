namespace System.Drawing {
    /// <summary>
    /// Where text sits in its box: rows Top, Middle, Bottom by columns Left, Center, Right.
    /// </summary>
    public enum ContentAlignment2 {
        TopLeft = 1,
        TopCenter = 2,
        TopRight = 4,
        MiddleLeft = 16,
        MiddleCenter = 32,
        MiddleRight = 64,
        BottomLeft = 256,
        BottomCenter = 512,
        BottomRight = 1024
    }
}
