/*
 * An attachment carrying a name, a path and raw byte data.
 */
namespace Swaf.Messaging
{
	public interface IMessageAttachment 
	{
		string Name {get;set;}
		string Path {get;set;}
		byte[] Data {get;set;}
	}
}
