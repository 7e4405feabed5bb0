/*
 * Encrypts and decrypts strings with DES, using the key string as both key and IV and Base64 for
 * the ciphertext. A null key passes text through unchanged. The singleton also generates a random
 * eight-letter key on first request and keeps it only in memory.
 */
using UnityEngine;
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace Resource
{
	public class DesEncrypt
	{
		private static DesEncrypt _instance;
		private string _desKey;

		public DesEncrypt(){}
		
		public static DesEncrypt Instance()
		{
			if(_instance == null)
			{
				_instance = new DesEncrypt();
			}
			return _instance;
		}
		
		public string DesKey
		{
			get { 
				if (_desKey == null) {
					InitDesKey ();
				}
				return _desKey;
			}
		}

		/// <summary>
		/// Each random byte maps to a letter as 97 plus the byte mod 26. For example, byte 200
		/// gives 200 mod 26 = 18, so 115, the letter 's'. This yields 8 ASCII bytes, the key and IV
		/// size DES requires.
		/// </summary>
		public void InitDesKey() {
			if (_desKey == null) {
				StringBuilder sb = new StringBuilder(string.Empty);
				using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider()) {
					byte[] randomBytes = new byte[8];
					rng.GetBytes(randomBytes);
					for(int i=0; i<8; i++) {
						sb.Append((char)(97 + randomBytes[i] % 26));	// a-z
					}
				}
				_desKey = sb.ToString();
			}
		}

		/// <summary>
		/// UTF-8 text is encrypted in CBC mode, and the final block is flushed before reading the
		/// stream, so the padded last block is included. The key's ASCII bytes must number exactly
		/// 8, or setting Key or IV throws.
		/// </summary>
		public static string Encode(string source, string _DESKey)
		{
			if (_DESKey == null) {
				return source;
			}

			
			using (DESCryptoServiceProvider des = new DESCryptoServiceProvider())
			{
				byte[] key = Encoding.ASCII.GetBytes(_DESKey);
				byte[] iv = Encoding.ASCII.GetBytes(_DESKey);
				byte[] buffer = Encoding.UTF8.GetBytes(source);
				des.Mode = CipherMode.CBC;
				des.Key = key;
				des.IV = iv;
				string entxt = string.Empty;
				using (MemoryStream ms = new MemoryStream())
				{
					using (CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(), CryptoStreamMode.Write))
					{
						cs.Write(buffer, 0, buffer.Length);
						cs.FlushFinalBlock();
						entxt = Convert.ToBase64String(ms.ToArray());
					}

				}
				return entxt;
			}

		}

		/// <summary>
		/// Reverses Encode with the same key, and decoding fails unless the key matches. Input that
		/// is not valid Base64 throws before any decryption. The mode is not set here, so it relies
		/// on the provider's default, which is CBC.
		/// </summary>
		public static string Decode(string source, string sKey)
		{	
			if (sKey == null) {
				return source;
			}

			byte[] buffer = Convert.FromBase64String(source);
			using (DESCryptoServiceProvider des = new DESCryptoServiceProvider())
			{
				des.Key = Encoding.ASCII.GetBytes(sKey);
				des.IV = Encoding.ASCII.GetBytes(sKey);
				MemoryStream ms = new MemoryStream();
				using (CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(), CryptoStreamMode.Write))
				{
					cs.Write(buffer, 0, buffer.Length);
					cs.FlushFinalBlock();
					cs.Close();
				}                
				string result = Encoding.UTF8.GetString(ms.ToArray());
				ms.Close();
				return result;
			}

		}
	}
}
