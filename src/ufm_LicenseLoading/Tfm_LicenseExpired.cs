using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace ufm_LicenseLoading
{
    /// <summary>
    /// Tells that no valid licence could be had.
    /// </summary>
    public class Tfm_LicenseExpired : System.Windows.Forms.Form
    {
        public System.Windows.Forms.Label lbl_Expired;
        public System.Windows.Forms.Button btn_OK;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public Tfm_LicenseExpired()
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
            this.lbl_Expired = new System.Windows.Forms.Label();
            this.btn_OK = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lbl_Expired
            // 
            this.lbl_Expired.Location = new System.Drawing.Point(8, 8);
            this.lbl_Expired.Name = "lbl_Expired";
            this.lbl_Expired.Size = new System.Drawing.Size(280, 48);
            this.lbl_Expired.Text = "No valid license could be obtained. Please check your license settings and your internet connection.";
            // 
            // btn_OK
            // 
            this.btn_OK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btn_OK.Location = new System.Drawing.Point(112, 64);
            this.btn_OK.Name = "btn_OK";
            this.btn_OK.Size = new System.Drawing.Size(75, 24);
            this.btn_OK.Text = "OK";
            // 
            // Tfm_LicenseExpired
            // 
            this.AcceptButton = this.btn_OK;
            this.ClientSize = new System.Drawing.Size(296, 96);
            this.Controls.Add(this.lbl_Expired);
            this.Controls.Add(this.btn_OK);
            this.Font = new System.Drawing.Font("Tahoma", 8F);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "Tfm_LicenseExpired";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "License expired";
            this.ResumeLayout(false);

		}

		#endregion

    }
}
