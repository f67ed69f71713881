/*
 * Serves a URI as a local or UNC file stream. For a ".enc" file, it removes an optional header
 * held between the two KINFO markers and passes the text between them as key info to the
 * application's crypto manager. The crypto manager wraps the rest of the file in a stream. Other
 * existing files are returned as the raw stream, and a missing file yields null.
 */
using System;
using System.Text;
using System.Net;
using System.IO;

using Swaf.Crypto;

namespace Swaf.Crypto
{
	public class FileCryptoWebRequest:WebRequest
	{
		private const string BEGIN_IDENTIFIER="KINFO-->";
		private const string END_IDENTIFIER="<--KINFO";

		private Uri m_uri;

		public FileCryptoWebRequest(Uri uri)
		{
			m_uri = uri;
		}

		public override WebResponse GetResponse()
		{
			return new CryptoFileResponse(m_uri);
		}

		private class CryptoFileResponse:WebResponse
		{
			private Uri m_uri=null;

			private Stream m_readStream=null;
			private Stream m_cryptoStream=null;

			public CryptoFileResponse(Uri uri)
			{
				m_uri=uri;
			}

			public override Stream GetResponseStream()
			{
				m_readStream=null;

				// Determine what type of file is connected to this URI

				// check for UNC (Windows share)
				string file=m_uri.LocalPath.Replace("/","\\");
				string host=m_uri.Host.ToLower();

				// When the URI has a host and the path does not already start with \\host, the
				// path gets "\\" in front: alone if it already starts with the host name,
				// otherwise followed by the host.
				if (!host.Equals(string.Empty) && !file.StartsWith("\\\\"+host))
				{
					if (file.StartsWith(host))
					{
						file="\\\\"+file;
					}					
					else
					{
						file="\\\\"+host+file;
					}
				}

				// check for file presence				
				FileInfo fi = new FileInfo(file);

				if (fi.Exists)
				{
					m_readStream=fi.OpenRead();
					if (String.Compare(fi.Extension,".enc",true)==0)
					{
						string kinfo=string.Empty;

						byte[] bbeg=System.Text.Encoding.UTF8.GetBytes(FileCryptoWebRequest.BEGIN_IDENTIFIER);
						// The first marker-length bytes are compared with the begin marker. On a
						// match, 100-byte chunks are read until the end marker appears, and the
						// stream is placed just past it.
						int offset=m_readStream.Read(bbeg,0,bbeg.Length);
						string sbeg=System.Text.Encoding.UTF8.GetString(bbeg);

						if (String.Compare(sbeg,FileCryptoWebRequest.BEGIN_IDENTIFIER)==0)
						{
							string encheader=sbeg;
							while(true)
							{
								byte[] cryptheader=new byte[100];
								int read=m_readStream.Read(cryptheader,0,100);
								if (read==0)
									break;
								offset+=read;
								string header=System.Text.Encoding.UTF8.GetString(cryptheader);
								encheader+=header;

								int endIndex=encheader.IndexOf(FileCryptoWebRequest.END_IDENTIFIER);

								if (endIndex!=-1)
								{							
									kinfo=encheader.Substring(sbeg.Length,endIndex-sbeg.Length);
									offset=endIndex+FileCryptoWebRequest.END_IDENTIFIER.Length;
									m_readStream.Seek(offset,SeekOrigin.Begin);
									break;
								}
							}
						}
						else
						{
							// Without a header, the stream is rewound to the start and the key
							// info passed on is empty.
							m_readStream.Seek(0,SeekOrigin.Begin);
						}

						ICryptoManager cmgr=(ICryptoManager)Application.currentApp.appData["sysObjs-Crypto"];
						m_cryptoStream=cmgr.createCryptoStream(kinfo,m_readStream);

					}
				}

				// The crypto stream wraps the read stream, which is why Close closes both.
				return m_cryptoStream==null?m_readStream:m_cryptoStream;
			}

			public override void Close()
			{
				base.Close ();
				if (m_cryptoStream!=null) m_cryptoStream.Close();
				if (m_readStream!=null) m_readStream.Close();
			}

			public override long ContentLength
			{
				get { 
					FileInfo fi = new FileInfo(m_uri.LocalPath);
					// The length is read from the local path, giving 0 for a missing file.
					return fi.Exists?fi.Length:0; 
				}
			}
			public override string ContentType
			{
				get { return "text/text"; }
			}
			public override Uri ResponseUri
			{
				get { return m_uri; }
			}
		}
	}
}
