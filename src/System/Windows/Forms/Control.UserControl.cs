/*
 * A Control subclass that adds nothing of its own.
 */
using JalnoNor.Graphics;

namespace System.Windows.Forms {
    public class UserControl : Control {
        public UserControl() {
        }
    }
}
