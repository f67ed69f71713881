/*
 * Provides Triple DES encryption. generateKey returns a random IV and key as a two-element array,
 * and startCryptoSession takes that same array back to build a session. The session lazily creates
 * one encryptor and one decryptor and reuses them across messages. The string methods go through
 * UTF-8 and Base64, while the byte methods return the whole transformed buffer. createCryptoStream
 * encrypts what is written to a writable stream and decrypts what is read from any other stream.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;

namespace Swaf.Crypto
	{
	/// <summary>
	/// Summary description for TripleDESCryptoHandler.
	/// </summary>
	public class TripleDESCryptoHandler : ICryptoHandler
		{

		public object[] generateKey()
			{
			TripleDES des = new TripleDESCryptoServiceProvider();
			des.GenerateIV();
			des.GenerateKey();
			return new object[] {des.IV, des.Key};
			}


		public ICrypto startCryptoSession(object[] key)
			{
			TripleDES des = new TripleDESCryptoServiceProvider();
			// Index 0 must hold the IV and index 1 the key, the same order generateKey returns.
			des.IV = (byte[])key[0];
			des.Key = (byte[])key[1];

			return new TripleDESCryptoHandler.TripleDesCrypto(des);
			}

		protected class TripleDesCrypto : ICrypto
			{
			protected TripleDES m_tdes;
			protected ICryptoTransform m_encryptor;
			protected ICryptoTransform m_decryptor;

			public string encrypt(string info)
				{
				return Convert.ToBase64String(encrypt(Encoding.UTF8.GetBytes(info)));
				}
      
			public byte[] encrypt(byte[] info)
				{
				// Locking on this only guards the one-time creation of the shared encryptor. The
				// lock on the transform below keeps concurrent messages from using it at once.
				lock(this)
					{
					if (m_encryptor == null)
						m_encryptor = m_tdes.CreateEncryptor();
					}

				lock(m_encryptor)
					{
					MemoryStream inStream = new MemoryStream();
					// A transform that can't be reused (Mono's) would go on from the last message's final
					// block instead of the key's IV, so each message then gets a new one.
					CryptoStream encStream = new CryptoStream(inStream, m_encryptor.CanReuseTransform ? m_encryptor : m_tdes.CreateEncryptor(), CryptoStreamMode.Write);
					encStream.Write(info,0,info.Length);
					// Writes the padded last block, without which the output would lose its final
					// bytes.
					encStream.FlushFinalBlock();
					return inStream.ToArray();
					}
				}

			public string decrypt(string info)
				{
				return Encoding.UTF8.GetString(decrypt(Convert.FromBase64String(info)));
				}
			
			public byte[] decrypt(byte[] info)
				{
				lock(this)
					{
					if (m_decryptor == null)
						m_decryptor = m_tdes.CreateDecryptor();
					}

				lock(m_decryptor)
					{
					MemoryStream inStream = new MemoryStream();
					CryptoStream decStream = new CryptoStream(inStream, m_decryptor.CanReuseTransform ? m_decryptor : m_tdes.CreateDecryptor(), CryptoStreamMode.Write);
					decStream.Write(info,0,info.Length);
					decStream.FlushFinalBlock();
					return inStream.ToArray();
					}
				}

			public Stream createCryptoStream(Stream source)
				{
				if (source.CanWrite)
					{
					if (m_encryptor == null)
						m_encryptor = m_tdes.CreateEncryptor();
					return new CryptoStream(source, m_encryptor.CanReuseTransform ? m_encryptor : m_tdes.CreateEncryptor(), CryptoStreamMode.Write);
					}
				
				if (m_decryptor == null)
					m_decryptor = m_tdes.CreateDecryptor();
				return new CryptoStream(source, m_decryptor.CanReuseTransform ? m_decryptor : m_tdes.CreateDecryptor(), CryptoStreamMode.Read);
				}

			public TripleDesCrypto(TripleDES tdes)
				{
				m_tdes = tdes;
				}
			}
		}
	}
