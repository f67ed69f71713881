/*
 * Named certificate settings: the public certificate path, the private PFX path and that file's
 * password held as a SecureString.
 */
using System.Security.Cryptography.X509Certificates;
using System.Security;

namespace Swaf.Crypto
{
	/// <summary>
	/// Summary description for ICertificateInfo.
	/// </summary>
	public interface ICertificateInfo
	{
		string Name { get; set; }
		string PublicCertPath { get; set; }
		string PrivatePfxPath { get; set; }
		SecureString PrivatePfxPwd { get; set; }
	}
}
