/*
 * Runs the calculation cycle for protected Excel calculation sheets through Excel and VBA-project
 * interop. A sheet is identified by its "name" and "version" cells. That identity names every
 * resource file used: the mod_ .bas module, the frm_ .frm/.frx form and the encrypted .fmf formula
 * list. performCalculation imports the main module, shows the input form, writes the stored
 * formulas back with decryptFormulas, runs the sheet's own VBA calculation, and then lets
 * encryptFormulas turn every formula back into a plain value. refreshFromOriginal rebuilds a
 * template from a newer original and replays the rows of a Validation sheet through
 * performCalculation. decryptFormulas and encryptFormulas switch the thread culture to en-US and
 * back through the single static oldCulture slot, so those calls must not nest.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Core;
using Excel = Microsoft.Office.Interop.Excel;
using VBIDE = Microsoft.Vbe.Interop;
using Forms = Microsoft.Vbe.Interop.Forms;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Globalization;
using AddinExpress.MSO;
using Ionic.Zip;
using System.Threading;
using System.Text.RegularExpressions;
using Microsoft.CSharp;
using Microsoft.CSharp.RuntimeBinder;



public class uCalculation
{
    /// <summary>
    /// Every Unprotect and Protect call in this class passes this constant, so protection applied
    /// by one method can be removed by any other; changing it changes them all at once.
    /// </summary>
    public const string SheetPassword = "";
    /// <summary>
    /// Holds the culture saved by SetNewCurrentCulture until SetOriginalCurrentCulture puts it
    /// back. This is one shared slot, so a second save before the restore would overwrite the saved
    /// culture with en-US.
    /// </summary>
    private static System.Globalization.CultureInfo oldCulture;

    public static void exportSources(Excel.Application anApplication)
    {
        // Application.Run resolves the workbook-qualified macro name, so the add-in template that
        // holds it must already be loaded in this Excel instance.
        anApplication.Run("GarteniaAddin.xltm!exportSources");
    }

    public static void importSources(Excel.Application anApplication)
    {
        try
        {
            anApplication.Run("GarteniaAddin.xltm!importSources");

            // After the import macro has run, every component of the active workbook is patched,
            // document modules included, so paths hard-coded in the imported sources point at this
            // installation.
            foreach (VBIDE.VBComponent c in anApplication.ActiveWorkbook.VBProject.VBComponents)
            {
                fixCodeModule(c.CodeModule);
            }
        }
        catch (Exception ex)
        {
            // Any failure, in the macro or in the patching loop, ends the import with a message;
            // components that were patched before the failure stay patched.
            MessageBox.Show("Importeren van de sources is mislukt" + '\r' + ex.Message);
        }
    }

    public static void nameCell(Excel.Application anApplication)
    {
        // The whole text, including the part in brackets, is passed unchanged to Application.Run
        // as the macro to execute.
        anApplication.Run("GarteniaAddin.xltm!GarteniaAddin_AskNameAndReplaceFormulas(1=1)");
    }

    public static void ColorInLogo(Microsoft.Office.Interop.Excel.Worksheet anExcelSheet)
    {
        try
        {
            // The outer handler catches a failed Unprotect and also the exception raised when no
            // logo file is found in the dll folder, and reports both with the same message.
            anExcelSheet.Unprotect(SheetPassword);
            try
            {
                // The registry value is converted with Convert.ToInt32. A non-numeric value throws
                // here and is reported by the inner handler, and the logo is still placed
                // afterwards.
                int aColorIndex = Convert.ToInt32(uRegistry.getRegistryData("Software\\GARTENIASoftware\\Settings", "LogoColor", "34"));
                anExcelSheet.get_Range("header").Interior.ColorIndex = aColorIndex;
                anExcelSheet.get_Range("A4").Interior.ColorIndex = aColorIndex;

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + "\n\rSomething went wrong when setting the color in your header");
            }
            try
            {
                // The previous logo shape is deleted first so a rerun does not stack pictures.
                // When no shape of that name exists, the exception is ignored.
                anExcelSheet.Shapes.get_Range("slogo").Delete();
            }
            catch { }
            // Only the first file matching logo.* is used. When there is none, indexing [0] throws
            // and control goes to the outer handler.
            string pictureFilePath = System.IO.Directory.GetFiles(uGeneral.getdllpath(), "logo.*", SearchOption.TopDirectoryOnly)[0];
            try
            {
                // The picture is inserted from a copy in the Windows temp folder rather than from
                // the dll folder itself.
                System.IO.File.Copy(pictureFilePath, uGeneral.GetWindowsTempPath() + System.IO.Path.GetFileName(pictureFilePath), true);
                pictureFilePath = uGeneral.GetWindowsTempPath() + System.IO.Path.GetFileName(pictureFilePath);
                System.Drawing.Image myImage = System.Drawing.Image.FromFile(pictureFilePath);
                // The width is scaled to keep the aspect ratio at a height of 23 points. For
                // example, a 200 x 50 pixel image gives 200 * (23 / 50) = 92.
                float myWidth = myImage.Width * (23f / myImage.Height);
                // Image.FromFile keeps the file locked until the image is disposed, so it is
                // released before AddPicture reads the same file.
                myImage.Dispose();
                double aLeft1 = 0, aLeft2 = 0;
                // Left and Width are parsed from their text form. If parsing fails, the value
                // stays 0 and the logo moves toward the left edge.
                double.TryParse(anExcelSheet.get_Range("header").Left.ToString(), out aLeft1);
                double.TryParse(anExcelSheet.get_Range("header").Width.ToString(), out aLeft2);
                // The picture's right edge lines up with the header's right edge. For example,
                // Left 10, Width 400 and myWidth 92 give 318, and the picture goes to 316 (2
                // points further left) at a top of 3.5.
                double myLeft = aLeft1 + aLeft2 - myWidth;
                // LinkToFile false with SaveWithDocument true embeds the picture, so the workbook
                // does not depend on the temp copy.
                Excel.Shape aPicture = anExcelSheet.Shapes.AddPicture(pictureFilePath, MsoTriState.msoFalse, MsoTriState.msoTrue, (float)myLeft - 2, 3.5f, myWidth, 23);
                aPicture.Name = "slogo";
            }
            catch
            {
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message + "\n\rI cannot find the header, please check it");
        }
    }

    public static void removeAllVBAStuff(VBIDE.VBProject garteniaAddin)
    {
        // VBComponents is 1-based and removal shifts the later indices, so the loop walks from
        // Count down to 1.
        for (int i = garteniaAddin.VBComponents.Count; i >= 1; i--)
        {
            if (garteniaAddin.VBComponents.Item(i).Type != VBIDE.vbext_ComponentType.vbext_ct_Document)//only remove modules and forms
            {
                garteniaAddin.VBComponents.Remove(garteniaAddin.VBComponents.Item(i));
            }
        }
    }
    /// <summary>
    /// This runs the whole cycle in order: import the main module, set the input language, apply
    /// the logo, check the lease, show the form, restore the formulas, run the sheet module,
    /// flatten the formulas again, and protect the sheet. It returns true only when that sequence
    /// reaches the end without an exception, with every formula restored and the sheet module's
    /// calculation run without error. With onlyRefresh set, the VBA already in the workbook
    /// is reused and no form, cleanup or protection takes place.
    /// </summary>
    public static bool performCalculation(Workbook aWorkbook, bool onlyRefresh)
    {
        //Prevent this from running for the GarteniaDev path
        if (aWorkbook.Path.ToLower().IndexOf(uGeneral.getGarteniaDevPath().ToLower()) > -1)
        {
            MessageBox.Show("Je kunt niet een original laten rekenen!");
            return false;
        }


        // This stays false on every early return. It is only set, from calculationOk, after all
        // steps in the try block have completed.
        bool calculationPerformed = false;
        //Import the module from Resources (where the sources are). Assume they are in the path where the .XLA is, plus resources
        //This module contains the code that performs the calculation.
        VBIDE.VBComponent mainModule = getVBProjectAndImportMainModule(aWorkbook, onlyRefresh);
        // On the refresh path this is null when the workbook has no component with the main
        // module's name.
        if (mainModule == null)
        {
            MessageBox.Show("Main module is missing. Please correct and proceed");
            return calculationPerformed;
        }

        // The first sheet is treated as the calculation sheet; every named-range lookup and file
        // name below derives from it.
        Excel.Worksheet anExcelSheet = (Excel.Worksheet)aWorkbook.Sheets[1];
        try
        {
            ((Excel.Worksheet)aWorkbook.Sheets["Language"]).get_Range("ChosenLanguageInput").set_Value(Missing.Value, uRegistry.getRegistryData("Software\\GARTENIASoftware\\Settings", "InputLanguage", "UK"));
        }
        catch { }
        // The logo is applied before the name/version check, so even a sheet that is then rejected
        // gets coloured.
        ColorInLogo(anExcelSheet);



        string mySheetNameAndVersion = sheetNameAndVersion(anExcelSheet);
        // An empty result means the name or version range could not be read; sheetNameAndVersion
        // has already shown its own message.
        if (mySheetNameAndVersion == "")
        {
            MessageBox.Show("Helaas, dit it is een onbekende sheet.");
            return calculationPerformed;
        }
        // The lease key combines the Office version with the sheet identity. For example, version
        // "16.0" and "Beam_v1.2" give "Office 16.0 Beam_v1.2".
        if (!(uLicenses.getLease("Office " + anExcelSheet.Application.Version.ToString() + " " + mySheetNameAndVersion, false)))
        {
            return calculationPerformed;
        }

        // This is declared outside the try so that the finally block can dispose it whatever step
        // fails.
        ufm_PleaseWait.Tfm_pleaseWait akdfm_PleaseWait = null;
        try
        {
            if (!onlyRefresh)
            {
                // The form runs before the wait dialog appears and before the formulas are
                // restored. During a refresh, the values already on the sheet are used as they
                // are.
                showCalculationForm(anExcelSheet, aWorkbook, mainModule, mySheetNameAndVersion);
            }
            akdfm_PleaseWait = new ufm_PleaseWait.Tfm_pleaseWait();
            akdfm_PleaseWait.Show();
            akdfm_PleaseWait.Update();
            //     Calculate the formulas
            anExcelSheet.Application.ScreenUpdating = false;
            akdfm_PleaseWait.ProgressBar1.Value = 10;
            // The decrypt result seeds calculationOk. A failing sheet macro can later lower it to
            // false, but nothing below raises it.
            bool calculationOk = decryptFormulas(anExcelSheet);
            akdfm_PleaseWait.ProgressBar1.Value = 33;
            //Get the code from the files. All sources are suppored to be in the XLA path...
            //code module
            string myCodeModuleName = "mod_" + sheetNameAndVersion(anExcelSheet);
            myCodeModuleName = myCodeModuleName.Replace('.', '_');
            myCodeModuleName = myCodeModuleName.Replace(' ', '_');
            string fileNameCodeModuleSource = uGeneral.getGarteniaMainPath() + "Bin\\Resources\\" + myCodeModuleName + ".bas";
            // This is the same resource path as fileNameCodeModuleSource. The copy from the dev
            // sources lands where the import then reads.
            string fileNameCodeModuleDestination = uGeneral.getGarteniaMainPath() + "Bin\\Resources\\" + myCodeModuleName + ".bas";
            string sourcefileNameCodeModuleSource = uGeneral.getGarteniaDevPath() + "sources\\" + myCodeModuleName + ".bas";
            string publishfileNameCodeModuleSource = uGeneral.GetWindowsTempPath() + myCodeModuleName + ".bas";

            // When a dev source exists, it overwrites the resource copy first, so edits there take
            // effect on the next run.
            if (File.Exists(sourcefileNameCodeModuleSource))
            {
                try
                {
                    //copy new sources over old files 
                    File.Copy(sourcefileNameCodeModuleSource, fileNameCodeModuleSource, true);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Something is wrong with the Module sourcefiles, please check them! \n" + ex.Message);
                }
            }

            // When no resource .bas exists, no sheet macro runs and the result depends on
            // decryptFormulas alone. Copy or import failures are ignored by the outer catch in the
            // same way.
            if (File.Exists(fileNameCodeModuleDestination))
            {
                try
                {
                    File.Copy(fileNameCodeModuleDestination, publishfileNameCodeModuleSource, true);
                    // The component is imported from a temp copy, which is deleted right after it
                    // has been patched by fixCodeModule.
                    VBIDE.VBComponent sheetModule = aWorkbook.VBProject.VBComponents.Import(publishfileNameCodeModuleSource);//the code MUST be ok here
                    fixCodeModule(sheetModule.CodeModule);
                    try
                    {
                        File.Delete(publishfileNameCodeModuleSource);
                    }
                    catch { }
                    //relink the Calculation:
                    anExcelSheet.Unprotect(SheetPassword);
                    try
                    {
                        // The macro is looked up by its unqualified name, for example
                        // "mod_Beam_v1_2_performCalculation", so the .bas must define a procedure
                        // with exactly that name.
                        anExcelSheet.Application.Run(myCodeModuleName + "_performCalculation");
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Kan de berekening helaas niet uitvoeren \n" + ex.Message);
                        calculationOk = false;
                    }

                    //unlink the module
                    try
                    {
                        // The sheet module is removed again so it does not stay in the user's
                        // workbook after the run.
                        aWorkbook.VBProject.VBComponents.Remove(sheetModule);
                    }
                    catch
                    {
                    }
                }
                catch
                {
                }
            }
            akdfm_PleaseWait.ProgressBar1.Value = 66;
            //Encrypt the formulas
            encryptFormulas(anExcelSheet);
            akdfm_PleaseWait.ProgressBar1.Value = 100;
            //bring things back so the user feels at home:
            anExcelSheet.Application.ScreenUpdating = true;
            anExcelSheet.Application.EnableEvents = true;
            // A refresh keeps the imported VBA and leaves the sheet unprotected, which lets the
            // validation loop in refreshFromOriginal call this method repeatedly.
            if (!onlyRefresh)
            {
                removeAllVBAStuff(aWorkbook.VBProject);

                //Protect the Sheet
                anExcelSheet.Protect(SheetPassword,
                       Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                      Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                      Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                      Missing.Value, Missing.Value, Missing.Value);
            }
            // If any step above throws, this assignment is skipped and the method returns false.
            calculationPerformed = calculationOk;
        }
        catch { }
        finally
        {
            if (akdfm_PleaseWait != null) akdfm_PleaseWait.Dispose();
            // Screen updating is restored even after an exception. EnableEvents is only set on the
            // success path.
            anExcelSheet.Application.ScreenUpdating = true;
        }
        return calculationPerformed;

    }
    /// <summary>
    /// Builds the frm_ file names, refreshes the resource form from the dev sources, and makes sure
    /// the sheet has a user name. It then imports the form from temp copies and patches a marker
    /// line in the main module so its macro shows the form. Finally it restores that line and
    /// removes the form component.
    /// </summary>
    private static void showCalculationForm(Excel.Worksheet anExcelSheet, Excel.Workbook aWorkbook, VBIDE.VBComponent mainModule, string mySheetNameAndVersion)
    {


        //UserForm:
        string myFormName = "frm_" + mySheetNameAndVersion;
        // For example, "Beam_v1.2" gives "frm_Beam_v1_2", matching the component name the .frm
        // file declares.
        myFormName = myFormName.Replace('.', '_');
        myFormName = myFormName.Replace(' ', '_');
        string sourcefileNameUserFormSource = uGeneral.getGarteniaDevPath() + "sources\\" + myFormName + ".frm";
        string sourcefilesNameUserFormSourceB = uGeneral.getGarteniaDevPath() + "sources\\" + myFormName + ".frx";
        string fileNameUserFormSource = uGeneral.getGarteniaMainPath() + "Bin\\Resources\\" + myFormName + ".frm";
        string fileNameUserFormSourceB = uGeneral.getGarteniaMainPath() + "Bin\\Resources\\" + myFormName + ".frx";
        string fileNameUserFormDestination = uGeneral.getGarteniaMainPath() + "Bin\\Resources\\" + myFormName + ".frm";
        string fileNameUserFormDestinationB = uGeneral.getGarteniaMainPath() + "Bin\\Resources\\" + myFormName + ".frx";
        string publishfileNameUserFormSource = uGeneral.GetWindowsTempPath() + myFormName + ".frm";
        string publishfileNameUserFormSourceB = uGeneral.GetWindowsTempPath() + myFormName + ".frx";

        #region userform
        // Both the .frm and its .frx are refreshed together when a dev .frm exists.
        if (File.Exists(sourcefileNameUserFormSource))
        {
            try
            {
                //copy new sources over old files 
                File.Copy(sourcefileNameUserFormSource, fileNameUserFormDestination, true);
                File.Copy(sourcefilesNameUserFormSourceB, fileNameUserFormDestinationB, true);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Something is wrong with the Form sourcefiles, please check them! \n" + ex.Message);
            }
        }
        // When no resource .frm exists, no form is shown and performCalculation goes on with the
        // values already on the sheet.
        if (File.Exists(fileNameUserFormDestination))
        {
            //Check that a username is set
            Excel.Range usernameRange = null;
            try
            {
                try
                {
                    // The named range "username" is tried first, and B3 is used when that name is
                    // missing.
                    usernameRange = anExcelSheet.get_Range("username");
                }
                catch
                {
                }
                if (usernameRange == null)//fallback
                {
                    usernameRange = anExcelSheet.get_Range("B3");
                }
                // A user name is filled in only when the cell is empty or contains the checked
                // text, compared case-insensitively.
                if ((usernameRange.Text.ToString() == "") || (usernameRange.Text.ToString().ToLower().IndexOf("kies naam") > -1))
                {
                    // The registry value is used first. Only when it is empty does the settings
                    // dialog open, after which the registry is read again; if it is still empty,
                    // an empty value is written.
                    string aUsername = uRegistry.getRegistryData("Software\\GARTENIASoftware\\Settings", "YourName", "");
                    if (aUsername == "")
                    {
                        ufm_GarteniaGeneral.Tfm_GarteniaGeneral aGeneral = new ufm_GarteniaGeneral.Tfm_GarteniaGeneral();
                        try
                        {
                            aGeneral.ed_YourName.BackColor = System.Drawing.SystemColors.Info;
                            aGeneral.ShowDialog();
                            aUsername = uRegistry.getRegistryData("Software\\GARTENIASoftware\\Settings", "YourName", "");
                        }
                        finally
                        {
                            aGeneral.Dispose();
                        }
                    }
                    // Any failure in this block is ignored, and the form is still imported and
                    // shown.
                    anExcelSheet.Unprotect(SheetPassword);
                    usernameRange.Value = aUsername;
                }
            }
            catch
            {
            }

            //Create the form :/
            VBIDE.VBComponent mainForm = null;
            try
            {
                //copy new sources over old files 
                File.Copy(fileNameUserFormSource, publishfileNameUserFormSource, true);
                File.Copy(fileNameUserFormSourceB, publishfileNameUserFormSourceB, true);
                //create it in the current project. Works best this way: AE confuses the workbooks, this way we can solve it.
                mainForm = aWorkbook.VBProject.VBComponents.Import(publishfileNameUserFormSource);
                fixCodeModule(mainForm.CodeModule);

            }
            catch (Exception myError)
            {
                // If the import fails, mainForm stays null. The show macro still runs, and the
                // later Remove(null) fails inside its own catch.
                MessageBox.Show(myError.Message);
            }
            try
            {
                //Get rid of this file
                File.Delete(publishfileNameUserFormSource);
            }
            catch
            { }
            try
            {
                //Get rid of this file
                File.Delete(publishfileNameUserFormSourceB);
            }
            catch
            { }
            //Set the correct references here, so we are able to see the form
            fixCodeModule(mainModule.CodeModule);
            // Every line containing the marker becomes, for example, "frm_Beam_v1_2.show 'Show the
            // calculation form". The marker survives as a trailing comment so the line can be
            // found again afterwards.
            replaceCodeModuleLine(mainModule.CodeModule, "'Show the calculation form", myFormName + ".show 'Show the calculation form");
            try
            {
                // A full recalculation runs before the macro that shows the form.
                anExcelSheet.Application.CalculateFull();
                anExcelSheet.Application.Run("GarteniaAddin_showCalculationForm");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Kan het userform helaas niet laten zien \n" + ex.Message);
            }
            try
            {
                // This puts the bare marker back in place of the show call, so the next run finds
                // and patches the same line again.
                replaceCodeModuleLine(mainModule.CodeModule, "'Show the calculation form", "'Show the calculation form");
            }
            catch { }
            //And remove the form
            try
            {
                // The imported form is removed so it does not remain in the workbook.
                aWorkbook.VBProject.VBComponents.Remove(mainForm);
            }
            catch
            {
            }
        }
        #endregion


    }



    /// <summary>
    /// Restores the sheet's formulas from its .fmf file, read through a temp copy. Each line
    /// decrypts to a cell address and a formula, in the form written by encryptFormulas. Hard-coded
    /// paths are rewritten and each formula is assigned with calculation set to manual. The method
    /// returns true only when every line has been written.
    /// </summary>
    public static bool decryptFormulas(Excel.Worksheet anExcelSheet)
    {
        bool calculationok = false;
        SetNewCurrentCulture();
        try
        {
            //Get the formulas
            string aFormulafileName = uGeneral.getGarteniaMainPath() + "Bin\\Resources\\" + sheetNameAndVersion(anExcelSheet) + ".fmf";
            // The temp copy is named after the sheet identity, for example "Beam_v1.2.fmf" in the
            // Windows temp folder.
            string tempFormulafileName = uGeneral.GetWindowsTempPath() + sheetNameAndVersion(anExcelSheet) + ".fmf";
            if (!File.Exists(aFormulafileName))
            {
                MessageBox.Show("Cannot perform calculation for this sheet, possibly due to a corrupted file. Please reinstall and try again");
                return calculationok;
            }
            //Here we run into trouble with the file usage. we _apparently_ cannot read a file which lies in the program files folder.
            //In order to be sure nobody will get lost, just copy the file first.
            File.Copy(aFormulafileName, tempFormulafileName, true);
            aFormulafileName = tempFormulafileName;

            if (!File.Exists(aFormulafileName))
            {
                return calculationok;
            }
            List<String> aFormulaList = new List<String>();
            // Each line of the UTF-8 file is one encrypted entry; the temp copy is deleted right
            // after it has been read.
            aFormulaList.AddRange(File.ReadAllLines(aFormulafileName, Encoding.UTF8));
            try
            {
                File.Delete(aFormulafileName);
            }
            catch
            {
            }
            // Protection is lifted before the formulas are written back.
            anExcelSheet.Unprotect(SheetPassword);
            try
            {
                anExcelSheet.Application.Calculation = Excel.XlCalculation.xlCalculationManual;
                //the sheets love to work in languages they don't speak. However, unless we can convince excel that the input and the result should be location independant.
                //until then: run this sheet in the US locale
                //the output _can_ be the locale we want it to be.
                //Lets decrypt
                foreach (string aFormulaLine in aFormulaList)
                {
                    string decryptedFormula = uEncryption.Decrypt(aFormulaLine, false);
                    // The split is at the first '='. For example, "$B$5==SUM(B1:B4)" gives cell
                    // "$B$5" and code "=SUM(B1:B4)", so the formula keeps its own leading '='.
                    string aFormulaCell = decryptedFormula.Substring(0, decryptedFormula.IndexOf('='));
                    string aFormulaCode = decryptedFormula.Substring(decryptedFormula.IndexOf('=') + 1);
                    string myServerfolder = uGeneral.getGarteniaMainPath();
                    //try to change all the hard-coded names for use with any new GarteniaServer :)
                    try
                    {
                        // The class prefix is stripped from function calls, and both
                        // install-folder spellings, with and without " (x86)", are rewritten to
                        // the main path. All three replacements ignore case.
                        aFormulaCode = System.Text.RegularExpressions.Regex.Replace(aFormulaCode, "GarteniaExcelFormulasAddin.GarteniaExcelFormulasAddinClass.", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        aFormulaCode = System.Text.RegularExpressions.Regex.Replace(aFormulaCode, "C:\\\\Program Files\\\\GarteniaSoftware\\\\", myServerfolder, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        aFormulaCode = System.Text.RegularExpressions.Regex.Replace(aFormulaCode, "C:\\\\Program Files \\(x86\\)\\\\GarteniaSoftware\\\\", myServerfolder, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        anExcelSheet.get_Range(aFormulaCell).Formula = aFormulaCode;
                    }
                    catch (Exception ex)
                    {
                        // The first line that fails stops the loop, so later lines are never
                        // written. The finally block still recalculates and restores automatic
                        // calculation.
                        MessageBox.Show("Fout in formule " + aFormulaCell + " --> " + aFormulaCode + "\n" + ex.Message);
                        return false;
                    }
                }
            }
            finally
            {
                // Manual calculation avoids a recalculation after every single assignment. One
                // full recalculation here, followed by the switch back to automatic, runs on every
                // exit path.
                anExcelSheet.Application.CalculateFull();
                anExcelSheet.Application.Calculation = Excel.XlCalculation.xlCalculationAutomatic;
            }
            calculationok = true;
        }
        catch (Exception ex)
        {
            // This handler covers a failed copy, read or Unprotect; the culture is restored in the
            // finally block either way.
            MessageBox.Show("Cannot perform calculation for this sheet, possibly due to a corrupted file \n" + ex.Message);
        }
        finally
        {
            SetOriginalCurrentCulture();
        }
        return calculationok;
    }


    /// <summary>
    /// Takes one of three paths. An original template (.xltm with a matching original in the dev
    /// Originals folder) is left untouched. A sheet whose .fmf exists has every cell frozen to its
    /// value. Otherwise, when a dev original exists, each formula is encrypted into a new .fmf,
    /// optionally copied into a hidden comment, and replaced by its value.
    /// </summary>
    public static void encryptFormulas(Excel.Worksheet anExcelSheet)
    {
        SetNewCurrentCulture();
        try
        {
            anExcelSheet.Unprotect(SheetPassword);
            // For example, sheet "Beam_v1.2" is checked against "Originals\origineel
            // Beam_v1.2.xltm" in the dev path.
            if (Path.GetExtension(((Excel.Workbook)anExcelSheet.Parent).FullName).ToLower() == ".xltm" && File.Exists(uGeneral.getGarteniaDevPath() + "Originals\\origineel " + sheetNameAndVersion(anExcelSheet) + ".xltm"))
            {
                //an original spreadsheet. Do not encrypt. Don't copy either, as we already are in the publish directory
                return;
            }
            //Get the formulas
            string aFormulafileName = uGeneral.getGarteniaMainPath() + "Bin\\Resources\\" + sheetNameAndVersion(anExcelSheet) + ".fmf";
            // This is the path a normal run takes after decryptFormulas. All cells are copied and
            // pasted as values, then the original selection is restored.
            if (File.Exists(aFormulafileName))
            {
                //la-la-la... just fix the values so I can work and do former correct calculations with arrays. And clean up :)
                try
                {
                    anExcelSheet.Unprotect(SheetPassword);
                    Excel.Range originalSelection = (Excel.Range)anExcelSheet.Application.Selection;
                    anExcelSheet.Cells.Select();
                    ((Excel.Range)anExcelSheet.Application.Selection).Copy(Missing.Value);
                    ((Excel.Range)anExcelSheet.Application.Selection).PasteSpecial(XlPasteType.xlPasteValues, XlPasteSpecialOperation.xlPasteSpecialOperationNone, false, false);
                    anExcelSheet.Application.CutCopyMode = XlCutCopyMode.xlCopy;
                    originalSelection.Select();

                }
                catch { }
                return;
            }
            try
            {
                // The author path continues only when a dev original exists for this sheet;
                // otherwise nothing is changed.
                if (!File.Exists(uGeneral.getGarteniaDevPath() + "Originals\\origineel " + sheetNameAndVersion(anExcelSheet) + ".xltm"))
                {
                    return;
                }
                anExcelSheet.Unprotect(SheetPassword);
                anExcelSheet.Application.Calculation = Excel.XlCalculation.xlCalculationManual;
                //first of all, see if the workbook contains references that don't exist anymore and correct them according to this AddIn
                fixOldShit(anExcelSheet.Application.ActiveWorkbook);
                bool isCommentYesNo = (MessageBox.Show("Would you like me to format the formulas for you in the comments?", "Format", MessageBoxButtons.YesNo) == DialogResult.Yes);
                List<String> aFormulaList = new List<String>();
                int myCount = 0;
                // SpecialCells raises an error when the sheet has no formula cells; the handler
                // below then shows that message and nothing is written.
                int myMaxCount = anExcelSheet.Cells.SpecialCells(XlCellType.xlCellTypeFormulas, Missing.Value).Count;
                foreach (Excel.Range aCell in anExcelSheet.Cells.SpecialCells(XlCellType.xlCellTypeFormulas, Missing.Value))
                {
                    myCount++;
                    anExcelSheet.Application.StatusBar = "Completed " + myCount.ToString() + " / " + myMaxCount.ToString() + " columns";
                    try
                    {
                        if ((bool)aCell.HasFormula)
                        {
                            string aFormulaCell = aCell.get_AddressLocal(true, true, XlReferenceStyle.xlA1, Missing.Value, Missing.Value);
                            // Each entry is the absolute address, '=' and the formula, for example
                            // "$B$5==SUM(B1:B4)", which decryptFormulas splits at the first '='.
                            aFormulaList.Add(uEncryption.Encrypt(aFormulaCell + '=' + aCell.Formula, false));

                            // Formulas that reference the Language sheet get no comment.
                            if ((isCommentYesNo) && (aCell.Formula.ToString().ToLower().IndexOf("language!") == -1))
                            {
                                aCell.AddComment(aCell.Formula);
                                aCell.Comment.Visible = false;
                            }
                            // Assigning the value to Formula replaces the formula with its current
                            // result.
                            aCell.Formula = aCell.Value;
                        }
                    }
                    catch
                    {
                        MessageBox.Show("Error in cell " + aCell.get_Address(false, false, XlReferenceStyle.xlA1, Missing.Value, Missing.Value));
                    }
                }

                // The .fmf is written only when at least one formula was captured, and
                // WriteAllLines replaces any existing file.
                if (aFormulaList.Count > 0)
                {
                    File.WriteAllLines(aFormulafileName, aFormulaList, Encoding.UTF8);
                }
                if (isCommentYesNo)
                {
                    //format these comments
                    anExcelSheet.Application.Run("GarteniaAddin.xltm!GarteniaAddin_FormatComments");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        finally
        { 
       
            // These restores run on every exit path, including the early returns above.
            anExcelSheet.Application.Calculation = Excel.XlCalculation.xlCalculationAutomatic;
            anExcelSheet.Application.ScreenUpdating = true;
            SetOriginalCurrentCulture();
            anExcelSheet.Application.StatusBar = "";
        }
    }

    /// <summary>
    /// Returns the sheet identity, or an empty string when either range is missing. For example,
    /// name "Beam" and version "1,2" give "Beam_v1.2"; commas become dots so both decimal styles
    /// produce the same file names. The displayed Text of each cell is used.
    /// </summary>
    public static string sheetNameAndVersion(Excel.Worksheet anExcelSheet)
    {
        string retVal = "";

        try
        {
            retVal = anExcelSheet.get_Range("name", "name").Text + "_v" + Regex.Replace(anExcelSheet.get_Range("version", "version").Text.ToString(), ",", ".");
        }
        catch(Exception ex)
        {
            MessageBox.Show(ex.Message + "\n\rPossibly No name/version information available for this sheet");
        }
        return retVal;
    }
    //fill the form
    public static void loadUserFormValuesFromSheet(Excel.Workbook anExcelWorkBook, Forms.UserForm aUserform)
    {
        try
        {
            foreach (Forms.Control TheControl in aUserform.Controls)
            {
                // Only controls with a '_' after the first character are loaded. For example,
                // "txt_fPPyk" maps to the workbook name "f.yk", because "PP" stands for '.' and
                // "II" for 'í'.
                if (TheControl.Name.IndexOf('_') > 0)
                {
                    try
                    {
                        string myCellName = TheControl.Name.Substring(TheControl.Name.IndexOf('_') + 1);
                        myCellName = Regex.Replace(myCellName, "PP", ".");
                        myCellName = Regex.Replace(myCellName, "II", "í");

                        // Only workbook-level names are looked up, and the control receives the
                        // cell's displayed text; any failing control is skipped without a message.
                        TheControl.Object.Value = anExcelWorkBook.Names.Item(myCellName, Missing.Value, Missing.Value).RefersToRange.Text.ToString();
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch (Exception aErr)
        {
            MessageBox.Show(aErr.Message);
        }
    }

    public static void addSpreadsheetFromMenu(Excel.Application anApplication, string selectedFile)
    {
        try
        {
            if (!File.Exists(selectedFile))
            {
                return;
            }

            // Workbooks.Add creates a new workbook based on the file rather than opening the file
            // itself.
            Excel.Workbook newWorkbook = anApplication.Workbooks.Add(selectedFile);
            ((Excel.Worksheet)newWorkbook.Sheets[1]).Activate();
            // This may close the new workbook and return a different one, so the returned
            // reference replaces it.
            newWorkbook = refreshFromOriginal(anApplication, newWorkbook, selectedFile);
            uCalculation.ColorInLogo((Excel.Worksheet)newWorkbook.ActiveSheet);
            // Add the default values to Language and N.A. tabs
            try
            {
                ((Excel.Worksheet)anApplication.Sheets["Language"]).get_Range("ChosenLanguageOutput", "ChosenLanguageOutput").set_Value(Missing.Value, uRegistry.getRegistryData("Software\\GARTENIASoftware\\Settings", "OutputLanguage", "UK"));
            }
            catch { }
            try
            {
                ((Excel.Worksheet)anApplication.Sheets["N.A."]).get_Range("NationalAnnex", "NationalAnnex").set_Value(Missing.Value, uRegistry.getRegistryData("Software\\GARTENIASoftware\\Settings", "NationalAnnex", "UK"));

            }
            catch { }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message);
        }
    }

    /// <summary>
    /// Looks for an original matching the sheet identity under the dev Originals folder and imports
    /// the sources when one is found. When that original is newer than selectedFile, it rebuilds
    /// the template from it. The rebuild copies the original over the file, regenerates the .fmf,
    /// strips the sheet modules, hides helper sheets and saves a macro-enabled template, then
    /// offers a validation run on a new workbook.
    /// </summary>
    private static Excel.Workbook refreshFromOriginal(Excel.Application anApplication, Excel.Workbook newWorkbook, string selectedFile)
    {

        //find out if the file exists in the Development folder. if not, then there's no original. We have to import sources in this case.
        //the Highest version is being used. We can discuss this later-on, perhaps we can add a <make original> button. However, as long there's an original, we'll just use that.
        if (!Directory.Exists(uGeneral.getGarteniaDevPath() + "Originals\\"))
        {
            return newWorkbook;
        }
        string aExistingVersion = sheetNameAndVersion((Excel.Worksheet)newWorkbook.Sheets[1]);
        if (aExistingVersion == "")
        {
            return newWorkbook;
        }
        // The search covers subfolders, and only the first match is used. For example, identity
        // "Beam_v1.2" gives the pattern "origineel*Beam_v1.2.xltm".
        string[] AllExistingFiles = Directory.GetFiles(uGeneral.getGarteniaDevPath() + "Originals\\", "origineel*" + aExistingVersion + ".xltm", System.IO.SearchOption.AllDirectories);
        string aFilePath = (AllExistingFiles.Length > 0) ? AllExistingFiles[0] : "";
        if (File.Exists(aFilePath))
        {
            importSources(anApplication);
        }

        //if our file is newer, we have to update the file :)
        if (File.Exists(aFilePath))
        {
            // The rebuild runs only when the original was written after the selected template.
            if (File.GetLastWriteTime(aFilePath) > File.GetLastWriteTime(selectedFile))
            {
                ufm_PleaseWait.Tfm_pleaseWait akdfm_PleaseWait = new ufm_PleaseWait.Tfm_pleaseWait();
                try
                {
                    akdfm_PleaseWait.Show();
                    akdfm_PleaseWait.Update();
                    // The new workbook is closed without saving before the file it was created
                    // from is overwritten.
                    newWorkbook.Close(false);
                    File.Copy(aFilePath, selectedFile, true);

                    newWorkbook = anApplication.Workbooks.Open(selectedFile);
                    //fix main module
                    string mainmodulefile = uGeneral.getGarteniaMainPath() + "Bin\\Resources\\MainGarteniaModule.bas";
                    VBIDE.VBProject newWorkbookProject = newWorkbook.VBProject;
                    // The main module is imported into the rebuilt template; the removal loop
                    // below keeps it because its name has neither the mod_ nor the frm_ prefix.
                    newWorkbookProject.VBComponents.Import(mainmodulefile);
                    Excel.Worksheet anExcelSheet = (Excel.Worksheet)newWorkbook.Sheets[1];
                    anExcelSheet.Activate();

                    //fix formulas
                    string aFormulafileName = uGeneral.getGarteniaMainPath() + "Bin\\Resources\\" + sheetNameAndVersion(anExcelSheet) + ".fmf";
                    // Deleting the .fmf makes encryptFormulas take the author path and write a
                    // fresh formula list instead of only freezing values.
                    File.Delete(aFormulafileName);

                    try
                    {
                        // The name cell is cleared so the saved template carries an empty user
                        // name, which showCalculationForm fills on a later run.
                        anExcelSheet.get_Range("Username").Formula = "";
                    }
                    catch
                    {
                        MessageBox.Show("Please ensure that you have a cell called \"Username\"");
                    }
                    encryptFormulas(anExcelSheet);
                    anExcelSheet.Application.ScreenUpdating = true;
                    anExcelSheet.Protect(SheetPassword);

                    anApplication.DisplayAlerts = false;
                    akdfm_PleaseWait.Close();
                    //remove validation & form
                    for (int i = newWorkbook.VBProject.VBComponents.Count; i >= 1; i--)
                    {
                        // IndexOf == 0 means the component name starts with the prefix; only sheet
                        // modules and forms are removed.
                        if (newWorkbook.VBProject.VBComponents.Item(i).Name.IndexOf("mod_") == 0 || newWorkbook.VBProject.VBComponents.Item(i).Name.IndexOf("frm_") == 0)
                        {
                            newWorkbook.VBProject.VBComponents.Remove(newWorkbook.VBProject.VBComponents.Item(i));
                        }
                    }
                    try
                    {
                        ((Excel.Worksheet)newWorkbook.Sheets["N.A."]).Visible = XlSheetVisibility.xlSheetHidden;
                    }
                    catch { }
                    try
                    {
                        ((Excel.Worksheet)newWorkbook.Sheets["Language"]).Visible = XlSheetVisibility.xlSheetHidden;
                    }
                    catch { }
                    try
                    {
                        ((Excel.Worksheet)newWorkbook.Sheets["Validation"]).Visible = XlSheetVisibility.xlSheetHidden;
                    }
                    catch { }
                    try
                    {
                        ((Excel.Worksheet)newWorkbook.Sheets["Combinations"]).Visible = XlSheetVisibility.xlSheetHidden;
                    }
                    catch { }

                    //makesure it is a macroenabled workbook that is saved and opened afterwards
                    newWorkbook.SaveAs(selectedFile, Excel.XlFileFormat.xlOpenXMLTemplateMacroEnabled, Type.Missing, Type.Missing, Type.Missing, Type.Missing, XlSaveAsAccessMode.xlNoChange, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    newWorkbook.Close(true, selectedFile);
                    // A fresh workbook is created from the saved template, and the validation run
                    // works on that workbook.
                    newWorkbook = anApplication.Workbooks.Add(selectedFile);
                    akdfm_PleaseWait.Close();
                    Excel.Worksheet aValidationSheet = null;
                    try
                    { aValidationSheet = (Excel.Worksheet)newWorkbook.Sheets["validation"]; }
                    catch { }
                    if (aValidationSheet != null)
                    {
                        if (MessageBox.Show("Perform validation?", "Validate", MessageBoxButtons.YesNo) == DialogResult.Yes)
                        {
                            //new file created. Ask the user if he wants to run validation :)...
                            ((Excel.Worksheet)newWorkbook.Sheets[1]).Activate();
                            ((Excel.Worksheet)newWorkbook.Sheets[1]).Unprotect(SheetPassword);
                            int rowNr = 1;
                            string aTekst = Convert.ToString(aValidationSheet.get_Range("A1", Missing.Value).Value2);
                            bool afstanden = false;
                            // Column A is read from row 1 until the first empty cell. Rows
                            // starting with "input" or "testcase" select input mode, where later
                            // rows write column B into the named range in column A. A row starting
                            // with "output" runs a refresh calculation and selects output mode,
                            // where later rows copy the calculated value back into column B.
                            while (aTekst != "")
                            {
                                if ((aTekst.ToLower().IndexOf("input") == 0) || (aTekst.ToLower().IndexOf("testcase") == 0))
                                {
                                    afstanden = false;
                                }
                                // Header rows are skipped here because any of the three words
                                // anywhere in the text excludes the row. For example, A1 "input"
                                // then A2 "L" with B2 = 5 writes 5 into L.
                                if ((afstanden == false) && (aTekst.ToLower().IndexOf("testcase") == -1) && (aTekst.ToLower().IndexOf("output") == -1) && (aTekst.ToLower().IndexOf("input") == -1))
                                {

                                    //things can fail here, so...
                                    try
                                    {
                                        anApplication.get_Range(aTekst, Missing.Value).Value2 = aValidationSheet.get_Range("B" + rowNr.ToString(), Missing.Value).Value2;
                                    }
                                    catch
                                    {
                                        MessageBox.Show("Error setting value " + aTekst);
                                    }
                                }

                                if (aTekst.ToLower().IndexOf("output") == 0)
                                {
                                    afstanden = true;
                                    //calculate everything and find the output
                                    performCalculation(anApplication.ActiveWorkbook, true);
                                    ((Excel.Worksheet)anApplication.Sheets[1]).Unprotect(SheetPassword);
                                }
                                if (afstanden && (aTekst.ToLower().IndexOf("output") == -1))
                                {
                                    try
                                    {
                                        // In output mode, for example, A4 "M" stores the
                                        // calculated value of M in B4 for comparison.
                                        aValidationSheet.get_Range("B" + rowNr.ToString(), Missing.Value).Value2 = anApplication.get_Range(aTekst, aTekst).Value2;
                                    }
                                    catch
                                    {
                                        MessageBox.Show("Error reading value " + aTekst);
                                    }
                                }
                                rowNr++;
                                // Convert.ToString returns an empty string for a null cell value,
                                // which ends the loop at the first blank row.
                                aTekst = Convert.ToString(aValidationSheet.get_Range("A" + rowNr.ToString(), Missing.Value).get_Value());
                            }
                        }

                        ((Excel.Worksheet)anApplication.Sheets[1]).Protect(SheetPassword);
                        anApplication.Calculate();
                    }

                }
                finally
                {
                    // Alerts are switched back on even when the rebuild fails partway.
                    anApplication.DisplayAlerts = true;
                    akdfm_PleaseWait.Dispose();
                }
            }
        }
        return newWorkbook;
    }

    public static VBIDE.VBComponent getMainGarteniaModule(Excel.Application anApplication)
    {
        VBIDE.VBComponent mainmodule = null;
        VBIDE.VBProject garteniaAddin = getGarteniaAddin(anApplication);

        if (garteniaAddin == null)
        {
            return mainmodule;
        }
        for (int i = 1; i <= garteniaAddin.VBComponents.Count; i++)
        {
            // The first component whose name matches, ignoring case, is returned; the result is
            // null when the add-in project or the module is missing.
            if (garteniaAddin.VBComponents.Item(i).Name.ToLower() == "mainGarteniaModule".ToLower())
            {
                mainmodule = garteniaAddin.VBComponents.Item(i);
                break;
            }
        }
        return mainmodule;
    }

    public static VBIDE.VBComponent getFormulasModule(Excel.Application anApplication)
    {
        VBIDE.VBProject garteniaAddin = getGarteniaAddin(anApplication);
        if (garteniaAddin == null)
        {
            return null;
        }

        for (int i = 1; i <= garteniaAddin.VBComponents.Count; i++)
        {
            // The lookup works like getMainGarteniaModule but returns directly from the loop on
            // the first case-insensitive match.
            if (garteniaAddin.VBComponents.Item(i).Name.ToLower() == "Formulas".ToLower())
            {
                return garteniaAddin.VBComponents.Item(i);
            }
        }
        return null;
    }

    /// <summary>
    /// Find the GarteniaAddin project among the VBA projects loaded in the application.
    /// </summary>
    /// <param name="anApplication">The active application.</param>
    /// <returns>The GarteniaAddin</returns>
    public static VBIDE.VBProject getGarteniaAddin(Excel.Application anApplication)
    {
        for (int i = 1; i <= anApplication.VBE.VBProjects.Count; i++)
        {
            // This is a substring test on the lower-cased path, so it also matches a file name
            // that continues after the text, such as ".xlam". IndexOf > 0 excludes only a match at
            // the very start of the path.
            if (anApplication.VBE.VBProjects.Item(i).FileName.ToLower().IndexOf("GarteniaAddin.xla".ToLower()) > 0)
            {
                return anApplication.VBE.VBProjects.Item(i);
            }
        }
        return null;
    }
    /// <summary>
    /// This wraps the single static slot that SetNewCurrentCulture fills and
    /// SetOriginalCurrentCulture reads.
    /// </summary>
    public static CultureInfo oldCI { get => oldCulture; set => oldCulture = value; }

    static void SetNewCurrentCulture()
    {
        oldCI = System.Threading.Thread.CurrentThread.CurrentCulture;
        // The culture is always set to en-US, whatever culture was current before.
        System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
    }

    static void SetOriginalCurrentCulture()
    {
        System.Threading.Thread.CurrentThread.CurrentCulture = oldCI;
    }

    static bool nameExists(string WhatName, Workbook WB)
    {
        // Here's a routine you can use to check if a name exists
        // in either a workbook or a worksheet
        try
        {
            // Only the workbook's Names collection is queried; any exception from the lookup
            // counts as the name being absent.
            string x = WB.Names.Item(WhatName).Name;
            return true;
        }
        catch
        {
            return false;
        }
    }



    /// <summary>
    /// Writes each input control to the range behind its name and checks the cell's data
    /// validation. An invalid entry is reverted to the old value and the control is marked red with
    /// a tooltip. The sheet ends up recalculated and protected on every path. The result is true
    /// when all entries passed, or when the user chooses to continue anyway.
    /// </summary>
    public static bool writeDataToSheet(Forms.UserForm aUserForm, Workbook myWorkbook, bool onlyUpdate)
    {
        Excel.Worksheet anExcelSheet = (Excel.Worksheet)myWorkbook.ActiveSheet;
        //First of all, unprotect:
        Boolean validationOk = true;
        anExcelSheet.Unprotect(SheetPassword);
        myWorkbook.Application.ScreenUpdating = false;
        myWorkbook.Application.Calculation = Excel.XlCalculation.xlCalculationManual;
        try
        {
            for (int i = 0; i < aUserForm.Controls.Count; i++)
            {
                VBIDE.Forms.Control TheControl = null;
                try
                {
                    // A control that fails this cast stays null and is skipped.
                    TheControl = (VBIDE.Forms.Control)(aUserForm.Controls.Item(i));
                }
                catch { }
                if (TheControl != null)
                {
                    // Labels ("lbl_") and "_trns" controls are skipped wherever those texts occur
                    // in the name, and so is every name without a '_'.
                    if ((TheControl.Name.IndexOf("_") > -1) && (TheControl.Name.IndexOf("lbl_") == -1) && (TheControl.Name.IndexOf("_trns") == -1))
                    {
                        string Alias = "";
                        try
                        {
                            // The colour is reset to white first, so a mark from an earlier failed
                            // check is cleared.
                            setControlColor(TheControl, 0xffffff);
                            Alias = (TheControl.Name.Substring(TheControl.Name.IndexOf("_") + 1));
                            Alias = Alias.Replace("PP", ".");
                            Alias = Alias.Replace("II", "í");
                            string oldValue = "";
                            Excel.Range aRange = null;
                            //try to get a sheet-scoped variable, then get a global one :-/
                            try
                            {
                                // A sheet-scoped name wins; the workbook-level name is used only
                                // when the sheet lookup throws.
                                aRange = anExcelSheet.Names.Item(Alias, Missing.Value, Missing.Value).RefersToRange;
                            }
                            catch
                            {
                                aRange = myWorkbook.Names.Item(Alias, Missing.Value, Missing.Value).RefersToRange;
                            }
                            //pick up the old value so we can revert :)
                            try
                            {
                                // When the cell is empty, ToString throws and oldValue stays "",
                                // so a revert below clears the cell.
                                oldValue = aRange.get_Value(Missing.Value).ToString();
                            }
                            catch
                            {
                            }
                            if (TheControl is Forms.ComboBox)
                            {
                                aRange.Value = ((Forms.ComboBox)TheControl).Value;
                            }
                            else
                            {
                                aRange.Value = TheControl.Object.Value;
                            }
                            // Validation.Value is false when the new content breaks the cell's
                            // data-validation rule.
                            if (!(aRange.Validation.Value))
                            {
                                TheControl.SetFocus();
                                TheControl.ControlTipText = aRange.Validation.ErrorTitle + ": " + aRange.Validation.ErrorMessage;
                                // OLE colours store red in the low byte, so 0xff shows as red.
                                setControlColor(TheControl, 0xff);
                                validationOk = false;
                                aRange.Value = oldValue;
                            }
                        }
                        catch (Exception aErr)
                        {
                            MessageBox.Show("Fout in " + Alias + '\n' + aErr.Message);
                            setControlColor(TheControl, 300000);
                        }
                    }
                }
            }
            // With onlyUpdate, failures are returned as false without asking the user.
            if (!onlyUpdate && !(validationOk))
            {
                validationOk = (MessageBox.Show("Not all fields are filled in correctly. Continue anyway?", "Validation error", MessageBoxButtons.YesNo) == DialogResult.Yes);
            }
        }
        finally
        {
            myWorkbook.Application.ScreenUpdating = true;
            myWorkbook.Application.Calculation = Excel.XlCalculation.xlCalculationAutomatic;
            myWorkbook.Application.Calculate();
            anExcelSheet.Protect(SheetPassword, Missing.Value, Missing.Value, Missing.Value,
                        Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                        Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                        Missing.Value, Missing.Value, Missing.Value, Missing.Value);
            anExcelSheet.Select();
        }
        return validationOk;
    }

    static void setControlColor(Forms.Control aControl, int color)
    {
        try
        {
            // Only text boxes and combo boxes are coloured; other controls and any errors are
            // ignored.
            if (aControl is Forms.TextBox)
            {
                ((Forms.TextBox)aControl).BackColor = color;
            }
            else if (aControl is Forms.ComboBox)
            {
                ((Forms.ComboBox)aControl).BackColor = color;
            }

        }
        catch
        { }
    }

    /// <summary>
    /// Replace a line inside a module if it contains the what-text
    /// </summary>
    /// <param name="aModule"></param>
    /// <param name="find"></param>
    /// <param name="replacement"></param>
    static void replaceCodeModuleLine(VBIDE.CodeModule aModule, string find, string replacement)
    {
        string myLine = "-1";
        int counter = 0;
        try
        {
            // The scan is capped at 1000 iterations, so lines past that point are never checked.
            // Every matching line is replaced whole, not only the first one found.
            while ((aModule.get_Lines(counter + 1, 3) != "") && counter < 1000)
            {
                counter++;
                myLine = aModule.get_Lines(counter, 1);
                if (myLine.Contains(find))
                {
                    try
                    {
                        aModule.ReplaceLine(counter, replacement);
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Replace Text inside a module by searching for it line by line and replacing it in each line where it is found
    /// </summary>
    /// <param name="aModule">The Module to be searched</param>
    /// <param name="find">the item to be found</param>
    /// <param name="replacement">the text that replaces the found item</param>
    static void replaceCodeModuleText(VBIDE.CodeModule aModule, string find, string replacement)
    {
        int myLineNumber = -1;
        int myFound = 1;
        while (myFound > myLineNumber)
        {
            myLineNumber = myFound;
            myFound = 1;
            // Find is called with case matching off. On success it sets myFound to the line of the
            // hit.
            if (aModule.Find(find, ref myFound, 1, 999, 999, false, false, false))
            {
                try
                {
                    // The whole line is lower-cased before the replace, so apart from the inserted
                    // replacement the rewritten line comes back in lower case.
                    aModule.ReplaceLine(myFound, aModule.get_Lines(myFound, 1).ToLower().Replace(find.ToLower(), replacement));
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// A Dirty way to refresh the paths in a module and fix VBE-references that are 'veryhidden'.
    /// </summary>
    static void fixCodeModule(VBIDE.CodeModule aModule)
    {
        // Each line containing an assignment to one of the three path getters becomes a literal
        // assignment. For example, a main path of "D:\App\" gives a pictures line ending in =
        // "D:\App\Bin\Pictures\".
        replaceCodeModuleLine(aModule, "GarteniaAddin_getServerPath = ", "GarteniaAddin_getServerPath = \"" + uGeneral.getGarteniaMainPath() + "\"");
        replaceCodeModuleLine(aModule, "GarteniaAddin_getPicturesPath = ", "GarteniaAddin_getPicturesPath = \"" + uGeneral.getGarteniaMainPath() + "Bin\\Pictures\\\"");
        replaceCodeModuleLine(aModule, "GarteniaAddin_getXMLPath = ", "GarteniaAddin_getXMLPath = \"" + uGeneral.getGarteniaMainPath() + "Bin\\XML\\\"");
        // Calls that build a path from the server path plus a subfolder name are redirected to the
        // pictures and XML getters, and the subfolder text is dropped.
        replaceCodeModuleText(aModule, "GARTENIAAddin_getserverpath\") & \"afbeeldingen", "GarteniaAddin_getPicturesPath\") & \"");
        replaceCodeModuleText(aModule, "GARTENIAAddin_getserverpath\") & \"invoegtoepassingen", "GarteniaAddin_getXMLPath\") & \"");
    }

    private static VBIDE.VBComponent getVBProjectAndImportMainModule(Workbook aWorkbook, bool onlyRefresh)
    {
        VBIDE.VBComponent mainModule = null;
        // A refresh reuses the main module already in the workbook and returns null when none is
        // found. Otherwise every module and form is removed, a fresh copy is imported from
        // Resources, and old references are fixed.
        if (onlyRefresh)
        {
            foreach (VBIDE.VBComponent myModule in aWorkbook.VBProject.VBComponents)
            {
                if (myModule.Name.ToLower() == "MainGarteniaModule".ToLower())
                {
                    mainModule = myModule;
                    break;
                }
            }
        }
        else
        {
            removeAllVBAStuff(aWorkbook.VBProject);
            string mymainmodulefile = uGeneral.getGarteniaMainPath() + "Bin\\Resources\\MainGarteniaModule.bas";
            mainModule = aWorkbook.VBProject.VBComponents.Import(mymainmodulefile);
            fixOldShit(aWorkbook);
        }
        return mainModule;

    }

    public static void fixOldShit(Workbook aWorkbook)
    {
        // Searches for references from other servers and replaces them with references to this server.
        // aWorkbook: The Workbook to be scanned and fixed
        // list of bad references from old workbooks file-originals :)
        List<string> BadKarma = new List<string>();
        // Each entry holds search text and replacement separated by '@'. For example, "X!@"
        // searches for "X!" and replaces it with nothing, which strips that workbook prefix from
        // formulas.
        string myFixed = uGeneral.getGarteniaMainPath();
        BadKarma.Add("GarteniaExcelFormulasAddin.GarteniaExcelFormulasAddinClass.@");
        // The longer Program Files entry comes before the shorter one, which is also its prefix.
        // Otherwise the shorter rewrite would apply first and the longer text would never match.
        BadKarma.Add("C:\\Program Files\\GARTENIASoftware\\Software for Structural Engineering\\Programs\\[@" + myFixed + @"Bin\XML\[");
        BadKarma.Add("C:\\Program Files (x86)\\GARTENIASoftware\\@" + myFixed);
        BadKarma.Add("C:\\Program Files\\GARTENIASoftware\\@" + myFixed);
        BadKarma.Add("GarteniaAddin.xltm!@");
        foreach (Excel.Worksheet myWorksheet in aWorkbook.Worksheets)
        {
            foreach (string setOfItems in BadKarma)
            {
                string myItem = setOfItems.Split('@')[0];
                string mySetItem = setOfItems.Split('@')[1];
                // Find is checked first so Replace runs only on sheets whose used range contains
                // the text; the fifth argument turns case matching off.
                if (myWorksheet.UsedRange.Find(myItem) != null)
                {
                    myWorksheet.UsedRange.Replace(myItem, mySetItem, Missing.Value, Missing.Value, false);
                }
            }
        }
    }

}
