using System.IO;
namespace Swaf.Crypto
{
	/// <summary>
	/// summary description for iCrypto.
	/// </summary>
	public interface ICrypto
	{
		/// <summary>
		/// String overloads return text while byte overloads work on raw bytes.
		/// </summary>
		byte[] decrypt( byte[] info );
		string decrypt( string info );
		byte[] encrypt( byte[] info );
		string encrypt( string info );
		Stream createCryptoStream( Stream source );
	}
}
