/*
 * Keeps a time-limited software lease in the current user's registry. getLease first asks
 * checkLeaseFromRegistry whether the stored encrypted start and end dates cover the current time.
 * Only if they do not does it call the lease web service, write the returned dates and code back,
 * and compare the running version with the latest one. freeLease hands the license back to the
 * service, or skips the call for the free license code, and then removes the stored lease values.
 * The methods share the registry path and value names declared as constants here, and they show
 * most failures in message boxes instead of throwing.
 */
using System;
using System.Windows.Forms;
using BeltaNia;
using ufm_GarteniaGeneral;
using ufm_LicenseLoading;

/// <summary>
/// Summary description for uLicenses.
/// </summary>
public class uLicenses
{
	/// <summary>
	/// Value names under regKey_GARTENIASoftware. getLease stores the lease end date twice:
	/// encrypted under regkey_ValidUntil and as plain text under regkey_ValidUntilNonEncrypted.
	/// </summary>
	public const string regkey_ValidUntil = "BGEF-3FH8-HFD7-EPDK";
    //date when the license is issued
    public const string regkey_ValidUntilStart = "DK38-SAD9-F9DF-EDC3";
	public const string regkey_ValidUntilNonEncrypted = "VMX0-SXZC-SDF7-23XC";
	/// <summary>
	/// Holds the encrypted time of the most recent checkLeaseFromRegistry call.
	/// </summary>
	public const string regkey_CheckMessedWithDate = "YE8D-JD83-9EJD-9E3D";
	/// <summary>
	/// Subkey path relative to HKEY_CURRENT_USER, because uRegistry opens every key under
	/// Registry.CurrentUser.
	/// </summary>
	public const string regKey_GARTENIASoftware = "Software\\GARTENIASoftware\\Settings";
	public const string regkey_LicenseCode = "SAD8-SDF7-48FU-EEF8";

	/// <summary>
	/// Unlike the lease values, the company code is stored and read without encryption.
	/// </summary>
	public const string regkey_CompanyCode = "CompanyCode";

