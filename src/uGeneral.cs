/*
 * Static helpers for turning text into a valid file name, reading machine and user names from the
 * environment, finding the folder of the executing assembly and reporting its version, plus
 * registry value names used elsewhere. getdllpath is the base for both the development path below
 * and the updater's folders.
 */
using System;
using System.Security.Principal;
using System.IO;

using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Reflection;
using Excel = Microsoft.Office.Interop.Excel;

using BeltaNia;

/// <summary>
/// Summary description for u_general_functions.
/// </summary>
public class uGeneral
{
	public const int NERR_Success = 0;
	
	public const string regKey_LogoColor              = "LogoColor";

	public const string regkey_YourName               = "YourName";
	public const string regkey_SerialNumber           = "SerialNumber";
	public const string regkey_CompanyName            = "CompanyName";
	public const string regkey_PhoneNumber            = "PhoneNumber";
	public const string regkey_Faxnumber              = "Faxnumber";

	public const string regkey_ProductName            = "xlsDoorsnedecontroles";
	public const string regkey_InputLanguage          = "InputLanguage";
	public const string regkey_OutputLanguage         = "OutputLanguage";
	public const string regkey_NationalAnnex          = "NationalAnnex";

	public const int    LCID                          = 0x00000000;
    
	/// <summary>
	/// Replaces every character the platform forbids in file names with an underscore; on Windows
	/// "a/b?.txt" becomes "a_b_.txt".
	/// </summary>
	public static string fuCreateValidFilename(string aFilename)
	{
		char vChar;
		char[] vFaultChars               = Path.GetInvalidFileNameChars();
		int vCounter = 0;
        while (vCounter < vFaultChars.Length)
		{
			vChar            = vFaultChars[vCounter];
			aFilename           = aFilename.Replace(vChar, '_');
            vCounter++;
		}
		return aFilename;
	}

	public static string GetSpecialFolderPath(Environment.SpecialFolder folder)
	{
		return Environment.GetFolderPath(folder);
	}

	public static string DomainComputerAndUserName()
	{
		return  GetNTDomainName() + '\\' + GetComputerNetName() + '\\' + GetUserFromWindows();
	}

	public static string GetComputerNetName()
	{
		return Environment.MachineName;
	}

	public static string GetUserFromWindows()
	{		
		return Environment.UserName; 
	}

	public static string GetNTDomainName()
	{
		string vDomainName;
		vDomainName = Environment.UserDomainName;   
		if (vDomainName == "")	  vDomainName = "Unknown";
		return vDomainName;
	}

	public static string GetWindowsTempPath()
	{
		return Path.GetTempPath();
	}
    public static string getdllpath()
    {
		// CodeBase is a file URI, and LocalPath turns it into the full Windows path of the
		// assembly file.
		string vPath = new System.Uri(System.Reflection.Assembly.GetExecutingAssembly().CodeBase).LocalPath;
        // Removing the file name leaves the folder with its trailing backslash: C:\Tools\x.dll
        // becomes C:\Tools\.
        return vPath.Replace(Path.GetFileName(vPath), "");
    }

    public static string getGarteniaMainPath()
    {
        return getdllpath();
    }

    public static string getGarteniaDevPath()
    {
        var vMainPath = getGarteniaMainPath();
        // Drops the trailing backslash before adding the suffix, so C:\Tools\ becomes C:\Tools
        // development\.
        return vMainPath.Substring(0, vMainPath.Length-1) + " development\\"; //</--- hardcoded development folder name
    }

    public static DateTime GetFileDateTime(String FileName)
    {
        return File.GetLastWriteTime(FileName);
    }

    /// <summary>
    /// Returns the version of the executing assembly.
    /// The file name and format are not used.
    /// </summary>
    public static string Sto_GetFmtFileVersion(string FileName, string Fmt)
    {
        return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
    }

    /// <summary>
    /// Both shorter overloads end in the two-argument version, so all three return the same
    /// assembly version.
    /// </summary>
    static public string Sto_GetFmtFileVersion()
    {
        return Sto_GetFmtFileVersion("");
    }
    static public string Sto_GetFmtFileVersion(string FileName)
    {
        return Sto_GetFmtFileVersion(FileName, "%d.%d.%d.%d");
    }
}
