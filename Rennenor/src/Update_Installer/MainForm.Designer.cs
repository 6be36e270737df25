namespace Update_Installer
{
    partial class MainForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.workingPictureBox = new System.Windows.Forms.PictureBox();
            this.installTimer = new System.Windows.Forms.Timer(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.workingPictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // workingPictureBox
            // 
            this.workingPictureBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.workingPictureBox.Image = global::Update_Installer.Properties.Resources.working;
            this.workingPictureBox.Name = "workingPictureBox";
            this.workingPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.workingPictureBox.TabStop = false;
            // 
            // installTimer
            // 
            this.installTimer.Enabled = true;
            this.installTimer.Interval = 500;
            this.installTimer.Tick += new System.EventHandler(this.installTimer_Tick);
            // 
            // MainForm
            // 
            this.ClientSize = new System.Drawing.Size(240, 120);
            this.Controls.Add(this.workingPictureBox);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Fragment Sync Update";
            ((System.ComponentModel.ISupportInitialize)(this.workingPictureBox)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.PictureBox workingPictureBox;
        private System.Windows.Forms.Timer installTimer;
    }
}
