using System;
using System.Security.Cryptography;
using System.Text;

namespace CardioLog.API
{
	/// <summary>
	/// The one cipher all parts share for what they hand each other (the adaptor handshake, the quota date):
	/// AES with the product's fixed key, the cipher text in Base64.
	/// </summary>
	public static class Crypto
	{
		#region Members

		private static readonly byte[] m_Key = Encoding.ASCII.GetBytes("CardioLog.API.Crypto.Key.2008.v1");
		private static readonly byte[] m_IV = Encoding.ASCII.GetBytes("CardioLog.API.IV");

		#endregion

		#region Methods

		/// <summary>
		/// The text encrypted, in Base64 (it may hold '+', '/' and '=').
		/// </summary>
		public static string Encrypt(string plainText)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(plainText);
			using (Aes aes = Aes.Create())
			using (ICryptoTransform transform = aes.CreateEncryptor(m_Key, m_IV))
				return Convert.ToBase64String(transform.TransformFinalBlock(bytes, 0, bytes.Length));
		}

		/// <summary>
		/// The text that Encrypt turned into the Base64 cipher text; throws when it is not such a text.
		/// </summary>
		public static string Decrypt(string cipherText)
		{
			byte[] bytes = Convert.FromBase64String(cipherText);
			using (Aes aes = Aes.Create())
			using (ICryptoTransform transform = aes.CreateDecryptor(m_Key, m_IV))
				return Encoding.UTF8.GetString(transform.TransformFinalBlock(bytes, 0, bytes.Length));
		}

		#endregion
	}
}
