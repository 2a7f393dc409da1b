/*
 * A small top-most form centered on screen, showing the product icon zoomed to fill the area above
 * a continuous progress bar docked at the bottom. Both controls are public, so callers can change
 * the image or advance the bar.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using BeltaNia;

namespace ufm_PleaseWait
{
    public class Tfm_pleaseWait : System.Windows.Forms.Form
    {
        public System.Windows.Forms.PictureBox Image1;
        public System.Windows.Forms.ProgressBar ProgressBar1;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;

        private System.Windows.Forms.ToolTip toolTip1 = null;
		
		public Tfm_pleaseWait()
		{

			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

		}

		//***********************
		// General logics
		//***********************

		public void FormShow (object Sender)
		{
			// Forces an immediate repaint so the form is visible before the caller starts blocking
			// work.
			this.Update();
		}


		//***********************
		// General clean up stuff
		//***********************
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Only an explicit disposal releases the designer-owned components, including the
			// tooltip, before the base form.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}


		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.Image1 = new System.Windows.Forms.PictureBox();
            this.ProgressBar1 = new System.Windows.Forms.ProgressBar();
            ((System.ComponentModel.ISupportInitialize)(this.Image1)).BeginInit();
            this.SuspendLayout();
            // 
            // Image1
            // 
            this.Image1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.Image1.Image = global::BeltaNia.Properties.Resources.Gartenia_PRO_Icon;
            this.Image1.Location = new System.Drawing.Point(0, 0);
            this.Image1.Name = "Image1";
            this.Image1.Size = new System.Drawing.Size(251, 98);
            this.Image1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.Image1.TabIndex = 0;
            this.Image1.TabStop = false;
            // 
            // ProgressBar1
            // 
            this.ProgressBar1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.ProgressBar1.Location = new System.Drawing.Point(0, 98);
            this.ProgressBar1.Name = "ProgressBar1";
            this.ProgressBar1.Size = new System.Drawing.Size(251, 16);
            this.ProgressBar1.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.ProgressBar1.TabIndex = 0;
            // 
            // Tfm_pleaseWait
            // 
            this.AutoScroll = true;
            this.BackColor = System.Drawing.SystemColors.ButtonFace;
            this.ClientSize = new System.Drawing.Size(251, 114);
            this.Controls.Add(this.Image1);
            this.Controls.Add(this.ProgressBar1);
            this.Font = new System.Drawing.Font("Tahoma", 8F);
            this.Name = "Tfm_pleaseWait";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Working, please wait...";
            this.TopMost = true;
            ((System.ComponentModel.ISupportInitialize)(this.Image1)).EndInit();
            this.ResumeLayout(false);

		}

		#endregion

    }
}
