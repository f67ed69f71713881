/*
 * Holds a certificate's name and public certificate path, plus a pfx path and its password for the
 * private part; the constructor copies the plain password into a read-only SecureString and leaves
 * the pfx fields null when no value is passed.
 */
using System;
using System.Security;

namespace Swaf.Crypto
{
    public class CertificateInfo : ICertificateInfo
    {
        private String _name;
        private String _certPath;
        private String _pfxPath;
        private SecureString _pfxPwd;

        public CertificateInfo(String name, String certPath, String pfxPath, String pfxPwd)
        {
            this.Name = name;

            this.PublicCertPath = certPath;

            if (pfxPath != null)
            {
                this.PrivatePfxPath = pfxPath;
            } // if
            // A null password leaves PrivatePfxPwd null, while an empty string yields an empty
            // read-only SecureString.
            if (pfxPwd != null)
            {

                this.PrivatePfxPwd = new SecureString();
                foreach (Char c in pfxPwd)
                {
                    this.PrivatePfxPwd.AppendChar(c);
                }
                // After MakeReadOnly, AppendChar on this instance throws, so changing the password
                // means assigning a new SecureString through the setter.
                this.PrivatePfxPwd.MakeReadOnly();
            } // if
        } // CertificateInfo

        public string Name
        {
            set
            {
                this._name = value;
            }
            get
            {
                return this._name;
            }
        }

        public string PublicCertPath
        {
            set
            {
                this._certPath = value;
            }
            get
            {
                return this._certPath;
            }
        }

        public string PrivatePfxPath
        {
            set
            {
                this._pfxPath = value;
            }
            get
            {
                return this._pfxPath;
            }
        }

        public SecureString PrivatePfxPwd
        {
            set
            {
                this._pfxPwd = value;
            }
            get
            {
                return this._pfxPwd;
            }
        }
        
    } // class CertificateInfo
}
