/*
 * Holds four edge distances; for example, Padding(5) sets Left, Top, Right and Bottom all to 5.
 */
namespace System.Windows.Forms {
    public struct Padding {
        public int Left, Top, Right, Bottom;

        public Padding(int all) {
            Left = all; Top = all; Right = all; Bottom = all;
        }
        public Padding(int left, int top, int right, int bottom) {
            Left = left; Top = top; Right = right; Bottom = bottom;
        }
    }
}
