/*
 * Background image layouts None, Center and Zoom, with the values 0, 2 and 4.
 */
namespace System.Windows.Forms {
    public enum ImageLayout {
        None = 0,
        Center = 2,
        Zoom = 4
    }
}
