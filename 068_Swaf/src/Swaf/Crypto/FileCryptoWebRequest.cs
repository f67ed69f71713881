/*
 * Serves a file named by a URI as a WebRequest response, decrypting files whose extension is
 * ".enc". GetResponse only wraps the URI in a CryptoFileResponse. The work happens in
 * GetResponseStream, which maps the URI to a local or UNC path, opens the file and, for .enc
 * files, skips an optional header bounded by the KINFO markers. The header text, or an empty
 * string, goes with the file stream positioned after it to the crypto manager held in application
 * data under "sysObjs-Crypto". Callers get the crypto stream when one was made, otherwise the
 * plain file stream, and Close releases both.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;

namespace Swaf.Crypto
{
    public class FileCryptoWebRequest : WebRequest
    {

        /// <summary>
        /// Marker pair that bounds an optional header at the very start of a .enc file; the text
        /// between them becomes KINFO and is kept out of the stream handed to the crypto manager.
        /// </summary>
        private const string BEGIN_IDENTIFIER = "KINFO-->";
        private const string END_IDENTIFIER = "<--KINFO";
        private Uri m_uri;

        public FileCryptoWebRequest(Uri uri)
        {
            m_uri = uri;
        }

        #region WebRequest Members

        public override WebResponse GetResponse()
        {
            return new CryptoFileResponse(m_uri);
        }

        #endregion

        private class CryptoFileResponse : WebResponse
        {

            private Uri m_uri;
            private System.IO.Stream m_readStream;
            private System.IO.Stream m_cryptoStream;

            public CryptoFileResponse(Uri uri)
            {
                m_uri = uri;
            }

            public override System.IO.Stream GetResponseStream()
            {
                m_readStream = null;
                // Slashes become backslashes and the path is lowercased so it can be matched
                // against the lowercased host below.
                string path = m_uri.LocalPath.Replace("/", @"\").ToLower();

                string host = m_uri.Host.ToLower();
                // An empty host means a plain local path, used as is; otherwise the path is made a
                // UNC path. Example: host "srv" and path "\share\a.enc" fall to the last branch
                // and become "\\srv\share\a.enc", while "srv\share\a.enc" only gets "\\" added.
                if (host.Equals(""))
                {
                    //do nothing
                }
                else if (path.StartsWith(@"\\" + host))
                {
                    //do nothing
                }
                else if (path.StartsWith(host))
                {
                    path = @"\\" + path;
                }
                else
                {
                    path = @"\\" + host + path;
                }
                System.IO.FileInfo inFile = new System.IO.FileInfo(path);
                // A missing file leaves m_readStream null and no new crypto stream is made.
                if (inFile.Exists)
                {
                    m_readStream = inFile.OpenRead();
                    // The extension test ignores case, so ".ENC" also goes through decryption.
                    if(string.Compare(inFile.Extension,".enc", true)==0)
                    {
                        string KINFO = String.Empty;
                        // The marker's UTF-8 bytes only size the buffer; the read below overwrites
                        // them with the file's first bytes, which are then compared to the marker
                        // text.
                        byte[] beginArray = System.Text.Encoding.UTF8.GetBytes(BEGIN_IDENTIFIER);
                        //read the length of the identifier to see if this file has KINFO
                        int offset = m_readStream.Read(beginArray, 0, beginArray.Length);
                        string tmp = System.Text.Encoding.UTF8.GetString(beginArray);
                        if (string.Compare(tmp, BEGIN_IDENTIFIER)==0)
                        {
                            string data = tmp;
                            byte[] next;
                            string raw;
                            int index;
                            int read;
                            do 
                            {
                                next = new byte[100];
                                // Reads 100-byte chunks until the end marker appears or the
                                // end of the file is reached.
                                read = m_readStream.Read(next, 0, 100);
                                offset += read;
                                raw = System.Text.Encoding.UTF8.GetString(next);
                                data += raw;
                                // The accumulated text is searched as a whole, so an end marker
                                // split across two 100-byte chunks is still found.
                                index = data.IndexOf(END_IDENTIFIER);
                            } while (index == -1 && read > 0);
                            if (index == -1)
                            {
                                //no end marker, this is NOT KINFO, push back to beginning of Stream
                                offset = 0;
                            }
                            else
                            {
                                // Example: a file starting "KINFO-->abc<--KINFO" gives index 11,
                                // KINFO "abc" and offset 19, the first position after the end
                                // marker.
                                KINFO = data.Substring(tmp.Length, index - tmp.Length);

                                //move to the end of the begining KINFO, essentially, make sure the stream does not see the KINFO bytes
                                offset = index + END_IDENTIFIER.Length;
                            }
                            // With no end marker, offset was reset to 0, so the whole file, begin
                            // marker included, reaches the crypto stream.
                            m_readStream.Seek(offset, System.IO.SeekOrigin.Begin);
                        }
                        else
                        {
                            //this is NOT KINFO, push back to beginning of Stream
                            m_readStream.Seek(0, System.IO.SeekOrigin.Begin);
                        }
                        ICryptoManager manager = (ICryptoManager)((System.Collections.IDictionary)Swaf.Application.currentApp.appData)["sysObjs-Crypto"];
                        m_cryptoStream = manager.createCryptoStream(KINFO, m_readStream);
                    }
                }

                if (m_cryptoStream != null)
                    return m_cryptoStream;
                else
                    return m_readStream;
                

            }

            public override void Close()
            {
                // The crypto stream is closed before the file stream it reads from.
                if (m_cryptoStream != null)
                    m_cryptoStream.Close();
                if (m_readStream != null)
                    m_readStream.Close();
 	            base.Close();
            }

            public override long ContentLength
            {
                get
                {
                    // Measures the file at the URI's LocalPath as given, without the UNC mapping
                    // done in GetResponseStream; the length includes any KINFO header, and a
                    // missing file yields 0.
                    System.IO.FileInfo f = new System.IO.FileInfo(m_uri.LocalPath);
                    if (f.Exists)
                        return f.Length;
                    else
                        return 0;
                }
            }

            public override string ContentType
            {
                get
                {
                    return "text/text";
                }
            }

            public override Uri ResponseUri
            {
                get
                {
                    return m_uri;
                }
            }
        }
    }
}
