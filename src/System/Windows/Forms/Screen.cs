/*
 * Primary screen bounds held as a settable static value rather than read from the system.
 */
namespace System.Windows.Forms { 
    public class Screen
    {
        public class PrimaryScreen
        {
            public static System.Drawing.Rectangle Bounds { get; set; }
        }
    }
}
