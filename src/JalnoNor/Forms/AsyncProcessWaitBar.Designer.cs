namespace JalnoNor.Forms
{
    partial class AsyncProcessWaitBar
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.msg = new System.Windows.Forms.Label();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(12, 101);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(669, 10);
            this.progressBar1.TabIndex = 0;
            // 
            // msg
            // 
            this.msg.BackColor = System.Drawing.SystemColors.Control;
            this.msg.Location = new System.Drawing.Point(12, 29);
            this.msg.Name = "msg";
            this.msg.Size = new System.Drawing.Size(669, 69);
            this.msg.TabIndex = 1;
            this.msg.Text = "--";
            this.msg.TextAlign = System.Drawing.ContentAlignment2.BottomCenter;
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Interval = 30;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // AsyncProcessWaitBar
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(693, 165);
            this.Controls.Add(this.msg);
            this.Controls.Add(this.progressBar1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "AsyncProcessWaitBar";
            this.Text = "AsyncProcessWaitBar";
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Label msg;
        private System.Windows.Forms.Timer timer1;
    }
}
