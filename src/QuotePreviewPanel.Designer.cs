namespace Twixplorer {
  partial class QuotePreviewPanel {
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.LinkLabel linkLabel1;
    private System.Windows.Forms.TextBox textBox1;
    private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
    private System.Windows.Forms.ToolStripMenuItem LikeToolStripMenuItem;

    protected override void Dispose(bool disposing) {
      if (disposing && components != null) {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent() {
      this.components = new System.ComponentModel.Container();
      this.linkLabel1 = new System.Windows.Forms.LinkLabel();
      this.textBox1 = new System.Windows.Forms.TextBox();
      this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
      this.LikeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.contextMenuStrip1.SuspendLayout();
      this.SuspendLayout();
      // 
      // linkLabel1
      // 
      this.linkLabel1.BackColor = System.Drawing.SystemColors.Window;
      this.linkLabel1.ContextMenuStrip = this.contextMenuStrip1;
      this.linkLabel1.Dock = System.Windows.Forms.DockStyle.Top;
      this.linkLabel1.Font = new System.Drawing.Font("MS UI Gothic", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
      this.linkLabel1.Location = new System.Drawing.Point(0, 0);
      this.linkLabel1.Name = "linkLabel1";
      this.linkLabel1.Size = new System.Drawing.Size(150, 14);
      this.linkLabel1.TabIndex = 0;
      this.linkLabel1.TabStop = true;
      this.linkLabel1.Text = "linkLabel1";
      this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
      // 
      // textBox1
      // 
      this.textBox1.BackColor = System.Drawing.SystemColors.Window;
      this.textBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
      this.textBox1.Dock = System.Windows.Forms.DockStyle.Fill;
      this.textBox1.Location = new System.Drawing.Point(0, 14);
      this.textBox1.Multiline = true;
      this.textBox1.Name = "textBox1";
      this.textBox1.ReadOnly = true;
      this.textBox1.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
      this.textBox1.Size = new System.Drawing.Size(150, 136);
      this.textBox1.TabIndex = 1;
      // 
      // contextMenuStrip1
      // 
      this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
        this.LikeToolStripMenuItem});
      this.contextMenuStrip1.Name = "contextMenuStrip2";
      this.contextMenuStrip1.ShowImageMargin = false;
      this.contextMenuStrip1.Size = new System.Drawing.Size(81, 24);
      // 
      // LikeToolStripMenuItem
      // 
      this.LikeToolStripMenuItem.Name = "LikeToolStripMenuItem";
      this.LikeToolStripMenuItem.Padding = new System.Windows.Forms.Padding(0);
      this.LikeToolStripMenuItem.Size = new System.Drawing.Size(127, 20);
      this.LikeToolStripMenuItem.Text = "Like(&L)";
      this.LikeToolStripMenuItem.Click += new System.EventHandler(this.LikeToolStripMenuItem_Click);
      // 
      // QuotePreviewPanel
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Controls.Add(this.textBox1);
      this.Controls.Add(this.linkLabel1);
      this.Name = "QuotePreviewPanel";
      this.contextMenuStrip1.ResumeLayout(false);
      this.ResumeLayout(false);
      this.PerformLayout();
    }
  }
}
