/*
 * Creates Rijndael keys as a two-element array of IV then key, and wraps such an array in a
 * session object that encrypts and decrypts bytes, Base64 text or streams. The session builds its
 * encryptor and decryptor lazily under a lock on itself, then locks each transform while one
 * buffer runs through a CryptoStream into memory. String calls encode text as UTF-8 and carry
 * ciphertext as Base64.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace Swaf.Crypto
{
	public class RijndaelCryptoHandler : ICryptoHandler 
	{ 
		public object[] generateKey()
		{
			//psuedo:
			//start the rijndael
			//generate key and IV (initialization vector - random initial value)
			//store key and IV as byte array
			//return the byte[2] to the caller.

			Rijndael rij = new RijndaelManaged();
			rij.GenerateIV();
			rij.GenerateKey();

			// Order matters: startCryptoSession reads index 0 as the IV and index 1 as the key.
			return new Object[2] { rij.IV, rij.Key };
		}

		public ICrypto startCryptoSession(object[] key)
		{
			Rijndael rij = new RijndaelManaged();
			rij.IV = (byte[])key[0];
			rij.Key = (byte[])key[1];
			return new RijndaelCrypto(rij);
		}

		protected class RijndaelCrypto : ICrypto
		{
			protected Rijndael m_rij;
			protected ICryptoTransform m_encryptor;
			protected ICryptoTransform m_decryptor;

			public RijndaelCrypto(Rijndael rij)
			{
				m_rij = rij;
			}

			public string encrypt(string info)
			{
				return Convert.ToBase64String(encrypt(Encoding.UTF8.GetBytes(info)));
			}

			public byte[] encrypt(byte[] info)
			{
				System.Threading.Monitor.Enter(this);
				try
				{
					if (m_encryptor == null)
						m_encryptor = m_rij.CreateEncryptor();
				}
				finally
				{
					System.Threading.Monitor.Exit(this);
				}


				// The shared encryptor is locked so only one buffer at a time runs through it.
				System.Threading.Monitor.Enter(m_encryptor);
				try
				{
					MemoryStream memStream = new MemoryStream();
					CryptoStream encStream = new CryptoStream(
						memStream,
						m_encryptor,
						CryptoStreamMode.Write);

					encStream.Write(info, 0, info.Length);
					// FlushFinalBlock writes the last padded block; without it the output would
					// lack its final block.
					encStream.FlushFinalBlock();

					return memStream.ToArray();
				}
				finally
				{
					System.Threading.Monitor.Exit(m_encryptor);
				}
			}

			public string decrypt(string info)
			{
				return Encoding.UTF8.GetString(decrypt(Convert.FromBase64String(info)));
			}

			public byte[] decrypt(byte[] info)
			{
				System.Threading.Monitor.Enter(this);
				try
				{
					if (m_decryptor == null)
						m_decryptor = m_rij.CreateDecryptor();
				}
				finally
				{
					System.Threading.Monitor.Exit(this);
				}

				System.Threading.Monitor.Enter(m_decryptor);
				try
				{
					MemoryStream memStream = new MemoryStream();
					CryptoStream decStream = new CryptoStream(
						memStream,
						m_decryptor,
						CryptoStreamMode.Write);

					decStream.Write(info, 0, info.Length);
					decStream.FlushFinalBlock();

					return memStream.ToArray();
				}
				finally
				{
					System.Threading.Monitor.Exit(m_decryptor);
				}
			}

			public Stream createCryptoStream(Stream source)
			{
				// A writable stream is wrapped for encryption on write, any other for decryption
				// on read; each call creates a fresh transform rather than sharing the session's
				// cached ones.
				if (source.CanWrite)
				{
					return new CryptoStream(
						source,
						m_rij.CreateEncryptor(),
						CryptoStreamMode.Write);
				}
				else
				{
					return new CryptoStream(
						source,
						m_rij.CreateDecryptor(),
						CryptoStreamMode.Read);
				}
			}
		}
	}
}
