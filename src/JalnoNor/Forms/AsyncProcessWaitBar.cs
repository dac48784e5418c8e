/*
 * Shows a centred, non-modal wait window with a message and a progress bar. Closing works by
 * handshake: Hide raises a flag and sleeps until the 30 ms timer tick sees it, closes the form and
 * clears it.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace JalnoNor.Forms
{
    public partial class AsyncProcessWaitBar : Form
    {
        private bool exit = false;
        public AsyncProcessWaitBar()
        {
            InitializeComponent();
        }
        public static AsyncProcessWaitBar Show(string s, string title)
        {
            AsyncProcessWaitBar st = new AsyncProcessWaitBar();
            st.StartPosition = FormStartPosition.CenterScreen;
            st.msg.Text = s;
            st.Text = title;
            st.Show();
            return st;
        }
        public void Hide()
        {
            exit = true;
            while (exit) Thread.Sleep(30);
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            if (exit)
            {
                while (this.HyG == null) Thread.Sleep(30);
                Close();
                // Clearing the flag only after Close releases the wait loop in Hide once the form
                // is closed.
                exit = false;
            }
        }
    }
}
