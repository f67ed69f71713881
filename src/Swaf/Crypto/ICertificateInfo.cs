using System.Security;

namespace Swaf.Crypto
{
    ///<summary>
    /// Encapsulates the certificate information that must exist within the certificates information that must exist 
    /// within the Swaf Certificate Store.
    ///</summary>
    public interface ICertificateInfo
    {
        /// <summary>
        /// Key under which the certificate is stored.
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Gets and Sets string containing the certificate Public Path.
        /// </summary>
        string PublicCertPath { get; set; }

        /// <summary>
        /// Gets and Sets string containing the certificate Private CertPfx file.
        /// </summary>
        string PrivatePfxPath { get; set; }

        /// <summary>
        /// Gets and Sets string containing the certificate Private CertPfx file password.  
        /// </summary>
        SecureString PrivatePfxPwd { get; set; }

       
    }
}
