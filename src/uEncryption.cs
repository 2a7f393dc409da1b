using System;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Encrypts and decrypts text with TripleDES; the result is Base64 text. With useHashing the key
/// is the MD5 hash of the key text, otherwise the key text is used as it is.
/// Used for the lease dates in the registry and for each line of the .fmf formula files.
/// </summary>
public class uEncryption
{
	private const string SecurityKey = "BeltaNia-Formulas-2011!#";

	private static TripleDESCryptoServiceProvider getProvider(bool useHashing)
	{
		byte[] vKey;
		if (useHashing)
		{
			using (MD5CryptoServiceProvider vHash = new MD5CryptoServiceProvider())
			{
				vKey = vHash.ComputeHash(Encoding.UTF8.GetBytes(SecurityKey));
			}
		}
		else
		{
			vKey = Encoding.UTF8.GetBytes(SecurityKey);
		}
		TripleDESCryptoServiceProvider vProvider = new TripleDESCryptoServiceProvider();
		vProvider.Key = vKey;
		vProvider.Mode = CipherMode.ECB;
		vProvider.Padding = PaddingMode.PKCS7;
		return vProvider;
	}

	public static string Encrypt(string text, bool useHashing)
	{
		byte[] vInput = Encoding.UTF8.GetBytes(text);
		using (TripleDESCryptoServiceProvider vProvider = getProvider(useHashing))
		{
			byte[] vResult = vProvider.CreateEncryptor().TransformFinalBlock(vInput, 0, vInput.Length);
			return Convert.ToBase64String(vResult, 0, vResult.Length);
		}
	}

	public static string Decrypt(string text, bool useHashing)
	{
		byte[] vInput = Convert.FromBase64String(text);
		using (TripleDESCryptoServiceProvider vProvider = getProvider(useHashing))
		{
			byte[] vResult = vProvider.CreateDecryptor().TransformFinalBlock(vInput, 0, vInput.Length);
			return Encoding.UTF8.GetString(vResult);
		}
	}
}
