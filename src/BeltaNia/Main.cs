/*
 * Builds an Excel ribbon tab whose Sheets group gets one dynamic menu per folder directly under
 * the Sheets directory, with nested submenus and one button per .xltm template found on disk.
 * Clicking a template button passes the template's path to uCalculation and then runs a
 * calculation on the active workbook. Workbook and sheet activation re-check a few named ranges to
 * enable the Input button and show the development group. Ribbon construction runs from
 * OnRibbonBeforeCreate, which also clears a Temp folder and ends by calling
 * uUpdater.performUpdate. A second COM-visible class gives template VBA forms entry points that
 * wrap uCalculation and uXML calls and report exceptions in a message box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.ComponentModel;
using Microsoft.Vbe.Interop.Forms;
using ufm_GarteniaGeneral;
using Excel = Microsoft.Office.Interop.Excel;
using AddinExpress.MSO;
using Ionic.Zip;
using BeltaNia;
using VBIDE = Microsoft.Vbe.Interop;

namespace BeltaNia
{
    /// <summary>
    /// ProgId and Guid are the COM identity that AddinRegister and AddinUnregister hand to
    /// ADXRegister and ADXUnregister; changing the Guid registers the add-in as a different COM
    /// class.
    /// </summary>
    [
        ProgId("BeltaNia.AddinModule"),
        Guid("EDC19583-02E1-41F5-A2C3-35FB6FC701F9")
    ]
    public class AddinModule : ADXAddinModule
    {
        public AddinModule()
        {
            //  This call is required by the ADXAddinModule.NET class 
            System.Windows.Forms.Application.EnableVisualStyles();

            // InitializeComponent creates only the fixed controls and wires their handlers; the
            // folder menus are added later by createGarteniaRibbon.
            InitializeComponent();

        }

        private AddinExpress.MSO.ADXRibbonTab ribGarteniaSheets;
        private AddinExpress.MSO.ADXRibbonGroup ADXRibbonGroupSettings;
        private AddinExpress.MSO.ADXRibbonButton adxRB_Settings;
        private ImageList imageList1;
        /// <summary>
        /// Holds only the loading button at first; createGarteniaRibbon adds the folder menus here
        /// and removes the loading button once at least one menu exists.
        /// </summary>
        public AddinExpress.MSO.ADXRibbonGroup ADXRibbonGroupSheets;
        /// <summary>
        /// Hidden by default and shown only while the development path exists on disk.
        /// </summary>
        private AddinExpress.MSO.ADXRibbonGroup ADXRibbonGroupDevelopment;
        private AddinExpress.MSO.ADXRibbonButton adxRB_Import;
        private AddinExpress.MSO.ADXRibbonButton adxRB_Export;
        private AddinExpress.MSO.ADXRibbonButton adxRB_Name;
        private AddinExpress.MSO.ADXRibbonButton adxRB_Input;
        private AddinExpress.MSO.ADXRibbonGroup adxRBG_Calculation;
        private AddinExpress.MSO.ADXRibbonButton adxRB_fixOldShit;
        private AddinExpress.MSO.ADXRibbonButton adxRB_Eatall;
        /// <summary>
        /// Placeholder in the Sheets group; it stays visible when no folder menu could be built.
        /// </summary>
        private AddinExpress.MSO.ADXRibbonButton adxRibbonButtonLoading;
        private AddinExpress.MSO.ADXExcelAppEvents adxExcelEvents;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Every control is created with this.components so the container owns it. The ImageList
        /// indexes 0, 1 and 2 used by the Settings, Input and loading buttons follow the SetKeyName
        /// order below.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AddinModule));
            this.ribGarteniaSheets = new AddinExpress.MSO.ADXRibbonTab(this.components);
            this.ADXRibbonGroupSettings = new AddinExpress.MSO.ADXRibbonGroup(this.components);
            this.adxRB_Settings = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.ADXRibbonGroupSheets = new AddinExpress.MSO.ADXRibbonGroup(this.components);
            this.adxRBG_Calculation = new AddinExpress.MSO.ADXRibbonGroup(this.components);
            this.adxRB_Input = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.ADXRibbonGroupDevelopment = new AddinExpress.MSO.ADXRibbonGroup(this.components);
            this.adxRB_Import = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxRB_Export = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxRB_Name = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxRB_fixOldShit = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxRB_Eatall = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxRibbonButtonLoading = new AddinExpress.MSO.ADXRibbonButton(this.components);
            this.adxExcelEvents = new AddinExpress.MSO.ADXExcelAppEvents(this.components);
            // 
            // ribGarteniaSheets
            // 
            this.ribGarteniaSheets.Caption = "Alvolix";
            this.ribGarteniaSheets.Controls.Add(this.ADXRibbonGroupSettings);
            this.ribGarteniaSheets.Controls.Add(this.ADXRibbonGroupSheets);
            this.ribGarteniaSheets.Controls.Add(this.adxRBG_Calculation);
            this.ribGarteniaSheets.Controls.Add(this.ADXRibbonGroupDevelopment);
            this.ribGarteniaSheets.Id = "ADXRibbonTab_2de35b1785b64ecea1b3f2cadb59c5d7";
            this.ribGarteniaSheets.Ribbons = ((AddinExpress.MSO.ADXRibbons)(((AddinExpress.MSO.ADXRibbons.ADXRibbon)((AddinExpress.MSO.ADXRibbons.ADXRibbon_Excel)
                        | AddinExpress.MSO.ADXRibbons.ADXRibbon_Excel_2007_or_later))));
            // 
            // ADXRibbonGroupSettings
            // 
            this.ADXRibbonGroupSettings.Caption = "Settings";
            this.ADXRibbonGroupSettings.Controls.Add(this.adxRB_Settings);
            this.ADXRibbonGroupSettings.Id = "ADXRibbonGroup_262c41a839784638a1da54ec73d1f8db";
            this.ADXRibbonGroupSettings.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.ADXRibbonGroupSettings.Ribbons = ((AddinExpress.MSO.ADXRibbons)(((AddinExpress.MSO.ADXRibbons.ADXRibbon)((AddinExpress.MSO.ADXRibbons.ADXRibbon_Excel)
                        | AddinExpress.MSO.ADXRibbons.ADXRibbon_Excel_2007_or_later))));
            // 
            // adxRB_Settings
            // 
            this.adxRB_Settings.Caption = "Settings";
            this.adxRB_Settings.Id = "ADXRibbonButton_ab335409bdfe445f9482f96932a82de6";
            this.adxRB_Settings.Image = 0;
            this.adxRB_Settings.ImageList = this.imageList1;
            this.adxRB_Settings.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRB_Settings.Ribbons = AddinExpress.MSO.ADXRibbons.ADXRibbon_Excel_2007_or_later;
            this.adxRB_Settings.Size = AddinExpress.MSO.ADXRibbonXControlSize.RibbonControlSizeLarge;
            this.adxRB_Settings.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxRB_Settings_OnClick);
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList1.Images.SetKeyName(0, "Gartenia PRO Icon.png");
            this.imageList1.Images.SetKeyName(1, "abacus.png");
            this.imageList1.Images.SetKeyName(2, "robot.png");
            // 
            // ADXRibbonGroupSheets
            // 
            this.ADXRibbonGroupSheets.Caption = "Sheets";
            this.ADXRibbonGroupSheets.Controls.Add(this.adxRibbonButtonLoading);
            this.ADXRibbonGroupSheets.Id = "ADXRibbonGroup_e2776c6205354be38a6eb58751308938";
            this.ADXRibbonGroupSheets.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.ADXRibbonGroupSheets.Ribbons = ((AddinExpress.MSO.ADXRibbons)(((AddinExpress.MSO.ADXRibbons.ADXRibbon)((AddinExpress.MSO.ADXRibbons.ADXRibbon_Excel)
                        | AddinExpress.MSO.ADXRibbons.ADXRibbon_Excel_2007_or_later))));
            // 
            // adxRBG_Calculation
            // 
            this.adxRBG_Calculation.Caption = "Calculation";
            this.adxRBG_Calculation.Controls.Add(this.adxRB_Input);
            this.adxRBG_Calculation.Id = "adxRibbonGroup_767dd2220d9d447c8b4ffa52ef3b0997";
            this.adxRBG_Calculation.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRBG_Calculation.Ribbons = ((AddinExpress.MSO.ADXRibbons)(((AddinExpress.MSO.ADXRibbons.ADXRibbon)((AddinExpress.MSO.ADXRibbons.ADXRibbon_Excel)
                        | AddinExpress.MSO.ADXRibbons.ADXRibbon_Excel_2007_or_later))));
            // 
            // adxRB_Input
            // 
            this.adxRB_Input.Caption = "Input";
            this.adxRB_Input.Id = "ADXRibbonButton_4915c93150f64fcc917e3d0f1526d1ba";
            this.adxRB_Input.Image = 1;
            this.adxRB_Input.ImageList = this.imageList1;
            this.adxRB_Input.ImageTransparentColor = System.Drawing.Color.White;
            this.adxRB_Input.Ribbons = AddinExpress.MSO.ADXRibbons.ADXRibbon_Excel_2007_or_later;
            this.adxRB_Input.Size = AddinExpress.MSO.ADXRibbonXControlSize.RibbonControlSizeLarge;
            this.adxRB_Input.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxRB_Input_OnClick);
            // 
            // ADXRibbonGroupDevelopment
            // 
            this.ADXRibbonGroupDevelopment.Caption = "Development";
            this.ADXRibbonGroupDevelopment.Controls.Add(this.adxRB_Import);
            this.ADXRibbonGroupDevelopment.Controls.Add(this.adxRB_Export);
            this.ADXRibbonGroupDevelopment.Controls.Add(this.adxRB_Name);
            this.ADXRibbonGroupDevelopment.Controls.Add(this.adxRB_fixOldShit);
            this.ADXRibbonGroupDevelopment.Controls.Add(this.adxRB_Eatall);
            this.ADXRibbonGroupDevelopment.Id = "ADXRibbonGroup_2a238c24ecc440718c935a45eb647dde";
            this.ADXRibbonGroupDevelopment.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.ADXRibbonGroupDevelopment.Ribbons = ((AddinExpress.MSO.ADXRibbons)(((AddinExpress.MSO.ADXRibbons.ADXRibbon)((AddinExpress.MSO.ADXRibbons.ADXRibbon_Excel)
                        | AddinExpress.MSO.ADXRibbons.ADXRibbon_Excel_2007_or_later))));
            this.ADXRibbonGroupDevelopment.Visible = false;
            // 
            // adxRB_Import
            // 
            this.adxRB_Import.Caption = "Import";
            this.adxRB_Import.Id = "ADXRibbonButton_dac352ac649345688ab5ec3467a71973";
            this.adxRB_Import.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRB_Import.Ribbons = ((AddinExpress.MSO.ADXRibbons)(((AddinExpress.MSO.ADXRibbons.ADXRibbon)((AddinExpress.MSO.ADXRibbons.ADXRibbon_Excel)
                        | AddinExpress.MSO.ADXRibbons.ADXRibbon_Excel_2007_or_later))));
            this.adxRB_Import.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxRB_Import_OnClick);
            // 
            // adxRB_Export
            // 
            this.adxRB_Export.Caption = "Export";
            this.adxRB_Export.Id = "ADXRibbonButton_cb792dee7d22495bae1ac39fdc922a05";
            this.adxRB_Export.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRB_Export.Ribbons = ((AddinExpress.MSO.ADXRibbons)(((AddinExpress.MSO.ADXRibbons.ADXRibbon)((AddinExpress.MSO.ADXRibbons.ADXRibbon_Excel)
                        | AddinExpress.MSO.ADXRibbons.ADXRibbon_Excel_2007_or_later))));
            this.adxRB_Export.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxRB_Export_OnClick);
            // 
            // adxRB_Name
            // 
            this.adxRB_Name.Caption = "Name";
            this.adxRB_Name.Id = "ADXRibbonButton_0ebd9e3acc5d480bbfc1d20ccb1a0cb8";
            this.adxRB_Name.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRB_Name.Ribbons = ((AddinExpress.MSO.ADXRibbons)(((AddinExpress.MSO.ADXRibbons.ADXRibbon)((AddinExpress.MSO.ADXRibbons.ADXRibbon_Excel)
                        | AddinExpress.MSO.ADXRibbons.ADXRibbon_Excel_2007_or_later))));
            this.adxRB_Name.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxRB_Name_OnClick);
            // 
            // adxRB_fixOldShit
            // 
            this.adxRB_fixOldShit.Caption = "Fix old";
            this.adxRB_fixOldShit.Id = "adxRibbonButton_97db33b4f38d42e49f0082404f7a0fe6";
            this.adxRB_fixOldShit.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRB_fixOldShit.Ribbons = ((AddinExpress.MSO.ADXRibbons)(((AddinExpress.MSO.ADXRibbons.ADXRibbon)((AddinExpress.MSO.ADXRibbons.ADXRibbon_Excel)
                        | AddinExpress.MSO.ADXRibbons.ADXRibbon_Excel_2007_or_later))));
            this.adxRB_fixOldShit.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxRB_fixOldShit_OnClick);
            // 
            // adxRB_Eatall
            // 
            this.adxRB_Eatall.Caption = "Eat all";
            this.adxRB_Eatall.Id = "adxRibbonButton_889b494ede56485fbf835fce1a201639";
            this.adxRB_Eatall.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRB_Eatall.Ribbons = ((AddinExpress.MSO.ADXRibbons)(((AddinExpress.MSO.ADXRibbons.ADXRibbon)((AddinExpress.MSO.ADXRibbons.ADXRibbon_Excel)
                        | AddinExpress.MSO.ADXRibbons.ADXRibbon_Excel_2007_or_later))));
            this.adxRB_Eatall.Visible = false;
            this.adxRB_Eatall.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxRB_Eatall_OnClick);
            // 
            // adxRibbonButtonLoading
            // 
            this.adxRibbonButtonLoading.Caption = "Bezig met update...";
            this.adxRibbonButtonLoading.Description = "Bezig met update. Start Excel opnieuw op als dit lang duurt, en controleer of u e" +
                "en internetverbinding hebt.";
            this.adxRibbonButtonLoading.Id = "adxRibbonButton_9079d45399de48f696edd0301a74771f";
            this.adxRibbonButtonLoading.Image = 2;
            this.adxRibbonButtonLoading.ImageList = this.imageList1;
            this.adxRibbonButtonLoading.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.adxRibbonButtonLoading.Ribbons = ((AddinExpress.MSO.ADXRibbons)(((AddinExpress.MSO.ADXRibbons.ADXRibbon)((AddinExpress.MSO.ADXRibbons.ADXRibbon_Excel)
                        | AddinExpress.MSO.ADXRibbons.ADXRibbon_Excel_2007_or_later))));
            this.adxRibbonButtonLoading.ScreenTip = "Bezig met update. Start Excel opnieuw op als dit lang duurt, en controleer of u e" +
                "en internetverbinding hebt.";
            this.adxRibbonButtonLoading.Size = AddinExpress.MSO.ADXRibbonXControlSize.RibbonControlSizeLarge;
            this.adxRibbonButtonLoading.SuperTip = "Bezig met update. Start Excel opnieuw op als dit lang duurt, en controleer of u e" +
                "en internetverbinding hebt.";
            // 
            // adxExcelEvents
            // 
            this.adxExcelEvents.WorkbookActivate += new AddinExpress.MSO.ADXHostActiveObject_EventHandler(this.adxExcelEvents_WorkbookActivate);
            this.adxExcelEvents.SheetActivate += new AddinExpress.MSO.ADXHostActiveObject_EventHandler(this.adxExcelEvents_SheetActivate);
            // 
            // AddinModule
            // 
            this.AddinName = "BeltaNia";
            this.SupportedApps = AddinExpress.MSO.ADXOfficeHostApp.ohaExcel;
            this.OnRibbonBeforeCreate += new AddinExpress.MSO.ADXRibbonBeforeCreate_EventHandler(this.AddinModule_OnRibbonBeforeCreate);
            this.OnRibbonBeforeLoad += new AddinExpress.MSO.ADXRibbonBeforeLoad_EventHandler(this.AddinModule_OnRibbonBeforeLoad);
            this.OnRibbonLoaded += new AddinExpress.MSO.ADXRibbonLoaded_EventHandler(this.AddinModule_OnRibbonLoaded);

        }
        #region  Add-in Express automatic code
        public override System.ComponentModel.IContainer GetContainer()
        {
            // Created on demand so that components added later with this.components, such as the
            // dynamic menus, always have a container.
            if (components == null)
                components = new System.ComponentModel.Container();
            return components;
        }

        [ComRegisterFunction()]
        public static void AddinRegister(Type t)
        {
            ADXRegister(t);
        }
        [ComUnregisterFunction()]
        public static void AddinUnregister(Type t)
        {
            ADXUnregister(t);
        }
        #region Obsolete

        public override void UninstallControls()
        {
            //  This call is required to uninstall UI controls correctly
            base.UninstallControls();
        }
        #endregion
        #endregion

        //  Use this property to retrieve the AddinModule instance 
        public static new AddinModule CurrentInstance
        {
            get
            {
                // The as cast yields null when the running module is not an AddinModule.
                return ADXAddinModule.CurrentInstance as AddinModule;
            }
        }

        public new Excel._Application ExcelApp
        {
            // Null when the host is not an Excel application object.
            get { return this.HostApplication as Excel._Application; }
        }

        private void adxRB_Settings_OnClick(object sender, AddinExpress.MSO.IRibbonControl control, bool pressed)
        {
            Tfm_GarteniaGeneral sForm = new Tfm_GarteniaGeneral();
            // ShowDialog blocks until the form closes. A form shown modally is not disposed when
            // it closes, so the next line releases it.
            sForm.ShowDialog();
            sForm.Dispose();
        }


        private void adxExcelEvents_WorkbookActivate(object sender, object hostObj)
        {
            // Workbook and sheet activation both re-evaluate the button state, because the named
            // ranges checked there belong to whichever workbook is active.
            setInputButtonVisible();
        }

        private void adxExcelEvents_SheetActivate(object sender, object hostObj)
        {
            setInputButtonVisible();
        }

        private void setInputButtonVisible()
        {
            try
            {
                String temp;
                // The three reads act only as a probe. If any of the names header, name or version
                // is missing, get_Range throws; if its value is empty, ToString throws. Either way
                // the catch below disables Input and hides the development group.
                temp = ((Excel.Range)ExcelApp.get_Range("header")).Value.ToString();
                temp = ((Excel.Range)ExcelApp.get_Range("name")).Value.ToString();
                temp = ((Excel.Range)ExcelApp.get_Range("version")).Value.ToString();
                bool load = Directory.Exists(uGeneral.getGarteniaDevPath());
                ADXRibbonGroupDevelopment.Visible = load;
                if (load)
                {
                    // Import and Export are enabled only when the dev path holds
                    // Originals\origineel followed by sheetNameAndVersion of the active sheet and
                    // .xltm. When the dev path is absent their state is left as is, but the group
                    // is hidden anyway.
                    bool fileFound=System.IO.File.Exists(uGeneral.getGarteniaDevPath() + @"Originals\origineel " + uCalculation.sheetNameAndVersion(ExcelApp.ActiveSheet) + ".xltm");
                    adxRB_Import.Enabled = fileFound;
                    adxRB_Export.Enabled = fileFound;
                }
                adxRB_Input.Enabled = true;
            }
            catch
            {
                adxRB_Input.Enabled = false;
                ADXRibbonGroupDevelopment.Visible = false;
            }
            // Invalidate makes the ribbon query its controls again, so the Visible and Enabled
            // changes above appear.
            ribGarteniaSheets.Invalidate();
        }




        /// <summary>
        /// fileList is shared by every recursion level and by the restarts, and an entry is set to
        /// "" once it has been handled. Trace for Sheets\A\B\y.xltm and Sheets\A\x.xltm, which sort
        /// in that order: y is skipped because mainMenu is null. x creates menu A and restarts the
        /// scan. y then creates submenu B and recurses, and inside the recursion y becomes a button
        /// of B. x finds A through the SuperTip lookup and becomes a button of A.
        /// </summary>
        private void addMenusRecursivelyOffice2007(AddinExpress.MSO.ADXRibbonMenu mainMenu, ref List<string> fileList)
        {
            AddinExpress.MSO.ADXRibbonMenu subMenu;
            AddinExpress.MSO.ADXRibbonButton subButton;
            // Lowercased and ending in a backslash, so that it matches the lowercased parent
            // folder plus a backslash below.
            string folder=(uGeneral.getGarteniaMainPath() + @"Sheets\").ToLower();
            
            string folderName = "";
            // Sorting keeps the files of one folder next to each other. The loop depends on this:
            // a folder's menu is created at its first file, and the files after it attach to that
            // menu. Its subfolders' files that sort before that file are met again by the restart
            // below.
            fileList.Sort();
            for (int a = 0; a < fileList.Count; a++)
            {
                string fileName = fileList[a];
                // Blank entries have already been handled, and .bmp files never become controls.
                if (fileName != "" && !fileName.Contains(".bmp"))
                {
                    String fileSmall = Path.GetFileName(fileName);
                    String fileSmallPath = Path.GetDirectoryName(fileName);
                    folderName = Path.GetFileName(fileSmallPath);
                    
                    
                    // This is true only for a file whose folder sits directly under Sheets. For
                    // Sheets\A\x.xltm the folder's parent is Sheets, so the folder's first file opens
                    // a new top-level menu named "A", and its later files find that menu again.
                    bool isTopLevelFile = folder == Path.GetDirectoryName(fileSmallPath).ToLower() + @"\";
                    AddinExpress.MSO.ADXRibbonControl folderMenu = null;
                    // A top-level menu's SuperTip holds its folder path and serves as the lookup
                    // key. The match is an exact, case-sensitive string comparison.
                    foreach (AddinExpress.MSO.ADXRibbonControl aControl in ADXRibbonGroupSheets.Controls)
                    {
                        if (isTopLevelFile && aControl.SuperTip == fileSmallPath) folderMenu = aControl;
                    }
                    if (folderMenu != null)
                    {
                        mainMenu = (AddinExpress.MSO.ADXRibbonMenu)folderMenu;
                    }
                    else if (isTopLevelFile)
                    {
                        mainMenu = new AddinExpress.MSO.ADXRibbonMenu(this.components);
                        ADXRibbonGroupSheets.Controls.Add(mainMenu);
                        // Each top-level menu is created at the index of a different file, so
                        // these Ids do not repeat.
                        mainMenu.Id = "main" + a.ToString();
                        mainMenu.Caption = folderName;
                        mainMenu.SuperTip = fileSmallPath;
                        
                        mainMenu.Dynamic = true;
                        mainMenu.Size = AddinExpress.MSO.ADXRibbonXControlSize.RibbonControlSizeLarge;

                        // Image.FromFile keeps the file it reads locked for as long as the image
                        // lives. Loading from a GUID-named copy in Temp leaves Glyph.png itself
                        // unlocked. The copies remain until createGarteniaRibbon deletes Temp.
                        if (System.IO.File.Exists(fileSmallPath + @"\Glyph.png"))
                        {
                            mainMenu.ImageList = new System.Windows.Forms.ImageList();
                            Directory.CreateDirectory(uGeneral.getdllpath() + @"Temp\");
                            string tmpFile = Path.Combine(uGeneral.getdllpath(), "Temp", Guid.NewGuid() + ".png");
                            System.IO.File.Copy(fileSmallPath + @"\Glyph.png", tmpFile);
                            System.Drawing.Image imgFromFile = System.Drawing.Image.FromFile(tmpFile);
                            mainMenu.ImageList.Images.Add(imgFromFile);
                            mainMenu.Image = 0;
                            mainMenu.ImageTransparentColor = System.Drawing.Color.White;


                        }
                        // The scan starts over with this menu, so the files skipped before it
                        // was created attach to it. This file then finds the menu above.
                        a = -1;
                        continue;
                    }
                    // A top-level folder's files other than templates are consumed here. A
                    // template stays and becomes a button of the folder's menu below.
                    if (isTopLevelFile && Path.GetExtension(fileSmall).ToLower() != ".xltm")
                    {
                        fileList[a] = "";
                    }

                    


                    // A null mainMenu means no top-level folder has been seen yet, so the file is
                    // skipped until the restart after its folder's menu is created.
                    if (fileList[a] != "" && mainMenu != null)
                    {
                        // A file directly in the current menu's folder becomes a button only if it
                        // is a template; other files here are left in the list.
                        if (fileSmallPath == mainMenu.SuperTip)
                        {
                            
                            
                            
                            if (Path.GetExtension(fileSmall).ToLower() == ".xltm")
                            {

                                subButton = new AddinExpress.MSO.ADXRibbonButton(this.components);
                                // The Id is built from the menu Id and the count of controls so
                                // far, for example main3btn0 and then main3btn1.
                                subButton.Id = mainMenu.Id + @"btn" + mainMenu.Controls.Count;
                                subButton.Caption = fileSmall.Replace(".xltm", "");
                                // The full template path is kept in SuperTip, and
                                // clickGarteniaTemplateOffice2007 reads it back from the sender.
                                subButton.SuperTip = fileName;
                                subButton.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(clickGarteniaTemplateOffice2007);
                                subButton = mainMenu.Controls.Add(subButton).AsRibbonButton;
                                fileList[a] = "";
                            }

                        }
                        else
                        {
                            // Adding a separator to both sides keeps ...\A from matching ...\AB
                            // while still matching ...\A\B. Any deeper folder gets a submenu here,
                            // and the recursive call then fills it from the shared list.
                            if ((fileSmallPath + Path.DirectorySeparatorChar).IndexOf(mainMenu.SuperTip + Path.DirectorySeparatorChar) > -1)
                            {
                                subMenu = new AddinExpress.MSO.ADXRibbonMenu(this.components);
                                mainMenu.Controls.Add(subMenu);
                                subMenu.Id = mainMenu.Id + "sub" + mainMenu.Controls.Count.ToString();
                                subMenu.Dynamic = true;
                                subMenu.Caption = folderName;
                                subMenu.SuperTip = fileSmallPath;
                                addMenusRecursivelyOffice2007(subMenu, ref fileList);
                                // A submenu that received no buttons or submenus is disposed
                                // instead of being left empty.
                                if (subMenu.Controls.Count == 0)
                                {
                                    subMenu.Dispose();
                                }
                            }
                        }
                    }
                }
            }
        }

        private void clickGarteniaTemplateOffice2007(object sender, AddinExpress.MSO.IRibbonControl control, bool pressed)
        {
            // The clicked button's SuperTip is the template path. The calculation then runs on
            // whatever workbook is active after addSpreadsheetFromMenu returns.
            uCalculation.addSpreadsheetFromMenu(ExcelApp.Application, (((AddinExpress.MSO.ADXRibbonButton)(sender)).SuperTip));
            uCalculation.performCalculation(ExcelApp.ActiveWorkbook, false);            
        }
        
        
        private void showHideFormulas(bool showFormulas)
        {
            // Excel's Comments collection is 1-based, so the loop runs from 1 to Count inclusive.
            for (int currentComment = 1; currentComment <= ExcelApp.ActiveSheet.Comments.Count; currentComment++)
            {
                Excel.Comment aComment = (ExcelApp.ActiveSheet.Comments).Item(currentComment);
                aComment.Visible = showFormulas;
            }
        }


        private void AddinModule_OnRibbonBeforeCreate(object sender, string ribbonId)
        {
            createGarteniaRibbon();
        }
        /// <summary>
        /// Verwijder alle temp 
        /// Kijk of er een mappenstructuur met sheets is
        /// Zoja dan genereren
        /// Zonee dan updaten
        /// </summary>
        public void createGarteniaRibbon()
        {
            try
            {
                
                // Removes the glyph copies from an earlier run before new ones are written into
                // Temp.
                if (Directory.Exists(uGeneral.getdllpath() + @"Temp\"))
                {
                    Directory.Delete(uGeneral.getdllpath() + @"Temp\", true);
                }
                List<string> fileList = new List<string>(); // bovenliggend                 
                // Both Sheets and Bin must exist. Otherwise the list stays empty, no menus are
                // built, the loading button remains, and the Updates folder is deleted, ignoring
                // any error.
                bool dirExists = Directory.Exists(uGeneral.getGarteniaMainPath() + @"Sheets\") && Directory.Exists(uGeneral.getGarteniaMainPath() + @"Bin\");
                if (dirExists)
                {
                    fileList.AddRange(Directory.GetFiles(uGeneral.getGarteniaMainPath() + @"Sheets\", "*", SearchOption.AllDirectories));
                    
                }
                else
                {
                    // door opnieuw het updaten te forceren zou het weer moeten kunnen werken.
                    try
                    {
                        Directory.Delete(uGeneral.getGarteniaMainPath() + @"Updates\", true);
                    }
                    catch
                    {
                    }
                    
                }

                addMenusRecursivelyOffice2007(null, ref fileList);

                // More than one control means at least one folder menu now sits beside the loading
                // button.
                if (ADXRibbonGroupSheets.Controls.Count > 1)
                {
                    ADXRibbonGroupSheets.Controls.Remove(adxRibbonButtonLoading);
                }
                DateTime updateCheckerPrevFile = uUpdater.updatedOn(uUpdater.updateCheckerPrevFile);
                // The date suffix is added only when updatedOn returns something later than
                // DateTime.MinValue.
                ADXRibbonGroupSheets.Caption += (updateCheckerPrevFile > DateTime.MinValue) ? " [" + updateCheckerPrevFile.ToShortDateString() + "]" : "";
                ADXRibbonGroupDevelopment.Visible = Directory.Exists(uGeneral.getGarteniaDevPath());
            }
            catch (Exception e)
            {
                // Any failure while building is only shown to the user; performUpdate below still
                // runs either way.
                MessageBox.Show(e.Message);
            }
            uUpdater.performUpdate();
        }


        private void AddinModule_OnRibbonLoaded(object sender, AddinExpress.MSO.IRibbonUI ribbon)
        {
            
        }

        private void AddinModule_OnRibbonBeforeLoad(object sender, AddinExpress.MSO.ADXRibbonBeforeLoadEventArgs e)
        {
            
        }

        private void adxRB_Import_OnClick(object sender, AddinExpress.MSO.IRibbonControl control, bool pressed)
        { 
            uCalculation.importSources(ExcelApp.Application);
        }

        private void adxRB_Export_OnClick(object sender, AddinExpress.MSO.IRibbonControl control, bool pressed)
        {
            uCalculation.exportSources(ExcelApp.Application);
        }

        private void adxRB_Name_OnClick(object sender, AddinExpress.MSO.IRibbonControl control, bool pressed)
        {
            uCalculation.nameCell(ExcelApp.Application);
        }

        private void adxRB_Input_OnClick(object sender, AddinExpress.MSO.IRibbonControl control, bool pressed)
        {
            uCalculation.performCalculation(ExcelApp.ActiveWorkbook, false);
            
        }

        private void adxRB_fixOldShit_OnClick(object sender, AddinExpress.MSO.IRibbonControl control, bool pressed)
        {
            uCalculation.fixOldShit(ExcelApp.ActiveWorkbook);
        }

        private void adxRB_Eatall_OnClick(object sender, AddinExpress.MSO.IRibbonControl control, bool pressed)
        {
            List<string> fileList = new List<string>(); // bovenliggend                 
            // Only templates lying directly in Sheets are taken, not those in subfolders.
            fileList.AddRange(Directory.GetFiles(uGeneral.getGarteniaMainPath() + @"Sheets\", "*.xltm", SearchOption.TopDirectoryOnly));
            foreach (string file in fileList)
            {
                uCalculation.addSpreadsheetFromMenu(ExcelApp.Application, file);
                // Each template is opened through addSpreadsheetFromMenu, and the workbook that is
                // active afterwards is closed at once.
                ExcelApp.Application.ActiveWorkbook.Close();
            }
        }
    }
    /// <summary>
    /// This class is exposed to COM for the templates' VBA forms. ClassInterfaceType.None means
    /// callers reach it only through the _GarteniaFormulas interface.
    /// </summary>
    [
        ProgId("AlvoLixAddin.Formulas"),
        Guid("E8D27E18-FA80-11E0-B035-93544824019B"),
        ClassInterface(ClassInterfaceType.None)
    ]

    public class GarteniaFormulas : _GarteniaFormulas
    {
        /// <summary>
        /// Let op dat deze plaatst is.
        /// Volgens mij is dit de enige manier waarop vanuit ufm_Calculation de calculate functie van Addin aan te roepen is.
        /// </summary>
        public void GarteniaAddin_updateCalculation(Excel.Workbook anExcelWorkBook, UserForm aUserForm, bool onlyUpdate)
        {
            try
            {
                // The calculation and the reload of the form's values happen only when
                // writeDataToSheet reports success. Exceptions are shown to the user instead of
                // reaching the VBA caller.
                if (uCalculation.writeDataToSheet(aUserForm, anExcelWorkBook, true))
                {
                    
                    uCalculation.performCalculation(anExcelWorkBook, true);
                    uCalculation.loadUserFormValuesFromSheet(anExcelWorkBook, aUserForm);
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message);
            }
        }

        /// <summary>
        /// Copies sheet values into the form's controls; any error is shown rather than thrown.
        /// </summary>
        public void GarteniaAddin_loadDataFromSheet(Excel.Workbook anExcelWorkBook, UserForm aUserForm)
        {
            try
            {
                uCalculation.loadUserFormValuesFromSheet(anExcelWorkBook, aUserForm);
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message);
            }
        }

        public bool GarteniaAddin_writeDataToSheet(Excel.Workbook anExcelWorkBook, UserForm aUserForm)
        {
            try
            {
                // Returns false after showing the message when writing throws, so the caller
                // cannot tell a failure from a refused write.
                return uCalculation.writeDataToSheet(aUserForm, anExcelWorkBook, false);
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message);
                return false;
            }
        }

        public string GarteniaAddin_getXMLValue(string Filename, string Node)
        {
            // Unlike the form methods above, this wrapper and the next catch nothing, so
            // exceptions pass to the COM caller.
            return uXML.getXMLValue(Filename,Node);
        }
        
        public string GarteniaAddin_getXMLList(string Filename, string Node)
        {
            return uXML.getXMLList(Filename, Node);
        }


    }
}
