using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MelleRix
{
	/// <summary>
	/// Decrypts the tool list, a file written by
	/// "openssl enc -aes-256-cbc -pbkdf2 -pass pass:KEY": "Salted__", an 8-byte salt, then the cipher text;
	/// key and IV come from PBKDF2-HMAC-SHA256 over the key and the salt, 10000 iterations.
	/// </summary>
	public class CipherUtilWrapper : IDisposable
	{
		private static readonly byte[]	SALT_MAGIC		= Encoding.ASCII.GetBytes("Salted__");
		private const int				ITERATIONS		= 10000;
		private Aes						m_aes			= Aes.Create();

		/// <returns>non-zero when decrypted, 0 when the file can't be decrypted with the key</returns>
		public int DoDecryptFile(string srcFile, string dstFile, string key)
		{
			try
			{
				byte[] data = File.ReadAllBytes(srcFile);
				byte[] salt = new byte[8];
				if(data.Length < 16)
					return 0;
				for(int i=0; i<SALT_MAGIC.Length; i++)
				{
					if(data[i] != SALT_MAGIC[i])
						return 0;
				}
				Array.Copy(data, 8, salt, 0, 8);

				using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(key, salt, ITERATIONS, HashAlgorithmName.SHA256))
				{
					m_aes.Key	= kdf.GetBytes(32);
					m_aes.IV	= kdf.GetBytes(16);
				}
				m_aes.Mode		= CipherMode.CBC;
				m_aes.Padding	= PaddingMode.PKCS7;
				using (ICryptoTransform decryptor = m_aes.CreateDecryptor())
				{
					byte[] plain = decryptor.TransformFinalBlock(data, 16, data.Length - 16);
					File.WriteAllBytes(dstFile, plain);
				}
				return 1;
			}
			catch(Exception)
			{
				return 0;
			}
		}

		public void Dispose()
		{
			m_aes.Dispose();
		}
	}
}
