using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace ufm_LicenseLoading
{
    /// <summary>
    /// Shown while the lease service is asked for a licence.
    /// </summary>
    public class Tfm_LicenseLoading : System.Windows.Forms.Form
    {
        public System.Windows.Forms.Label lbl_Loading;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public Tfm_LicenseLoading()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		//***********************
		// General clean up stuff
		//***********************
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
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
            this.lbl_Loading = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lbl_Loading
            // 
            this.lbl_Loading.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lbl_Loading.Name = "lbl_Loading";
            this.lbl_Loading.Text = "Getting your license, please wait...";
            this.lbl_Loading.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // Tfm_LicenseLoading
            // 
            this.BackColor = System.Drawing.SystemColors.ButtonFace;
            this.ClientSize = new System.Drawing.Size(251, 60);
            this.Controls.Add(this.lbl_Loading);
            this.Font = new System.Drawing.Font("Tahoma", 8F);
            this.Name = "Tfm_LicenseLoading";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "License";
            this.TopMost = true;
            this.ResumeLayout(false);

		}

		#endregion

    }
}
