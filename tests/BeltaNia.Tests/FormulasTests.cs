/*
 * Drives the add-in's formula entry points against a live Excel instance. Each test builds a beam
 * template with ClosedXML through MakeTemplate, opens a workbook from it, and passes hand-built
 * UserForms whose control names pick the named cells to write or read. The tests cover writing and
 * reloading form values, a failed validation, a calculation update whose lease is refused, and XML
 * lookups from files in Bin\XML.
 */
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Microsoft.Vbe.Interop.Forms;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace BeltaNia.Tests
{
    public class FormulasTests : AddinTest
    {
        readonly Excel.Application excel = new Excel.Application();
        readonly _GarteniaFormulas formulas = new GarteniaFormulas();

        /// <summary>
        /// Adds two names to the base template: width.a at B7, which the tests fill through the
        /// cmb_widthPPa control, and height at B8 with a decimal rule of 0 to 10. The rule's title
        /// and message are expected back in the control's tooltip.
        /// </summary>
        Excel.Workbook OpenTemplate()
        {
            MakeTemplate(Dll + @"Sheets\Beams\Steel\Beam.xltm", "Beam", "1.0", book =>
            {
                book.NamedRanges.Add("width.a", book.Worksheet("Calc").Range("B7"));
                var rule = book.Worksheet("Calc").Cell("B8").DataValidation;
                rule.Decimal.Between(0, 10);
                rule.ErrorTitle = "Height";
                rule.ErrorMessage = "0 to 10";
                book.NamedRanges.Add("height", book.Worksheet("Calc").Range("B8"));
            });
            return excel.Workbooks.Add(Dll + @"Sheets\Beams\Steel\Beam.xltm");
        }

        // A calculation form as a template's VBA builds it.
        static UserForm Form(params Control[] controls)
        {
            var form = new UserForm();
            foreach (var control in controls) form.Controls.Add(control);
            return form;
        }

        [Fact]
        public void FormValuesAreWrittenToTheNamedCellsAndLoadedBack()
        {
            var book = OpenTemplate();
            var sheet = (Excel.Worksheet)book.Sheets[1];

            // The txt_ and cmb_ controls are written to their named cells, and the label carries
            // no value. Afterwards the out_ controls are read back, so deflection shows 14: length
            // 7 through the formula B5*2.
            Assert.True(formulas.GarteniaAddin_writeDataToSheet(book, Form(
                new TextBox { Name = "txt_length", Value = "7" },
                new Label { Name = "lbl_length", Caption = "Length" },
                new ComboBox { Name = "cmb_widthPPa", Value = "wide" })));

            Assert.Equal(7.0, sheet.get_Range("B5").Value);
            Assert.Equal("wide", sheet.get_Range("B7").Value);
            var output = new TextBox { Name = "out_deflection" };
            var width = new ComboBox { Name = "out_widthPPa" };
            formulas.GarteniaAddin_loadDataFromSheet(book, Form(output, width));
            Assert.Equal("14", output.Value);
            Assert.Equal("wide", width.Value);
        }

        [Fact]
        public void AValueThatFailsValidationIsPutBackAndMarked()
        {
            var book = OpenTemplate();
            var height = new TextBox { Name = "txt_height", Value = "12" };
            var form = Form(height);
            var result = true;

            // 12 breaks the 0 to 10 rule on height. The write returns false, shows a message,
            // leaves B8 empty, colours the box 0xff, puts "title: message" in its tooltip and
            // makes it the active control.
            var dialogs = Dialogs.Run(() => result = formulas.GarteniaAddin_writeDataToSheet(book, form));

            Assert.False(result);
            Assert.Contains(dialogs, d => d.Contains("Not all fields are filled in correctly"));
            Assert.Null(((Excel.Worksheet)book.Sheets[1]).get_Range("B8").Value);
            Assert.Equal(0xff, height.BackColor);
            Assert.Equal("Height: 0 to 10", height.ControlTipText);
            Assert.Same(height, form.ActiveControl);
        }

        [Fact]
        public void UpdateCalculationLoadsTheValuesAfterTheRefusedLicence()
        {
            // With a company code and a serial number set, the lease is refused. The test expects
            // the licence dialog, yet the form is still reloaded, and 3.50 comes back from the
            // cell as 3.5.
            SetSetting(uLicenses.regkey_CompanyCode, "ACME");
            SetSetting(uGeneral.regkey_SerialNumber, "123");
            var book = OpenTemplate();
            book.VBProject.VBComponents.Import(Dll + @"Bin\Resources\MainGarteniaModule.bas");
            var length = new TextBox { Name = "txt_length", Value = "3.50" };

            var dialogs = Dialogs.Run(() => formulas.GarteniaAddin_updateCalculation(book, Form(length), true));

            Assert.Contains(dialogs, d => d.StartsWith("Tfm_LicenseExpired"));
            Assert.Equal("3.5", length.Value);
        }

        [Fact]
        public void XmlValuesAndListsAreReadFromTheBinXmlFolder()
        {
            Directory.CreateDirectory(Dll + @"Bin\XML");
            File.WriteAllText(Dll + @"Bin\XML\Profiles.xml",
                "<profiles><steel><!-- HEA --><profile name=\"HEA100\"><h>96</h></profile><profile name=\"HEA120\"><h>114</h></profile><IPE/></steel></profiles>");

            // Paths are dot-separated and match names regardless of case, with or without .xml on
            // the file. A list joins the child names with semicolons and ignores the XML comment.
            // A missing node gives the error text.
            Assert.Equal("96", formulas.GarteniaAddin_getXMLValue("Profiles", "steel.HEA100.h"));
            Assert.Equal("114", formulas.GarteniaAddin_getXMLValue("Profiles.xml", "Steel.hea120.H"));
            Assert.Equal("HEA100;HEA120;IPE", formulas.GarteniaAddin_getXMLList("Profiles", "steel"));
            Assert.Equal("Node not found \nIPE80 not found", formulas.GarteniaAddin_getXMLValue("Profiles", "steel.IPE80.h"));
        }
    }
}
