using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace ufm_GarteniaGeneral
{
    /// <summary>
    /// The Settings dialog: the user's name, logo colour, languages and national annex, and on the
    /// licence page the company code and serial number. OK stores them in the registry.
    /// </summary>
    public class Tfm_GarteniaGeneral : System.Windows.Forms.Form
    {
        public System.Windows.Forms.TabControl PageControl1;
        public System.Windows.Forms.TabPage ts_General;
        public System.Windows.Forms.TabPage ts_License;
        public System.Windows.Forms.TextBox ed_YourName;
        public System.Windows.Forms.TextBox ed_LogoColor;
        public System.Windows.Forms.TextBox ed_InputLanguage;
        public System.Windows.Forms.TextBox ed_OutputLanguage;
        public System.Windows.Forms.TextBox ed_NationalAnnex;
        public System.Windows.Forms.TextBox ed_CompanyCode;
        public System.Windows.Forms.TextBox ed_SerialNumber;
        public System.Windows.Forms.Button btn_FreeLicense;
        public System.Windows.Forms.Button btn_OK;
        public System.Windows.Forms.Button btn_Cancel;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public Tfm_GarteniaGeneral()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			loadSettings();
		}

		//***********************
		// General logics
		//***********************

		private void loadSettings()
		{
			ed_YourName.Text = getSetting(uGeneral.regkey_YourName, "");
			ed_LogoColor.Text = getSetting(uGeneral.regKey_LogoColor, "34");
			ed_InputLanguage.Text = getSetting(uGeneral.regkey_InputLanguage, "UK");
			ed_OutputLanguage.Text = getSetting(uGeneral.regkey_OutputLanguage, "UK");
			ed_NationalAnnex.Text = getSetting(uGeneral.regkey_NationalAnnex, "UK");
			ed_CompanyCode.Text = getSetting(uLicenses.regkey_CompanyCode, "");
			ed_SerialNumber.Text = getSetting(uGeneral.regkey_SerialNumber, "");
		}

		private static string getSetting(string aName, string aDefault)
		{
			return uRegistry.getRegistryData(uLicenses.regKey_GARTENIASoftware, aName, aDefault);
		}

		private static void setSetting(string aName, string aValue)
		{
			uRegistry.setRegistryData(uLicenses.regKey_GARTENIASoftware, aName, aValue, "");
		}

		private void btn_OK_Click(object sender, System.EventArgs e)
		{
			setSetting(uGeneral.regkey_YourName, ed_YourName.Text);
			setSetting(uGeneral.regKey_LogoColor, ed_LogoColor.Text);
			setSetting(uGeneral.regkey_InputLanguage, ed_InputLanguage.Text);
			setSetting(uGeneral.regkey_OutputLanguage, ed_OutputLanguage.Text);
			setSetting(uGeneral.regkey_NationalAnnex, ed_NationalAnnex.Text);
			setSetting(uLicenses.regkey_CompanyCode, ed_CompanyCode.Text);
			setSetting(uGeneral.regkey_SerialNumber, ed_SerialNumber.Text);
		}

		private void btn_FreeLicense_Click(object sender, System.EventArgs e)
		{
			if (uLicenses.freeLease())
			{
				MessageBox.Show("Your license has been returned.");
			}
			else
			{
				MessageBox.Show("Your license could not be returned.");
			}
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

		private static System.Windows.Forms.TextBox addField(System.Windows.Forms.TabPage aPage, string aCaption, int aRow)
		{
			System.Windows.Forms.Label vLabel = new System.Windows.Forms.Label();
			vLabel.Location = new System.Drawing.Point(8, 12 + aRow * 28);
			vLabel.Size = new System.Drawing.Size(110, 20);
			vLabel.Text = aCaption;
			System.Windows.Forms.TextBox vEdit = new System.Windows.Forms.TextBox();
			vEdit.Location = new System.Drawing.Point(120, 10 + aRow * 28);
			vEdit.Size = new System.Drawing.Size(200, 20);
			vEdit.TabIndex = aRow;
			aPage.Controls.Add(vLabel);
			aPage.Controls.Add(vEdit);
			return vEdit;
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.PageControl1 = new System.Windows.Forms.TabControl();
            this.ts_General = new System.Windows.Forms.TabPage();
            this.ts_License = new System.Windows.Forms.TabPage();
            this.btn_FreeLicense = new System.Windows.Forms.Button();
            this.btn_OK = new System.Windows.Forms.Button();
            this.btn_Cancel = new System.Windows.Forms.Button();
            this.PageControl1.SuspendLayout();
            this.SuspendLayout();
            // 
            // ts_General
            // 
            this.ts_General.Name = "ts_General";
            this.ts_General.Text = "General";
            this.ed_YourName = addField(this.ts_General, "Your name", 0);
            this.ed_LogoColor = addField(this.ts_General, "Logo colour", 1);
            this.ed_InputLanguage = addField(this.ts_General, "Input language", 2);
            this.ed_OutputLanguage = addField(this.ts_General, "Output language", 3);
            this.ed_NationalAnnex = addField(this.ts_General, "National annex", 4);
            // 
            // ts_License
            // 
            this.ts_License.Name = "ts_License";
            this.ts_License.Text = "License";
            this.ed_CompanyCode = addField(this.ts_License, "Company code", 0);
            this.ed_SerialNumber = addField(this.ts_License, "Serial number", 1);
            this.btn_FreeLicense.Location = new System.Drawing.Point(120, 66);
            this.btn_FreeLicense.Name = "btn_FreeLicense";
            this.btn_FreeLicense.Size = new System.Drawing.Size(200, 24);
            this.btn_FreeLicense.Text = "Return license";
            this.btn_FreeLicense.Click += new System.EventHandler(this.btn_FreeLicense_Click);
            this.ts_License.Controls.Add(this.btn_FreeLicense);
            // 
            // PageControl1
            // 
            this.PageControl1.Controls.Add(this.ts_General);
            this.PageControl1.Controls.Add(this.ts_License);
            this.PageControl1.Location = new System.Drawing.Point(0, 0);
            this.PageControl1.Name = "PageControl1";
            this.PageControl1.SelectedIndex = 0;
            this.PageControl1.Size = new System.Drawing.Size(344, 180);
            this.PageControl1.TabIndex = 0;
            // 
            // btn_OK
            // 
            this.btn_OK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btn_OK.Location = new System.Drawing.Point(176, 188);
            this.btn_OK.Name = "btn_OK";
            this.btn_OK.Size = new System.Drawing.Size(75, 24);
            this.btn_OK.Text = "OK";
            this.btn_OK.Click += new System.EventHandler(this.btn_OK_Click);
            // 
            // btn_Cancel
            // 
            this.btn_Cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btn_Cancel.Location = new System.Drawing.Point(260, 188);
            this.btn_Cancel.Name = "btn_Cancel";
            this.btn_Cancel.Size = new System.Drawing.Size(75, 24);
            this.btn_Cancel.Text = "Cancel";
            // 
            // Tfm_GarteniaGeneral
            // 
            this.AcceptButton = this.btn_OK;
            this.CancelButton = this.btn_Cancel;
            this.ClientSize = new System.Drawing.Size(344, 220);
            this.Controls.Add(this.PageControl1);
            this.Controls.Add(this.btn_OK);
            this.Controls.Add(this.btn_Cancel);
            this.Font = new System.Drawing.Font("Tahoma", 8F);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "Tfm_GarteniaGeneral";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Settings";
            this.PageControl1.ResumeLayout(false);
            this.ResumeLayout(false);

		}

		#endregion

    }
}
