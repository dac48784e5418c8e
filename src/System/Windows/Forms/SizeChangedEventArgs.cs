namespace System.Windows.Forms {
    /// <summary>
    /// Carries the new width and height of a resized form.
    /// </summary>
    public class SizeChangedEventArgs : EventArgs {
        public int Width { get; }
        public int Height { get; }

        public SizeChangedEventArgs(int width, int height) {
            Width = width;
            Height = height;
        }
    }
}
