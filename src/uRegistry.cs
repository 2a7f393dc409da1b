/*
 * Reads, writes and deletes string values under a subkey of HKEY_CURRENT_USER, opening and closing
 * the key on each call.
 */
using Microsoft.Win32;

/// <summary>
/// Summary description for uRegistry.
/// </summary>
public class uRegistry
{
    public uRegistry()
    {
    }
	public static void setRegistryData(string key, string Name, string Value, string aDefault)
	{
		// An empty value is stored as aDefault, and the subkey is created when it does not exist.
		if (Value == "") Value = aDefault;
		RegistryKey vKey;
		vKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(key, true);
		if (vKey == null) vKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(key);
		if (vKey != null)
		{
			vKey.SetValue(Name, Value);
			vKey.Close();
		}
	}

	/// <summary>
	/// Returns aDefault for a missing key, a missing value, an empty string or a non-string value.
	/// </summary>
	public static string getRegistryData(string Key, string Name, string aDefault)
	{
		string vResult = "";
		RegistryKey vKey;
		vKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Key);
		try 
		{
			vResult = (string)vKey.GetValue(Name);
			if ((vResult == "") || (vResult == null)) vResult = aDefault;
		} 
		catch 
		{				
			vResult = aDefault;
		}
		finally
		{
			if (vKey != null) vKey.Close();
		}
		return vResult;
	}

	public static void delRegistryData(string key, string Name)
	{
		// Failures, including a missing key or value, are ignored.
		try 
		{				
			RegistryKey vKey;
			vKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(key, true);
			vKey.DeleteValue(Name);
		} 
		catch {}
	}

}
