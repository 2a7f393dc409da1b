/*
 * Checks licence handling against the local lease server and the registry. It covers a refused
 * lease and a missing company code that opens the settings form on its licence page. It also
 * covers the ribbon's Settings button saving on OK but not on Cancel, freeLease on a free and on
 * an ordinary licence code, and writing and removing the Office add-in key.
 */
using System.Linq;
using AddinExpress.MSO;
using Microsoft.Win32;
using ufm_GarteniaGeneral;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace BeltaNia.Tests
{
    public class LicenseTests : AddinTest
    {
        [Fact]
        public void GetLeaseIsRefusedByTheStandInServer()
        {
            SetSetting(uLicenses.regkey_CompanyCode, "ACME");
            SetSetting(uGeneral.regkey_SerialNumber, "123");
            var result = true;

            // The server refuses, so getLease returns false after exactly one licence dialog and
            // stores neither a valid-until date nor a licence code.
            var dialogs = Dialogs.Run(() => result = uLicenses.getLease("test", false));

            Assert.False(result);
            Assert.Equal("Tfm_LicenseExpired", dialogs.Single().Split(':')[0]);
            Assert.Null(GetSetting(uLicenses.regkey_ValidUntil));
            Assert.Null(GetSetting(uLicenses.regkey_LicenseCode));
        }

        [Fact]
        public void GetLeaseWithoutCompanyCodeOpensTheSettingsOnTheLicensePage()
        {
            SetSetting(uLicenses.regkey_CompanyCode, "");
            var onLicensePage = false;

            // The callback inspects the settings form when it opens, then lets the default button
            // order answer it, so the licence dialog can follow.
            var dialogs = Dialogs.Run(() => uLicenses.getLease("test", false), (form, text) =>
            {
                if (form is Tfm_GarteniaGeneral settings) onLicensePage = settings.PageControl1.SelectedTab == settings.ts_License;
                return null;
            });

            Assert.True(onLicensePage);
            Assert.Contains(dialogs, d => d.StartsWith("Tfm_LicenseExpired"));
        }

        [Fact]
        public void SettingsButtonStoresWhatWasTypedAndCancelStoresNothing()
        {
            SetSetting(uGeneral.regkey_YourName, "");
            // Finds the Settings button in the Settings group on the connected module's only tab.
            var settingsButton = (ADXRibbonButton)Find(Find(TabOf(Connect(new Excel.Application())), "Settings"), "Settings");
            var shown = "";

            // The first run fills four fields and clicks OK. The second reopens the form, records
            // what it shows, changes the name and cancels.
            Dialogs.Run(settingsButton.Click, (form, text) =>
            {
                var settings = (Tfm_GarteniaGeneral)form;
                settings.ed_YourName.Text = "Jan";
                settings.ed_LogoColor.Text = "7";
                settings.ed_OutputLanguage.Text = "FR";
                settings.ed_CompanyCode.Text = "ACME";
                return "OK";
            });
            Dialogs.Run(settingsButton.Click, (form, text) =>
            {
                var settings = (Tfm_GarteniaGeneral)form;
                shown = settings.ed_YourName.Text + "/" + settings.ed_LogoColor.Text + "/" + settings.ed_InputLanguage.Text;
                settings.ed_YourName.Text = "Piet";
                return "Cancel";
            });

            // The input language was never typed and shows UK. The name changed before Cancel is
            // not saved.
            Assert.Equal("Jan/7/UK", shown);
            Assert.Equal("Jan", GetSetting(uGeneral.regkey_YourName));
            Assert.Equal("7", GetSetting(uGeneral.regKey_LogoColor));
            Assert.Equal("FR", GetSetting(uGeneral.regkey_OutputLanguage));
            Assert.Equal("ACME", GetSetting(uLicenses.regkey_CompanyCode));
        }

        [Fact]
        public void FreeLeaseReturnsAFreeLicenseAtOnceAndAsksTheServiceOtherwise()
        {
            // A stored free licence code makes freeLease succeed without the service, and the code
            // is removed. With any other code, freeLease returns false and the encrypted code
            // stays in place.
            SetSetting(uLicenses.regkey_LicenseCode, uEncryption.Encrypt("FreeLicense", true));
            Assert.True(uLicenses.freeLease());
            Assert.Null(GetSetting(uLicenses.regkey_LicenseCode));

            SetSetting(uLicenses.regkey_LicenseCode, uEncryption.Encrypt("L-42", true));
            Assert.False(uLicenses.freeLease());
            Assert.Equal("L-42", uEncryption.Decrypt(GetSetting(uLicenses.regkey_LicenseCode), true));
        }

        [Fact]
        public void AddinRegisterWritesAndRemovesTheOfficeKey()
        {
            const string key = @"Software\Microsoft\Office\Excel\Addins\BeltaNia.AddinModule";
            // Registering writes LoadBehavior 3 under the add-in's key, and unregistering deletes
            // the whole key.
            AddinModule.AddinRegister(typeof(AddinModule));
            using (var registered = Registry.CurrentUser.OpenSubKey(key))
                Assert.Equal(3, registered.GetValue("LoadBehavior"));

            AddinModule.AddinUnregister(typeof(AddinModule));
            Assert.Null(Registry.CurrentUser.OpenSubKey(key));
        }
    }
}
