/*
 * FTP command kinds; numbering starts at one, so no member equals zero.
 */
namespace Swaf
{
    public enum FtpCommandType
    {
        FtpControlCommand = 1,
        FtpDataReceiveCommand,
        FtpDataSendCommand,
        FtpCommandNotSupported
    }
}
