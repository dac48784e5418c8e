/*
 * Auto-scale modes; only Font is declared, with the value 1.
 */
namespace System.Windows.Forms {
    public enum AutoScaleMode {
        Font = 1
    }
}
