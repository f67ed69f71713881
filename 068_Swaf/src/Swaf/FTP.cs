/*
 * Declares enumerations for detail levels and FTP command kinds, plus a parameterless delegate
 * returning an IBizObj.
 */
using Swaf.BizObj;

namespace Swaf
{
	public enum DetailLevel 
	{
		idOnly		  = 0,
		idAndTitle	  = 1,
		basicDetails  = 2,
		fullDetails   = 3
	};

	public enum FtpCommandType
	{
		FtpControlCommand			= 1,
		FtpDataReceiveCommand		= 2,
		FtpDataSendCommand			= 3,
		FtpCommandNotSupported		= 4
	}
}

namespace Swaf.BizObj
{
	public delegate IBizObj CreateBlankBase();
}
