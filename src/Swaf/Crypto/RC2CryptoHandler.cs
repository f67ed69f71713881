/*
 * Makes RC2 keys and then uses them. A key is a two-element object array with the IV first and the
 * key second. generateKey creates a new pair. startCryptoSession casts the two elements back onto
 * an RC2 instance and wraps it in RC2Crypto, which encrypts and decrypts byte arrays, UTF-8
 * strings carried as Base64, or streams. The encryptor and decryptor are created on first use and
 * reused by later calls.
 */
using System;
using System.Security;
using System.Security.Cryptography;

namespace Swaf.Crypto
{
	///////////////////////////////////////////////////////
	/// CryptoHandlers
	///////////////////////////////////////////////////////
	public class RC2CryptoHandler: ICryptoHandler
	{
		public object[] generateKey()
		{
			RC2 rc2 = new RC2CryptoServiceProvider();
			rc2.GenerateIV();
			rc2.GenerateKey();
			// Index 0 holds the IV and index 1 the key, the order startCryptoSession reads them
			// back in.
			return new object[] { rc2.IV, rc2.Key } ;
		}
		public ICrypto startCryptoSession( object[] key )
		{
			RC2 rc2 = new RC2CryptoServiceProvider();
			// Both elements must be byte arrays, or the cast throws InvalidCastException.
			rc2.IV = (byte[])key[0];
			rc2.Key = (byte[])key[1];
			return new RC2Crypto( rc2 );
		}
		protected class RC2Crypto : ICrypto
		{
			protected RC2 m_rc2;
			protected ICryptoTransform m_encryptor;
			protected ICryptoTransform m_decryptor;

			public RC2Crypto( RC2 rc2 )
			{
				m_rc2 = rc2;
			}
			public string encrypt( string info )
			{ 
				return Convert.ToBase64String( encrypt( System.Text.Encoding.UTF8.GetBytes(info) ) );
			}
			public byte[] encrypt( byte[] info )
			{ 
				// Okay use a dif stream each time...  
				lock( this )
				{
					// Locking this makes the lazy creation happen once even when two threads call
					// at the same time. The second lock then lets only one message at a time go
					// through the shared transform.
					if ( m_encryptor == null )
						m_encryptor = m_rc2.CreateEncryptor();
				}
				lock ( m_encryptor )
				{
					System.IO.MemoryStream memStream = new System.IO.MemoryStream();
					// A transform that can't be reused (Mono's) would go on from the last message's final
					// block instead of the key's IV, so each message then gets a new one.
					CryptoStream encStream = new CryptoStream( memStream, m_encryptor.CanReuseTransform ? m_encryptor : m_rc2.CreateEncryptor(), CryptoStreamMode.Write );
					encStream.Write( info, 0, info.Length ); 
					// This writes the padded last block. With RC2's 8-byte blocks and the default
					// PKCS7 padding, a 10-byte input gives 16 bytes of output.
					encStream.FlushFinalBlock();
					return memStream.ToArray();
				}
			}
			public string decrypt( string info )
			{ 
				// Expects Base64 text of the kind encrypt(string) returns.
				return System.Text.Encoding.UTF8.GetString( decrypt( Convert.FromBase64String( info ) ) );
			}
			public byte[] decrypt( byte[] info )
			{
				// Okay use a dif stream each time...
				lock( this )
				{
					if ( m_decryptor == null )
						m_decryptor = m_rc2.CreateDecryptor();
				}

				lock ( m_decryptor )
				{
					System.IO.MemoryStream memStream = new System.IO.MemoryStream();

					CryptoStream encStream = new CryptoStream( memStream, m_decryptor.CanReuseTransform ? m_decryptor : m_rc2.CreateDecryptor(), CryptoStreamMode.Write );
					encStream.Write( info, 0, info.Length ); 
					encStream.FlushFinalBlock();
					return memStream.ToArray();
				}
			}
			public System.IO.Stream createCryptoStream( System.IO.Stream source )
			{
				// A writable source gets an encrypting stream, and any other source a stream that
				// decrypts as it is read.
				if ( source.CanWrite )
				{
					if ( m_encryptor == null )
						m_encryptor = m_rc2.CreateEncryptor();
					return new CryptoStream( source, m_encryptor.CanReuseTransform ? m_encryptor : m_rc2.CreateEncryptor(), CryptoStreamMode.Write );
				}
				else
				{
					if ( m_decryptor == null )
						m_decryptor = m_rc2.CreateDecryptor();
					return new CryptoStream( source, m_decryptor.CanReuseTransform ? m_decryptor : m_rc2.CreateDecryptor(), CryptoStreamMode.Read );
				}
			}
		}
	}
}
