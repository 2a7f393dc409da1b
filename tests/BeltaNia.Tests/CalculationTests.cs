/*
 * Tests the calculation workflow end to end. Each test builds its templates with MakeTemplate and
 * opens them through the Excel interop. They are then handed to uCalculation or to the add-in's
 * Development ribbon buttons, while Dialogs.Run records each dialog's text and, when a callback is
 * given, supplies its answer. The assertions read back the encrypted formulas file, cell values
 * and formulas, sheet visibility and rewritten module code.
 */
using System;
using System.IO;
using System.Linq;
using AddinExpress.MSO;
using ClosedXML.Excel;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace BeltaNia.Tests
{
    public class CalculationTests : AddinTest
    {
        static readonly string Original = Dev + @"Originals\origineel Beam_v1.0.xltm";
        /// <summary>
        /// The formulas file holds one encrypted line per formula, which decrypts to
        /// "address==formula", e.g. "$B$6==B5*2".
        /// </summary>
        static readonly string Fmf = Dll + @"Bin\Resources\Beam_v1.0.fmf";

        /// <summary>
        /// Declines the question about formatting formulas and accepts the validation question. Any
        /// other prompt gets null.
        /// </summary>
        static string Answer(string text) =>
            text.Contains("format the formulas") ? "No" : text.Contains("Perform validation?") ? "Yes" : null;

        /// <summary>
        /// Finds the captioned item inside the Development group of the module's tab. The cast
        /// throws if that item is not a ribbon button.
        /// </summary>
        static ADXRibbonButton DevelopmentButton(AddinModule module, string caption) =>
            (ADXRibbonButton)Find(Find(TabOf(module), "Development"), caption);

        [Fact]
        public void FormulasRoundTripThroughTheEncryptedFile()
        {
            MakeTemplate(Original, "Beam", "1.0");
            var excel = new Excel.Application();
            var sheet = (Excel.Worksheet)excel.Workbooks.Add(Original).Sheets[1];

            Dialogs.Run(() => uCalculation.encryptFormulas(sheet), (f, t) => Answer(t));

            // Exactly one formula is stored, for B6, and the sheet keeps only its value. A value
            // of 2 from B5*2 means B5 holds 1.
            Assert.Equal(new[] { "$B$6==B5*2" }, File.ReadAllLines(Fmf).Select(l => uEncryption.Decrypt(l, false)));
            Assert.False((bool)sheet.get_Range("B6").HasFormula);
            Assert.Equal(2.0, sheet.get_Range("B6").Value);

            // A second entry pointing into the old "Program Files (x86)" folder checks that
            // decryption rewrites such paths to the Dll folder, as the C9 assertion shows.
            File.AppendAllText(Fmf, uEncryption.Encrypt("$C$9==\"C:\\Program Files (x86)\\GarteniaSoftware\\a.xml\"", false) + "\r\n");
            Assert.True(uCalculation.decryptFormulas(sheet));
            Assert.Equal("=B5*2", sheet.get_Range("B6").Formula);
            Assert.Equal("=\"" + Dll + "a.xml\"", sheet.get_Range("C9").Formula);
            // The result 8 (4 * 2) appears only if B6 holds a live formula again.
            sheet.get_Range("B5").Value = 4;
            Assert.Equal(8.0, sheet.get_Range("B6").Value);
        }

        [Fact]
        public void NewerOriginalRefreshesTheTemplateAndRunsItsValidation()
        {
            var template = Dll + @"Sheets\Beams\Steel\Beam.xltm";
            // The installed template starts with C1 = "old" and is back-dated a day, so the
            // Original written next is the newer file.
            MakeTemplate(template, "Beam", "1.0", book => book.Worksheet("Calc").Cell("C1").Value = "old");
            File.SetLastWriteTime(template, DateTime.Now.AddDays(-1));
            MakeTemplate(Original, "Beam", "1.0", book =>
            {
                book.Worksheet("Calc").Cell("C1").Value = "new";
                // Names and values sit below the "input" row and result names below "output". The
                // assertions expect length to receive 5 and the cell beside deflection to receive
                // 2.
                var validation = book.AddWorksheet("Validation");
                validation.Cell("A1").Value = "input";
                validation.Cell("A2").Value = "length";
                validation.Cell("B2").Value = 5;
                validation.Cell("A3").Value = "output";
                validation.Cell("A4").Value = "deflection";
            });
            var excel = new Excel.Application();

            // Answer accepts the validation question, which must be among the dialogs shown.
            var dialogs = Dialogs.Run(() => uCalculation.addSpreadsheetFromMenu(excel, template), (f, t) => Answer(t));

            Assert.Contains(dialogs, d => d.Contains("Perform validation?"));
            Assert.True(File.Exists(Fmf));
            // The refreshed template must carry the new C1 and have the Language, N.A. and
            // Validation sheets hidden.
            using (var saved = new XLWorkbook(template))
            {
                Assert.Equal("new", saved.Worksheet("Calc").Cell("C1").GetString());
                foreach (var name in new[] { "Language", "N.A.", "Validation" })
                    Assert.Equal(XLWorksheetVisibility.Hidden, saved.Worksheet(name).Visibility);
            }
            Assert.Equal(5.0, excel.get_Range("length").Value);
            Assert.Equal(2.0, ((Excel.Worksheet)excel.ActiveWorkbook.Sheets["Validation"]).get_Range("B4").Value);
        }

        [Fact]
        public void ARefreshThatCannotRunLeavesTheTemplateAndNoWaitForm()
        {
            var template = Dll + @"Sheets\Beams\Steel\Beam.xltm";
            MakeTemplate(template, "Beam", "1.0");
            // Unknown.xltm has no "version" name, and both templates are back-dated so the
            // Original looks newer than either.
            MakeTemplate(Dll + "Unknown.xltm", "Beam", "1.0", book => book.NamedRanges.Delete("version"));
            File.SetLastWriteTime(template, DateTime.Now.AddDays(-1));
            File.SetLastWriteTime(Dll + "Unknown.xltm", DateTime.Now.AddDays(-1));
            MakeTemplate(Original, "Beam", "1.0");
            // Without this module file the refresh of Beam.xltm cannot run.
            File.Delete(Dll + @"Bin\Resources\MainGarteniaModule.bas");
            var excel = new Excel.Application();

            Dialogs.Run(() => uCalculation.addSpreadsheetFromMenu(excel, Dll + "Unknown.xltm"));
            // The unknown template must still lack "version" after the call.
            using (var unknown = new XLWorkbook(Dll + "Unknown.xltm")) Assert.False(unknown.NamedRanges.Contains("version"));

            var dialogs = Dialogs.Run(() => uCalculation.addSpreadsheetFromMenu(excel, template));
            // The failed refresh must name the missing module file and leave no wait form open.
            Assert.Contains(dialogs, d => d.Contains("MainGarteniaModule.bas"));
            Assert.Empty(System.Windows.Forms.Application.OpenForms.OfType<ufm_PleaseWait.Tfm_pleaseWait>());
        }

        [Fact]
        public void FixOldReplacesTheOldPaths()
        {
            MakeTemplate(Dll + @"Sheets\Beams\Steel\Beam.xltm", "Beam", "1.0", book =>
            {
                var calc = book.Worksheet("Calc");
                // Paths under both old Program Files folders, in upper case, plus a formula
                // calling through the old add-in class. "Fix old" must move the paths into Dll and
                // reduce the formula to calc(1).
                calc.Cell("C1").Value = @"C:\Program Files\GARTENIASoftware\x.xml";
                calc.Cell("C2").Value = @"C:\Program Files (x86)\GARTENIASoftware\y.xml";
                calc.Cell("C3").FormulaA1 = "GarteniaExcelFormulasAddin.GarteniaExcelFormulasAddinClass.calc(1)";
            });
            var excel = new Excel.Application();
            var module = Connect(excel);
            var sheet = (Excel.Worksheet)excel.Workbooks.Add(Dll + @"Sheets\Beams\Steel\Beam.xltm").Sheets[1];

            DevelopmentButton(module, "Fix old").Click();

            Assert.Equal(Dll + "x.xml", sheet.get_Range("C1").Value);
            Assert.Equal(Dll + "y.xml", sheet.get_Range("C2").Value);
            Assert.Equal("=calc(1)", sheet.get_Range("C3").Formula);
        }

        [Fact]
        public void ImportFixesTheModulePathLines()
        {
            MakeTemplate(Dll + @"Sheets\Beams\Steel\Beam.xltm", "Beam", "1.0");
            File.WriteAllText(Dll + @"Bin\Resources\mod_Beam_v1_0.bas", string.Join("\r\n",
                "Attribute VB_Name = \"mod_Beam_v1_0\"",
                "Function GarteniaAddin_getServerPath()",
                "    GarteniaAddin_getServerPath = \"C:\\Program Files\\GarteniaSoftware\\\"",
                "    GarteniaAddin_getXMLPath = \"C:\\Program Files\\GarteniaSoftware\\Bin\\XML\\\"",
                "    x = Run(\"GARTENIAAddin_getserverpath\") & \"afbeeldingen\\logo.png\"",
                "End Function"));
            var excel = new Excel.Application();
            var module = Connect(excel);
            var book = excel.Workbooks.Add(Dll + @"Sheets\Beams\Steel\Beam.xltm");
            // code refers to the imported module, so reading its lines after the click shows what
            // the Import button rewrote.
            var code = book.VBProject.VBComponents.Import(Dll + @"Bin\Resources\mod_Beam_v1_0.bas").CodeModule;

            DevelopmentButton(module, "Import").Click();

            Assert.Equal("GarteniaAddin_getServerPath = \"" + Dll + "\"", code.get_Lines(2, 1));
            Assert.Equal("GarteniaAddin_getXMLPath = \"" + Dll + "Bin\\XML\\\"", code.get_Lines(3, 1));
            // The Run call becomes lower-case run, its name becomes GarteniaAddin_getPicturesPath,
            // and the folder prefix in the string is dropped.
            Assert.Equal("    x = run(\"GarteniaAddin_getPicturesPath\") & \"\\logo.png\"", code.get_Lines(4, 1));
        }

        [Fact]
        public void CalculationStopsWithoutFormulasSheetKeyOrOutsideTheDevelopmentFolder()
        {
            MakeTemplate(Original, "Beam", "1.0");
            MakeTemplate(Dll + "Unknown.xltm", "Beam", "1.0", book =>
            {
                book.NamedRanges.Delete("name");
                book.NamedRanges.Delete("version");
            });
            var excel = new Excel.Application();
            var sheet = (Excel.Worksheet)excel.Workbooks.Add(Original).Sheets[1];
            var result = true;

            // decryptFormulas on the Original must return false and report that the sheet cannot
            // be calculated.
            var dialogs = Dialogs.Run(() => result = uCalculation.decryptFormulas(sheet));
            Assert.False(result);
            Assert.Contains(dialogs, d => d.Contains("Cannot perform calculation for this sheet"));

            // A workbook without its name and version ranges is refused with the unknown-sheet
            // message, and no license-expired form may appear.
            dialogs = Dialogs.Run(() => result = uCalculation.performCalculation(excel.Workbooks.Add(Dll + "Unknown.xltm"), false));
            Assert.False(result);
            Assert.Contains(dialogs, d => d.Contains("onbekende sheet"));
            Assert.DoesNotContain(dialogs, d => d.StartsWith("Tfm_LicenseExpired"));

            // Opening the Original itself must give exactly this one message box and no other
            // dialog.
            dialogs = Dialogs.Run(() => result = uCalculation.performCalculation(excel.Workbooks.Open(Original, Editable: true), false));
            Assert.False(result);
            Assert.Equal(new[] { "MessageBoxForm:  Je kunt niet een original laten rekenen!" }, dialogs);
        }
    }
}
