/*
 * Registers ICall observers with formatter, reply, match-pattern, encryption and default options,
 * and processes one message per call.
 */
using Swaf.Call;

namespace Swaf.Messaging
{
	public interface IMessagingListener 
	{
		void addObserver(ICall callback, string formatter, bool providesReplyContent, string matchPattern, string encryptResults, bool isDefault);
		void removeObserver(ICall callback);
		bool processSingleMessage();
	}
}
