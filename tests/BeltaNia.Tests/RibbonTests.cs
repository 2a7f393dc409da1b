/*
 * These tests build folders and files under Dll (and Dev), mark today's update check as done, then
 * connect the add-in to a new Excel application and inspect the resulting ribbon. They check that
 * the Sheets group mirrors the folder tree, with menus for folders, buttons for templates and
 * unique ids. They also check that a template button opens an unsaved copy with settings applied
 * and then stops at the licence dialog. Finally they check that the Development group and Input
 * follow the active workbook.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using AddinExpress.MSO;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace BeltaNia.Tests
{
    public class RibbonTests : AddinTest
    {
        // Bitmap.Save goes to native code, which takes no '\' as a separator.
        static void SaveImage(string file, int width, int height)
        {
            file = file.Replace('\\', '/');
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The bitmap is blank. Tests only use its size, such as checking that the Beams image
            // is 16 pixels wide.
            using (var image = new Bitmap(width, height)) image.Save(file, System.Drawing.Imaging.ImageFormat.Png);
        }

        static void NoUpdateToday()
        {
            Directory.CreateDirectory(Dll + "Updates");
            // Today's date, formatted in the current culture, then a CRLF and a notes line. The
            // first test expects today's short date in the Sheets caption.
            File.WriteAllText(Dll + @"Updates\sourcesprev.txt", DateTime.Today.ToString() + "\r\nnotes");
        }

        [Fact]
        public void RibbonIsBuiltFromTheSheetsTree()
        {
            // A Glyph.png inside the Beams folder becomes the image of the Beams menu.
            SaveImage(Dll + @"Sheets\Beams\Glyph.png", 16, 16);
            // Wood holds only a text file and Deep holds a template one level further down. The
            // asserts below expect Beams to contain Steel alone, and Steel to list Beam, Column
            // and the Deep submenu.
            foreach (var file in new[] { @"Steel\Beam.xltm", @"Steel\Column.xltm", @"Steel\Deep\Plate.xltm", @"Wood\notes.txt" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Dll + @"Sheets\Beams\" + file));
                File.WriteAllText(Dll + @"Sheets\Beams\" + file, "");
            }
            Directory.CreateDirectory(Dll + "Temp");
            // A leftover file in Temp. After connecting, Temp must hold exactly one file and
            // old.png must be gone.
            File.WriteAllText(Dll + @"Temp\old.png", "");
            NoUpdateToday();

            var tab = TabOf(Connect(new Excel.Application()));

            Assert.Equal("Alvolix", tab.Caption);
            var sheets = Find(tab, "Sheets");
            Assert.Equal("Sheets [" + DateTime.Today.ToShortDateString() + "]", sheets.Caption);
            var beams = Assert.IsType<ADXRibbonMenu>(Assert.Single(sheets.Controls));
            Assert.Equal("Beams", beams.Caption);
            Assert.Equal(16, beams.ImageList.Images[0].Width);
            var steel = Assert.Single(beams.Controls);
            Assert.Equal("Steel", steel.Caption);
            Assert.Equal(new[] { "Beam", "Column", "Deep" }, steel.Controls.Select(c => c.Caption));
            var beam = Assert.IsType<ADXRibbonButton>(Find(steel, "Beam"));
            // A button's SuperTip carries the template's full path, which must exist on disk.
            Assert.EndsWith("Beam.xltm", beam.SuperTip);
            Assert.True(File.Exists(beam.SuperTip));
            Assert.Equal("Plate", Assert.Single(Find(steel, "Deep").Controls).Caption);
            // Nothing is created under Dev in this test, and the Development group starts hidden.
            Assert.False(Find(tab, "Development").Visible);
            Assert.Single(Directory.GetFiles(Dll + "Temp"));
            Assert.False(File.Exists(Dll + @"Temp\old.png"));
        }

        [Fact]
        public void EachTopLevelFolderGetsOneMenuAndEveryIdIsUnique()
        {
            // A and C hold only text files. B holds seven templates in Sub, one in Sub2 and x.xltm
            // directly. Loose.xltm sits at the Sheets root and gets no menu of its own.
            var files = new[] { @"A\a.txt", @"B\b.txt" }
                .Concat(Enumerable.Range(1, 7).Select(i => @"B\Sub\t" + i + ".xltm"))
                .Concat(new[] { @"B\Sub2\y.xltm", @"B\x.xltm", @"C\c.txt", "Loose.xltm" });
            foreach (var file in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Dll + @"Sheets\" + file));
                File.WriteAllText(Dll + @"Sheets\" + file, "");
            }
            NoUpdateToday();

            var sheets = Find(TabOf(Connect(new Excel.Application())), "Sheets");

            Assert.Equal(new[] { "A", "B", "C" }, sheets.Controls.Select(c => c.Caption));
            // The order of B's items is not asserted. Ordinal sorting gives "Sub", "Sub2", "x",
            // since "Sub" is a prefix of "Sub2" and 'S' sorts before 'x'.
            Assert.Equal(new[] { "Sub", "Sub2", "x" }, Find(sheets, "B").Controls.Select(c => c.Caption).OrderBy(c => c, StringComparer.Ordinal));
            Assert.Equal(7, Find(Find(sheets, "B"), "Sub").Controls.Count);
            // Ids are collected over three levels (menus, their children and grandchildren),
            // including the seven Sub buttons, and none may repeat.
            var ids = sheets.Controls.SelectMany(m => new[] { m }.Concat(m.Controls).Concat(m.Controls.SelectMany(c => c.Controls))).Select(c => c.Id).ToList();
            Assert.Equal(ids.Count, ids.Distinct().Count());
        }

        [Fact]
        public void SubfolderThatSortsBeforeItsFoldersFirstFileGetsItsSubmenu()
        {
            // Columns contains no template of its own, only the Concrete subfolder, yet Concrete
            // must still become a submenu holding Pillar.
            SaveImage(Dll + @"Sheets\Columns\Glyph.png", 16, 16);
            Directory.CreateDirectory(Dll + @"Sheets\Columns\Concrete");
            File.WriteAllText(Dll + @"Sheets\Columns\Concrete\Pillar.xltm", "");
            NoUpdateToday();

            var columns = Find(Find(TabOf(Connect(new Excel.Application())), "Sheets"), "Columns");

            var concrete = Assert.Single(columns.Controls);
            Assert.Equal("Concrete", concrete.Caption);
            var pillar = Assert.IsType<ADXRibbonButton>(Assert.Single(concrete.Controls));
            Assert.Equal("Pillar", pillar.Caption);
            // Backslashes are normalised so the path tail compares the same whichever separator
            // the SuperTip uses.
            Assert.EndsWith("Columns/Concrete/Pillar.xltm", pillar.SuperTip.Replace('\\', '/'));
            Assert.True(File.Exists(pillar.SuperTip));
        }

        [Fact]
        public void TemplateButtonOpensTheTemplateAndStopsAtTheLicence()
        {
            MakeTemplate(Dll + @"Sheets\Beams\Steel\Beam.xltm", "Beam", "1.0");
            SaveImage(Dll + @"Sheets\Beams\Glyph.png", 16, 16);
            SaveImage(Dll + "logo.png", 200, 100);
            NoUpdateToday();
            // These settings are written before connecting. The asserts expect colour index 5 on
            // header and A4, and NL and BE in the named ranges.
            SetSetting(uGeneral.regKey_LogoColor, "5");
            SetSetting(uGeneral.regkey_OutputLanguage, "NL");
            SetSetting(uGeneral.regkey_NationalAnnex, "BE");
            SetSetting(uLicenses.regkey_CompanyCode, "ACME");
            SetSetting(uGeneral.regkey_SerialNumber, "123");
            var excel = new Excel.Application();
            var tab = TabOf(Connect(excel));
            var button = (ADXRibbonButton)Find(Find(Find(Find(tab, "Sheets"), "Beams"), "Steel"), "Beam");

            // Dialogs.Run returns the identifiers of the dialogs shown during the click. One must
            // start with Tfm_LicenseExpired, and ValidUntil must stay unset.
            var dialogs = Dialogs.Run(button.Click);

            Assert.StartsWith("Beam", excel.ActiveWorkbook.FullName);
            // An empty Path together with a name starting with "Beam" shows a new unsaved workbook
            // made from the template, not the template file itself.
            Assert.Equal("", excel.ActiveWorkbook.Path);
            var sheet = (Excel.Worksheet)excel.ActiveSheet;
            Assert.Equal(5, sheet.get_Range("header").Interior.ColorIndex);
            Assert.Equal(5, sheet.get_Range("A4").Interior.ColorIndex);
            // get_Range throws when no shape is named "slogo", so this line asserts the logo shape
            // exists.
            var logo = sheet.Shapes.get_Range("slogo");
            Assert.Equal("NL", excel.get_Range("ChosenLanguageOutput").Value);
            Assert.Equal("BE", excel.get_Range("NationalAnnex").Value);
            // Input language was never set, and "UK" is expected.
            Assert.Equal("UK", excel.get_Range("ChosenLanguageInput").Value);
            Assert.Contains(dialogs, d => d.StartsWith("Tfm_LicenseExpired"));
            Assert.Null(GetSetting(uLicenses.regkey_ValidUntil));
        }

        [Fact]
        public void DevelopmentGroupAndInputFollowTheActiveWorkbook()
        {
            MakeTemplate(Dll + @"Sheets\Beams\Steel\Beam.xltm", "Beam", "1.0");
            MakeTemplate(Dll + @"Sheets\Beams\Steel\Column.xltm", "Column", "2.0");
            // Only Beam version 1.0 has a matching original under Dev. That is why Import is
            // enabled for Beam but not for Column, which is version 2.0.
            MakeTemplate(Dev + @"Originals\origineel Beam_v1.0.xltm", "Beam", "1.0");
            NoUpdateToday();
            var excel = new Excel.Application();
            var tab = TabOf(Connect(excel));
            var development = Find(tab, "Development");
            var input = Find(Find(tab, "Calculation"), "Input");
            Assert.True(development.Visible);

            // A plain new workbook disables Input and hides Development.
            excel.Workbooks.Add();
            Assert.False(input.Enabled);
            Assert.False(development.Visible);

            excel.Workbooks.Add(Dll + @"Sheets\Beams\Steel\Beam.xltm");
            Assert.True(input.Enabled);
            Assert.True(development.Visible);
            Assert.True(Find(development, "Import").Enabled);
            Assert.True(Find(development, "Export").Enabled);

            excel.Workbooks.Add(Dll + @"Sheets\Beams\Steel\Column.xltm");
            Assert.True(input.Enabled);
            Assert.False(Find(development, "Import").Enabled);

            Directory.Delete(Dev, true);
            ((Excel.Worksheet)excel.ActiveWorkbook.Sheets["Language"]).Activate();
            Assert.True(input.Enabled);
            Assert.False(development.Visible);
        }
    }
}