	/// <summary>
	/// Returns true only when the stored end date is in the future and the stored start date is
	/// earlier than five minutes from now. The five-minute margin lets a start stamp slightly ahead
	/// of the local clock still pass. Any other exception is shown to the user and yields false.
	/// </summary>
	public static bool checkLeaseFromRegistry()
	{
		bool vResult = false;
		try
		{
			DateTime vUntil, vUntilStart, vCheckTime;
			try
			{
			// A missing value falls back to the encrypted default date, so an absent entry
			// produces an old date and the check fails instead of throwing.
			vUntilStart = Convert.ToDateTime(uEncryption.Decrypt(uRegistry.getRegistryData(regKey_GARTENIASoftware, regkey_ValidUntilStart, uEncryption.Encrypt("01-01-1753 00:00:00", true)), true));
			vUntil = Convert.ToDateTime(uEncryption.Decrypt(uRegistry.getRegistryData(regKey_GARTENIASoftware, regkey_ValidUntil, uEncryption.Encrypt("01-01-1753 00:00:00", true)), true));
			vCheckTime = Convert.ToDateTime(uEncryption.Decrypt(uRegistry.getRegistryData(regKey_GARTENIASoftware, regkey_CheckMessedWithDate, uEncryption.Encrypt("01-01-1753 00:00:00", true)), true));
			}
			catch
			{
				// If any stored value cannot be decrypted or parsed, all three are deleted so the
				// reads below fall back to the default date. A second failure here reaches the
				// outer catch.
				uRegistry.delRegistryData(regKey_GARTENIASoftware, regkey_ValidUntilStart);
				uRegistry.delRegistryData(regKey_GARTENIASoftware, regkey_ValidUntil);
				uRegistry.delRegistryData(regKey_GARTENIASoftware, regkey_CheckMessedWithDate);
				vUntilStart = Convert.ToDateTime(uEncryption.Decrypt(uRegistry.getRegistryData(regKey_GARTENIASoftware, regkey_ValidUntilStart, uEncryption.Encrypt("01-01-1753 00:00:00", true)), true));
				vUntil = Convert.ToDateTime(uEncryption.Decrypt(uRegistry.getRegistryData(regKey_GARTENIASoftware, regkey_ValidUntil, uEncryption.Encrypt("01-01-1753 00:00:00", true)), true));
				vCheckTime = Convert.ToDateTime(uEncryption.Decrypt(uRegistry.getRegistryData(regKey_GARTENIASoftware, regkey_CheckMessedWithDate, uEncryption.Encrypt("01-01-1753 00:00:00", true)), true));
			}
			// Stamps the current time after the reads, so the stored value reflects this call and
			// not the previous one.
			uRegistry.setRegistryData(regKey_GARTENIASoftware,regkey_CheckMessedWithDate, uEncryption.Encrypt(DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss"), true),"01-01-1753 00:00:00");
			// Example: with a start of 10:00 and an end of 18:00, a check at 09:57 passes because
			// 09:57 plus five minutes is after 10:00. A check at 18:01 fails.
			vResult = ((vUntil > DateTime.Now) && DateTime.Now.AddMinutes(5) > vUntilStart);
		} 
		catch(Exception UnknownException)
		{
			MessageBox.Show(UnknownException.Message + "\n\rPlease check your GARTENIA license settings");
		}
		return vResult;
	}

	/// <summary>
	/// Returns true when the license is handed back. That happens either because the stored code
	/// decrypts to the free license marker, with no service call, or because the web service
	/// accepts the release. In both cases the lease code and dates are removed, so the next
	/// checkLeaseFromRegistry returns false.
	/// </summary>
	public static bool freeLease()
	{
		bool vResult = false;
		try
		{
			string vCompanyCode = uRegistry.getRegistryData(regKey_GARTENIASoftware, regkey_CompanyCode, "");
			string vSerialNumber = uRegistry.getRegistryData(regKey_GARTENIASoftware, uGeneral.regkey_SerialNumber, "");
			string vLicenseCode = uEncryption.Decrypt(uRegistry.getRegistryData(regKey_GARTENIASoftware, uLicenses.regkey_LicenseCode, ""), true);


			if (vLicenseCode == "FreeLicense")
			{
				vResult = true;
			}
			else
			{
				WebserviceOverride vWSL = new WebserviceOverride();
				// The release is identified by company code, serial number, product name, the
				// decrypted license code and the domain, computer and user name.
				if (vWSL.freeLicense(vCompanyCode, vSerialNumber,
												 uGeneral.regkey_ProductName,
												 vLicenseCode,
												 uGeneral.DomainComputerAndUserName())) 
				{
					vResult = true;
				}
			}
			if (vResult)
			{
				//delete registrydata in case license is returned.
				uRegistry.delRegistryData(regKey_GARTENIASoftware, regkey_LicenseCode);
				// The regkey_CheckMessedWithDate stamp stays in place; only the lease code and the
				// three date values are cleared.
				uRegistry.delRegistryData(regKey_GARTENIASoftware, regkey_ValidUntil);
				uRegistry.delRegistryData(regKey_GARTENIASoftware, regkey_ValidUntilStart);
				uRegistry.delRegistryData(regKey_GARTENIASoftware, regkey_ValidUntilNonEncrypted);
			}
		}
		catch(Exception aException)
		{
			MessageBox.Show(aException.Message);
		}
		return vResult;
	}


	/// <summary>
	/// Checks the stored lease first and contacts the web service only when that check fails.
	/// Returns true if a valid lease exists afterwards. longLicense is passed to the service
	/// unchanged, and aProductInfo is appended to the version string sent with the request.
	/// </summary>
	public static bool getLease(string aProductInfo, bool longLicense)
	{
		bool vResult = checkLeaseFromRegistry();
		bool vUpdateAvailable = false;

		//licenses don't match or expired see if we can get a new license.
		string vCompanyCode = uRegistry.getRegistryData(regKey_GARTENIASoftware, uLicenses.regkey_CompanyCode, "");
		string vSerialNumber = uRegistry.getRegistryData(regKey_GARTENIASoftware, uGeneral.regkey_SerialNumber, "");
		// Without a company code or a serial number, the license tab of the general settings
		// dialog is shown modally. Both values are read from the registry again after it closes.
		if ((vCompanyCode == "") || (vSerialNumber == ""))
		{
			Tfm_GarteniaGeneral vGarteniaGeneral = new Tfm_GarteniaGeneral();
			try
			{
				vGarteniaGeneral.PageControl1.SelectedTab = vGarteniaGeneral.ts_License;
				vGarteniaGeneral.ShowDialog();
			}
			finally
			{
				vGarteniaGeneral.Dispose();
			}
			vCompanyCode = uRegistry.getRegistryData(regKey_GARTENIASoftware, uLicenses.regkey_CompanyCode, "");
			vSerialNumber = uRegistry.getRegistryData(regKey_GARTENIASoftware, uGeneral.regkey_SerialNumber, "");
		}

		if (!vResult)
		{
			try
			{
				WebserviceOverride vWSL = new WebserviceOverride();
				// The loading form is shown non-modally, and Update forces it to paint before the
				// blocking service call.
				Tfm_LicenseLoading vPleaseWait = new Tfm_LicenseLoading();
				BeltaNia.ws_lease.TLeaseResult vLeaseResult = null;
				try
				{
					vPleaseWait.Show();
					vPleaseWait.Update();
					try
					{
						// A failed call leaves vLeaseResult null, so the block below is skipped
						// and the final registry check decides the result.
						vLeaseResult = vWSL.leaseLicense(
                                                             vCompanyCode,
                                                             vSerialNumber,
                                                             uGeneral.regkey_ProductName,
                                                             "v." + uGeneral.Sto_GetFmtFileVersion() + " " + aProductInfo,
                                                             uGeneral.DomainComputerAndUserName(),
                                                             longLicense);
					}
					catch
					{
						MessageBox.Show("Error while getting your license. Please check your internet connection and proxy settings");
					}
					// An empty license code from the service is treated like no result, and the
					// registry is left untouched.
					if ((vLeaseResult != null) && (vLeaseResult.licenseCode != ""))
					{
						string vValidStr = vLeaseResult.leaseValidUntil.ToString("dd-MM-yyyy HH:mm:ss");
						// a trial license is valid for one hour
						if (vCompanyCode.ToLower() == "trial")
						{
							vValidStr = DateTime.Now.AddMinutes(60).ToString("dd-MM-yyyy HH:mm:ss");
						}
						//*************Not Encrypted
						uRegistry.setRegistryData(regKey_GARTENIASoftware, regkey_ValidUntilNonEncrypted, vValidStr, "01-01-1753 00:00:00");

						// Dates are written day-month-year with a 24-hour clock before being
						// encrypted.
						uRegistry.setRegistryData(regKey_GARTENIASoftware, regkey_ValidUntil, uEncryption.Encrypt(vValidStr, true), "01-01-1753 00:00:00");
						uRegistry.setRegistryData(regKey_GARTENIASoftware, regkey_ValidUntilStart, uEncryption.Encrypt(vLeaseResult.leaseValidStart.ToString("dd-MM-yyyy HH:mm:ss"), true), "01-01-1753 00:00:00");
						// freeLease later decrypts this stored code and sends it back to release
						// the lease.
						uRegistry.setRegistryData(regKey_GARTENIASoftware, regkey_LicenseCode, uEncryption.Encrypt(vLeaseResult.licenseCode, true), "");

						// The version check runs only after a lease was obtained and written.
						BeltaNia.ws_lease.TProductVersion productVersion = vWSL.getProductVersion(uGeneral.regkey_ProductName);

						// compare the available version with the running version, part by part
						bool vNewVersionAvailable = false;
						try
						{
							// Example: running 2.4.1 against an available 2.5.0 compares 2 with 2,
							// then 4 with 5, and offers the update. Running 2.6.0 stops at 6
							// against 5 and offers nothing. Equal versions leave the flag false.
							string[] vAvailableParts = productVersion.dk_productVersion.Split('.');
							string[] vCurrentParts = uGeneral.Sto_GetFmtFileVersion().Split('.');
							// Any of these counts as a newer version being available: a different
							// number of parts, a part that is not a number, or any failure while
							// reading the versions.
							if ((vCurrentParts.Length > 0) && (vCurrentParts.Length == vAvailableParts.Length))
							{
								for (int vIndex = 0; vIndex < vCurrentParts.Length; vIndex++)
								{
									if (double.Parse(vCurrentParts[vIndex]) > double.Parse(vAvailableParts[vIndex]))
									{
										vNewVersionAvailable = false;
										break;
									}
									if (double.Parse(vCurrentParts[vIndex]) < double.Parse(vAvailableParts[vIndex]))
									{
										vNewVersionAvailable = true;
										break;
									}
								}
							}
							else
							{
								vNewVersionAvailable = true;
							}
						}
						catch
						{
							vNewVersionAvailable = true;
						}

						if (vNewVersionAvailable)
						{
							// Accepting opens the download location in a WebBrowser control and
							// sets vUpdateAvailable. That later skips the registry re-check and
							// the expired-license dialog.
							if (MessageBox.Show(Convert.ToString("Your product version is " + uGeneral.Sto_GetFmtFileVersion() + "\n\rA new version is available (" + productVersion.dk_productVersion + ')' + "\n\r\n\rWould you like to download it now?"), Application.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
							{
								var vWB = new WebBrowser();
								vWB.Navigate(productVersion.dk_downloadLocation);
								vWB.Visible = true;
								vUpdateAvailable = true;
							}
						}
					}
				}
				finally
				{
					// The loading form is disposed even if the service or registry calls throw.
					vPleaseWait.Dispose();
				}

			}
			catch(Exception aException)
			{
				MessageBox.Show(aException.Message);
			}
		}

        // If the domain name matches this literal case-insensitively and the registry check fails,
        // setFakeValidLicense writes a one-hour lease and the call succeeds without the service.
        if (uGeneral.GetNTDomainName().ToLower().Equals("kws")) {
            if (!checkLeaseFromRegistry())
            {
                setFakeValidLicense();
                vResult = true;
            }
        }
		// Re-reads the registry, so a lease just written from the service result is validated the
		// same way as a stored one. This is skipped when an update download was started.
		if (!vResult) vResult = (!vUpdateAvailable && checkLeaseFromRegistry());

		// The expired-license dialog appears only when no lease is valid and no download was
		// started.
		if (!vResult && (!vUpdateAvailable))
		{
			Tfm_LicenseExpired vLicenseExpired = new Tfm_LicenseExpired();
			try
			{
				vLicenseExpired.ShowDialog();
			}
			finally
			{
				vLicenseExpired.Dispose();
			}
		}

		return vResult;
	}

    /// <summary>
    /// Writes a lease that starts now and ends in one hour, without a license code. The end dates
    /// use the default DateTime.ToString format, while the start uses the fixed day-month-year
    /// pattern.
    /// </summary>
    public static void setFakeValidLicense()
    {
        uRegistry.setRegistryData(uLicenses.regKey_GARTENIASoftware, uLicenses.regkey_ValidUntilNonEncrypted, DateTime.Now.AddHours(1).ToString(), "01-01-1753 00:00:00");
        uRegistry.setRegistryData(uLicenses.regKey_GARTENIASoftware, uLicenses.regkey_ValidUntil, uEncryption.Encrypt(DateTime.Now.AddHours(1).ToString(), true), "01-01-1753 00:00:00");
        uRegistry.setRegistryData(uLicenses.regKey_GARTENIASoftware, uLicenses.regkey_ValidUntilStart, uEncryption.Encrypt(DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"), true), "01-01-1753 00:00:00");
    }
}
